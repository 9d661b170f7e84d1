/*
 * Builds a chain of rib circles along a drawn leading-edge curve, lofts surfaces between
 * neighbouring rib paths, and derives section curves, center lines, far-point lines and labelled
 * points placed on those surfaces. BuildWing samples the curve and tilts the samples by the Starts
 * angles. It can optionally snap them back onto the curve in plan, then turns each point into a
 * circle sized by Widths, adds end ribs, orients them and lofts. RecalculateFromRibs repeats this,
 * applies the Lefts and Rights rotations, rebuilds ribs from the rotated start points and fits
 * them to the FrontCurves lengths, which must be set first. Steps share state through fields, so
 * their order matters.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using System.Linq;
using App.Resources;
using Canopy;
using App.Caching;
using Rhino.Geometry.Intersect;
using nativeUnrolligClassses;

namespace App.Surfaces
{
    /// <summary>
    /// Rib orientation, positioning, rib lines and center lines come from inherited helpers
    /// (ResetRibs, OrientRibs, SetRibPositions, BuildRibLines, BuildCenterLines). This class
    /// supplies the geometry pipeline and keeps each stage's output in fields exposed through
    /// Get/Set pairs.
    /// </summary>
    public class WingBuilder : RibBuilder2
    {
        /// <summary>
        /// Holds a duplicate of the constructor's curve. SampleCurvePoints may reverse it in place
        /// so that its start has the larger X, and ProjectSegmentPointsToCurve snaps points onto
        /// it.
        /// </summary>
        public Curve LeadingEdgeCurve;
        /// <summary>
        /// Source of every per-rib list the pipeline reads: Starts (tilt angles), Widths (circle
        /// diameters), Heights (sampling percentages), Ends and Offsets, plus the Lefts, Rights,
        /// Lows, Highs, Medians and Names lists.
        /// </summary>
        public ChannelData Parameters;
        /// <summary>
        /// Written by LoftBetweenCurves: false once it meets a null rib path, true when the last
        /// pair it checked had both curves.
        /// </summary>
        private bool segmentsValid;
        /// <summary>
        /// First segment point of the latest build. The plane through it with the world X axis as
        /// normal is the mirror plane, and points with smaller X count as the left side.
        /// </summary>
        private Point3d mirrorOrigin;
        /// <summary>
        /// When true, the tilted segment points are moved back onto the leading edge in plan (X and
        /// Y) while keeping their tilted Z.
        /// </summary>
        private bool projectToCurve;

        /// <summary>
        /// These accessors hand out the field's list itself, so a caller that adds to or clears it
        /// changes the builder's state directly.
        /// </summary>
        public List<Point3d> GetSectionPoints()
        {
            return sectionPoints;
        }

        public void SetSectionPoints(List<Point3d> value)
        {
            sectionPoints = value;
        }

        public List<Curve> GetSectionCurves()
        {
            return sectionCurves;
        }

        public void SetSectionCurves(List<Curve> value)
        {
            sectionCurves = value;
        }

        public List<Curve> GetInnerCurves()
        {
            return innerCurves;
        }

        public void SetInnerCurves(List<Curve> value)
        {
            innerCurves = value;
        }

        public List<Curve> GetOuterCurves()
        {
            return outerCurves;
        }

        public void SetOuterCurves(List<Curve> value)
        {
            outerCurves = value;
        }

        public List<Brep> GetSurfaces()
        {
            return surfaces;
        }

        public void SetSurfaces(List<Brep> value)
        {
            surfaces = value;
        }

        public List<Curve> GetRibLines()
        {
            return ribLines;
        }

        public void SetRibLines(List<Curve> value)
        {
            ribLines = value;
        }

        public bool GetSegmentsValid()
        {
            return segmentsValid;
        }

        private void SetSegmentsValid(bool value)
        {
            segmentsValid = value;
        }

        public Point3d GetMirrorOrigin()
        {
            return mirrorOrigin;
        }

        private void SetMirrorOrigin(Point3d value)
        {
            mirrorOrigin = value;
        }

        public List<Point3d> GetProjectedPoints()
        {
            return projectedPoints;
        }

        internal void SetProjectedPoints(List<Point3d> value)
        {
            projectedPoints = value;
        }

        public List<string> GetLabels()
        {
            return labels;
        }

        internal void SetLabels(List<string> value)
        {
            labels = value;
        }

        public List<Curve> GetFrontCurves()
        {
            return frontCurves;
        }

        public void SetFrontCurves(List<Curve> value)
        {
            frontCurves = value;
        }

        public List<Curve> GetBackCurves()
        {
            return backCurves;
        }

        public void SetBackCurves(List<Curve> value)
        {
            backCurves = value;
        }

        public List<Point3d> GetLeftPoints()
        {
            return leftPoints;
        }

        public void SetLeftPoints(List<Point3d> value)
        {
            leftPoints = value;
        }

        public bool GetProjectToCurve()
        {
            return projectToCurve;
        }

        public void SetProjectToCurve(bool value)
        {
            projectToCurve = value;
        }

        /// <summary>
        /// Degrees by which ExtendSegmentPoints turns the appended tail point. BuildWing and
        /// RecalculateFromRibs both set it to 0 before use, so the tail continues straight along
        /// the last segment.
        /// </summary>
        private double extensionAngle = -20d;
        /// <summary>
        /// Distance from the last segment point to the extra tail point that ExtendSegmentPoints
        /// appends.
        /// </summary>
        private double extensionLength = 200d;
        /// <summary>
        /// Samples of the leading edge: its higher-X end, one point per Heights entry, then its
        /// other end.
        /// </summary>
        public List<Point3d> CurveSamplePoints = new List<Point3d>();
        /// <summary>
        /// Sample points after the Starts tilts, and after projection onto the curve when that
        /// option is on. RecalculateFromRibs finally replaces them with rib start points.
        /// </summary>
        public List<Point3d> SegmentPoints = new List<Point3d>();
        /// <summary>
        /// SegmentPoints with one mirrored point added in front and one extension point added at
        /// the end, so every real point has two neighbours.
        /// </summary>
        public List<Point3d> ExtendedPoints = new List<Point3d>();
        /// <summary>
        /// One plane per pair of consecutive sample points, rotated together with the points in
        /// ApplyDihedralAngles.
        /// </summary>
        public List<Plane> SegmentPlanes = new List<Plane>();
        /// <summary>
        /// Final oriented rib chain, including the mirrored front rib and the end rib;
        /// CalculatePolarPoints reads Ribs[0].
        /// </summary>
        public List<CircleCurveDriver> Ribs = new List<CircleCurveDriver>();
        private List<Point3d> sectionPoints = new List<Point3d>();
        private List<Curve> sectionCurves = new List<Curve>();
        private List<Curve> innerCurves = new List<Curve>();
        private List<Curve> outerCurves = new List<Curve>();
        private List<Brep> surfaces = new List<Brep>();
        private List<Curve> ribLines = new List<Curve>();
        private List<Point3d> projectedPoints = new List<Point3d>();
        private List<string> labels = new List<string>();
        private List<Curve> frontCurves = new List<Curve>();
        private List<Curve> backCurves = new List<Curve>();
        private List<Point3d> leftPoints = new List<Point3d>();
        public List<Circle> Circles = new List<Circle>();

        /// <summary>
        /// Внешний конструктор для клааса WingBuilder (дополненный)
        /// </summary>
        /// <param name="WingParameters"></param>
        /// <param name="DrawnLECurve"></param>
        /// <param name="hasToUseDihedralAngle"></param>
        public WingBuilder(in ChannelData WingParameters, in Curve DrawnLECurve, bool hasToUseDihedralAngle = false)
        {
            // Only stores inputs; no geometry is built until BuildWing or RecalculateFromRibs is
            // called.
            this.SetProjectToCurve(hasToUseDihedralAngle);
            Parameters = WingParameters;
            // A null curve stays null. A non-null one is copied so that reversing it in
            // SampleCurvePoints leaves the caller's curve untouched.
            LeadingEdgeCurve = DrawnLECurve?.DuplicateCurve();
        }


        /// <summary>
        /// Нарисовать нервюры (новый)
        /// </summary>
        public void BuildWing()
        {
            extensionAngle = 0;
            // With three Heights entries this yields five points: the higher-X end, three interior
            // points, then the other end.
            this.CurveSamplePoints = SampleCurvePoints(LeadingEdgeCurve); // точки нарисованной кривой (т.е. точки пользователя)
            // Starts needs exactly one entry fewer than the sample count, otherwise the points
            // come back untilted; SegmentPlanes receives the rotated planes.
            this.SegmentPoints = ApplyDihedralAngles(in CurveSamplePoints, in Parameters.Starts, out SegmentPlanes); // путевые точки с учетом двугранных углов
            if (GetProjectToCurve()) //новый параметр
            {
                List<Point3d> myPoints = ProjectSegmentPointsToCurve();
                SegmentPoints = myPoints;
            }

            // Left unchanged when there are no points, so the mirror plane keeps its previous
            // position.
            if (SegmentPoints.Count() > 0) { this.SetMirrorOrigin(new Point3d(SegmentPoints[0])); }
            // The out list receives Widths padded at both ends by PadAngles. It feeds AddEndRibs,
            // whose first entry sizes the mirrored front rib.
            List<CircleCurveDriver> preliminaryRibs = this.CreatePreliminaryRibs(SegmentPoints, new(Parameters.Widths), out ExtendedPoints, out List<double> tensionedAdjustmentanglesCorrespondingToTheRibOrientations);
            this.PrepareRibs(preliminaryRibs);
            // Produces [mirrored front rib, preliminary ribs..., end rib]. It returns an empty
            // list when there are fewer than two ribs, two widths or three extended points, which
            // leaves every later result empty.
            List<CircleCurveDriver> tensionedRibs = this.AddEndRibs(preliminaryRibs, ExtendedPoints, tensionedAdjustmentanglesCorrespondingToTheRibOrientations);
            this.Ribs = this.OrientRibs(tensionedRibs, false);
            this.OrientWingRibs(this.Ribs);

            // Surfaces must be stored before CalculatePolarPoints runs, because the points are
            // moved onto them only when surfaces exist.
            this.SetSurfaces(this.BuildSurfaces(this.Ribs, true));
            this.SetProjectedPoints(this.CalculatePolarPoints(this.Ribs, this.Parameters.Lows(), this.Parameters.Highs(), this.Parameters.Medians()));
            // Lines joining the far points (circle centers) of consecutive ribs.
            this.SetBackCurves(this.BuildFarPointLines(this.Ribs));
        }
        /// <summary>
        /// Flattens each segment point to Z = 0, takes the closest point on the leading edge, and
        /// keeps that point's X and Y with the original Z. For example, (10, 5, 3) with closest
        /// curve point (10, 4.8, 0.2) becomes (10, 4.8, 3). The result has one point per segment
        /// point, in the same order.
        /// </summary>
        private List<Point3d> ProjectSegmentPointsToCurve()
        {
            List<Point3d> myPoints = new List<Point3d>();
            for (var i = 0; i < SegmentPoints.Count; i++)
            {
                var point = new Point3d(SegmentPoints[i].X, SegmentPoints[i].Y, 0);
                LeadingEdgeCurve.ClosestPoint(point, out var parameter);
                var closestPoint = LeadingEdgeCurve.PointAt(parameter);
                myPoints.Add(new Point3d(closestPoint.X, closestPoint.Y, SegmentPoints[i].Z));
            }

            return myPoints;
        }
        /// <summary>
        /// Full rebuild that adds the Lefts and Rights rotations and the FrontCurves fit to the
        /// BuildWing pipeline. It overwrites Ribs, the section, inner, outer, back and rib-line
        /// curves, surfaces, projected points, labels and SegmentPoints.
        /// </summary>
        public void RecalculateFromRibs()
        {
            extensionAngle = 0;
            // Runs the BuildWing rib steps, then the keel and adjustment rotations, and returns
            // the rotated ribs without end ribs.
            var preliminaryRibProjections = this.CalculateDihedralRibs();

            var waveLineProjectionApproximation = new List<Point3d>();
            // The rotated ribs' start points become the new path for rebuilding the chain.
            for (int i = 0; i < preliminaryRibProjections.Count; i++)
            {
                waveLineProjectionApproximation.Add(preliminaryRibProjections[i].GetStartPoint());
            }

            if (waveLineProjectionApproximation.Count() > 0) 
            { 
                // Puts the first start point back at the mirror origin's X, since the adjustment
                // rotations about the first rib's end point can move it off the mirror plane.
                waveLineProjectionApproximation[0] = new Point3d(GetMirrorOrigin().X, waveLineProjectionApproximation[0].Y, waveLineProjectionApproximation[0].Z); 
            }
            // Rebuilds circles, end ribs and orientation from the rotated path, overwriting
            // ExtendedPoints.
            var ribs = this.BuildRibsFromProjection(waveLineProjectionApproximation);
            // Shifts and scales ribs so that each neighbour gap matches the corresponding
            // FrontCurves length.
            ribs = this.TensionRibs(ribs);
            // Section curves are rebuilt here from the tensioned ribs, replacing those set during
            // orientation.
            this.SetSectionCurves(this.BuildRibLines(in ribs)); // НЕ УДАЛЯТЬ
            this.Ribs = ribs; //НЕ УДАЛЯТЬ
            this.SetInnerCurves(this.BuildCenterLines(ribs, Parameters.Offsets));
            this.SetSurfaces(this.BuildSurfaces(ribs, true));
            this.SetProjectedPoints(this.CalculatePolarPoints(this.Ribs, this.Parameters.Lows(), this.Parameters.Highs(), this.Parameters.Medians()));
            this.SetBackCurves(this.BuildFarPointLines(this.Ribs));
            this.SegmentPoints = waveLineProjectionApproximation; // нужно, чтобы правильно применять изменение положения по X в на вкладке с настройками
        }


        #region ============ Методы волнового алгоритма =================
        /// <summary>
        /// Рассчитать наклоны нервюр для волнового алгоритма
        /// </summary>
        /// <param name="preliminaryRibs"></param>
        /// <returns>Новый лист с нервюрами, повернутыми на рассчитанные углы</returns>
        private List<CircleCurveDriver> DrawRibExtremes(List<CircleCurveDriver> preliminaryRibs)
        {
            // Calls DrawExtremes on every rib and returns the same list object it received.
            for (int i = 0; i < preliminaryRibs.Count; i++)
            {
                preliminaryRibs[i].DrawExtremes();
            }

            return preliminaryRibs;
        }

        /// <summary>
        /// Treats the width as tapering linearly from firstTipChordWidth to secondTipChordWidth
        /// over windBoardWidth, and returns the width at distance windBoardWidth + radiusOfTheR.
        /// The sum x1 + radiusOfTheR + windBoardWidth is the distance at which the taper reaches
        /// zero. Example: widths 10 and 8 over 10 with radiusOfTheR 2 give slope 0.1, zero at 50,
        /// x1 = 38 and a result of 10 * 38 / 50 = 7.6. With radiusOfTheR 0 it returns 8. Equal
        /// widths return the first width.
        /// </summary>
        private double CalculateScaledWidth(double firstTipChordWidth, double secondTipChordWidth, double windBoardWidth, double radiusOfTheR)
        {
            double chordAngleInTheCurve = (firstTipChordWidth - secondTipChordWidth) / 2 / windBoardWidth;
            if (chordAngleInTheCurve == 0) { return firstTipChordWidth; }
            double x1 = firstTipChordWidth / 2 / chordAngleInTheCurve - (radiusOfTheR + windBoardWidth);
            return firstTipChordWidth * x1 / (x1 + radiusOfTheR + windBoardWidth);
        }

        /// <summary>
        /// Рассчитать положение нервюр в относительной волновой системе координат
        /// </summary>
        /// <param name="preliminaryRibs"></param>
        /// <returns></returns>
        private List<CircleCurveDriver> TensionRibs(List<CircleCurveDriver> preliminaryRibs)
        {
            // Walks the ribs in order. For each rib after the first, it compares the end-point gap
            // to the previous rib with FrontCurves length i - 1, so FrontCurves needs at least
            // Ribs.Count - 1 curves. Later ribs see the moves already applied to earlier ones.
            var g = new List<CircleCurveDriver>();
            var tensionedRibs = new List<CircleCurveDriver>(preliminaryRibs);
            var qx = this.GetCurveLengths(GetFrontCurves());
            for (int i = 0; i < tensionedRibs.Count; i++)
            {
                if (i > 0)
                {
                    var currentRib = tensionedRibs[i - 1];
                    var nextRib = tensionedRibs[i];
                    var desiredRibToRibDistance = currentRib.GetEndPoint().DistanceTo(nextRib.GetEndPoint());
                    var actualRibToRibDistance = qx[i - 1];
                    // Gaps within 0.1 of the curve length are left alone.
                    if (Math.Abs(desiredRibToRibDistance - actualRibToRibDistance) > 0.1)
                    {
                        // All ribs from i onward are shifted by the difference along the direction
                        // between the two far points, so a gap of 100 against a length of 103
                        // moves them 3 units.
                        var directionToNextRib = nextRib.GetFarPoint() - currentRib.GetFarPoint();
                        directionToNextRib.Unitize();
                        var distanceMinusBorder = actualRibToRibDistance - desiredRibToRibDistance;
                        var translationVector = distanceMinusBorder * directionToNextRib;
                        var nextDiameter = nextRib.GetDiameter();
                        var currentDiameter = currentRib.GetDiameter();
                        // A diameter of -1 on either rib skips both the shift and the scaling for
                        // this pair.
                        if (nextDiameter != -1 && currentDiameter != -1)
                        {
                            // The scale factor is the tapered width at the new gap divided by the
                            // next diameter. Diameters 10 and 8, gap 100 and difference 3 give 10
                            // * 397 / 500 = 7.94 and a factor of 0.9925; equal diameters give 1.
                            var e = this.CalculateScaledWidth(currentDiameter, nextDiameter, desiredRibToRibDistance, distanceMinusBorder) / nextDiameter;
                            {
                                // Scaling is about the center of a circle fitted to the next rib,
                                // or about its far point when the fit fails.
                                var icePoint = nextRib.TryFitCircle(out var ee, 10) ? ee.Center : nextRib.GetFarPoint();
                                for (int j = i; j < tensionedRibs.Count; j++)
                                {
                                    var rib = tensionedRibs[j];
                                    rib.TranslateAll(translationVector);
                                    rib.ScaleAbout(e, icePoint);



                                    tensionedRibs[j] = rib;
                                }

                            }
                        }
                    }

                }

                g.Add(tensionedRibs[i]);
            }

            return g;
        }


        /// <summary>
        /// Длины кривых
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        private List<double> GetCurveLengths(List<Curve> x)
        {
            // Returns the lengths in list order, one per curve.
            var lengths = new List<double>();
            for (int i = 0; i < x.Count; i++)
            {
                var curve = x[i];
                lengths.Add(curve.GetLength());
            }

            return lengths;
        }

        /// <summary>
        /// Рассчитайть положение нервюр с учетом двугранного угла
        /// </summary>
        /// <returns></returns>
        private List<CircleCurveDriver> CalculateDihedralRibs()
        {
            // Same opening steps as BuildWing, writing CurveSamplePoints, SegmentPoints,
            // SegmentPlanes, the mirror origin, ExtendedPoints and Ribs.
            this.CurveSamplePoints = SampleCurvePoints(LeadingEdgeCurve);
            this.SegmentPoints = ApplyDihedralAngles(in CurveSamplePoints, in Parameters.Starts, out this.SegmentPlanes);
            if (GetProjectToCurve()) //новый параметр указывает, что нервюры надо ставить на расстоянии указанном пользователем
            {
                var myNewGuidesRibs = ProjectSegmentPointsToCurve();
                SegmentPoints = myNewGuidesRibs;
            }

            if (SegmentPoints.Count() > 0) { this.SetMirrorOrigin(SegmentPoints[0]); }
            // предварительные нервюры с положением обусловленным двугранными углами
            var preliminaryRibs = this.CreatePreliminaryRibs(SegmentPoints, new(Parameters.Widths), out this.ExtendedPoints, out var shedRotationAngles);
            this.PrepareRibs(preliminaryRibs);
            var ribsWithEnds = this.AddEndRibs(preliminaryRibs, this.ExtendedPoints, shedRotationAngles);
            this.Ribs = this.OrientRibs(ribsWithEnds, false);
            this.OrientWingRibs(this.Ribs);
            // Keel and adjustment rotations act on the preliminary ribs, the ones without added
            // end ribs. Lefts must match their count and Rights must have one entry fewer, or that
            // step is skipped.
            this.ApplyKeelAngles(preliminaryRibs);
            var tensionedAdjustmentAngles = this.Parameters.Rights();
            preliminaryRibs = this.ApplyAdjustmentAngles(in preliminaryRibs, in tensionedAdjustmentAngles);
            return preliminaryRibs;
        }

        /// <summary>
        /// Adds the two lists element by element, so [1, 2] and [3, 4] give [4, 6]. Lists of
        /// different lengths give an empty list rather than a partial sum.
        /// </summary>
        private List<double> AddAngles(List<double> tensionedAdjustmentAngles, List<double> x2)
        {
            var realTensionedAdjustmentAngles = new List<double>();
            if (tensionedAdjustmentAngles.Count == x2.Count)
            {
                for (int i = 0; i < tensionedAdjustmentAngles.Count; i++)
                {
                    realTensionedAdjustmentAngles.Add(tensionedAdjustmentAngles[i] + x2[i]);
                }
            }

            return realTensionedAdjustmentAngles;
        }


        /// <summary>
        /// Расчитать нервюры на проекции линии волны
        /// </summary>
        /// <param name="waveLineProjectionApproximation"></param>
        /// <returns></returns>
        private List<CircleCurveDriver> BuildRibsFromProjection(List<Point3d> waveLineProjectionApproximation)
        {
            // Same circle, end-rib and orientation steps as BuildWing, taking the given points as
            // the path. It overwrites ExtendedPoints and, through OrientWingRibs, the section
            // points and curves and the inner curves.
            List<CircleCurveDriver> e;
            List<double> list;
            e = this.CreatePreliminaryRibs(waveLineProjectionApproximation, new List<double>(this.Parameters.Widths), out this.ExtendedPoints, out list);
            this.PrepareRibs(e);
            List<CircleCurveDriver> e2 = this.AddEndRibs(e, this.ExtendedPoints, list);
            List<CircleCurveDriver> list2 = this.OrientRibs(e2, false);
            this.OrientWingRibs(list2);
            return list2;
        }


        /// <summary>
        /// Отобразить на плоскость килевой части
        /// </summary>
        /// <param name="tt"></param>
        private void ApplyKeelAngles(List<CircleCurveDriver> tt)
        {
            // Each Lefts angle turns every rib from i onward about the end point of rib i; rib 0
            // is excluded from every turn. The axis is world Z projected onto rib i's circle
            // plane, or plain Z when the circle is invalid. Turns accumulate: with Lefts [5, 10,
            // 0], rib 1 turns 5° about rib 0's end and then 10° about its own end, and rib 2
            // receives both turns too.
            var x0 = this.Parameters.Lefts();
            if (x0.Count == tt.Count)
            {
                for (int i = 0; i < tt.Count; i++)
                {
                    var m = x0[i] / RadiansToDegrees;
                    var mypoint1 = new Vector3d(0, 0, 1);
                    if (tt[i].BaseCircle.IsValid)
                    {
                        mypoint1 = Transform.PlanarProjection(tt[i].BaseCircle.Plane) * mypoint1;
                    }

                    var mypoint = new Point3d(tt[i].GetEndPoint());
                    for (int j = i; j < tt.Count; j++)
                    {
                        if (j != 0) { tt[j].RotateAll(m, mypoint1, mypoint); } //не работает с НУЛЕВОЙ нервюрой
                    }
                }
            }
            // Section curves are rebuilt even when the counts differ and no rotation happened.
            this.SetSectionCurves(this.BuildRibLines(in tt)); //новенькые нервюры
        }
        /// <summary>
        /// Расчитать смещения на оглушающих нервюрах, чтобы сгладить переход
        /// </summary>
        /// <param name="preliminaryRibs"></param>
        /// <param name="tensionedAdjustmentAngles"></param>
        /// <returns></returns>
        private List<CircleCurveDriver> ApplyAdjustmentAngles(in List<CircleCurveDriver> preliminaryRibs, in List<double> tensionedAdjustmentAngles)
        {
            // Builds one plane per pair of consecutive rib end points, with its X axis along the
            // pair and Y toward world Z, so its normal is horizontal and across the segment.
            // Rights must have exactly that many entries.
            var realTensionedAdjustmentAngles = new List<double>(tensionedAdjustmentAngles);
            var preliminarilyUnroundedGuideRibsPlanes = new List<Plane>();
            for (int i = 0; i < preliminaryRibs.Count; i++)
            {
                if (i > 0)
                {
                    var v = preliminaryRibs[i].GetEndPoint() - preliminaryRibs[i - 1].GetEndPoint();
                    var plane = new Plane(preliminaryRibs[i - 1].GetEndPoint(), v, new(0, 0, 100));
                    preliminarilyUnroundedGuideRibsPlanes.Add(plane);
                }
            }

            if (preliminaryRibs.Count == realTensionedAdjustmentAngles.Count + 1
                    && realTensionedAdjustmentAngles.Count == preliminarilyUnroundedGuideRibsPlanes.Count)
            {
                // Each angle turns rib i, all later ribs and the later planes about plane i's
                // current normal through rib i's end point. Because earlier turns already moved
                // plane i and that point, the axes follow the bent chain. With angles [3, -2] on
                // three ribs, all three turn 3° about rib 0's end, then ribs 1 and 2 turn -2°
                // about rib 1's moved end.
                for (int i = 0; i < realTensionedAdjustmentAngles.Count; i++)
                {
                    var rotationAngle = realTensionedAdjustmentAngles[i] / RadiansToDegrees;
                    var a = preliminarilyUnroundedGuideRibsPlanes[i];
                    var center = preliminaryRibs[i].GetEndPoint();
                    for (int j = i; j < preliminaryRibs.Count; j++)
                    {
                        if (j < preliminarilyUnroundedGuideRibsPlanes.Count)
                        {
                            var ghx = new Plane(preliminarilyUnroundedGuideRibsPlanes[j]);
                            ghx.Rotate(rotationAngle, a.Normal, center);
                            preliminarilyUnroundedGuideRibsPlanes[j] = ghx;
                        }

                        if (j < preliminaryRibs.Count)
                        {
                            preliminaryRibs[j].RotateAll(rotationAngle, a.Normal, center);
                        }
                    }
                }
            }

            // Returns the same list object it received.
            return preliminaryRibs;
        }

        /// <summary>
        /// Rebuilds each rib's path with the given flag, then lofts each neighbouring pair of paths
        /// and repairs each loft with tolerance 0.1. Outer curves become the lines between
        /// neighbouring axis points, and rib lines become the paths themselves. Both lists are
        /// reset first, so n ribs give n - 1 outer lines and n rib lines, and fewer than two ribs
        /// give no surfaces.
        /// </summary>
        private List<Brep> BuildSurfaces(List<CircleCurveDriver> tensionedRibs, bool ghj)
        {
            var e = new List<Brep>();
            foreach (var rib in tensionedRibs)
            {
                rib.RebuildPath(ghj);
            }

            this.SetOuterCurves(new List<Curve>());
            for (int i = 0; i < tensionedRibs.Count - 1; i++)
            {
                var a1 = new List<Curve>();
                a1.Add(tensionedRibs[i].Path);
                a1.Add(tensionedRibs[i + 1].Path);
                var b = new LineCurve(tensionedRibs[i].GetAxisPoint(), tensionedRibs[i + 1].GetAxisPoint());
                this.GetOuterCurves().Add(b);
                var lofts = this.LoftBetweenCurves(a1);
                foreach (var loft in lofts)
                {
                    loft.Repair(0.1);
                    e.Add(loft);
                }
            }

            this.SetRibLines(new List<Curve>());
            for (int i = 0; i < tensionedRibs.Count; i++)
            {
                this.GetRibLines().Add(tensionedRibs[i].Path);
            }

            return e;
        }

        /// <summary>
        /// Called with two curves here, so the loop runs once. A null curve marks the segments
        /// invalid and stops the loop. Otherwise the first curve is reversed in place when its
        /// direction differs from the second's, so the loft does not twist, and every brep from
        /// Utility.Loft is kept.
        /// </summary>
        private List<Brep> LoftBetweenCurves(List<Curve> guideRibsOutlines)
        {
            var generatedSurfaces = new List<Brep>();
            for (var i = 0; i < guideRibsOutlines.Count - 1; i++)
            {
                if (guideRibsOutlines[i] == null || guideRibsOutlines[i + 1] == null)
                {
                    this.SetSegmentsValid(false);
                    break;
                }
                else
                {
                    this.SetSegmentsValid(true);
                }

                var brepCurves = new List<Curve>();
                brepCurves.Add(guideRibsOutlines[i]);
                brepCurves.Add(guideRibsOutlines[i + 1]);
                if (!Curve.DoDirectionsMatch(brepCurves[0], brepCurves[1]))
                { brepCurves[0].Reverse(); }

                Utility.Loft(brepCurves, out var breps);
                generatedSurfaces.AddRange(breps);
            }

            return generatedSurfaces;
        }



        /// <summary>
        /// Повернуть нервюры для вирта (новый)
        /// </summary>
        private void OrientWingRibs(List<CircleCurveDriver> tensionedRibs)
        {
            // ResetRibs runs first, then the last rib's direction is set opposite its tangent. The
            // Ends values position the ribs, giving the section points and curves, and the inner
            // curves come from the Offsets.
            this.ResetRibs(tensionedRibs);
            if (tensionedRibs.Count > 0)
            {
                tensionedRibs[tensionedRibs.Count - 1].Direction = -1 * tensionedRibs[tensionedRibs.Count - 1].Tangent;
            }

            this.SetSectionPoints(this.SetRibPositions(tensionedRibs, this.Parameters.Ends, out var x1));
            this.SetSectionCurves(x1);
            this.SetInnerCurves(this.BuildCenterLines(tensionedRibs, this.Parameters.Offsets));
        }

        /// <summary>
        /// For each index, Highs picks a point on the first rib and Lows shifts it along -X. When
        /// Medians is positive, it splits that point into two points half a median before and after
        /// it along X. With Lows 50 and Medians 20, the start sits 50 units toward -X from the rib
        /// point, and the two points sit 10 units either side of it. Indexes where all three values
        /// are zero, or where Medians is negative, add nothing. Labels stay parallel to the points:
        /// one name, or a fallback string, per point added.
        /// </summary>
        private List<Point3d> CalculatePolarPoints(List<CircleCurveDriver> preliminaryRibs, List<double> dihedralAnglesIn, List<double> arrow, List<double> polarDistances)
        {
            var rotatedPoints = new List<Point3d>();
            var directionsAndCoordinates = new List<string>();
            var a = Parameters.Names();
            // All three lists must have the same length and the Ribs field must be non-empty;
            // otherwise the points and labels come back empty. The base point also comes from the
            // Ribs field, not from the preliminaryRibs argument.
            if (arrow.Count == dihedralAnglesIn.Count && dihedralAnglesIn.Count == polarDistances.Count && Ribs.Count > 0)
            {
                for (int i = 0; i < arrow.Count; i++)
                {
                    var b = a != null && i < a.Count ? a[i] : StringTable2.GetString102();
                    if (polarDistances[i] == 0)
                    {
                        if (arrow[i] == 0)
                        {
                            if (dihedralAnglesIn[i] == 0) { continue; }
                        }
                    }

                    if (polarDistances[i] >= 0)
                    {
                        var planeWingOrigin = this.Ribs[0].GetPointAtAngle(arrow[i]);
                        var start = planeWingOrigin;
                        var sternDirection = new Vector3d(-1, 0, 0);
                        if (dihedralAnglesIn[i] != 0)
                        {
                            start = planeWingOrigin + sternDirection * dihedralAnglesIn[i];
                        }

                        if (polarDistances[i] > 0)
                        {
                            var forwardPoint = start + sternDirection * polarDistances[i] / 2;
                            var backwardPoint = start - sternDirection * polarDistances[i] / 2;
                            rotatedPoints.Add(forwardPoint);
                            rotatedPoints.Add(backwardPoint);
                            directionsAndCoordinates.Add(b);
                            directionsAndCoordinates.Add(b);
                            continue;
                        }

                        rotatedPoints.Add(start);
                        directionsAndCoordinates.Add(b);
                        continue;
                    }
                }

                // Points are moved onto the surfaces only once surfaces exist. The mirror plane
                // passes through the mirror origin with X as its normal.
                if (this.GetSurfaces().Count() > 0)
                {
                    var mirror = Transform.Mirror(new Plane(GetMirrorOrigin(), Plane.WorldYZ.Normal));
                    ShiftPointsToSurfaces(rotatedPoints, mirror);
                }
            }

            this.SetLabels(directionsAndCoordinates);
            return rotatedPoints;
        }

        private Point3d ProjectPointToBrep(Point3d rotatedPoint, Brep brep)
        {
            var opposit = rotatedPoint - new Vector3d(0, 1000, 0);
            var opp = rotatedPoint + new Vector3d(0, 1000, 0);
            Curve moveCurce = new LineCurve(opposit, opp);
            Intersection.CurveBrep(moveCurce, brep, 0.001, 0.01, out double[] xx);

            var js = new List<Point3d>();
            for (int i = 0; i < xx.Length; i++)
            {
                var cc = moveCurce.PointAt(xx[i]);
                js.Add(cc);
            }

            //указанная точка вообще может быть вне поверхности, поэтому мы находим ближайшую

            var pointOnBrep = brep.ClosestPoint(rotatedPoint);
            js.Sort((point, point1) => point.DistanceToSquared(pointOnBrep).CompareTo(point1.DistanceToSquared(pointOnBrep)));
            if (js.Count > 0) { return js[0]; }
            return pointOnBrep;
        }

        /// <summary>
        /// Смещение кормовой части по оси Y в зависимости от профиля поверхности
        /// </summary>
        /// <param name="rotatedPoints"></param>
        /// <param name="mirror"></param>
        private void ShiftPointsToSurfaces(List<Point3d> rotatedPoints, Transform mirror)
        {
            // Records the points left of the mirror plane (smaller X) as LeftPoints before any of
            // them is moved.
            this.SetLeftPoints(new List<Point3d>());

            for (int i = 0; i < rotatedPoints.Count; i++)
            {
                if (rotatedPoints[i].X < this.GetMirrorOrigin().X)
                {
                    GetLeftPoints().Add(rotatedPoints[i]);
                }
            }

            // Projection uses the first three surfaces only, and only when there are more than
            // two. Otherwise brepCount stays 0 and the points keep their positions.
            int brepCount = 0;
            if (this.GetSurfaces().Count > 2)
            {
                //появился третьи волны
                brepCount = 3;
            }

            for (int skedIndex = 0; skedIndex < rotatedPoints.Count; skedIndex++)
            {
                var listPointShedPoinzId = new List<Point3d>();
                for (int brepId = 0; brepId < brepCount; brepId++)
                {
                    var initialBrep = GetSurfaces()[brepId];
                    var originalbrep = initialBrep.DuplicateBrep();
                    originalbrep.Transform(mirror);
                    // Left-side points are projected onto the surface itself; the others are
                    // projected onto its mirror image across the mirror plane.
                    if (rotatedPoints[skedIndex].X < this.GetMirrorOrigin().X)
                    {
                        var projected = ProjectPointToBrep(rotatedPoints[skedIndex], initialBrep);
                        listPointShedPoinzId.Add(projected);
                    }
                    else
                    {
                        var dis = ProjectPointToBrep(rotatedPoints[skedIndex], originalbrep);
                        listPointShedPoinzId.Add(dis);
                    }
                }

                if (listPointShedPoinzId.Count > 0)
                {
                    // The candidate whose X is nearest the original wins. An intersection hit
                    // keeps X exactly, so it beats a closest-point fallback from another surface.
                    listPointShedPoinzId.Sort((x, y) => Math.Abs(x.X - rotatedPoints[skedIndex].X).CompareTo(Math.Abs(y.X - rotatedPoints[skedIndex].X)));
                    rotatedPoints[skedIndex] = listPointShedPoinzId[0];
                }
            }
        }

        /// <summary>
        /// дополнить листом некоторыми  точками и повернуть их для вирта (новый)
        /// </summary>
        /// <param name="tensionedRibs"></param>
        /// <param name="rotatedPoints"></param>
        /// <param name="dihedralAnglesIn"></param>
        private List<CircleCurveDriver> AddEndRibs(List<CircleCurveDriver> tensionedRibs, List<Point3d> rotatedPoints, List<double> dihedralAnglesIn)
        {
            // Returns [mirrored front rib, the given ribs, end rib], so n ribs become n + 2. It
            // returns an empty list unless there are at least two ribs, two padded widths in
            // dihedralAnglesIn and three extended points.
            var g = new List<CircleCurveDriver>();
            if (tensionedRibs.Count >= 2)
            {
                if (dihedralAnglesIn.Count >= 2)
                {
                    if (rotatedPoints.Count >= 3)
                    {
                        //У кормы и носа
                        var d = this.CreateMirroredEndRib(tensionedRibs, rotatedPoints, dihedralAnglesIn, g);
                        //Основные нервюры
                        var x = this.CreateEndRib(tensionedRibs, rotatedPoints, dihedralAnglesIn, g);
                        g.Add(d);
                        g.AddRange(tensionedRibs);
                        g.Add(x);
                    }
                }
            }

            return g;
        }

        /// <summary>
        /// дополнить листом некоторыми  точками и повернуть их для вирта (новый)
        /// </summary>
        /// <param name="tensionedRibs"></param>
        /// <param name="rotatedPoints"></param>
        /// <param name="dihedralAnglesIn"></param>
        /// <returns></returns>
        private List<CircleCurveDriver> AddSternEndRibs(List<CircleCurveDriver> tensionedRibs, List<Point3d> rotatedPoints, List<double> dihedralAnglesIn)
        {
            // Same as AddEndRibs, except that the mirrored front rib is reflected across the plane
            // through the mirror origin instead of through rotatedPoints[1].
            var g = new List<CircleCurveDriver>();
            if (tensionedRibs.Count >= 2)
            {
                if (dihedralAnglesIn.Count >= 2)
                {
                    if (rotatedPoints.Count >= 3)
                    {
                        //У кормы и носа
                        var d = this.CreateMirroredEndRib(tensionedRibs, rotatedPoints, dihedralAnglesIn, g, true);
                        //Основные нервюры
                        var x = this.CreateEndRib(tensionedRibs, rotatedPoints, dihedralAnglesIn, g);
                        g.Add(d);
                        g.AddRange(tensionedRibs);
                        g.Add(x);
                    }
                }
            }

            return g;
        }


        /// <summary>
        /// Дополнительные проекции нервюр для создания гладких кривых баттоксов
        /// </summary>
        /// <param name="waveLineApproximations"></param>
        /// <returns></returns>
        private List<Point3d> SampleCurvePoints(Curve waveLineApproximations)
        {
            // Orients the curve so that its start has the larger X, reversing it in place when
            // needed (equal X also reverses). It then returns the start, a point at each Heights
            // percentage of the length (25 becomes 0.25 of the normalized length) and the end. A
            // null curve gives an empty list; otherwise the count is Heights.Count + 2.
            var firstDot = new Point3d();
            var secondDot = new Point3d();

            if (waveLineApproximations != null)
            {
                if (waveLineApproximations.PointAtStart.X > waveLineApproximations.PointAtEnd.X)
                {
                    firstDot = waveLineApproximations.PointAtStart;
                    secondDot = waveLineApproximations.PointAtEnd;
                }
                else
                {
                    firstDot = waveLineApproximations.PointAtEnd;
                    secondDot = waveLineApproximations.PointAtStart;
                    waveLineApproximations.Reverse();
                }
            }

            var additionalProjectionPoints = new List<Point3d>();
            if (waveLineApproximations != null)
            {
                var additionalProjectionPercentages = this.Parameters.Heights;
                additionalProjectionPoints.Add(firstDot);
                for (int i = 0; i < additionalProjectionPercentages.Count; i++)
                {
                    var percentage = additionalProjectionPercentages[i] / 100.0;
                    var additionalProjectionPoint = waveLineApproximations.PointAtNormalizedLength(percentage);
                    additionalProjectionPoints.Add(additionalProjectionPoint);
                }

                additionalProjectionPoints.Add(secondDot);
            }

            return additionalProjectionPoints;
        }

        /// <summary>
        /// Расчитать положение нервюр с учетом двугранных углов и равномерного распределения на дугах баттоксов
        /// </summary>
        /// <param name="segmentPoints"></param>
        /// <param name="dihedralAnglesIn"></param>
        /// <param name="arrow"></param>
        /// <returns></returns>
        private List<Point3d> ApplyDihedralAngles(in List<Point3d> segmentPoints, in List<double> dihedralAnglesIn, out List<Plane> arrow)
        {
            //Рассчитываем повороты волны,относительно нервюр
            var tensionedAdjustmentAngles = new List<double>(dihedralAnglesIn);

            // Builds one plane per consecutive pair, with its origin at the earlier point, X along
            // the segment and Y toward world Z. Its normal is therefore horizontal and across the
            // segment. With one angle per segment, each angle i turns points and planes from i
            // onward about plane i's normal through point i, tilting the rest of the chain in the
            // segment's vertical plane. Turns accumulate: for P0, P1, P2 with [a0, a1], P1 and P2
            // turn a0 about P0, then P2 turns a1 about the moved P1. Mismatched counts return the
            // points unrotated.
            arrow = new List<Plane>();
            var rotatedPoints = new List<Point3d>(segmentPoints);
            for (int i = 0; i < segmentPoints.Count; i++)
            {
                if (i > 0)
                {
                    var v = segmentPoints[i] - segmentPoints[i - 1];
                    var plane = new Plane(segmentPoints[i - 1], v, new(0, 0, 100));
                    arrow.Add(plane);
                }
            }

            if (rotatedPoints.Count == tensionedAdjustmentAngles.Count + 1
                    && tensionedAdjustmentAngles.Count == arrow.Count)
            {
                for (int i = 0; i < tensionedAdjustmentAngles.Count; i++)
                {
                    //На следующий заход
                    var a = tensionedAdjustmentAngles[i] / RadiansToDegrees;
                    var plane = arrow[i];
                    var center = rotatedPoints[i];
                    for (int j = i; j < rotatedPoints.Count; j++)
                    {
                        if (j < arrow.Count)
                        {
                            var g = new Plane(arrow[j]);
                            g.Rotate(a, plane.Normal, center);
                            arrow[j] = g;
                        }

                        if (j < rotatedPoints.Count)
                        {
                            var o = Transform.Rotation(a, plane.Normal, center);
                            rotatedPoints[j] = o * rotatedPoints[j];
                        }
                    }
                }
            }

            return rotatedPoints;
        }

        /// <summary>
        /// Расчитать положение нервюр
        /// </summary>
        /// <param name="waveLineProjectionApproximation"></param>
        /// <param name="additionalShedRotationAngles"></param>
        /// <param name="segmentPointsDistrib1"></param>
        /// <param name="newAdditionalShedRotationAngles"></param>
        /// <returns></returns>
        private List<CircleCurveDriver> CreatePreliminaryRibs(List<Point3d> waveLineProjectionApproximation, List<double> additionalShedRotationAngles, out List<Point3d> segmentPointsDistrib1, out List<double> newAdditionalShedRotationAngles)
        {
            // ExtendSegmentPoints adds a neighbour at each end and PadAngles adds a width at each
            // end, so Widths must match the number of path points. For example, 5 points and 5
            // widths give 7 of each and 5 ribs, one per real point (indices 1 to 5). Mismatched
            // counts give no ribs but still return the extended points and padded widths.
            var preliminaryRibProjections = new List<CircleCurveDriver>();
            segmentPointsDistrib1 = this.ExtendSegmentPoints(waveLineProjectionApproximation);
            newAdditionalShedRotationAngles = PadAngles(additionalShedRotationAngles);
            if (newAdditionalShedRotationAngles.Count == segmentPointsDistrib1.Count)
            {
                var lastDirection = new Vector3d(0, 0, 1);
                for (int i = 1; i < segmentPointsDistrib1.Count - 1; i++)
                {
                    var preliminaryRibProjection = new CircleCurveDriver();

                    //Рассчитываем тангенсальную плоскость
                    //Находим вектор до следующей точки и предыдущей, 
                    //находим углы между векторами и переводим в Нокимости, потом ищем сумму углов m
                    //Делим их пополам и вычисляем вектор к середине
                    //Это направление нормали
                    var rotationAngle = newAdditionalShedRotationAngles[i];
                    var pointResult = segmentPointsDistrib1[i];
                    var nextPoint = segmentPointsDistrib1[i + 1];
                    var previousPoint = segmentPointsDistrib1[i - 1];
                    var directionToNextPoint = nextPoint - pointResult;
                    var directionToPreviousPoint = previousPoint - pointResult;
                    // The padded width serves as the circle diameter. The returned fold normal
                    // carries over to the next point, so nearly collinear neighbours reuse it.
                    lastDirection = this.CalculateRibCircle(lastDirection, preliminaryRibProjection, rotationAngle, pointResult, directionToNextPoint,
                            directionToPreviousPoint);
                    preliminaryRibProjections.Add(preliminaryRibProjection);
                }
            }
            return preliminaryRibProjections;
        }
        /// <summary>
        /// Подсчитать волновые наклоны для нервюр
        /// </summary>
        /// <param name="lastRotationDirection"></param>
        /// <param name="preliminaryRibProjection"></param>
        /// <param name="rotationAngle"></param>
        /// <param name="pointResult"></param>
        /// <param name="directionToNextPoint"></param>
        /// <param name="directionToPreviousPoint"></param>
        /// <returns></returns>
        private Vector3d CalculateRibCircle(Vector3d lastRotationDirection, CircleCurveDriver preliminaryRibProjection, double rotationAngle, Point3d pointResult, Vector3d directionToNextPoint,
                Vector3d directionToPreviousPoint)
        {
            // Takes the fold normal as previous × next, or reuses the previous normal and locks
            // the rib when the neighbours are nearly collinear (|cos| > 0.999). Each direction's
            // perpendicular in that fold plane is flattened to horizontal and scaled to the
            // radius, width / 2, and their bisector gives the circle center one radius from the
            // segment point. Example: previous (1, 0, 0), next (0, 1, 0) and width 10 give normal
            // (0, 0, 1), offsets (5, 0, 0) and (0, 5, 0), and a center near (3.54, 3.54, 0).
            directionToNextPoint.Unitize();
            directionToPreviousPoint.Unitize();
            Vector3d newLastDirection;
            if (!(Math.Abs(directionToNextPoint * directionToPreviousPoint) > 0.999))
            {
                newLastDirection = Vector3d.CrossProduct(directionToPreviousPoint, directionToNextPoint);
                lastRotationDirection = newLastDirection;
                preliminaryRibProjection.SetLocked(false);
            }
            else
            {
                newLastDirection = lastRotationDirection;
                preliminaryRibProjection.SetLocked(true);
            }


            var firstNAP = Vector3d.CrossProduct(newLastDirection, directionToPreviousPoint);
            var firstNA = Vector3d.CrossProduct(directionToNextPoint, newLastDirection);
            firstNA.Z = 0;
            firstNAP.Z = 0;
            firstNA.Unitize();
            firstNAP.Unitize();
            firstNA *= rotationAngle / 2;
            firstNAP *= rotationAngle / 2;
            //точки крайних начальных кругов
            var cf = pointResult + firstNA;
            var df = pointResult + firstNAP;
            firstNA.Unitize();
            firstNAP.Unitize();
            var bisector = firstNAP + firstNA;
            bisector.Unitize();
            bisector *= rotationAngle / 2;
            var bisectorPoint = bisector + pointResult;
            // diag joins the two offset points and is perpendicular to the bisector, because both
            // offsets have the radius as their length. The segment point therefore lies in the
            // circle plane, on the circle. Nearly equal offsets fall back to the previous
            // direction.
            var diag = cf - df;
            if (diag.Length < 0.001) { diag = directionToPreviousPoint; }
            var bisectorDirection = bisectorPoint - pointResult;
            bisectorDirection.Unitize();
            var centerPoint = pointResult + bisectorDirection * (rotationAngle / 2);
            // The circle is centered on centerPoint, with diag as its plane normal.
            var circlePlane = new Plane(bisectorPoint, diag);
            var preliminaryRibProjectionCircle = new Circle(circlePlane, centerPoint, rotationAngle / 2);
            preliminaryRibProjection.BaseCircle = preliminaryRibProjectionCircle;


            // The rib records the segment point as its start, the circle center as its far point
            // and the width as its angle. The unit next and previous directions become
            // Displacement and Offset.
            preliminaryRibProjection.SetStartPoint(pointResult);
            preliminaryRibProjection.SetFarPoint(centerPoint);
            preliminaryRibProjection.SetAngle(rotationAngle);
            preliminaryRibProjection.Displacement = new Vector3d(directionToNextPoint);
            preliminaryRibProjection.Offset = new Vector3d(directionToPreviousPoint);
            return newLastDirection;
        }


        private void PrepareRibs(List<CircleCurveDriver> preliminaryRibs)
        {
        }




        /// <summary>
        /// Расчитать распределение путевых точек для волны
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        private List<Curve> BuildFarPointLines(List<CircleCurveDriver> e)
        {
            // Returns one line per neighbouring pair of ribs, joining their far points; fewer than
            // two ribs give an empty list.
            var waveLineApproximations = new List<Curve>();
            for (int i = 0; i < e.Count - 1; i++)
            {
                waveLineApproximations.Add(new LineCurve(e[i].GetFarPoint(), e[i + 1].GetFarPoint()));
            }

            return waveLineApproximations;
        }


        /// <summary>
        /// добалить по одному доп элементу в начало и конец коллекции
        /// </summary>
        /// <param name="additionalShedRotationAngles"></param>
        private static List<double> PadAngles(List<double> additionalShedRotationAngles)
        {
            // Turns [a0, a1, ..., ak] into [a1, a0, a1, ..., ak, ak], so [4, 6, 8] becomes [6, 4,
            // 6, 8, 8]. The front copy is the second entry because the front extension point is
            // the mirror of the second point, and the back copy repeats the last entry. Fewer than
            // two entries give an empty list.
            var newAdditionalShedRotationAngles = new List<double>();
            if (additionalShedRotationAngles.Count >= 2)
            {
                newAdditionalShedRotationAngles.Add(additionalShedRotationAngles[1]);
                newAdditionalShedRotationAngles.AddRange(additionalShedRotationAngles);

                newAdditionalShedRotationAngles.Add(additionalShedRotationAngles[additionalShedRotationAngles.Count - 1]);
            }

            return newAdditionalShedRotationAngles;
        }


        /// <summary>
        /// Расчет значений выпуклости волнового алгоритма
        /// добалить два доп расчетных эллемента
        /// </summary>
        /// <param name="segmentPointsDistrib"></param>
        /// <returns></returns>
        private List<Point3d> ExtendSegmentPoints(List<Point3d> segmentPointsDistrib)
        {
            // Needs at least three points, otherwise it returns an empty list. The front point is
            // the second point mirrored across the plane through the first with X as its normal,
            // so first (0, 0, 0) and second (10, 2, 1) give (-10, 2, 1). The back point lies
            // extensionLength beyond the last point along the last segment, turned by
            // extensionAngle about the normal of the last three points' plane. With angle 0, last
            // (100, 0, 0) and penultimate (90, 0, 0) give (300, 0, 0).
            var newSegmentPointsDistrib1 = new List<Point3d>();
            // Расширяем сетку
            if (segmentPointsDistrib.Count >= 3)
            {
                //first
                var first = segmentPointsDistrib[0];
                var second = segmentPointsDistrib[1];

                var mirror = Transform.Mirror(new Plane(first, Plane.WorldYZ.Normal));
                var ff = mirror * second;
                newSegmentPointsDistrib1.Add(ff);


                newSegmentPointsDistrib1.AddRange(segmentPointsDistrib);

                //second
                var last = segmentPointsDistrib[segmentPointsDistrib.Count - 1];
                var penultimate = segmentPointsDistrib[segmentPointsDistrib.Count - 2];
                var third = segmentPointsDistrib[segmentPointsDistrib.Count - 3];


                var normaltoRotate = Vector3d.CrossProduct(new Vector3d(third - penultimate), new Vector3d(last - penultimate));


                var extension = new Vector3d(last - penultimate);
                extension.Rotate(this.extensionAngle / RadiansToDegrees, normaltoRotate);
                extension.Unitize();
                extension *= extensionLength;
                var dest = last + extension;
                newSegmentPointsDistrib1.Add(dest);
            }

            return newSegmentPointsDistrib1;
        }




        /// <summary>
        /// Расчитать пункты для вирта
        /// </summary>
        /// <param name="tensionedRibs"></param>
        /// <param name="rotatedPoints"></param>
        /// <param name="dihedralAnglesIn"></param>
        /// <param name="preliminaryGuideRibsPlanes"></param>
        /// <param name="isStern"></param>
        /// <returns></returns>
        private CircleCurveDriver CreateMirroredEndRib(List<CircleCurveDriver> tensionedRibs, List<Point3d> rotatedPoints, List<double> dihedralAnglesIn, List<CircleCurveDriver> preliminaryGuideRibsPlanes, bool isStern = false)
        {
            // Builds the front rib as the mirror image of rib 1 across the plane with X as normal.
            // That plane passes through rotatedPoints[1], or through the mirror origin when
            // isStern is true. The rib's angle is dihedralAnglesIn[0] and its lock flag is rib
            // 1's.
            var tt = new CircleCurveDriver();
            tt.SetAngle(dihedralAnglesIn[0]);
            tt.SetStartPoint(rotatedPoints[0]);
            tt.SetLocked(tensionedRibs[1].GetLocked());

            var u = tensionedRibs[1].GetFarPoint();
            // A new Circle is built from rib 1's circle, and Circle is a struct, so mirroring it
            // leaves rib 1's circle unchanged.
            var j = new Circle(tensionedRibs[1].BaseCircle.Plane, tensionedRibs[1].BaseCircle.Center, tensionedRibs[1].BaseCircle.Diameter / 2);
            Point3d enterPoint;
            enterPoint = default;
            if (isStern)
            {
                enterPoint = this.GetMirrorOrigin();
            }
            else
            {
                enterPoint = rotatedPoints[1];
            }

            var ee = Transform.Mirror(new Plane(enterPoint, Plane.WorldYZ.Normal));
            var u22 = ee * u;
            j.Transform(ee);
            tt.SetFarPoint(u22);
            // This start point replaces the one set from rotatedPoints[0]. With isStern false,
            // rotatedPoints[1] lies on the mirror plane, so the start is that point itself.
            tt.SetStartPoint(ee * rotatedPoints[1]);
            tt.BaseCircle = j;
            return tt;
        }
        #endregion
    }
}
