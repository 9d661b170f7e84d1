/*
 * Builds lofted rib geometry from a chain of circular cross sections and then moves the results
 * into an output frame. The second constructor supplies the sections, guide curves and guide
 * points. Prepare then merges coincident sections, orients each section's circle along the chain,
 * drops crossing triples, lofts neighbouring section curves and caps the first loft, storing the
 * lofts in ResultBreps. BuildOutput must come after Prepare. It draws path lines between the
 * section curves and passes the lofts, CombinedBrep and the rib and auxiliary points through one
 * translation by the negated bounds and two quarter-turns about a pivot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using App.Resources;
using Canopy;
using nativeUnrolligClassses;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace App.Caching
{
    /// <summary>
    /// Drawing and layer calls such as DrawCurve and AddBrepsToLayer are not defined here and are
    /// reached through the CurveHelper base.
    /// </summary>
    public class RibBuilder : CurveHelper
    {
        /// <summary>
        /// Starts at -20 and is set to zero by Prepare.
        /// </summary>
        private double _curveExtend = -20d;

        private double _cylinderGap = 200d;

        public List<double> Diameters = new List<double>();

        public List<Point3d> SegmentPoints = new List<Point3d>();

        /// <summary>
        /// Prepare makes this the same list object as SegmentPoints rather than a copy, so a change
        /// made through either name shows in both.
        /// </summary>
        public List<Point3d> Positions = new List<Point3d>();

        public List<Point3d> Anchors = new List<Point3d>();

        public List<Point3d> Markers = new List<Point3d>();

        /// <summary>
        /// BuildOutput takes its pivot from the first entry's start point. It transforms
        /// ResultBreps, AuxPoints and RibPoints only when this list is non-empty.
        /// </summary>
        public List<CircleCurveDriver> ConicRibs = new List<CircleCurveDriver>();

        public List<CircleProjector> CylindricRibs = new List<CircleProjector>();

        private List<Brep> _resultBreps = new List<Brep>();

        private List<Curve> _resultCurves = new List<Curve>();

        public Curve ReferenceCurve;

        public List<Circle> Circles = new List<Circle>();

        /// <summary>
        /// The chain of sections in path order. Prepare replaces it with the processed list, and
        /// BuildPathLines reads each entry's InputCurve, so Prepare has to run before BuildOutput.
        /// </summary>
        private List<CircleSectionComponent> _contourListPoints;

        private Brep _combinedBrep;

        private Brep _extraBrep;

        private List<Curve> _midLines = new List<Curve>();

        private List<Curve> _baseLines = new List<Curve>();

        /// <summary>
        /// BuildOutput translates X and Y by the negation of these bounds. With the defaults -7000
        /// and 1000, everything shifts by (7000, -1000, 0) before it is rotated.
        /// </summary>
        private double _lowerBound = -7000d;

        private double _upperBound = 1000d;

        private string _labelPrefix = StringTable2.GetString102();

        private Point3d _origin = new Point3d(0d, 0d, 0d);

        /// <summary>
        /// Length by which ExtendFirstBrep stretches the first loft past its west edge.
        /// </summary>
        private double _capHeight = 60d;

        private List<Point3d> _ribPoints;

        private List<Point3d> _auxPoints;

        private List<Curve> _guideCurves = new List<Curve>();

        private List<Point3d> _guidePoints = new List<Point3d>();

        /// <summary>
        /// When true, ProcessSections and BuildOutput skip adding breps to document layers, but the
        /// geometry is still computed.
        /// </summary>
        private bool _isHidden;

        public List<Brep> ResultBreps
        {
            get
            {
                return this._resultBreps;
            }
            set
            {
                _resultBreps = value;
            }
        }

        public List<Curve> ResultCurves
        {
            get
            {
                return this._resultCurves;
            }
            set
            {
                _resultCurves = value;
            }
        }

        /// <summary>
        /// Never assigned in this class. BuildOutput produces ExtraBrep only when this has been
        /// set.
        /// </summary>
        public Brep CombinedBrep
        {
            get
            {
                return this._combinedBrep;
            }
            internal set
            {
                _combinedBrep = value;
            }
        }

        public Brep ExtraBrep
        {
            get
            {
                return this._extraBrep;
            }
            private set
            {
                _extraBrep = value;
            }
        }

        public List<Curve> MidLines
        {
            get
            {
                return this._midLines;
            }
            set
            {
                _midLines = value;
            }
        }

        public List<Curve> BaseLines
        {
            get
            {
                return this._baseLines;
            }
            set
            {
                _baseLines = value;
            }
        }

        public double LowerBound
        {
            get
            {
                return this._lowerBound;
            }
            private set
            {
                _lowerBound = value;
            }
        }

        public double UpperBound
        {
            get
            {
                return this._upperBound;
            }
            set
            {
                _upperBound = value;
            }
        }

        public string LabelPrefix
        {
            get
            {
                return this._labelPrefix;
            }
            set
            {
                _labelPrefix = value;
            }
        }

        public Point3d Origin
        {
            get
            {
                return this._origin;
            }
            private set
            {
                _origin = value;
            }
        }

        public double CapHeight
        {
            get
            {
                return this._capHeight;
            }
            private set
            {
                _capHeight = value;
            }
        }

        /// <summary>
        /// BuildOutput transforms these in place, so they must be set whenever ConicRibs and
        /// ResultBreps are both non-empty. The same holds for AuxPoints.
        /// </summary>
        public List<Point3d> RibPoints
        {
            get
            {
                return this._ribPoints;
            }
            internal set
            {
                _ribPoints = value;
            }
        }

        public List<Point3d> AuxPoints
        {
            get
            {
                return this._auxPoints;
            }
            internal set
            {
                _auxPoints = value;
            }
        }

        public List<Curve> GuideCurves
        {
            get
            {
                return this._guideCurves;
            }
            set
            {
                _guideCurves = value;
            }
        }

        public List<Point3d> GuidePoints
        {
            get
            {
                return this._guidePoints;
            }
            private set
            {
                _guidePoints = value;
            }
        }

        public bool IsHidden
        {
            get
            {
                return this._isHidden;
            }
            set
            {
                _isHidden = value;
            }
        }

        /// <summary>
        /// Keeps the caller's diameter and segment point lists by reference but copies the two rib
        /// lists, so later additions to the caller's rib lists do not reach this builder. It sets
        /// no sections, so Prepare relies on the other constructor.
        /// </summary>
        public RibBuilder(in List<double> diameters, in List<Point3d> segmentPoints, in List<CircleCurveDriver> conicRibs, in List<CircleProjector> cylindricRibs)
        {
            Diameters = diameters;
            SegmentPoints = segmentPoints;
            ConicRibs = new List<CircleCurveDriver>(conicRibs);
            CylindricRibs = new List<CircleProjector>(cylindricRibs);
        }

        /// <summary>
        /// Keeps the sections and conic ribs by reference. Guide curves and points go into new
        /// lists whose curve objects are still shared with the caller.
        /// </summary>
        public RibBuilder(List<CircleSectionComponent> points, in List<CircleCurveDriver> conicRibs, List<Curve> profileCurvs, List<Point3d> profilePoints)
        {
            ConicRibs = conicRibs;
            this._contourListPoints = points;
            GuideCurves = new List<Curve>(profileCurvs);
            GuidePoints = new List<Point3d>(profilePoints);
        }

        /// <summary>
        /// The processed list replaces the stored one, so BuildOutput later sees only the merged
        /// and filtered sections.
        /// </summary>
        public void Prepare()
        {
            _curveExtend = 0.0;
            Positions = SegmentPoints;
            this._contourListPoints = ProcessSections(this._contourListPoints);
        }

        /// <summary>
        /// The steps run in a fixed order. Merging precedes orientation so that each circle is
        /// built from its final neighbours, and the crossing test then runs on the oriented
        /// sections before curves are resolved and lofted.
        /// </summary>
        private List<CircleSectionComponent> ProcessSections(List<CircleSectionComponent> e)
        {
            List<CircleSectionComponent> list = new List<CircleSectionComponent>();
            // Chains of two or fewer sections skip merging here and also skip the orientation and
            // removal steps below.
            if (e.Count > 2)
            {
                for (int i = 0; i < e.Count; i++)
                {
                    // Two neighbours whose start points lie within 0.01 are fused into one
                    // section, and the index then skips past the second. Example: starts A, A, B,
                    // C give [merge(0,1), B, C]. A third coincident start would not join the pair,
                    // because merging only looks one step ahead.
                    if (i < e.Count - 1 && e[i].StartPoint.DistanceTo(e[i + 1].StartPoint) < 0.01)
                    {
                        CircleSectionComponent item = MergeSections(e[i], e[i + 1]);
                        list.Add(item);
                        i++;
                    }
                    else
                    {
                        list.Add(e[i]);
                    }
                }
            }
            else
            {
                list.AddRange(e);
            }
            e = list;
            // The count is checked again because merging can shrink a three-entry chain to two.
            if (e.Count > 2)
            {
                for (int j = 0; j < e.Count; j++)
                {
                    Vector3d vector3d = default(Vector3d);
                    Vector3d vector3d2 = default(Vector3d);
                    // The first section has no previous neighbour, so its EndOffset stays zero and
                    // its plane normal is simply the unit direction toward the next end point. The
                    // last section likewise gets only the reversed direction from its predecessor.
                    if (j == 0)
                    {
                        e[j].ReverseStart = true;
                        vector3d = new Vector3d(e[j + 1].EndPoint - e[j].EndPoint);
                        vector3d.Unitize();
                    }
                    else if (j == e.Count - 1)
                    {
                        e[j].ReverseEnd = true;
                        vector3d2 = new Vector3d(e[j - 1].EndPoint - e[j].EndPoint);
                        vector3d2.Unitize();
                    }
                    else
                    {
                        vector3d = new Vector3d(e[j + 1].EndPoint - e[j].EndPoint);
                        vector3d2 = new Vector3d(e[j - 1].EndPoint - e[j].EndPoint);
                        vector3d.Unitize();
                        vector3d2.Unitize();
                    }
                    e[j].StartOffset = new Vector3d(vector3d);
                    e[j].EndOffset = new Vector3d(vector3d2);
                    // For interior sections the normal is the unit vector to the next end point
                    // minus the unit vector to the previous one, which points along the chain.
                    // Example: with the previous end at (-1,0,0) and the next at (1,0,0) relative
                    // to this one, (1,0,0) - (-1,0,0) = (2,0,0), which unitizes to (1,0,0).
                    Vector3d normal = e[j].StartOffset - e[j].EndOffset;
                    normal.Unitize();
                    Plane plane = new Plane(e[j].EndPoint, normal);
                    // Radius is halved for the circle, so it acts as a diameter here, as it does
                    // in MergeSections.
                    e[j].Circle = new Circle(plane, e[j].EndPoint, e[j].Radius / 2.0);
                    e[j].ComputeTrimLine();
                }
            }
            // The returned indices ascend, so subtracting k makes up for the k entries already
            // removed. For example, indices [1,2,3] become RemoveAt(1) three times.
            List<int> list2 = FindCrossingIndices(e);
            if (e.Count > 2)
            {
                for (int k = 0; k < list2.Count; k++)
                {
                    e.RemoveAt(list2[k] - k);
                }
            }
            // Each surviving section gets its InputCurve resolved here, before BuildLofts uses
            // those curves.
            for (int l = 0; l < e.Count; l++)
            {
                e[l].PushToBuilder();
                e[l].ResolveInputCurve();
            }
            ResultBreps = BuildLofts(e);
            if (!IsHidden)
            {
                AddBrepsToLayer(Color.LightSeaGreen, LabelPrefix + StringTable2.GetString697(), StringTable2.GetString698(), ResultBreps, LabelPrefix + StringTable2.GetString483(), -1);
            }
            return e;
        }

        /// <summary>
        /// Marks each interior section whose line, lengthened by 15 at both ends, meets both
        /// neighbours' lengthened lines within tolerance 0.01. The section and both neighbours are
        /// recorded, each index only once, and the middle line is drawn in red. Chains shorter than
        /// three return an empty list.
        /// </summary>
        private List<int> FindCrossingIndices(List<CircleSectionComponent> e)
        {
            List<int> list = new List<int>();
            for (int i = 1; i < e.Count - 1; i++)
            {
                CircleSectionComponent gi = e[i - 1];
                CircleSectionComponent gi2 = e[i];
                CircleSectionComponent gi3 = e[i + 1];
                Curve curveA = gi.LineCurve.Extend(CurveEnd.Both, 15.0, CurveExtensionStyle.Line);
                Curve curveB = gi2.LineCurve.Extend(CurveEnd.Both, 15.0, CurveExtensionStyle.Line);
                Curve curveA2 = gi3.LineCurve.Extend(CurveEnd.Both, 15.0, CurveExtensionStyle.Line);
                bool flag = false;
                bool flag2 = false;
                // The second intersection is tested only after the first one hits, so flag2 can
                // only be true together with flag.
                if (Rhino.Geometry.Intersect.Intersection.CurveCurve(curveA, curveB, 0.01, 0.01).Count > 0)
                {
                    flag = true;
                    if (Rhino.Geometry.Intersect.Intersection.CurveCurve(curveA2, curveB, 0.01, 0.01).Count > 0)
                    {
                        flag2 = true;
                    }
                }
                if (flag2 && flag)
                {
                    DrawCurve(Color.Red, curveB, StringTable2.GetString102());
                    if (!list.Contains(i - 1)) list.Add(i - 1);
                    if (!list.Contains(i)) list.Add(i);
                    if (!list.Contains(i + 1)) list.Add(i + 1);
                }
            }
            return list;
        }

        /// <summary>
        /// The merged section starts at the first section's start, ends midway between the two end
        /// points and takes the mean radius. Its circle's plane normal is the start-to-end
        /// direction turned a quarter-turn about world Z. Direction vectors come from the first
        /// section's start and the second's end. Example: radii 10 and 20 give Radius 15 and a
        /// circle of radius 7.5.
        /// </summary>
        private CircleSectionComponent MergeSections(CircleSectionComponent e, CircleSectionComponent s)
        {
            CircleSectionComponent gi = new CircleSectionComponent();
            Point3d point3d = new Point3d(e.StartPoint);
            double pVector = (e.Radius + s.Radius) / 2.0;
            Point3d value = e.EndPoint + (s.EndPoint - e.EndPoint) / 2.0;
            gi.StartPoint = point3d;
            gi.EndPoint = value;
            gi.Radius = pVector;
            Vector3d vector3d = new Vector3d(value - point3d);
            vector3d.Unitize();
            Vector3d direction = new Vector3d(vector3d);
            direction.Rotate(System.Math.PI / 2.0, new Vector3d(0.0, 0.0, 1.0));
            Plane plane = new Plane(value, direction);
            Circle circle = new Circle(plane, value, gi.Radius / 2.0);
            gi.Circle = circle;
            gi.StartDirection = new Vector3d(e.StartDirection);
            gi.EndDirection = new Vector3d(s.EndDirection);
            return gi;
        }

        /// <summary>
        /// Each consecutive pair of section curves is lofted separately, so n sections make n-1
        /// loft calls. Every resulting brep is repaired with tolerance 0.1.
        /// </summary>
        private List<Brep> BuildLofts(List<CircleSectionComponent> e)
        {
            List<Brep> list = new List<Brep>();
            for (int i = 0; i < e.Count; i++)
            {
                e[i].AlignSeam(e[i].StartPoint);
            }
            for (int j = 0; j < e.Count - 1; j++)
            {
                List<Curve> list2 = new List<Curve>();
                list2.Add(e[j].InputCurve);
                list2.Add(e[j + 1].InputCurve);
                List<Brep> list3 = LoftPairs(list2);
                foreach (Brep item in list3)
                {
                    item.Repair(0.1);
                    list.Add(item);
                }
            }
            // Rebuilt from scratch on each call; it holds every section's curve, including any
            // whose loft was skipped.
            ResultCurves = new List<Curve>();
            for (int k = 0; k < e.Count; k++)
            {
                ResultCurves.Add(e[k].InputCurve);
            }
            // Only the first loft gets the cap extension, and it is paired with the first section.
            if (list.Count > 0)
            {
                list[0] = ExtendFirstBrep(e[0], CapHeight, list[0]);
            }
            return list;
        }

        /// <summary>
        /// Works on a duplicate, so the passed brep is left unchanged, and only face 0 survives the
        /// extension by s past its west iso edge. The result is trimmed by the first guide curve
        /// when that curve's mid-length point lies within 2 of the circle centre. With no guide
        /// curves and more than two guide points, it is trimmed instead by the line from guide
        /// point 0 to guide point 2. A null input curve or an invalid circle returns the plain
        /// copy.
        /// </summary>
        private Brep ExtendFirstBrep(CircleSectionComponent e, double s, Brep t)
        {
            Curve curve = null;
            if (GuideCurves.Count > 0)
            {
                curve = GuideCurves[0];
            }
            Brep brep = t.DuplicateBrep();
            if (e.InputCurve != null && e.Circle.IsValid)
            {
                brep = brep.Faces[0].Extend(IsoStatus.West, s, false).ToBrep();
                if (curve != null)
                {
                    Point3d center = e.Circle.Center;
                    Point3d pt = curve.PointAtNormalizedLength(0.5);
                    if (center.DistanceTo(pt) < 2.0)
                    {
                        brep = TrimBrepWithDeepCurve(brep, curve);
                    }
                }
                else if (GuideCurves.Count == 0 && GuidePoints.Count > 2)
                {
                    Point3d from = GuidePoints[0];
                    Curve crv = new LineCurve(from, GuidePoints[2]);
                    brep = TrimBrepWithDeepCurve(brep, crv);
                }
            }
            return brep;
        }

        /// <summary>
        /// BuildLofts passes two curves, so the loop runs once. A null curve skips the loft. When
        /// the curves run in opposite directions, the first is reversed in place, which also flips
        /// that section's stored InputCurve.
        /// </summary>
        private List<Brep> LoftPairs(List<Curve> e)
        {
            List<Brep> list = new List<Brep>();
            for (int i = 0; i < e.Count - 1; i++)
            {
                List<Curve> list2 = new List<Curve>();
                list2.Add(e[i]);
                list2.Add(e[i + 1]);
                if (list2[0] != null && list2[1] != null)
                {
                    if (!Curve.DoDirectionsMatch(list2[0], list2[1]))
                    {
                        list2[0].Reverse();
                    }
                    Utility.Loft(list2, out List<Brep> collection);
                    list.AddRange(collection);
                }
            }
            return list;
        }

        /// <summary>
        /// Appends to the existing lists without clearing them. Each base line joins the start
        /// points of consecutive section curves and each mid line joins their mid-length points, so
        /// n sections add n-1 of each.
        /// </summary>
        private void BuildPathLines()
        {
            for (int i = 0; i < this._contourListPoints.Count - 1; i++)
            {
                Point3d point3d = this._contourListPoints[i].InputCurve.PointAtStart;
                Point3d point3d2 = this._contourListPoints[i + 1].InputCurve.PointAtStart;
                LineCurve item = new LineCurve(point3d, point3d2);
                BaseLines.Add(item);
                Point3d from = this._contourListPoints[i].InputCurve.PointAtNormalizedLength(0.5);
                Point3d to = this._contourListPoints[i + 1].InputCurve.PointAtNormalizedLength(0.5);
                LineCurve item2 = new LineCurve(from, to);
                MidLines.Add(item2);
            }
        }

        /// <summary>
        /// Translates by (-e, -s, 0), then rotates by t about world Z and then about world Y
        /// through x. The order matters because rotations about different axes do not commute. Both
        /// lists are left unchanged if they differ in length.
        /// </summary>
        private void TransformPathLines(double e, double s, double t, Point3d x)
        {
            if (MidLines.Count == BaseLines.Count)
            {
                for (int i = 0; i < MidLines.Count; i++)
                {
                    MidLines[i].Translate(0.0 - e, 0.0 - s, 0.0);
                    MidLines[i].Rotate(t, new Vector3d(0.0, 0.0, 1.0), x);
                    MidLines[i].Rotate(t, new Vector3d(0.0, 1.0, 0.0), x);
                    BaseLines[i].Translate(0.0 - e, 0.0 - s, 0.0);
                    BaseLines[i].Rotate(t, new Vector3d(0.0, 0.0, 1.0), x);
                    BaseLines[i].Rotate(t, new Vector3d(0.0, 1.0, 0.0), x);
                }
            }
        }

        /// <summary>The lofted infill before BuildOutput turns it into the strut's solid.</summary>
        public Brep GetBrep() => CombinedBrep;

        /// <summary>The point BuildOutput rotates the solid about.</summary>
        public Point3d GetCenterPoint() => Origin;

        /// <summary>
        /// Applies one transform to the path lines, to a copy of CombinedBrep stored as ExtraBrep
        /// and to copies of ResultBreps returned to the caller, and updates AuxPoints and RibPoints
        /// in place. The layer receives the untransformed CombinedBrep. Returns an empty list when
        /// there are no conic ribs or no lofts.
        /// </summary>
        public List<Brep> BuildOutput()
        {
            BuildPathLines();
            double l = LowerBound;
            double num = UpperBound;
            // The pivot is taken before translation, so the translated geometry turns about the
            // untranslated point. Without conic ribs, the current Origin is reused.
            Point3d point3d = ConicRibs != null && ConicRibs.Count > 0 ? new Point3d(ConicRibs[0].GetStartPoint()) : Origin;
            Origin = new Point3d(point3d);
            TransformPathLines(l, num, Math.PI / 2.0, point3d);
            List<Brep> list = new List<Brep>();
            if (CombinedBrep != null)
            {
                Brep brep = CombinedBrep.DuplicateBrep();
                brep.Translate(0.0 - l, 0.0 - num, 0.0);
                brep.Rotate(Math.PI / 2.0, new Vector3d(0.0, 0.0, 1.0), point3d);
                brep.Rotate(Math.PI / 2.0, new Vector3d(0.0, 1.0, 0.0), point3d);
                ExtraBrep = brep;
                if (!IsHidden)
                {
                    AddBrepsToLayer(Color.Coral, LabelPrefix + StringTable2.GetString699(), StringTable2.GetString700(), new List<Brep> { CombinedBrep }, LabelPrefix + StringTable2.GetString483(), -1);
                }
            }
            if (ConicRibs != null && ConicRibs.Count > 0 && ResultBreps.Count > 0)
            {
                list = new List<Brep>(ResultBreps.Count);
                for (int i = 0; i < ResultBreps.Count; i++)
                {
                    Brep item6 = ResultBreps[i].DuplicateBrep();
                    item6.Translate(0.0 - l, 0.0 - num, 0.0);
                    item6.Rotate(Math.PI / 2.0, new Vector3d(0.0, 0.0, 1.0), point3d);
                    item6.Rotate(Math.PI / 2.0, new Vector3d(0.0, 1.0, 0.0), point3d);
                    list.Add(item6);
                }
                for (int j = 0; j < AuxPoints.Count; j++)
                {
                    // Adding a Point3d adds coordinates, shifting the point by the negated bounds
                    // before the two rotations, the same as the brep transform above.
                    AuxPoints[j] += new Point3d(0.0 - l, 0.0 - num, 0.0);
                    Transform transform = Transform.Rotation(Math.PI / 2.0, new Vector3d(0.0, 0.0, 1.0), point3d);
                    Transform transform2 = Transform.Rotation(Math.PI / 2.0, new Vector3d(0.0, 1.0, 0.0), point3d);
                    AuxPoints[j] = transform * AuxPoints[j];
                    AuxPoints[j] = transform2 * AuxPoints[j];
                }
                for (int k = 0; k < RibPoints.Count; k++)
                {
                    RibPoints[k] += new Point3d(0.0 - l, 0.0 - num, 0.0);
                    Transform transform3 = Transform.Rotation(Math.PI / 2.0, new Vector3d(0.0, 0.0, 1.0), point3d);
                    Transform transform4 = Transform.Rotation(Math.PI / 2.0, new Vector3d(0.0, 1.0, 0.0), point3d);
                    RibPoints[k] = transform3 * RibPoints[k];
                    RibPoints[k] = transform4 * RibPoints[k];
                }
            }
            return list;
        }
    }
}
