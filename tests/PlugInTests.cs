/*
 * Runs the plug-in's jobs as the host joins them: the host stand-in loads the plug-in from its
 * assembly and runs its commands by name on the example's model, and the bridge stand-in writes
 * the scene that they send. Each test has its own application-data and renderer folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using KeyShot;
using KeyShotCommand;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so each test gets its
    /// own temp folder, captured output and model; the assembly attribute keeps tests from running
    /// at once because they share Console, environment variables, RhinoDoc.ActiveDoc and
    /// RhinoApp.Commands.
    /// </summary>
    public class PlugInTests : IDisposable
    {
        /// <summary>
        /// Created when the instance is made, it serves as both the application-data folder and the
        /// renderer folder, and Dispose deletes it with all that the test wrote.
        /// </summary>
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        /// <summary>
        /// Takes all console output, where the host prints prompts, dialog titles and errors, so
        /// tests can assert on what the command line showed.
        /// </summary>
        readonly StringWriter commandLine = new StringWriter();
        readonly TextWriter standardOutput = Console.Out;

        public PlugInTests()
        {
            // On Unix, .NET takes the ApplicationData folder from XDG_CONFIG_HOME, so the
            // plug-in's settings and the old rui paths used by the first test fall under this
            // folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            // The version file that tests write and the scene files that Scene reads live here as
            // well.
            Environment.SetEnvironmentVariable("RENDERER_DIR", folder);
            Console.SetOut(commandLine);
            // A fresh model for each test, since tests change its layers, objects and materials.
            RhinoDoc.ActiveDoc = Example.Program.BuildModel();
        }

        public void Dispose()
        {
            // Restores the console first, so output after this test isn't captured in this writer.
            Console.SetOut(standardOutput);
            Directory.Delete(folder, true);
        }

        static void Load()
        {
            // Each call creates the plug-in and its commands anew and overwrites the static
            // command table's entries by name, so a second Load within a test acts as a new start
            // of the host.
            RhinoApp.LoadPlugIn(typeof(KeyShotPlugin).Assembly.Location);
        }

        static Result Run(string command, string dialogAnswer = "")
        {
            // The save dialog reads its answer from standard input; the default empty string ends
            // the input at once, which cancels the dialog.
            Console.SetIn(new StringReader(dialogAnswer));
            return RhinoApp.RunCommand(command);
        }

        string Scene(string fileName)
        {
            return File.ReadAllText(Path.Combine(folder, fileName));
        }

        static int Count(string text, string part)
        {
            // Regex.Escape makes parentheses and other signs in part count literally; matches
            // don't overlap.
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        [Fact]
        public void LoadRegistersTheCommandsAndRemovesOldRuiFilesOncePerVersion()
        {
            // The assembly's GuidAttribute gives the plug-in id that is part of the version-5
            // folder name.
            string plugInId = ((GuidAttribute)typeof(KeyShotPlugin).Assembly.GetCustomAttributes(typeof(GuidAttribute), false)[0]).Value;
            string rui6 = Path.Combine(folder, "McNeel/Rhinoceros/6.0/UI/Plug-ins/KeyShot.rui");
            string rui5 = Path.Combine(folder, "McNeel/Rhinoceros/5.0/Plug-ins/KeyShot (" + plugInId + ")/settings/KeyShot.rui");
            foreach (string rui in new[] { rui6, rui5 })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(rui));
                File.WriteAllText(rui, "");
            }
            Load();
            // Sorted because a Dictionary's key order isn't guaranteed.
            Assert.Equal(new[] { "KeyShot9Export", "KeyShot9Help", "KeyShot9Render", "KeyShot9Update" }, RhinoApp.Commands.Keys.OrderBy(name => name));
            Assert.False(File.Exists(rui6));
            Assert.False(File.Exists(rui5));

            // the next start of the host with the same version leaves the files alone
            File.WriteAllText(rui6, "");
            Load();
            Assert.True(File.Exists(rui6));
        }

        [Fact]
        public void ExportWritesTheSceneToTheChosenFile()
        {
            Load();
            string path = Path.Combine(folder, "bracket");
            // The dialog answer has no extension, and the file is read back at that path plus
            // .bip.
            Assert.Equal(Result.Success, Run("KeyShot9Export", path));
            // The dialog prints its title and proposed name; Bracket.bip is the document name
            // Bracket.3dm with its extension changed.
            Assert.Contains("Export to .bip [Bracket.bip]", commandLine.ToString());
            string scene = File.ReadAllText(path + ".bip");
            string plateId = RhinoDoc.ActiveDoc.Objects[0].Id.ToString().ToUpper();
            // The model is in millimetres, and RhinoMath.UnitScale(Meters, Millimeters) gives 1 /
            // 0.001 = 1000; the active Perspective view's camera comes first.
            Assert.StartsWith("openFile " + path + ".bip\nsetMeterScale 1000\nbeginCamera Perspective\n", scene);
            Assert.EndsWith("endGroup\ncloseFile\n", scene);
            // The parallel Top view gives projection 1, and its 100 mm lens gives 20.4079, which
            // equals 2·atan(18/100) in degrees; the named view Detail follows the two views.
            Assert.Contains("beginCamera Top\n  setLocation 0 0 100\n  setDirection 0 0 -1\n  setUp 0 1 0\n  setProjection 1\n  setFov 20.4079\nendCamera\nbeginCamera Detail\n", scene);
            // Groups nest as document, layer, object, and an object's group name carries its Id in
            // upper case.
            Assert.Contains("beginGroup Bracket\n  setFlags 32768\n  beginGroup Parts\n    setFlags 32769\n    beginGroup Plate(" + plateId + ")\n      setFlags 66561\n      beginTriangleObject Plate\n", scene);
            // The unnamed block instance on Screws gets a group named after its layer, and Screws
            // sits inside the Fixings group.
            Assert.Contains("    endGroup\n    beginGroup Screws\n      setFlags 32769\n      beginGroup Screws(", scene);
            // Ghost lies on the hidden layer.
            Assert.DoesNotContain("Ghost", scene);
            // the quad split in two, and the second render mesh's indices offset by the first's vertices
            Assert.Contains("addIndices [0 1 2 0 2 3 1 4 2] 9\n", scene);
            Assert.Contains("addIndices [5 6 7 5 7 8 6 9 7] 9\n", scene);
            // The face's two-knot list {0, 10} is written with a superfluous knot at each end, [0
            // 0 10 10]; the domain 0..10 and order 2 come from the same list.
            Assert.Contains("beginNURBSObject Bracket\n        setNURBSParams 0 10 0 10 2 2\n        addSurfaceKnots [0 0 10 10] 4 [0 0 10 10] 4\n        addSurfaceControlPoint 0 0 0 1\n", scene);
            // The hole loop has three trims marked inside; each trim's knots [0, 1] grow to [0 0 1
            // 1] in the same way, and a control point keeps u, v and weight but not z.
            Assert.Contains("addTrimCount 3\n        addTrimInside 1\n        addTrimOrder 2\n        addTrimKnots [0 0 1 1] 4\n        addTrimDomain 0 1\n        addTrimControlPoint 2 2 1\n", scene);
            // The extrusion with holes, which the stub's ToBrep turns down, still arrives as
            // NURBS.
            Assert.Contains("beginNURBSObject Rail\n", scene);
            Assert.Contains("beginGroup Thread(", scene);
            // The instance transform is written in column order: move[0, 3] = 100 lands at index 3
            // * 4 + 0 = 12.
            Assert.Contains("        transform [1 0 0 0 0 1 0 0 0 0 1 0 100 0 0 1]\n      endGroup\n", scene);
            // own colour, own material, the layer's render material, the layer's colour
            Assert.Contains("setMaterialName Color:200:120:40\n", scene);
            // SaddleBrown is 139, 69, 19, so 139 / 255 = 0.545098; the specular 0.2 matches the
            // reflectivity; the scales 2 and 4 equal 1 / 0.5 and 1 / 0.25 of the UVW diagonal; and
            // wood-alpha.png, absent from doc.Bitmaps, yields a scale line but no opacity texture.
            Assert.Contains("setMaterialName Wood\n        setDiffuse 0.545098 0.270588 0.0745098\n        setSpecular 0.2 0.2 0.2\n        setDiffuseTexture textures/wood.jpg\n        setDiffuseTextureScale 2 4\n        setBumpTexture textures/wood-bump.png\n        setBumpTextureScale 1 1\n        setOpacityTextureScale 1 1\n", scene);
            // Steel is the Fixings layer's render material, taken by the rail, which has no
            // material of its own.
            Assert.Contains("setMaterialName Steel\n", scene);
            // Color.Green is 0, 128, 0, and the name joins the layer name with that RGB.
            Assert.Contains("setMaterialName Screws:0:128:0\n", scene);
        }

        [Fact]
        public void RenderSendsTheSceneAfterACancelledExportSentNothing()
        {
            Load();
            // With no dialog answer, Export cancels.
            Assert.Equal(Result.Cancel, Run("KeyShot9Export"));
            // A version file of 10 in the renderer folder lets Render connect.
            File.WriteAllText(Path.Combine(folder, "version"), "10");
            Assert.Equal(Result.Success, Run("KeyShot9Render"));
            string scene = Scene("untitled.scene");
            // Render sends an empty name where Update sends Bracket, and its scene file is named
            // untitled.
            Assert.StartsWith("connect  9 10 0\nsetMeterScale 1000\nsetActiveCam Perspective\nbeginCamera Perspective\n", scene);
            Assert.EndsWith("endGroup\ndisconnect\n", scene);

            // with a parallel view active, the perspective one is still the camera
            RhinoDoc.ActiveDoc.Views.ActiveView = RhinoDoc.ActiveDoc.Views[1];
            Assert.Equal(Result.Success, Run("KeyShot9Render"));
            Assert.Contains("\nsetActiveCam Perspective\n", Scene("untitled.scene"));
        }

        [Fact]
        public void RenderFailsWithoutARendererOfVersion9Or10()
        {
            Load();
            // With no version file at all, Render fails, and it fails again with version 8; each
            // failure prints the same connection error.
            Assert.Equal(Result.Failure, Run("KeyShot9Render"));
            File.WriteAllText(Path.Combine(folder, "version"), "8");
            Assert.Equal(Result.Failure, Run("KeyShot9Render"));
            Assert.Equal(2, Count(commandLine.ToString(), "A connection error occurred. Please check your KeyShot installation."));
            Assert.False(File.Exists(Path.Combine(folder, "untitled.scene")));
        }

        [Fact]
        public void UpdateSendsGeometryOnlyForChangedObjects()
        {
            Load();
            File.WriteAllText(Path.Combine(folder, "version"), "9");
            Assert.Equal(Result.Success, Run("KeyShot9Update"));
            string first = Scene("Bracket.scene");
            Assert.StartsWith("connect Bracket 9 10 1\nsetMeterScale 1000\nsetActiveCam Perspective\n", first);
            // The first update flags 5 groups with 66561, the value Plate's group had in the
            // export.
            Assert.Equal(5, Count(first, "setFlags 66561"));

            // the rail replaced by a changed one with the same id
            ExtrusionObject rail = (ExtrusionObject)RhinoDoc.ActiveDoc.Objects[2];
            // A new object gets a new RuntimeSerialNumber from the counter in RhinoObject's
            // constructor; keeping Id, layer, name and meshes makes it the same object, changed.
            ExtrusionObject changed = new ExtrusionObject(rail.ExtrusionGeometry) { Name = rail.Name, RenderMeshes = rail.RenderMeshes };
            changed.Attributes.ObjectId = rail.Id;
            changed.Attributes.LayerIndex = rail.Attributes.LayerIndex;
            RhinoDoc.ActiveDoc.Objects[2] = changed;
            Assert.Equal(Result.Success, Run("KeyShot9Update"));
            string second = Scene("Bracket.scene");
            // Afterwards the 4 other groups carry 65537 and only the rail's carries 66561 with its
            // geometry, so the whole scene holds one mesh and one NURBS object.
            Assert.Equal(4, Count(second, "setFlags 65537"));
            Assert.Contains("beginGroup Rail(" + rail.Id.ToString().ToUpper() + ")\n      setFlags 66561\n      beginTriangleObject Rail\n", second);
            Assert.Equal(1, Count(second, "beginTriangleObject"));
            Assert.Equal(1, Count(second, "beginNURBSObject"));

            // a texture added to the bracket's material, which had none
            Material wood = RhinoDoc.ActiveDoc.Objects[1].GetMaterial(true);
            Texture grain = wood.GetBitmapTexture();
            wood.SetBitmapTexture(null);
            Assert.Equal(Result.Success, Run("KeyShot9Update"));
            wood.SetBitmapTexture(grain);
            Assert.Equal(Result.Success, Run("KeyShot9Update"));
            // The bracket's geometry appears in the last scene, so a material change alone is
            // enough to send it again.
            Assert.Contains("beginNURBSObject Bracket\n", Scene("Bracket.scene"));

            // the Parts layer hidden, then shown again with its objects unchanged
            RhinoDoc.ActiveDoc.Layers[0].IsVisible = false;
            Assert.Equal(Result.Success, Run("KeyShot9Update"));
            // Objects of a hidden layer leave the scene.
            Assert.DoesNotContain("Plate", Scene("Bracket.scene"));
            RhinoDoc.ActiveDoc.Layers[0].IsVisible = true;
            Assert.Equal(Result.Success, Run("KeyShot9Update"));
            // Once the layer is shown again, Plate's geometry returns even though Plate itself
            // didn't change.
            Assert.Contains("beginTriangleObject Plate\n", Scene("Bracket.scene"));
        }

        [Fact]
        public void ShowSaveDialogHelperReturnsTheDialogsAnswer()
        {
            SaveFileDialog dialog = new SaveFileDialog { FileName = "Bracket.bip" };
            Console.SetIn(new StringReader("/tmp/chosen.bip\n"));
            // An answer line becomes the dialog's FileName and gives true; empty input gives
            // false.
            Assert.True(KeyShotExportCommand.ShowSaveDialogHelper(dialog));
            Assert.Equal("/tmp/chosen.bip", dialog.FileName);
            Console.SetIn(new StringReader(""));
            Assert.False(KeyShotExportCommand.ShowSaveDialogHelper(dialog));
        }
    }
}
