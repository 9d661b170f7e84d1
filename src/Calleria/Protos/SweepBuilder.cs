using System.Collections.Generic;

namespace App.Surfaces
{
    public partial class SweepBuilder : App.Caching.RibBuilder2
    {
        #region Properties

        public List<Rhino.Geometry.Curve> ProfileCurves = new List<Rhino.Geometry.Curve>();

        public List<Rhino.Geometry.Point3d> ProfilePoints = new List<Rhino.Geometry.Point3d>();
        public List<Rhino.Geometry.Point3d> GuidePoints { get; private set; } = new List<Rhino.Geometry.Point3d>();

        #endregion

    }
}
