/*
 * Turns a list of circle-curve drivers into an ordered list of sample points along the guide curve
 * Path. BuildSamples first makes one sample per driver. It then fills each gap between consecutive
 * drivers with evenly spaced samples, divided along Path and along the left, right and normal
 * curves where they exist. Finally it sorts all samples by straight-line distance from Path's
 * start. The constructor does not set Path, so it must be assigned before BuildSamples, since
 * every builder reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Caching
{
    public class CurveResampler : Canopy.CurveHelper
    {
        private double spacing;
        public double Spacing
        {
            get { return this.spacing; }
            set { this.spacing = value; }
        }

        private double startOffset;
        public double StartOffset
        {
            get { return this.startOffset; }
            set { this.startOffset = value; }
        }

        private Rhino.Geometry.Curve path;
        public Rhino.Geometry.Curve Path
        {
            get { return this.path; }
            set { this.path = value; }
        }

        private List<double> parameters = new List<double>();
        public List<double> Parameters
        {
            get { return this.parameters; }
            set { this.parameters = value; }
        }

        private List<Rhino.Geometry.Curve> curves = new List<Rhino.Geometry.Curve>();
        public List<Rhino.Geometry.Curve> Curves
        {
            get { return this.curves; }
            set { this.curves = value; }
        }



        private List<CircleCurveDriver> drivers = new List<CircleCurveDriver>();
        private List<CircleCurveDriver> Drivers
        {
            get { return this.drivers; }
            set { this.drivers = value; }
        }

        private Rhino.Geometry.Curve leftCurve;
        private Rhino.Geometry.Curve LeftCurve
        {
            get { return this.leftCurve; }
            set { this.leftCurve = value; }
        }

        private Rhino.Geometry.Curve rightCurve;
        private Rhino.Geometry.Curve RightCurve
        {
            get { return this.rightCurve; }
            set { this.rightCurve = value; }
        }

        private Rhino.Geometry.Curve normalCurve;
        public Rhino.Geometry.Curve NormalCurve
        {
            get { return this.normalCurve; }
            set { this.normalCurve = value; }
        }
        /// <summary>
        /// Duplicates the three curves so later edits by the caller don't reach them; a null curve
        /// argument throws here. The drivers list is kept by reference.
        /// </summary>
        public CurveResampler (double spacing, double startOffset, List<CircleCurveDriver> drivers, Rhino.Geometry.Curve leftCurve, Rhino.Geometry.Curve rightCurve, Rhino.Geometry.Curve normalCurve)
        {
            Spacing = spacing;
            StartOffset = startOffset;
            Drivers = drivers;
            LeftCurve = leftCurve.DuplicateCurve();
            RightCurve = rightCurve.DuplicateCurve();
            NormalCurve = normalCurve.DuplicateCurve();
        }



        public List<Canopy.SamplePoint> BuildSamples ()
        {
            List<Canopy.SamplePoint> samples = new List<Canopy.SamplePoint>();
            // Driver samples come first because intermediate samples are generated between
            // consecutive driver samples, in Drivers order.
            var driverSamples = BuildDriverSamples();
            var intermediateSamples = BuildIntermediateSamples(driverSamples);
            samples.AddRange(driverSamples);
            samples.AddRange(intermediateSamples);
            // Orders by straight-line distance to Path's start, not by length along Path, so a
            // path that bends back toward its start can reorder samples.
            samples.Sort(CompareByDistanceFromStart);

            return samples;
        }
        private List<Canopy.SamplePoint> BuildIntermediateSamples (List<Canopy.SamplePoint> driverSamples)
        {
            List<Canopy.SamplePoint> result = new List<Canopy.SamplePoint>();
            // With fewer than two drivers there is no gap, so no intermediate samples are made.
            if (driverSamples.Count > 1)
            {
                for (int i = 0; i < driverSamples.Count - 1; i++)
                {
                    Canopy.SamplePoint current = driverSamples[i];
                    Canopy.SamplePoint next = driverSamples[i + 1];
                    double length = 0;

                    Rhino.Geometry.Curve guide = Path;

                    // Both positions are projected onto Path, and the gap is measured along Path
                    // between the two parameters.
                    guide.ClosestPoint(current.Position, out double a1);
                    guide.ClosestPoint(next.Position, out double a2);

                    var _interval = new Rhino.Geometry.Interval(a1, a2);
                    length = Path.GetLength(_interval);

                    // Gaps no longer than Spacing get nothing, so count is at least 1 here.
                    // Example: a 10-unit gap with Spacing 3 gives count 3, which DividePoints
                    // turns into 2 interior samples splitting the gap into thirds.
                    if (length > Spacing)
                    {
                        int count = (int)Math.Floor(length / Spacing);

                        if (i != 0)
                            result.AddRange(BuildSegmentSamples(guide, count, current, next));
                        else
                        {
                            // The first gap starts its samples at StartOffset. With length 10,
                            // StartOffset 1 and Spacing 3, count is 1 + floor(9 / 3) = 4.
                            count = 1 + (int)Math.Floor((length - StartOffset) / Spacing);
                            result.AddRange(BuildSegmentSamples(guide, count, current, next, true));
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Divides the gap on the guide and on the left, normal and right curves using the same
        /// count and offset, so each list has the same length and index q lines up across them; a
        /// null guide yields an empty result.
        /// </summary>
        private List<Canopy.SamplePoint> BuildSegmentSamples (Rhino.Geometry.Curve guide, int count, Canopy.SamplePoint start, Canopy.SamplePoint end, bool fromStart = false)
        {
            List<Canopy.SamplePoint> samples = new List<Canopy.SamplePoint>();

            List<Rhino.Geometry.Point3d> guidePoints = new List<Rhino.Geometry.Point3d>();
            List<Rhino.Geometry.Point3d> leftPoints = new List<Rhino.Geometry.Point3d>();
            List<Rhino.Geometry.Point3d> rightPoints = new List<Rhino.Geometry.Point3d>();
            List<Rhino.Geometry.Point3d> normalPoints = new List<Rhino.Geometry.Point3d>();
            Rhino.Geometry.Point3d startPosition = start.Position;
            Rhino.Geometry.Point3d endPosition = end.Position;
            double offset = StartOffset;

            if (guide != null)
                guidePoints = DividePoints(startPosition, endPosition, guide, count, fromStart, offset);
            if (LeftCurve != null)
                leftPoints = DividePoints(start.LeftPoint, end.LeftPoint, LeftCurve, count, fromStart, offset);
            if (NormalCurve != null)
                normalPoints = DividePoints(start.NormalPoint, end.NormalPoint, NormalCurve, count, fromStart, offset);



            if (RightCurve != null)
            {
                rightPoints = DividePoints(start.RightPoint, end.RightPoint, RightCurve, count, fromStart, offset);
            }

            for (int q = 0; q < guidePoints.Count; q++)
            {
                guide.ClosestPoint(guidePoints[q], out double tan_at);
                Rhino.Geometry.Vector3d tangent = guide.TangentAt(tan_at);
                Canopy.SamplePoint sample = new Canopy.SamplePoint(guidePoints[q], tangent);

                // The linear blend between the two driver samples applies when the matching curve
                // is null and its list stays empty. For q = 0 and count = 3, it lands a quarter of
                // the way from start to end.
                if (q < normalPoints.Count)
                    sample.NormalPoint = normalPoints[q];
                else sample.NormalPoint = start.NormalPoint + (end.NormalPoint - start.NormalPoint) * (q + 1) / (count + 1);
                sample.Position = guidePoints[q];
                sample.Width = 2 * sample.Position.DistanceTo(sample.NormalPoint);
                if (q < leftPoints.Count)
                    sample.LeftPoint = leftPoints[q];
                else sample.LeftPoint = start.LeftPoint + (end.LeftPoint - start.LeftPoint) * (q + 1) / (count + 1);
                if (q < rightPoints.Count)
                    sample.RightPoint = rightPoints[q];
                else sample.RightPoint = start.RightPoint + (end.RightPoint - start.RightPoint) * (q + 1) / (count + 1);

                sample.IsFixed = true;

                samples.Add(sample);
            }

            return samples;
        }

        /// <summary>
        /// Returns points at equal arc lengths between the points on curve closest to start and
        /// end, excluding the start itself. Without fromStart, the span splits into count steps and
        /// count - 1 points come back. With fromStart, the first point sits offset past the start
        /// and the rest follow (span - offset) / count apart. Example: span 10, offset 1 and count
        /// 4 give step 2.25 and points at 1, 3.25, 5.5 and 7.75.
        /// </summary>
        private List<Rhino.Geometry.Point3d> DividePoints (Rhino.Geometry.Point3d start, Rhino.Geometry.Point3d end, Rhino.Geometry.Curve curve, int count, bool fromStart = false, double offset = 0)
        {
            List<Rhino.Geometry.Point3d> points = new List<Rhino.Geometry.Point3d>();

            curve.ClosestPoint(start, out double a1);
            curve.ClosestPoint(end, out double a2);
            double a3 = curve.GetLength(new Rhino.Geometry.Interval(a1, a2));

            double step = a3 / count;
            if (fromStart)
                step = (a3 - offset) / count;

            Rhino.Geometry.Interval _interval = new Rhino.Geometry.Interval(0, a1);
            double startLength = curve.GetLength(_interval);
            if (fromStart)
            {
                // Shifts the base so index 2 lands at offset + step. Index 1 is set to the offset
                // point explicitly, and index 0 is dropped at the end, which is why count grows by
                // one.
                startLength += StartOffset - step;
                count++;
            }

            for (int i = 0; i < count; i++)
            {
                if (i == 1 & fromStart)
                {
                    Rhino.Geometry.Point3d offsetPoint = curve.PointAtLength(curve.GetLength(_interval) + offset);
                    points.Add(offsetPoint);
                }
                else
                {
                    double length = i * step + startLength;
                    Rhino.Geometry.Point3d point = curve.PointAtLength(length);
                    points.Add(point);
                }
            }


            // Index 0 is the start (or the shifted base), which the driver sample already covers.
            if (points.Count > 0)
                points.RemoveAt(0);
            return points;
        }


        /// <summary>
        /// Makes one sample per driver. The driver's end, start and mid points become the normal,
        /// left and right points, and Width holds the driver's angle rather than a distance.
        /// </summary>
        private List<Canopy.SamplePoint> BuildDriverSamples ()
        {
            List<Canopy.SamplePoint> result = new List<Canopy.SamplePoint>();
            for (int i = 0; i < Drivers.Count; i++)
            {
                CircleCurveDriver driver = Drivers[i];
                Rhino.Geometry.Point3d position = driver.GetProjectedPoint();

                Path.ClosestPoint(position, out double a1);
                Rhino.Geometry.Vector3d tangent = Path.TangentAt(a1);

                Canopy.SamplePoint sample = new Canopy.SamplePoint(position, tangent, driver.GetEndPoint());
                sample.Tangent = tangent;
                sample.HasTarget = true;
                sample.IsFixed = true;
                sample.Position = position;
                sample.LeftPoint = driver.GetStartPoint();
                sample.RightPoint = driver.GetMidPoint();
                sample.Width = driver.GetAngle();

                result.Add(sample);

            }
            return result;
        }


        /// <summary>
        /// List.Sort is not stable, so samples equally far from the start may come out in either
        /// order.
        /// </summary>
        private int CompareByDistanceFromStart (Canopy.SamplePoint first, Canopy.SamplePoint second)
        {
            var position = first.Position;
            var distance = position.DistanceTo(Path.PointAtStart);

            return distance.CompareTo(second.Position.DistanceTo(Path.PointAtStart));
        }

    }
}
