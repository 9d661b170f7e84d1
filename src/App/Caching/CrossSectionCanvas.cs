/*
 * Stores drawn curves as profiles measured against one of the model's edge curves, keeps them in
 * the active Rhino document's string table, and rebuilds them into geometry when asked.
 * TryAddColoredCurve samples a world curve and records each sample as a fraction of length along
 * the edge plus a sideways offset. Redraw rebuilds every profile with BuildCurve, mirrors the
 * results, and adds curves mapped through CanopyGrid. It fills the preview conduit and can bake
 * the curves onto a layer, recording their GUIDs in document strings. The cached list is tied to
 * the active document's runtime serial number, so public entry points call EnsureCurvesSynced
 * first and reload when the active document changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using App.Resources;
using Canopy;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace App.Caching;

/// <summary>
/// Holds one in-memory list of profiles for the active document; each method that changes it writes
/// the whole list back to the document afterwards.
/// </summary>
public class CanopyCanvas : CurveHelper
{
    private const string ObjectCurvesSectionKey = "CanopyCanvasCurves";
    private const string ObjectBakedSectionKey = "CanopyCanvasBaked";
    private const string CanvasLayerName = "Canopy canvas";
    /// <summary>
    /// Samples within this many model units of the previously kept sample are merged by
    /// CollapseSamples when a source curve is sampled.
    /// </summary>
    private const double RawMirrorMergeDistance = 1.0;
    /// <summary>
    /// Smooth source curves get round(length / SampleSpacing) samples, clamped to this range:
    /// length 500 gives 50, length 100 gives 10 raised to 24, and length 5000 gives 500 cut to 200.
    /// </summary>
    private const int MinimumRawSamples = 24;
    /// <summary>
    /// Also caps how many tangent discontinuities ArcFractionsForDistinctCurvatureJunctions
    /// collects.
    /// </summary>
    private const int MaximumRawSamples = 200;
    private const double SampleSpacing = 10.0;
    /// <summary>
    /// Runtime serial of the document the cached list was loaded from; 0 stands for no active
    /// document.
    /// </summary>
    private uint _runtimeSerialNumber;
    /// <summary>
    /// Set once a load has happened, so an unloaded cache can be told apart from a load with no
    /// document, where the serial is 0.
    /// </summary>
    private bool _runtimeSerialKnown;

    private const string DebugFolder = "Canopy canvas debug";
    private const string DiagnosticsSection = "CanopyCanvasDiagnostics";

    private bool _enabled = true;
    public bool IsEnabled() => _enabled;

    /// <summary>
    /// Setter overload; Refresh passes this flag as the bake argument to Redraw, so it decides
    /// whether curves are also written into the document.
    /// </summary>
    public void IsEnabled(bool e) => _enabled = e;

    private List<ColorProfile> _curves = new List<ColorProfile>();

    /// <summary>
    /// Returns the live list rather than a copy; edits made through it are not stored until
    /// SaveToDocument runs, and they are lost if a reload replaces the list.
    /// </summary>
    public List<ColorProfile> Curves()
    {
        EnsureCurvesSynced();
        return _curves;
    }

    public CanopyCanvas() => EnsureCurvesSynced();

    /// <summary>
    /// Reloads only when the active document's serial differs from the cached one, so switching
    /// documents swaps the list. Any unsaved in-memory edits are discarded on reload.
    /// </summary>
    private void EnsureCurvesSynced()
    {
        uint rt = RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0;
        if (_runtimeSerialKnown && rt == _runtimeSerialNumber)
        {
            return;
        }
        LoadFromDocument();
    }

    /// <summary>Reloads curve data from document storage (e.g. after undo).</summary>
    public void LoadFromDocument()
    {
        // Replaces the list object, so a list obtained earlier from Curves() no longer reflects
        // the cache after this call.
        _curves = new List<ColorProfile>();
        var doc = RhinoDoc.ActiveDoc;
        // The serial is recorded even when there is no document, so later syncs with no document
        // skip the reload.
        _runtimeSerialNumber = doc?.RuntimeSerialNumber ?? 0;
        _runtimeSerialKnown = true;

        if (doc == null)
        {
            return;
        }

        int omittedDeserialize = 0;
        // Keys are ordered by their numeric suffix, because plain string order would put slot 10
        // before slot 2. Keys without a numeric suffix sort last, and OrderBy keeps ties in table
        // order.
        foreach (
            string key in doc.Strings.GetEntryNames(StringTable2.GetString718()).OrderBy(CurveSlotOrdinalFromKey).ToList()
        )
        {
            // Parse returns null on failure; only failures it flags as total are counted, and
            // other null results are skipped without a message.
            var item = ColorProfile.Parse(
                doc.Strings.GetValue(StringTable2.GetString718(), key),
                out bool totalFailureJsonRoot
            );
            if (item != null)
            {
                _curves.Add(item);
            }
            else if (totalFailureJsonRoot)
            {
                omittedDeserialize++;
            }
        }

        // After reporting the count, resaving rewrites storage from the entries that did parse, so
        // the unreadable ones are dropped from the document.
        if (omittedDeserialize > 0)
        {
            RhinoApp.WriteLine(
                StringTable2.GetString719() + omittedDeserialize + StringTable2.GetString720()
                + StringTable2.GetString721()
            );
            SaveToDocument();
        }
    }

    /// <summary>Extracts the number after the last dash of a slot key for stable ordering after sorting strings.</summary>
    private static int CurveSlotOrdinalFromKey(string key)
    {
        // For example "slot-12" yields 12, while "slot" or "slot-x" yields int.MaxValue so the key
        // goes to the end.
        var dash = key.LastIndexOf('-');
        if (dash >= 0 && int.TryParse(key.Substring(dash + 1), out int parsed))
        {
            return parsed;
        }

        return int.MaxValue;
    }

    /// <summary>
    /// Deletes every entry in the section, then writes one entry per profile keyed by its list
    /// index. Slots are therefore always renumbered 0..n-1, and removing a profile shifts the keys
    /// of all later ones. LoadFromDocument recovers this order through CurveSlotOrdinalFromKey.
    /// </summary>
    public void SaveToDocument()
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return;
        }
        foreach (string key in doc.Strings.GetEntryNames(StringTable2.GetString718()))
        {
            doc.Strings.Delete(StringTable2.GetString718(), key);
        }

        for (int i = 0; i < _curves.Count; i++)
        {
            doc.Strings.SetString(StringTable2.GetString718(), StringTable2.GetString490() + i.ToString(), _curves[i].Serialize());
        }
    }

    /// <summary>Removes one curve and resaves remaining slots. Returns false if index is invalid.</summary>
    public bool RemoveCurveAt(int index, Canopy.CanopyModel model, PreviewConduit conduit)
    {
        // Syncing comes before the bounds check so the index refers to the list of the current
        // active document.
        EnsureCurvesSynced();
        if (index < 0 || index >= _curves.Count)
        {
            return false;
        }
        _curves.RemoveAt(index);
        SaveToDocument();
        // Redraws with baking decided by IsEnabled, so baked geometry only updates when the canvas
        // is enabled.
        Refresh(model, conduit);
        return true;
    }

    /// <summary>
    /// Removes all drawn canvas curves (document slots + baked geometry) and redraws.
    /// Optional <paramref name="conduit"/> clears its preview curves too when provided.
    /// </summary>
    public void Clear2(PreviewConduit conduit = null)
    {
        // Unlike Refresh, this clears baked geometry whether or not the canvas is enabled.
        EnsureCurvesSynced();
        _curves.Clear();
        SaveToDocument();
        ClearBakedCanvasGeometry();
        if (conduit != null)
        {
            conduit.PatternedPolylines().Clear();
            conduit.Polylines().Clear();
        }
        RhinoDoc.ActiveDoc?.Views.Redraw();
    }

    /// <summary>
    /// Curves added through this overload are stored with DarkOrange as their colour.
    /// </summary>
    public bool TryAddCurve(Curve modelCurve, CanopyAnchor view, Canopy.CanopyModel model, out string err)
    {
        return TryAddColoredCurve(modelCurve, view, model, Color.DarkOrange, out err);
    }

    /// <param name="curveColor">Display color stored with the curve.</param>
    public bool TryAddColoredCurve(
        Curve modelCurve,
        CanopyAnchor view,
        Canopy.CanopyModel model,
        Color curveColor,
        out string err
    )
    {
        EnsureCurvesSynced();

        err = null;
        if (modelCurve == null)
        {
            err = StringTable2.GetString722();
            return false;
        }

        if (model == null || !model.IsComplete())
        {
            err = StringTable2.GetString723();
            return false;
        }

        // The profile's coordinates are measured against the edge chosen by the view anchor;
        // BuildCurve later looks up the same edge through the stored Mode.
        Curve poleCurve = model.GetEdge(view);
        if (poleCurve == null)
        {
            err = StringTable2.GetString724();
            return false;
        }

        // A curve whose bounding-box centre lies on the far side of the model frame from the model
        // centre is mirrored first, so stored profiles describe the model-centre side. Redraw adds
        // the mirror image back.
        Curve sourceModelCurve = NearToSymmetryAxis(modelCurve, model);
        // Polyline sources are sampled only at their start, kinks and end, and they are stored
        // with IsReversed set, which later forces a polyline rebuild in CurveFromPoints.
        bool isPolylineSource = sourceModelCurve.TryGetPolyline(out Polyline sourcePolyline);
        List<SamplePoint> samples = Samples(sourceModelCurve, isPolylineSource);
        if (samples.Count < 2)
        {
            err = StringTable2.GetString725();
            return false;
        }

        double poleLength = poleCurve.GetLength();
        if (poleLength <= RhinoMath.ZeroTolerance)
        {
            err = StringTable2.GetString726();
            return false;
        }

        ColorProfile data = new ColorProfile();
        data.Mode = view;
        // A closed source sets IsMirrored, which makes CurveFromPoints close the rebuilt path
        // again.
        data.IsMirrored = sourceModelCurve.IsClosed;
        data.IsReversed = isPolylineSource;
        // Degree-1 sources store 1 and everything else stores 3; CurveFromPoints treats 1 or less
        // as a polyline request.
        data.Segments(sourceModelCurve.Degree <= 1 ? 1 : 3);
        data.Argb = curveColor.ToArgb();

        foreach (SamplePoint sample in samples)
        {
            Point3d worldFromSource = sample.Position;
            // The sample is dropped to Z=0 before projection, so the curve's height plays no part
            // in what is stored.
            Point3d worldPoint = new(worldFromSource.X, worldFromSource.Y, 0);
            // Samples without a closest point or without a usable frame are skipped; only the
            // final point count can make the add fail.
            if (!poleCurve.ClosestPoint(worldPoint, out double poleT))
            {
                continue;
            }

            Point3d curvePoint = poleCurve.PointAt(poleT);
            if (!TrySectionFrame(poleCurve, poleT, out Vector3d globalInward))
            {
                continue;
            }

            // The position along the edge is arc length from the edge start to the closest point
            // divided by the edge length. For example, 50 along an edge 200 long gives 0.25. The
            // clamp absorbs rounding just outside 0..1.
            double along = poleCurve.GetLength(new Interval(poleCurve.Domain.T0, poleT)) / poleLength;
            along = Math.Min(1, Math.Max(0, along));

            // Signed horizontal offset along the left-hand normal of the edge direction; points to
            // the left of the edge are positive.
            double poleInward = (worldPoint - curvePoint) * globalInward;

            double storedInward;
            if (view == CanopyAnchor.Side)
            {
                // In Side mode the offset is stored as a fraction of the cross width at that edge
                // point. For example, an offset of 30 with distances 40 and 80 to EdgeA and EdgeC
                // gives 30/120 = 0.25. A width near zero stores 0.
                double width = CrossWidth(curvePoint, model);
                storedInward = width > 1e-6 ? poleInward / width : 0;
            }
            else
            {
                storedInward = poleInward;
            }

            // The sample's break flag goes into the point's third field, which CurveFramePoints
            // reads back as Smooth and turns into SamplePoint.IsBreak.
            data.Points.Add(new ColorProfile.CurvePoint(along, storedInward, sample.IsBreak));
        }

        if (data.Points.Count < 2)
        {
            err = StringTable2.GetString727();
            return false;
        }

        // The profile is saved but not drawn; the caller has to call Refresh or Redraw to see it.
        _curves.Add(data);
        SaveToDocument();
        return true;
    }

    public int Refresh(Canopy.CanopyModel model, PreviewConduit conduit) => Redraw(model, conduit, IsEnabled());

    /// <param name="bake">When true, the curves are also baked onto the canvas layer.</param>
    public int Redraw(Canopy.CanopyModel model, PreviewConduit conduit, bool bake)
    {
        EnsureCurvesSynced();
        // Previews are cleared before any early return, so stale curves disappear even when
        // nothing can be rebuilt.
        if (conduit != null)
        {
            conduit.PatternedPolylines().Clear();
            conduit.Polylines().Clear();
        }

        if (_curves.Count == 0)
        {
            // With no profiles left, old baked geometry is removed only when baking is requested.
            if (bake)
            {
                ClearBakedCanvasGeometry();
            }
            if (conduit != null)
            {
                conduit.Enabled = true;
            }
            RhinoDoc.ActiveDoc?.Views.Redraw();

            return 0;
        }

        // An incomplete model leaves the previews empty and any baked geometry untouched, and
        // reports 0 built curves.
        if (model == null || !model.IsComplete())
        {
            RhinoApp.WriteLine(StringTable2.GetString728());
            RhinoDoc.ActiveDoc?.Views.Redraw();
            return 0;
        }

        var merged = new List<KeyValuePair<Curve, Color>>();
        foreach (ColorProfile item in _curves)
        {
            // Profiles that fail to rebuild are left out of previews and baking.
            Curve c = BuildCurve(item, model);
            if (c != null)
            {
                Color color = Color.FromArgb(item.Argb);
                merged.Add(new KeyValuePair<Curve, Color>(c, color));
            }
        }

        // Both counts are taken before mirroring. The return value counts only the rebuilt
        // originals: with 3 profiles of which 1 fails, merged holds 2, then 4 after mirroring, and
        // 2 is returned.
        int directionalMergedCount = merged.Count;
        int directionalCurveCount = merged.Count;
        if (model.Frame.IsValid)
        {
            Transform mirror = Transform.Mirror(model.Frame);
            // The loop bound is fixed before copies are appended, so each original is mirrored
            // once and copies are never mirrored again.
            for (int i = 0; i < directionalCurveCount; i++)
            {
                Curve mirrored = merged[i].Key.DuplicateCurve();
                mirrored.Transform(mirror);
                merged.Add(new KeyValuePair<Curve, Color>(mirrored, merged[i].Value));
            }
        }

        // Grid-mapped curves go to the plain polyline list, while the rebuilt model curves go to
        // the patterned list.
        List<KeyValuePair<Curve, Color>> rimCurves = MergedMeasurementCurves(model);
        if (conduit != null)
        {
            foreach (KeyValuePair<Curve, Color> entry in merged)
            {
                conduit.PatternedPolylines().Add(new TessellatedCurve(entry.Key, entry.Value));
            }
            foreach (KeyValuePair<Curve, Color> entry in rimCurves)
            {
                conduit.Polylines().Add(new TessellatedCurve(entry.Key, entry.Value));
            }
            conduit.Enabled = true;
        }

        if (bake)
        {
            // Only the model curves and their mirrors are baked; the grid-mapped curves are shown
            // as previews only.
            UpdateRawMergedArrows(merged);
        }
        RhinoDoc.ActiveDoc?.Views.Redraw();
        RhinoApp.WriteLine(
            StringTable2.GetString729() + directionalMergedCount + StringTable2.GetString595() + _curves.Count
            + StringTable2.GetString730() + merged.Count + StringTable2.GetString731()
        );

        return directionalMergedCount;
    }

    /// <summary>
    /// Builds one grid-mapped curve per profile with a shared CanopyGrid, then mirrors them across
    /// MirrorPlane rather than the model frame. Returns an empty list when edges are missing or the
    /// grid cannot be sampled.
    /// </summary>
    private List<KeyValuePair<Curve, Color>> MergedMeasurementCurves(Canopy.CanopyModel model)
    {
        var merged = new List<KeyValuePair<Curve, Color>>();
        if (model == null || !model.HasAllEdges())
        {
            return merged;
        }

        var poleFrame = new CanopyGrid(model);
        if (!poleFrame.IsValid())
        {
            return merged;
        }

        foreach (ColorProfile item in _curves)
        {
            Curve c = BuildGridCurve(item, model, poleFrame);
            if (c == null)
            {
                continue;
            }

            var rimColour = Color.FromArgb(item.Argb);
            merged.Add(new KeyValuePair<Curve, Color>(c, rimColour));
        }

        Plane mirrorPlane = MirrorPlane(model);
        if (mirrorPlane.IsValid)
        {
            Transform mirror = Transform.Mirror(mirrorPlane);
            int byCount = merged.Count;
            for (int i = 0; i < byCount; i++)
            {
                Curve mirrored = merged[i].Key.DuplicateCurve();
                mirrored.Transform(mirror);
                merged.Add(new KeyValuePair<Curve, Color>(mirrored, merged[i].Value));
            }
        }

        return merged;
    }

    /// <summary>
    /// Returns a plane through the start of EdgeD with the X axis as its normal, so mirroring flips
    /// X about that point. It returns Plane.Unset when the patches already extend past that X on
    /// both sides by more than the tolerance. For example, a bounding-box diagonal of 500 gives a
    /// tolerance of 5; patches spanning X from -100 to 300 around an origin at X=0 get no mirror
    /// plane, while patches spanning 0 to 300 do.
    /// </summary>
    private static Plane MirrorPlane(Canopy.CanopyModel model)
    {
        Curve axis = model.EdgeD();
        if (axis == null)
        {
            return Plane.Unset;
        }

        BoundingBox bounds = BoundingBox.Empty;
        foreach (Brep brep in model.Patches)
        {
            if (brep != null)
            {
                bounds.Union(brep.GetBoundingBox(true));
            }
        }

        if (!bounds.IsValid)
        {
            return Plane.Unset;
        }

        Point3d origin = axis.PointAtStart;
        double tolerance = Math.Max(1, bounds.Diagonal.Length * .01);
        if (bounds.Min.X < origin.X - tolerance && bounds.Max.X > origin.X + tolerance)
        {
            return Plane.Unset;
        }

        return new Plane(origin, Vector3d.XAxis);
    }

    /// <summary>
    /// Returns null when the profile's edge is missing, or when fewer than two points survive
    /// rebuilding and collapsing.
    /// </summary>
    public Curve BuildCurve(ColorProfile item, Canopy.CanopyModel model)
    {
        List<SamplePoint> pts = CurveFramePoints(item, model);
        return pts == null ? null : CurveFromPoints(pts, item);
    }

    /// <summary>
    /// Inverts the mapping in TryAddColoredCurve. Each stored fraction becomes an edge parameter by
    /// normalized length, and the point is the edge point moved along the horizontal inward normal
    /// by the stored offset. In Side mode that offset is first multiplied by the cross width at the
    /// edge point. Points whose parameter or frame cannot be found are skipped.
    /// </summary>
    private List<SamplePoint> CurveFramePoints(ColorProfile item, Canopy.CanopyModel model)
    {
        Curve poleCurve = model.GetEdge(item.Mode);
        if (poleCurve == null || item.Points.Count < 2)
        {
            return null;
        }

        var framePoints = new List<SamplePoint>();
        foreach (ColorProfile.CurvePoint cp in item.Points)
        {
            double a = Math.Min(1, Math.Max(0, cp.X));
            if (!poleCurve.NormalizedLengthParameter(a, out double pt))
            {
                continue;
            }

            Point3d onPoleSrc = poleCurve.PointAt(pt);
            if (!TrySectionFrame(poleCurve, pt, out Vector3d inward))
            {
                continue;
            }

            double inScaled = item.Mode == CanopyAnchor.Side
                ? cp.Y * CrossWidth(onPoleSrc, model)
                : cp.Y;

            framePoints.Add(new SamplePoint(onPoleSrc + inward * inScaled, cp.Smooth));
        }

        // Rebuilt points closer than one unit to the previous kept point are merged, with break
        // points kept where possible.
        framePoints = CollapseSamples(framePoints, 1);
        if (framePoints.Count < 2)
        {
            return null;
        }

        return framePoints;
    }

    /// <summary>
    /// For closed sources whose ends are more than one unit apart, the first point is appended to
    /// close the path. The SamplePoint list is copied with the same point appended, so break flags
    /// stay aligned with the positions. Polyline sources and single-segment profiles come back as
    /// polylines; the rest are interpolated.
    /// </summary>
    private static Curve CurveFromPoints(List<SamplePoint> points, ColorProfile item)
    {
        var path = points.Select(p => p.Position).ToList();
        if (item.IsMirrored)
        {
            if (path[0].DistanceTo(path[path.Count - 1]) > 1)
            {
                path.Add(path[0]);
                points = new List<SamplePoint>(points) { points[0] };
            }
        }

        if (item.IsReversed || item.Segments() <= 1)
        {
            return new PolylineCurve(path);
        }

        return InterpolatedCanvasCurve(points, item.Segments());
    }

    /// <summary>
    /// Builds a fresh CanopyGrid, which samples four edges at 601 stations, on every call; the
    /// private overload lets callers that handle many profiles share one grid.
    /// </summary>
    public Curve BuildGridCurve(ColorProfile item, Canopy.CanopyModel model)
    {
        if (model == null || !model.HasAllEdges())
        {
            return null;
        }

        var poleFrame = new CanopyGrid(model);
        if (!poleFrame.IsValid())
        {
            return null;
        }

        return BuildGridCurve(item, model, poleFrame);
    }

    /// <summary>Maps the curve through the model's edge grid and snaps it onto the nearest patch.</summary>
    private Curve BuildGridCurve(ColorProfile item, Canopy.CanopyModel model, CanopyGrid poleFrame)
    {
        // The profile is rebuilt in model space first, then each point is carried from the
        // EdgeA/EdgeC rails to the EdgeD/EdgeE rails at the same (u, v) coordinates.
        List<SamplePoint> raw = CurveFramePoints(item, model);
        if (raw == null)
        {
            return null;
        }

        List<SamplePoint> framePoints = new();
        foreach (SamplePoint cp in raw)
        {
            // Points that TryProject rejects are dropped; if fewer than two remain, no curve is
            // returned.
            if (poleFrame.TryProject(cp.Position, out double sx, out double sz))
            {
                framePoints.Add(new SamplePoint(NearestPatchPoint(poleFrame.Interpolate(sx, sz), model), cp.IsBreak));
            }
        }

        if (framePoints.Count < 2)
        {
            return null;
        }

        return CurveFromPoints(framePoints, item);
    }

    private static double Clamp01(double value)
    {
        return Math.Min(1, Math.Max(0, value));
    }

    private static bool TryPointAtNormalizedLength(Curve curve, double along, out Point3d point)
    {
        point = Point3d.Origin;
        if (!curve.NormalizedLengthParameter(along, out double t))
        {
            return false;
        }

        point = curve.PointAt(t);
        return true;
    }

    /// <summary>
    /// Checks every non-null patch and keeps the nearest closest point; with no usable patch the
    /// input point is returned unchanged.
    /// </summary>
    private static Point3d NearestPatchPoint(Point3d p, Canopy.CanopyModel model)
    {
        Point3d q = p;
        double best = double.MaxValue;
        foreach (Brep brep in model.Patches)
        {
            if (brep == null)
            {
                continue;
            }

            Point3d cp = brep.ClosestPoint(p);
            double d = cp.DistanceTo(p);
            if (d < best)
            {
                best = d;
                q = cp;
            }
        }

        if (best < double.MaxValue)
        {
            return q;
        }

        return p;
    }

    /// <summary>
    /// Splits the points into runs at break points, excluding the last point. Each break point ends
    /// one run and starts the next, so joined runs stay connected. For example, six points with a
    /// break at index 2 give runs [0,1,2] and [2,3,4,5]. A break flag on the first point has no
    /// effect because the scan starts at index 1.
    /// </summary>
    private static Curve InterpolatedCanvasCurve(List<SamplePoint> framePts, int sourceDegree)
    {
        var parts = new List<List<Point3d>>();
        List<Point3d> current = new() { framePts[0].Position };
        for (int i = 1; i < framePts.Count; i++)
        {
            current.Add(framePts[i].Position);
            if (framePts[i].IsBreak && i < framePts.Count - 1)
            {
                parts.Add(current);
                current = new List<Point3d> { framePts[i].Position };
            }
        }

        parts.Add(current);
        var joined = new PolyCurve();
        foreach (List<Point3d> part in parts)
        {
            if (part.Count < 2)
            {
                continue;
            }

            // Runs of three or fewer points, and any run when the degree is 1 or less, become
            // polylines; longer runs get a degree-3 curve through the points with chord-length
            // knots.
            Curve c = sourceDegree <= 1 || part.Count <= 3
                ? new PolylineCurve(part)
                : Curve.CreateInterpolatedCurve(part, 3, CurveKnotStyle.Chord);
            if (c != null)
            {
                joined.Append(c);
            }
        }

        return ReducedInterpolatedCurve(joined);
    }

    /// <summary>
    /// Returns null when no run produced a segment. Nested polycurves are flattened, and a single
    /// segment is returned as a duplicate of itself instead of a one-segment polycurve.
    /// </summary>
    private static Curve ReducedInterpolatedCurve(PolyCurve curve)
    {
        if (curve.SegmentCount <= 0)
        {
            return null;
        }

        curve.RemoveNesting();
        if (curve.SegmentCount != 1)
        {
            return curve;
        }

        return curve.SegmentCurve(0).DuplicateCurve();
    }

    /// <summary>Debug button: bakes the model's edge curves onto a layer and prints the model's curve counts. Use Undo to remove.</summary>
    public void RebuildDocumentCurves(Canopy.CanopyModel model)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return;
        }

        if (model == null)
        {
            RhinoApp.WriteLine(StringTable2.GetString732());
            return;
        }

        // The debug layer is reused by name or created in gray.
        Layer lay = doc.Layers.FindName(StringTable2.GetString733());
        int layerIdx = lay != null ? lay.Index : doc.Layers.Add(StringTable2.GetString733(), Color.Gray);

        // Curves baked by an earlier run are deleted through their saved GUIDs, so repeated runs
        // replace the debug curves instead of stacking them.
        foreach (Guid oldGuid in GetGuidsFromStrings(StringTable2.GetString734()))
        {
            doc.Objects.Show(oldGuid, true);
            doc.Objects.Delete(oldGuid, true);
        }

        var guids = new List<Guid>();
        ExportDebugCurve(
            StringTable2.GetString735(),
            model.EdgeA(),
            Color.Red,
            doc,
            layerIdx,
            guids
        );
        ExportDebugCurve(
            StringTable2.GetString736(),
            model.EdgeB(),
            Color.Lime,
            doc,
            layerIdx,
            guids
        );
        ExportDebugCurve(
            StringTable2.GetString737(),
            model.EdgeC(),
            Color.Blue,
            doc,
            layerIdx,
            guids
        );
        ExportDebugCurve(
            StringTable2.GetString738(),
            model.EdgeD(),
            Color.Magenta,
            doc,
            layerIdx,
            guids
        );
        ExportDebugCurve(
            StringTable2.GetString739(),
            model.EdgeE(),
            Color.Cyan,
            doc,
            layerIdx,
            guids
        );
        RhinoApp.WriteLine(
            StringTable2.GetString740() + model.SideCurves.Count + StringTable2.GetString292()
            + StringTable2.GetString741() + model.TopCurves.Count + StringTable2.GetString742()
            + model.BottomCurves.Count + StringTable2.GetString743()
            + StringTable2.GetString744() + model.LeftCurves.Count + StringTable2.GetString742()
            + model.RightCurves.Count + StringTable2.GetString745()
        );
        // The new GUIDs are stored so the next run can remove these curves.
        SaveGuidsToStrings(guids, StringTable2.GetString734(), StringTable2.GetString746());
        doc.Views.Redraw();
    }

    /// <summary>
    /// Pairs each profile's model-space curve with its grid-mapped curve and passes the pairs to
    /// CanopyFlattener. A profile is kept only when both curves build. Missing edges, an invalid
    /// grid or no pairs are reported to the command line instead.
    /// </summary>
    public void ExportCurves(Canopy.CanopyModel model)
    {
        EnsureCurvesSynced();

        if (model == null || !model.HasAllEdges())
        {
            RhinoApp.WriteLine(StringTable2.GetString747());
            return;
        }

        var frame = new CanopyGrid(model);
        if (!frame.IsValid())
        {
            RhinoApp.WriteLine(StringTable2.GetString748());
            return;
        }

        var merged = new List<KeyValuePair<Curve, Curve>>();
        foreach (ColorProfile item in _curves)
        {
            Curve stored = BuildCurve(item, model);
            Curve captured = BuildGridCurve(item, model, frame);
            if (stored != null && captured != null)
            {
                merged.Add(new KeyValuePair<Curve, Curve>(stored, captured));
            }
        }

        if (merged.Count == 0)
        {
            RhinoApp.WriteLine(StringTable2.GetString749());
            return;
        }

        new CanopyFlattener(model).ShowCurvesForDebug(merged);
    }

    private static void ExportDebugCurve(
        string name,
        Curve curve,
        Color color,
        RhinoDoc doc,
        int layerIndex,
        List<Guid> guids
    )
    {
        // A missing edge is reported and adds nothing to the document or the GUID list.
        if (curve == null)
        {
            RhinoApp.WriteLine(StringTable2.GetString750() + name + StringTable2.GetString751());
            return;
        }

        var attrs = new ObjectAttributes
        {
            ObjectColor = color,
            ColorSource = ObjectColorSource.ColorFromObject
        };
        if (layerIndex >= 0)
        {
            attrs.LayerIndex = layerIndex;
        }

        // The GUID is recorded only when the add succeeds, so failed adds are never deleted later.
        Guid id = doc.Objects.AddCurve(curve, attrs);
        if (id != Guid.Empty)
        {
            guids.Add(id);
        }

        Point3d p0 = curve.PointAtStart;
        Point3d p1 = curve.PointAtEnd;
        string format = StringTable2.GetString428();
        RhinoApp.WriteLine(
            StringTable2.GetString750() + name + StringTable2.GetString304() + color.Name
            + StringTable2.GetString752() + curve.GetLength().ToString(format) + StringTable2.GetString753()
            + StringTable2.GetString754() + p0.X.ToString(format) + StringTable2.GetString442()
            + p0.Y.ToString(format) + StringTable2.GetString442() + p0.Z.ToString(format)
            + StringTable2.GetString755() + p1.X.ToString(format) + StringTable2.GetString442()
            + p1.Y.ToString(format) + StringTable2.GetString442() + p1.Z.ToString(format)
            + StringTable2.GetString459()
        );
    }


    /// <summary>
    /// Replaces earlier baked curves: the previous set is deleted first, then each curve is added
    /// to the canvas layer with its own colour. The GUIDs are stored for ClearBakedCanvasGeometry.
    /// </summary>
    private void UpdateRawMergedArrows(List<KeyValuePair<Curve, Color>> mergedCurves)
    {
        RhinoDoc doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return;
        }

        ClearBakedCanvasGeometry();

        int layerIndex = EnsureCanvasLayer(doc);
        var guids = new List<Guid>();

        foreach (KeyValuePair<Curve, Color> entry in mergedCurves)
        {
            if (entry.Key == null)
                continue;

            var attrs = new ObjectAttributes
            {
                ObjectColor = entry.Value,
                ColorSource = ObjectColorSource.ColorFromObject,
                WireDensity = -1
            };
            if (layerIndex >= 0)
            {
                attrs.LayerIndex = layerIndex;
            }

            Guid id = doc.Objects.AddCurve(entry.Key, attrs);
            if (id != Guid.Empty)
            {
                guids.Add(id);
            }
        }

        SaveGuidsToStrings(guids, StringTable2.GetString756(), StringTable2.GetString757());
    }

    /// <summary>
    /// Deletes the recorded baked curves, then overwrites the record with an empty list. That
    /// overwrite happens even with no document, so the stored IDs are forgotten in every case.
    /// </summary>
    private void ClearBakedCanvasGeometry()
    {
        RhinoDoc doc = RhinoDoc.ActiveDoc;
        List<Guid> oldGuids = GetGuidsFromStrings(StringTable2.GetString756());
        if (doc != null)
        {
            foreach (Guid oldGuid in oldGuids)
            {
                doc.Objects.Show(oldGuid, true);
                doc.Objects.Delete(oldGuid, true);
            }
        }

        SaveGuidsToStrings(new List<Guid>(), StringTable2.GetString756(), StringTable2.GetString757());
    }

    /// <summary>
    /// Finds the canvas layer by name or creates it in DarkOrange; callers only assign the index
    /// when it is 0 or greater.
    /// </summary>
    private static int EnsureCanvasLayer(RhinoDoc doc)
    {
        Layer lay = doc.Layers.FindName(StringTable2.GetString758());
        return lay != null
            ? lay.Index
            : doc.Layers.Add(StringTable2.GetString758(), Color.DarkOrange);
    }

    /// <summary>
    /// Rotates the flattened tangent 90 degrees counter-clockwise in the XY plane: a tangent of
    /// (1,0,0) gives (0,1,0). A vertical tangent flattens to zero, Unitize fails, and the caller
    /// skips that point.
    /// </summary>
    private static bool TrySectionFrame(Curve poleCurve, double pt, out Vector3d globalInward)
    {
        Vector3d tang = poleCurve.TangentAt(pt);
        tang.Z = 0;
        globalInward = new Vector3d(-tang.Y, tang.X, 0);
        return globalInward.Unitize();
    }

    /// <summary>
    /// Compares signed distances from the frame plane to the model centre and to the curve's
    /// bounding-box centre. The curve is kept when they share a sign, when the curve centre lies on
    /// the plane, or when the model centre lies on the plane. Otherwise it is mirrored: for
    /// example, +40 and -25 have a negative product, so the mirrored copy is returned.
    /// </summary>
    private static Curve NearToSymmetryAxis(Curve curve, Canopy.CanopyModel model)
    {
        if (!model.Frame.IsValid)
        {
            return curve;
        }

        double before = model.Frame.DistanceTo(ModelCenter(model));
        double after = model.Frame.DistanceTo(curve.GetBoundingBox(true).Center);
        if (Math.Abs(before) < RhinoMath.ZeroTolerance || before * after >= 0)
        {
            return curve;
        }

        Curve mirrored = curve.DuplicateCurve();
        mirrored.Transform(Transform.Mirror(model.Frame));
        return mirrored;
    }

    /// <summary>
    /// Returns 0 for a missing boundary or a failed closest-point search, so such an edge adds
    /// nothing to CrossWidth.
    /// </summary>
    private static double PerpendicularGap(Point3d p, Curve boundary)
    {
        if (boundary == null)
        {
            return 0;
        }

        if (!boundary.ClosestPoint(p, out double t))
        {
            return 0;
        }

        Point3d foot = boundary.PointAt(t);
        return foot.DistanceTo(p);
    }

    /// <summary>Curve parameters where the tangent changes discontinuously.</summary>
    private static List<double> ArcFractionsForDistinctCurvatureJunctions(Curve curve)
    {
        // Walks tangent (C1) discontinuities from the domain start, each search starting at the
        // last one found. The walk stops when none remains, when the search makes no progress, or
        // at MaximumRawSamples entries. The values are curve parameters, which Samples feeds
        // straight to PointAt.
        var fractions = new List<double>();
        double t = curve.Domain.T0;
        double t1 = curve.Domain.T1;
        const int cap = MaximumRawSamples;
        Continuity tangentScan = Continuity.C1_locus_continuous;

        do
        {
            double found;
            if (!curve.GetNextDiscontinuity(tangentScan, t, t1, out found))
            {
                break;
            }

            if (found <= t)
            {
                break;
            }

            fractions.Add(found);
            t = found;
        } while (fractions.Count < cap);

        return fractions;
    }

    /// <summary>
    /// For example, distances of 40 to EdgeA and 80 to EdgeC give a width of 120.
    /// </summary>
    private static double CrossWidth(Point3d p, Canopy.CanopyModel model) =>
        PerpendicularGap(p, model.EdgeA()) + PerpendicularGap(p, model.EdgeC());

    /// <summary>
    /// Falls back to the bounding-box centre of the model's Surfaces, and to the world origin when
    /// none of them gives a valid box.
    /// </summary>
    private static Point3d ModelCenter(Canopy.CanopyModel model)
    {
        if (model.Center.IsValid)
        {
            return model.Center;
        }

        BoundingBox bounds = BoundingBox.Empty;
        foreach (Brep brep in model.Surfaces)
        {
            if (brep != null)
            {
                bounds.Union(brep.GetBoundingBox(true));
            }
        }

        if (!bounds.IsValid)
        {
            return Point3d.Origin;
        }

        return bounds.Center;
    }

    /// <summary>
    /// Polylines produce only their start, kinks and end, all flagged as breaks. Smooth curves get
    /// evenly spaced arc-length samples plus every kink flagged as a break. The result is then
    /// collapsed at RawMirrorMergeDistance.
    /// </summary>
    private static List<SamplePoint> Samples(Curve curve, bool isPolyline)
    {
        List<double> breaks = ArcFractionsForDistinctCurvatureJunctions(curve);
        var samples = new List<SamplePoint>();

        if (isPolyline)
        {
            samples.Add(new SamplePoint(curve.PointAtStart, true));
            foreach (double fr in breaks)
            {
                samples.Add(new SamplePoint(curve.PointAt(fr), true));
            }

            samples.Add(new SamplePoint(curve.PointAtEnd, true));
            return CollapseSamples(samples, RawMirrorMergeDistance);
        }

        int count = (int)Math.Round(curve.GetLength() / SampleSpacing);
        count = Math.Max(MinimumRawSamples, Math.Min(MaximumRawSamples, count));
        var keys = new List<KeyValuePair<double, bool>>();
        for (int i = 0; i < count; i++)
        {
            // count is at least MinimumRawSamples, so count-1 is never zero. With count 50 the
            // fractions are 0, 1/49 and so on up to 1.
            double px = i / (double)(count - 1);
            if (curve.NormalizedLengthParameter(px, out double t))
            {
                keys.Add(new KeyValuePair<double, bool>(t, false));
            }
        }

        foreach (double breakFr in breaks)
        {
            keys.Add(new KeyValuePair<double, bool>(breakFr, true));
        }

        // Sorts by curve parameter; when a break shares a parameter with a plain sample, the break
        // comes first, because true compares greater than false in the reversed comparison.
        keys.Sort((a, b) =>
        {
            int c = a.Key.CompareTo(b.Key);
            if (c == 0)
            {
                return b.Value.CompareTo(a.Value);
            }

            return c;
        });
        foreach (KeyValuePair<double, bool> keyValue in keys)
        {
            samples.Add(new SamplePoint(curve.PointAt(keyValue.Key), keyValue.Value));
        }

        return CollapseSamples(samples, RawMirrorMergeDistance);
    }

    /// <summary>
    /// Keeps a sample when it is farther than the distance from the last kept one. A nearby break
    /// replaces a non-break kept sample. A nearby break next to a kept break is still added unless
    /// both sit at the same spot. The final sample replaces a nearby non-break so the end survives,
    /// and other nearby samples are dropped. For example, with distance 1, points at 0, 0.5, 3 and
    /// 3.4 leave 0 and 3.4.
    /// </summary>
    private static List<SamplePoint> CollapseSamples(List<SamplePoint> samples, double distance)
    {
        var result = new List<SamplePoint>();
        for (int i = 0; i < samples.Count; i++)
        {
            SamplePoint s = samples[i];
            bool last = i == samples.Count - 1;
            if (result.Count == 0 || result[result.Count - 1].Position.DistanceTo(s.Position) > distance)
            {
                result.Add(s);
                continue;
            }

            SamplePoint previous = result[result.Count - 1];
            bool samePlace = previous.Position.DistanceTo(s.Position) <= RhinoMath.SqrtEpsilon;
            if (s.IsBreak && !previous.IsBreak)
            {
                result[result.Count - 1] = s;
            }
            else if (s.IsBreak && !samePlace)
            {
                result.Add(s);
            }
            else if (last && result.Count > 1 && !previous.IsBreak)
            {
                result[result.Count - 1] = s;
            }
        }

        return result;
    }

    /// <summary>
    /// Samples EdgeA, EdgeC, EdgeD and EdgeE at equal arc-length stations. Pairs of stations on A
    /// and C form the rails TryProject measures against, and the matching stations on D and E form
    /// the rails Interpolate builds on. The grid is invalid if any edge is missing or any station
    /// fails, and sampling stops at the first failure.
    /// </summary>
    private class CanopyGrid
    {
        /// <summary>
        /// 600 intervals, so each edge array holds 601 stations.
        /// </summary>
        private const int Resolution = 600;
        private const int RefineSteps = 16;
        private bool _isValid;

        public bool IsValid() => _isValid;

        private readonly Point3d[] _edgeA = new Point3d[Resolution + 1];
        private readonly Point3d[] _edgeC = new Point3d[Resolution + 1];
        private readonly Point3d[] _edgeD = new Point3d[Resolution + 1];
        private readonly Point3d[] _edgeE = new Point3d[Resolution + 1];

        public CanopyGrid(Canopy.CanopyModel model)
        {
            Curve edgeA = model.EdgeA();
            Curve edgeC = model.EdgeC();
            Curve edgeD = model.EdgeD();
            Curve edgeE = model.EdgeE();
            if (edgeA == null || edgeC == null || edgeD == null || edgeE == null)
            {
                return;
            }

            for (int i = 0; i <= Resolution; i++)
            {
                double t = i / (double)Resolution;
                if (!TryPointAtNormalizedLength(edgeA, t, out _edgeA[i]))
                {
                    return;
                }
                if (!TryPointAtNormalizedLength(edgeC, t, out _edgeC[i]))
                {
                    return;
                }
                if (!TryPointAtNormalizedLength(edgeD, t, out _edgeD[i]))
                {
                    return;
                }
                if (!TryPointAtNormalizedLength(edgeE, t, out _edgeE[i]))
                {
                    return;
                }
            }

            _isValid = true;
        }

        /// <summary>
        /// Finds the station whose A-to-C segment is nearest, then refines over the neighbouring
        /// stations in 16 equal steps along interpolated rails. For example, a best station of 300
        /// is refined between 299 and 301 in steps of 0.125; a best value of 300.25 gives u =
        /// 300.25/600. v is the unclamped position along the best rail, so points beyond the rail
        /// ends give v below 0 or above 1.
        /// </summary>
        public bool TryProject(Point3d point, out double u, out double v)
        {
            u = 0;
            v = 0;
            if (!IsValid())
            {
                return false;
            }

            int bestIndex = -1;
            double best = double.MaxValue;
            for (int i = 0; i <= Resolution; i++)
            {
                double d = SegmentDistance(point, _edgeA[i], _edgeC[i], out _);
                if (d < best)
                {
                    best = d;
                    bestIndex = i;
                }
            }

            if (bestIndex < 0)
            {
                return false;
            }

            double lo = Math.Max(0, bestIndex - 1);
            double hi = Math.Min(Resolution, bestIndex + 1);
            double bestT = bestIndex;
            for (int step = 0; step <= RefineSteps; step++)
            {
                double t = lo + (hi - lo) * step / (double)RefineSteps;
                Rail(t, out Point3d a, out Point3d b);
                double d = SegmentDistance(point, a, b, out _);
                if (d < best)
                {
                    best = d;
                    bestT = t;
                }
            }

            Rail(bestT, out Point3d railA, out Point3d railB);
            SegmentDistance(point, railA, railB, out v);
            u = bestT / Resolution;
            return true;
        }

        /// <summary>
        /// u is clamped to 0..1 but v is not, so v = 0 lands on EdgeD, v = 1 on EdgeE, 0.25 a
        /// quarter of the way across, and values outside 0..1 extrapolate past the rail ends.
        /// </summary>
        public Point3d Interpolate(double u, double v)
        {
            double t = Clamp01(u) * Resolution;
            Sample(_edgeD, t, out Point3d a);
            Sample(_edgeE, t, out Point3d b);
            return a + (b - a) * v;
        }

        /// <summary>
        /// The out parameter is the unclamped projection along the segment, while the returned
        /// distance uses the clamped point. A segment shorter than about 3e-5 units is treated as
        /// the single point a.
        /// </summary>
        private static double SegmentDistance(Point3d point, Point3d a, Point3d b, out double t)
        {
            Vector3d direction = b - a;
            double lengthSquared = direction.SquareLength;
            if (lengthSquared < 1e-9)
            {
                t = 0;
                return point.DistanceTo(a);
            }

            t = (point - a) * direction / lengthSquared;
            return point.DistanceTo(a + direction * Clamp01(t));
        }

        private void Rail(double t, out Point3d a, out Point3d b)
        {
            Sample(_edgeA, t, out a);
            Sample(_edgeC, t, out b);
        }

        /// <summary>
        /// Interpolates linearly between neighbouring stations: t = 12.4 gives points[12] plus 0.4
        /// of the way to points[13]. Values at or beyond 600 return the last station, and negative
        /// values return the first.
        /// </summary>
        private static void Sample(Point3d[] points, double t, out Point3d point)
        {
            int i = (int)Math.Floor(t);
            if (i >= Resolution)
            {
                point = points[Resolution];
                return;
            }

            if (i < 0)
            {
                point = points[0];
                return;
            }

            double fraction = t - i;
            point = points[i] + (points[i + 1] - points[i]) * fraction;
        }
    }

    /// <summary>
    /// A sampled or rebuilt position with a flag marking a kink, which CollapseSamples prefers to
    /// keep and InterpolatedCanvasCurve splits at.
    /// </summary>
    private struct SamplePoint
    {
        public Point3d Position;
        public bool IsBreak;

        public SamplePoint(Point3d position, bool isBreak)
        {
            Position = position;
            IsBreak = isBreak;
        }
    }
}
