/*
 * Turns a guide curve into a pair of flat offset profile curves in the Rhino document, optionally
 * trimmed against a boundary curve, and adds rib lines and two cross marks. BuildProfile samples
 * the guide, lowers and offsets the samples, then passes the arrays through AlignOffsets,
 * GetMaxIntersectionX and TrimAtX before it writes the curves. The id of each curve it adds is
 * recorded in the document's string table under section keys from StringTable2. Every one of those
 * sections is emptied first, so ids from an earlier run do not linger. The boundary's Y extent
 * drives the step drop, the profile depth and the mark width, so with no boundary all of these are
 * zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Rhino.Commands;
using Rhino.DocObjects.Tables;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino;
using Rhino.Geometry.Intersect;

using App.Resources;

namespace Canopy
{
    internal static class ProfileBuilder
    {
        /// <summary>
        /// Fraction of the guide curve's Y extent used as the gap between the guide and the inner
        /// profile.
        /// </summary>
        static readonly double GapFactor = 0.05;
        /// <summary>
        /// Fraction of the boundary's Y extent that separates inner points from outer points; a
        /// boundary 10 tall gives a depth of 8.
        /// </summary>
        static readonly double DepthFactor = 0.8;
        public static void BuildProfile(ProfileSettings settings, RhinoDoc doc, Curve primary, Curve fallback, Curve boundary = null)
        {
            Curve baseCurve = primary ?? fallback;
            if (baseCurve == null) return;

            // A zero or negative sample count falls back to 5 segments, and Circlesss mode always
            // uses 5, so segmentCount is positive and each point array holds at least two points.
            int segmentCount = settings.GetSampleCount() > 0 ? settings.GetSampleCount() : 5;
            if (settings.GetMode() == SweepMode.Circlesss) segmentCount = 5;

            BoundingBox boundingBox = baseCurve.GetBoundingBox(true);
            double gap = (boundingBox.Max.Y - boundingBox.Min.Y) * GapFactor;

            // The total drop is 5% of the boundary height, split across the segments; with
            // boundary height 10 and 5 segments, heightOffset is 0.5 and stepOffset is 0.1.
            double heightOffset = GetScaledHeight(0.05, boundary, out double boundaryHeight);
            double stepOffset = heightOffset / segmentCount;
            double depth = boundaryHeight * DepthFactor;

            double curveLength = baseCurve.GetLength();
            double segmentLength = curveLength / segmentCount;

            Point3d[] innerPoints = new Point3d[segmentCount + 1];
            Point3d[] outerPoints = new Point3d[segmentCount + 1];

            for (int i = 0; i <= segmentCount; i++)
            {
                // The drop shrinks linearly toward the far end, but the first two samples share
                // the full drop: for 5 segments the drops are 0.5, 0.5, 0.3, 0.2, 0.1 and 0.
                double drop = stepOffset * (segmentCount - i);
                if (i < 2) drop = stepOffset * segmentCount;

                double distance = i * segmentLength;
                double parameter;
                // Samples are spaced evenly by arc length; if the length lookup fails, the
                // normalized parameter i/segmentCount is used, which is evenly spaced only in
                // parameter.
                if (!baseCurve.LengthParameter(distance, out parameter)) parameter = baseCurve.Domain.ParameterAt((double)i / segmentCount);

                Point3d point = baseCurve.PointAt(parameter);
                // Z is forced to 0, so both profiles lie in the world XY plane whatever the
                // guide's elevation.
                innerPoints[i] = new Point3d(point.X, point.Y - gap - drop, 0);
                outerPoints[i] = new Point3d(point.X, point.Y - gap - depth - drop, 0);
            }
            if (outerPoints.Length > 0)
            {
                // Each outer point after the first is turned by the same fixed angle in radians
                // about the Z axis, pivoting on the first outer point, which stays put.
                Point3d point = outerPoints[0];
                for (int i = 1; i < outerPoints.Length; i++)
                {
                    Transform transform = Transform.Rotation(0.05235987755982988, new Vector3d(0, 0, 1), point);
                    outerPoints[i] = transform * outerPoints[i];
                }
            }
            // Only the distances of the rotated points survive this call, because AlignOffsets
            // re-aims each outer point from its inner point.
            AlignOffsets(innerPoints, outerPoints);

            // Each limit is the largest X where that polyline meets the boundary, or negative
            // infinity when there is no boundary or no hit; ribLimit takes the larger of the two.
            double innerLimit = GetMaxIntersectionX(innerPoints, boundary);
            double outerLimit = GetMaxIntersectionX(outerPoints, boundary);
            double ribLimit = Math.Max(innerLimit, outerLimit);
            PolylineCurve innerPolyline = TrimAtX(innerPoints, boundary, innerLimit, out var innerTrimmed);
            PolylineCurve outerPolyline = TrimAtX(outerPoints, boundary, outerLimit, out var outerTrimmed);

            // All five id sections are emptied whichever mode runs, so ids saved by a different
            // mode on an earlier run are removed too.
            ClearSection(doc, StringTable2.GetString152());
            ClearSection(doc, StringTable2.GetString153());
            ClearSection(doc, StringTable2.GetString154());
            ClearSection(doc, StringTable2.GetString155());
            ClearSection(doc, StringTable2.GetString156());

            Guid guid = default(Guid);
            Guid guid2 = default(Guid);
            if (settings.GetMode() == SweepMode.Circlesss)
            {
                // Circlesss mode fits degree-3 curves with chord-length knots through the trimmed
                // points instead of using the polylines, and it stores their ids under different
                // sections and keys from the polyline branch.
                Curve innerCurve = Curve.CreateInterpolatedCurve(innerTrimmed, 3, CurveKnotStyle.Chord);
                Curve outerCurve = Curve.CreateInterpolatedCurve(outerTrimmed, 3, CurveKnotStyle.Chord);
                guid = AddNamedCurve(doc, innerCurve, StringTable2.GetString166());
                guid2 = AddNamedCurve(doc, outerCurve, StringTable2.GetString167());
                doc.Strings.SetString(StringTable2.GetString152(), StringTable2.GetString168(), guid.ToString());
                doc.Strings.SetString(StringTable2.GetString153(), StringTable2.GetString168(), guid2.ToString());
            }
            else
            {
                guid = AddNamedCurve(doc, innerPolyline, StringTable2.GetString166());
                guid2 = AddNamedCurve(doc, outerPolyline, StringTable2.GetString167());
                doc.Strings.SetString(StringTable2.GetString154(), StringTable2.GetString169(), guid.ToString());
                doc.Strings.SetString(StringTable2.GetString155(), StringTable2.GetString169(), guid2.ToString());
            }

            if (settings.GetMode() == SweepMode.Linear)
            {
                int num = 0;
                // Ribs join matching inner and outer samples at interior indices only, so both end
                // samples are skipped. With no boundary, ribLimit is negative infinity and every
                // interior sample gets a rib. Ribs use the untrimmed, aligned points.
                for (int j = 1; j < segmentCount; j++)
                {
                    if (innerPoints[j].X >= ribLimit)
                    {
                        LineCurve lineCurve = new LineCurve(innerPoints[j], outerPoints[j]);
                        Guid ribId = AddNamedCurve(doc, lineCurve, StringTable2.GetString170() + num);
                        doc.Strings.SetString(StringTable2.GetString156(), StringTable2.GetString171() + num, ribId.ToString());
                        // num counts only the ribs actually added, so rib names and keys stay
                        // consecutive even when samples are skipped.
                        num++;
                    }
                }
            }

            // Cross marks follow the guide curve, not the profiles, and are sized by the boundary
            // height.
            AddCrossMarks(doc, baseCurve, curveLength, boundaryHeight);
        }

        /// <summary>
        /// Keeps each blockReference point's distance from its block point but replaces its
        /// direction with a normal of the block polyline. At the ends the direction is the
        /// neighbouring segment turned a quarter turn clockwise; in between it is the sum of the
        /// vectors to both neighbours. For a block running along +X the end directions are
        /// (0,-1,0), so the outer points land straight below. The arrays must have equal length and
        /// at least two points, otherwise nothing changes.
        /// </summary>
        private static void AlignOffsets(Point3d[] block, Point3d[] blockReference)
        {
            List<Vector3d> list = new List<Vector3d>();
            if (blockReference.Length > 1 && block.Length > 1 && block.Length == blockReference.Length)
            {
                for (int i = 0; i < blockReference.Length; i++)
                {
                    Vector3d offset = blockReference[i] - block[i];
                    if (i == 0)
                    {
                        offset = block[1] - block[0];
                        offset.Rotate(-Math.PI / 2, Vector3d.ZAxis);
                    }
                    else if (i == block.Length - 1)
                    {
                        offset = block[block.Length - 2] - block[block.Length - 1];
                        offset.Rotate(Math.PI / 2, Vector3d.ZAxis);
                    }
                    else
                    {
                        Vector3d toPrevious = block[i - 1] - block[i];
                        Vector3d toNext = block[i + 1] - block[i];
                        // The sum of the two neighbour vectors points into the bend; for collinear
                        // neighbours it cancels to a tiny vector, and the clockwise normal of the
                        // next segment is used instead.
                        offset = toPrevious + toNext;
                        if (offset.IsTiny())
                        {
                            offset = toNext;
                            offset.Rotate(-Math.PI / 2, Vector3d.ZAxis);
                        }
                    }
                    offset.Unitize();
                    // Scaling by the current distance keeps each offset's length, so only its
                    // direction changes.
                    offset *= block[i].DistanceTo(blockReference[i]);
                    list.Add(offset);
                }
                for (int j = 0; j < blockReference.Length; j++)
                {
                    blockReference[j] = block[j] + list[j];
                }
            }
        }

        /// <summary>
        /// Places two short marks across the curve at 15% and 85% of its length, each 0.7 times
        /// height wide and centred on the curve; a height of 10 gives marks reaching 3.5 to either
        /// side. When height is zero or less, the section is still cleared but nothing is drawn.
        /// </summary>
        private static void AddCrossMarks(RhinoDoc doc, Curve curve, double length, double height)
        {
            ClearSection(doc, StringTable2.GetString172());
            if (height <= 0) return;

            double markWidth = 0.7 * height;
            double[] array = new double[2] { 0.15, 0.85 };

            for (int j = 0; j < array.Length; j++)
            {
                double fraction = array[j];
                double distance = fraction * length;
                double parameter;
                if (!curve.LengthParameter(distance, out parameter)) parameter = curve.Domain.ParameterAt(fraction);

                Point3d center = curve.PointAt(parameter);
                Vector3d tangent = curve.TangentAt(parameter);
                // The tangent is flattened to XY, so a vertical tangent has nothing left to
                // unitize; that mark is skipped and its key index j stays unused.
                tangent.Z = 0;
                if (tangent.Unitize())
                {
                    // Perpendicular to the tangent in XY, turned a quarter turn counter-clockwise.
                    Vector3d vector = new Vector3d(0 - tangent.Y, tangent.X, 0);
                    Point3d startPoint = center - vector * (markWidth / 2.0);
                    Point3d pointAtStart = center;
                    Point3d endPoint = center + vector * (markWidth / 2.0);
                    Curve mark = Curve.CreateInterpolatedCurve(new Point3d[3] { startPoint, pointAtStart, endPoint }, 3);
                    if (mark != null)
                    {
                        Guid guid = AddNamedCurve(doc, mark, StringTable2.GetString173() + j);
                        doc.Strings.SetString(StringTable2.GetString172(), StringTable2.GetString174() + j, guid.ToString());
                    }
                }
            }
        }
        /// <summary>
        /// Returns factor times the curve's Y extent and reports the extent itself through height;
        /// a null curve gives zero for both.
        /// </summary>
        private static double GetScaledHeight(double factor, Curve curve, out double height)
        {
            if (curve == null)
            {
                height = 0;
                return 0;
            }
            BoundingBox box = curve.GetBoundingBox(true);
            height = box.Max.Y - box.Min.Y;
            return height * factor;
        }

        /// <summary>
        /// Intersects the polyline through the points with the boundary at 0.01 tolerance and
        /// returns the largest X of the hit points on the polyline; negative infinity means no
        /// boundary or no hit.
        /// </summary>
        private static double GetMaxIntersectionX(Point3d[] points, Curve boundary)
        {
            if (boundary == null) return double.NegativeInfinity;
            CurveIntersections curveIntersections = Intersection.CurveCurve(new PolylineCurve(points), boundary, 0.01, 0.01);

            if (curveIntersections == null || curveIntersections.Count == 0) return double.NegativeInfinity;
            double num = double.NegativeInfinity;

            foreach (IntersectionEvent intersectionEvent in curveIntersections)
            {
                if (intersectionEvent.PointA.X > num) num = intersectionEvent.PointA.X;
            }

            return num;
        }

        /// <summary>
        /// Cuts the polyline at the first segment that crosses limitX, then keeps the crossing
        /// point plus the later points whose X is at least limitX. For X values 0, 2 and 4 with a
        /// limit of 3, t is 0.5 on the second segment, so the kept X values are 3 and 4. With no
        /// boundary, no limit, no crossing, or fewer than two kept points, the full polyline and a
        /// full copy of the points are returned.
        /// </summary>
        private static PolylineCurve TrimAtX(Point3d[] points, Curve boundary, double limitX, out List<Point3d> trimmedPoints)
        {
            trimmedPoints = new List<Point3d>(points);
            if (boundary == null || double.IsNegativeInfinity(limitX)) return new PolylineCurve(points);

            List<Point3d> list = new List<Point3d>();
            for (int i = 0; i < points.Length - 1; i++)
            {
                double x = points[i].X;
                double x2 = points[i + 1].X;
                if ((x < limitX && x2 >= limitX) || (x2 < limitX && x >= limitX))
                {
                    // The crossing test guarantees that x2 differs from x, so this division is
                    // never by zero.
                    double num = (limitX - x) / (x2 - x);
                    Point3d point3d = new Point3d(points[i].X + num * (points[i + 1].X - points[i].X), points[i].Y + num * (points[i + 1].Y - points[i].Y), 0);
                    list.Add(point3d);
                    // When the segment rises across the limit, the scan starts at its end point;
                    // when it falls, the scan starts at its start point, which lies at or beyond
                    // the limit.
                    for (int j = ((x2 >= limitX) ? (i + 1) : i); j < points.Length; j++)
                    {
                        if (points[j].X >= limitX)
                            list.Add(points[j]);
                    }
                    break;
                }
            }
            if (list.Count >= 2) trimmedPoints = list;
            if (list.Count < 2) return new PolylineCurve(points);

            return new PolylineCurve(list);
        }

        /// <summary>
        /// Deletes every entry in one string-table section; a section with no entry list is left as
        /// it is.
        /// </summary>
        private static void ClearSection(RhinoDoc rhinoDoc, string text)
        {
            string[] entryNames = rhinoDoc.Strings.GetEntryNames(text);
            if (entryNames == null) return;

            string[] array = entryNames;
            foreach (string key in array)
                rhinoDoc.Strings.Delete(text, key);
        }

        /// <summary>
        /// Adds the curve with default attributes, named with text, and returns the new object's
        /// id.
        /// </summary>
        private static Guid AddNamedCurve(RhinoDoc rhinoDoc, Curve curve, string text)
        {
            ObjectAttributes objectAttributes = rhinoDoc.CreateDefaultAttributes();
            objectAttributes.Name = text;
            return rhinoDoc.Objects.AddCurve(curve, objectAttributes);
        }
    }
}
