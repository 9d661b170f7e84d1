/*
 * Loads a licence library and exposes native unrolling, offsetting and lofting routines to managed
 * Rhino code. UnsafeNativeMethods has a static constructor that runs before the first call into
 * that class. It finds the licence file under the common application data folder, copies it into a
 * temp folder as LicenceToken.dll, loads it, then points the DLL search path back at the plugin
 * folder. Utility wraps each native entry point: it turns Brep and Curve inputs into native
 * pointers or SimpleArray wrappers, then copies the filled output arrays back into managed lists.
 * A failure to find or load the licence surfaces as a TypeInitializationException on that first
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime.InteropWrappers;
using Rhino.Runtime;
using System.Reflection;
using System.IO;
using Rhino.Render.Fields;

namespace nativeUnrolligClassses
{
    static class UnsafeNativeMethods
    {
        /// <summary>
        /// SetLastError lets the error code be read afterwards; each call replaces the extra
        /// directory that Windows searches when loading later DLLs.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectory(string lpPathName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LoadLibrary(string dllToLoad);

        /// <summary>
        /// Module handle of the staged licence library; only its zero check below uses it.
        /// </summary>
        private static IntPtr _licenceTokenHandle;

        static UnsafeNativeMethods()
        {
            // ── Discover the LicenceToken.dll ────────────────────────────
            //    Installer writes it to ProgramData\Calleria\
            //    Older installer versions used ProgramData\AlveNix\
            string dataRoot = Environment.GetFolderPath(
                                Environment.SpecialFolder.CommonApplicationData);

            // Probes the three locations in order and takes the first existing file; the throw
            // expression runs only when all three return null.
            string licenceSrc =
                   Probe(dataRoot, "Calleria", "LicenceToken.lic")
                ?? Probe(dataRoot, "AlveNix", "LicenceToken.lic")
                ?? Probe(dataRoot, "AlveNix", "LicenceToken.dll")
                ?? throw new DllNotFoundException(
                       "Licence token not found. Please run the Calleria Licence Updater.");

            // ── Stage to a private temp folder ───────────────────────────
            //    The operational copy is created just before LoadLibrary.
            string stageDir = Path.Combine(Path.GetTempPath(), "CalleriaLicence");
            // CreateDirectory does nothing if the folder already exists, so repeated loads reuse
            // it.
            Directory.CreateDirectory(stageDir);

            string stagedDll = Path.Combine(stageDir, "LicenceToken.dll");
            // The source may have a .lic extension, but it is always staged under the .dll name
            // that the DllImport attributes below refer to. The overwrite flag refreshes the copy
            // on every load.
            File.Copy(licenceSrc, stagedDll, overwrite: true);

            // ── Point DllImport at the staged copy ───────────────────────
            SetDllDirectory(stageDir);

            // Loading by full path puts a module named LicenceToken.dll in the process, so the
            // later LicenceToken.dll imports bind to this copy.
            _licenceTokenHandle = LoadLibrary(stagedDll);

            if (_licenceTokenHandle == IntPtr.Zero)
            {
                // Valid only because LoadLibrary is declared with SetLastError = true, and it must
                // be read before any other call can reset it.
                int err = Marshal.GetLastWin32Error();
                throw new DllNotFoundException(
                    $"Could not load LicenceToken from: {licenceSrc}. Error: {err}");
            }

            // Restore so other native DLLs (nativeUnrollRh.dll, etc.)
            // are still resolvable from the plugin folder.
            SetDllDirectory(Path.GetDirectoryName(
                          Assembly.GetExecutingAssembly().Location));
        }

        /// <summary>
        /// Returns the full path when the file exists, or null so the caller's ?? chain moves on to
        /// the next candidate.
        /// </summary>
        private static string Probe(string commonData, string folder, string filename)
        {
            string path = Path.Combine(commonData, folder, filename);
            return File.Exists(path) ? path : null;
        }

        /// <summary>
        /// LPWStr marshals the text as a UTF-16 null-terminated string.
        /// </summary>
        [DllImport("nativeUnrollRh.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void UnrollerPrint([MarshalAs(UnmanagedType.LPWStr)] string str);

        /// <summary>
        /// Returns a pointer to new native geometry, or zero, which UnrollsrfNative treats as
        /// failure.
        /// </summary>
        [DllImport("nativeUnrollRh.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr UnrollSurface(IntPtr pConstBrep, double docTolerance);

        [DllImport("nativeUnrollRh.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr UnrollSurfaceWithCurves(IntPtr pConstBrep, IntPtr pCurves, double docTolerance, IntPtr pReturnedCurves);
        /// <summary>
        /// The native side fills the two output arrays at pReturnedCurves and pReturnedPoints;
        /// inputPointsCount must equal the length of inputPoints.
        /// </summary>
        [DllImport("nativeUnrollRh.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr UnrollSurfaceAIO(IntPtr pConstBrep, IntPtr pCurves, Point3d[] inputPoints, int inputPointsCount, double docTolerance, double relTolerance, IntPtr pReturnedCurves, IntPtr pReturnedPoints);

        [DllImport("nativeUnrollRh.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool OffsetCurves(IntPtr pCurves, IntPtr pReturnedCurves, double tolerance, double distance);

        [DllImport("nativeUnrollRh.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool Loft(IntPtr inputCurves, IntPtr resultingBreps);


        /// <summary>
        /// Both day counts come back through out parameters; the bool is the validation result.
        /// </summary>
        [DllImport("LicenceToken.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool ValidateLicenceC(out int daysLeft, out int daysLeftContinousLE);

        [DllImport("LicenceToken.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void MarkContinuousLEStart();
    }
    public class Utility
    {
        public static void Print(string str)
        {
            UnsafeNativeMethods.UnrollerPrint(str);
        }
        public static void MarkContinuousLEStart()
        {
            UnsafeNativeMethods.MarkContinuousLEStart();
        }

        /// <summary>
        /// Calls the native DLL to unroll a surface.
        /// </summary>
        public static Brep UnrollsrfNative(Brep brep, double docTolerance)
        {
            // Rejects null before a native pointer is taken.
            if (brep == null) throw new ArgumentNullException(nameof(brep));

            
                // The pointer refers to the brep's own native object, so brep must stay alive
                // until the native call returns.
                IntPtr pConstBrep = Rhino.Runtime.Interop.NativeGeometryConstPointer(brep);
                IntPtr unrolledSurface = UnsafeNativeMethods.UnrollSurface(pConstBrep, docTolerance);
                // A zero pointer means the native unroll produced nothing, and the method returns
                // null.
                if (unrolledSurface == IntPtr.Zero) return null;
                // The as cast yields null if the native result is not a Brep.
                var brepOut = Rhino.Runtime.Interop.CreateFromNativePointer(unrolledSurface) as Brep;
                return brepOut;
        }
        /// <summary>
        /// Results come back only through the out parameters; the method returns true whenever it
        /// finishes, and the native pointer is passed on without a zero check.
        /// </summary>
        public static bool UnrollSurfaceWithCurvesNative(Brep brep, List<Curve> CurvesOnSurface3D, double docTolerance, out List<Curve> UnrolledCurves, out Brep UnrolledSurface)
        {
                IntPtr pConstBrep = Rhino.Runtime.Interop.NativeGeometryConstPointer(brep);
                IntPtr pConstCurves = new SimpleArrayCurvePointer(CurvesOnSurface3D).ConstPointer();
                SimpleArrayCurvePointer ptrUnrolledCurves = new SimpleArrayCurvePointer();
                // The native function appends the unrolled curves into this empty array.
                IntPtr pUnrolledCurves = ptrUnrolledCurves.NonConstPointer();
                var pBrepOut = UnsafeNativeMethods.UnrollSurfaceWithCurves(pConstBrep, pConstCurves, docTolerance, pUnrolledCurves);
                UnrolledSurface = Rhino.Runtime.Interop.CreateFromNativePointer(pBrepOut) as Brep;

                // Copies the curves out before Dispose at 189 frees the native array.
                var array = ptrUnrolledCurves.ToNonConstArray();
                UnrolledCurves = new List<Curve>();
                foreach (var item in array) UnrolledCurves.Add(item);
                ptrUnrolledCurves.Dispose();
                return true;
        }
        public static bool UnrollSurfaceAIO(Brep brep, List<Curve> CurvesOnSurface3D, List<Point3d> PointsOnSurface3D, double docTolerance, out List<Curve> UnrolledCurves, out Brep UnrolledSurface, out List<Point3d> UnrolledPoints,double relTolerance=0.01)
        {
            // ShrinkFace changes the caller's brep in place before unrolling and needs at least
            // one face, or Faces[0] throws.
            brep.Faces[0].ShrinkFace(BrepFace.ShrinkDisableSide.ShrinkAllSides);
            IntPtr pConstBrep = Rhino.Runtime.Interop.NativeGeometryConstPointer(brep);
            IntPtr pConstCurves = new SimpleArrayCurvePointer(CurvesOnSurface3D).ConstPointer();
            // Point3d holds three doubles, so the array is marshalled directly and its length is
            // passed as the count.
            Point3d[] pointsArray = PointsOnSurface3D.ToArray();
            SimpleArrayCurvePointer ptrUnrolledCurves = new SimpleArrayCurvePointer();
            IntPtr pUnrolledCurves = ptrUnrolledCurves.NonConstPointer();
            SimpleArrayPoint3d ptrUnrolledPoints = new SimpleArrayPoint3d();
            IntPtr pUnrolledPoints = ptrUnrolledPoints.NonConstPointer();
            // relTolerance defaults to 0.01 when the caller omits it.
            var pBrepOut = UnsafeNativeMethods.UnrollSurfaceAIO(pConstBrep, pConstCurves, pointsArray, pointsArray.Length, docTolerance, relTolerance, pUnrolledCurves, pUnrolledPoints);
            UnrolledSurface = Rhino.Runtime.Interop.CreateFromNativePointer(pBrepOut) as Brep;
            var array = ptrUnrolledCurves.ToNonConstArray();
            UnrolledCurves = new List<Curve>();
            foreach (var item in array) UnrolledCurves.Add(item);

            // ToArray copies the points before Dispose at 212 frees the native storage.
            var arrayPoints = ptrUnrolledPoints.ToArray();
            UnrolledPoints = new List<Point3d>();
            foreach (var item in arrayPoints) UnrolledPoints.Add(item);
            ptrUnrolledCurves.Dispose();
            ptrUnrolledPoints.Dispose();
            return true;

        }
        /// <summary>
        /// Wraps the single curve in a one-item list because the native routine takes a curve
        /// array. The native bool result is not used, and the method returns true.
        /// </summary>
        public static bool OffsetCurves(Curve inputCurve, out List<Curve> offsetCurves, double tolerance, double offsetDistance)
        {
            List<Curve> inputCurves = new List<Curve>();
            inputCurves.Add(inputCurve);
            offsetCurves = new List<Curve>();
                IntPtr pConstCurves = new SimpleArrayCurvePointer(inputCurves).ConstPointer();
                SimpleArrayCurvePointer ptrOffsets = new SimpleArrayCurvePointer();
                IntPtr pOffsets = ptrOffsets.NonConstPointer();
                UnsafeNativeMethods.OffsetCurves(pConstCurves, pOffsets, tolerance, offsetDistance);



            // Extracts the offsets before Dispose at 233; an empty native result gives an empty
            // list.
            var arrayC = ptrOffsets.ToNonConstArray();
            foreach (var item in arrayC)
            {
                offsetCurves.Add(item);
            }
            ptrOffsets.Dispose();
            return true;

        }
        /// <summary>
        /// Returns the native success flag; lofts still holds whatever breps the native side
        /// produced, even when the flag is false.
        /// </summary>
        public static bool Loft(List<Curve> inputCurves,out List<Brep> lofts)
        {
            bool res = false;
            lofts = new List<Brep>();
                IntPtr pConstCurves = new SimpleArrayCurvePointer(inputCurves).ConstPointer();
                SimpleArrayBrepPointer ptrLofts = new SimpleArrayBrepPointer();
                IntPtr pLofts = ptrLofts.NonConstPointer();
                res = UnsafeNativeMethods.Loft(pConstCurves, pLofts);

                var c = ptrLofts.Count;
                // The breps must be copied before Dispose at 250 releases the native array.
                var arrayC = ptrLofts.ToNonConstArray();

                foreach (var item in arrayC) lofts.Add(item);
                ptrLofts.Dispose();
            
            return res;
        }
        /// <summary>
        /// Passes straight through to the licence library; calling it first triggers the static
        /// constructor that loads that library.
        /// </summary>
        public static bool ValidateLicenceC(out int daysLeft, out int daysLeftContinousLE)
        {
            return UnsafeNativeMethods.ValidateLicenceC(out daysLeft, out daysLeftContinousLE);

        }

    }
}
