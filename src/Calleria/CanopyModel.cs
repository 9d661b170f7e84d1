/*
 * Holds a canopy's source curves and surfaces and lazily joins them into single edge curves, which
 * callers read through EdgeA to EdgeE or by anchor face. EnsureEdges builds the joined edges once,
 * caches them behind edgesBuilt, and ApplyTransform clears that cache so the next read rejoins
 * from the moved source curves. Refresh samples the joined edges into point strings and stores
 * them, with the frame and center, in one section of the active document's string table.
 * ReadFromDocument parses those strings back into a model that carries only the joined edges, with
 * its source lists left empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using App.Resources;
using Rhino;
using Rhino.Geometry;

namespace Canopy
{
    public class CanopyModel
    {
        private const double MinCurveLength = 1d;
        /// <summary>
        /// Set once EnsureEdges has run, even if every edge came out null, so a later read does not
        /// join again; ReadFromDocument sets it so the empty source lists never replace the stored
        /// edges.
        /// </summary>
        private bool edgesBuilt;
        private Curve edgeA;
        private Curve edgeB;
        private Curve edgeC;
        private Curve edgeD;
        private Curve edgeE;
        /// <summary>
        /// True only for models made by ReadFromDocument, whose edges exist only as stored curves
        /// and not as source lists; ApplyTransform uses it to decide what to move.
        /// </summary>
        private bool fromDocument;
        private const string ContextKey = "CanopyCanvasContext";
        private const int SampleCount = 400;

        public Curve EdgeA()
        {
            EnsureEdges();
            return edgeA;
        }

        public Curve EdgeB()
        {
            EnsureEdges();
            return edgeB;
        }

        public Curve EdgeC()
        {
            EnsureEdges();
            return edgeC;
        }

        public Curve EdgeD()
        {
            EnsureEdges();
            return edgeD;
        }

        public Curve EdgeE()
        {
            EnsureEdges();
            return edgeE;
        }

        /// <summary>
        /// Requires EdgeA, EdgeC, EdgeD and EdgeE; EdgeD and EdgeE can only exist when Anchor was
        /// valid at build time or when they were read from the document.
        /// </summary>
        public bool HasAllEdges()
        {
            EnsureEdges();
            return edgeD != null && edgeE != null && edgeA != null && edgeC != null;
        }

        public bool IsFromDocument()
        {
            return fromDocument;
        }

        private void SetFromDocument(bool value)
        {
            fromDocument = value;
        }

        /// <summary>
        /// Complete means EdgeA, EdgeB and EdgeC exist plus a position source: a valid Center, or
        /// at least one surface that ComputeSurfaceCenter can measure.
        /// </summary>
        public bool IsComplete()
        {
            EnsureEdges();
            return edgeA != null && edgeB != null && edgeC != null && (Center.IsValid || Surfaces is { Count: > 0 });
        }

        /// <summary>
        /// TopFace maps to EdgeB, BottomFace to EdgeC, and every other anchor value falls back to
        /// EdgeA; GetEdgeList below uses the same mapping for the source lists.
        /// </summary>
        public Curve GetEdge(CanopyAnchor anchor)
        {
            return anchor switch
            {
                CanopyAnchor.TopFace => EdgeB(),
                CanopyAnchor.BottomFace => EdgeC(),
                _ => EdgeA(),
            };
        }

        public List<Curve> GetEdgeList(CanopyAnchor anchor)
        {
            return anchor switch
            {
                CanopyAnchor.TopFace => TopCurves,
                CanopyAnchor.BottomFace => BottomCurves,
                _ => SideCurves,
            };
        }

        public void ApplyTransform(Transform e)
        {
            // An invalid or identity transform leaves the model and its cached edges untouched.
            if (!e.IsValid || e.IsIdentity)
            {
                return;
            }
            // A document model has no source curves, so its stored edges are moved directly and
            // the cache stays valid.
            if (IsFromDocument())
            {
                edgeA?.Transform(e);
                edgeB?.Transform(e);
                edgeC?.Transform(e);
                // Frame and Center are fields, so Transform changes the stored values in place
                // rather than a copy.
                if (Frame.IsValid)
                {
                    Frame.Transform(e);
                }
                if (Center.IsValid)
                {
                    Center.Transform(e);
                }
                return;
            }
            foreach (Curve curve in SideCurves)
            {
                curve?.Transform(e);
            }
            foreach (Curve curve in TopCurves)
            {
                curve?.Transform(e);
            }
            foreach (Curve curve in BottomCurves)
            {
                curve?.Transform(e);
            }
            foreach (Brep brep in Surfaces)
            {
                brep?.Transform(e);
            }
            if (Frame.IsValid)
            {
                Frame.Transform(e);
            }
            if (Center.IsValid)
            {
                Center.Transform(e);
            }
            // Clearing the cache after moving the sources makes the next edge read rejoin them, so
            // joined edges follow the new position.
            edgesBuilt = false;
            edgeA = (edgeB = (edgeC = null));
            edgeD = (edgeE = null);
        }

        /// <summary>Writes the context to the document strings; ReadFromDocument reads it back.</summary>
        public void Refresh()
        {
            RhinoDoc activeDoc = RhinoDoc.ActiveDoc;
            // Nothing is written unless the model is complete, so an incomplete model never
            // replaces stored data.
            if (activeDoc == null || !IsComplete())
            {
                return;
            }
            // Every existing entry in the section is deleted first, so a key not written this
            // time, such as an EdgeD that is now null, does not keep an older value.
            foreach (string text in activeDoc.Strings.GetEntryNames(StringTable2.GetString435()))
            {
                activeDoc.Strings.Delete(StringTable2.GetString435(), text);
            }
            // WriteCurve skips null curves, so EdgeD and EdgeE produce entries only when they
            // exist.
            WriteCurve(activeDoc, StringTable2.GetString436(), EdgeA());
            WriteCurve(activeDoc, StringTable2.GetString437(), EdgeB());
            WriteCurve(activeDoc, StringTable2.GetString438(), EdgeC());
            WriteCurve(activeDoc, StringTable2.GetString439(), EdgeD());
            WriteCurve(activeDoc, StringTable2.GetString440(), EdgeE());
            CultureInfo invariantCulture = CultureInfo.InvariantCulture;
            if (Frame.IsValid)
            {
                Point3d origin = Frame.Origin;
                Vector3d normal = Frame.Normal;
                // The frame is stored as six numbers, origin X, Y, Z then normal X, Y, Z, in the
                // order ReadFromDocument expects.
                activeDoc.Strings.SetString(StringTable2.GetString435(), StringTable2.GetString441(), string.Join(StringTable2.GetString442(), origin.X.ToString(StringTable2.GetString443(), invariantCulture), origin.Y.ToString(StringTable2.GetString443(), invariantCulture), origin.Z.ToString(StringTable2.GetString443(), invariantCulture), normal.X.ToString(StringTable2.GetString443(), invariantCulture), normal.Y.ToString(StringTable2.GetString443(), invariantCulture), normal.Z.ToString(StringTable2.GetString443(), invariantCulture)));
            }
            // Without a valid Center the stored center falls back to the middle of the surfaces'
            // combined bounding box; if that is also unset, no center entry is written.
            Point3d point3d = Center.IsValid ? Center : ComputeSurfaceCenter();
            if (point3d.IsValid)
            {
                activeDoc.Strings.SetString(StringTable2.GetString435(), StringTable2.GetString444(), string.Join(StringTable2.GetString442(), point3d.X.ToString(StringTable2.GetString443(), invariantCulture), point3d.Y.ToString(StringTable2.GetString443(), invariantCulture), point3d.Z.ToString(StringTable2.GetString443(), invariantCulture)));
            }
        }

        public static CanopyModel ReadFromDocument()
        {
            RhinoDoc activeDoc = RhinoDoc.ActiveDoc;
            if (activeDoc == null)
            {
                return null;
            }
            Curve curve = ReadCurve(activeDoc, StringTable2.GetString436());
            Curve curve2 = ReadCurve(activeDoc, StringTable2.GetString437());
            Curve curve3 = ReadCurve(activeDoc, StringTable2.GetString438());
            // The first three edges are required; a missing one yields null rather than a partial
            // model.
            if (curve == null || curve2 == null || curve3 == null)
            {
                return null;
            }
            CanopyModel model = new CanopyModel();
            model.SetFromDocument(true);
            // Marking the edges as built stops EnsureEdges from joining the new model's empty
            // source lists, which would set every edge to null.
            model.edgesBuilt = true;
            model.edgeA = curve;
            model.edgeB = curve2;
            model.edgeC = curve3;
            model.edgeD = ReadCurve(activeDoc, StringTable2.GetString439());
            model.edgeE = ReadCurve(activeDoc, StringTable2.GetString440());
            CanopyModel result = model;
            CultureInfo invariantCulture = CultureInfo.InvariantCulture;
            // A frame or center entry that fails to parse, or has the wrong number of values, is
            // ignored and the field keeps its unset default.
            double[] array = ParseDoubles(activeDoc.Strings.GetValue(StringTable2.GetString435(), StringTable2.GetString441()), 6, invariantCulture);
            if (array != null)
            {
                result.Frame = new Plane(new Point3d(array[0], array[1], array[2]), new Vector3d(array[3], array[4], array[5]));
            }
            double[] array2 = ParseDoubles(activeDoc.Strings.GetValue(StringTable2.GetString435(), StringTable2.GetString444()), 3, invariantCulture);
            if (array2 != null)
            {
                result.Center = new Point3d(array2[0], array2[1], array2[2]);
            }
            // A result with no valid stored center has no surfaces to fall back on, so IsComplete
            // fails and null is returned.
            if (!result.IsComplete())
            {
                return null;
            }
            return result;
        }

        /// <summary>
        /// Unions the accurate bounding boxes of all non-null surfaces; for boxes spanning x 0 to 2
        /// and x 4 to 6 the union spans 0 to 6 and the center has x 3.
        /// </summary>
        private Point3d ComputeSurfaceCenter()
        {
            BoundingBox empty = BoundingBox.Empty;
            foreach (Brep brep in Surfaces)
            {
                if (brep != null)
                {
                    empty.Union(brep.GetBoundingBox(accurate: true));
                }
            }
            // With no surfaces, or only null ones, the box stays empty and invalid, so
            // Point3d.Unset is returned.
            if (!empty.IsValid)
            {
                return Point3d.Unset;
            }
            return empty.Center;
        }

        private static void WriteCurve(RhinoDoc e, string s, Curve t)
        {
            if (t == null)
            {
                return;
            }
            CultureInfo invariantCulture = CultureInfo.InvariantCulture;
            StringBuilder stringBuilder = new StringBuilder();
            // Samples 400 points evenly by arc length: i / 399 runs from 0 at i = 0 to 1 at i =
            // 399, so both curve ends are included.
            for (int i = 0; i < 400; i++)
            {
                double normalisedLength = i / 399d;
                Point3d point3d = t.PointAtNormalizedLength(normalisedLength);
                if (i > 0)
                {
                    // Points are separated by semicolons and coordinates by commas, the format
                    // ReadCurve splits on.
                    stringBuilder.Append(';');
                }
                stringBuilder.Append(point3d.X.ToString(StringTable2.GetString445(), invariantCulture)).Append(',').Append(point3d.Y.ToString(StringTable2.GetString445(), invariantCulture)).Append(',')
                    .Append(point3d.Z.ToString(StringTable2.GetString445(), invariantCulture));
            }
            e.Strings.SetString(StringTable2.GetString435(), s, stringBuilder.ToString());
        }

        private static Curve ReadCurve(RhinoDoc e, string s)
        {
            string value = e.Strings.GetValue(StringTable2.GetString435(), s);
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            CultureInfo invariantCulture = CultureInfo.InvariantCulture;
            List<Point3d> list = new List<Point3d>();
            string[] array = value.Split(';');
            // Any chunk without exactly three numbers that parse under the invariant culture is
            // skipped rather than failing the whole curve.
            foreach (string text in array)
            {
                string[] array2 = text.Split(',');
                double x;
                double y;
                double z;
                if (array2.Length == 3 && double.TryParse(array2[0], NumberStyles.Float, invariantCulture, out x) && double.TryParse(array2[1], NumberStyles.Float, invariantCulture, out y) && double.TryParse(array2[2], NumberStyles.Float, invariantCulture, out z))
                {
                    list.Add(new Point3d(x, y, z));
                }
            }
            // At least two points are needed to build a curve; fewer yields null.
            if (list.Count < 2)
            {
                return null;
            }
            // Rebuilds a degree 3 curve through the sampled points with chord-length knots,
            // falling back to a polyline through the same points if interpolation returns null.
            return Curve.CreateInterpolatedCurve(list, 3, CurveKnotStyle.Chord) ?? new PolylineCurve(list);
        }

        /// <summary>
        /// Splits e on commas and needs exactly s values: with s = 3, "1,2,3" gives [1, 2, 3],
        /// while "1,2" or "1,x,3" gives null.
        /// </summary>
        private static double[] ParseDoubles(string e, int s, CultureInfo t)
        {
            if (string.IsNullOrWhiteSpace(e))
            {
                return null;
            }
            string[] array = e.Split(',');
            if (array.Length != s)
            {
                return null;
            }
            double[] array2 = new double[s];
            for (int i = 0; i < s; i++)
            {
                if (!double.TryParse(array[i], NumberStyles.Float, t, out array2[i]))
                {
                    return null;
                }
            }
            return array2;
        }

        /// <summary>
        /// Joins each source list into one edge; EdgeA, EdgeB and EdgeC are ordered by distance
        /// from Frame, and EdgeD and EdgeE only when Anchor is valid, ordered by distance from
        /// Anchor.
        /// </summary>
        private void EnsureEdges()
        {
            if (edgesBuilt)
            {
                return;
            }
            edgesBuilt = true;
            edgeA = JoinCurves(SideCurves, (Point3d e) => DistanceFromFrame(e));
            edgeB = JoinCurves(TopCurves, (Point3d e) => DistanceFromFrame(e));
            edgeC = JoinCurves(BottomCurves, (Point3d e) => DistanceFromFrame(e));
            if (Anchor.IsValid)
            {
                edgeD = JoinCurves(LeftCurves, (Point3d e) => DistanceFromAnchor(e));
                edgeE = JoinCurves(RightCurves, (Point3d e) => DistanceFromAnchor(e));
            }
        }

        private Curve JoinCurves(List<Curve> e, Func<Point3d, double> s)
        {
            if (e == null || e.Count == 0)
            {
                return null;
            }
            // Null, invalid and short curves, length 1 or less, are dropped; the rest are
            // duplicated so that reversing them during ordering does not change the caller's
            // lists.
            List<Curve> list = (from curve in e
                                where curve != null && curve.IsValid && curve.GetLength() > 1d
                                select curve.DuplicateCurve()).ToList();
            if (list.Count == 0)
            {
                return null;
            }
            List<Curve> list2 = OrderCurves(list, s);
            PolyCurve polyCurve = new PolyCurve();
            for (int i = 0; i < list2.Count; i++)
            {
                if (i > 0)
                {
                    Point3d pointAtEnd = polyCurve.PointAtEnd;
                    Point3d pointAtStart = list2[i].PointAtStart;
                    // Consecutive curves whose ends are farther apart than this tolerance are
                    // bridged with a straight line, so the joined curve has no gaps.
                    if (pointAtEnd.DistanceTo(pointAtStart) > 2.3283064365386963E-10)
                    {
                        polyCurve.Append(new LineCurve(pointAtEnd, pointAtStart));
                    }
                }
                polyCurve.Append(list2[i]);
            }
            if (polyCurve.SegmentCount == 0)
            {
                return null;
            }
            // Flattens nested segments; if just one segment remains it is returned on its own as a
            // plain curve rather than a one-segment PolyCurve.
            polyCurve.RemoveNesting();
            if (polyCurve.SegmentCount != 1)
            {
                return polyCurve;
            }
            return polyCurve.SegmentCurve(0).DuplicateCurve();
        }

        /// <summary>
        /// Greedy chaining: the first curve is the one with either end scoring lowest under s, then
        /// each next curve is the remaining one with an end nearest the chain's current end.
        /// </summary>
        private List<Curve> OrderCurves(List<Curve> e, Func<Point3d, double> s)
        {
            List<Curve> list = new List<Curve>(e);
            List<Curve> list2 = new List<Curve>();
            int index = 0;
            bool reverse = false;
            double num = double.MaxValue;
            for (int i = 0; i < list.Count; i++)
            {
                double num2 = s(list[i].PointAtStart);
                double num3 = s(list[i].PointAtEnd);
                // Both ends are checked with strict comparisons, so on a tie the earlier curve and
                // its start end win; choosing the end means the curve is reversed to start there.
                if (num2 < num)
                {
                    num = num2;
                    index = i;
                    reverse = false;
                }
                if (num3 < num)
                {
                    num = num3;
                    index = i;
                    reverse = true;
                }
            }
            Curve curve = list[index];
            list.RemoveAt(index);
            if (reverse)
            {
                // For curves c1 from x 5 to 10 and c2 from x 0 to 4 with no valid frame, c2's
                // start scores 0 and comes first, unreversed; c1's start is 1 away from the chain
                // end at x 4, so it follows unreversed.
                curve.Reverse();
            }
            list2.Add(curve);
            // Each pass scans all remaining curves, so ordering n curves takes about n squared
            // distance checks.
            while (list.Count > 0)
            {
                Point3d pointAtEnd = list2[list2.Count - 1].PointAtEnd;
                int index2 = 0;
                bool reverse2 = false;
                double num4 = double.MaxValue;
                for (int j = 0; j < list.Count; j++)
                {
                    double num5 = pointAtEnd.DistanceTo(list[j].PointAtStart);
                    double num6 = pointAtEnd.DistanceTo(list[j].PointAtEnd);
                    if (num5 < num4)
                    {
                        num4 = num5;
                        index2 = j;
                        reverse2 = false;
                    }
                    if (num6 < num4)
                    {
                        num4 = num6;
                        index2 = j;
                        reverse2 = true;
                    }
                }
                Curve curve2 = list[index2];
                list.RemoveAt(index2);
                if (reverse2)
                {
                    curve2.Reverse();
                }
                list2.Add(curve2);
            }
            return list2;
        }

        public List<Curve> SideCurves = new List<Curve>();

        public List<Curve> TopCurves = new List<Curve>();

        public List<Curve> BottomCurves = new List<Curve>();

        public List<Brep> Surfaces = new List<Brep>();

        public Plane Frame = Plane.Unset;

        public List<Curve> LeftCurves = new List<Curve>();

        public List<Curve> RightCurves = new List<Curve>();

        public List<Brep> Patches = new List<Brep>();

        public List<Marker> Markers = new List<Marker>();

        /// <summary>
        /// Ordering origin for EdgeD and EdgeE; while it is unset those two edges are not built
        /// from the source lists.
        /// </summary>
        public Point3d Anchor = Point3d.Unset;

        public Point3d Center = Point3d.Unset;

        /// <summary>
        /// With a valid frame, returns the unsigned distance to the frame plane; otherwise returns
        /// the raw, signed X coordinate, so the curve end with the lowest X starts the chain.
        /// </summary>
        private double DistanceFromFrame(Point3d e)
        {
            if (!Frame.IsValid)
            {
                return e.X;
            }
            return Math.Abs(Frame.DistanceTo(e));
        }

        private double DistanceFromAnchor(Point3d e)
        {
            return e.DistanceTo(Anchor);
        }

        public class Marker
        {
            public Brep Patch;

            public Curve Guide;
        }
    }
}
