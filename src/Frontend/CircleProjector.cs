/*
 * Keeps a source circle, a trim curve and anchor points for a connection, and moves them together
 * with two Breps so they stay in step. BuildTrimCurve builds TrimCurve from where the first and
 * second Breps meet, or from the circle itself, and then shifts everything so the curve passes
 * through Anchor. AlignCenter and UpdateProjectedCircle swing the circle about Anchor: AlignCenter
 * moves the real geometry, while UpdateProjectedCircle changes only a copy. The Compute methods
 * walk along TrimCurve or ProjectedCircle from Anchor to find ArcEndPoint or AltAnchor, and
 * TrimAndReverse re-seams TrimCurve at one of those anchors. So BuildTrimCurve must run before the
 * TrimCurve-based methods, and UpdateProjectedCircle must run before ComputeProjectedArc.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Canopy;
using Globals = App.Resources.StringTable2;

namespace App.Caching
{
    /// <summary>
    /// Holds the connection's mutable geometry; private state is reached through Get/Set pairs,
    /// several of whose setters are internal.
    /// </summary>
    public class CircleProjector : CurveHelper
    {

        public bool IsEnabled = false;
        /// <summary>
        /// Circle is a struct held in a field, so Rotate and Translate calls on SourceCircle change
        /// it in place.
        /// </summary>
        public Rhino.Geometry.Circle SourceCircle;
        /// <summary>
        /// A shifted copy of SourceCircle written by UpdateProjectedCircle; ComputeProjectedArc
        /// reads it.
        /// </summary>
        public Rhino.Geometry.Circle ProjectedCircle;


        /// <summary>
        /// Null until BuildTrimCurve runs; RotateGeometry uses it without a null check.
        /// </summary>
        public Rhino.Geometry.Curve TrimCurve;
        public Rhino.Geometry.Point3d ArcEndPoint;
        /// <summary>
        /// Reference point on which the circle and TrimCurve are placed, and from which every arc
        /// walk starts.
        /// </summary>
        public Rhino.Geometry.Point3d Anchor;
        /// <summary>
        /// Written by ComputeAltAnchor; TrimAndReverse(true) uses it as the new seam.
        /// </summary>
        public Rhino.Geometry.Point3d AltAnchor;


        public Rhino.Geometry.Plane WorkPlane;

        public Rhino.Geometry.Plane AlternatePlane;

        /// <summary>
        /// Only GetAngle and SetAngle touch this; the same-named parameters of RotateGeometry and
        /// RotateOperands hide it, so rotating does not store the angle.
        /// </summary>
        private double connectionRotationAngle;
        private bool connectionPlaneFlipOn;

        /// <summary>
        /// AlignCenter and UpdateProjectedCircle declare a local with this name, so their computed
        /// angle never reaches GetOffset.
        /// </summary>
        private double thirdAngle;
        Vector3d rotationAxisConnection = new Vector3d(0, 0, 1);
        private Rhino.Geometry.Brep connectionArea;
        private Rhino.Geometry.Brep concaveSideA;
        private Rhino.Geometry.Brep concaveSideB;
        private Rhino.Geometry.Brep oversizeConnectionCoverArea;

        private Rhino.Geometry.Cone globalTube;
        private Rhino.Geometry.Cone localTube;

        /// <summary>
        /// Read through GetIsClosed; when true, BuildTrimCurve uses the circle as TrimCurve instead
        /// of intersecting Breps.
        /// </summary>
        private bool stickTo2Dcurve = false;

        private Rhino.Geometry.Point3d stick2DPointCurve;

        private Rhino.Geometry.Vector3d smallCircleClosestPointVector;

        private Rhino.Geometry.Vector3d largeCircleClosestPointVector;

        /// <summary>
        /// Set to true whenever BuildTrimCurve falls back to the plain circle.
        /// </summary>
        private bool smallIsLargest = false;

        private Rhino.Geometry.Curve overallCurveSticked;


        public CircleProjector(Rhino.Geometry.Circle circle)
        {
            this.SourceCircle = circle;

        }


        public CircleProjector()
        {

        }

        public double GetAngle(){
            return connectionRotationAngle;
        }

        internal void SetAngle(double value){
            connectionRotationAngle = value;
        }

        public bool GetReversed(){
            return connectionPlaneFlipOn;
        }

        internal void SetReversed(bool value){
            connectionPlaneFlipOn = value;
        }

        public double GetOffset(){
            return thirdAngle;
        }

        internal void SetOffset(double value){
            thirdAngle = value;
        }


        public Rhino.Geometry.Vector3d GetAxis(){
            return rotationAxisConnection;
        }

        internal void SetAxis(Rhino.Geometry.Vector3d value){
            rotationAxisConnection = value;
        }



        public Rhino.Geometry.Brep GetFirstBrep(){
            return connectionArea;
        }

        internal void SetFirstBrep(Rhino.Geometry.Brep value){
            connectionArea = value;
        }


        public Rhino.Geometry.Brep GetSecondBrep(){
            return concaveSideA;
        }

        internal void SetSecondBrep(Rhino.Geometry.Brep value){
            concaveSideA = value;
        }



        public Rhino.Geometry.Brep GetThirdBrep(){
            return concaveSideB;
        }

        public void SetThirdBrep(Rhino.Geometry.Brep value){
            concaveSideB = value;
        }


        public Rhino.Geometry.Brep GetFourthBrep(){
            return oversizeConnectionCoverArea;
        }

        public void SetFourthBrep(Rhino.Geometry.Brep value){
            oversizeConnectionCoverArea = value;
        }


        public Rhino.Geometry.Cone GetFirstCone(){
            return this.globalTube;
        }

        public void SetFirstCone(Rhino.Geometry.Cone value){
            this.globalTube = value;
        }


        public Rhino.Geometry.Cone GetSecondCone(){
            return this.localTube;
        }

        public void SetSecondCone(Rhino.Geometry.Cone value){
            this.localTube = value;
        }


        public bool GetIsClosed(){
            return stickTo2Dcurve;
        }

        internal void SetIsClosed(bool value){
            stickTo2Dcurve = value;
        }


        public Rhino.Geometry.Point3d GetSeamPoint(){
            return stick2DPointCurve;
        }

        internal void SetSeamPoint(Rhino.Geometry.Point3d value){
            stick2DPointCurve = value;
        }


        public Rhino.Geometry.Vector3d GetDirectionA(){
            return smallCircleClosestPointVector;
        }

        internal void SetDirectionA(Rhino.Geometry.Vector3d value){
            smallCircleClosestPointVector = value;
        }

        public Rhino.Geometry.Vector3d GetDirectionB(){
            return largeCircleClosestPointVector;
        }

        internal void SetDirectionB(Rhino.Geometry.Vector3d value){
            largeCircleClosestPointVector = value;
        }



        public void CheckCylinders(Cylinder rotatedCylinder, Cylinder subtractCylinder, Rhino.Geometry.Plane plane)
        {


        }

        /// <summary>
        /// Applies one rotation to the circle, TrimCurve and all three points, but leaves the Breps
        /// where they are; RotateOperands also moves the first two Breps but not AltAnchor.
        /// </summary>
        public void RotateGeometry(double connectionRotationAngle, Rhino.Geometry.Vector3d rotationAxisConnection, Rhino.Geometry.Point3d rotationPoint)
        {
            SourceCircle.Rotate(connectionRotationAngle, rotationAxisConnection, rotationPoint);
            TrimCurve.Rotate(connectionRotationAngle, rotationAxisConnection, rotationPoint);
            // Points are structs, so they are rotated through a Transform and the result is stored
            // back.
            Rhino.Geometry.Transform rotationTransform = Rhino.Geometry.Transform.Rotation(connectionRotationAngle, rotationAxisConnection, rotationPoint);
            ArcEndPoint = rotationTransform * ArcEndPoint;
            Anchor = rotationTransform * Anchor;
            AltAnchor = rotationTransform * AltAnchor;

        }



        /// <summary>
        /// Swings the circle about Anchor according to how far its center rises above or drops
        /// below Anchor, then slides it so it passes through Anchor and draws it.
        /// </summary>
        public void AlignCenter()
        {

            if (SourceCircle.IsValid)
            {
                Rhino.Geometry.Circle rotationCircle = new Circle(SourceCircle.Plane,SourceCircle.Center,SourceCircle.Radius);


                // Vector from Anchor to the center; its Z sign picks the rotation direction below.
                Vector3d systemZaxis = SourceCircle.Center - Anchor;

                Vector3d projectedZaxis = systemZaxis;

                // Dropping Z leaves the horizontal direction. With Anchor at the origin and the
                // center at (3,0,4), this gives (3,0,0), and reversed stays 1.
                projectedZaxis.Z = 0;

                // Projects that direction with the circle plane's projection matrix and flattens
                // it again, so the angle is measured against a horizontal unit vector.
                Vector3d currentProjection = Rhino.Geometry.Transform.PlanarProjection(SourceCircle.Plane) * projectedZaxis;

                currentProjection.Z = 0.0;

                currentProjection.Unitize();

                int reversed = 1;


                if (systemZaxis.Z < 0)
                {
                    reversed = -1;

                }
                else
                {
                    reversed = 1;
                }

                double thirdAngle = UnsignedAngleBetween(systemZaxis, currentProjection);



                // The first rotation, about the circle normal through Anchor, moves the center.
                // The second turns the circle about its own normal through its own center, so the
                // center stays put and only the copy's frame turns back.
                rotationCircle.Rotate(reversed * (thirdAngle), SourceCircle.Plane.Normal, Anchor);
                rotationCircle.Rotate(-reversed * (thirdAngle), rotationCircle.Normal, rotationCircle.Center);

                // Moves the Breps, the circle and TrimCurve by how far the copy's center moved.
                TranslateAll(rotationCircle.Center - SourceCircle.Center);

                // After the shift the circle may miss Anchor, so it is slid by the gap from its
                // nearest point to Anchor; a zero gap skips the move.
                Rhino.Geometry.Point3d circleClosestPoint = SourceCircle.ClosestPoint(Anchor);

                Rhino.Geometry.Vector3d CircleMove = Anchor - circleClosestPoint;


                if (CircleMove.Length != 0)
                    TranslateAll(CircleMove);



                DrawCurve(System.Drawing.Color.White, SourceCircle.ToNurbsCurve(), Globals.GetString102());

            }
        }




        /// <summary>
        /// Same steps as AlignCenter, but only ProjectedCircle moves; SourceCircle, the Breps and
        /// TrimCurve are left untouched.
        /// </summary>
        public void UpdateProjectedCircle()
        {

            // Copied before the validity check, so an invalid source still gives a ProjectedCircle
            // equal to it.
            ProjectedCircle = new Circle(this.SourceCircle.Plane, this.SourceCircle.Center, this.SourceCircle.Radius);


            if (SourceCircle.IsValid)
            {
                Rhino.Geometry.Circle rotationCircle = new Circle(SourceCircle.Plane,SourceCircle.Center,SourceCircle.Radius);

                Vector3d systemZaxis = SourceCircle.Center - Anchor;

                Vector3d projectedZaxis = systemZaxis;

                projectedZaxis.Z = 0;

                Vector3d currentProjection = Rhino.Geometry.Transform.PlanarProjection(SourceCircle.Plane) * projectedZaxis;

                currentProjection.Z = 0.0;

                currentProjection.Unitize();


                int reversed = 1;


                if (systemZaxis.Z < 0)
                {
                    reversed = -1;

                }
                else
                {
                    reversed = 1;
                }


                double thirdAngle = UnsignedAngleBetween(systemZaxis, currentProjection);



                rotationCircle.Rotate(reversed * (thirdAngle), SourceCircle.Plane.Normal, Anchor);
                rotationCircle.Rotate(-reversed * (thirdAngle), rotationCircle.Normal, rotationCircle.Center);

                ProjectedCircle.Translate(rotationCircle.Center - SourceCircle.Center);

                Rhino.Geometry.Point3d circleClosestPoint = ProjectedCircle.ClosestPoint(Anchor);

                Rhino.Geometry.Vector3d CircleMove = Anchor - circleClosestPoint;


                if (CircleMove.Length != 0)
                    ProjectedCircle.Translate(CircleMove);
            }
        }




        /// <summary>
        /// Moves the first and second Breps, the circle and TrimCurve; Anchor, AltAnchor,
        /// ArcEndPoint and the third Brep stay where they are. Null Breps and a null TrimCurve are
        /// skipped.
        /// </summary>
        public void TranslateAll(Vector3d CircleMove)
        {
            connectionArea?.Translate(CircleMove);

            concaveSideA?.Translate(CircleMove);

            SourceCircle.Translate(CircleMove);

            TrimCurve?.Translate(CircleMove);
        }






        public void RotateOperands(double connectionRotationAngle, Rhino.Geometry.Vector3d rotationAxisConnection, Rhino.Geometry.Point3d rotationPoint)
        {
            connectionArea?.Rotate(connectionRotationAngle, rotationAxisConnection, rotationPoint);
            concaveSideA?.Rotate(connectionRotationAngle, rotationAxisConnection, rotationPoint);

            SourceCircle.Rotate(connectionRotationAngle, rotationAxisConnection, rotationPoint);


            TrimCurve?.Rotate(connectionRotationAngle, rotationAxisConnection, rotationPoint);


            Rhino.Geometry.Transform rotationTransform = Rhino.Geometry.Transform.Rotation(connectionRotationAngle, rotationAxisConnection, rotationPoint);
            ArcEndPoint = rotationTransform * ArcEndPoint;
            Anchor = rotationTransform * Anchor;


        }

        public void DrawBreps()
        {

            DrawBrep(System.Drawing.Color.Beige, this.GetFirstBrep(), Globals.GetString102());

            DrawBrep(System.Drawing.Color.Orange, this.GetSecondBrep(), Globals.GetString102());
        }




        public void DrawCircle()
        {


            DrawCurve(System.Drawing.Color.Blue, SourceCircle.ToNurbsCurve(), Globals.GetString102());
            DrawPoint(System.Drawing.Color.Blue, SourceCircle.Center, Globals.GetString102());
        }

        /// <summary>
        /// Builds TrimCurve, then moves all geometry handled by TranslateAll so the curve's nearest
        /// point lands on Anchor.
        /// </summary>
        internal void BuildTrimCurve()
        {

            RhinoDoc RDOC = RhinoDoc.ActiveDoc;

            // A closed or reversed setup skips the Brep intersection and uses the circle itself.
            if (GetIsClosed() || GetReversed())
            {
                TrimCurve = SourceCircle.ToNurbsCurve();
            }
            else
            {
                Rhino.Geometry.Curve[] overallCurvesArray;
                Point3d[] pointArray;
                // Intersects the first and second Breps at twice the model tolerance, so
                // near-touching faces still give curves.
                Rhino.Geometry.Intersect.Intersection.BrepBrep(GetFirstBrep(), GetSecondBrep(), 2 * RDOC.ModelAbsoluteTolerance, out overallCurvesArray, out pointArray);
                // A disk ten times the circle's radius in the circle plane acts as the cutter, so
                // intersection curves are split where they cross that plane.
                Rhino.Geometry.Circle cutCircle = new Circle(SourceCircle.Plane, SourceCircle.Center, SourceCircle.Radius * 10);
                Rhino.Geometry.Curve cutCircleCurve = cutCircle.ToNurbsCurve();
                Rhino.Geometry.Brep cutCircleBrep = Rhino.Geometry.Brep.CreateTrimmedPlane(SourceCircle.Plane, cutCircleCurve);
                List<Rhino.Geometry.Curve> culledOverallCurves = new List<Curve>();

                foreach (Rhino.Geometry.Curve splitCurvePortion in overallCurvesArray)
                {
                    foreach (Rhino.Geometry.Curve fragmentcurve in splitCurvePortion.Split(cutCircleBrep, RDOC.ModelAbsoluteTolerance,RDOC.ModelAngleToleranceRadians))
                    {
                        // Keeps only pieces lying in the circle plane, then flattens each one onto
                        // it to remove small off-plane drift.
                        if (fragmentcurve.IsInPlane(SourceCircle.Plane, RDOC.ModelAbsoluteTolerance))
                        {
                            Rhino.Geometry.Transform projection = Rhino.Geometry.Transform.PlanarProjection(SourceCircle.Plane);
                            fragmentcurve.Transform(projection);
                            culledOverallCurves.Add(fragmentcurve);
                        }
                    }
                }


                Rhino.Geometry.Curve[] joinedCurves = Rhino.Geometry.Curve.JoinCurves(culledOverallCurves);

                // Zero or several joined curves cannot form one loop, so the else branch falls
                // back to the circle.
                if (joinedCurves.Length == 1)
                {

                    Rhino.Geometry.Curve concatenatedCurve = joinedCurves[0]; //join all overall planar connection curves to one

                    if (!concatenatedCurve.IsClosed)
                    {
                        // Gaps up to 2.0 model units are closed; a wider gap replaces the curve
                        // with the circle and sets smallIsLargest.
                        if (concatenatedCurve.IsClosable(2.0))
                        {
                            concatenatedCurve.MakeClosed(2.0);
                        }
                        else
                        {
                            concatenatedCurve = SourceCircle.ToNurbsCurve();
                            smallIsLargest = true;

                        }

                        // Runs on every open result, including the fallback circle, and drops
                        // segments shorter than 2.0 units.
                        concatenatedCurve.RemoveShortSegments(2.0);

                    }


                    TrimCurve = concatenatedCurve;


                }
                else
                {
                    smallIsLargest = true;
                    TrimCurve = SourceCircle.ToNurbsCurve();
                }
            }

            if (TrimCurve != null)
            {

                double curveParameter;

                TrimCurve.ClosestPoint(Anchor, out curveParameter);

                Rhino.Geometry.Point3d currentCurvePoint = TrimCurve.PointAt(curveParameter);

                Rhino.Geometry.Vector3d differenceVector = Anchor - currentCurvePoint;

                if (differenceVector.Length != 0)
                    TranslateAll(differenceVector);
            }
        }


        /// <summary>
        /// Sets ArcEndPoint to the point reached by walking angle_Degrees/360 of TrimCurve's length
        /// from Anchor; 90 on a curve 100 units long gives the point 25 units along.
        /// </summary>
        public void ComputeArcPoint(double angle_Degrees)
        {
            double ratio = angle_Degrees / 360;

            // Works on a duplicate so TrimCurve's own seam and direction are unchanged.
            Rhino.Geometry.Curve overallCurveTransfer = TrimCurve.DuplicateCurve();

            double curveParameter;

            // Searches only within 3.0 of Anchor.
            overallCurveTransfer.ClosestPoint(Anchor, out curveParameter, 3.0); //get parameter closest to point

            Rhino.Geometry.Point3d oldPoint = overallCurveTransfer.PointAt(curveParameter);

            // Moving the seam to the nearest point and then setting the start there makes the walk
            // begin at Anchor.
            overallCurveTransfer.ChangeClosedCurveSeam(curveParameter);

            overallCurveTransfer.SetStartPoint(oldPoint);

            // If the curve drops at 10% of its length, it is reversed so the walk first rises in
            // Z; for a closed curve the start stays at Anchor.
            if (overallCurveTransfer.PointAtNormalizedLength(0.1).Z < overallCurveTransfer.PointAtStart.Z)
            {
                overallCurveTransfer.Reverse();
            }

            ArcEndPoint = overallCurveTransfer.PointAtNormalizedLength(ratio);


        }

        /// <summary>
        /// Same walk as ComputeArcPoint, but the result is stored in AltAnchor, so both can come
        /// from one TrimCurve with different angles.
        /// </summary>
        public void ComputeAltAnchor(double angle_Degrees)
        {
            double ratio = angle_Degrees / 360;
            Rhino.Geometry.Curve overallCurveTransfer = TrimCurve.DuplicateCurve();

            double curveParameter;

            overallCurveTransfer.ClosestPoint(Anchor, out curveParameter, 3.0);

            Rhino.Geometry.Point3d oldPoint = overallCurveTransfer.PointAt(curveParameter);

            overallCurveTransfer.ChangeClosedCurveSeam(curveParameter);

            overallCurveTransfer.SetStartPoint(oldPoint);

            if (overallCurveTransfer.PointAtNormalizedLength(0.1).Z < overallCurveTransfer.PointAtStart.Z)
            {
                overallCurveTransfer.Reverse();
            }

            AltAnchor = overallCurveTransfer.PointAtNormalizedLength(ratio);


        }

        /// <summary>
        /// Same walk, but on ProjectedCircle, and it overwrites ArcEndPoint; UpdateProjectedCircle
        /// must have run first.
        /// </summary>
        public void ComputeProjectedArc(double angle_Degrees)
        {
            double ratio = angle_Degrees / 360;

            Rhino.Geometry.NurbsCurve overallCurveTransfer = ProjectedCircle.ToNurbsCurve();

            double curveParameter;

            ((Rhino.Geometry.Curve)overallCurveTransfer).ClosestPoint(Anchor, out curveParameter, 3.0); //get parameter closest to point

            Rhino.Geometry.Point3d oldPoint = ((Rhino.Geometry.Curve)overallCurveTransfer).PointAt(curveParameter);

            ((Rhino.Geometry.Curve)overallCurveTransfer).ChangeClosedCurveSeam(curveParameter);

            ((Rhino.Geometry.Curve)overallCurveTransfer).SetStartPoint(oldPoint);

            if (((Rhino.Geometry.Curve)overallCurveTransfer).PointAtNormalizedLength(0.1).Z < ((Rhino.Geometry.Curve)overallCurveTransfer).PointAtStart.Z)
            {
                ((Rhino.Geometry.Curve)overallCurveTransfer).Reverse();
            }

            ArcEndPoint = ((Rhino.Geometry.Curve)overallCurveTransfer).PointAtNormalizedLength(ratio);


        }


        /// <summary>
        /// Unlike the Compute methods, this changes TrimCurve itself: it puts the seam at AltAnchor
        /// when forward is true, otherwise at Anchor.
        /// </summary>
        public void TrimAndReverse(bool forward)
        {
            Rhino.Geometry.Point3d frontTube = Anchor;

            if (forward)
            {
                frontTube = AltAnchor;
            }

            if (TrimCurve != null)
            {

                double curveParameter; //get parameter value from point on curve

                // Finds the seam parameter within 3.0 of the chosen anchor.
                TrimCurve.ClosestPoint(frontTube, out curveParameter, 3.0);

                Rhino.Geometry.Point3d seamPoint = TrimCurve.PointAt(curveParameter);

                TrimCurve.ChangeClosedCurveSeam(curveParameter); //set starting closest point to new seam

                TrimCurve.SetStartPoint(seamPoint);

                // Rebuilds with 80 control points at the current degree, keeping end tangents, so
                // the new seam becomes an ordinary start point.
                TrimCurve = TrimCurve.Rebuild(80, TrimCurve.Degree, true); //rebuild curve with control points in new seam

                // Flips direction after rebuilding; calling this twice therefore flips it back
                // while re-seaming again.
                TrimCurve.Reverse();


            }
        }

    }
}
