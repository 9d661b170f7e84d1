// Excel's objects are COM objects only when Excel itself serves them. Any other object (a stand-in, or Mono without COM)
// holds no COM reference, and the framework's Marshal.ReleaseComObject throws for it, so there is nothing to release.
namespace Calleria.ExcelMan
{
    internal static class Marshal
    {
        public static int ReleaseComObject(object o) =>
            System.Runtime.InteropServices.Marshal.IsComObject(o) ? System.Runtime.InteropServices.Marshal.ReleaseComObject(o) : 0;
    }
}

namespace Canopy
{
    internal static class Marshal
    {
        public static int ReleaseComObject(object o) => Calleria.ExcelMan.Marshal.ReleaseComObject(o);
    }
}
