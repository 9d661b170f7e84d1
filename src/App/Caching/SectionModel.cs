/*
 * Builds, cuts and lays out the geometry of one section in Rhino. The constructor copies the
 * channel's per-point distances, angles and offsets and the top and bottom curves. Rebuild then
 * loads the cached guide, outline, constraint and profile curves shifted by Height, turns them
 * into circle components through a SeamDimensioner, and lets a RibBuilder produce the surface
 * breps and the base and mid lines. It also cuts a lofted profile surface against those breps and
 * places the channel's labelled points along the mid lines. BuildSectionObjects wraps the breps as
 * SectionProfile objects carrying those points, ArrangeSections unrolls, orients, spaces and draws
 * them, and PlaceSections is the fallback layout when no panel pieces are built. Nearly all state
 * lives in mutable fields that each stage overwrites and the next stage reads, so the stages must
 * run in that order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Geometry;
using Canopy;
using App.Resources;
using App.Surfaces;
using Rhino.Geometry.Intersect;
using Rhino.Input.Custom;
using Rhino.Commands;
using Rhino.Geometry.Collections;
using nativeUnrolligClassses;

namespace App.Caching
{
    /// <summary>
    /// Inherits the drawing and intersection helpers used below (AddBrepsToLayer, DrawCurve,
    /// DrawBreps, DrawTextAtPoints, DrawTextInBox, IntersectCurveWithRay, TryLineIntersectionPoint,
    /// TrimBrepWithOpenCurve and others) from CurveHelper.
    /// </summary>
    public class SectionModel : CurveHelper
    {
        /// <summary>
        /// Set only by the parameterized constructor; ComputePoints reads its Labels() to name each
        /// placed point, so instances from the parameterless constructor have none.
        /// </summary>
        readonly ChannelData source;

        /// <summary>
        /// Replaced by Rebuild only when the RibBuilder reports a non-null ExtraBrep; otherwise it
        /// keeps whatever was set before.
        /// </summary>
        Brep solid = null;
        /// <summary>
        /// Becomes true only in the parameterized constructor, whether or not the section is
        /// capped.
        /// </summary>
        bool isBuilt = false;
        bool hasError;

        List<Brep> breps = new List<Brep>();
        /// <summary>
        /// Passed to the SeamDimensioner constructor on every BuildComponents call.
        /// </summary>
        public double Margin = 15.0;

        CurvePageCache settings = null;
        List<CircleCurveDriver> sections = new List<CircleCurveDriver>();
        bool isCapped;
        Curve topCurve = null;
        Curve bottomCurve = null;
        Curve sideCurve = null;
        /// <summary>
        /// Y offset already applied to TopCurve and BottomCurve. Rebuild moves them by Height minus
        /// this value, so two rebuilds with Height 1000 and then 1200 move them by 1000 and then
        /// 200, a net shift of 1200 rather than 2200.
        /// </summary>
        double appliedShift = 0.0;
        List<PolylineCurve> polylineGuides = new List<PolylineCurve>();
        List<Curve> guideCurves = new List<Curve>();
        List<PolylineCurve> polylineOutlines = new List<PolylineCurve>();
        List<Curve> outlineCurves = new List<Curve>();

        /// <summary>
        /// Used by LoadCurves to flatten the guide and outline copies onto the WorldXY plane;
        /// constraint and profile copies are not passed through it.
        /// </summary>
        Transform projection = Transform.PlanarProjection( Plane.WorldXY );
        /// <summary>
        /// After LoadCurves this is true only when at least one non-null constraint curve was
        /// copied.
        /// </summary>
        bool isProjected = false;

        List<Curve> constraintCurves = new List<Curve>();

        List<Curve> profileCurves = new List<Curve>();
        /// <summary>
        /// Counts the non-null profile curves copied by LoadCurves; LoftProfiles only builds a
        /// surface when it is exactly 2.
        /// </summary>
        int profileIndex;

        List<Curve> topSections = new List<Curve>();
        List<Curve> bottomSections = new List<Curve>();
        RibBuilder loft;
        bool isFinal = false;

        /// <summary>
        /// ComputePoints appends the five-piece bridge curves here for every point that also has an
        /// offset point.
        /// </summary>
        List<Curve> connectors = new List<Curve>();

        List<double> parameters = new List<double>();
        List<double> offsets = new List<double>();

        List<Point3d> points = new List<Point3d>();
        /// <summary>
        /// Kept parallel to Points by ComputePoints: each name sits at the same index as the point
        /// it labels.
        /// </summary>
        List<string> labels = new List<string>();
        Point3d? startPoint = null;
        Point3d? endPoint = null;
        /// <summary>
        /// Holds either nothing or two points from CollectAnchorPoints, ordered by increasing X;
        /// Rebuild hands them to the RibBuilder and reads them back.
        /// </summary>
        List<Point3d> anchorPoints = new List<Point3d>();
        /// <summary>
        /// Holds either nothing or two points from CollectProfileIntersections; like AnchorPoints
        /// it passes through the RibBuilder and is read back.
        /// </summary>
        List<Point3d> extraPoints = new List<Point3d>();

        /// <summary>
        /// Rebuild fills this from the RibBuilder's BaseLines, and ComputePoints joins it into the
        /// curve that rotations aim at.
        /// </summary>
        List<Curve> leftCurves = new List<Curve>();
        /// <summary>
        /// Rebuild fills this from the RibBuilder's MidLines; ComputePoints measures and places
        /// points along these curves.
        /// </summary>
        List<Curve> rightCurves = new List<Curve>();

        List<double> angles = new List<double>();
        double spacing;
        double scale = 0.0;
        double offset = 0.0;
        double thickness = 0.0;
        int rows = 0;
        int columns = 0;
        int layers = 0;
        List<Point3d> corners = new List<Point3d>();
        bool isMirrored = false;
        /// <summary>
        /// Y shift applied to every loaded curve; also the RibBuilder's UpperBound.
        /// </summary>
        double height = 1000.0;
        string prefix = StringTable2.GetString102();
        Curve path = null;

        #region properties

        public ChannelData Source { get { return source; } }
        public List<Brep> Breps { get { return breps; } set { breps = value; } }
        public Brep Solid { get { return solid; } set { solid = value; } }
        /// <summary>
        /// Method-style accessor pair; the setter is private, so only this class marks the model as
        /// built.
        /// </summary>
        public bool IsBuilt() => isBuilt; private void IsBuilt(bool e) => isBuilt = e;
        bool HasError { get { return hasError; } set { hasError = value; } }
        public CurvePageCache Settings { get { return settings; } set { settings = value; } }
        public List<CircleCurveDriver> Sections { get { return sections; } private set { sections = value; } }
        public bool IsCapped { get { return isCapped; } private set { isCapped = value; } }
        public Curve TopCurve { get { return topCurve; } private set { topCurve = value; } }
        public Curve BottomCurve { get { return bottomCurve; } private set { bottomCurve = value; } }
        public Curve SideCurve { get { return sideCurve; } private set { sideCurve = value; } }
        public List<PolylineCurve> PolylineGuides { get { return polylineGuides; } private set { polylineGuides = value; } }
        public List<Curve> GuideCurves { get { return guideCurves; } private set { guideCurves = value; } }
        public List<PolylineCurve> PolylineOutlines { get { return polylineOutlines; } private set { polylineOutlines = value; } }
        public List<Curve> OutlineCurves { get { return outlineCurves; } private set { outlineCurves = value; } }
        public Transform Projection { get { return projection; } private set { projection = value; } }
        public bool IsProjected { get { return isProjected; } private set { isProjected = value; } }
        public List<Curve> ConstraintCurves { get { return constraintCurves; } private set { constraintCurves = value; } }
        public List<Curve> ProfileCurves { get { return profileCurves; } private set { profileCurves = value; } }
        public int ProfileIndex { get { return profileIndex; } private set { profileIndex = value; } }
        public List<Curve> TopSections { get { return topSections; } set { topSections = value; } }
        public List<Curve> BottomSections { get { return bottomSections; } set { bottomSections = value; } }
        public RibBuilder Loft() => loft; private void Loft(RibBuilder e) => loft = e;
        public bool IsFinal { get { return isFinal; } set { isFinal = value; } }
        public List<double> Parameters { get { return parameters; } set { parameters = value; } }
        public List<double> Offsets { get { return offsets; } set { offsets = value; } }
        public List<Point3d> Points { get { return points; } set { points = value; } }
        public List<string> Labels { get { return labels; } private set { labels = value; } }
        public List<Curve> Connectors { get { return connectors; } set { connectors = value; } }
        public Point3d? StartPoint { get { return startPoint; } set { startPoint = value; } }
        public Point3d? EndPoint { get { return endPoint; } set { endPoint = value; } }
        public List<Point3d> AnchorPoints { get { return anchorPoints; } set { anchorPoints = value; } }
        public List<Point3d> ExtraPoints { get { return extraPoints; } set { extraPoints = value; } }
        public List<Curve> LeftCurves { get { return leftCurves; } private set { leftCurves = value; } }
        public List<Curve> RightCurves { get { return rightCurves; } private set { rightCurves = value; } }
        public List<double> Angles { get { return angles; } private set { angles = value; } }
        public double Spacing { get { return spacing; } private set { spacing = value; } }
        public double Scale() => scale; public void Scale(double e) => scale = e;
        public double Offset() => offset; public void Offset(double e) => offset = e;
        public double Thickness() => thickness; public void Thickness(double e) => thickness = e;
        public int Rows() => rows; public void Rows(int e) => rows = e;
        public int Columns() => columns; public void Columns(int e) => columns = e;
        public int Layers() => layers; public void Layers(int e) => layers = e;
        public List<Point3d> Corners { get { return corners; } set { corners = value; } }
        public bool IsMirrored { get { return isMirrored; } set { isMirrored = value; } }
        public double Height { get { return height; } set { height = value; } }
        public string Prefix { get { return prefix; } set { prefix = value; } }
        public Curve Path { get { return path; } set { path = value; } }

        #endregion

        // The names WingScaler and GridLayout use: the strut's surfaces, its solid, its flat top profile (the scaling reference).
        public List<Brep> GetSurface() => breps;
        public Brep GetInterior() => solid;
        public Curve GetNormal() => topCurve;

        #region ctr

        /// <summary>
        /// Each index i across Parameters, Angles and Offsets describes one labelled point for
        /// ComputePoints: its distance along the mid line, a rotation in degrees, and an offset
        /// radius. Top and bottom are duplicated so the later Translate calls in Rebuild do not
        /// move the caller's curves, and they are kept only when both are given.
        /// </summary>
        public SectionModel( CurvePageCache pageCache, ChannelData channel, Curve top, Curve bottom, List<CircleCurveDriver> drivers )
        {
            Settings = pageCache;
            source = channel;
            Sections = drivers;
            Parameters = new List<double>( channel.Tops() );
            Angles = new List<double>( channel.Bottoms() );
            Offsets = new List<double>( channel.Centers() );
            if( bottom != null && top != null )
            {
                BottomCurve = bottom.DuplicateCurve();
                TopCurve = top.DuplicateCurve();

                IsCapped = true;
            }
            else
            {
                IsCapped = false;
            }

            IsBuilt(true);
        }

        /// <summary>
        /// Leaves TopCurve null, so Rebuild fails at LoadCurves and only sets HasError.
        /// </summary>
        public SectionModel() { }
        #endregion

        #region مراحل
        /// <summary>
        /// Runs the whole build: load and shift the cached curves, move the top and bottom curves,
        /// fit to Path, build components and the RibBuilder, cut the lofted profile surface,
        /// generate the output breps and lines, place the labelled points, and tag each brep.
        /// Nothing is built and HasError is set when no top curve exists or the cache lacks either
        /// guides or outlines.
        /// </summary>
        public void Rebuild()
        {
            // Fresh lists are needed because LoadCurves only appends; reusing the old ones would
            // duplicate every curve on a second Rebuild.
            PolylineGuides = new List<PolylineCurve>();
            GuideCurves = new List<Curve>();
            PolylineOutlines = new List<PolylineCurve>();
            OutlineCurves = new List<Curve>();
            ConstraintCurves = new List<Curve>();
            ProfileCurves = new List<Curve>();

            double d = Height;

            if( LoadCurves( d ) )
            {
                // This test counts only the plain guide and outline curves, not the polyline ones
                // that LoadCurves also accepts.
                if( GuideCurves.Count + OutlineCurves.Count > 0 )
                {
                    IsFinal = true;

                }
                // Only the difference from the last applied shift is used, so the curves end up
                // offset by exactly Height however many times Rebuild runs; BottomCurve must be
                // present here.
                TopCurve.Translate( 0, d - appliedShift, 0 );
                BottomCurve.Translate( 0, d - appliedShift, 0 );
                appliedShift = d;


                // Fitting happens after loading and before BuildComponents, so the components and
                // the RibBuilder see the fitted curves.
                if( Path != null )
                {
                    FitToPath();
                }

                // Mirrored models skip drawing their top and bottom curves; the RibBuilder is
                // likewise told to hide its output below.
                if( !IsMirrored )
                {
                    AddBrepsToLayer( Color.White, Prefix + StringTable2.GetString701(), StringTable2.GetString702(), new List<Curve>() { TopCurve }, Prefix + StringTable2.GetString483(), -1 );
                    AddBrepsToLayer( Color.White, Prefix + StringTable2.GetString703(), StringTable2.GetString702(), new List<Curve>() { BottomCurve }, Prefix + StringTable2.GetString483(), -1 );
                }

                // This local holds the circle components and hides the Points property inside this
                // block; its indices are used again to tag the breps.
                List<CircleSectionComponent> points = BuildComponents();
                RibBuilder helpingHand = new RibBuilder( points, Sections, ConstraintCurves, Corners );
                helpingHand.IsHidden = IsMirrored;
                helpingHand.UpperBound = Height;
                helpingHand.LabelPrefix = Prefix;
                helpingHand.Prepare();

                // Null unless exactly two profile curves were loaded and the loft produced a
                // single brep, in which case CombinedBrep stays null.
                Brep unrollSrc = LoftProfiles();
                Brep src = null;
                if( unrollSrc != null )
                {
                    // Besides returning the cut piece, CutSegment flattens TopCurve onto WorldXY
                    // in place and refills AnchorPoints and ExtraPoints.
                    src = CutSegment( unrollSrc, helpingHand.ResultBreps, TopCurve );
                }

                helpingHand.CombinedBrep = src;

                // These assignments must follow CutSegment, because that call replaces both lists;
                // placing them earlier would hand the RibBuilder stale points.
                helpingHand.RibPoints = ExtraPoints;
                helpingHand.AuxPoints = AnchorPoints;
                Breps = helpingHand.BuildOutput();
                // New lists, but they hold the RibBuilder's own curve objects, so changing a curve
                // here also changes it in TopSections and BottomSections.
                LeftCurves = new List<Curve>( helpingHand.BaseLines );
                RightCurves = new List<Curve>( helpingHand.MidLines );


                // Must run after LeftCurves and RightCurves are set just above, since
                // ComputePoints measures along them.
                Points = ComputePoints( Parameters, Angles );



                {
                    // Tags each brep only when there is exactly one brep per pair of neighbouring
                    // components. With 4 components and 3 breps, brep 1 is flagged true only if
                    // components 1 and 2 are both trimmed; BuildSectionObjects reads this flag
                    // back as IsFlipped.
                    if( Breps.Count == points.Count - 1 )
                    {
                        for( int i = 0; i < Breps.Count; i++ )
                        {
                            bool loopStart = points[ i ].IsTrimmed;
                            bool loopEnd = points[ i + 1 ].IsTrimmed;
                            // The flag is written on a duplicate that then replaces the list
                            // entry, so the flag lives on the stored brep.
                            Brep b = Breps[ i ].DuplicateBrep();
                            b.UserDictionary.Set( StringTable2.GetString492(), loopStart && loopEnd );
                            Breps[ i ] = b;
                        }
                    }
                }

                Brep unrolledSegmentsNotInSegmentCalculation = helpingHand.ExtraBrep;
                TopSections = helpingHand.MidLines;
                BottomSections = helpingHand.BaseLines;
                Loft(helpingHand);

                if( unrolledSegmentsNotInSegmentCalculation != null )
                {
                    Solid = unrolledSegmentsNotInSegmentCalculation;
                }

                // Read back because the RibBuilder may have replaced the lists it was given.
                ExtraPoints = helpingHand.RibPoints;

                AnchorPoints = helpingHand.AuxPoints;



            }
            else
            {
                HasError = true;
            }
        }

        /// <summary>
        /// Places the labelled points along the joined mid lines. It measures from the computed
        /// start point toward the highest end of the last mid line, snaps each requested distance
        /// onto the curve, and optionally adds an offset point plus a bridge between the two. Both
        /// can be rotated by the per-point angle. Labels is replaced with names parallel to the
        /// returned points, and StartPoint, EndPoint and Spacing are set as side effects.
        /// </summary>
        List<Point3d> ComputePoints( List<double> distances, List<double> angles )
        {
            List<Point3d> pts = new List<Point3d>();
            List<string> names = new List<string>();
            List<string> tempNames = Source.Labels();

            Curve sensorsLocationsCurve = null;

            // The first joined base-line curve is the target for RotateAroundCurve; if there are
            // no base lines it stays null and no point is rotated.
            if( LeftCurves.Count > 0 )
            {
                Curve[] cs = Curve.JoinCurves( LeftCurves );

                if( cs.Length > 0 )
                {
                    sensorsLocationsCurve = cs[ 0 ];
                }
            }

            if( RightCurves.Count > 0 )
            {
                Point3d p = new Point3d();
                Curve lastCurve = RightCurves[ RightCurves.Count - 1 ];

                {
                    // The end of the last mid line with the greater Y is taken as the far end of
                    // the measuring line.
                    if( lastCurve.PointAtEnd.Y > lastCurve.PointAtStart.Y )
                    {
                        p = lastCurve.PointAtEnd;
                    }
                    else
                    {
                        p = lastCurve.PointAtStart;
                    }


                }
                // FindStartPoint also replaces RightCurves[0] with a trimmed curve, so it must run
                // before RightCurves is joined below.
                Point3d start = FindStartPoint( p );

                EndPoint = p;
                StartPoint = start;


                double fullLength = p.DistanceTo( start );
                // Spacing is the straight distance from start to end rounded to two decimals, for
                // example 1234.5678 becomes 1234.57.
                Spacing = Math.Round( fullLength, 2 );
                Vector3d dir = p - start;
                Curve[] c = Curve.JoinCurves( RightCurves );

                if( c.Length > 0 )
                {
                    Curve crvCrawl = c[ 0 ];


                    dir.Unitize();
                    // With a zero-length measure or mismatched distance and angle counts no point
                    // is placed, and Points and Labels end up empty.
                    if( fullLength > 0 && distances.Count == angles.Count )
                    {
                        for( int i = 0; i < distances.Count; i++ )
                        {
                            // A zero distance skips the entry but still consumes its index, so
                            // later entries keep their own labels.
                            if( distances[ i ] == 0 )
                            {
                                continue;
                            }
                            string name = tempNames != null && i < tempNames.Count
                                ? tempNames[ i ]
                                : StringTable2.GetString102();

                            double distance = distances[ i ];



                            // The point is first taken on the straight start-to-end line and then
                            // snapped to the curve; with start (0,0,0), end (0,1000,0) and
                            // distance 250 the guess is (0,250,0), and the curve point nearest it
                            // is used.
                            Point3d approxPoint = start + dir * distance;
                            double t;
                            crvCrawl.ClosestPoint( approxPoint, out t );
                            Point3d ptOnLine = crvCrawl.PointAt( t );

                            double middle = 0;
                            Point3d? middlePt = null;

                            // A non-zero offset adds a second point where a circle of that radius
                            // around the snapped point, in a plane facing X, meets the mid line.
                            if( i < Offsets.Count && Offsets[ i ] != 0 )
                            {
                                middle = Offsets[ i ];
                                Point3d middleZero = IntersectCircleWithCurve( ptOnLine, middle, crvCrawl );


                                // The origin is the no-hit value of IntersectCircleWithCurve, so a
                                // missing intersection adds neither the offset point nor a bridge.
                                if( middleZero != new Point3d() )
                                {
                                    if( angles[ i ] != 0 )
                                    {
                                        middleZero = RotateAroundCurve( middleZero, angles[ i ], crvCrawl, sensorsLocationsCurve );
                                    }
                                    pts.Add( middleZero );
                                    names.Add( name );
                                    middlePt = middleZero;
                                }
                            }

                            {
                                // For an index with an offset, the offset point is added first and
                                // the main point second, both under the same name.
                                if( angles[ i ] != 0 )
                                {
                                    ptOnLine = RotateAroundCurve( ptOnLine, angles[ i ], crvCrawl, sensorsLocationsCurve );
                                }
                                pts.Add( ptOnLine );
                                names.Add( name );

                                if( middlePt.HasValue )
                                {
                                    // The bridge runs from the main point after rotation to the
                                    // offset point, which was rotated separately above.
                                    Connectors.AddRange( BuildBridgeCurves( ptOnLine, middlePt.Value ) );
                                }
                            }
                        }
                    }
                }

            }

            Labels = names;

            return pts;
        }

        /// <summary>
        /// Builds a five-piece route between two points: a leg from start, a rounded corner, a run
        /// parallel to the start-end direction, a second rounded corner, and a leg back to end.
        /// Each leg is 60 units long along negative Z, and each corner is cut back by the bend
        /// length on both sides.
        /// </summary>
        static List<Curve> BuildBridgeCurves( Point3d start, Point3d end )
        {
            List<Curve> fiberCoverLines = new List<Curve>();


            double alturaCalha = 60.0;

            // The bend length is 30% of the shorter of 60 and the point distance, capped at 10; a
            // distance of 20 gives 6, and a distance of 100 gives 18, which is capped to 10.
            double comprimentoCaboFibra = Math.Min( 10, Math.Min( alturaCalha, start.DistanceTo( end ) ) * 0.3 );

            Vector3d dir = end - start;

            dir.Unitize();
            // Named up but pointing along negative Z, so both legs head toward lower Z.
            Vector3d up = -Vector3d.ZAxis;

            Point3d AlturaCaloha = start + up * alturaCalha;
            Point3d AlturaCalohaEnd = end + up * alturaCalha;



            fiberCoverLines.Add( new LineCurve( start, AlturaCaloha - up * comprimentoCaboFibra ) );

            Point3d arc1start = AlturaCaloha - up * comprimentoCaboFibra;
            Point3d arc1end = AlturaCaloha + dir * comprimentoCaboFibra;
            Point3d arc1mid = AlturaCaloha + (-up + dir) * (comprimentoCaboFibra * 0.55);

            fiberCoverLines.Add( new ArcCurve( new Arc( arc1start, arc1mid, arc1end ) ) );

            fiberCoverLines.Add( new LineCurve( arc1end, AlturaCalohaEnd - dir * comprimentoCaboFibra ) );

            Point3d arc2start = AlturaCalohaEnd - dir * comprimentoCaboFibra;
            Point3d arc2end = AlturaCalohaEnd - up * comprimentoCaboFibra;
            Point3d arc2mid = AlturaCalohaEnd + (-up - dir) * (comprimentoCaboFibra * 0.55);

            fiberCoverLines.Add( new ArcCurve( new Arc( arc2start, arc2mid, arc2end ) ) );

            fiberCoverLines.Add( new LineCurve( arc2end, end ) );

            return fiberCoverLines;
        }


        /// <summary>
        /// Rotates a point about an axis parallel to the local tangent of constraintCurve, through
        /// the midpoint between the point and where a perpendicular ray first meets targetCurve.
        /// With no target curve the point is returned unchanged, and when the ray misses an
        /// exception is thrown.
        /// </summary>
        Point3d RotateAroundCurve( Point3d point, double angle, Curve constraintCurve, Curve targetCurve )
        {
            bool loopCalled = false;
            Point3d result = new Point3d( point );
            if( targetCurve == null )
                return result;

            double t;
            constraintCurve.ClosestPoint( point, out t );
            Vector3d tangent = constraintCurve.TangentAt( t );
            tangent.Unitize();

            Vector3d perpendicular = new Vector3d( tangent );
            // The perpendicular comes from turning the tangent 90 degrees about the world X axis.
            perpendicular.Rotate( Rhino.RhinoMath.ToRadians( 90 ), new Vector3d( 1, 0, 0 ) );


            // A hit at the world origin counts as a miss, because the origin is the no-hit value.
            Point3d hit = IntersectCurveWithRay( targetCurve, point, perpendicular, 1 );
            if( hit != new Point3d() )
            {
                loopCalled = true;
                Point3d mid = point + (hit - point) / 2;
                Vector3d dir = tangent;

                // The angle is divided by RadiansToDegrees before being used by
                // Transform.Rotation, which takes radians.
                result.Transform( Transform.Rotation( angle / RadiansToDegrees, dir, mid ) );
            }

            if( !loopCalled )
            {
                throw new Exception( StringTable2.GetString704() );
            }

            return result;
        }

        Point3d FindStartPoint( Point3d end )
        {
            Point3d result = new Point3d();


            Point3d pathPoint = new Point3d();
            Point3d start = new Point3d();

            if( Sections.Count > 0 )
            {



                // The section path is duplicated because TrimAtSection projects it in place; the
                // trimmed mid line replaces RightCurves[0].
                Curve seeLine = TrimAtSection( RightCurves[ 0 ], Sections[ 0 ].Path.DuplicateCurve() );
                RightCurves[ 0 ] = seeLine;


                Line l = new Line( Sections[ 0 ].BaseCircle.Center, Sections[ 0 ].BaseCircle.Center + new Vector3d( 0, -1000, 0 ) );

                CurveIntersections pathEvents = Intersection.CurveCurve( l.ToNurbsCurve(), Sections[ 0 ].Path, 0.01, 0.01 );



                List<Point3d> pathHits = new List<Point3d>();

                foreach( IntersectionEvent x in pathEvents )
                {
                    if( x.IsPoint )
                    {
                        pathHits.Add( x.PointA );

                    }
                }

                if( pathHits.Count > 0 )
                {
                    // Sorting by ascending Y picks the hit furthest along negative Y.
                    pathHits.Sort( ( Point3d p1, Point3d p2 ) => p1.Y.CompareTo( p2.Y ) );
                    pathPoint = pathHits[ 0 ];

                    {
                        Vector3d down = new Vector3d( 0, 0, -1 );


                        double radius = Sections[ 0 ].BaseCircle.Center.DistanceTo( end );


                        // The circle lies in a plane parallel to world YZ around the end point,
                        // with a radius equal to the distance from the base circle's centre to
                        // that end point.
                        Circle yzCircle = new Circle( Plane.WorldYZ, end, radius );



                        CurveIntersections cisTemp = Intersection.CurveCurve( yzCircle.ToNurbsCurve(), Sections[ 0 ].BaseCircle.ToNurbsCurve(), 0.01, 0.01 );

                        List<Point3d> interPoints = new List<Point3d>();

                        foreach( var x in cisTemp )
                        {
                            if( x.IsPoint )
                            {
                                interPoints.Add( x.PointA );

                            }
                        }

                        if( interPoints.Count > 0 )
                        {
                            // Of the circle crossings, the one with the lowest Z is used.
                            interPoints.Sort( ( Point3d p1, Point3d p2 ) => p1.Z.CompareTo( p2.Z ) );
                            Point3d firstPoint = interPoints[ 0 ];
                            Vector3d dir = firstPoint - end;
                            dir.Unitize();




                            bool worked;
                            // When the two lines do not meet or give an invalid point, the start
                            // falls back to the lowest path point.
                            Point3d point = TryLineIntersectionPoint( firstPoint, dir, pathPoint, down, out worked );



                            if( worked && point.IsValid )
                            {
                                start = point;
                            }
                            else
                            {
                                start = pathPoint;
                            }


                        }
                    }
                }

                result = start;
            }

            return result;
        }

        /// <summary>
        /// Intersects the curve with a circle of the given radius around center, lying in a plane
        /// facing world X. One hit is returned as is; with several, the one with the greatest Y
        /// wins; with none, the origin is returned, and callers treat that as no hit.
        /// </summary>
        Point3d IntersectCircleWithCurve( Point3d center, double radius, Curve curve )
        {
            Point3d result = new Point3d();
            Plane plane = new Plane( center, Vector3d.XAxis );
            Circle circle = new Circle( plane, center, radius );
            List<Point3d> hits = new List<Point3d>();

            foreach( IntersectionEvent x in Intersection.CurveCurve( curve, circle.ToNurbsCurve(), 0.1, 0.1 ) )
            {
                if( x.IsPoint )
                {
                    hits.Add( x.PointA );
                }
            }

            if( hits.Count == 1 )
            {
                result = hits[ 0 ];
            }
            else if( hits.Count > 1 )
            {
                hits.Sort( ( Point3d p1, Point3d p2 ) => p2.Y.CompareTo( p1.Y ) );
                result = hits[ 0 ];
            }

            return result;
        }


        /// <summary>
        /// Splits the lofted profile surface along its intersections with the RibBuilder breps and
        /// keeps the piece whose bounding-box centre has the highest Y. That piece is split again
        /// by the projected cut curve, and the part with the lowest centre Y is returned. The
        /// result is null when nothing intersects or the second split yields no pieces.
        /// </summary>
        Brep CutSegment( Brep segment, List<Brep> tube, Curve cutCurve )
        {
            Brep result = null;
            List<Curve> intersectionCurves = new List<Curve>();

            for( int i = 0; i < tube.Count; i++ )
            {
                if( Intersection.BrepBrep( segment, tube[ i ], 0.1, out Curve[] tempCurves, out Point3d[] tempPoints ) )
                {
                    foreach( Curve temp in tempCurves )
                    {
                        intersectionCurves.Add( temp );
                    }
                }
            }

            if( intersectionCurves.Count > 0 )
            {
                Curve[] joinedCurves = Curve.JoinCurves( intersectionCurves.ToArray() );

                // AnchorPoints is taken from the joined intersection curves before any splitting.
                CollectAnchorPoints( joinedCurves );


                List<Brep> split = new List<Brep>( segment.Split( joinedCurves, 0.1 ) );
                Brep bigBrep = new Brep();

                double maxY = double.MinValue;
                int topIndex = -1;
                // The upper piece is chosen by bounding-box centre Y; with equal centres the first
                // one wins.
                for( int i = 0; i < split.Count; i++ )
                {
                    BoundingBox boundingBox = split[ i ].GetBoundingBox( true );
                    if( boundingBox.Center.Y > maxY )
                    {
                        maxY = boundingBox.Center.Y;
                        topIndex = i;
                    }
                }


                if( topIndex != -1 )
                {
                    bigBrep = split[ topIndex ];
                }

                if( cutCurve != null && bigBrep != null )
                {
                    List<Curve> curveList = new List<Curve>();

                    var xyProjection = Transform.PlanarProjection( Plane.WorldXY );
                    // The projection changes the passed curve itself; Rebuild passes TopCurve,
                    // which therefore lies on WorldXY afterwards.
                    cutCurve.Transform( xyProjection );

                    curveList.Add( cutCurve );


                    double minY = double.MaxValue;
                    int index = -1;
                    Brep[] split2 = bigBrep.Split( curveList, 0.1 );
                    // ExtraPoints is recomputed against the flattened cut curve, whether or not
                    // the split below succeeds.
                    CollectProfileIntersections( cutCurve );

                    for( int i = 0; i < split2.Length; i++ )
                    {
                        BoundingBox boundingBox = split2[ i ].GetBoundingBox( true );
                        if( boundingBox.Center.Y < minY )
                        {
                            minY = boundingBox.Center.Y;
                            index = i;
                        }
                    }

                    if( index != -1 )
                    {
                        result = split2[ index ];
                    }

                }
            }

            return result;
        }

        /// <summary>
        /// Resets ExtraPoints and, when at least two profiles exist, adds where the curve meets
        /// each of the first two profiles (ordered by midpoint X) after both are stretched 300
        /// units at each end. It always adds exactly two points in that case, using the origin for
        /// a profile the curve misses.
        /// </summary>
        void CollectProfileIntersections( Curve curve )
        {
            ExtraPoints = new List<Point3d>();

            if( ProfileCurves.Count > 1 )
            {
                Point3d first = new Point3d();
                Point3d second = new Point3d();


                Curve firstProfile = ProfileCurves[ 0 ].DuplicateCurve();
                Curve secondProfile = ProfileCurves[ 1 ].DuplicateCurve();


                firstProfile = firstProfile.Extend( CurveEnd.Both, 300, CurveExtensionStyle.Line );
                secondProfile = secondProfile.Extend( CurveEnd.Both, 300, CurveExtensionStyle.Line );


                CurveIntersections firstEvents = Intersection.CurveCurve( curve, firstProfile, 0.5, 0.5 );

                List<Point3d> firstHits = new List<Point3d>();

                foreach( var z in firstEvents )
                {
                    if( z.IsPoint )
                    {
                        firstHits.Add( z.PointA );
                    }
                }
                if( firstHits.Count > 0 )
                {
                    first = firstHits[ 0 ];
                }


                CurveIntersections secondEvents = Intersection.CurveCurve( curve, secondProfile, 0.5, 0.5 );
                List<Point3d> secondHits = new List<Point3d>();

                foreach( var z in secondEvents )
                {
                    if( z.IsPoint )
                    {
                        secondHits.Add( z.PointA );
                    }
                }
                if( secondHits.Count > 0 )
                {
                    second = secondHits[ 0 ];
                }

                ExtraPoints.Add( first );
                ExtraPoints.Add( second );
            }
        }
        /// <summary>
        /// Resets AnchorPoints and, for any non-empty input, adds the two end points of the curve
        /// whose mid-length point has the highest Y, with the lower-X end first.
        /// </summary>
        void CollectAnchorPoints( Curve[] curve )
        {
            List<Curve> curveList = new List<Curve>( curve );



            AnchorPoints = new List<Point3d>();

            if( curveList.Count > 0 )
            {

                curveList.Sort( ( Curve curve1, Curve curve2 ) => curve2.PointAtNormalizedLength( 0.5 ).Y.CompareTo( curve1.PointAtNormalizedLength( 0.5 ).Y ) );


                Curve first = curveList[ 0 ];






                Point3d one = first.PointAtStart;
                Point3d two = first.PointAtEnd;

                if( one.X > two.X )
                {
                    Point3d tmp = one;
                    one = two;
                    two = tmp;
                }

                AnchorPoints.Add( one );
                AnchorPoints.Add( two );
            }
        }

        /// <summary>
        /// Lofts the profile curves only when exactly two were loaded. Each curve is first turned
        /// so it runs toward increasing Y, then stretched 500 units at both ends; anything other
        /// than a single loft result gives null.
        /// </summary>
        Brep LoftProfiles()
        {
            Brep result = null;
            if( ProfileIndex == 2 )
            {
                List<Curve> curves = new List<Curve>();
                for( int i = 0; i < ProfileCurves.Count; i++ )
                {
                    Curve profile = ProfileCurves[ i ];
                    if( profile.PointAtStart.Y > profile.PointAtEnd.Y )
                    {
                        // The reversal acts on the ProfileCurves entries themselves, so their new
                        // direction persists; the stretched copy from Extend does not.
                        profile.Reverse();
                    }
                    profile = profile.Extend( CurveEnd.Both, 500, CurveExtensionStyle.Line );
                    curves.Add( profile );
                }

                Utility.Loft( curves, out List<Brep> lofts );
                if( lofts.Count == 1 )
                {
                    result = lofts[ 0 ];
                }
            }
            return result;
        }

        /// <summary>
        /// Turns the seam segments from a SeamDimensioner into circle components. Each snapped
        /// segment becomes one component centred midway between its two points, and the directions
        /// toward its neighbours are recorded. Corners is replaced with the dimensioner's corners
        /// for the RibBuilder.
        /// </summary>
        List<CircleSectionComponent> BuildComponents()
        {
            List<CircleSectionComponent> components = new List<CircleSectionComponent>();
            SeamDimensioner seams = new SeamDimensioner( Margin );
            seams.SuppressPreview = IsMirrored;
            seams.LabelPrefix = Prefix;
            seams.SourceCurves = GuideCurves;
            seams.TargetCurves = OutlineCurves;
            seams.SourcePolylines = PolylineGuides;
            seams.TargetPolylines = PolylineOutlines;
            seams.ExtraCurves = ConstraintCurves;
            List<PointVectorState> states = seams.BuildSegments();
            Corners = new List<Point3d>( seams.Corners );

            Vector3d previousDir = new Vector3d( 0, 0, 0 );
            Vector3d nextDir = new Vector3d( 0, 0, 0 );
            // The directions are taken between neighbouring states whether snapped or not. At the
            // first state previousDir stays the zero vector, and at the last state nextDir keeps
            // the value computed one step earlier.
            for( int i = 0; i < states.Count; i++ )
            {
                PointVectorState state = states[ i ];
                if( i != 0 )
                {
                    previousDir = states[ i - 1 ].ClosestPoint - states[ i ].ClosestPoint;
                    previousDir.Unitize();
                }
                if( i != states.Count - 1 )
                {
                    nextDir = states[ i + 1 ].ClosestPoint - states[ i ].ClosestPoint;
                    nextDir.Unitize();
                }

                // Only snapped states produce components; the others only affect the neighbour
                // directions.
                if( state.IsSnapped )
                {
                    double width = state.SecondPoint.DistanceTo( state.ClosestPoint );
                    Point3d mid = state.ClosestPoint + (state.SecondPoint - state.ClosestPoint) / 2;
                    state.Direction = state.ClosestPoint - state.SecondPoint;
                    state.Direction.Unitize();
                    CircleSectionComponent component = CreateComponent( state, width, mid, previousDir, nextDir );
                    components.Add( component );
                }
            }
            return components;
        }

        /// <summary>
        /// Radius holds the full distance between the two points, while the circle uses half of it,
        /// so the circle's diameter spans the segment. Its plane's normal is the direction turned
        /// 90 degrees about Z, so for a direction in the XY plane the circle passes through both
        /// points.
        /// </summary>
        CircleSectionComponent CreateComponent( PointVectorState state, double width, Point3d mid, Vector3d previousDir, Vector3d nextDir )
        {
            bool enabled = state.IsEnabled;
            Point3d second = state.SecondPoint;
            Vector3d direction = state.Direction;
            CircleSectionComponent component = new CircleSectionComponent();
            component.IsTrimmed = enabled;
            component.StartPoint = second;
            component.EndPoint = mid;
            component.Radius = width;
            Vector3d normal = new Vector3d( direction );
            normal.Rotate( Math.PI / 2, new Vector3d( 0, 0, 1 ) );
            Plane plane = new Plane( mid, normal );
            Circle circle = new Circle( plane, mid, component.Radius / 2 );
            component.Circle = circle;
            component.StartDirection = new Vector3d( previousDir );
            component.EndDirection = new Vector3d( nextDir );
            return component;
        }

        /// <summary>
        /// Maps the Path's start onto the top curve's start and scales everything about the path
        /// start by the ratio of the two chord lengths, without rotating. With a path from (0,0,0)
        /// to (100,0,0) and a top from (10,5,0) to (210,5,0) the factor is 2, and (50,0,0) goes to
        /// (110,5,0). All loaded curve lists are transformed in place, but not the top and bottom
        /// curves.
        /// </summary>
        void FitToPath()
        {
            if( Path == null || TopCurve == null )
            {
                return;
            }

            Point3d pathStart = Path.PointAtStart;
            Point3d pathEnd = Path.PointAtEnd;
            Point3d topStart = TopCurve.PointAtStart;
            Point3d topEnd = TopCurve.PointAtEnd;
            double pathLength = pathStart.DistanceTo( pathEnd );
            if( pathLength < 1e-06 )
            {
                return;
            }

            double factor = topStart.DistanceTo( topEnd ) / pathLength;
            Transform scaling = Transform.Scale( pathStart, factor );
            // Rhino applies the right-hand transform first, so points are scaled about pathStart
            // and then translated.
            Transform xform = Transform.Translation( topStart - pathStart ) * scaling;

            foreach( PolylineCurve crv in PolylineGuides )
            {
                crv.Transform( xform );
            }
            foreach( PolylineCurve crv in PolylineOutlines )
            {
                crv.Transform( xform );
            }
            foreach( Curve crv in GuideCurves )
            {
                crv.Transform( xform );
            }
            foreach( Curve crv in OutlineCurves )
            {
                crv.Transform( xform );
            }
            foreach( Curve crv in ConstraintCurves )
            {
                crv.Transform( xform );
            }
            foreach( Curve crv in ProfileCurves )
            {
                crv.Transform( xform );
            }
        }

        /// <summary>
        /// Copies every non-null curve from the page cache into the matching list and shifts it by
        /// shiftY in Y. Guides and outlines are also flattened onto WorldXY, and each list is
        /// sorted by the X of its mid-length point. It returns true only when at least one guide
        /// (plain or polyline) and one outline were loaded, and false at once when there is no top
        /// curve.
        /// </summary>
        bool LoadCurves( double shiftY )
        {
            if( TopCurve == null )
            {
                return false;
            }

            foreach( PolylineCurve crv in Settings.GuidePolylines )
            {
                if( crv != null )
                {
                    PolylineCurve copy = new PolylineCurve( crv );
                    copy.Translate( 0, shiftY, 0 );
                    copy.Transform( Projection );
                    PolylineGuides.Add( copy );
                }
            }
            if( PolylineGuides.Count > 0 )
            {
                PolylineGuides.Sort( ( PolylineCurve c1, PolylineCurve c2 ) => c1.PointAtNormalizedLength( 0.5 ).X.CompareTo( c2.PointAtNormalizedLength( 0.5 ).X ) );
            }

            foreach( Curve crv in Settings.GuideCurves )
            {
                if( crv != null )
                {
                    Curve copy = crv.DuplicateCurve();
                    copy.Translate( 0, shiftY, 0 );
                    copy.Transform( Projection );
                    GuideCurves.Add( copy );
                }
            }
            if( GuideCurves.Count > 0 )
            {
                GuideCurves.Sort( ( Curve c1, Curve c2 ) => c1.PointAtNormalizedLength( 0.5 ).X.CompareTo( c2.PointAtNormalizedLength( 0.5 ).X ) );
            }

            foreach( PolylineCurve crv in Settings.OutlinePolylines )
            {
                if( crv != null )
                {
                    PolylineCurve copy = new PolylineCurve( crv );
                    copy.Translate( 0, shiftY, 0 );
                    copy.Transform( Projection );
                    PolylineOutlines.Add( copy );
                }
            }
            if( PolylineOutlines.Count > 0 )
            {
                PolylineOutlines.Sort( ( PolylineCurve c1, PolylineCurve c2 ) => c1.PointAtNormalizedLength( 0.5 ).X.CompareTo( c2.PointAtNormalizedLength( 0.5 ).X ) );
            }

            foreach( Curve crv in Settings.OutlineCurves )
            {
                if( crv != null )
                {
                    Curve copy = crv.DuplicateCurve();
                    copy.Translate( 0, shiftY, 0 );
                    copy.Transform( Projection );
                    OutlineCurves.Add( copy );
                }
            }
            if( OutlineCurves.Count > 0 )
            {
                OutlineCurves.Sort( ( Curve c1, Curve c2 ) => c1.PointAtNormalizedLength( 0.5 ).X.CompareTo( c2.PointAtNormalizedLength( 0.5 ).X ) );
            }

            IsProjected = false;
            // Constraint curves are shifted but not flattened.
            foreach( Curve crv in Settings.ConstraintCurves )
            {
                if( crv != null )
                {
                    Curve copy = crv.DuplicateCurve();
                    copy.Translate( 0, shiftY, 0 );
                    IsProjected = true;
                    ConstraintCurves.Add( copy );
                }
            }
            if( ConstraintCurves.Count > 0 )
            {
                ConstraintCurves.Sort( ( Curve c1, Curve c2 ) => c1.PointAtNormalizedLength( 0.5 ).X.CompareTo( c2.PointAtNormalizedLength( 0.5 ).X ) );
            }

            ProfileIndex = 0;
            foreach( Curve crv in Settings.GetProfileCurves() )
            {
                if( crv != null )
                {
                    Curve copy = crv.DuplicateCurve();
                    copy.Translate( 0, shiftY, 0 );
                    ProfileIndex = ProfileIndex + 1;
                    ProfileCurves.Add( copy );
                }
            }
            // The profiles are sorted left to right by midpoint X, which fixes which two curves
            // CollectProfileIntersections uses.
            ProfileCurves.Sort( ( Curve c1, Curve c2 ) => c1.PointAtNormalizedLength( 0.5 ).X.CompareTo( c2.PointAtNormalizedLength( 0.5 ).X ) );

            int guideCount = GuideCurves.Count + PolylineGuides.Count;
            int outlineCount = PolylineOutlines.Count + OutlineCurves.Count;
            if( guideCount > 0 && outlineCount > 0 )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Flattens a copy of the curve, and the section curve itself, onto the plane through the
        /// copy's start facing world X. At the first crossing it splits the copy and keeps the
        /// piece whose midpoint has the highest Y. The returned curve is the flattened copy even
        /// when no crossing is found.
        /// </summary>
        Curve TrimAtSection( Curve curve, Curve section )
        {
            Curve result = curve.DuplicateCurve();
            if( section != null )
            {
                Transform projectionYZ = Transform.PlanarProjection( new Plane( result.PointAtStart, Plane.WorldYZ.Normal ) );
                result.Transform( projectionYZ );
                section.Transform( projectionYZ );
                CurveIntersections events = Intersection.CurveCurve( section, result, 0.01, 0.01 );
                List<Point3d> hits = new List<Point3d>();
                foreach( IntersectionEvent x in events )
                {
                    if( x.IsPoint )
                    {
                        hits.Add( x.PointA );
                    }
                }

                if( hits.Count > 0 )
                {
                    Point3d hit = hits[ 0 ];
                    double t;
                    result.ClosestPoint( hit, out t );
                    List<Curve> pieces = new List<Curve>( result.Split( t ) );
                    pieces.Sort( ( Curve c1, Curve c2 ) => c2.PointAtNormalizedLength( 0.5 ).Y.CompareTo( c1.PointAtNormalizedLength( 0.5 ).Y ) );
                    result = pieces[ 0 ];
                }
            }
            return result;
        }


        /// <summary>
        /// Wraps each output brep as a SectionProfile with its base line, its flip flag and six
        /// corner points. It then attaches the placed points and anchor points to the breps they
        /// lie on. When the brep, base-line and mid-line counts differ, no profiles are built and
        /// an empty list is returned.
        /// </summary>
        public List<SectionProfile> BuildSectionObjects( CanopyModel model )
        {
            List<SectionProfile> blocks = new List<SectionProfile>();

            List<Curve> secondaryUnrolledX = new List<Curve>( BottomSections );
            List<Curve> secondaryUnrolledY = new List<Curve>( TopSections );

            // Only the first mid line and the first base line are stretched by 500 units at each
            // end; the rest are used as they are.
            if( secondaryUnrolledY.Count > 0 )
            {
                Curve tmp = secondaryUnrolledY[ 0 ].Extend( CurveEnd.Both, 500, CurveExtensionStyle.Line );
                secondaryUnrolledY[ 0 ] = tmp;
            }

            if( secondaryUnrolledX.Count > 0 )
            {
                Curve tmp = secondaryUnrolledX[ 0 ].Extend( CurveEnd.Both, 500, CurveExtensionStyle.Line );
                secondaryUnrolledX[ 0 ] = tmp;
            }

            List<Brep> segmentBreps = new List<Brep>( Breps );



            if( segmentBreps.Count == secondaryUnrolledX.Count && secondaryUnrolledX.Count == secondaryUnrolledY.Count )
            {
                for( int id = 0; id < segmentBreps.Count; id++ )
                {
                    SectionProfile data = new SectionProfile( segmentBreps[ id ], id == 0, id == segmentBreps.Count - 1, secondaryUnrolledX[ id ].DuplicateCurve() );
                    bool result;
                    // Reads the flag Rebuild stored on the brep; when the key is missing,
                    // TryGetBool leaves the value false.
                    segmentBreps[ id ].UserDictionary.TryGetBool( StringTable2.GetString492(), out result );
                    data.IsFlipped = result;
                    Curve midLine = secondaryUnrolledY[ id ].DuplicateCurve();

                    // The mid line is trimmed 0.1 at both ends and pulled to the first face. The
                    // pulled curve replaces it only when exactly one piece longer than 1 unit
                    // comes back.
                    midLine = midLine.Trim( CurveEnd.Both, 0.1 );

                    // baseRight is the list's own curve, not a copy, so for every index except 0
                    // the 0.01 shift also moves the curve held in BottomSections.
                    Curve baseRight = secondaryUnrolledX[ id ];
                    Curve baseLeft = secondaryUnrolledX[ id ].DuplicateCurve();
                    baseRight.Translate( 0.01, 0, 0 );
                    baseLeft.Translate( -0.01, 0, 0 );

                    Curve[] pulledMid = midLine.PullToBrepFace( segmentBreps[ id ].Faces[ 0 ], 0.1 );
                    List<Curve> longPieces = new List<Curve>();
                    for( int a = 0; a < pulledMid.Length; a++ )
                    {
                        if( pulledMid[ a ].GetLength() > 1 )
                        {
                            longPieces.Add( pulledMid[ a ] );
                        }
                    }
                    if( longPieces.Count == 1 )
                    {
                        midLine = longPieces[ 0 ];
                    }



                    Point3d midStart = new Point3d();
                    Point3d midEnd = new Point3d();
                    // When the mid line's ends lie within 0.3 of each other, its two ends are
                    // taken as the curve points nearest the bounding-box corners.
                    if( midLine.PointAtStart.DistanceTo( midLine.PointAtEnd ) < 0.3 )
                    {
                        BoundingBox box = midLine.GetBoundingBox( true );


                        midStart = box.Min;
                        midEnd = box.Max;


                        midLine.ClosestPoint( midStart, out double startT );
                        midLine.ClosestPoint( midEnd, out double endT );

                        midStart = midLine.PointAt( startT );
                        midEnd = midLine.PointAt( endT );

                    }
                    else
                    {
                        midStart = midLine.PointAtStart;
                        midEnd = midLine.PointAtEnd;
                    }




                    Curve[] pulledRight = baseRight.PullToBrepFace( segmentBreps[ id ].Faces[ 0 ], 0.01 );
                    if( pulledRight.Length == 1 )
                    {
                        baseRight = pulledRight[ 0 ];
                    }



                    Curve[] pulledLeft = baseLeft.PullToBrepFace( segmentBreps[ id ].Faces[ 0 ], 0.01 );
                    if( pulledLeft.Length == 1 )
                    {
                        baseLeft = pulledLeft[ 0 ];
                    }




                    baseRight = baseRight.Trim( CurveEnd.Both, 0.1 );
                    baseLeft = baseLeft.Trim( CurveEnd.Both, 0.1 );



                    Point3d two = midStart;
                    Point3d two2 = midEnd;
                    double maxDistance = 1;
                    ComponentIndex ci;
                    double s;
                    double t;
                    Vector3d normal;
                    // Each corner point is snapped to the input brep, searching within a distance
                    // of 1.
                    data.InputBrep.ClosestPoint( baseRight.PointAtStart, out Point3d baseRightStart, out ci, out s, out t, maxDistance, out normal );
                    data.InputBrep.ClosestPoint( baseRight.PointAtEnd, out Point3d baseRightEnd, out ci, out s, out t, maxDistance, out normal );
                    data.InputBrep.ClosestPoint( baseLeft.PointAtStart, out Point3d baseLeftStart, out ci, out s, out t, maxDistance, out normal );
                    data.InputBrep.ClosestPoint( baseLeft.PointAtEnd, out Point3d baseLeftEnd, out ci, out s, out t, maxDistance, out normal );

                    data.InputBrep.ClosestPoint( two, out two, out ci, out s, out t, maxDistance, out normal );
                    data.InputBrep.ClosestPoint( two2, out two2, out ci, out s, out t, maxDistance, out normal );

                    data.SetCornerPoints( baseRightStart, baseRightEnd, baseLeftStart, baseLeftEnd, two, two2 );


                    blocks.Add( data );


                }
            }

            // Points and Labels from ComputePoints are attached first, then the anchor points with
            // generated labels.
            AssignSelectedPoints( blocks, Points, Labels );

            AssignEndPoints( blocks, AnchorPoints );

            return blocks;
        }


        /// <summary>
        /// Gives each block every point lying within 0.1 of its input brep, along with the name at
        /// the same index when one exists. A point near a shared edge can go to several blocks, and
        /// blocks without any nearby point are left unchanged.
        /// </summary>
        void AssignSelectedPoints( List<SectionProfile> blocks, List<Point3d> points, List<string> names = null )
        {
            if( points.Count > 0 )
            {
                for( int i = 0; i < blocks.Count; i++ )
                {
                    List<Point3d> test = new List<Point3d>();
                    List<string> test2 = new List<string>();
                    for( int j = 0; j < points.Count; j++ )
                    {
                        if( blocks[ i ].InputBrep.ClosestPoint( points[ j ] ).DistanceTo( points[ j ] ) < 0.1 )
                        {
                            test.Add( points[ j ] );

                            if( names != null )

                            {
                                if( j < names.Count )
                                {
                                    test2.Add( names[ j ] );
                                }
                            }
                        }
                    }

                    if( test.Count > 0 )
                    {
                        blocks[ i ].AddPoints( test, blocks[ i ].selectedPointsKey );
                        blocks[ i ].SelectedLabels = test2;
                    }
                }
            }
        }

        /// <summary>
        /// Works like AssignSelectedPoints for the anchor points, but labels each one with a fixed
        /// prefix plus its 1-based index, so the second anchor point gets the suffix 2.
        /// </summary>
        void AssignEndPoints( List<SectionProfile> blocks, List<Point3d> points )
        {
            if( points == null || points.Count == 0 )
            {
                return;
            }

            for( int i = 0; i < blocks.Count; i++ )
            {
                List<Point3d> test = new List<Point3d>();
                List<string> test2 = new List<string>();
                for( int j = 0; j < points.Count; j++ )
                {
                    if( blocks[ i ].InputBrep.ClosestPoint( points[ j ] ).DistanceTo( points[ j ] ) < 0.1 )
                    {
                        test.Add( points[ j ] );
                        test2.Add( StringTable2.GetString705() + (j + 1) );

                    }
                }

                if( test.Count > 0 )
                {
                    blocks[ i ].AddPoints( test, blocks[ i ].endPointsKey );
                    blocks[ i ].Labels = test2;
                }
            }
        }





        /// <summary>
        /// Lays out the section profiles in stages: unroll and prepare each block, orient and
        /// spread them, turn each so its top edge points along +X, and chain the untrimmed ones. It
        /// then optionally aligns the top to topY, splits the flipped blocks off for trimming,
        /// builds panel pieces from the rest, and draws everything. When no pieces are built, the
        /// flipped blocks go to PlaceSections instead.
        /// </summary>
        public void ArrangeSections( CanopyModel model, double tolerance, List<SectionProfile> blocks, List<double> spacings, Vector3d appVec = default, double topY = double.NaN )
        {
            {
                // Every block is unrolled and given its points and curves before any move, since
                // the later stages read the unrolled geometry.
                for( int i = 0; i < blocks.Count; i++ )
                {
                    blocks[ i ].ApplyLayout( true, true );
                    blocks[ i ].UnrollAndFilter( 0.1, 0.1, 0.01 );
                    blocks[ i ].LoadPoints( true, true );
                    blocks[ i ].AssignCurvesToSegments();

                }

                Vector3d shift = new Vector3d( 0, 0, 0 );
                for( int i = 0; i < blocks.Count; i++ )
                {
                    SectionProfile block = blocks[ i ];
                    block.OrientFromTop();

                    // The shift grows with each block whose start is not trimmed, so the first
                    // such block moves 800 in X, the second 1600, and so on.
                    if( !block.StartTrimmed )
                    {
                        shift = shift + new Vector3d( 800, 0, 0 );
                        block.MoveBy( shift );
                    }



                }

                double xc = 0;

                // Rotating by xc, which is 0, leaves the reference along +X.
                Vector3d reference = new Vector3d( 1, 0, 0 );
                reference.Rotate( xc, new Vector3d( 0, 0, 1 ) );




                for( int i = 0; i < blocks.Count; i++ )
                {
                    SectionProfile block = blocks[ i ];
                    Vector3d topDirection = block.TopInnerPoint - block.TopPoint;
                    double angle = SignedAngleBetweenXY( reference, topDirection );

                    // Turning by minus the signed angle brings each block's top direction onto the
                    // reference, pivoting about its TopPoint.
                    block.RotateAbout( -angle, block.TopPoint );


                }


                for( int i = 0; i < blocks.Count; i++ )
                {
                    SectionProfile block = blocks[ i ];
                    if( block.StartTrimmed )
                    {
                        block.MoveBy( new Vector3d( 0, -1000, 0 ) + appVec );
                    }

                    // This step reads blocks[i - 1], so the first block is expected to have
                    // StartTrimmed set. Each untrimmed block is moved so its TopPoint lands 200
                    // units in X past the previous block's TopInnerPoint.
                    if( !block.StartTrimmed )
                    {
                        Point3d topPoint = blocks[ i ].TopPoint;
                        Vector3d vScale = blocks[ i - 1 ].TopInnerPoint - topPoint;

                        vScale = vScale + new Vector3d( 200, 0, 0 );
                        block.MoveBy( vScale );
                    }
                }

                // With topY given, all blocks move together so the highest point of their combined
                // output bounds sits at topY; a maximum Y of 340 and topY 500 gives a shift of
                // 160.
                if( !double.IsNaN( topY ) )
                {
                    BoundingBox boundingBox = BoundingBox.Empty;
                    foreach( SectionProfile block in blocks )
                    {
                        if( block.OutputBrep != null )
                        {
                            boundingBox.Union( block.OutputBrep.GetBoundingBox( true ) );
                        }
                    }

                    if( boundingBox.IsValid )
                    {
                        Vector3d targetShift = new Vector3d( 0, topY - boundingBox.Max.Y, 0 );
                        foreach( SectionProfile block in blocks )
                        {
                            block.MoveBy( targetShift );
                        }
                    }
                }
                List<Brep> boxedCut = new List<Brep>();
                List<SectionProfile> uncutBlocks = new List<SectionProfile>();

                List<SectionProfile> cutBlocks = new List<SectionProfile>();
                List<Curve> cutCurves = new List<Curve>();

                // Flipped blocks, whose neighbouring components were both trimmed, are kept apart
                // for trimming and are not fed to the panel builder.
                for( int i = 0; i < blocks.Count; i++ )
                {
                    if( blocks[ i ].IsFlipped )
                    {
                        cutBlocks.Add( blocks[ i ] );

                        if( blocks[ i ].LeftCurve() != null )
                        {
                            cutCurves.Add( blocks[ i ].LeftCurve() );
                        }

                        if( blocks[ i ].SectionCurves().Count > 0 )
                        {
                            cutCurves.AddRange( blocks[ i ].SectionCurves() );
                        }
                    }
                    else
                    {
                        uncutBlocks.Add( blocks[ i ] );
                    }
                }

                PanelBuilder panelBuilder = new PanelBuilder( uncutBlocks, tolerance, false );
                panelBuilder.SetSpacings( new List<double>( spacings ) );


                List<CurveNetworkBuilder> containerLines = new List<CurveNetworkBuilder>();


                // Pieces are built only when model.MiddleStrut2 is final, with two per spacing
                // plus one; three spacings give 7 pieces.
                if( model.MiddleStrut2.IsFinal )
                {
                    int pieceCount = 0;
                    pieceCount = spacings.Count * 2 + 1;


                    panelBuilder.BuildPieces( pieceCount );

                    containerLines.AddRange( panelBuilder.GetPieces() );
                }


                BoundingBox secondaryBBox = new BoundingBox();
                // Accumulates the bounds of the first joined brep of neighbouring pieces, skipping
                // any pair where either piece has no brep.
                for( int cc = 1; cc < containerLines.Count; cc++ )
                {
                    if( containerLines[ cc - 1 ].JoinedBreps.Count > 0 && containerLines[ cc ].JoinedBreps.Count > 0 )
                    {
                        BoundingBox bBoxA = containerLines[ cc - 1 ].JoinedBreps[ 0 ].GetBoundingBox( true );
                        BoundingBox bBoxB = containerLines[ cc ].JoinedBreps[ 0 ].GetBoundingBox( true );
                        bBoxB.Union( bBoxA );


                        if( cc > 1 )
                        {
                            bBoxB.Union( secondaryBBox );
                        }

                        secondaryBBox = bBoxB;
                    }
                }


                bool hasContainerLines = false;


                if( containerLines.Count > 0 )
                {
                    hasContainerLines = true;
                }





                // gapX is the X distance from the piece bounds' minimum corner to the right edge
                // of the last flipped block; with 2400 and 500 it is 1900, and Translate3 is given
                // 2000.
                if( cutBlocks.Count > 0 && containerLines.Count > 0 )
                {
                    Point3d cutCorner = cutBlocks[ cutBlocks.Count - 1 ].OutputBrep.GetBoundingBox( true ).PointAt( 1, 0, 0 );

                    Point3d piecesCorner = secondaryBBox.PointAt( 0, 0, 0 );

                    double gapX = cutCorner.X - piecesCorner.X;
                    for( int i = 0; i < containerLines.Count; i++ )
                    {
                        containerLines[ i ].Translate3( gapX + 100, 0 );
                    }



                }

                // Only the first flipped block is trimmed. It uses its LeftCurve when present,
                // otherwise its section curves joined, or the single section curve.
                if( cutBlocks.Count > 0 )
                {
                    Brep firstBrep = cutBlocks[ 0 ].OutputBrep;


                    Curve cutCurve = cutBlocks[ 0 ].LeftCurve();
                    if( cutBlocks[ 0 ].LeftCurve() == null && cutBlocks[ 0 ].SectionCurves().Count > 0 )
                    {
                        if( cutBlocks[ 0 ].SectionCurves().Count > 1 )
                        {
                            Curve[] joined = Curve.JoinCurves( cutBlocks[ 0 ].SectionCurves() );

                            if( joined.Length > 0 )
                            {
                                cutCurve = joined[ 0 ];

                            }
                        }
                        else
                        {
                            cutCurve = cutBlocks[ 0 ].SectionCurves()[ 0 ].DuplicateCurve();
                        }


                    }

                    Brep segment = TrimBrepWithOpenCurve( firstBrep, cutCurve );





                    cutBlocks[ 0 ].OutputBrep = segment.DuplicateBrep();
                }




                // Each piece's naked edges are joined into one curve, drawn, and used to trim a
                // cleaned copy of the piece's first joined brep, which then replaces it.
                if( hasContainerLines )
                {
                    for( int i = 0; i < containerLines.Count; i++ )
                    {
                        if( containerLines[ i ].JoinedBreps.Count > 0 )
                        {
                            List<Curve> tempCurves = new List<Curve>();
                            tempCurves.AddRange( containerLines[ i ].NakedEdges );

                            Curve helpingCurve = JoinToSingleCurve( tempCurves );

                            Brep joinedBrep = containerLines[ i ].JoinedBreps[ 0 ].DuplicateBrep();


                            DrawCurve( Color.Blue, helpingCurve, StringTable2.GetString474() );



                            joinedBrep.JoinNakedEdges( 0.1 );
                            joinedBrep.CullUnusedEdges();
                            joinedBrep.CullUnusedFaces();
                            joinedBrep.Compact();
                            joinedBrep.Repair( 0.1 );

                            Brep trimmed = TrimBrepWithOpenCurve( joinedBrep, helpingCurve );

                            containerLines[ i ].JoinedBreps[ 0 ] = trimmed.DuplicateBrep();

                        }
                    }
                }



                List<Point3d> selectedPoints = new List<Point3d>();
                for( int i = 0; i < cutBlocks.Count; i++ )
                {
                    boxedCut.Add( cutBlocks[ i ].OutputBrep );

                    if( cutBlocks[ i ].SelectedPoints.Count > 0 )
                    {
                        selectedPoints.AddRange( cutBlocks[ i ].SelectedPoints );
                    }
                }

                DrawBreps( Color.Red, cutCurves, StringTable2.GetString474() );
                DrawBreps( Color.White, boxedCut, StringTable2.GetString474() );
                DrawBreps( Color.White, containerLines, StringTable2.GetString474() );
                DrawBreps( Color.Blue, selectedPoints, StringTable2.GetString474() );
                // Without pieces, the flipped blocks are laid out by PlaceSections and then given
                // their points again at their new positions.
                if( !hasContainerLines )
                {
                    PlaceSections( cutBlocks );

                    AssignSelectedPoints( cutBlocks, Points, Labels );
                }
            }
        }


        /// <summary>
        /// Draws copies of the blocks, shifted 3500 in X, chained end to end as one outline with
        /// their points and labels. The outline is extended, closed, labelled with the document
        /// name and, when offsetDistance is positive, offset to both sides. The originals are not
        /// changed.
        /// </summary>
        void DrawOutline( List<SectionProfile> blocks, double extension, double offsetDistance )
        {

            double shiftX = 3500;
            List<SectionProfile> copies = new List<SectionProfile>();


            for( int i = 0; i < blocks.Count; i++ )
            {
                SectionProfile block = new SectionProfile( blocks[ i ].OutputBrep.DuplicateBrep(), blocks[ i ].StartTrimmed, blocks[ i ].EndTrimmed, null );
                block.IsFlipped = blocks[ i ].IsFlipped;

                block.SelectedPoints = new List<Point3d>( blocks[ i ].SelectedPoints );
                block.SelectedLabels = new List<string>( blocks[ i ].SelectedLabels );
                block.EndPoints = new List<Point3d>( blocks[ i ].EndPoints );
                block.Labels = new List<string>( blocks[ i ].Labels );

                block.Curves = new List<Curve>();
                for( int j = 0; j < blocks[ i ].Curves.Count; j++ )
                {
                    block.Curves.Add( blocks[ i ].Curves[ j ].DuplicateCurve() );

                }

                copies.Add( block );
            }


            bool hasContainerLines = true;
            List<Point3d> selectedPoints = new List<Point3d>();
            List<string> selectedLabels = new List<string>();

            List<Point3d> endPoints = new List<Point3d>();
            List<string> endLabels = new List<string>();

            for( int i = 0; i < copies.Count; i++ )
            {
                copies[ i ].MoveBy( new Vector3d( shiftX, 0, 0 ) );
                // Each copy needs at least four curves, because the alignment steps read Curves[0]
                // and Curves[2]; if any copy has fewer, nothing is drawn.
                if( copies[ i ].Curves.Count < 4 )
                {
                    hasContainerLines = false;
                }
            }

            if( hasContainerLines )
            {
                // AlignSections must come first, since it orients Curves[0] and Curves[2] left to
                // right, which AlignSectionCurves relies on.
                AlignSections( copies );



                List<Curve> outline = AlignSectionCurves( copies );



                for( int i = 0; i < copies.Count; i++ )
                {

                    selectedPoints.AddRange( copies[ i ].SelectedPoints );
                    selectedLabels.AddRange( copies[ i ].SelectedLabels );

                    endPoints.AddRange( copies[ i ].EndPoints );
                    endLabels.AddRange( copies[ i ].Labels );
                }

                DrawCurve( Color.FromArgb( 255, 0, 255, 0 ), outline[ 1 ], StringTable2.GetString474() );
                DrawCurve( Color.FromArgb( 255, 0, 255, 0 ), outline[ 3 ], StringTable2.GetString474() );
                DrawBreps( Color.White, selectedPoints, StringTable2.GetString474() );
                DrawTextAtPoints( selectedPoints, selectedLabels, StringTable2.GetString474() );


                if( endPoints.Count > 0 )
                {
                    DrawBreps( Color.White, endPoints, StringTable2.GetString474() );
                    DrawTextAtPoints( endPoints, endLabels, StringTable2.GetString474() );
                }


                // The extended sides and closing lines are joined at a tolerance of 0.01, and the
                // first joined curve is used as the outline.
                Curve[] joined = Curve.JoinCurves( ExtendOutline( outline, extension ), 0.01 );

                Curve root = null;

                if( joined.Length > 0 )
                {
                    root = joined[ 0 ];


                    DrawCurve( Color.Red, root, StringTable2.GetString474() );




                    {
                        string texte = GetDocumentShortName();
                        DrawTextInBox( root.GetBoundingBox( true ), texte + StringTable2.GetString706(), StringTable2.GetString474() );
                    }


                    BrepEdgeOffsetter offsetter = new BrepEdgeOffsetter();

                    List<Curve> core = new List<Curve>();

                    // An exception from the offset step is caught and dropped, so the outline and
                    // text already drawn remain.
                    try
                    {
                        if( offsetDistance > 0 )
                        {
                            core = offsetter.OffsetBothSides( root, offsetDistance );


                            DrawBreps( Color.FromArgb( 255, 0, 255, 0 ), core, StringTable2.GetString474() );
                        }


                    }
                    catch
                    {


                    }
                }


            }


        }

        List<Curve> ExtendOutline( List<Curve> outline, double extension )
        {
            List<Curve> result = new List<Curve>();

            double startExtension = outline[ 1 ].GetLength() / 4.0;
            double endExtension = outline[ 3 ].GetLength() / 4.0;

            startExtension = startExtension + extension;
            endExtension = endExtension + extension;

            Curve firstSide = outline[ 0 ].DuplicateCurve();
            Curve secondSide = outline[ 2 ].DuplicateCurve();


            if( firstSide.PointAtStart.X > firstSide.PointAtEnd.X )
            {
                firstSide.Reverse();
            }

            if( secondSide.PointAtStart.X > secondSide.PointAtEnd.X )
            {
                secondSide.Reverse();
            }

            firstSide = firstSide.Extend( CurveEnd.Start, startExtension, CurveExtensionStyle.Line );
            firstSide = firstSide.Extend( CurveEnd.End, endExtension, CurveExtensionStyle.Line );


            secondSide = secondSide.Extend( CurveEnd.Start, startExtension, CurveExtensionStyle.Line );
            secondSide = secondSide.Extend( CurveEnd.End, endExtension, CurveExtensionStyle.Line );

            Curve startLine = new LineCurve( firstSide.PointAtStart, secondSide.PointAtStart );
            Curve endLine = new LineCurve( firstSide.PointAtEnd, secondSide.PointAtEnd );

            result.Add( firstSide );
            result.Add( startLine );
            result.Add( secondSide );
            result.Add( endLine );

            return result;
        }


        /// <summary>
        /// Shifts each block's Curves[0] and Curves[2] in Y only, so each starts at the Y where the
        /// previous block's matching curve ends. The chain is built in order, so each block is
        /// matched to its already-shifted neighbour. It then returns the joined first sides, a
        /// start line, the joined second sides and an end line, in loop order.
        /// </summary>
        List<Curve> AlignSectionCurves( List<SectionProfile> blocks )
        {
            List<Curve> outline= new List<Curve>();



            for ( int i = 1; i < blocks.Count; i++)
            {



                double firstShift = blocks[i - 1].Curves[0].PointAtEnd.Y - blocks[i].Curves[0].PointAtStart.Y;
                blocks[i].Curves[0].Translate(new Vector3d(0, firstShift, 0));



                double secondShift = blocks[i - 1].Curves[2].PointAtEnd.Y - blocks[i].Curves[2].PointAtStart.Y;
                blocks[i].Curves[2].Translate(new Vector3d(0, secondShift, 0));
            }




            List<Curve> firstSides = new List<Curve>();
            List<Curve> secondSides = new List<Curve>();
            for ( int i = 0; i < blocks.Count; i++)
            {
                firstSides.Add(blocks[i].Curves[0]);
                secondSides.Add(blocks[i].Curves[2]);
            }
            

            if( firstSides.Count > 0)
            {
                // The closing lines are built from the first and last curves before joining, and
                // are added even if a side fails to join, which then shortens the list.
                Curve startLine = new LineCurve(firstSides[0].PointAtStart, secondSides[0].PointAtStart);

                Curve endLine = new LineCurve(firstSides[firstSides.Count - 1].PointAtEnd, secondSides[secondSides.Count - 1].PointAtEnd);


                Curve[] joinedFirst = Curve.JoinCurves(firstSides, 0.01);
                Curve[] joinedSecond = Curve.JoinCurves(secondSides, 0.01);


                if (joinedFirst.Length > 0 )
                {
                    outline.Add(joinedFirst[0]);
                }

                outline.Add(startLine);

                if ( joinedSecond.Length > 0)
                {
                    outline.Add(joinedSecond[0]);
                }

                outline.Add(endLine);



            }

            return outline;
        }



        /// <summary>
        /// Orients each block's Curves[0] and Curves[2] toward increasing X, then moves each whole
        /// block in X so its Curves[0] starts where the previous block's Curves[0] ends.
        /// </summary>
        void AlignSections( List<SectionProfile> blocks )
        {
            for( int i = 0; i < blocks.Count; i++ )
            {
                if( blocks[ i ].Curves[ 0 ].PointAtStart.X > blocks[ i ].Curves[ 0 ].PointAtEnd.X )
                {
                    blocks[ i ].Curves[ 0 ].Reverse();
                }
            }

            for( int i = 0; i < blocks.Count; i++ )
            {
                if( blocks[ i ].Curves[ 2 ].PointAtStart.X > blocks[ i ].Curves[ 2 ].PointAtEnd.X )
                {
                    blocks[ i ].Curves[ 2 ].Reverse();
                }
            }



            for( int i = 1; i < blocks.Count; i++ )
            {
                double shiftX = blocks[ i - 1 ].Curves[ 0 ].PointAtEnd.X - blocks[ i ].Curves[ 0 ].PointAtStart.X;
                blocks[ i ].MoveBy( new Vector3d( shiftX, 0, 0 ) );
            }
        }

        /// <summary>
        /// Moves each block 3000 in X and offsets its source curves through a BrepEdgeOffsetter,
        /// then draws the joined and offset curves, points, labels and a numbered title. It also
        /// sets the block's indices from Rows and Columns and collects outline points. Only the
        /// first block gets the fixed Thickness offset, the Layers divisions and the first-block
        /// flag in ResetCurves.
        /// </summary>
        void PlaceSections( List<SectionProfile> blocks )
        {

            List<Point3d> allPoints = new List<Point3d>();

            for( int i = 0; i < blocks.Count; i++ )
            {
                blocks[ i ].MoveBy( new Vector3d( 3000, 0, 0 ) );



                BrepEdgeOffsetter carrier = new BrepEdgeOffsetter();



                if( i == 0 )
                    carrier.UseFixedOffset = true;

                if( i == 0 )
                {
                    carrier.FixedOffset = Thickness();
                }

                // The block is cast to CurveSequenceBuilder for the offsetter; Scale, Offset and
                // 100 are passed as its remaining arguments.
                carrier.OffsetSourceCurves( (CurveSequenceBuilder)blocks[ i ], Scale(), Offset(), 100 );

                DrawBreps( Color.LightGreen, carrier.JoinedCurves, StringTable2.GetString474() );

                DrawBreps( Color.Red, carrier.ResultCurves, StringTable2.GetString474() );


                DrawBreps( Color.Blue, blocks[ i ].SelectedPoints, StringTable2.GetString474() );

                DrawTextAtPoints( blocks[ i ].SelectedPoints, blocks[ i ].SelectedLabels, StringTable2.GetString474() );


                if( blocks[ i ].EndPoints.Count > 0 )
                {
                    DrawBreps( Color.Blue, blocks[ i ].EndPoints, StringTable2.GetString474() );
                    DrawTextAtPoints( blocks[ i ].EndPoints, blocks[ i ].Labels, StringTable2.GetString474() );

                }


                if( carrier.ResultCurves.Count > 0 )
                {
                    string texte = GetDocumentShortName();

                    BoundingBox boundingBox = BoundingBox.Empty;
                    foreach( Curve entity in carrier.ResultCurves )
                    {
                        boundingBox.Union( entity.GetBoundingBox( true ) );
                    }

                    BoundingBox bb = boundingBox;



                    // The title uses a 1-based index, so the first block is labelled with 1.
                    DrawTextInBox( bb, texte + StringTable2.GetString707() + (i + 1), StringTable2.GetString474() );
                }



                blocks[ i ].StartIndex = Rows();
                blocks[ i ].EndIndex = Columns();

                if( i == 0 )
                {
                    blocks[ i ].Divisions = Layers();
                }

                blocks[i].ResetCurves(i==0);

                allPoints.AddRange( blocks[ i ].BuildOutlinePoints() );
            }

            // Points from neighbouring blocks can coincide, so duplicates are culled before
            // drawing.
            allPoints = CullDuplicatePoints( allPoints );



            DrawBreps( Color.LightGreen, allPoints, StringTable2.GetString474() );


        }



        #endregion
    }
}
