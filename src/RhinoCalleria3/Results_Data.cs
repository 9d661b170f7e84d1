using App.Resources;

namespace Canopy
{
    public class ImportSettings
    {
        public bool IsEnabled
        {
            get { return isEnabled; }
            set { isEnabled = value; }
        }

        public bool IsVerbose
        {
            get { return isVerbose; }
            set { isVerbose = value; }
        }

        public int RetryCount
        {
            get { return retryCount; }
            set { retryCount = value; }
        }

        public System.TimeSpan Timeout
        {
            get { return timeout; }
            set { timeout = value; }
        }

        public System.Collections.Generic.List<Rhino.Geometry.NurbsSurface> Surfaces
        {
            get { return surfaces; }
            set { surfaces = value; }
        }

        public System.Collections.Generic.List<Rhino.Geometry.NurbsSurface> TrimmedSurfaces
        {
            get { return trimmedSurfaces; }
            set { trimmedSurfaces = value; }
        }

        public System.Collections.Generic.List<Rhino.Geometry.NurbsSurface> ExtraSurfaces
        {
            get { return extraSurfaces; }
            set { extraSurfaces = value; }
        }

        public System.Collections.Generic.List<Rhino.Geometry.Mesh> Meshes
        {
            get { return meshes; }
            set { meshes = value; }
        }

        public System.Collections.Generic.List<Rhino.Geometry.Mesh> DerivedMeshes
        {
            get { return derivedMeshes; }
            set { derivedMeshes = value; }
        }

        public string SourcePath
        {
            get { return sourcePath; }
            set { sourcePath = value; }
        }

        public string OutputPath
        {
            get { return outputPath; }
            set { outputPath = value; }
        }

        public string Label
        {
            get { return label; }
            set { label = value; }
        }

        public string Describe
        {
            get
            {
                return StringTable2.GetString395() + IsEnabled + StringTable2.GetString396() + IsVerbose + StringTable2.GetString397() + RetryCount + StringTable2.GetString209() + Timeout.TotalSeconds.ToString(StringTable2.GetString68()) + StringTable2.GetString210();
            }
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
