/*
 * Turns a curve into a polyline of 101 points spaced evenly by arc length and keeps it with the
 * source curve and a color. The conduit then draws it as a dashed polyline. The polyline is built
 * once, in the constructor.
 */
using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace Canopy
{
    public class TessellatedCurve
    {
        public const int PatternId = 252645135;
        const int subDivisions = 100;
        Curve curve;
        Polyline polyline;
        Color color;

        public Curve SourceCurve { get { return curve; } private set { curve = value; } }

        public Polyline Polyline { get { return polyline; } private set { polyline = value; } }

        public Color Color { get { return color; } private set { color = value; } }

        public TessellatedCurve(Curve _curve,Color _color)
        {
            SourceCurve = _curve;
            Color = _color;
            Polyline = CreatePolylineFromCurveUniformSubdivisons(_curve);
        }

        static Polyline CreatePolylineFromCurveUniformSubdivisons(Curve _curve)
        {
            // A null curve gives a null Polyline, which the conduit's polyline drawing skips.
            if (_curve == null) return null;

            List<Point3d> tempPoints = new List<Point3d>();
            // i runs from 0 to 100 inclusive, so both ends are included; i = 50 gives normalized
            // length 0.5, the point halfway along the curve.
            for (int i = 0; i <= 100; i++)
            {
                tempPoints.Add(_curve.PointAtNormalizedLength(i / (double)100));
            }
            Polyline GeometryPreview = new Polyline(tempPoints);

            return GeometryPreview;
        }
    }
}
