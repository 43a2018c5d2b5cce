/*
 * Holds the state that carries between export runs, and the plugin class that owns it. ObjectData
 * and LayerData keep two sets of values each: what was exported last time and what is being
 * exported now. KeyShotExport writes the new values, compares them with the old, and calls
 * LayerData.update() to promote them once a layer is done. The plugin constructor loads the native
 * library and creates the shared LayerDatas table. When the plugin version changes, OnLoad deletes
 * the plugin's .rui files from two fixed Rhino settings folders, then stores the new version.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.Commands;
using Rhino.PlugIns;
using System.IO;
using System.Text;
using System.Reflection;

namespace KeyShotCommand
{
    // record to cache an Object's previous state, to determine changes between them
    public class ObjectData
    {
        public bool visible;
        public String name;
        public UInt32 serialNumber;
        public Rhino.DocObjects.Material material;

        public ObjectData()
        {
            name = "";
            serialNumber = 0;
            material = null;
            visible = true;
        }

        // copy constructor required to assure that "this"'s values do not get modified
        public ObjectData(ObjectData newObjectData)
        {
            name = newObjectData.name;
            serialNumber = newObjectData.serialNumber;
            visible = newObjectData.visible;
            if (material == null && newObjectData.material != null)
            {
                material = new Rhino.DocObjects.Material();
                material.DiffuseColor = newObjectData.material.DiffuseColor;
                material.SpecularColor = newObjectData.material.SpecularColor;
                material.Name = newObjectData.material.Name;
                if (newObjectData.material.GetBitmapTexture() != null)
                {
                    material.SetBitmapTexture(newObjectData.material.GetBitmapTexture());
                }
                material.Reflectivity = newObjectData.material.Reflectivity;
            }
        }

        /// <summary>
        /// Returns true if any compared field differs from the newer record. It checks name,
        /// runtime serial number and visibility. On the material it checks diffuse and specular
        /// colors, name, reflectivity and the bitmap texture. Both records must have a material,
        /// which getMaterial provides for every exported object.
        /// </summary>
        public bool isUpdated(ObjectData newObjectData)
        {
            bool diff = false;
            if (name != newObjectData.name)
            {
                diff = true;
            }
            if (serialNumber != newObjectData.serialNumber)
            {
                diff = true;
            }
            if (material.DiffuseColor != newObjectData.material.DiffuseColor)
            {
                diff = true;
            }
            if (material.SpecularColor != newObjectData.material.SpecularColor)
            {
                diff = true;
            }
            if (material.Name != newObjectData.material.Name)
            {
                diff = true;
            }
            if (visible != newObjectData.visible)
            {
                diff = true;
            }
            // Two missing textures match, one missing texture differs, and two present textures
            // are compared by file name.
            if (newObjectData.material.GetBitmapTexture() != null) {
                if (material.GetBitmapTexture() == null || newObjectData.material.GetBitmapTexture().FileName != material.GetBitmapTexture().FileName ) {
                    diff = true;
                }
            } else if (material.GetBitmapTexture() != null) {
                diff = true; 
            }
            if (material.Reflectivity != newObjectData.material.Reflectivity)
            {
                diff = true;
            }

            return diff;
        }
    }
    /// <summary>
    /// objectDatas and the unprefixed fields describe the last export; newObjectDatas and the new
    /// fields are filled during the current one.
    /// </summary>
    public class LayerData
    {
        // used to look up object, stored by rhino object uuid so we can compare their serial numbers
        public Dictionary<System.Guid, ObjectData> objectDatas;
        public Dictionary<System.Guid, ObjectData> newObjectDatas;
        public System.Guid parentId;
        public System.Guid newParentId;
        public bool visibility;
        public bool newVisibility;
        public String name;
        public String newName;

        public LayerData()
        {
            objectDatas = new Dictionary<System.Guid, ObjectData>();
            newObjectDatas = new Dictionary<System.Guid, ObjectData>();
            parentId = newParentId = System.Guid.Empty;
            visibility = newVisibility = true;
            name = newName = "";
        }

        /// <summary>
        /// Replaces the old cache with copies of this run's records, so objects not seen this run
        /// are dropped. It then empties the new-record table and promotes parent id, visibility and
        /// name.
        /// </summary>
        public void update()
        {
            objectDatas.Clear();
            foreach (Guid id in newObjectDatas.Keys)
                objectDatas[id] = new ObjectData(newObjectDatas[id]);
            newObjectDatas.Clear();
            parentId = newParentId;
            visibility = newVisibility;
            name = newName;
        }
    }

    ///<summary>
    /// <para>Every RhinoCommon .rhp assembly must have one and only one PlugIn-derived
    /// class. DO NOT create instances of this class yourself. It is the
    /// responsibility of Rhino to create an instance of this class.</para>
    ///</summary>
    public class KeyShotPlugin : PlugIn
    {
        /// <summary>
        /// Keyed by layer id and cleared at the start of each export command; KeyShotExport reads
        /// and writes it through Instance.
        /// </summary>
        public Dictionary<System.Guid, LayerData> LayerDatas;
        
        int keyshotVersion;
        public int KeyshotVersion
        {
            get { return keyshotVersion; }
        }

        /// <summary> Get the static instance of the plugin </summary>
        public static KeyShotPlugin Instance { get; private set; }

        /// <summary> Whether or not the DLL was loaded </summary>
        bool DllLoaded { get; }

        public KeyShotPlugin()
        {
            // Compared against 8 in KeyShotExport to decide whether objects get an extra inner
            // group.
            keyshotVersion = 9;
            // A failed load only prints a message; the plugin is still constructed.
            DllLoaded = KeyShot.UnsafeNativeMethods.setup();
            if (!DllLoaded)
            {
                RhinoApp.Write("Unable to load the KeyShot connection library. Please check your plugin installation.");
                RhinoApp.WriteLine();
            }
            Instance = this;
            LayerDatas = new Dictionary<Guid, LayerData>();
        }

        /// <summary>
        /// The directory must end with a separator, since the file name is appended directly.
        /// Errors while deleting are ignored.
        /// </summary>
        private void removeRuiFromDir(string dir)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(dir);
            sb.AppendFormat("{0}.rui", Assembly.GetName().Name);
            string fname = sb.ToString();
            if (System.IO.File.Exists(fname))
            {
                try
                {
                    System.IO.File.Delete(fname);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Compares the stored version with the current one, ignoring case. When they match it
        /// returns at once; otherwise it deletes the old .rui files from the Rhino 6 UI plug-ins
        /// folder and from a Rhino 5 settings folder named by assembly name and plug-in GUID.
        /// Because the new version is then stored, this cleanup runs once per version change.
        /// </summary>
        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            string previousVersion = Settings.GetString("PlugInVersion", null);
            if (!String.IsNullOrEmpty(previousVersion) && String.Compare(Version, previousVersion, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return LoadReturnCode.Success;
            }
            // Remove .rui files from previous versions
            // these will get reinstalled to the correct directories with new version numbers
            StringBuilder sb = new StringBuilder();
            sb.Append(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData));
            sb.Append("\\McNeel\\Rhinoceros\\6.0\\UI\\Plug-ins\\");
            removeRuiFromDir(sb.ToString());
            string plugInId = ((System.Runtime.InteropServices.GuidAttribute)Assembly.GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), true)[0]).Value;
            sb.Clear();
            sb.Append(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData));
            sb.Append("\\McNeel\\Rhinoceros\\5.0\\Plug-ins\\");
            sb.Append(String.Format("{0} ({1})\\settings\\", Assembly.GetName().Name, plugInId));
            removeRuiFromDir(sb.ToString());
            Settings.SetString("PlugInVersion", Version);
            return LoadReturnCode.Success;
        }

        /// <summary>
        /// The plugin loads when Rhino starts, so Instance and LayerDatas exist before the export
        /// command runs.
        /// </summary>
        public override PlugInLoadTime LoadTime
        {
            get{ return Rhino.PlugIns.PlugInLoadTime.AtStartup;}
        }
    }
}
