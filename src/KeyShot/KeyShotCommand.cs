/*
 * Registers three commands: one opens a documentation page, and two send the open model to the
 * external renderer through the bridge delegates in UnsafeNativeMethods. Both export commands run
 * the same sequence. They send the model scale and a camera name, connect with a version range,
 * and empty KeyShotPlugin.Instance.LayerDatas if hadModel reports false. Then they run
 * KeyShotExport.outputDocument and disconnect. Render connects with an empty model name and the
 * update flag off, while Update sends the document's base name with the flag on.
 * UnsafeNativeMethods.setup must have succeeded before either runs, since they call its delegate
 * fields directly.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;
using DrawColor = System.Drawing.Color;

namespace KeyShot
{
    public class KeyShotHelpCommand : Rhino.Commands.Command
    {
        string Str { get; set; }
        public override string EnglishName { get { return "KeyShot9Help"; } }

        /// <summary>
        /// The URL goes to Process.Start, which in .NET Framework hands it to the shell's default
        /// handler; Success is returned as soon as that call returns.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            System.Diagnostics.Process.Start("https://docs.example/wiki/display/KP/Rhinoceros");
            return Result.Success;
        }
    }

    public class KeyShotRenderCommand : Rhino.Commands.Command
    {
        string Str { get; set; }
        public override string EnglishName { get { return "KeyShot9Render"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // UnitScale(Meters, model units) is how many model units make one meter: a millimeter
            // model gives 1000, a meter model gives 1. It is narrowed to float for the bridge.
            double meterScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            UnsafeNativeMethods.setMeterScale((float)meterScale);

            string activeCamName = "";
            // The active viewport is used if it is perspective. Otherwise the loop never breaks,
            // so the last perspective viewport in view order wins, and with none at all the empty
            // name is sent.
            if (doc.Views.ActiveView.ActiveViewport.IsPerspectiveProjection)
            {
                activeCamName = doc.Views.ActiveView.ActiveViewport.Name;
            }
            else
            {
                foreach (var view in doc.Views)
                {
                    if (view.ActiveViewport.IsPerspectiveProjection)
                    {
                        activeCamName = view.ActiveViewport.Name;
                    }
                }
            }
            UnsafeNativeMethods.setActiveCam(System.Text.Encoding.UTF8.GetBytes(activeCamName));

            int version = KeyShotCommand.KeyShotPlugin.Instance.KeyshotVersion;
            // The accepted range runs from the stored version to one above it, so a stored 5 sends
            // 5 and 6. The empty name bytes and false select a plain render rather than an update.
            bool rc = UnsafeNativeMethods.connect(System.Text.Encoding.UTF8.GetBytes(""), version, version + 1, false);
            if (!rc)
            {
                Rhino.UI.Dialogs.ShowMessageBox("A connection error occurred. Please check your KeyShot installation.",
                    "KeyShot plugin");
                return Result.Failure;
            }
            // Cached layer data is emptied only when the bridge reports no earlier model;
            // otherwise entries from previous exports stay in place for this one.
            if (!UnsafeNativeMethods.hadModel())
            {
                KeyShotCommand.KeyShotPlugin.Instance.LayerDatas.Clear();
            }
            // This exports RhinoDoc.ActiveDoc rather than the doc argument, and disconnect runs
            // only after the export returns.
            KeyShotExport.outputDocument(Rhino.RhinoDoc.ActiveDoc);
            UnsafeNativeMethods.disconnect();
            return Result.Success;
        }
    }

    public class KeyShotUpdateCommand : Rhino.Commands.Command
    {
        string Str { get; set; }
        public override string EnglishName { get { return "KeyShot9Update"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // A name ending in "3dm" loses its last four characters, so "Bracket.3dm" becomes
            // "Bracket" and an unnamed document becomes "Untitled".
            string baseName = "Untitled.3dm";
            if (!String.IsNullOrEmpty(Rhino.RhinoDoc.ActiveDoc.Name))
            {
                baseName = Rhino.RhinoDoc.ActiveDoc.Name;
            }
            if (baseName.EndsWith("3dm"))
            {
                baseName = baseName.Remove(baseName.Length - 4);
            }

            double meterScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            UnsafeNativeMethods.setMeterScale((float)meterScale);

            String activeCamName = "";
            if (doc.Views.ActiveView.ActiveViewport.IsPerspectiveProjection)
            {
                activeCamName = doc.Views.ActiveView.ActiveViewport.Name;
            }
            else
            {
                foreach (var view in doc.Views)
                {
                    if (view.ActiveViewport.IsPerspectiveProjection)
                    {
                        activeCamName = view.ActiveViewport.Name;
                    }
                }
            }
            UnsafeNativeMethods.setActiveCam(System.Text.Encoding.UTF8.GetBytes(activeCamName));

            int version = KeyShotCommand.KeyShotPlugin.Instance.KeyshotVersion;
            // It uses the same version range as the render command, but sends the base name and
            // sets the update flag.
            bool rc = UnsafeNativeMethods.connect(System.Text.Encoding.UTF8.GetBytes(baseName), version, version + 1, true);
            if (!rc)
            {
                Rhino.UI.Dialogs.ShowMessageBox("A connection error occurred. Please check your KeyShot installation.",
                 "KeyShot plugin");
                return Result.Failure;
            }
            if (!UnsafeNativeMethods.hadModel())
            {
                KeyShotCommand.KeyShotPlugin.Instance.LayerDatas.Clear();
            }
            KeyShotExport.outputDocument(Rhino.RhinoDoc.ActiveDoc);
            UnsafeNativeMethods.disconnect();
            return Result.Success;
        }
    }
}
