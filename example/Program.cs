/*
 * Starts the plug-in as the host does: builds a small model in code, loads the plug-in from its
 * built assembly through the host stand-in's loader, and runs the commands named on the command
 * line in order, printing each Result.
 */
using System;
using System.Drawing;
using System.IO;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace Example
{
    public static class Program
    {
        static void Main(string[] args)
        {
            RhinoApp.LoadPlugIn(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KeyShot.dll"));
            RhinoDoc.ActiveDoc = BuildModel();
            foreach (string command in args)
            {
                Console.WriteLine("{0}: {1}", command, RhinoApp.RunCommand(command));
            }
        }

        /// <summary>
        /// A millimeter model: layers Parts and Fixings, Screws inside Fixings, and a hidden one;
        /// a plate mesh in its own colour, a trimmed bracket face with a textured material, an
        /// extrusion with holes on a layer with a render material, a block instance of two screw
        /// meshes, and a perspective, a parallel and a named view.
        /// </summary>
        public static RhinoDoc BuildModel()
        {
            RhinoDoc doc = new RhinoDoc { Name = "Bracket.3dm", ModelUnitSystem = UnitSystem.Millimeters };
            Material steel = new Material { Name = "Steel", DiffuseColor = Color.Silver, SpecularColor = Color.White, Reflectivity = 0.5 };
            Layer parts = new Layer { Name = "Parts", Color = Color.Red };
            Layer fixings = new Layer { Name = "Fixings", Color = Color.Blue, RenderMaterial = new RenderMaterial(steel) };
            Layer screws = new Layer { Name = "Screws", Color = Color.Green, ParentLayerId = fixings.Id };
            Layer hidden = new Layer { Name = "Hidden", IsVisible = false };
            foreach (Layer layer in new[] { parts, fixings, screws, hidden })
            {
                doc.Layers.Add(layer);
            }

            MeshObject plate = new MeshObject(Panel(0)) { Name = "Plate" };
            plate.Attributes.ColorSource = ObjectColorSource.ColorFromObject;
            plate.Attributes.ObjectColor = Color.FromArgb(200, 120, 40);
            Texture grain = new Texture { FileName = "wood.jpg" };
            grain.UvwTransform[0, 0] = 0.5;
            grain.UvwTransform[1, 1] = 0.25;
            Material wood = new Material { Id = Guid.NewGuid(), Name = "Wood", DiffuseColor = Color.SaddleBrown, SpecularColor = Color.White, Reflectivity = 0.2 };
            wood.SetBitmapTexture(grain);
            wood.SetBumpTexture(new Texture { FileName = "wood-bump.png" });
            wood.SetTransparencyTexture(new Texture { FileName = "wood-alpha.png" });
            BrepObject bracket = new BrepObject(Face(true)) { Name = "Bracket", Material = wood, RenderMeshes = new[] { Panel(0), Panel(20) } };
            ExtrusionObject rail = new ExtrusionObject(new Extrusion(Face(false), true)) { Name = "Rail", RenderMeshes = new[] { Panel(40) } };
            Transform move = new Transform(1);
            move[0, 3] = 100;
            InstanceObject screw = new InstanceObject(new InstanceDefinition(new MeshObject(Panel(0)), new MeshObject(Panel(5)) { Name = "Thread" }), move);
            MeshObject ghost = new MeshObject(Panel(60)) { Name = "Ghost" };
            RhinoObject[] objects = { plate, bracket, rail, screw, ghost };
            int[] layers = { parts.Index, parts.Index, fixings.Index, screws.Index, hidden.Index };
            for (int i = 0; i < objects.Length; i++)
            {
                objects[i].Attributes.LayerIndex = layers[i];
                doc.Objects.Add(objects[i]);
            }
            doc.Bitmaps["wood.jpg"] = "textures/wood.jpg";
            doc.Bitmaps["wood-bump.png"] = "textures/wood-bump.png";

            RhinoView perspective = new RhinoView { ActiveViewport = new RhinoViewport { Name = "Perspective", CameraLocation = new Point3d(-50, -80, 60), CameraDirection = new Vector3d(1, 1, -0.5), CameraUp = new Vector3d(0, 0, 1), Camera35mmLensLength = 50 } };
            RhinoView top = new RhinoView { ActiveViewport = new RhinoViewport { Name = "Top", CameraLocation = new Point3d(0, 0, 100), CameraDirection = new Vector3d(0, 0, -1), CameraUp = new Vector3d(0, 1, 0), Camera35mmLensLength = 100, IsParallelProjection = true } };
            doc.Views.AddRange(new[] { perspective, top });
            doc.Views.ActiveView = perspective;
            doc.NamedViews.Add(new ViewInfo { Name = "Detail", Viewport = new ViewportInfo { CameraLocation = new Point3d(10, -20, 5), CameraDirection = new Vector3d(0, 1, 0), CameraUp = new Vector3d(0, 0, 1), Camera35mmLensLength = 35 } });
            return doc;
        }

        /// <summary> A mesh of a quad and a triangle, moved along x. </summary>
        public static Mesh Panel(float x)
        {
            Mesh mesh = new Mesh();
            float[,] corners = { { 0, 0 }, { 10, 0 }, { 10, 10 }, { 0, 10 }, { 15, 5 } };
            for (int i = 0; i < 5; i++)
            {
                mesh.Vertices.Add(new Point3f(x + corners[i, 0], corners[i, 1], 0));
                mesh.Normals.Add(new Vector3f(0, 0, 1));
                mesh.TextureCoordinates.Add(new Point2f(corners[i, 0] / 15, corners[i, 1] / 10));
            }
            mesh.Faces.Add(new MeshFace(0, 1, 2, 3));
            mesh.Faces.Add(new MeshFace(1, 4, 2));
            return mesh;
        }

        /// <summary> A flat linear face over 0..10 in u and v, with a triangular hole when trimmed. </summary>
        static Brep Face(bool trimmed)
        {
            ControlPoint[,] points = { { new ControlPoint(0, 0, 0, 1), new ControlPoint(0, 10, 0, 1) }, { new ControlPoint(10, 0, 0, 1), new ControlPoint(10, 10, 0, 1) } };
            NurbsSurface surface = new NurbsSurface(2, 2, new double[] { 0, 10 }, new double[] { 0, 10 }, points);
            BrepLoop outer = new BrepLoop(BrepLoopType.Outer, Trim(0, 0, 10, 0), Trim(10, 0, 10, 10), Trim(10, 10, 0, 10), Trim(0, 10, 0, 0));
            BrepLoop hole = new BrepLoop(BrepLoopType.Inner, Trim(2, 2, 6, 2), Trim(6, 2, 2, 6), Trim(2, 6, 2, 2));
            return new Brep(trimmed ? new BrepFace(surface, outer, hole) : new BrepFace(surface, outer));
        }

        /// <summary> A straight trim from (u0, v0) to (u1, v1) in the face's parameter space. </summary>
        static BrepTrim Trim(double u0, double v0, double u1, double v1)
        {
            return new BrepTrim(new NurbsCurve(2, new double[] { 0, 1 }, new ControlPoint(u0, v0, 0, 1), new ControlPoint(u1, v1, 0, 1)));
        }
    }
}
