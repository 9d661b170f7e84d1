/*
 * Holds a guide curve (Path) with a base circle, two boundary breps and a set of tracked points,
 * and places those points on the curve by angle or fraction of its length. BuildPath creates Path
 * from the breps and circle, using a section step and falling back to a circular intersection tool
 * if that fails. The placement methods measure from the start point's closest spot on Path.
 * GetPointAtAngle chooses its travel direction with FlipTraceCurveDirection; PlaceAtFraction
 * chooses it by whether the curve climbs in Z. RebuildPath re-seams and resamples Path. RotateAll,
 * TranslateAll and ScaleAbout apply one transform to the circle, the curve and the tracked points
 * so they stay consistent. Path and the start point must be set before any placement call gives a
 * real result.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Collections.Generic;
using Rhino;
using Rhino.UI;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Display;
using App.Resources;
using Canopy;
namespace App.Caching
{
    public class CircleCurveDriver : CurveHelper
    {
        #region Members
        /// <summary>
        /// BuildPath passes Offset and Displacement to the section step as its X and Y axes. It
        /// passes Tangent and Direction to the fallback tool as its two directions.
        /// FlipTraceCurveDirection also uses Direction to pick the sign of an angle.
        /// </summary>
        public Vector3d Offset = new Vector3d(0, 0, 0);
        public Vector3d Displacement = new Vector3d(0, 0, 0);
        public Vector3d Direction = new Vector3d(0, 0, 0);
        public Vector3d Tangent = new Vector3d(0, 0, 0);

        /// <summary>
        /// Tracked points start at (-1,-1,-1) and the angle at -1. Getters return these values
        /// until a setter or a placement method replaces them.
        /// </summary>
        private Point3d startPoint = new Point3d(-1, -1, -1);
        private Point3d endPoint = new Point3d(-1, -1, -1);
        /// <summary>
        /// Set only by PlaceAtAngle and PlaceAtFraction: true when Path exists, false when it is
        /// null.
        /// </summary>
        private bool flipped;
        private Point3d midPoint = new Point3d(-1, -1, -1);
        /// <summary>
        /// Set only by PlaceAtAngleAndNext, following the same null-Path rule as the flipped flag.
        /// </summary>
        private bool reversed;
        private Point3d farPoint = new Point3d(-1, -1, -1);
        private double angle = -1;
        /// <summary>
        /// Feeds both the section step's IsEnabled and the fallback tool's IsParallel in BuildPath.
        /// </summary>
        private bool locked;

        public Point3d GetStartPoint()
        {
            return startPoint;
        }

        public void SetStartPoint(Point3d value)
        {
            startPoint = value;
        }

        public Point3d GetEndPoint()
        {
            return endPoint;
        }

        public void SetEndPoint(Point3d value)
        {
            endPoint = value;
        }

        public bool GetFlipped()
        {
            return flipped;
        }

        private void SetFlipped(bool value)
        {
            flipped = value;
        }

        public Point3d GetMidPoint()
        {
            return midPoint;
        }

        public void SetMidPoint(Point3d value)
        {
            midPoint = value;
        }

        public bool GetReversed()
        {
            return reversed;
        }

        private void SetReversed(bool value)
        {
            reversed = value;
        }

        public Point3d GetFarPoint()
        {
            return farPoint;
        }

        public void SetFarPoint(Point3d value)
        {
            farPoint = value;
        }

        public double GetAngle()
        {
            return angle;
        }

        public void SetAngle(double value)
        {
            angle = value;
        }

        public bool GetLocked()
        {
            return locked;
        }

        internal void SetLocked(bool value)
        {
            locked = value;
        }

        #region Gauge geometries
        /// <summary>
        /// A struct field, so the Rotate, Translate and Transform calls on it in this class change
        /// the stored circle in place.
        /// </summary>
        public Circle BaseCircle;
        public Brep TopBrep;
        public Brep BottomBrep;
        public Brep SideBrep;
        public Brep CapBrep;
        private Cone startCone;
        private Cone endCone;
        /// <summary>
        /// Most methods do nothing when this is null. TranslateAll and TryFitCircle dereference it
        /// without a check, so Path must be set before they are called.
        /// </summary>
        public Curve Path;
        public Curve ProfileCurve => Path; // the rib's section curve, as CanopyModel2 and UnrollingCommand name it
        public Curve Profile => Path;
        public Point3d GetCenter() => GetFarPoint(); // the rib circle's centre (WingBuilder sets it as the far point)
        public Point3d GetSeamPoint() => GetStartPoint(); // the rib's point on the leading edge
        public bool IsClosed;
        private Point3d axisPoint;
        private bool aligned;
        private bool mirrored;
        /// <summary>
        /// Used as the projection plane in SnapPointToPlane, the cut plane in BuildPath, the fit
        /// plane in FitCenterFromEllipse and the base of CreateCornerBrep.
        /// </summary>
        private Plane workPlane;
        private Point3d projectedPoint;

        public Cone GetStartCone()
        {
            return startCone;
        }

        public void SetStartCone(Cone value)
        {
            startCone = value;
        }

        public Cone GetEndCone()
        {
            return endCone;
        }

        public void SetEndCone(Cone value)
        {
            endCone = value;
        }

        public Point3d GetAxisPoint()
        {
            return axisPoint;
        }

        private void SetAxisPoint(Point3d value)
        {
            axisPoint = value;
        }

        public bool GetAligned()
        {
            return aligned;
        }

        public void SetAligned(bool value)
        {
            aligned = value;
        }

        public bool GetMirrored()
        {
            return mirrored;
        }

        public void SetMirrored(bool value)
        {
            mirrored = value;
        }

        public Plane GetWorkPlane()
        {
            return workPlane;
        }

        internal void SetWorkPlane(Plane value)
        {
            workPlane = value;
        }

        public Point3d GetProjectedPoint()
        {
            return projectedPoint;
        }

        private void SetProjectedPoint(Point3d value)
        {
            projectedPoint = value;
        }

        #endregion

        #endregion

        #region Constructors
        public CircleCurveDriver()
        { }
        #endregion

        #region Methods
        /// <summary>
        /// Replaces the start point with its closest point on Path; does nothing when Path is null.
        /// </summary>
        public void SnapPointToPath()
        {
            if (Path != null)
            {
                var p = this.GetStartPoint();

                Path.ClosestPoint(p, out double t);
                var closest = Path.PointAt(t);

                SetStartPoint(closest);
            }
        }

        public void SnapPointToPlane()
        {
            if (Path != null)
            {
                if (this.GetWorkPlane().IsValid)
                {
                    // The planar projection drops the start point onto the work plane first, so
                    // the closest-point search starts from the flattened position.
                    Transform trans = Transform.PlanarProjection(this.GetWorkPlane());
                    Point3d projected = this.GetStartPoint();
                    projected.Transform(trans);
                    Path.ClosestPoint(projected, out double t);
                    var closest = Path.PointAt(t);

                    SetStartPoint(closest);
                }
                else
                {
                    // When the work plane is not valid, no projection is done and the point snaps
                    // straight to Path.
                    SnapPointToPath();
                }
            }
        }
        /// <summary>
        /// With no Path, the end point is reset to the origin and the flipped flag is cleared.
        /// </summary>
        public void PlaceAtAngle(double degrees)
        {
            if (Path == null)
            {
                SetEndPoint(new Point3d(0, 0, 0));
                SetFlipped(false);
            }
            else
            {
                SetFlipped(true);
                
                #region Clculate the start paramtr

                Curve temp = Path.DuplicateCurve();
                
                temp.ClosestPoint(GetStartPoint(), out double t, 3.0);
                Point3d point = temp.PointAt(t);
                temp.ChangeClosedCurveSeam(t);
                temp.SetStartPoint(point);
                var ahead = temp.PointAtNormalizedLength(0.1);
                if (ahead.Z<temp.PointAtStart.Z)
                {
                    temp.Reverse();
                }
                // The end point comes from GetPointAtAngle, which measures along Path itself from
                // the start point's position.
                SetEndPoint(GetPointAtAngle(degrees));
                #endregion
            }
        }

        /// <summary>
        /// Set the new end point acording to the angle value 
        /// </summary>
        /// <param name="degrees"></param>
        public void PlaceAtFraction(double degrees)
        {
            // Same null-Path handling as PlaceAtAngle.
            if (Path == null)
            {
                SetEndPoint(new Point3d(0, 0, 0));
                SetFlipped(false);
            }
            else
            {
                SetFlipped(true);
                // For example, 90 degrees gives fraction 0.25: a quarter of the curve length from
                // the start point. The fraction is not wrapped, so degrees is expected to stay
                // within 0..360.
                double fraction = degrees / 360.0;

                #region Clculate the start paramtr

                Curve temp = Path.DuplicateCurve();
                
                // The maximum distance of 3.0 limits the closest-point search to points within 3
                // units of the start point.
                temp.ClosestPoint(GetStartPoint(), out double t,3.0);
                Point3d point = temp.PointAt(t);
                // Moving the seam and start to the snapped point makes normalized length 0 fall on
                // the start point. This only applies to a closed curve.
                temp.ChangeClosedCurveSeam(t);
                temp.SetStartPoint(point);
                // The point 10% along the curve is compared in height with the start. If it is
                // lower, the curve is reversed so that lengths are measured in the rising
                // direction.
                var ahead = temp.PointAtNormalizedLength(0.1);
                if (ahead.Z < temp.PointAtStart.Z)
                {
                    temp.Reverse();
                }
                SetEndPoint(temp.PointAtNormalizedLength(fraction));
               

                #endregion
            }
        }

        /// <summary>
        /// Returns the point that lies degrees/360 of the curve length away from the start point,
        /// travelling in the direction chosen by FlipTraceCurveDirection. Returns the origin when
        /// Path is null.
        /// </summary>
        public Point3d GetPointAtAngle(double degrees)
        {
            if(Path != null)
            {
                Curve crv = Path.DuplicateCurve();

                // Setting the copy's domain to 0..100 leaves Path's own parameterization
                // untouched. The span [0, t] below then covers the curve from its domain start to
                // the start point.
                crv.Domain = new Interval(0, 100);
                crv.ClosestPoint(GetStartPoint(), out var t, 3.0);
                bool flippedDir = false;
                Interval span = new Interval(0, t);
                flippedDir = FlipTraceCurveDirection(flippedDir);
                // ratio is the start point's normalized position along the curve. For example, 20
                // of 100 length units gives 0.2.
                var ratio = crv.GetLength(span) / crv.GetLength();
                // Angles move backwards along the curve by default. Example: ratio 0.2 and 90
                // degrees gives -0.25 + 0.2 = -0.05, which wraps to 0.95. If the direction is
                // flipped, the result is 0.25 + 0.2 = 0.45.
                var invert = -degrees/360.0;
                if (flippedDir)
                {
                    invert = invert * -1;
                }
                var angledRatio = invert + ratio;
                // A single wrap by ±1 brings the sum back into 0..1 whenever degrees lies within
                // -360..360.
                if (angledRatio < 0)
                {
                    angledRatio = angledRatio + 1;
                }
                if (angledRatio > 1)
                {
                    angledRatio = angledRatio - 1;
                }
                var tip = crv.PointAtNormalizedLength(angledRatio); 
                return tip;
            }
            return new Point3d(0, 0, 0);
        }

        /// <summary>
        /// Returns true when the curve's turning sense about the circle centre roughly matches
        /// Direction. Otherwise it returns the value passed in.
        /// </summary>
        private bool FlipTraceCurveDirection(bool dir)
        {
            var TraceCurvearrow = new Vector3d(this.Direction);
            TraceCurvearrow.Unitize();
            var CircleArrowPoint = BaseCircle.Center + (TraceCurvearrow * 50);

            var VectorA = Path.PointAtStart - BaseCircle.Center;
            var VectorB = Path.PointAtNormalizedLength(0.1) - BaseCircle.Center;
            // The cross product of the centre-to-start and centre-to-10% vectors is normal to the
            // curve's local sweep. By the right-hand rule, its sign follows the direction the
            // curve turns around the centre.
            var VectorC = Vector3d.CrossProduct(VectorA, VectorB);
            VectorC.Unitize();
            var TraceCurveArrowPoint = BaseCircle.Center + (VectorC * 50);
            // Both tips lie 50 units from the centre, so their distance is 100·sin(θ/2), where θ
            // is the angle between the two directions. This is below 50 only when θ is under 60
            // degrees.
            var distanceCtnor = TraceCurveArrowPoint.DistanceTo(CircleArrowPoint);
            var distanceCcenter = BaseCircle.Center.DistanceTo(CircleArrowPoint);
            if (distanceCtnor < distanceCcenter)
            {
                dir = true;
            }
                    
            
            return dir;
        }

        /// <summary>
        /// Set the new mid point and axis point acording to the angle value 
        /// </summary>
        /// <param name="degrees"></param>
        public void PlaceAtAngleAndNext(double degrees)
        {
            // With no Path, the mid point is set to the origin and the reversed flag is cleared.
            if (Path == null)
            {
                SetMidPoint(new Point3d(0, 0, 0));
                SetReversed(false);
            }
            else
            {
                SetReversed(true);
                double fraction = degrees / 360.0;

                #region Calculate the start paramtr

                Curve temp = Path.DuplicateCurve();


                // This search accepts points up to 40 units from the start point, wider than the
                // 3-unit limit used by the other placement methods.
                temp.ClosestPoint(GetStartPoint(), out double t,40.0);
                Point3d point = temp.PointAt(t);

                temp.ChangeClosedCurveSeam(t);
                temp.SetStartPoint(point);
                bool flippedDir = false;
                if (temp.PointAtNormalizedLength(0.1).Z < temp.PointAtStart.Z)
                {
                    flippedDir = true;
                }
                if (!flippedDir)
                {
                    SetMidPoint(temp.PointAtNormalizedLength(fraction));
                    // The axis point sits 3% of the curve length beyond the mid point, giving a
                    // short step along the curve.
                    SetAxisPoint(temp.PointAtNormalizedLength(fraction + 0.03));
                }
                else
                {
                    SetMidPoint(temp.PointAtNormalizedLength(1 - fraction));
                    SetAxisPoint(temp.PointAtNormalizedLength(1 - (fraction + 0.03)));
                }
                #endregion
            }
            // The mid point and axis point end up at GetPointAtAngle(degrees) and one degree
            // further along. Both are the origin when Path is null.
            SetMidPoint(GetPointAtAngle(degrees));
            SetAxisPoint(GetPointAtAngle(degrees + 1.0));
            
        }


        /// <summary>
        /// Re-seams Path at the start point, or at the mid point while dragging. It then replaces
        /// Path with an 80-point rebuild of the same degree, which keeps the end tangents.
        /// </summary>
        public void RebuildPath(bool draging)
        {

            var tip = GetStartPoint();
            if (draging)
            {
                tip = GetMidPoint();

            }
            if (Path != null)
            {
                // The 300-unit maximum distance allows a tip far from the curve to still find its
                // closest point.
                Path.ClosestPoint(tip, out double t, 300);
                var closest = Path.PointAt(t);
                Path.ChangeClosedCurveSeam(t);
                Path.SetStartPoint(closest);


                var crv = Path.DuplicateCurve();
                crv.ChangeClosedCurveSeam(t);
                crv.SetStartPoint(closest);

                Path = crv;

                Path = Path.Rebuild(80 , Path.Degree, true);
            }
        }



        /// <summary>
        /// The angle is in radians, as RhinoCommon rotations take it. SideBrep, CapBrep, the cones,
        /// the work plane and the projected point are not rotated.
        /// </summary>
        public void RotateAll(double angle, Vector3d axis, Point3d center)
        {
            this.TopBrep?.Rotate(angle, axis, center);
            this.BottomBrep?.Rotate(angle, axis, center);
            this.BaseCircle.Rotate(angle, axis, center);
            this.Path?.Rotate(angle, axis, center);

            // Point3d is a value type, so each tracked point is transformed and written back
            // through its setter.
            var trans = Transform.Rotation(angle, axis, center);

            this.SetEndPoint(trans * this.GetEndPoint());
            this.SetStartPoint(trans * this.GetStartPoint());
            this.SetFarPoint(trans * this.GetFarPoint());
            this.SetMidPoint(trans * this.GetMidPoint());
            this.SetAxisPoint(trans * this.GetAxisPoint());
        }


        /// <summary>
        /// Moves BaseCircle, and the far point with it, so that the circle passes through the start
        /// point; it does nothing if the circle is invalid.
        /// </summary>
        public void AlignCircleToPath(bool force = true)
        {
            if (BaseCircle.IsValid)
            {
                Circle circle = new Circle(BaseCircle.Plane, BaseCircle.Center, BaseCircle.Radius);
                Vector3d toCenter = BaseCircle.Center - GetStartPoint();
                Vector3d flat = toCenter;
                flat.Z = 0;
                // Transforming a vector ignores translation, so only the plane's projection acts
                // on the horizontal part of the centre offset.
                Vector3d projected = Transform.PlanarProjection(BaseCircle.Plane) * flat;
                projected.Z = 0;
                projected.Unitize();
                int sign = 1;
                // The sign follows whether the centre lies below or above the start point. The
                // same tilt is then applied in opposite rotation directions.
                if (toCenter.Z < 0)
                {
                    sign = -1;
                }
                else
                {
                    sign = 1;
                }
                double tilt = this.UnsignedAngleBetween(toCenter, projected);
                circle.Rotate(sign * tilt, BaseCircle.Plane.Normal, GetStartPoint());
                // Rotating a circle about its own normal through its own centre leaves its points
                // in place. Net, the copy's centre has moved by the first rotation about the start
                // point.
                circle.Rotate(-sign * tilt, circle.Normal, circle.Center);
                TranslateCenter(circle.Center - BaseCircle.Center);
                // After the centre moves, this final translation closes any remaining gap between
                // the circle and the start point. It is skipped when the start point already lies
                // on the circle.
                Point3d closest = BaseCircle.ClosestPoint(GetStartPoint());
                Vector3d offset = GetStartPoint() - closest;
                if (offset.Length != 0)
                {
                    TranslateCenter(offset);
                }
            }
        }


        /// <summary>
        /// Moves only the circle and the far point. Path and the other tracked points stay where
        /// they are.
        /// </summary>
        public void TranslateCenter(Vector3d a)
        {
            BaseCircle.Translate(a);
            SetFarPoint(this.GetFarPoint() + a);
        }


        /// <summary>
        /// The breps, the cones and the work plane are not moved.
        /// </summary>
        public void TranslateAll(Vector3d a)
        {
            BaseCircle.Translate(a);
            Path.Translate(a);
            SetFarPoint(this.GetFarPoint() + a);
            SetEndPoint(this.GetEndPoint() + a);
            SetMidPoint(this.GetMidPoint() + a);
            SetAxisPoint(this.GetAxisPoint() + a);
            SetStartPoint(this.GetStartPoint() + a);

        }


        /// <summary>
        /// Build the path curve 
        /// </summary>
        public void BuildPath(bool SkyNet = false)
        {

            // The section is built from the far point, the two breps, the circle, the lock flag,
            // the Displacement and Offset axes, and the work plane. When it succeeds, its
            // ResultCurve becomes Path.
            BrepSectionComponent section = new BrepSectionComponent();
            section.Origin = this.GetFarPoint();
            section.TargetBrep = this.BottomBrep;
            section.SourceBrep = this.TopBrep;
            section.BoundaryCircle = this.BaseCircle;
            section.IsEnabled = this.GetLocked();
            section.YAxis = this.Displacement;
            section.XAxis = this.Offset;
            section.CutPlane = this.GetWorkPlane();
            section.Solve(SkyNet);


            if (section.HasFailed)
            {
                //Geometry Creation
                CircularIntersectionTool gc = new CircularIntersectionTool();
                gc.SourceCircle = this.BaseCircle;
                gc.Center = new Point3d(this.GetStartPoint());
                gc.BasePoint = new Point3d(this.GetFarPoint());
                gc.ForceCurve = this.GetAligned();
                gc.SkipJoin = this.GetMirrored();
                gc.IsParallel = this.GetLocked();
                gc.FirstDirection = new Vector3d(this.Tangent);
                gc.SecondDirection = new Vector3d(this.Direction);
                gc.Radius = this.GetAngle();
                gc.BuildCylinders();
                gc.BuildPlaneIntersection();
                if (gc.ForceCircle)
                {
                    // When the tool asks for a circle, Path becomes the boundary circle itself,
                    // converted to NURBS.
                    this.Path = section.BoundaryCircle.ToNurbsCurve();
                }
                else
                {
                    this.Path = gc.GuideCurve.DuplicateCurve();
                }
             
            }
            else
            {
                this.Path = section.ResultCurve;
                  
            }
        }


        /// <summary>
        /// Stores the centre of an ellipse fitted to Path within 0.5 tolerance, trying the work
        /// plane first and then any plane. If both fits fail, the projected point keeps its
        /// previous value.
        /// </summary>
        internal void FitCenterFromEllipse()
        {
            if (Path != null)
            {
                Ellipse el;
                if (this.Path.TryGetEllipse(this.GetWorkPlane(), out el, 0.5))
                {
                    this.SetProjectedPoint(el.Center);
                }
                else
                {
                    Ellipse el2;
                    if (this.Path.TryGetEllipse( out el2, 0.5))
                    {
                        this.SetProjectedPoint(el2.Center);
                    }
                }
            }
        }


        public bool TryFitCircle(out Circle circle, double tmax)
        {

            // Fits the exact circle through the points at 0, 0.3 and 0.7 of the curve length.
            // Three collinear points give no circle, and the method returns false.
            var pointAtStart = this.Path.PointAtStart;
            var Point3sN = this.Path.PointAtNormalizedLength(0.3);
            var pointCenter = this.Path.PointAtNormalizedLength(0.7);
            return Circle.TryFitCircleToPoints(new Point3d[] { pointAtStart, Point3sN, pointCenter }, out circle);
        }

        /// <summary>
        /// Returns -1 when Path is null or no circle can be fitted.
        /// </summary>
        public double GetDiameter()
        {
            double diameter = -1;
            Circle circle;
            if (this.Path != null )
            {
                if (this.TryFitCircle(out circle, 10))
                {
                    diameter = circle.Diameter;
                }
            }
            return diameter;
        }

        /// <summary>
        /// Uniform scale about origin; with a factor of 2, a point 3 units from origin ends up 6
        /// units away. Nothing changes when Path is null, and the breps are not scaled.
        /// </summary>
        public void ScaleAbout(double factor, Point3d origin)
        {
            if (this.Path != null)
            {
                var trans = Transform.Scale(origin, factor);
                this.Path.Transform(trans);
                this.BaseCircle.Transform(trans);

                this.SetFarPoint(trans * this.GetFarPoint());
                this.SetStartPoint(trans * this.GetStartPoint());
                this.SetEndPoint(trans * this.GetEndPoint());
                this.SetMidPoint(trans * this.GetMidPoint());
                this.SetAxisPoint(trans * this.GetAxisPoint());

            }

        }

        internal void DrawExtremes()
        {
            if (this.Path != null)
            {
                DrawCurve(Color.Blue, this.Path, StringTable2.GetString102());

                // ExtremeParameters gives the curve parameters where Path reaches an extreme along
                // world X and along world Y. Each set is turned into points and drawn in its own
                // colour.
                var xExtremes = this.Path.ExtremeParameters(new Vector3d(1, 0, 0));
                var yExtremes = this.Path.ExtremeParameters(new Vector3d(0, 1, 0));
                List<Point3d> xPoints = new List<Point3d>();
                List<Point3d> yPoints = new List<Point3d>();
                foreach (var item in xExtremes)
                {
                    var pa = this.Path.PointAt(item);
                    xPoints.Add(pa);

                }
                foreach (var item in yExtremes)
                {
                    var pa = this.Path.PointAt(item);
                    yPoints.Add(pa);

                }
                this.DrawBreps(Color.AliceBlue, xPoints, StringTable2.GetString102());
                    this.DrawBreps(Color.Orange, yPoints, StringTable2.GetString102());



                
            }
        }

        /// <summary>
        /// Builds a square face centred on the work plane origin with side 2·angle. For example, an
        /// angle of 5 gives a 10 by 10 square, corners at ±5. The 0.01 is the tolerance passed to
        /// CreateFromCornerPoints.
        /// </summary>
        public Brep CreateCornerBrep()
        {
            var plane = this.GetWorkPlane();
            var f = GetAngle() * 2;
            Rectangle3d rec = new Rectangle3d(plane, new Interval(-f / 2, f / 2), new Interval(-f / 2, f / 2));
            return  Brep.CreateFromCornerPoints(rec.Corner(0), rec.Corner(1), rec.Corner(2), rec.Corner(3), 0.01);
        }
        #endregion
    }
}
