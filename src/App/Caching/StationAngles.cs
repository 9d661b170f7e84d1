/*
 * Computes one angle in degrees per rib of the wing builder and returns them in rib order.
 * ComputeAngles walks the ribs, and CalculateAngle does the work for each one. It finds the
 * main-curve point that matches the rib's end point in Y, and blends the main curve's tangent with
 * the direction toward that point. It then turns the blend a quarter turn in the rib's work plane
 * and measures its angle against the rib's release direction.
 */
using System;
using System.Collections.Generic;
using Canopy;
using App.Surfaces;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace App.Caching
{
    public class StationAngles : CurveHelper
    {
        private readonly Curve _curve;
        private readonly WingBuilder _curveElement;
        private readonly List<Point3d> _points;

        public StationAngles(Curve curve, WingBuilder curveElement, List<Point3d> points)
        {
            _curve = curve;
            _curveElement = curveElement;
            _points = points;
        }

        public List<double> ComputeAngles()
        {
            var angles = new List<double>();
            // With no ribs or no curve, the result is an empty list rather than an exception.
            if (_curveElement?.Ribs == null || _curve == null)
                return angles;

            var curveSegments = _curveElement.Ribs;
            for (int i = 0; i < curveSegments.Count; i++)
            {
                angles.Add(CalculateAngle(curveSegments[i], i));
            }
            return angles;
        }

        private double CalculateAngle(CircleCurveDriver segment, int index)
        {
            // An invalid rib yields 0 instead of being skipped, so angle i still belongs to rib i.
            if (!segment.BaseCircle.IsValid || segment.Path == null)
                return 0;

            Point3d Pm = segment.GetEndPoint();
            Point3d p = GetPointOnCurveAtY(_curve, Pm);

            _curve.ClosestPoint(p, out double parameter);
            Vector3d tangentMain = _curve.TangentAt(parameter);
            // Flipping the tangent so that Y is non-negative makes the result independent of which
            // way the main curve runs.
            if (tangentMain.Y < 0) tangentMain *= -1;

            segment.Path.ClosestPoint(Pm, out double parameter2);
            Vector3d tangentContour = segment.Path.TangentAt(parameter2);
            tangentMain.Unitize();
            tangentContour.Unitize();

            // A rib counts as transitional when its start-to-far direction runs at least as much
            // along Y as along X, and the contour tangent is then oriented by Y rather than X.
            if (IsTransitionSegment(segment, out double parameter3))
            {
                if (tangentContour.Y < 0) tangentContour *= -1;
            }
            else
            {
                if (tangentContour.X < 0) tangentContour *= -1;
            }

            Vector3d vector = p - Pm;
            vector.Unitize();

            Transform toBasePlane = Transform.PlanarProjection(segment.GetWorkPlane());
            Vector3d proTenVecPTC = toBasePlane * tangentMain;
            Vector3d proVecP = toBasePlane * vector;

            // The weights come from the rib's angle to world Y. An angle of 0 gives the tangent
            // weight 1 and the vector weight 0, while π/4 gives 0.5 and 0.5.
            CalculateWeights(parameter3, proTenVecPTC, proVecP, out Vector3d weightedTangentMain, out Vector3d weightedVector);
            Vector3d sum = weightedTangentMain + weightedVector;
            sum.Unitize();

            Vector3d releaseDir = segment.GetStartPoint() - segment.GetFarPoint();
            Vector3d Pseudoline = new Vector3d(sum);
            // The quarter turn about the plane normal makes the blended direction perpendicular
            // within the work plane.
            Pseudoline.Rotate(Math.PI / 2, segment.GetWorkPlane().Normal);

            return UnsignedAngleBetween(Pseudoline, releaseDir) * 180 / Math.PI;
        }

        private void CalculateWeights(double transitionAngle, Vector3d inputA, Vector3d inputB, out Vector3d outputA, out Vector3d outputB)
        {
            // The tangent weight falls linearly, from 1 at an angle of 0 to 0 at π/2.
            double weightA = (Math.PI / 2 - Math.Abs(transitionAngle)) / (Math.PI / 2);
            double weightB = 1 - weightA;

            outputA = inputA * weightA;
            outputB = inputB * weightB;
        }

        private bool IsTransitionSegment(CircleCurveDriver segment, out double parameter)
        {
            Vector3d tangent = segment.GetFarPoint() - segment.GetStartPoint();
            tangent.Unitize();

            Transform transform = Transform.PlanarProjection(Plane.WorldXY);

            // The angle is measured in the XY plane, in radians.
            parameter = UnsignedAngleBetween(transform * tangent, Vector3d.YAxis);

            return Math.Abs(tangent.X) <= Math.Abs(tangent.Y);
        }

        private Point3d GetPointOnCurveAtY(Curve curve, Point3d point)
        {
            double xValue = curve.PointAtStart.X;
            Point3d testPt = new Point3d(xValue, point.Y, 0);

            // A vertical line through the curve's start X at the point's Y reaches 500 units above
            // and below, and the first point-type hit is taken; if nothing is hit, testPt at Z 0
            // is returned unchanged.
            var curveIntersections = Intersection.CurveCurve(new LineCurve(testPt - new Vector3d(0, 0, 500), testPt + new Vector3d(0, 0, 500)), curve, 0.01, 0.01);
            Point3d result = testPt;

            if (curveIntersections != null && curveIntersections.Count > 0)
            {
                foreach (var it in curveIntersections)
                {
                    if (it.IsPoint)
                    {
                        result = it.PointA;
                        break;
                    }
                }
            }

            return result;
        }
    }
}
