/*
 * Defines the Rhino command "KeyShot9Export", which asks for a .bip path and writes the document
 * to it. The cached layer and object state is cleared first, so every layer and object is new and
 * exported in full. The model's unit scale is set, the file opened, KeyShotExport.outputDocument
 * run, and the file closed, in that order. Cancelling the dialog returns Cancel without opening
 * anything.
 */
using System;
using System.Collections.Generic;
using KeyShotCommand;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.UI;
using System.Text;
using System.Reflection;

using UnsafeMethods = KeyShot.UnsafeNativeMethods;

namespace KeyShot
{
    public class KeyShotExportCommand : Command
    {
        /// <summary>
        /// Chooses the dialog method by name according to Rhino's version and invokes it through
        /// reflection with no arguments, returning its bool result.
        /// </summary>
        public static bool ShowSaveDialogHelper(Rhino.UI.SaveFileDialog dlg)
        {
            Type dlgType = dlg.GetType();
            System.Reflection.MethodInfo showSaveMeth = null;
            if (Rhino.RhinoApp.ExeVersion < 6)
            {
                showSaveMeth = dlgType.GetMethod("ShowDialog");
            }
            else
            {
                showSaveMeth = dlgType.GetMethod("ShowSaveDialog");
            }
            return (bool)showSaveMeth.Invoke(dlg, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.InvokeMethod, Type.DefaultBinder, null, null);
        }
        public override string EnglishName
        {
            get { return "KeyShot9Export"; }
        }
        string Str { get; set; }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string docFilename = "Untitled.3dm";
            if (!String.IsNullOrEmpty(RhinoDoc.ActiveDoc.Name))
            {
                docFilename = RhinoDoc.ActiveDoc.Name;
            }
            if (docFilename.EndsWith("3dm"))
            {
                docFilename = docFilename.Remove(docFilename.Length - 4);
            }

            // clear out layer data from old exports
            KeyShotPlugin.Instance.LayerDatas.Clear();

            Rhino.UI.SaveFileDialog saveDlg = new SaveFileDialog
            {
                Filter = "KeyShot (.bip)|*.bip||",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                FileName = docFilename + ".bip",
                Title = "Export to .bip"
            };
            string bipPath = "";
            if (saveDlg.ShowSaveDialog())
            {
                bipPath = saveDlg.FileName;
                // Appends ".bip" when the chosen name lacks it.
                if (!bipPath.EndsWith(".bip"))
                {
                    bipPath = bipPath.Insert(bipPath.Length, ".bip");
                }
                // Gives the number of model units per meter, for example 1000 for a millimeter
                // model.
                double meterScale = RhinoMath.UnitScale(Rhino.UnitSystem.Meters, doc.ModelUnitSystem);
                UnsafeMethods.setMeterScale((float)meterScale);
                UnsafeMethods.openFile(Encoding.UTF8.GetBytes(bipPath));
                KeyShotExport.outputDocument(RhinoDoc.ActiveDoc);
                UnsafeMethods.closeFile();
                return Rhino.Commands.Result.Success;
            }
            else
            {
                return Rhino.Commands.Result.Cancel;
            }
        }
    }
}
