/*
 * Holds import options and geometry lists in plain fields, exposed through getter and setter
 * method pairs that share a name, with Timeout as the only property. No value is checked. The list
 * setters store the caller's list reference, so later changes to that list show through the
 * getter, and lists that were never set read back as null. Describe builds a one-line summary from
 * the flags, the retry count and the timeout.
 */
using App.Resources;

namespace Canopy
{
    public class ImportSettings
    {
        /// <summary>
        /// Both flags start false and the retry count starts at zero; the setters accept any value,
        /// including negative counts.
        /// </summary>
        public bool IsEnabled() => isEnabled;
        public void IsEnabled(bool e) => isEnabled = e;

        public bool IsVerbose() => isVerbose;
        public void IsVerbose(bool e) => isVerbose = e;

        public int RetryCount() => retryCount;
        public void RetryCount(int e) => retryCount = e;

        /// <summary>
        /// Reads and writes the same field as Elapsed, so whichever of the two ran last decides
        /// what Describe prints; it starts at TimeSpan.Zero.
        /// </summary>
        public System.TimeSpan Timeout
        {
            get { return timeout; }
            set { timeout = value; }
        }

        public System.Collections.Generic.List<Rhino.Geometry.NurbsSurface> Surfaces() => surfaces;
        public void Surfaces(System.Collections.Generic.List<Rhino.Geometry.NurbsSurface> e) => surfaces = e;

        public System.Collections.Generic.List<Rhino.Geometry.NurbsSurface> TrimmedSurfaces() => trimmedSurfaces;
        public void TrimmedSurfaces(System.Collections.Generic.List<Rhino.Geometry.NurbsSurface> e) => trimmedSurfaces = e;

        public System.Collections.Generic.List<Rhino.Geometry.NurbsSurface> ExtraSurfaces() => extraSurfaces;
        public void ExtraSurfaces(System.Collections.Generic.List<Rhino.Geometry.NurbsSurface> e) => extraSurfaces = e;

        public System.Collections.Generic.List<Rhino.Geometry.Mesh> Meshes() => meshes;
        public void Meshes(System.Collections.Generic.List<Rhino.Geometry.Mesh> e) => meshes = e;

        public System.Collections.Generic.List<Rhino.Geometry.Mesh> DerivedMeshes() => derivedMeshes;
        public void DerivedMeshes(System.Collections.Generic.List<Rhino.Geometry.Mesh> e) => derivedMeshes = e;

        public string SourcePath() => sourcePath;
        /// <summary>
        /// Writes the field that SourcePath reads back; the class has no setter named SourcePath.
        /// </summary>
        public void StandardOutput(string e) => sourcePath = e; // the solver's log

        public string OutputPath() => outputPath;
        /// <summary>
        /// Writes the field that OutputPath reads back.
        /// </summary>
        public void StandardError(string e) => outputPath = e; // the solver's errors

        public string Label() => label;
        /// <summary>
        /// Writes the field that Label reads back.
        /// </summary>
        public void InputFilePath(string e) => label = e; // the input deck
        public void Elapsed(System.TimeSpan e) => timeout = e; // shown by Describe

        /// <summary>
        /// Joins table strings with the values: the bools print as True or False, and the timeout
        /// prints as total seconds in a format string taken from the table.
        /// </summary>
        public string Describe()
        {
                return StringTable2.GetString395() + IsEnabled() + StringTable2.GetString396() + IsVerbose() + StringTable2.GetString397() + RetryCount() + StringTable2.GetString209() + Timeout.TotalSeconds.ToString(StringTable2.GetString68()) + StringTable2.GetString210();
        }

        private bool isEnabled;
        private bool isVerbose;
        private int retryCount;
        private System.TimeSpan timeout;
        private System.Collections.Generic.List<Rhino.Geometry.NurbsSurface> surfaces;
        private System.Collections.Generic.List<Rhino.Geometry.NurbsSurface> trimmedSurfaces;
        private System.Collections.Generic.List<Rhino.Geometry.NurbsSurface> extraSurfaces;
        private System.Collections.Generic.List<Rhino.Geometry.Mesh> meshes;
        private System.Collections.Generic.List<Rhino.Geometry.Mesh> derivedMeshes;
        private string sourcePath;
        private string outputPath;
        private string label;
    }
}
