/*
 * Builds a guide curve for where two round tubes meet at BasePoint, falling back to SourceCircle
 * whenever a step cannot produce one. BuildCylinders turns FirstDirection, SecondDirection,
 * BasePoint and Radius into two open cylinder breps. BuildTrimmedCurve or BuildPlaneIntersection
 * then reads those breps to set GuideCurve. Each of them sets ForceCircle when it falls back, and
 * may move Center onto the result. The breps must therefore exist before either build method runs;
 * otherwise both only flag the fallback.
 */
using System;
using System.Collections.Generic;
using Canopy;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace App.Caching
{
    /// <summary>
    /// Callers set the directions, BasePoint, Radius, SourceCircle and Center; the build methods
    /// write FirstBrep, SecondBrep, GuideCurve, ForceCircle, CutPlane and the snapped Center.
    /// </summary>
    public class CircularIntersectionTool : CurveHelper
    {
        public Plane CutPlane { get; private set; }
        public Brep FirstBrep { get; internal set; }
        public Brep SecondBrep { get; internal set; }
        public Curve GuideCurve { get; private set; }
        /// <summary>
        /// BuildTrimmedCurve never clears this flag, so a true value left by an earlier call still
        /// forces the circle there.
        /// </summary>
        public bool ForceCircle { get; private set; }
        public Circle SourceCircle { get; set; }
        public Point3d Center { get; set; }
        public Point3d BasePoint { get; set; }
        public bool ForceCurve { get; internal set; }
        /// <summary>
        /// ComputeCutPlane sets this to true when the two unit directions coincide, and nothing
        /// here sets it back to false.
        /// </summary>
        public bool IsParallel;
        public Vector3d FirstDirection { get; set; }
        public Vector3d SecondDirection { get; set; }
        public double Radius { get; set; }
        public bool SkipJoin { get; internal set; }
        /// <summary>
        /// CylinderHeight becomes each cylinder's upper extent and CylinderHalfLength*2 its lower
        /// one, so with the defaults a tube runs from -40 to 40 along its axis.
        /// </summary>
        public double CylinderHeight = 40;
        public double CylinderHalfLength = 20;

        public CircularIntersectionTool()
        {
        }

        public CircularIntersectionTool(Circle circle)
        {
            this.SourceCircle = circle;
        }

        /// <summary>
        /// When IsParallel is true no cylinders are built, and FirstBrep and SecondBrep keep
        /// whatever they already held.
        /// </summary>
        public void BuildCylinders()
        {
            Vector3d plane1Normal = new Vector3d(0, 0, 1);
            Vector3d vectorA = this.FirstDirection;
            Vector3d vectorB = this.SecondDirection;

            if (this.IsParallel)
            {
                plane1Normal = Vector3d.CrossProduct(vectorA, vectorB);
            }
            else
            {
                Cylinder cylinder1 = this.CreateCylinder(plane1Normal, this.BasePoint, this.Radius, vectorA);
                Cylinder cylinder2 = this.CreateCylinder(-plane1Normal, this.BasePoint, this.Radius, vectorB);
                // Extending the tubes backward past BasePoint makes them overlap on both sides of
                // it rather than only ahead of it.
                cylinder1.Height1 = -this.CylinderHalfLength * 2;
                cylinder2.Height1 = -this.CylinderHalfLength * 2;
                // Uncapped surfaces mean that a brep-brep intersection yields only the seam
                // between the tube walls.
                Brep brep1 = cylinder1.ToBrep(false, false);
                Brep brep2 = cylinder2.ToBrep(false, false);
                this.FirstBrep = brep1;
                this.SecondBrep = brep2;
            }
        }

        /// <summary>
        /// The value passed is used as a diameter: a Radius of 10 gives a circle of radius 5 in the
        /// plane normal to axis, centred at pos.
        /// </summary>
        private Cylinder CreateCylinder(Vector3d plane1Normal, Point3d pos, double diameter, Vector3d axis)
        {
            Vector3d vector3D1 = axis;
            Plane plane = new Plane(pos, vector3D1);
            Point3d center = pos;
            Circle circle = new Circle(plane, center, diameter / 2);
            return new Cylinder(circle, this.CylinderHeight);
        }

        /// <summary>
        /// Intersects the two tubes, keeps the part of the seam lying in a plane fitted through it,
        /// and accepts it only if it joins into one curve that is closed or can be closed.
        /// </summary>
        public void BuildTrimmedCurve()
        {
            if (this.ForceCurve || this.IsParallel || this.SkipJoin)
            {
                this.GuideCurve = this.SourceCircle.ToNurbsCurve();
            }
            else
            {
                // This early return leaves GuideCurve unchanged and does not move Center.
                if (this.SecondBrep == null || this.FirstBrep == null)
                {
                    this.ForceCircle = true;
                    return;
                }
                Curve[] curves;
                Intersection.BrepBrep(this.FirstBrep, this.SecondBrep, 0.01, out curves, out Point3d[] _);
                Plane newPlane;
                // The plane is fitted through three points sampled near the middle of each
                // intersection curve.
                Plane.FitPlaneToPoints(this.SamplePoints(new List<Curve>((IEnumerable<Curve>)curves)), out newPlane);
                Point3d pointNew = newPlane.ClosestPoint(this.SourceCircle.Center);
                // The disk is centred on the source centre projected onto the fitted plane, with a
                // radius of ten times the SourceCircle radius.
                Circle circle = new Circle(newPlane, pointNew, this.SourceCircle.Radius * 10.0);
                Curve nurbsCurve = circle.ToNurbsCurve();
                if (nurbsCurve == null)
                {
                    this.ForceCircle = true;
                    return;
                }
                Brep brep = Brep.CreateTrimmedPlane(circle.Plane, nurbsCurve);
                List<Curve> curveList = new List<Curve>();
                foreach (Curve crvToTrim in curves)
                {
                    // Each seam piece is split by the disk; only the pieces lying within 0.001 of
                    // the plane are kept, and they are flattened onto it.
                    foreach (Curve curve3 in crvToTrim.Split(brep, 0.001, 0.1))
                    {
                        if (curve3.IsInPlane(circle.Plane, 0.001))
                        {
                            Transform xform = Transform.PlanarProjection(circle.Plane);
                            curve3.Transform(xform);
                            curveList.Add(curve3);
                        }
                    }
                }
                Curve[] curveArray = Curve.JoinCurves((IEnumerable<Curve>)curveList);
                // If more or fewer than one curve results from the join, the source circle is used
                // instead. A gap of up to 2.0 is closed; a wider one sets ForceCircle, and the
                // check below then replaces the curve assigned here.
                if (curveArray.Length == 1)
                {
                    Curve curve = curveArray[0];
                    if (!curve.IsClosed)
                    {
                        if (curve.IsClosable(2.0))
                        {
                            curve.MakeClosed(2.0);
                        }
                        else
                        {
                            this.GuideCurve = this.SourceCircle.ToNurbsCurve();
                            this.ForceCircle = true;
                        }
                        curve.RemoveShortSegments(2.0);
                    }
                    this.GuideCurve = curve;
                }
                else
                {
                    this.ForceCircle = true;
                    this.GuideCurve = this.SourceCircle.ToNurbsCurve();
                }
            }
            if (this.ForceCircle)
            {
                this.GuideCurve = this.SourceCircle.ToNurbsCurve();
            }
            // Snaps Center onto the guide curve. For example, with Center (7,0,0) and a radius-5
            // circle about the origin in XY, the offset is (-2,0,0) and Center becomes (5,0,0).
            if (this.GuideCurve != null)
            {
                this.GuideCurve.ClosestPoint(this.Center, out double t);
                Vector3d offset = this.GuideCurve.PointAt(t) - this.Center;
                this.Center = this.Center + offset;
            }
        }

        /// <summary>
        /// Cuts FirstBrep with the plane from ComputeCutPlane and uses the section as GuideCurve,
        /// falling back to SourceCircle when the cut gives nothing.
        /// </summary>
        public void BuildPlaneIntersection()
        {
            // Here ForceCircle is true only if the source circle could not be converted to a
            // curve.
            if (this.ForceCurve || this.SkipJoin)
            {
                this.GuideCurve = this.SourceCircle.ToNurbsCurve();
                this.ForceCircle = this.GuideCurve == null;
                return;
            }
            // Returns without touching GuideCurve or Center.
            if (this.SecondBrep == null || this.FirstBrep == null)
            {
                this.ForceCircle = true;
                return;
            }
            Plane plane = this.ComputeCutPlane();
            if (plane == Plane.Unset || this.IsParallel)
            {
                this.GuideCurve = this.SourceCircle.ToNurbsCurve();
                this.ForceCircle = this.GuideCurve == null;
                return;
            }
            // Only FirstBrep is cut, with tolerance 0.002; several section pieces are joined and
            // the first joined curve is kept.
            if (Intersection.BrepPlane(this.FirstBrep, plane, 0.002, out Curve[] curves, out Point3d[] _))
            {
                if (curves != null && curves.Length != 0)
                {
                    if (curves.Length > 1)
                    {
                        Curve[] curveArray = Curve.JoinCurves((IEnumerable<Curve>)curves);
                        // If the join returns nothing, GuideCurve and ForceCircle keep their
                        // earlier values and the checks below decide.
                        if (curveArray.Length != 0)
                        {
                            this.GuideCurve = curveArray[0];
                            this.ForceCircle = false;
                        }
                    }
                    else
                    {
                        this.GuideCurve = curves[0];
                        this.ForceCircle = false;
                    }
                }
                else
                    this.ForceCircle = true;
            }
            else
                this.ForceCircle = true;
            if (this.ForceCircle || this.GuideCurve == null)
                this.GuideCurve = this.SourceCircle.ToNurbsCurve();
            // Center moves only when a real section curve is in use; the circle fallback leaves it
            // where it was.
            if (this.GuideCurve == null || this.ForceCircle)
                return;
            this.GuideCurve.ClosestPoint(this.Center, out double t);
            Point3d point3d = this.GuideCurve.PointAt(t);
            this.Center = point3d;
        }

        /// <summary>
        /// Takes three points per curve, at 40, 50 and 60 percent of its length, so two curves give
        /// six points; an empty list gives none.
        /// </summary>
        private List<Point3d> SamplePoints(List<Curve> slices)
        {
            List<Point3d> point3dList = new List<Point3d>();
            for (int index = 0; index < slices.Count; ++index)
            {
                Curve curve = slices[index];
                Point3d point3d1 = curve.PointAtNormalizedLength(0.5);
                Point3d point3d2 = curve.PointAtNormalizedLength(0.4);
                Point3d point3d3 = curve.PointAtNormalizedLength(0.6);
                point3dList.Add(point3d1);
                point3dList.Add(point3d2);
                point3dList.Add(point3d3);
            }
            return point3dList;
        }

        /// <summary>
        /// The plane passes through BasePoint with a normal along the difference of the unit
        /// directions. For example, with (1,0,0) and (0,1,0) the normal is (-1,1,0)/√2, so the
        /// plane contains the bisector (1,1,0) and the Z axis.
        /// </summary>
        private Plane ComputeCutPlane()
        {
            Vector3d vector3d1 = new Vector3d(this.FirstDirection);
            Vector3d vector3d2 = new Vector3d(this.SecondDirection);
            vector3d1.Unitize();
            vector3d2.Unitize();
            Vector3d vector3d3 = vector3d2 - vector3d1;
            // Only nearly equal directions trip this test; opposite directions give a difference
            // of length 2.
            if (vector3d3.Length < 1.0 / 1000.0)
            {
                this.IsParallel = true;
                return Plane.Unset;
            }
            vector3d3.Unitize();
            this.CutPlane = new Plane(this.BasePoint, vector3d3);
            return this.CutPlane;
        }

        /// <summary>
        /// Shifts BasePoint by half of Radius, perpendicular to each direction within the plane,
        /// forward for start and backward otherwise. It then returns the midpoint of closest
        /// approach of the two shifted lines.
        /// </summary>
        private Point3d ComputeOffsetIntersection(Plane plane, bool start)
        {
            int num = start ? 1 : -1;
            Vector3d axis1 = Vector3d.CrossProduct(this.FirstDirection, plane.Normal);
            axis1.Unitize();
            axis1 *= this.Radius / 2.0;
            Vector3d axis2 = Vector3d.CrossProduct(this.SecondDirection, plane.Normal);
            axis2.Unitize();
            axis2 *= this.Radius / 2.0;
            Point3d point3d1 = this.BasePoint + (double)num * axis1;
            Point3d point3d2 = this.BasePoint + (double)num * axis2;
            Vector3d vectorX = this.FirstDirection;
            Vector3d vectorY = this.SecondDirection;
            return this.ClosestMidpoint(point3d1, vectorX, point3d2, vectorY);
        }

        /// <summary>
        /// Solves for the closest points of lines A+sX and B+tY and returns their midpoint. For
        /// example, with A(0,0,0), X(1,0,0), B(0,1,1) and Y(0,1,0), s=0 and t=-1, giving points
        /// (0,0,0) and (0,0,1) and the result (0,0,0.5).
        /// </summary>
        private Point3d ClosestMidpoint(
          Point3d pointA,
          Vector3d vectorX,
          Point3d pointB,
          Vector3d vectorY)
        {
            Vector3d vector3d = pointA - pointB;
            double num1 = vectorX * vectorX;
            double num2 = vectorX * vectorY;
            double num3 = vectorY * vectorY;
            double num4 = vectorX * vector3d;
            double num5 = vectorY * vector3d;
            double num6 = num1 * num3 - num2 * num2;
            // A near-zero determinant means the lines are parallel and have no unique closest
            // pair, so pointA is returned.
            if (Math.Abs(num6) < 1E-10)
                return pointA;
            double num7 = (num2 * num5 - num3 * num4) / num6;
            double num8 = (num1 * num5 - num2 * num4) / num6;
            Point3d ptOnLineA = pointA + num7 * vectorX;
            return (ptOnLineA + (pointB + num8 * vectorY)) / 2.0;
        }
    }
}
