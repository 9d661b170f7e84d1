using System.Collections.Generic;

namespace App.Surfaces
{
    public partial class SweepBuilder : App.Caching.RibBuilder2
    {
        #region Properties

        public List<Rhino.Geometry.Curve> ProfileCurves = new List<Rhino.Geometry.Curve>();

        public List<Rhino.Geometry.Point3d> ProfilePoints = new List<Rhino.Geometry.Point3d>();
        public List<Rhino.Geometry.Point3d> GuidePoints { get; private set; } = new List<Rhino.Geometry.Point3d>();

        // The names CanopyModel2 and UnrollingCommand use: the strut dividers, the section curves pulled onto the strips, and the strip unroll.
        public void Thickness(List<double> e) => Offsets = e;
        public void SetCurves(List<Rhino.Geometry.Curve> e) => Guides = e;
        /// <summary>
        /// Reruns only the layout and strips. The sweep is not regenerated, so call Generate first
        /// after changing the ribs.
        /// </summary>
        public void Rebuild() => Execute();

        #endregion

    }
}
