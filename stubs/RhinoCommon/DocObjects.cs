/*
 * Stands in for the host CAD program's library, which can't be had here: the document's objects,
 * layers, materials, tables and views, in plain form. They hold the data the model gives them;
 * what the plug-in reads as a computed answer is computed from that data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.DocObjects
{
    /// <summary>
    /// GetMaterial, GetMeshes, CreateMeshes and BitmapTable.Find below behave differently from
    /// Rhino's; each comment on them gives both.
    /// </summary>
    public enum ObjectType { Brep, Mesh, InstanceReference, Extrusion }

    public enum ObjectColorSource { ColorFromLayer, ColorFromObject }

    public class ObjectAttributes
    {
        public Guid ObjectId { get; set; } = Guid.NewGuid();
        public int LayerIndex { get; set; }
        public ObjectColorSource ColorSource { get; set; }
        public Color ObjectColor { get; set; }
    }

    public abstract class RhinoObject
    {
        static uint lastSerialNumber;

        protected RhinoObject(ObjectType objectType)
        {
            ObjectType = objectType;
            RuntimeSerialNumber = ++lastSerialNumber;
        }

        public ObjectType ObjectType { get; }
        public uint RuntimeSerialNumber { get; }
        public ObjectAttributes Attributes { get; } = new ObjectAttributes();
        public Guid Id { get { return Attributes.ObjectId; } }
        public string Name { get; set; }
        public bool Visible { get; set; } = true;
        /// <summary> The object's own material, or null. </summary>
        public Material Material { get; set; }
        /// <summary> The render meshes that the model gives; nothing is meshed here. </summary>
        public Mesh[] RenderMeshes { get; set; } = new Mesh[0];

        /// <summary> The object's own material, else a default one. </summary>
        public Material GetMaterial(bool frontMaterial)
        {
            // The frontMaterial argument is ignored, and a layer's material is never returned
            // here; Rhino's GetMaterial chooses the material by the attributes' material source,
            // which can point to the layer.
            return Material ?? new Material { IsDefaultMaterial = true };
        }

        public Mesh[] GetMeshes(MeshType meshType)
        {
            // The meshType argument is ignored, and the meshes the model set are returned as they
            // are; Rhino's GetMeshes returns the meshes it has made of that type for the object.
            return RenderMeshes;
        }

        public int CreateMeshes(MeshType meshType, MeshingParameters parameters, bool ignoreCustomParameters)
        {
            // Makes no meshes and returns 0 whatever is asked, whereas Rhino's CreateMeshes meshes
            // the object.
            return 0;
        }
    }

    public class MeshObject : RhinoObject
    {
        public MeshObject(Mesh mesh) : base(ObjectType.Mesh)
        {
            MeshGeometry = mesh;
        }

        public Mesh MeshGeometry { get; }
    }

    public class BrepObject : RhinoObject
    {
        public BrepObject(Brep brep) : base(ObjectType.Brep)
        {
            BrepGeometry = brep;
        }

        public Brep BrepGeometry { get; }
    }

    public class ExtrusionObject : RhinoObject
    {
        public ExtrusionObject(Extrusion extrusion) : base(ObjectType.Extrusion)
        {
            ExtrusionGeometry = extrusion;
        }

        public Extrusion ExtrusionGeometry { get; }
    }

    public class InstanceObject : RhinoObject
    {
        public InstanceObject(InstanceDefinition definition, Transform xform) : base(ObjectType.InstanceReference)
        {
            InstanceDefinition = definition;
            InstanceXform = xform;
        }

        public InstanceDefinition InstanceDefinition { get; }
        public Transform InstanceXform { get; }
    }

    public class InstanceDefinition
    {
        readonly RhinoObject[] objects;

        public InstanceDefinition(params RhinoObject[] objects)
        {
            this.objects = objects;
        }

        public int ObjectCount { get { return objects.Length; } }

        public RhinoObject Object(int index)
        {
            return objects[index];
        }
    }

    public class Material
    {
        Texture bitmapTexture, bumpTexture, transparencyTexture;

        public Guid Id { get; set; }
        public string Name { get; set; }
        public Color DiffuseColor { get; set; }
        public Color SpecularColor { get; set; }
        public double Reflectivity { get; set; }
        public double Shine { get; set; }
        public bool IsDefaultMaterial { get; internal set; }

        public Texture GetBitmapTexture() { return bitmapTexture; }
        public void SetBitmapTexture(Texture texture) { bitmapTexture = texture; }
        public Texture GetBumpTexture() { return bumpTexture; }
        public void SetBumpTexture(Texture texture) { bumpTexture = texture; }
        public Texture GetTransparencyTexture() { return transparencyTexture; }
        public void SetTransparencyTexture(Texture texture) { transparencyTexture = texture; }

        internal Material Duplicate()
        {
            return (Material)MemberwiseClone();
        }
    }

    public class Texture
    {
        public string FileName { get; set; }
        public bool Enabled { get; set; } = true;
        public Transform UvwTransform { get; set; } = new Transform(1);
    }

    public class Layer
    {
        internal LayerTable table;

        public Guid Id { get; } = Guid.NewGuid();
        public int Index { get; internal set; }
        public string Name { get; set; }
        public Color Color { get; set; }
        public Guid ParentLayerId { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool IsDeleted { get; set; }
        public RenderMaterial RenderMaterial { get; set; }

        /// <summary> The document's layers whose parent this is; null when there are none. </summary>
        public Layer[] GetChildren()
        {
            Layer[] children = table.Where(layer => layer.ParentLayerId == Id).ToArray();
            return children.Length == 0 ? null : children;
        }
    }

    public class ViewportInfo
    {
        public Point3d CameraLocation { get; set; }
        public Vector3d CameraDirection { get; set; }
        public Vector3d CameraUp { get; set; }
        public double Camera35mmLensLength { get; set; }
        public bool IsParallelProjection { get; set; }
        public bool IsPerspectiveProjection { get { return !IsParallelProjection; } }
    }

    public class ViewInfo
    {
        public string Name { get; set; }
        public ViewportInfo Viewport { get; set; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ViewTable : List<RhinoView>
    {
        public RhinoView ActiveView { get; set; }
    }

    public class NamedViewTable : List<ViewInfo> { }

    public class LayerTable : List<Layer>
    {
        public new int Add(Layer layer)
        {
            layer.table = this;
            layer.Index = Count;
            base.Add(layer);
            return layer.Index;
        }
    }

    public class ObjectTable : List<RhinoObject>
    {
        public RhinoObject[] FindByLayer(Layer layer)
        {
            return FindAll(obj => obj.Attributes.LayerIndex == layer.Index).ToArray();
        }
    }

    /// <summary> The document's bitmap files by their names. </summary>
    public class BitmapTable : Dictionary<string, string>
    {
        public bool Find(string name, bool createFile, out string fileName)
        {
            // The createFile argument is ignored and only the name is looked up; Rhino's Find can
            // also write the bitmap out to a file when asked.
            return TryGetValue(name, out fileName);
        }
    }
}

namespace Rhino.Display
{
    public class RhinoView
    {
        public RhinoViewport ActiveViewport { get; set; }
    }

    public class RhinoViewport : ViewportInfo
    {
        public string Name { get; set; }
    }
}

namespace Rhino.Render
{
    public class RenderMaterial
    {
        readonly Material material;

        public RenderMaterial(Material material)
        {
            this.material = material;
        }

        /// <summary> Hands out a copy of the material that this one simulates. </summary>
        public void SimulateMaterial(ref Material simulation, bool forDataOnly)
        {
            simulation = material.Duplicate();
        }
    }
}
