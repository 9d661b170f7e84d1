/*
 * Flattens a Brep together with curves and points that lie on it, and keeps the flattened results
 * and point labels for derived classes. Callers set InputBrep, InputCurves and InputPoints, then
 * call UnrollBrep or UnrollAndFilter. Points usually go in through AddPoint or AddPoints, which
 * also label them by index. UnrollBrep uses Rhino's Unroller and keeps the first joined piece.
 * UnrollAndFilter runs an external unroll routine twice, once for curves and once for points,
 * drops short or invalid curves, and sets Failed when no valid Brep comes back. Outputs are
 * replaced only when a run yields results, so earlier outputs can survive a run that yields none.
 */
using System;

using System.Collections.Generic;

using System.Linq;





using Rhino.DocObjects;

using Rhino.Collections;

using Rhino.Geometry;

using Rhino.Geometry.Collections;

using Rhino.Display;

using Rhino.Input.Custom;





using App.Resources;

using Canopy;



namespace App.Caching

{
    public abstract class BrepUnrollBase:CurveHelper

    {

        private List<Curve> inputCurves= new List<Curve>();

        private List<Point3d> inputPoints=new List<Point3d>();



        private Brep inputBrep=null;

        private Brep outputBrep;



        public Brep InputBrep { get { return inputBrep; } set { inputBrep = value; } }



        public List<Curve> InputCurves { get { return inputCurves; } set { inputCurves = value; } }



        public List<Point3d> InputPoints { get { return inputPoints; } set { inputPoints = value; } }



        public Brep OutputBrep { get { return outputBrep; } set { outputBrep = value; } }



        private List<Curve> outputCurves = new List<Curve>();

        private List<Point3d> outputPoints = new List<Point3d>();

        public List<Curve> OutputCurves { get { return outputCurves; } protected set { outputCurves = value; } }



        public List<Point3d> OutputPoints { get { return outputPoints; } protected set { outputPoints = value; } }



        private bool failed = false;

        public bool Failed { get { return failed; } protected set { failed = value; } }



        private List<CurveLabel> curveLabels = new List<CurveLabel>();

        private List<PointLabel> pointLabels = new List<PointLabel>();



        public List<CurveLabel> CurveLabels { get { return curveLabels; } protected set { curveLabels = value; } }



        public List<PointLabel> PointLabels { get { return pointLabels; } protected set { pointLabels = value; } }



        private int curveIndex = 0;

        /// <summary>
        /// AddPoint and AddPoints keep this equal to the number of points they have added, so each
        /// new label points at the positions its points take; it stays in step with InputPoints
        /// only while points are added through those two methods.
        /// </summary>
        private int pointIndex = 0;



        public int CurveIndex { get { return curveIndex; } protected set { curveIndex = value; } }



        public int PointIndex { get { return pointIndex; } protected set { pointIndex = value; } }



        /// <summary>
        /// Names either one curve, through Index and an optional Length, or an inclusive range from
        /// StartIndex to EndIndex with optional Values; IsRange records which constructor built it,
        /// and only that constructor's fields are set.
        /// </summary>
        public class CurveLabel

        {

            private int startIndex = 0;

            private int endIndex = 0;

            private int index = 0;

            private double length = 0;



            private string text = StringTable2.GetString102();



            private List<double> values = new List<double>() { };

            private bool isRange = false;



            public int StartIndex { get { return startIndex; } set { startIndex = value; } }



            public int EndIndex { get { return endIndex; } set { endIndex = value; } }



            public int Index { get { return index; } set { index = value; } }



            public double Length { get { return length; } set { length = value; } }



            public string Text { get { return text; } set { text = value; } }



            public bool IsRange { get { return isRange; } private set { isRange = value; } }



            public List<double> Values { get { return values; } set { values = value; } }



            /// <summary>
            /// Values takes the argument as given, so it is null when omitted and replaces the
            /// empty list from the initializer; both constructors likewise always overwrite the
            /// Text initializer with the text argument.
            /// </summary>
            public CurveLabel(int startIndex, int endIndex, List<double> values = null, string text = "")

            {

                StartIndex = startIndex; EndIndex = endIndex; Values = values; Text = text; IsRange = true;

            }

            public CurveLabel(int index, double length = 0, string text = "")

            {

                Index = index; Length = length; Text = text; IsRange = false;

            }

        }



        /// <summary>
        /// Same scheme as CurveLabel without lengths or values: a single Index when IsRange is
        /// false, or an inclusive StartIndex to EndIndex range when it is true.
        /// </summary>
        public class PointLabel

        {

            private int startIndex = 0;

            private int endIndex = 0;

            private string text = StringTable2.GetString102();

            private int index = 0;



            private bool isRange = false;



            public int StartIndex { get { return startIndex; } set { startIndex = value; } }



            public int EndIndex { get { return endIndex; } set { endIndex = value; } }



            public int Index { get { return index; } set { index = value; } }



            public string Text { get { return text; } set { text = value; } }



            public bool IsRange { get { return isRange; } private set { isRange = value; } }



            public PointLabel(int startIndex, int endIndex, string text = "")

            {

                StartIndex = startIndex; EndIndex = endIndex; Text = text; IsRange = true;

            }

            public PointLabel(int index, string text = "")

            {

                Index = index; Text = text; IsRange = false;

            }

        }



        /// <summary>
        /// Example: with three points already added, the new point lands at index 3, gets a single
        /// label with Index 3, and PointIndex becomes 4.
        /// </summary>
        public void AddPoint(Point3d point,string label)

        {

            InputPoints.Add(point);

            PointLabels.Add(new PointLabel(PointIndex, label));

            int t = PointIndex;

            PointIndex = t + 1;

        }



        /// <summary>
        /// Records one range label covering all the added points, end inclusive: with PointIndex 3
        /// and four points the label spans 3 to 6 and PointIndex becomes 7. An empty list yields a
        /// label from 3 to 2 and leaves PointIndex unchanged.
        /// </summary>
        public void AddPoints(List<Point3d> points,string label)

        {

            InputPoints.AddRange(points);

            PointLabels.Add(new PointLabel(PointIndex, PointIndex + points.Count - 1, label));

            PointIndex = PointIndex + points.Count;

        }



        public void UnrollBrep(double pointTolerance = 0.1, double curveTolerance = 0.1, double tolerance = 0.1)

        {

            if(InputBrep != null)

            {

                // Shrinks, repairs, splits and compacts InputBrep itself rather than a copy, so
                // the caller's Brep is changed by this call.
                foreach (var face in InputBrep.Faces)

                {

                    face.ShrinkFace(BrepFace.ShrinkDisableSide.ShrinkAllSides);

                }



                InputBrep.Repair(0.001);

                InputBrep.Faces.SplitKinkyFaces(0.001,true);

                InputBrep.Compact();



                // The input curves and points are handed to the unroller so they come back placed
                // on the flattened pieces.
                Unroller unroller = new Unroller(InputBrep);

                unroller.AddFollowingGeometry(InputCurves);

                unroller.AddFollowingGeometry(InputPoints);



                unroller.ExplodeOutput = true;

                unroller.ExplodeSpacing = 0.1;

                unroller.RelativeTolerance = 0.001;

                unroller.AbsoluteTolerance = 0.00001;



                Rhino.Geometry.TextDot[] tdots;



                var unrolledBreps = unroller.PerformUnroll(out var unrolledCrvs,out var unrolledPts, out tdots);



                // Joining is skipped when the unroll returns no pieces. Only the first joined Brep
                // is kept, and curves and points are copied to the outputs only then; otherwise
                // every output keeps its previous value and Failed is not touched.
                Brep[] joinedBreps = unrolledBreps.Count() > 0 ? Brep.JoinBreps(unrolledBreps, 0.001) : new Brep[0];
                if (joinedBreps.Length > 0)

                {

                    OutputBrep = joinedBreps[0];

                    List<Curve> curves = new List<Curve>();

                    curves.AddRange(unrolledCrvs);

                    OutputCurves = curves;

                    List<Point3d> points = new List<Point3d>();

                    points.AddRange(unrolledPts);

                    OutputPoints = points;

                }

            }

        }



        public void UnrollAndFilter(double pointTolerance = 0.1, double curveTolerance = 0.1, double tolerance = 0.01)

        {

            if (InputBrep != null)

            {

                List<Curve> crvs_;

                Brep brep_;

                List<Point3d> pts_;

                // Each call gets its own duplicate of InputBrep. This first call carries only the
                // curves, with curveTolerance, and its Brep becomes the output Brep.
                nativeUnrolligClassses.Utility.UnrollSurfaceAIO(InputBrep.DuplicateBrep(), InputCurves, new List<Point3d>(), curveTolerance, out crvs_, out brep_, out List<Point3d> p, tolerance);



                List<Curve> crvsC_;

                Brep brepC_;

                // The second call carries only the points, with pointTolerance, and only its
                // points are used.
                nativeUnrolligClassses.Utility.UnrollSurfaceAIO(InputBrep.DuplicateBrep(), new List<Curve>(), InputPoints, pointTolerance, out crvsC_, out brepC_, out pts_, tolerance);



                if (crvs_ != null && crvs_.Count > 0)

                {

                    List<Curve> cCrvs = new List<Curve>();

                    for (int i = 0; i < crvs_.Count; i++)

                    {

                        if (crvs_[i].IsValid)

                        {

                            // A curve whose length is zero is measured by its bounding-box
                            // diagonal instead, so a degenerate curve can still pass. Curves at or
                            // below 0.5 are dropped: a curve 0.4 long is discarded, one 0.6 long
                            // is kept.
                            var leng = crvs_[i].GetLength();

                            if (leng == 0)

                            {

                                leng = crvs_[i].GetBoundingBox(true).Diagonal.Length;

                            }

                            if (leng > 0.5)

                            {

                                cCrvs.Add(crvs_[i]);

                            }

                        }

                    }

                    // The filtered list replaces OutputCurves even when every curve was dropped,
                    // as long as the routine returned at least one curve.
                    OutputCurves = cCrvs;

                }

                // Failed is set when the Brep is missing or invalid but is never cleared here, so
                // it stays true after an earlier failed run.
                if (brep_ != null)

                {

                    if (brep_.IsValid)

                    {

                        OutputBrep = brep_;

                    }

                    else

                    {

                        Failed = true;

                    }

                }

                else { Failed = true; }



                // Points replace the output only when the second call returned at least one.
                if (pts_ != null && pts_.Count > 0)

                {

                    OutputPoints = pts_;

                }

            }

        }

    }

}
