// Stand-in for RhinoCommon (Rhino is the CAD host, not served here): Rhino.Runtime.Interop and Rhino.Runtime.InteropWrappers. There is
// no native Rhino here: "pointers" are handles of a table of managed objects, so a pointer given out comes back as the same object.
// The project reaches these only behind its licence check (UnsafeNativeMethods), which stays in force.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.Runtime
{
    public static class Interop
    {
        static readonly List<object> s_handles = new List<object>();
        internal static IntPtr Register(object o)
        {
            lock (s_handles)
            {
                int i = s_handles.FindIndex(x => ReferenceEquals(x, o));
                if (i < 0) { s_handles.Add(o); i = s_handles.Count - 1; }
                return new IntPtr(i + 1);
            }
        }
        internal static object Lookup(IntPtr p) { lock (s_handles) { long i = p.ToInt64() - 1; return i >= 0 && i < s_handles.Count ? s_handles[(int)i] : null; } }
        public static IntPtr NativeGeometryConstPointer(GeometryBase geometry) { return geometry == null ? IntPtr.Zero : Register(geometry); }
        /// <summary>The geometry behind a handle (null for IntPtr.Zero or an unknown handle).</summary>
        public static GeometryBase CreateFromNativePointer(IntPtr pGeometry) { return Lookup(pGeometry) as GeometryBase; }
    }
}

namespace Rhino.Runtime.InteropWrappers
{
    /// <summary>An array handed to native code: here a managed list behind a handle.</summary>
    public abstract class SimpleArrayBase<T> : IDisposable
    {
        protected readonly List<T> _items;
        protected SimpleArrayBase(IEnumerable<T> items) { _items = items == null ? new List<T>() : items.ToList(); }
        public int Count => _items.Count;
        public IntPtr ConstPointer() { return Interop.Register(this); }
        public IntPtr NonConstPointer() { return Interop.Register(this); }
        public void Dispose() { }
    }
    public class SimpleArrayCurvePointer : SimpleArrayBase<Curve>
    {
        public SimpleArrayCurvePointer() : base(null) { }
        public SimpleArrayCurvePointer(IEnumerable<Curve> curves) : base(curves) { }
        public Curve[] ToNonConstArray() { return _items.ToArray(); }
    }
    public class SimpleArrayBrepPointer : SimpleArrayBase<Brep>
    {
        public SimpleArrayBrepPointer() : base(null) { }
        public Brep[] ToNonConstArray() { return _items.ToArray(); }
    }
    public class SimpleArrayPoint3d : SimpleArrayBase<Point3d>
    {
        public SimpleArrayPoint3d() : base(null) { }
        public Point3d[] ToArray() { return _items.ToArray(); }
    }
}
