/*
 * Stands in for the host CAD program's library, which can't be had here: the application, the
 * document, commands, plug-ins and dialogs that the plug-in calls, in plain form, and the host's
 * own part. RhinoApp loads a plug-in assembly and runs its commands by name as the host does; the
 * command line is standard output, and the save dialog reads its answer from standard input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino.Commands;
using Rhino.DocObjects.Tables;
using Rhino.PlugIns;

namespace Rhino
{
    public enum UnitSystem { Millimeters, Meters }

    public static class RhinoMath
    {
        // each unit's size in meters, in the order of UnitSystem
        static readonly double[] meters = { 0.001, 1.0 };

        /// <summary> How many of the second unit make one of the first. </summary>
        public static double UnitScale(UnitSystem from, UnitSystem to)
        {
            return meters[(int)from] / meters[(int)to];
        }
    }

    public static class RhinoApp
    {
        /// <summary> The registered commands by their English names. </summary>
        public static readonly Dictionary<string, Command> Commands = new Dictionary<string, Command>();

        public static int ExeVersion { get { return 7; } }

        public static void Write(string text)
        {
            Console.Write(text);
        }

        public static void WriteLine()
        {
            Console.WriteLine();
        }

        /// <summary>
        /// Loads a plug-in as the host does: creates its one PlugIn subclass, calls OnLoad, then
        /// creates each Command subclass and registers it by its English name.
        /// </summary>
        public static PlugIn LoadPlugIn(string path)
        {
            Type[] types = Assembly.LoadFrom(path).GetTypes();
            PlugIn plugIn = (PlugIn)Activator.CreateInstance(types.Single(type => type.IsSubclassOf(typeof(PlugIn))));
            string errorMessage = "";
            plugIn.OnLoad(ref errorMessage);
            foreach (Type type in types.Where(type => type.IsSubclassOf(typeof(Command))))
            {
                Command command = (Command)Activator.CreateInstance(type);
                Commands[command.EnglishName] = command;
            }
            return plugIn;
        }

        /// <summary>
        /// Runs a registered command on the active document; one that throws is reported on the
        /// command line and counts as Failure.
        /// </summary>
        public static Result RunCommand(string englishName)
        {
            try
            {
                return Commands[englishName].RunCommand(RhinoDoc.ActiveDoc, RunMode.Interactive);
            }
            catch (Exception e)
            {
                Console.WriteLine("Command {0} failed: {1}", englishName, e.Message);
                return Result.Failure;
            }
        }
    }

    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; set; }

        public string Name { get; set; }
        public UnitSystem ModelUnitSystem { get; set; }
        public ViewTable Views { get; } = new ViewTable();
        public NamedViewTable NamedViews { get; } = new NamedViewTable();
        public LayerTable Layers { get; } = new LayerTable();
        public ObjectTable Objects { get; } = new ObjectTable();
        public BitmapTable Bitmaps { get; } = new BitmapTable();
    }

    /// <summary> Keeps its values in a file, one "key=value" a line. </summary>
    public class PersistentSettings
    {
        readonly string path;
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        internal PersistentSettings(string path)
        {
            this.path = path;
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int split = line.IndexOf('=');
                    values[line.Substring(0, split)] = line.Substring(split + 1);
                }
            }
        }

        public string GetString(string key, string defaultValue)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : defaultValue;
        }

        public void SetString(string key, string value)
        {
            values[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, values.Select(pair => pair.Key + "=" + pair.Value));
        }
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Failure }

    public enum RunMode { Interactive }

    public abstract class Command
    {
        public abstract string EnglishName { get; }

        protected internal abstract Result RunCommand(RhinoDoc doc, RunMode mode);
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success }

    public enum PlugInLoadTime { AtStartup }

    public abstract class PlugIn
    {
        PersistentSettings settings;

        public Assembly Assembly { get { return GetType().Assembly; } }

        public string Version { get { return Assembly.GetName().Version.ToString(); } }

        /// <summary>
        /// Kept under the user's application-data folder, so that the next start of the host sees
        /// them.
        /// </summary>
        public PersistentSettings Settings
        {
            get
            {
                if (settings == null)
                {
                    string folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    settings = new PersistentSettings(Path.Combine(folder, "PlugIns", Assembly.GetName().Name + ".settings"));
                }
                return settings;
            }
        }

        public virtual PlugInLoadTime LoadTime { get { return PlugInLoadTime.AtStartup; } }

        protected internal virtual LoadReturnCode OnLoad(ref string errorMessage)
        {
            return LoadReturnCode.Success;
        }
    }
}

namespace Rhino.UI
{
    public static class Dialogs
    {
        public static void ShowMessageBox(string message, string title)
        {
            Console.WriteLine("{0}: {1}", title, message);
        }
    }

    public class SaveFileDialog
    {
        public string Filter { get; set; }
        public string InitialDirectory { get; set; }
        public string FileName { get; set; }
        public string Title { get; set; }

        /// <summary>
        /// Prints the title and the proposed file name and reads the chosen path from standard
        /// input; an empty line or the end of the input cancels.
        /// </summary>
        public bool ShowSaveDialog()
        {
            Console.WriteLine("{0} [{1}]:", Title, FileName);
            string path = Console.ReadLine();
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            FileName = path;
            return true;
        }
    }
}

// The plug-in names these namespaces in using directives only.
namespace Rhino.Collections
{
    public class RhinoList { }
}

namespace Rhino.Input
{
    public class RhinoGet { }
}

namespace Rhino.Input.Custom
{
    public class GetOption { }
}
