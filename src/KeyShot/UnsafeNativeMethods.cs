/*
 * Loads the native bridge library at run time from an architecture-specific folder beside the
 * plug-in assembly and binds each of its exported C functions to a public static delegate field.
 * DllLoadUtils wraps the three kernel32 calls, and DllLoadUtilsWindows supplies them. setup must
 * run and return true before any field is used: it loads the library, then resolves exports by
 * name one at a time, stopping at the first missing one. Callers then invoke the fields directly,
 * passing text as byte arrays they fill with UTF-8 and passing arrays together with separate
 * counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using DrawColor = System.Drawing.Color;
using GuidList = System.Collections.Generic.List<System.Guid>;
using System.Text;

namespace KeyShot
{
    /// <summary>
    /// Module load, free and export lookup go through this interface; setup creates the Windows
    /// implementation and uses it only through this interface.
    /// </summary>
    internal interface DllLoadUtils
    {
        IntPtr LoadLibrary(string fileName);
        void FreeLibrary(IntPtr handle);
        IntPtr GetProcAddress(IntPtr dllHandle, string name);
    }

    /// <summary>
    /// Each explicit interface member forwards to the kernel32 extern of the same name. Inside them
    /// the simple name binds to the private static extern, since explicit implementations can't be
    /// called by simple name, so no member calls itself.
    /// </summary>
    public class DllLoadUtilsWindows : DllLoadUtils
    {
        /// <summary>
        /// LoadLibrary returns IntPtr.Zero when the file can't be loaded, and setup tests for that.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32")]
        private static extern IntPtr LoadLibrary(string fileName);

        void DllLoadUtils.FreeLibrary(IntPtr handle)
        {
            FreeLibrary(handle);
        }

        IntPtr DllLoadUtils.GetProcAddress(IntPtr dllHandle, string name)
        {
            return GetProcAddress(dllHandle, name);
        }

        IntPtr DllLoadUtils.LoadLibrary(string fileName)
        {
            return LoadLibrary(fileName);
        }

        /// <summary>
        /// The forwarding interface member drops this int result.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern int FreeLibrary(IntPtr handle);

        /// <summary>
        /// The export name is marshaled as an ANSI string, the DllImport default, and IntPtr.Zero
        /// comes back when no export has that name.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern IntPtr GetProcAddress(IntPtr handle, string procedureName);
    }

    static class UnsafeNativeMethods
    {
        /// <summary>
        /// Holds the module handle from LoadLibrary; it stays IntPtr.Zero until setup loads the
        /// library, and resolveFunctionPointer looks exports up in it.
        /// </summary>
        private static IntPtr pDll;
        /// <summary>
        /// Created in setup and null before, so resolveFunctionPointer works only once setup has
        /// run.
        /// </summary>
        private static DllLoadUtils utils;

        /// <summary>
        /// CodeBase is the assembly's location as a file URI. UriBuilder.Path keeps percent
        /// escapes, so the path is unescaped before the folder is taken: "My%20Plugins" becomes "My
        /// Plugins". The result is the plug-in's folder, not the process working directory.
        /// </summary>
        public static string getPlugInDirectory()
        {
            UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
        }

        // hack to resolve dll function pointer
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate bool setActiveCamFunc([MarshalAs(UnmanagedType.LPArray)] byte[] activeCamName);
        /// <summary>
        /// The model name arrives as a byte array and the update flag as a single byte (I1). The
        /// bool result uses default marshaling, which reads a four-byte Win32 BOOL.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate bool connectFunc([MarshalAs(UnmanagedType.LPArray)] byte[] modelName, int minVersion, int maxVersion, [MarshalAs(UnmanagedType.I1)] bool update);
        /// <summary>
        /// The commands read this just after a successful connect to decide whether to clear cached
        /// layer data.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate bool hadModelFunc();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void disconnectFunc();
        /// <summary>
        /// The StringBuilder is marshaled as a writable single-byte buffer, the default ANSI char
        /// set, which the native side fills. Its size travels separately in len.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void getLastErrorFunc(StringBuilder str, int len);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void openFileFunc([MarshalAs(UnmanagedType.LPArray)] byte[] fileName);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void closeFileFunc();
        /// <summary>
        /// Begin takes a name as bytes and returns no handle, so calls made before endGroup carry
        /// no group identity; the native side can tie them to the open group only by call order.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void beginGroupFunc([MarshalAs(UnmanagedType.LPArray)] byte[] set);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void endGroupFunc();
        /// <summary>
        /// No element count goes with this array, so the native side decides how many floats it
        /// reads, and the caller must pass at least that many.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void transformFunc([MarshalAs(UnmanagedType.LPArray, SizeConst = 32)] float[] transform);
        /// <summary>
        /// Takes the combined GroupFlags bits as a plain int.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void setFlagsFunc(int flags);
        /// <summary>
        /// A triangle object is opened by name and then fed vertex, index, normal and UV arrays,
        /// each with its own count argument.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void beginTriangleObjectFunc([MarshalAs(UnmanagedType.LPArray)] byte[] set);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void endTriangleObjectFunc();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void addVerticesFunc([MarshalAs(UnmanagedType.LPArray, SizeConst = 32)] float[] vertices, int numVertices);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void addIndicesFunc([MarshalAs(UnmanagedType.LPArray, SizeConst = 32)] int[] vertices, int numVertices);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void addNormalsFunc([MarshalAs(UnmanagedType.LPArray, SizeConst = 32)] float[] normals, int numNormals);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void addUvsFunc([MarshalAs(UnmanagedType.LPArray, SizeConst = 32)] float[] uvs, int numUvs);
        /// <summary>
        /// A NURBS object is opened by name; its domain and orders, knots, control points and trims
        /// then follow as separate calls before the end call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void beginNURBSObjectFunc([MarshalAs(UnmanagedType.LPArray)] byte[] set);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void endNURBSObjectFunc();
        /// <summary>
        /// These are the parameter intervals in u and v plus the order in each direction.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void setNURBSParamsFunc(
            double uMin, double uMax,
            double vMin, double vMax,
            int uOrder, int vOrder);
        /// <summary>
        /// Both knot vectors are sent in one call, each with its own count.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void addSurfaceKnotsFunc(
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 32)] double[] uKnots,
            int uNumKnots,
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 32)] double[] vKnots,
            int vNumKnots);
        /// <summary>
        /// One call sends one control point as four doubles, so a surface needs as many calls as it
        /// has points.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void addSurfaceControlPointFunc(double x, double y, double z, double w);
        /// <summary>
        /// Trim data is sent piece by piece: count, inside flag, order, knots, domain, then one
        /// call per control point of three doubles.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void addTrimCountFunc(int trimCount);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void addTrimInsideFunc(int inside);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void addTrimOrderFunc(int order);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void addTrimKnotsFunc(
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 32)] double[] knots,
            int numKnots);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void addTrimDomainFunc(double min, double max);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void addTrimControlPointFunc(double x, double y, double w);
        /// <summary>
        /// Material settings are sent as a name, colors as three float channels, a roughness value,
        /// texture names as byte arrays and a u/v scale pair for each texture.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void setMaterialNameFunc([MarshalAs(UnmanagedType.LPArray)] byte[] name);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void setDiffuseFunc(
            float red, float green, float blue);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void setSpecularFunc(
            float red, float green, float blue);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void setRoughnessFunc(float roughness);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void setDiffuseTextureFunc([MarshalAs(UnmanagedType.LPArray)] byte[] texture);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void setBumpTextureFunc([MarshalAs(UnmanagedType.LPArray)] byte[] texture);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void setOpacityTextureFunc([MarshalAs(UnmanagedType.LPArray)] byte[] texture);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void setDiffuseTextureScaleFunc(
            float scaleU, float scaleV);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void setBumpTextureScaleFunc(
            float scaleU, float scaleV);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void setOpacityTextureScaleFunc(
            float scaleU, float scaleV);
        /// <summary>
        /// Receives the meters-to-model-units factor that the commands compute with UnitScale.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void setMeterScaleFunc(float meterScale);
        /// <summary>
        /// A camera is opened by name and then given location, direction, up vector, field of view
        /// and projection before endCamera.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void beginCameraFunc([MarshalAs(UnmanagedType.LPArray)] byte[] name);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void setLocationFunc(
            double x, double y, double z);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void setDirectionFunc(
            double x, double y, double z);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void setUpFunc(
            double x, double y, double z);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void setFovFunc(double fov);
        /// <summary>
        /// ortho is marshaled as a four-byte BOOL, whereas connect's update flag is a single byte;
        /// changing either attribute changes the width the native side receives.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void setProjectionFunc([MarshalAs(UnmanagedType.Bool)] bool ortho);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void endCameraFunc();

        /// <summary>
        /// Looks the export up by name in the loaded module. If it is missing, false comes back and
        /// func is left as it was, null for the fields setup passes.
        /// </summary>
        private static bool resolveFunctionPointer<T>(string name, ref T func)
        {
            IntPtr ptr = utils.GetProcAddress(pDll, name);
            if (ptr == IntPtr.Zero)
            {
                return false;
            }

            // The cast goes through object because T has no constraint that lets the compiler
            // convert the returned Delegate to T directly. A T that doesn't match the pointer's
            // delegate type fails here with an invalid cast.
            func = (T)(object)Marshal.GetDelegateForFunctionPointer(ptr, typeof(T));
            return true;
        }

        /// <summary>
        /// Returns true only when the library loaded and every export listed below resolved.
        /// </summary>
        public static bool setup()
        {
            string plugInDirectory = getPlugInDirectory();
            // IntPtr.Size is 8 in a 64-bit process, giving "<plug-in
            // folder>\x64\keyshot_rhino_plugin.dll"; a 32-bit process gets the x86 folder.
            string archPath = IntPtr.Size == 8 ? "\\x64\\" : "\\x86\\";
            string dllPath = plugInDirectory + archPath + "keyshot_rhino_plugin.dll";

            utils = new DllLoadUtilsWindows();

            pDll = utils.LoadLibrary(dllPath);
            // A failed load returns before any lookup, leaving every delegate field null.
            if (pDll == System.IntPtr.Zero)
            {
                return false;
            }

            // Each && stops the chain at the first failed lookup. Fields bound before it keep
            // their delegates, the rest stay null, and the result is false.
            bool success = true;
            success = success && resolveFunctionPointer<setActiveCamFunc>("setActiveCam", ref setActiveCam);
            success = success && resolveFunctionPointer<connectFunc>("connect", ref connect);
            success = success && resolveFunctionPointer<hadModelFunc>("hadModel", ref hadModel);
            success = success && resolveFunctionPointer<disconnectFunc>("disconnect", ref disconnect);
            // This is the only binding whose export name, "getError", differs from its field name.
            success = success && resolveFunctionPointer<getLastErrorFunc>("getError", ref getLastError);
            success = success && resolveFunctionPointer<openFileFunc>("openFile", ref openFile);
            success = success && resolveFunctionPointer<closeFileFunc>("closeFile", ref closeFile);
            success = success && resolveFunctionPointer<beginGroupFunc>("beginGroup", ref beginGroup);
            success = success && resolveFunctionPointer<endGroupFunc>("endGroup", ref endGroup);
            success = success && resolveFunctionPointer<transformFunc>("transform", ref transform);
            success = success && resolveFunctionPointer<setFlagsFunc>("setFlags", ref setFlags);
            success = success && resolveFunctionPointer<beginTriangleObjectFunc>("beginTriangleObject", ref beginTriangleObject);
            success = success && resolveFunctionPointer<endTriangleObjectFunc>("endTriangleObject", ref endTriangleObject);
            success = success && resolveFunctionPointer<addVerticesFunc>("addVertices", ref addVertices);
            success = success && resolveFunctionPointer<addIndicesFunc>("addIndices", ref addIndices);
            success = success && resolveFunctionPointer<addNormalsFunc>("addNormals", ref addNormals);
            success = success && resolveFunctionPointer<addUvsFunc>("addUvs", ref addUvs);
            success = success && resolveFunctionPointer<beginNURBSObjectFunc>("beginNURBSObject", ref beginNURBSObject);
            success = success && resolveFunctionPointer<endNURBSObjectFunc>("endNURBSObject", ref endNURBSObject);
            success = success && resolveFunctionPointer<setNURBSParamsFunc>("setNURBSParams", ref setNURBSParams);
            success = success && resolveFunctionPointer<addSurfaceKnotsFunc>("addSurfaceKnots", ref addSurfaceKnots);
            success = success && resolveFunctionPointer<addSurfaceControlPointFunc>("addSurfaceControlPoint", ref addSurfaceControlPoint);
            success = success && resolveFunctionPointer<addTrimCountFunc>("addTrimCount", ref addTrimCount);
            success = success && resolveFunctionPointer<addTrimInsideFunc>("addTrimInside", ref addTrimInside);
            success = success && resolveFunctionPointer<addTrimOrderFunc>("addTrimOrder", ref addTrimOrder);
            success = success && resolveFunctionPointer<addTrimKnotsFunc>("addTrimKnots", ref addTrimKnots);
            success = success && resolveFunctionPointer<addTrimDomainFunc>("addTrimDomain", ref addTrimDomain);
            success = success && resolveFunctionPointer<addTrimControlPointFunc>("addTrimControlPoint", ref addTrimControlPoint);
            success = success && resolveFunctionPointer<setMaterialNameFunc>("setMaterialName", ref setMaterialName);
            success = success && resolveFunctionPointer<setDiffuseFunc>("setDiffuse", ref setDiffuse);
            success = success && resolveFunctionPointer<setSpecularFunc>("setSpecular", ref setSpecular);
            success = success && resolveFunctionPointer<setRoughnessFunc>("setRoughness", ref setRoughness);
            success = success && resolveFunctionPointer<setDiffuseTextureFunc>("setDiffuseTexture", ref setDiffuseTexture);
            success = success && resolveFunctionPointer<setBumpTextureFunc>("setBumpTexture", ref setBumpTexture);
            success = success && resolveFunctionPointer<setOpacityTextureFunc>("setOpacityTexture", ref setOpacityTexture);
            success = success && resolveFunctionPointer<setDiffuseTextureScaleFunc>("setDiffuseTextureScale", ref setDiffuseTextureScale);
            success = success && resolveFunctionPointer<setBumpTextureScaleFunc>("setBumpTextureScale", ref setBumpTextureScale);
            success = success && resolveFunctionPointer<setOpacityTextureScaleFunc>("setOpacityTextureScale", ref setOpacityTextureScale);
            success = success && resolveFunctionPointer<setMeterScaleFunc>("setMeterScale", ref setMeterScale);
            success = success && resolveFunctionPointer<beginCameraFunc>("beginCamera", ref beginCamera);
            success = success && resolveFunctionPointer<setLocationFunc>("setLocation", ref setLocation);
            success = success && resolveFunctionPointer<setDirectionFunc>("setDirection", ref setDirection);
            success = success && resolveFunctionPointer<setUpFunc>("setUp", ref setUp);
            success = success && resolveFunctionPointer<setFovFunc>("setFov", ref setFov);
            success = success && resolveFunctionPointer<setProjectionFunc>("setProjection", ref setProjection);
            success = success && resolveFunctionPointer<endCameraFunc>("endCamera", ref endCamera);

            return success;
        }

        /// <summary>
        /// Every field is null until setup binds it, so calling one before a successful setup
        /// throws NullReferenceException. Each delegate wraps a raw pointer into the loaded module.
        /// </summary>
        public static setActiveCamFunc setActiveCam;
        public static connectFunc connect;
        public static hadModelFunc hadModel;
        public static disconnectFunc disconnect;
        public static getLastErrorFunc getLastError;
        public static openFileFunc openFile;
        public static closeFileFunc closeFile;
        public static beginGroupFunc beginGroup;
        public static endGroupFunc endGroup;
        public static transformFunc transform;
        public static setFlagsFunc setFlags;
        public static beginTriangleObjectFunc beginTriangleObject;
        public static endTriangleObjectFunc endTriangleObject;
        public static addVerticesFunc addVertices;
        public static addIndicesFunc addIndices;
        public static addNormalsFunc addNormals;
        public static addUvsFunc addUvs;
        public static beginNURBSObjectFunc beginNURBSObject;
        public static endNURBSObjectFunc endNURBSObject;
        public static setNURBSParamsFunc setNURBSParams;
        public static addSurfaceKnotsFunc addSurfaceKnots;
        public static addSurfaceControlPointFunc addSurfaceControlPoint;
        public static addTrimCountFunc addTrimCount;
        public static addTrimInsideFunc addTrimInside;
        public static addTrimOrderFunc addTrimOrder;
        public static addTrimKnotsFunc addTrimKnots;
        public static addTrimDomainFunc addTrimDomain;
        public static addTrimControlPointFunc addTrimControlPoint;
        public static setMaterialNameFunc setMaterialName;
        public static setDiffuseFunc setDiffuse;
        public static setSpecularFunc setSpecular;
        public static setRoughnessFunc setRoughness;
        public static setDiffuseTextureFunc setDiffuseTexture;
        public static setBumpTextureFunc setBumpTexture;
        public static setOpacityTextureFunc setOpacityTexture;
        public static setDiffuseTextureScaleFunc setDiffuseTextureScale;
        public static setBumpTextureScaleFunc setBumpTextureScale;
        public static setOpacityTextureScaleFunc setOpacityTextureScale;
        public static setMeterScaleFunc setMeterScale;
        public static beginCameraFunc beginCamera;
        public static setLocationFunc setLocation;
        public static setDirectionFunc setDirection;
        public static setUpFunc setUp;
        public static setFovFunc setFov;
        public static setProjectionFunc setProjection;
        public static endCameraFunc endCamera;
    }
}
