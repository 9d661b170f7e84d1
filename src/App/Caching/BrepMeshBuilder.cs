/*
 * Turns a canopy model's surfaces into triangle meshes and a single list of Kangaroo goals, then
 * writes solved particle positions back onto copies of those meshes. BuildGoals picks a geometry
 * source (sweep segments or wing surfaces, each mirrored across a plane normal to world X). It
 * then either meshes that geometry directly or first builds a shell from the middle strut's
 * section breps, and finally meshes optional secondary breps into separate lists. AddMeshGoals is
 * the shared step: it meshes, orients normals, adds one spring per edge and one pressure goal per
 * triangle, and records each pressure goal against its mesh index. Calls must run in order:
 * BuildGoals, then GetGoals for the solver, then AssignParticleIndices, then GetMeshes or
 * GetSecondaryMeshes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using App.Resources;
using App.Surfaces;
using Canopy;
using KangarooSolver;
using KangarooSolver.Goals;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace App.Caching;

/// <summary>
///     将模型组件网格化并生成 Kangaroo 目标（弹簧、压力、锚点），求解后将粒子位置写回各网格。
/// </summary>
public class BrepMeshBuilder : CurveHelper
{
    /// <summary>
    /// Every goal built by BuildGoals lands in this one list: springs and pressures from all
    /// meshes, anchors, section springs and the plane constraint. GetGoals hands out this same list
    /// rather than a copy, so anything a caller adds to it is also processed by
    /// AssignParticleIndices.
    /// </summary>
    private List<IGoal> goals;
    /// <summary>
    /// Parallel to vertexMaps: index i in both lists belongs to the same mesh, and the Idx stored
    /// with each entry of pressureGoals is a position in this list.
    /// </summary>
    private List<Mesh> meshes;                              // 每个组件的独立 Mesh（按序追加）
    private List<(int Idx, IGoal Goal)> pressureGoals;      // Pressure goal 与组件索引的映射
    /// <summary>
    /// Filled only by AssignParticleIndices; until then every dictionary is empty and GetMeshes
    /// returns unmoved copies of the meshes.
    /// </summary>
    private List<Dictionary<int, int>> vertexMaps;          // 每个组件的顶点局部 → 粒子索引映射

    // 次级组件专用收集列表
    private List<Mesh> secondaryMeshes;
    /// <summary>
    /// The secondary lists follow the same index pairing as the primary ones but are kept apart, so
    /// GetSecondaryMeshes can return those meshes on their own while their goals still go into the
    /// shared goals list.
    /// </summary>
    private List<(int Idx, IGoal Goal)> secondaryPressureGoals;
    private List<Dictionary<int, int>> secondaryVertexMaps;

    /// <summary>
    /// Returns the live list; it is null until BuildGoals has run once.
    /// </summary>
    public List<IGoal> GetGoals()
    {
        return goals;
    }

    private void SetGoals(List<IGoal> value)
    {
        goals = value;
    }

    /// <summary>
    ///     从模型中收集各组件几何，生成统一的 Kangaroo 目标集合。
    /// </summary>
    public void BuildGoals(CanopyModel model, TuningParameters parameters, IProgress<string> progress = null)
    {
        // Every collection is replaced here, so a second BuildGoals call discards all goals,
        // meshes and vertex mappings from the first instead of adding to them.
        SetGoals(new List<IGoal>());
        meshes = new List<Mesh>();
        pressureGoals = new List<(int Idx, IGoal Goal)>();
        vertexMaps = new List<Dictionary<int, int>>();
        secondaryMeshes = new List<Mesh>();
        secondaryPressureGoals = new List<(int Idx, IGoal Goal)>();
        secondaryVertexMaps = new List<Dictionary<int, int>>();

        // A missing BackSource aborts before any geometry work, because the wing path reads its
        // surfaces and ribs from it.
        if (model.BackSource == null)
            throw new InvalidOperationException(StringTable2.GetString548());

        List<Brep> breps;
        List<Curve> curves;
        double midX;
        // The sweep path needs the tensioned flag and a non-null TrailingPanel2 with at least one
        // segment; a null Segments list makes the lifted comparison false, so control falls back
        // to the wing path.
        var useSweep = model.IsTensioned2
                       && model.TrailingPanel2 is { } panel
                       && panel.Segments?.Count > 0;

        if (useSweep)
        {
            // The value of parameters.Timeout() is passed to CollectSweepGeometry as the cap
            // fillet radius; zero or less skips filleting there.
            progress?.Report(StringTable2.GetString549() + model.TrailingPanel2.Solids.Count
                                                         + StringTable2.GetString550());
            (breps, curves, midX) = CollectSweepGeometry(model.TrailingPanel2, parameters.Timeout(), progress);
        }
        else
        {
            // The progress text reports the tensioned flag, whether TrailingPanel2 is null and its
            // solid count, which together show why the sweep path was not taken.
            progress?.Report(StringTable2.GetString551() + model.IsTensioned2
                             + StringTable2.GetString292() + StringTable2.GetString552()
                             + (model.TrailingPanel2 == null)
                             + StringTable2.GetString292() + StringTable2.GetString553()
                             + (model.TrailingPanel2?.Solids?.Count ?? 0) + StringTable2.GetString554());
            (breps, curves, midX) = CollectWingGeometry(model.BackSource);
        }

        // With no breps from either source nothing is meshed for the primary part, but the
        // secondary breps below can still produce goals.
        if (breps.Count > 0)
        {
            // center stays null here, so both shell builders receive the center of the box around
            // all collected breps, while the direct path lets AddMeshGoals use its own mesh box
            // center.
            Point3d? center = null;
            var wingBox = BoundingBox.Empty;
            foreach (var brep in breps)
                wingBox.Union(brep.GetBoundingBox(false));
            // Both shell modes need a built middle strut with at least one brep; any other
            // strategy value, or a missing strut, meshes the collected breps directly in the else
            // branch.
            if (parameters.Strategy() == SimulationScope.Translate
                && (model.MiddleStrut2?.IsBuilt() ?? false)
                && model.MiddleStrut2.Breps?.Count > 0)
                BuildTranslateShell(breps, center ?? wingBox.Center, curves, midX, model, parameters, progress);
            else if (parameters.Strategy() == SimulationScope.Presinter_1_8
                     && (model.MiddleStrut2?.IsBuilt() ?? false)
                     && model.MiddleStrut2.Breps?.Count > 0)
                BuildCapShell(breps, center ?? wingBox.Center, model, parameters, progress);
            else
            {
                progress?.Report(StringTable2.GetString555() + breps.Count + StringTable2.GetString556());
                // Arguments map by position: WarmupSteps gives the target edge length, MinimumSpan
                // the spring strength, Damping the pressure, MaximumSpan and Interval the guide
                // strength and guide width, AutoRefresh selects EdgeLengthGoal, Threshold and
                // Multiplier its factors, and IsVerbose turns area scaling on.
                AddMeshGoals(breps, parameters.WarmupSteps(), parameters.MinimumSpan(), parameters.Damping(),
                    meshes, pressureGoals, vertexMaps,
                    center,
                    curves, parameters.MaximumSpan(), parameters.Interval(), parameters.Retries(), progress,
                    parameters.Weight(),
                    null, parameters.AutoRefresh(), parameters.Threshold(), parameters.Multiplier(),
                    parameters.Capacity(), parameters.LowerBound(), parameters.UpperBound(),
                    parameters.IsVerbose());

                progress?.Report(StringTable2.GetString557());
                // Adds one anchor at the vertex whose X is closest to midX, which fixes a point at
                // the mirror plane of the meshed geometry.
                AnchorNearestToX(midX);
            }
        }

        // ----- 次级组件：独立网格化，并在截面点之间加弹簧 -----
        if (parameters.IsActive() && model.CanopyBreps != null && model.CanopyBreps.Count > 0)
        {
            // Secondary breps use StepSize as spring strength and Epsilon as pressure, with no
            // center, no guide curves and no cutter; the literal arguments select plain springs
            // scaled by adjacent face area.
            AddMeshGoals(model.CanopyBreps, parameters.WarmupSteps(), parameters.StepSize(), parameters.Epsilon(),
                secondaryMeshes, secondaryPressureGoals, secondaryVertexMaps,
                null, null,
                0, 0, 0, null,
                1.0, null, false, 0.02, 5.0, 0.0, 0.01, 5.0,
                true);

            // These springs join section points to rig points rather than mesh vertices; they only
            // share particles with the meshes where AssignPIndex later finds matching positions.
            AddSectionSprings(model, parameters);

            // 将 Y 最大的角点约束到 XY 平面
            var corners = model.MiddleStrut2?.Corners;
            // Only the corner with the greatest Y gets an OnPlane goal, with strength 1.0; a null
            // or empty corner list adds nothing.
            if (corners is { Count: > 0 })
            {
                var topCorner = corners.OrderByDescending(p => p.Y).First();
                GetGoals().Add(new OnPlane(new List<Point3d> { topCorner }, Plane.WorldXY, 1.0));
            }
        }
    }

    /// <summary>
    /// Returns the wing surfaces and a planar plate from the last rib, both with mirrored copies,
    /// plus every rib path and inner curve paired with its mirror as remeshing guides. With no
    /// surfaces or no ribs it returns empty lists and midX 0.
    /// </summary>
    private (List<Brep> breps, List<Curve> curves, double midX) CollectWingGeometry(WingBuilder wing)
    {
        var breps = wing.GetSurfaces();
        if (breps == null || breps.Count == 0 || wing.Ribs.Count == 0)
            return (new List<Brep>(), new List<Curve>(), 0);

        // The plate is built from a duplicate of the last rib's path at tolerance 0.01; when Rhino
        // cannot build a planar brep it returns null and MirrorWithPlates then adds no plates.
        var plates = Brep.CreatePlanarBreps(wing.Ribs[^1].Path.DuplicateCurve(), 0.01);
        // Plane.WorldYZ.Normal is the world X axis, so the mirror plane is x = origin.X through
        // the mirror origin, and midX below is that same X.
        var mirror = Transform.Mirror(new Plane(wing.GetMirrorOrigin(), Plane.WorldYZ.Normal));
        var midX = wing.GetMirrorOrigin().X;

        var cavityBreps = MirrorWithPlates(breps, plates, mirror);
        var cavityCurves = new List<Curve>();

        // Ribs with a null path are skipped; each kept path is added as is and followed by a
        // mirrored duplicate, so the guide curves come in original and mirror pairs.
        foreach (var rib in wing.Ribs.Where(r => r.Path != null))
        {
            cavityCurves.Add(rib.Path);
            var mirrored = rib.Path.DuplicateCurve();
            mirrored.Transform(mirror);
            cavityCurves.Add(mirrored);
        }

        // A null inner curve list is treated as empty, and null entries in it are skipped.
        foreach (var inner in wing.GetInnerCurves() ?? Enumerable.Empty<Curve>())
        {
            if (inner != null)
            {
                cavityCurves.Add(inner);
                var mirrored = inner.DuplicateCurve();
                mirrored.Transform(mirror);
                cavityCurves.Add(mirrored);
            }
        }

        return (cavityBreps, cavityCurves, midX);
    }

    /// <summary>
    ///     从扫掠分段中收集 Brep：远离中平面的闭合边界封盖并可选倒圆角，
    ///     靠近中平面的平面面被移除，最后镜像到另一侧。
    /// </summary>
    private (List<Brep> breps, List<Curve> curves, double midX) CollectSweepGeometry(
        SweepBuilder sweep, double filletRadius = 0, IProgress<string> progress = null)
    {
        var segments = sweep.Segments;
        var source = sweep.Source;
        if (segments == null || segments.Count == 0)
            return (new List<Brep>(), new List<Curve>(), 0);

        // All near and far decisions below measure distance along X from this midX.
        var midX = source.GetMirrorOrigin().X;

        // Segment breps are joined at tolerance 0.1 first so capping works on whole open shells;
        // null InputBreps are dropped, and a failed or empty join returns empty lists with midX 0.
        var joined = Brep.JoinBreps(
            segments.Select(r => r.InputBrep).Where(r => r != null).ToList(), 0.1);
        if (joined == null || joined.Length == 0)
            return (new List<Brep>(), new List<Curve>(), 0);

        var breps = new List<Brep>(joined);

        // 封盖时记录的轮廓曲线
        var capCurves = new List<Curve>();

        // 最终 breps（含圆角）
        var finalBreps = new List<Brep>();

        foreach (var brep in breps)
        {
            // Only outer naked edges are duplicated; a brep with none is already closed and passes
            // through uncapped.
            var edgeCurves = brep.DuplicateNakedEdgeCurves(true, false);
            if (edgeCurves == null || edgeCurves.Length == 0)
            {
                finalBreps.Add(brep);
                continue;
            }

            // Naked edge curves are joined into chains at tolerance 0.1, so each open end becomes
            // one curve that can be capped if it closes.
            var joinedEdges = Curve.JoinCurves(edgeCurves, 0.1);
            var cappedBreps = new List<Brep> { brep };
            if (joinedEdges != null)
                foreach (var edgeLoop in joinedEdges)
                {
                    // Open chains cannot bound a planar cap and are skipped.
                    if (!edgeLoop.IsClosed)
                        continue;

                    var center = edgeLoop.GetBoundingBox(false).Center;
                    // Loops whose box center lies within 50 in X of midX stay open, since that end
                    // faces the mirror plane where the mirrored copy is placed. Example: midX 0, a
                    // loop centered at X 30 stays open while one at X 120 gets a planar cap.
                    if (Math.Abs(center.X - midX) < 50.0)
                        continue;

                    var capFaceBreps = Brep.CreatePlanarBreps(edgeLoop, 0.01);
                    if (capFaceBreps == null)
                        continue;

                    cappedBreps.AddRange(capFaceBreps);
                    // The loop is kept both for matching fillet edges and for the output guide
                    // curves; capCurves accumulates across all breps in this loop.
                    capCurves.Add(edgeLoop);
                }

            if (cappedBreps.Count > 1)
            {
                // Only the first joined brep is kept; if the join fails, capped is null and the
                // unjoined brep and caps are output instead.
                var capped = Brep.JoinBreps(cappedBreps, 0.1)?.FirstOrDefault();

                if (capped != null && filletRadius > 0)
                {
                    var edgeIndices = new List<int>();
                    // An edge is a fillet candidate when its midpoint lies within 0.5 of a
                    // recorded cap loop. Since capCurves holds loops from every brep handled so
                    // far, edges are tested against earlier breps' loops too, and the Contains
                    // check keeps each edge index listed once.
                    var searchRadius = 0.5;
                    foreach (var capCurve in capCurves)
                        for (var ei = 0; ei < capped.Edges.Count; ei++)
                        {
                            var pt = capped.Edges[ei].PointAtNormalizedLength(0.5);
                            if (capCurve.ClosestPoint(pt, out var t2, searchRadius)
                                && pt.DistanceTo(capCurve.PointAt(t2)) < searchRadius
                                && !edgeIndices.Contains(ei))
                                edgeIndices.Add(ei);
                        }

                    if (edgeIndices.Count > 0)
                    {
                        var radii = edgeIndices.Select(_ => filletRadius).ToList();
                        // Start and end radii are equal, giving a constant rolling-ball fillet at
                        // tolerance 0.01; if Rhino returns nothing the unfilleted capped brep is
                        // kept.
                        var result = Brep.CreateFilletEdges(capped, edgeIndices, radii, radii,
                            BlendType.Fillet, RailType.RollingBall, 0.01);
                        if (result != null && result.Length > 0)
                            capped = result[0];
                    }
                }

                // 输出封盖结果（失败则保留未拼合的各部分）
                if (capped != null)
                    finalBreps.Add(capped);
                else
                    finalBreps.AddRange(cappedBreps);
            }
            else
            {
                finalBreps.Add(brep);
            }
        }

        // 移除靠近中平面的平面面
        for (var brepIdx = 0; brepIdx < finalBreps.Count; brepIdx++)
        {
            var wrkBrep = finalBreps[brepIdx];
            // Walking face indices downward keeps the indices still to be visited valid after each
            // RemoveAt.
            for (var faceIdx = wrkBrep.Faces.Count - 1; faceIdx >= 0; faceIdx--)
            {
                var face = wrkBrep.Faces[faceIdx];
                if (!face.IsPlanar())
                    continue;

                var areaProps = AreaMassProperties.Compute(face);
                // When area properties cannot be computed, the face's box center X is used instead
                // of the centroid.
                var wallCenterX = areaProps != null
                    ? areaProps.Centroid.X
                    : face.GetBoundingBox(false).Center.X;

                if (Math.Abs(wallCenterX - midX) < 50.0) wrkBrep.Faces.RemoveAt(faceIdx);
            }

            // Compact drops the vertices, edges and trims no longer used after the removed faces.
            wrkBrep.Compact();
        }

        var midPlaneTransform = Transform.Mirror(new Plane(source.GetMirrorOrigin(), Plane.WorldYZ.Normal));

        // No plates are passed, so the result is the final breps followed by their mirrored,
        // flipped copies.
        var outBreps = MirrorWithPlates(finalBreps, null, midPlaneTransform);

        // 镜像轮廓曲线
        var outCurves = new List<Curve>();
        // Only the first station's input curve is added, and without a mirror; every other guide
        // curve below is added together with its mirrored duplicate.
        if (sweep.Stations() != null && sweep.Stations().Count > 0 && sweep.Stations()[0].InputCurve != null)
            outCurves.Add(sweep.Stations()[0].InputCurve);

        foreach (var c in capCurves)
        {
            outCurves.Add(c);
            var m = c.DuplicateCurve();
            m.Transform(midPlaneTransform);
            outCurves.Add(m);
        }

        // The right rail, the cap curve and each non-null outline are each added with a mirrored
        // duplicate, in the same pairs as the cap loops above.
        if (sweep.RightRail != null)
        {
            outCurves.Add(sweep.RightRail);
            var m = sweep.RightRail.DuplicateCurve();
            m.Transform(midPlaneTransform);
            outCurves.Add(m);
        }

        if (sweep.CapCurve != null)
        {
            outCurves.Add(sweep.CapCurve);
            var m = sweep.CapCurve.DuplicateCurve();
            m.Transform(midPlaneTransform);
            outCurves.Add(m);
        }

        foreach (var c in sweep.Outlines ?? Enumerable.Empty<Curve>())
            if (c != null)
            {
                outCurves.Add(c);
                var m = c.DuplicateCurve();
                m.Transform(midPlaneTransform);
                outCurves.Add(m);
            }

        return (outBreps, outCurves, midX);
    }

    /// <summary>
    ///     返回原始 Brep、可选平板，以及两者经镜像并翻转后的副本。
    /// </summary>
    private List<Brep> MirrorWithPlates(List<Brep> baseBreps, Brep[] plateBreps, Transform mir)
    {
        // Output order is fixed: originals, plates, mirrored originals, mirrored plates. The
        // originals and plates are added as the same instances; only the mirrored entries are new
        // duplicates.
        var breps = new List<Brep>();

        foreach (var b in baseBreps)
            breps.Add(b);

        if (plateBreps != null)
            breps.AddRange(plateBreps);

        foreach (var b in baseBreps)
        {
            var dup = b.DuplicateBrep();
            dup.Transform(mir);
            // A reflection reverses orientation, so flipping the mirrored copy turns its normals
            // to the same side relative to its solid as the original's.
            dup.Flip();
            breps.Add(dup);
        }

        // 平板同样镜像，使接触面成对
        if (plateBreps != null)
            foreach (var b in plateBreps)
            {
                var dup = b.DuplicateBrep();
                dup.Transform(mir);
                dup.Flip();
                breps.Add(dup);
            }

        return breps;
    }

    /// <summary>
    /// Same output order as MirrorWithPlates, taken from each segment's InputBrep: segment breps,
    /// plates, mirrored and flipped segments, mirrored and flipped plates.
    /// </summary>
    private static List<Brep> MirrorSegments(IReadOnlyList<SectionProfile> segments, Brep[] plates, Transform mirror)
    {
        var segmentBreps = new List<Brep>();
        foreach (var segment in segments)
            segmentBreps.Add(segment.InputBrep);

        var breps = new List<Brep>(segmentBreps);
        if (plates != null)
            breps.AddRange(plates);

        foreach (var segment in segments)
        {
            var dup = segment.InputBrep.DuplicateBrep();
            dup.Transform(mirror);
            dup.Flip();
            breps.Add(dup);
        }

        if (plates != null)
            foreach (var b in plates)
            {
                var dup = b.DuplicateBrep();
                dup.Transform(mirror);
                dup.Flip();
                breps.Add(dup);
            }

        return breps;
    }

    /// <summary>
    /// Picks the outer brep and the inner brep whose box centers are nearest the mirror plane in X,
    /// takes each one's closed naked loop nearest that plane, and appends a straight loft between
    /// those loops to result. Nothing is added when either list is empty or either loop is not
    /// found.
    /// </summary>
    private static void LoftNearestCaps(List<Brep> result, IReadOnlyList<Brep> outerBreps,
        IReadOnlyList<Brep> innerBreps, Transform mirror)
    {
        if (outerBreps.Count == 0 || innerBreps.Count == 0)
            return;

        var origin = Point3d.Origin;
        var mirrored = origin;
        mirrored.Transform(mirror);
        // The midpoint of the origin and its reflection lies on the mirror plane; for a plane x =
        // 5 the origin maps to x = 10, giving midX 5.
        var midX = (origin.X + mirrored.X) * 0.5;

        var outerIndex = 0;
        var best = double.MaxValue;
        // Ties keep the earliest index, because only a strictly smaller distance replaces the
        // best.
        for (var i = 0; i < outerBreps.Count; i++)
        {
            var dist = Math.Abs(outerBreps[i].GetBoundingBox(false).Center.X - midX);
            if (dist < best)
            {
                best = dist;
                outerIndex = i;
            }
        }

        var innerIndex = 0;
        var innerBest = double.MaxValue;
        for (var i = 0; i < innerBreps.Count; i++)
        {
            var dist = Math.Abs(innerBreps[i].GetBoundingBox(false).Center.X - midX);
            if (dist < innerBest)
            {
                innerBest = dist;
                innerIndex = i;
            }
        }

        var outerLoop = FindCapLoop(outerBreps[outerIndex]);
        var innerLoop = FindCapLoop(innerBreps[innerIndex]);
        if (outerLoop == null || innerLoop == null)
            return;

        // A straight, open loft spans the gap between the outer and inner loop; null from Rhino
        // adds nothing.
        var loft = Brep.CreateFromLoft(new[] { outerLoop, innerLoop }, Point3d.Unset, Point3d.Unset,
            LoftType.Straight, false);
        if (loft != null)
            foreach (var lofted in loft)
                result.Add(lofted);

        // 取最靠近中平面的闭合裸边环（50 以内）
        Curve FindCapLoop(Brep brep)
        {
            // The local helper reads midX from the enclosing method and returns null when no
            // closed naked loop exists or the nearest one is 50 or more from midX in X.
            var naked = brep.DuplicateNakedEdgeCurves(true, false);
            if (naked == null || naked.Length == 0)
                return null;

            var loops = Curve.JoinCurves(naked, 0.1);
            if (loops == null || loops.Length == 0)
                return null;

            Curve nearest = null;
            var nearestDist = double.MaxValue;
            foreach (var loop in loops)
            {
                if (!loop.IsClosed)
                    continue;
                var dist = Math.Abs(loop.GetBoundingBox(false).Center.X - midX);
                if (dist < nearestDist)
                {
                    nearestDist = dist;
                    nearest = loop;
                }
            }

            return nearestDist < 50.0 ? nearest : null;
        }
    }

    /// <summary>
    ///     平移模式：以截面 Brep 封闭出内部实体，构建张力层并网格化。
    /// </summary>
    private void BuildTranslateShell(List<Brep> breps, Point3d origin, List<Curve> guideCurves, double midX,
        CanopyModel model, TuningParameters parameters, IProgress<string> progress)
    {
        // Translate mode joins the collected breps into an outer solid and the section breps,
        // closed by two planar caps, into an inner solid, then intersects them to find a seam and
        // tries to build one capped tension layer to mesh. If that layer fails, the outer breps
        // and the section plates are meshed as two separate meshes, each cut by the other solid.
        var section = model.MiddleStrut2;
        var sectionBreps = section.Breps;

        progress?.Report(StringTable2.GetString558());
        // Only a joined piece that is a closed solid is used; otherwise outerSolid is null and the
        // inner solid, intersection and tension layer steps all lose their input.
        var outerSolid = Brep.JoinBreps(breps, 0.1)?.FirstOrDefault(r => r.IsSolid);

        progress?.Report(StringTable2.GetString559());
        var innerBrep = Brep.JoinBreps(sectionBreps, 0.1)?.FirstOrDefault();

        Brep outerCap = null;
        Curve mainLoop = null;
        Curve outlineLoop = null;

        if (innerBrep != null)
        {
            // The joined section breps' naked edges form loops; at least two are needed to
            // separate the loop nearest origin from the outline farthest from it.
            var loops = Curve.JoinCurves(
                innerBrep.Edges.Where(r => r.Valence == EdgeAdjacency.Naked).Select(r => r.ToNurbsCurve()).ToList(),
                0.1);
            if (loops != null && loops.Length >= 2)
            {
                // Loops are ordered by distance from origin to their area centroid, and a loop
                // without area properties is measured from the world origin. The nearest becomes
                // mainLoop, the farthest outlineLoop, and the outline gets the planar outerCap.
                var ordered = loops
                    .OrderBy(c => origin.DistanceTo(AreaMassProperties.Compute(c)?.Centroid ?? Point3d.Origin))
                    .ToArray();

                mainLoop = ordered[0];
                outlineLoop = ordered[^1];

                outerCap = Brep.CreatePlanarBreps(ordered[^1], 0.1)?.FirstOrDefault();
            }
        }

        // Debug output only: these calls add objects to the active document's debug layer and
        // change nothing read below.
        DrawDebugDot(origin, StringTable2.GetString560(), Color.White);
        if (outerSolid != null)
            DrawDebugBrep(outerSolid, Color.Cyan,
                StringTable2.GetString561() + outerSolid.IsSolid + StringTable2.GetString562() + outerSolid.Faces.Count);
        else
            DrawDebugDot(Point3d.Origin, StringTable2.GetString563(), Color.Red);

        if (mainLoop != null) DrawDebugCurve(mainLoop, Color.Green, StringTable2.GetString564());

        if (outlineLoop != null) DrawDebugCurve(outlineLoop, Color.Blue, StringTable2.GetString565());

        Brep innerSolid = null;
        if (outerSolid != null)
        {
            Brep mainCap = null;
            if (mainLoop != null)
                mainCap = Brep.CreatePlanarBreps(mainLoop, 0.1)?.FirstOrDefault();

            // innerSolid is the first joined piece that is a closed solid; if a cap could not be
            // built or the join leaves gaps, it stays null.
            var closingBreps = new List<Brep>(sectionBreps);
            if (mainCap != null)
                closingBreps.Add(mainCap);
            if (outerCap != null)
                closingBreps.Add(outerCap);

            innerSolid = Brep.JoinBreps(closingBreps, 0.1)?.FirstOrDefault(r => r.IsSolid);
            DrawDebugDot(Point3d.Origin,
                StringTable2.GetString566() + (innerSolid == null
                    ? StringTable2.GetString567()
                    : StringTable2.GetString568() + innerSolid.Faces.Count),
                Color.White);
        }

        // wallCurves gathers remeshing guides: the section's left and right curves, seams between
        // consecutive section breps, the outline loop and the solid intersection curves.
        var wallCurves = new List<Curve>();

        foreach (var edgeCrv in section.LeftCurves ?? Enumerable.Empty<Curve>())
            if (edgeCrv != null)
                wallCurves.Add(edgeCrv);

        foreach (var edgeCrv in section.RightCurves ?? Enumerable.Empty<Curve>())
            if (edgeCrv != null)
                wallCurves.Add(edgeCrv);

        if (sectionBreps.Count >= 2)
            for (var bi = 0; bi < sectionBreps.Count - 1; bi++)
            {
                // FindSeamCurve returns the loop of the first brep whose centroid lies within 1.0
                // of a loop of the next brep, or null.
                var connectCrv = FindSeamCurve(sectionBreps[bi], sectionBreps[bi + 1], 0.1);
                if (connectCrv != null)
                    wallCurves.Add(connectCrv);
            }

        if (outlineLoop != null)
            wallCurves.Add(outlineLoop);

        var intersectionCurves = new List<Curve>();
        if (outerSolid != null && innerSolid != null)
        {
            // The curves where the two solids' surfaces cross at tolerance 0.1 are collected; the
            // intersection points output is ignored.
            if (Intersection.BrepBrep(outerSolid, innerSolid, 0.1, out var shellInter, out _)
                && shellInter != null)
                intersectionCurves.AddRange(shellInter);

            progress?.Report(StringTable2.GetString569() + intersectionCurves.Count + StringTable2.GetString570());
            foreach (var iter in intersectionCurves)
                DrawDebugCurve(iter, Color.Magenta, StringTable2.GetString571());
        }

        // With no intersection curves, the main loop is used as the seam and as a guide.
        if (intersectionCurves.Count == 0 && mainLoop != null)
            intersectionCurves.Add(mainLoop);

        if (intersectionCurves.Count > 0)
        {
            // A new list is built so the caller's guide list is not modified; the intersection
            // curves follow the existing guides.
            guideCurves = guideCurves != null
                ? new List<Curve>(guideCurves).Concat(intersectionCurves).ToList()
                : intersectionCurves.ToList();
            wallCurves.AddRange(intersectionCurves);
        }

        // Only the first intersection curve is used as the seam; it is null when there are no
        // intersections and no mainLoop.
        var seamCurve = intersectionCurves.Count > 0 ? intersectionCurves[0] : mainLoop;

        // parameters.Timeout() supplies both the Y offset for the split curves in
        // BuildTensionLayer and the fillet radius in CapAndFillet.
        var tensionLayer = BuildTensionLayer(sectionBreps, outerSolid, innerSolid, seamCurve, parameters.Timeout());
        var cappedLayer = CapAndFillet(tensionLayer, parameters.Timeout());

        if (cappedLayer != null)
        {
            var allGuides = new List<Curve>();
            if (guideCurves != null)
                allGuides.AddRange(guideCurves);
            allGuides.AddRange(wallCurves);

            // meshStart marks the first mesh this mode adds, so AnchorLowestOnCurve searches only
            // the new layer mesh and not meshes made before.
            var meshStart = meshes.Count;
            progress?.Report(StringTable2.GetString572());
            AddMeshGoals(new List<Brep> { cappedLayer }, parameters.WarmupSteps(), parameters.MinimumSpan(),
                parameters.Damping(), meshes, pressureGoals, vertexMaps, null,
                allGuides.Count > 0 ? allGuides : null, parameters.MaximumSpan(), parameters.Interval(),
                parameters.Retries(), progress, parameters.Weight(), null, parameters.AutoRefresh(),
                parameters.Threshold(), parameters.Multiplier(), parameters.Capacity(), parameters.LowerBound(),
                parameters.UpperBound(), parameters.IsVerbose());
            DrawBreps(Color.White, meshes, StringTable2.GetString102());
            progress?.Report(StringTable2.GetString573());

            // At most two anchors are added: the vertex nearest midX across all meshes, and the
            // lowest vertex near the seam within the new mesh. The return skips the fallback
            // meshing below.
            AnchorNearestToX(midX);
            AnchorLowestOnCurve(seamCurve, outerCap, meshStart, parameters.Interval(), progress);
            return;
        }

        // 张力层失败：分别网格化外壳与截面板
        progress?.Report(StringTable2.GetString574() + breps.Count + StringTable2.GetString556());
        // Fallback first pass: the outer breps become one mesh, and faces whose center lies inside
        // innerSolid are removed, leaving the shell outside the section solid.
        AddMeshGoals(breps, parameters.WarmupSteps(), parameters.MinimumSpan(), parameters.Damping(),
            meshes, pressureGoals, vertexMaps, null, guideCurves, parameters.MaximumSpan(), parameters.Interval(),
            parameters.Retries(), progress, parameters.Weight(),
            innerSolid, false, 0.02, 5.0, 0.0, 0.01, 5.0, true);

        var plateBreps = new List<Brep>(sectionBreps);
        if (outerCap != null)
            plateBreps.Add(outerCap);

        var plateStart = meshes.Count;
        IReadOnlyList<Curve> plateGuides = wallCurves.Count > 0 ? wallCurves : null;
        progress?.Report(StringTable2.GetString575() + plateBreps.Count + StringTable2.GetString556());
        // Second pass meshes the section breps and the outer cap together as one mesh, cutting
        // away faces inside outerSolid, with the wall curves as guides.
        AddMeshGoals(plateBreps, parameters.WarmupSteps(), parameters.MinimumSpan(), parameters.Damping(),
            meshes, pressureGoals, vertexMaps, null, plateGuides, parameters.MaximumSpan(), parameters.Interval(),
            parameters.Retries(), progress, parameters.Weight(),
            outerSolid, false, 0.02, 5.0, 0.0, 0.01, 5.0, true);

        // 确保截面板网格的法向总体朝 +Y
        if (outerCap != null && meshes.Count > plateStart)
        {
            // AddMeshGoals appends exactly one mesh per call unless it returns early, so when the
            // count grew past plateStart the last mesh is the plate mesh; its face normals are
            // summed and the mesh is flipped if the sum's Y is negative.
            var plateMesh = meshes[^1];
            if (plateMesh.Faces.Count > 0)
            {
                plateMesh.FaceNormals.ComputeFaceNormals();
                var normalSum = Vector3d.Zero;
                for (var ni = 0; ni < plateMesh.FaceNormals.Count; ni++)
                    normalSum += (Vector3d)plateMesh.FaceNormals[ni];
                if (normalSum.Y < 0)
                    plateMesh.Flip(true, true, true);
            }
        }

        progress?.Report(StringTable2.GetString573());

        // Same two anchors as the layer path, but the lowest-point search starts at plateStart and
        // so covers only the plate mesh.
        AnchorNearestToX(midX);
        AnchorLowestOnCurve(seamCurve, outerCap, plateStart, parameters.Interval(), progress);
    }

    /// <summary>
    ///     封闭 Brep 的闭合裸边，并对平面/非平面交界边及封盖边倒圆角。
    /// </summary>
    /// <returns>封闭（及圆角化）后的 Brep；输入为 null 时返回 null</returns>
    private Brep CapAndFillet(Brep brep, double radius)
    {
        if (brep == null) return null;

        // filletCurves collects two kinds of fillet targets: joined crease chains between a planar
        // and a non-planar face, and every closed naked loop that received a cap.
        var filletCurves = new List<Curve>();
        var creaseEdges = new List<Curve>();

        foreach (var edge in brep.Edges)
            if (edge.Valence == EdgeAdjacency.Interior)
            {
                // Only interior edges with exactly two adjacent faces are tested; an edge is a
                // crease when exactly one of its faces is planar within 0.1, as where a flat wall
                // meets a curved one.
                var adj = edge.AdjacentFaces();
                if (adj.Length == 2)
                {
                    var firstPlanar = brep.Faces[adj[0]].IsPlanar(0.1);
                    var secondPlanar = brep.Faces[adj[1]].IsPlanar(0.1);
                    if (firstPlanar != secondPlanar) creaseEdges.Add(edge.ToNurbsCurve());
                }
            }

        if (creaseEdges.Count > 0)
        {
            var joined = Curve.JoinCurves(creaseEdges, 0.1);
            if (joined != null) filletCurves.AddRange(joined);
        }

        var nakedCurves = brep.Edges.Where(r => r.Valence == EdgeAdjacency.Naked).Select(r => r.ToNurbsCurve()).ToList();

        var capBreps = new List<Brep>();
        // Only closed loops are capped; open naked chains stay open in the result.
        var joinedNaked = Curve.JoinCurves(nakedCurves, 0.1);
        if (joinedNaked != null)
            foreach (var crv in joinedNaked)
                if (crv.IsClosed)
                {
                    var capFace = Brep.CreatePlanarBreps(crv, 0.1);
                    if (capFace != null)
                    {
                        capBreps.AddRange(capFace);
                        filletCurves.Add(crv);
                    }
                }

        var parts = new List<Brep> { brep };
        parts.AddRange(capBreps);

        // Without caps the input is used unchanged as closed; otherwise the brep and caps are
        // joined at 0.1 and the first joined piece is kept, with the input returned if the join
        // fails.
        var closed = capBreps.Count <= 0
            ? brep
            : Brep.JoinBreps(parts, 0.1)?.FirstOrDefault();

        if (closed == null)
        {
            DrawDebugDot(Point3d.Origin, StringTable2.GetString576(), Color.Red);
            return brep; // 失败时回退到输入。
        }

        if (radius <= 0 || filletCurves.Count <= 0)
            return closed;

        // An edge matches when its midpoint lies within 0.5 of any fillet curve; naked edges are
        // skipped because a fillet needs a face on both sides, and the break keeps each edge
        // listed once.
        const double matchTolerance = 0.5;
        var edgeIndices = new List<int>();
        for (var ei = 0; ei < closed.Edges.Count; ei++)
        {
            var edge = closed.Edges[ei];
            if (edge.Valence == EdgeAdjacency.Naked)
                continue;
            var pt = edge.PointAtNormalizedLength(0.5);
            foreach (var crv in filletCurves)
                if (crv.ClosestPoint(pt, out var t2, matchTolerance)
                    && pt.DistanceTo(crv.PointAt(t2)) < matchTolerance)
                {
                    edgeIndices.Add(ei);
                    break;
                }
        }

        if (edgeIndices.Count <= 0)
            return closed;

        var radii = edgeIndices.Select(_ => radius).ToList();
        // Rolling-ball fillet with equal start and end radius at tolerance 0.1; on failure the
        // closed brep is returned unfilleted.
        var result = Brep.CreateFilletEdges(closed, edgeIndices, radii, radii,
            BlendType.Fillet, RailType.RollingBall, 0.1);
        if (result != null && result.Length > 0)
            return result[0];

        DrawDebugDot(Point3d.Origin, StringTable2.GetString577() + edgeIndices.Count + StringTable2.GetString578(),
            Color.Red);

        return closed;
    }

    /// <summary>
    ///     用最低截面切分外壳，保留内部实体之外的部分，
    ///     再以接缝曲线（及其镜像）切分截面，拼合成张力层。
    /// </summary>
    private Brep BuildTensionLayer(List<Brep> sectionBreps, Brep outerSolid, Brep innerSolid, Curve seam,
        double offset = 0)
    {
        // At least two section breps are required; with one or none the method returns null before
        // any split.
        if (sectionBreps.Count <= 1)
            return null;

        // Sorts the passed list in place by box center Y, so index 0 is the lowest section brep
        // and the rest follow in ascending Y for the join at the end.
        sectionBreps.Sort((a, b) =>
        {
            var cenA = a.GetBoundingBox(true).Center;
            var cenB = b.GetBoundingBox(true).Center;
            return cenA.Y.CompareTo(cenB.Y);
        });

        // The outer solid is split by the lowest section; a null outerSolid leaves splitResult
        // null and the method returns null below.
        var splitResult = outerSolid?.Split(new[] { sectionBreps[0] }, 0.1);

        var layerBreps = new List<Brep>();
        var blendBreps = new List<Brep>();
        if (splitResult != null && splitResult.Length > 0)
            foreach (var sr in splitResult)
            {
                // A piece is kept when its area centroid is not inside innerSolid; pieces without
                // area properties, and every piece when innerSolid is null, are kept.
                var mp = AreaMassProperties.Compute(sr);
                if (mp == null)
                    layerBreps.Add(sr);
                else if (innerSolid == null || !innerSolid.IsPointInside(mp.Centroid, 0.1, false))
                    layerBreps.Add(sr);
            }

        if (layerBreps.Count == 0)
        {
            DrawDebugDot(Point3d.Origin, StringTable2.GetString579(), Color.Red);
            return null;
        }

        foreach (var lb in layerBreps)
            DrawDebugBrep(lb, Color.Orange, StringTable2.GetString580());

        // The seam is mirrored across the plane through its own start point with normal X, not
        // across the model's mirror plane, giving a second split curve on the far side.
        var xformMirror = Transform.Mirror(seam.PointAtStart, new Vector3d(1.0, 0.0, 0.0));
        var mirroredSeam = seam.DuplicateCurve();
        mirroredSeam.Transform(xformMirror);

        var splitCurves = new List<Curve>();
        // With a positive offset both curves move +offset in Y and are pulled onto the lowest
        // section's first face, and a failed pull keeps the moved curve. Example: offset 2 moves a
        // seam point at (10, 5, 0) to (10, 7, 0) before pulling.
        if (offset > 0)
        {
            var shift = Transform.Translation(new Vector3d(0.0, offset, 0.0));
            foreach (var seamCurve in new[] { seam, mirroredSeam })
            {
                var shifted = seamCurve.DuplicateCurve();
                shifted.Transform(shift);
                var pulled = Curve.PullToBrepFace(shifted, sectionBreps[0].Faces[0], 0.1);
                if (pulled != null && pulled.Length > 0)
                    splitCurves.Add(pulled[0]);
                else
                    splitCurves.Add(shifted);
            }
        }
        else
        {
            splitCurves.Add(seam);
            splitCurves.Add(mirroredSeam);
        }

        // Splitting the lowest section by both curves yields pieces; a null or empty result ends
        // with null.
        var middleSplit = sectionBreps[0].Split(splitCurves, 0.1);

        if (middleSplit == null || middleSplit.Length == 0)
        {
            DrawDebugDot(Point3d.Origin, StringTable2.GetString581(), Color.Red);
            return null;
        }

        // 按包围盒最小 Y 降序排列
        var sortedPieces = new List<Brep>(middleSplit);
        // Sorting by descending box minimum Y puts first the piece whose lowest point sits
        // highest: pieces with minimum Y 2, 8 and 5 order as 8, 5, 2. Only that first piece joins
        // the layer.
        sortedPieces.Sort((a, b) =>
        {
            var minA = a.GetBoundingBox(true).Min;
            var minB = b.GetBoundingBox(true).Min;
            return minB.Y.CompareTo(minA.Y);
        });

        if (offset > 0)
        {
            DrawDebugBrep(sortedPieces[0], Color.Yellow, StringTable2.GetString582());

            foreach (var splitCurve in splitCurves) DrawDebugCurve(splitCurve, Color.Lime, StringTable2.GetString583());

            var core = sortedPieces[0];
            // Naked edges of the kept core piece and of every layer piece are the candidates for
            // the side blends.
            var coreEdges = core.Edges.Where(r => r.Valence == EdgeAdjacency.Naked).ToList();

            var layerEdges = new List<(BrepEdge edge, Brep brep)>();
            foreach (var lb in layerBreps)
                foreach (var edge in lb.Edges)
                    if (edge.Valence == EdgeAdjacency.Naked)
                        layerEdges.Add((edge, lb));

            // 两侧分别在芯部裸边与层裸边之间生成过渡曲面
            double[] sides = { 1.0, -1.0 };
            // Sides are picked by the sign of the edge midpoint's world X, and Math.Sign gives 0
            // at X = 0, so an edge centered exactly there matches neither side. Per side, the core
            // edge with the lowest midpoint Y is paired with the layer edge with the highest
            // midpoint Y.
            foreach (var side in sides)
            {
                var coreEdge = coreEdges
                    .Where(r => Math.Sign(r.PointAtNormalizedLength(0.5).X) == Math.Sign(side))
                    .OrderBy(r => r.PointAtNormalizedLength(0.5).Y)
                    .FirstOrDefault();

                var layerEdge = layerEdges
                    .Where(r => Math.Sign(r.edge.PointAtNormalizedLength(0.5).X) == Math.Sign(side))
                    .OrderByDescending(r => r.edge.PointAtNormalizedLength(0.5).Y)
                    .FirstOrDefault();

                // FirstOrDefault on the tuple list gives a default tuple whose edge is null, so
                // layerEdge.edge is what is tested.
                if (coreEdge == null || layerEdge.edge == null)
                {
                    DrawDebugDot(Point3d.Origin, StringTable2.GetString584() + side, Color.Red);
                    continue;
                }

                var sideColor = side > 0 ? Color.FromArgb(255, 128, 0) : Color.FromArgb(0, 128, 255);

                DrawDebugCurve(coreEdge.ToNurbsCurve(), sideColor, StringTable2.GetString585() + side);
                DrawDebugCurve(layerEdge.edge.ToNurbsCurve(), sideColor, StringTable2.GetString586() + side);

                // The blend uses the first face adjacent to each naked edge, full edge domains, no
                // reversal and tangent continuity at both sides.
                var blends = Brep.CreateBlendSurface(
                    core.Faces[coreEdge.AdjacentFaces()[0]], coreEdge, coreEdge.Domain, false,
                    BlendContinuity.Tangency,
                    layerEdge.brep.Faces[layerEdge.edge.AdjacentFaces()[0]], layerEdge.edge,
                    layerEdge.edge.Domain, false, BlendContinuity.Tangency);

                if (blends != null && blends.Length > 0)
                {
                    foreach (var blend in blends)
                        DrawDebugBrep(blend, Color.Aquamarine, StringTable2.GetString587() + side);
                    blendBreps.AddRange(blends);
                }
                else
                {
                    DrawDebugDot(coreEdge.PointAtNormalizedLength(0.5), StringTable2.GetString588() + side, Color.Red);
                }
            }
        }

        // Join order is the kept layer pieces, the top core piece, every section brep above the
        // lowest, then any blends, at tolerance 0.01; the first joined piece is returned.
        var toJoin = new List<Brep>(layerBreps);
        toJoin.Add(sortedPieces[0]);
        for (var si = 1; si < sectionBreps.Count; si++)
            toJoin.Add(sectionBreps[si]);
        toJoin.AddRange(blendBreps);

        var joined = Brep.JoinBreps(toJoin, 0.1 * 0.1);

        if (joined == null || joined.Length == 0 || joined[0] == null)
        {
            DrawDebugDot(Point3d.Origin, StringTable2.GetString589(), Color.Red);
            return null;
        }

        return joined[0];
    }

    /// <summary>
    ///     封盖模式：截面与外壳做布尔差得到壳体，逐块网格化并锚定接触曲线的最低点。
    /// </summary>
    private void BuildCapShell(List<Brep> breps, Point3d anchor, CanopyModel model, TuningParameters parameters,
        IProgress<string> progress)
    {
        // Cap mode subtracts the outer solid from the section breps, finds where the result
        // touches the outer solid, optionally joins everything into one filleted layer, then
        // meshes each part separately and anchors the lowest vertex along the contact curve.
        Brep outerCap = null;
        var section = model.MiddleStrut2;
        var sectionBreps = section.Breps;

        progress?.Report(StringTable2.GetString558());
        var outerSolid = Brep.JoinBreps(breps, 0.1)?.FirstOrDefault(r => r.IsSolid);

        progress?.Report(StringTable2.GetString559());
        var innerBrep = Brep.JoinBreps(sectionBreps, 0.1)?.FirstOrDefault();

        Brep mainCap = null;
        var mainCenter = Point3d.Unset;
        var outlineCenter = Point3d.Unset;
        Curve mainLoop = null;
        Curve outlineLoop = null;

        if (innerBrep != null)
        {
            var loops = Curve.JoinCurves(
                innerBrep.Edges.Where(r => r.Valence == EdgeAdjacency.Naked).Select(r => r.ToNurbsCurve()).ToList(),
                0.1);
            if (loops != null && loops.Length >= 2)
            {
                // Loops are ordered as in translate mode; here both ends also get planar caps and
                // area centroids, which set the meshing center below.
                var ordered = loops
                    .OrderBy(c => anchor.DistanceTo(AreaMassProperties.Compute(c)?.Centroid ?? Point3d.Origin))
                    .ToArray();
                var mainMass = AreaMassProperties.Compute(ordered[0]);
                var outlineMass = AreaMassProperties.Compute(ordered[^1]);
                if (mainMass != null) mainCenter = mainMass.Centroid;

                if (outlineMass != null) outlineCenter = outlineMass.Centroid;

                mainLoop = ordered[0];
                outlineLoop = ordered[^1];

                mainCap = Brep.CreatePlanarBreps(ordered[0], 0.1)?.FirstOrDefault();
                outerCap = Brep.CreatePlanarBreps(ordered[^1], 0.1)?.FirstOrDefault();
            }
        }

        Brep[] difference = null;
        Curve contactCurve = null;
        if (outerSolid != null)
        {
            progress?.Report(StringTable2.GetString590());
            // The section breps minus the outer solid at tolerance 0.1; difference stays null when
            // the outer solid is missing or Rhino returns nothing.
            difference = Brep.CreateBooleanDifference(sectionBreps.ToArray(), new[] { outerSolid }, 0.1);
            if (difference != null && difference.Length > 0)
            {
                var shell = Brep.JoinBreps(difference, 0.1)?.FirstOrDefault();
                if (shell != null)
                {
                    // An edge of the joined shell counts as contact when its midpoint lies within
                    // 0.5 of the outer solid; contact edges are joined and the longest chain
                    // becomes contactCurve.
                    const double contactTolerance = 0.5;
                    var contactEdges = new List<Curve>();
                    foreach (var edge in shell.Edges)
                    {
                        var mid = edge.PointAtNormalizedLength(0.5);
                        if (outerSolid.ClosestPoint(mid, out var closest, out _, out _, out _, contactTolerance,
                                out _)
                            && mid.DistanceTo(closest) < contactTolerance)
                            contactEdges.Add(edge.ToNurbsCurve());
                    }

                    if (contactEdges.Count > 0)
                    {
                        var joinedContacts = Curve.JoinCurves(contactEdges, 0.1);
                        if (joinedContacts != null && joinedContacts.Length > 0)
                            contactCurve = joinedContacts.OrderByDescending(c => c.GetLength()).First();
                    }
                }
            }
        }

        Point3d center;
        // center is the midpoint of the two loop centroids, so (0, 0, 0) and (0, 10, 4) give (0,
        // 5, 2); if either centroid is unset, the center of the section breps' combined box is
        // used.
        if (mainCenter.IsValid && outlineCenter.IsValid)
        {
            center = new Point3d((mainCenter.X + outlineCenter.X) * 0.5, (mainCenter.Y + outlineCenter.Y) * 0.5,
                (mainCenter.Z + outlineCenter.Z) * 0.5);
        }
        else
        {
            var box = BoundingBox.Empty;
            foreach (var sectionBrep in sectionBreps)
                box.Union(sectionBrep.GetBoundingBox(false));
            center = box.Center;
        }

        var wallCurves = new List<Curve>();

        foreach (var edgeCrv in section.LeftCurves ?? Enumerable.Empty<Curve>())
            if (edgeCrv != null)
                wallCurves.Add(edgeCrv);

        foreach (var edgeCrv in section.RightCurves ?? Enumerable.Empty<Curve>())
            if (edgeCrv != null)
                wallCurves.Add(edgeCrv);

        if (sectionBreps.Count >= 2)
            for (var bi = 0; bi < sectionBreps.Count - 1; bi++)
            {
                var connectCrv = FindSeamCurve(sectionBreps[bi], sectionBreps[bi + 1], 0.1);
                if (connectCrv != null)
                    wallCurves.Add(connectCrv);
            }

        // The contact curve is preferred for anchoring, with the main loop used when no contact
        // edge was found.
        var anchorCurve = contactCurve ?? mainLoop;

        if (outlineLoop != null)
            wallCurves.Add(outlineLoop);

        List<Brep> parts;
        // Difference pieces are used as they are; without them the section breps plus the main cap
        // are meshed. The outer cap is appended in both cases.
        if (difference != null && difference.Length > 0)
        {
            parts = difference.ToList();
            progress?.Report(StringTable2.GetString591());
        }
        else
        {
            parts = new List<Brep>(sectionBreps);
            if (mainCap != null)
                parts.Add(mainCap);
            progress?.Report(StringTable2.GetString592());
        }

        if (outerCap != null)
            parts.Add(outerCap);

        // With a positive Timeout value as radius, every part except the outer cap goes to
        // BuildFilletedLayer, which adds the cap back itself; on success the single filleted layer
        // replaces all parts.
        if (parameters.Timeout() > 0 && outerCap != null && outlineLoop != null)
        {
            var layer = BuildFilletedLayer(parts.Where(b => !ReferenceEquals(b, outerCap)).ToList(), outerCap,
                outlineLoop, parameters.Timeout(), 0.1, progress);
            if (layer != null)
            {
                DrawDebugBrep(layer, Color.Cyan, StringTable2.GetString593());
                parts = new List<Brep> { layer };
            }
        }

        var meshStart = meshes.Count;
        IReadOnlyList<Curve> guideCurves = wallCurves.Count > 0 ? wallCurves : null;
        // Each part gets its own AddMeshGoals call and so its own mesh. Its orientation center is
        // its area centroid when that lies more than 1.0 from the part's surface, as for a curved
        // shell, and the shared center otherwise, as for a flat plate whose centroid lies on it.
        for (var pi = 0; pi < parts.Count; pi++)
        {
            var part = parts[pi];
            var partCenter = center;
            var partMass = AreaMassProperties.Compute(part);
            if (partMass != null)
            {
                var centroid = partMass.Centroid;
                part.ClosestPoint(centroid, out var closest, out _, out _, out _, double.MaxValue, out _);
                if (centroid.DistanceTo(closest) > 1.0)
                    partCenter = centroid;
            }

            progress?.Report(StringTable2.GetString594() + (pi + 1) + StringTable2.GetString595() + parts.Count
                             + StringTable2.GetString596());
            AddMeshGoals(new List<Brep> { part }, parameters.WarmupSteps(), parameters.MinimumSpan(),
                parameters.Damping(), meshes, pressureGoals, vertexMaps, partCenter, guideCurves,
                parameters.MaximumSpan(), parameters.Interval(), parameters.Retries(), progress, parameters.Weight(),
                null, false, 0.02, 5.0, 0.0, 0.01, 5.0, true);
        }

        // Only meshes added in this mode are searched, and this mode adds no AnchorNearestToX
        // anchor.
        AnchorLowestOnCurve(anchorCurve, outerCap, meshStart, parameters.Interval(), progress);
    }

    /// <summary>
    ///     拼合 Brep，并对靠近任一给定曲线的非裸边按统一半径倒圆角。
    /// </summary>
    /// <returns>圆角化后的 Brep；失败返回 null</returns>
    private static Brep FilletJoinedEdges(List<Brep> breps, List<Curve> curves, double radius, double tolerance,
        IProgress<string> progress)
    {
        // Null or empty inputs, or a non-positive radius, return null before any join.
        if (breps == null || breps.Count == 0 || curves == null || curves.Count == 0 || radius <= 0)
            return null;

        progress?.Report(StringTable2.GetString597() + breps.Count + StringTable2.GetString598());

        var joinedBrep = Brep.JoinBreps(breps, tolerance)?.FirstOrDefault();
        if (joinedBrep == null)
        {
            DrawDebugDot(Point3d.Origin, StringTable2.GetString599(), Color.Red);
            progress?.Report(StringTable2.GetString600());
            return null;
        }

        DrawDebugBrep(joinedBrep, Color.Yellow, StringTable2.GetString601() + joinedBrep.Edges.Count
                                                + StringTable2.GetString562() + joinedBrep.Faces.Count);

        // The match distance is five times the join tolerance, so 0.1 gives 0.5; only non-naked
        // edges whose midpoint lies that close to some curve are filleted, each listed once.
        var searchRadius = tolerance * 5;

        var matchedEdgeIndices = new List<int>();
        for (var ei = 0; ei < joinedBrep.Edges.Count; ei++)
        {
            var edge = joinedBrep.Edges[ei];
            if (edge.Valence == EdgeAdjacency.Naked)
                continue;

            var pt = edge.PointAtNormalizedLength(0.5);
            foreach (var curve in curves)
                if (curve.ClosestPoint(pt, out var t2, searchRadius)
                    && pt.DistanceTo(curve.PointAt(t2)) < searchRadius)
                {
                    matchedEdgeIndices.Add(ei);
                    DrawDebugDot(pt, StringTable2.GetString602() + ei
                                     + StringTable2.GetString603() + edge.Valence, Color.Lime);
                    break;
                }
        }

        DrawDebugDot(Point3d.Origin, StringTable2.GetString604()
                                     + matchedEdgeIndices.Count
                                     + StringTable2.GetString595() + joinedBrep.Edges.Count
                                     + StringTable2.GetString605(), Color.Yellow);

        // No matching edge leaves nothing to fillet, which is reported and returned as null.
        if (matchedEdgeIndices.Count == 0)
        {
            progress?.Report(StringTable2.GetString606());
            return null;
        }

        var radii = matchedEdgeIndices.Select(_ => radius).ToList();
        progress?.Report(StringTable2.GetString607() + matchedEdgeIndices.Count
                                                     + StringTable2.GetString608()
                                                     + radius.ToString(StringTable2.GetString68())
                                                     + StringTable2.GetString609());

        var filletResult = Brep.CreateFilletEdges(joinedBrep, matchedEdgeIndices, radii, radii,
            BlendType.Fillet, RailType.RollingBall, tolerance);

        if (filletResult == null || filletResult.Length == 0)
        {
            DrawDebugDot(Point3d.Origin, StringTable2.GetString610(), Color.Red);
            progress?.Report(StringTable2.GetString611());
            return null;
        }

        progress?.Report(StringTable2.GetString612() + filletResult[0].Faces.Count + StringTable2.GetString613());
        return filletResult[0];
    }

    /// <summary>
    ///     将各部分与封盖拼合，并对靠近外轮廓曲线的边按统一半径倒圆角。
    /// </summary>
    /// <returns>圆角化后的 Brep；失败返回 null</returns>
    private static Brep BuildFilletedLayer(
        List<Brep> breps,
        Brep cap,
        Curve outline,
        double radius,
        double tolerance,
        IProgress<string> progress)
    {
        // Returns null after a diagnostic dot when the cap or the outline is missing or the radius
        // is not positive.
        if (cap == null || outline == null || radius <= 0)
        {
            DrawDebugDot(Point3d.Origin, StringTable2.GetString614()
                                         + (cap != null)
                                         + StringTable2.GetString615()
                                         + (outline != null)
                                         + StringTable2.GetString616()
                                         + radius
                                         + StringTable2.GetString459(), Color.Red);
            return null;
        }

        // The cap is appended after the given breps, which is why callers pass the parts without
        // it.
        var layerBreps = new List<Brep>(breps) { cap };
        DrawDebugDot(Point3d.Origin, StringTable2.GetString617()
                                     + layerBreps.Count
                                     + StringTable2.GetString598(), Color.Yellow);

        var joinedBrep = Brep.JoinBreps(layerBreps, tolerance)?.FirstOrDefault();

        if (joinedBrep == null)
        {
            DrawDebugDot(Point3d.Origin, StringTable2.GetString618(), Color.Red);
            progress?.Report(StringTable2.GetString619());
            return null;
        }

        DrawDebugBrep(joinedBrep, Color.Yellow, StringTable2.GetString601() + joinedBrep.Edges.Count
                                                + StringTable2.GetString562() + joinedBrep.Faces.Count);
        DrawDebugCurve(outline, Color.Orange, StringTable2.GetString620());

        var searchRadius = tolerance * 5;
        var matchedEdgeIndices = new List<int>();

        // Unlike FilletJoinedEdges, naked edges are not skipped: every edge whose midpoint lies
        // within five times the tolerance of the outline is selected, 0.5 for the 0.1 passed from
        // BuildCapShell.
        for (var ei = 0; ei < joinedBrep.Edges.Count; ei++)
        {
            var edge = joinedBrep.Edges[ei];
            var pt = edge.PointAtNormalizedLength(0.5);
            if (!outline.ClosestPoint(pt, out var t2, searchRadius)) continue;
            var dist = pt.DistanceTo(outline.PointAt(t2));
            if (dist >= searchRadius) continue;
            matchedEdgeIndices.Add(ei);
            DrawDebugDot(pt,
                StringTable2.GetString602() + ei + StringTable2.GetString603() + edge.Valence
                + StringTable2.GetString621() + dist.ToString(StringTable2.GetString622()),
                Color.Lime);
        }

        DrawDebugDot(Point3d.Origin, StringTable2.GetString623() + matchedEdgeIndices.Count
                                     + StringTable2.GetString595() + joinedBrep.Edges.Count
                                     + StringTable2.GetString605(), Color.Yellow);

        if (matchedEdgeIndices.Count == 0)
        {
            progress?.Report(StringTable2.GetString624());
            return null;
        }

        var radii = matchedEdgeIndices.Select(_ => radius).ToList();
        progress?.Report(StringTable2.GetString607() + matchedEdgeIndices.Count + StringTable2.GetString625()
                         + radius.ToString(StringTable2.GetString68()) + StringTable2.GetString609());

        var filletResult = Brep.CreateFilletEdges(joinedBrep, matchedEdgeIndices, radii, radii,
            BlendType.Fillet,
            RailType.RollingBall, tolerance);
        if (filletResult == null || filletResult.Length == 0)
        {
            DrawDebugDot(Point3d.Origin, StringTable2.GetString626(), Color.Red);
            progress?.Report(StringTable2.GetString627());
            return null;
        }

        progress?.Report(StringTable2.GetString628() + filletResult[0].Faces.Count + StringTable2.GetString613());
        return filletResult[0];
    }

    /// <summary>
    /// Adds the curve to the debug layer of the active document in its own color, with a text dot
    /// at mid-length when a label is given, and redraws every view; without a curve or a document
    /// it does nothing.
    /// </summary>
    private static void DrawDebugCurve(Curve curve, Color color, string label)
    {
        if (curve == null) return;
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;
        // A negative index means no layer has that path, so a top-level layer with that name is
        // created and its index used.
        var layerIndex = doc.Layers.FindByFullPath(StringTable2.GetString629(), -1);
        if (layerIndex < 0)
        {
            var layers = doc.Layers;
            var debugLayer = new Layer { Name = StringTable2.GetString629() };
            layerIndex = layers.Add(debugLayer);
        }

        var layerAttr = new ObjectAttributes
        {
            LayerIndex = layerIndex, ColorSource = ObjectColorSource.ColorFromObject,
            ObjectColor = color
        };

        doc.Objects.AddCurve(curve, layerAttr);

        if (label != null)
        {
            var dot = new TextDot(label, curve.PointAtNormalizedLength(0.5));
            doc.Objects.AddTextDot(dot, layerAttr);
        }

        doc.Views.Redraw();
    }

    /// <summary>
    /// Same layer handling as DrawDebugCurve; the label dot sits at the brep's area centroid and is
    /// left out when that cannot be computed.
    /// </summary>
    private static void DrawDebugBrep(Brep brep, Color color, string label)
    {
        if (brep == null) return;
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;
        var layerIndex = doc.Layers.FindByFullPath(StringTable2.GetString629(), -1);
        if (layerIndex < 0)
        {
            var layers = doc.Layers;
            var debugLayer = new Layer { Name = StringTable2.GetString629() };
            layerIndex = layers.Add(debugLayer);
        }

        var layerAttr = new ObjectAttributes
        {
            LayerIndex = layerIndex, ColorSource = ObjectColorSource.ColorFromObject,
            ObjectColor = color
        };

        doc.Objects.AddBrep(brep, layerAttr);

        if (label != null)
        {
            var massProps = AreaMassProperties.Compute(brep);
            if (massProps != null)
            {
                var dot = new TextDot(label, massProps.Centroid);
                doc.Objects.AddTextDot(dot, layerAttr);
            }
        }

        doc.Views.Redraw();
    }

    /// <summary>
    /// Same layer handling as DrawDebugCurve; the label dot goes at the center of the mesh's box.
    /// </summary>
    private static void DrawDebugMesh(Mesh mesh, Color color, string label)
    {
        if (mesh == null) return;
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;
        var layerIndex = doc.Layers.FindByFullPath(StringTable2.GetString629(), -1);
        if (layerIndex < 0)
        {
            var layers = doc.Layers;
            var debugLayer = new Layer { Name = StringTable2.GetString629() };
            layerIndex = layers.Add(debugLayer);
        }

        var layerAttr = new ObjectAttributes
        {
            LayerIndex = layerIndex, ColorSource = ObjectColorSource.ColorFromObject,
            ObjectColor = color
        };

        doc.Objects.AddMesh(mesh, layerAttr);

        if (label != null)
        {
            var dotPos = mesh.GetBoundingBox(false).Center;
            var dot = new TextDot(label, dotPos);
            doc.Objects.AddTextDot(dot, layerAttr);
        }

        doc.Views.Redraw();
    }

    /// <summary>
    /// Adds only a text dot on the debug layer; many callers pass the world origin, so their dots
    /// pile up there.
    /// </summary>
    private static void DrawDebugDot(Point3d point, string text, Color color)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;
        var layerIndex = doc.Layers.FindByFullPath(StringTable2.GetString629(), -1);
        if (layerIndex < 0)
        {
            var layers = doc.Layers;
            var debugLayer = new Layer { Name = StringTable2.GetString629() };
            layerIndex = layers.Add(debugLayer);
        }

        var layerAttr = new ObjectAttributes
        {
            LayerIndex = layerIndex, ColorSource = ObjectColorSource.ColorFromObject,
            ObjectColor = color
        };
        var dot = new TextDot(text, point);
        doc.Objects.AddTextDot(dot, layerAttr);
        doc.Views.Redraw();
    }

    /// <summary>
    ///     在曲线附近、从 <paramref name="meshStart" /> 开始的网格顶点中，锚定 Z 最低的一点。
    /// </summary>
    private void AnchorLowestOnCurve(Curve curve, Brep cap, int meshStart, double reach, IProgress<string> progress)
    {
        // The search distance is at least 1.0: reach 0.3 searches within 1.0 and reach 4 within 4.
        // A null curve adds no anchor but still reports a count of zero.
        var searchDistance = Math.Max(reach, 1.0);
        var anchored = 0;

        if (curve != null)
        {
            // The inflated curve box rejects far vertices cheaply before ClosestPoint, which fails
            // when no curve point lies within searchDistance.
            var searchBox = curve.GetBoundingBox(false);
            searchBox.Inflate(searchDistance);
            var lowest = Point3d.Unset;
            var lowestZ = double.MaxValue;
            // Only meshes from meshStart on are scanned, at their unsolved positions; equal Z is
            // skipped, so the first vertex found at the lowest height wins.
            for (var mi = meshStart; mi < meshes.Count; mi++)
            {
                var mesh = meshes[mi];
                for (var vi = 0; vi < mesh.Vertices.Count; vi++)
                {
                    var pt = (Point3d)mesh.Vertices[vi];
                    if (!searchBox.Contains(pt))
                        continue;
                    if (!curve.ClosestPoint(pt, out _, searchDistance))
                        continue;
                    if (pt.Z >= lowestZ)
                        continue;
                    lowestZ = pt.Z;
                    lowest = pt;
                }
            }

            // lowest stays Unset when no vertex passed every test, and then no anchor is added.
            if (lowest.IsValid)
            {
                // The anchor sits at the vertex's own position with strength double.MaxValue;
                // AssignPIndex later ties it to the particle at that position.
                GetGoals().Add(new Anchor(lowest, lowest, double.MaxValue));
                anchored++;
            }
        }

        progress?.Report(StringTable2.GetString630() + anchored + StringTable2.GetString631());
    }

    /// <summary>
    ///     删除中心点位于 Brep 内部的网格面，返回删除数量。
    /// </summary>
    private static int RemoveFacesInside(Mesh mesh, Brep brep, double tolerance)
    {
        // Each face is judged by the average of its three or four corners, so a face straddling
        // the brep surface is kept or removed by that single point.
        var insideFaces = new List<int>();
        for (var fi = 0; fi < mesh.Faces.Count; fi++)
        {
            var face = mesh.Faces[fi];
            var a = (Point3d)mesh.Vertices[face.A];
            var b = (Point3d)mesh.Vertices[face.B];
            var c = (Point3d)mesh.Vertices[face.C];
            Point3d faceCenter;
            if (face.IsQuad)
            {
                var d = (Point3d)mesh.Vertices[face.D];
                faceCenter = new Point3d(
                    (a.X + b.X + c.X + d.X) * 0.25,
                    (a.Y + b.Y + c.Y + d.Y) * 0.25,
                    (a.Z + b.Z + c.Z + d.Z) * 0.25);
            }
            else
            {
                faceCenter = new Point3d(
                    (a.X + b.X + c.X) / 3.0,
                    (a.Y + b.Y + c.Y) / 3.0,
                    (a.Z + b.Z + c.Z) / 3.0);
            }

            if (brep.IsPointInside(faceCenter, tolerance, false))
                insideFaces.Add(fi);
        }

        if (insideFaces.Count == 0)
            return 0;

        // Removal runs from the highest index down so the remaining indices stay valid; Compact
        // then drops vertices no face uses.
        foreach (var idx in insideFaces.OrderByDescending(r => r))
            mesh.Faces.RemoveAt(idx);

        mesh.Compact();
        return insideFaces.Count;
    }

    /// <summary>
    ///     删除质心靠近另一 Brep 的面；全部靠近时返回 null。
    /// </summary>
    private static Brep RemoveFacesNear(Brep brep, Brep other, double tolerance)
    {
        // The threshold is five times tolerance, 0.5 for 0.1. The input is never altered: it is
        // returned as is when no face is near, null when every face is near, and otherwise a
        // trimmed duplicate.
        var threshold = tolerance * 5.0;

        var nearFaces = new List<int>();

        for (var fi = 0; fi < brep.Faces.Count; fi++)
        {
            var amp = AreaMassProperties.Compute(brep.Faces[fi]);
            // Faces without area properties are never treated as near.
            if (amp == null)
                continue;
            var centroid = amp.Centroid;

            if (other.ClosestPoint(centroid, out var closest, out _, out _, out _, threshold, out _)
                && centroid.DistanceTo(closest) < threshold)
                nearFaces.Add(fi);
        }

        if (nearFaces.Count == 0)
            return brep;

        if (nearFaces.Count == brep.Faces.Count)
            return null;

        var trimmed = brep.DuplicateBrep();
        foreach (var idx in nearFaces.OrderByDescending(r => r))
            trimmed.Faces.RemoveAt(idx);

        trimmed.Compact();
        return trimmed;
    }

    /// <summary>
    ///     在两个 Brep 的闭合裸边环中，找出质心距离最近的一对，返回第一个 Brep 的那条环。
    /// </summary>
    private static Curve FindSeamCurve(Brep first, Brep second, double tolerance)
    {
        // Naked edges of each brep are joined into loops and every pair of loops is compared by
        // area centroid; loops whose area properties cannot be computed are skipped.
        var curvesA = first.Edges
            .Where(r => r.Valence == EdgeAdjacency.Naked)
            .Select(r => r.ToNurbsCurve()).ToArray();
        var curvesB = second.Edges
            .Where(r => r.Valence == EdgeAdjacency.Naked)
            .Select(r => r.ToNurbsCurve()).ToArray();

        var joinedA = Curve.JoinCurves(curvesA, tolerance);
        var joinedB = Curve.JoinCurves(curvesB, tolerance);
        if (joinedA == null || joinedB == null) return null;

        var bestDist = double.MaxValue;
        Curve resultCurve = null;
        foreach (var loopA in joinedA)
        {
            var propsA = AreaMassProperties.Compute(loopA);
            if (propsA == null) continue;

            foreach (var loopB in joinedB)
            {
                var propsB = AreaMassProperties.Compute(loopB);
                if (propsB == null) continue;

                var dist = propsA.Centroid.DistanceTo(propsB.Centroid);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    resultCurve = loopA;
                }
            }
        }

        // The closest pair must be nearer than ten times tolerance, 1.0 for 0.1, or null is
        // returned; only the first brep's loop is returned.
        if (bestDist >= tolerance * 10)
            return null;

        return resultCurve;
    }

    /// <summary>
    ///     将 Brep 网格化（重网格为三角形），为每条边添加弹簧、为每个面添加压力目标，
    ///     并登记网格及其压力目标以便求解后回写顶点位置。
    /// </summary>
    /// <param name="breps">待网格化的 Brep。</param>
    /// <param name="edgeLength">目标网格边长。</param>
    /// <param name="springStrength">默认弹簧强度。</param>
    /// <param name="pressure">面压力。</param>
    /// <param name="guideCurves">重网格引导曲线；靠近它们的边使用 <paramref name="guideStrength" />。</param>
    private void AddMeshGoals(List<Brep> breps, double edgeLength, double springStrength, double pressure,
        List<Mesh> meshList, List<(int Idx, IGoal Goal)> pressureMap, List<Dictionary<int, int>> vertexMapList,
        Point3d? center = null, IReadOnlyList<Curve> guideCurves = null, double guideStrength = 0,
        double guideWidth = 0, double retries = 0,
        IProgress<string> progress = null,
        double weight = 1.0, Brep cutter = null, bool adaptive = false, double minFactor = 0.02,
        double maxFactor = 5.0, double capacity = 0.0,
        double lowerBound = 0.01, double upperBound = 5.0, bool scaleByArea = true)
    {
        // The guide curves are drawn in violet first, even when the breps later yield no mesh.
        var debugCurves = new List<Curve>();
        if (guideCurves != null)
            debugCurves.AddRange(guideCurves);
        DrawBreps(Color.Violet, debugCurves, StringTable2.GetString102());

        // The initial mesh has edges no longer than edgeLength and no shorter than 0.3 of it, so
        // edgeLength 10 allows edges from 3 to 10 before remeshing.
        var meshing = new MeshingParameters
        {
            MaximumEdgeLength = edgeLength,
            MinimumEdgeLength = edgeLength * 0.3,
            RefineGrid = true,
            SimplePlanes = false,
            JaggedSeams = false
        };

        var joinedBreps = new List<Brep>();
        // Breps are joined with a loose tolerance of 2.0 so neighboring pieces mesh together; if
        // the join returns null the breps are meshed one by one.
        joinedBreps.AddRange(Brep.JoinBreps(breps, 2.0) ?? breps.ToArray());

        var combMesh = new Mesh();
        for (var bi = 0; bi < joinedBreps.Count; bi++)
        {
            progress?.Report(StringTable2.GetString632() + (bi + 1) + StringTable2.GetString595()
                             + joinedBreps.Count + StringTable2.GetString596());

            var parts = Mesh.CreateFromBrep(joinedBreps[bi], meshing);
            if (parts == null)
                continue;

            foreach (var part in parts) combMesh.Append(part);
        }

        // Triangulating and welding with an angle tolerance of pi lets the appended pieces share
        // vertices across every crease before remeshing; Compact drops unused vertices.
        combMesh.Faces.ConvertQuadsToTriangles();
        combMesh.Weld(Math.PI);
        combMesh.Compact();

        // Returning here, before meshList, vertexMapList or pressureMap change, keeps those three
        // lists in step when no face was produced.
        if (combMesh.Faces.Count == 0)
            return;

        progress?.Report(StringTable2.GetString633() + combMesh.Faces.Count + StringTable2.GetString634()
                         + edgeLength.ToString(StringTable2.GetString68()) + StringTable2.GetString609());

        // Quad remeshing targets the same edge length, detects hard edges and follows the guide
        // curves when there are any; a null or empty result keeps the triangulated mesh.
        var quadParams = new QuadRemeshParameters
        {
            TargetEdgeLength = edgeLength,
            AdaptiveQuadCount = false,
            AdaptiveSize = 0,
            DetectHardEdges = true,
            GuideCurveInfluence = 2
        };
        var quadMesh = guideCurves != null && guideCurves.Count > 0
            ? combMesh.QuadRemesh(quadParams, guideCurves)
            : combMesh.QuadRemesh(quadParams);

        if (quadMesh != null && quadMesh.Faces.Count > 0)
        {
            // The remeshed quads are split into triangles because the springs and pressure goals
            // below read only corners A, B and C.
            quadMesh.Faces.ConvertQuadsToTriangles();
            quadMesh.Weld(Math.PI);
            quadMesh.Compact();
            combMesh = quadMesh;
        }

        // 移除位于切除体内部的面
        if (cutter != null)
        {
            // Faces whose center lies inside the cutter within 0.1 are removed; if none are left,
            // the method returns before registering a mesh.
            var removed = RemoveFacesInside(combMesh, cutter, 0.1);
            if (removed > 0)
                progress?.Report(StringTable2.GetString635() + removed + StringTable2.GetString636());

            if (combMesh.Faces.Count == 0)
                return;
        }

        combMesh.UnifyNormals();

        // 采样面法向，若多数朝向中心则翻转
        var meshCenter = center ?? combMesh.GetBoundingBox(false).Center;
        // With no center given, the mesh's own box center is the reference, and orientation is
        // checked only when that point is valid.
        if (meshCenter.IsValid && combMesh.Faces.Count > 0)
        {
            combMesh.FaceNormals.ComputeFaceNormals();

            var sampleCount = Math.Min(20, combMesh.Faces.Count);
            var inwardCount = 0;
            for (var six = 0; six < sampleCount; six++)
            {
                // Up to 20 faces are sampled at even index steps, so 100 faces give indices 0, 5,
                // 10 up to 95; a sample counts as inward when its normal points against the vector
                // from the center to the face center.
                var fi = six * combMesh.Faces.Count / sampleCount;
                var face = combMesh.Faces[fi];
                var a = (Point3d)combMesh.Vertices[face.A];
                var b = (Point3d)combMesh.Vertices[face.B];
                var c = (Point3d)combMesh.Vertices[face.C];
                var faceCenter = new Point3d((a.X + b.X + c.X) / 3.0, (a.Y + b.Y + c.Y) / 3.0, (a.Z + b.Z + c.Z) / 3.0);
                var outward = faceCenter - meshCenter;
                if ((Vector3d)combMesh.FaceNormals[fi] * outward < 0) inwardCount++;
            }

            // A flip needs a strict majority: 11 of 20 samples, or 2 of 3, since 3 / 2 is 1 in
            // integer division.
            if (inwardCount > sampleCount / 2)
                combMesh.Flip(true, true, true);
        }

        // halfWidth is half the guide width, or half the edge length when no width is set; a width
        // of 4 gives 2.
        var halfWidth = guideWidth > 0 ? guideWidth * 0.5 : edgeLength * 0.5;
        if (guideCurves != null && guideCurves.Count > 0 && guideWidth > 0)
        {
            // Vertex colors mark guide proximity only when a width is set: yellow within halfWidth
            // of a guide, orange-red elsewhere.
            var curveVertexFlags = FlagVerticesNearCurves(combMesh, guideCurves, halfWidth);
            combMesh.VertexColors.Clear();
            for (var vci = 0; vci < combMesh.Vertices.Count; vci++)
                combMesh.VertexColors.Add(curveVertexFlags[vci] ? Color.Yellow : Color.OrangeRed);
        }

        var mesh = combMesh;
        // meshIndex is read before the add, so it is this mesh's position in meshList, and the
        // empty map added next takes the same position in vertexMapList.
        var meshIndex = meshList.Count;
        meshList.Add(mesh);

        // 顶点 → 粒子索引映射，在分配粒子索引后填充
        vertexMapList.Add(new Dictionary<int, int>());

        // Guide stiffness applies only with guide curves and a positive guideStrength, with
        // guideTolerance then equal to halfWidth.
        var hasCurveGuide = guideCurves != null && guideStrength > 0;
        var guideTolerance = hasCurveGuide ? halfWidth : 0;

        BoundingBox[] curveBboxes = null;
        if (hasCurveGuide)
        {
            // Each non-null guide's box is inflated by the tolerance and reused to skip
            // ClosestPoint for far edges; null guides are skipped in the spring loop, so their
            // empty box slots are never read.
            curveBboxes = new BoundingBox[guideCurves.Count];
            for (var ci = 0; ci < guideCurves.Count; ci++)
                if (guideCurves[ci] != null)
                {
                    curveBboxes[ci] = guideCurves[ci].GetBoundingBox(false);
                    curveBboxes[ci].Inflate(guideTolerance);
                }
        }

        var meshFaceCount = mesh.Faces.Count;
        progress?.Report(StringTable2.GetString637() + meshFaceCount + StringTable2.GetString638());

        // Each triangle's area is half the length of the cross product of the two edge vectors
        // from corner A.
        var faceAreas = new double[meshFaceCount];
        for (var fi = 0; fi < meshFaceCount; fi++)
        {
            var face = mesh.Faces[fi];
            var edgeAB = (Point3d)mesh.Vertices[face.B] - (Point3d)mesh.Vertices[face.A];
            var edgeAC = (Point3d)mesh.Vertices[face.C] - (Point3d)mesh.Vertices[face.A];
            faceAreas[fi] = 0.5 * Vector3d.CrossProduct(edgeAB, edgeAC).Length;
        }

        // 边 → 相邻面
        var edgeAdjacency = new Dictionary<(int, int), List<int>>();
        // Edge keys store the smaller vertex index first, so an edge shared by two triangles has
        // one entry listing both faces, while a boundary edge lists one.
        for (var fi = 0; fi < meshFaceCount; fi++)
        {
            var face = mesh.Faces[fi];
            int[] corners = { face.A, face.B, face.C };
            for (var ci = 0; ci < 3; ci++)
            {
                var a = Math.Min(corners[ci], corners[(ci + 1) % 3]);
                var b = Math.Max(corners[ci], corners[(ci + 1) % 3]);
                var key = (a, b);
                if (!edgeAdjacency.TryGetValue(key, out var faces))
                {
                    faces = new List<int>(2);
                    edgeAdjacency[key] = faces;
                }

                faces.Add(fi);
            }
        }

        var processedEdges = new HashSet<(int, int)>();
        for (var fi = 0; fi < meshFaceCount; fi++)
        {
            if (fi > 0 && fi % 500 == 0)
                progress?.Report(StringTable2.GetString637() + fi + StringTable2.GetString595() + meshFaceCount
                                 + StringTable2.GetString638());

            var face = mesh.Faces[fi];
            int[] faceVertices = { face.A, face.B, face.C };

            // 每条边只加一次弹簧
            for (var ei = 0; ei < 3; ei++)
            {
                var u = faceVertices[ei];
                var v = faceVertices[(ei + 1) % faceVertices.Length];
                var edgeKey = (Math.Min(u, v), Math.Max(u, v));
                // HashSet.Add returns false for an edge already seen from a neighboring face, so
                // each mesh edge gets one spring.
                if (!processedEdges.Add(edgeKey))
                    continue;

                var pu = (Point3d)mesh.Vertices[u];
                var pv = (Point3d)mesh.Vertices[v];

                // 靠近引导曲线的边使用引导强度
                var edgeK = springStrength;
                // An edge takes guideStrength when its midpoint lies in a guide's inflated box and
                // within guideTolerance of that guide; the first matching guide ends the search.
                if (hasCurveGuide)
                {
                    var edgeMid = new Point3d((pu.X + pv.X) * 0.5, (pu.Y + pv.Y) * 0.5, (pu.Z + pv.Z) * 0.5);
                    for (var ci = 0; ci < guideCurves.Count; ci++)
                    {
                        var cc = guideCurves[ci];
                        if (cc == null) continue;
                        if (!curveBboxes[ci].Contains(edgeMid)) continue;
                        if (!cc.ClosestPoint(edgeMid, out _, guideTolerance)) continue;
                        edgeK = guideStrength;
                        break;
                    }
                }

                // 按相邻面积缩放：k = k0 · ΣA / L²
                var restLength = pu.DistanceTo(pv);
                double springK;
                if (scaleByArea)
                {
                    var areaSum = 0.0;
                    if (edgeAdjacency.TryGetValue(edgeKey, out var adjFaces))
                        foreach (var af in adjFaces)
                            areaSum += faceAreas[af];

                    // k = edgeK × (sum of adjacent face areas) / L². With edgeK 1 and L 2,
                    // adjacent areas 1.5 and 2.5 give 1 × 4 / 4 = 1, and a boundary edge with one
                    // face of area 2 gives 0.5. Lengths at or below 1e-12 keep edgeK so no
                    // division by zero occurs.
                    springK = restLength > 1e-12 ? edgeK * areaSum / (restLength * restLength) : edgeK;
                }
                else
                {
                    springK = edgeK;
                }

                // The rest length is the edge's meshed length; adaptive mode adds EdgeLengthGoal
                // with the min and max factors, otherwise a Kangaroo Spring.
                if (adaptive)
                    GetGoals().Add(new EdgeLengthGoal(pu, pv, restLength, springK, minFactor, maxFactor));
                else
                    GetGoals().Add(new Spring(pu, pv, restLength, springK));
            }

            var pa = (Point3d)mesh.Vertices[face.A];
            var pb = (Point3d)mesh.Vertices[face.B];
            var pc = (Point3d)mesh.Vertices[face.C];
            // One pressure goal per triangle, built from its corner positions; pressureMap ties it
            // to meshIndex so MapPressureVertices can match its particles back to this mesh's
            // vertices.
            var pressureGoal = new Pressure(new[] { pa, pb, pc }, pressure);
            GetGoals().Add(pressureGoal);
            pressureMap.Add((meshIndex, pressureGoal));
        }

        // The finished mesh is drawn in pink for inspection.
        DrawBreps(Color.Pink, new List<Mesh> { mesh }, StringTable2.GetString102());
    }

    /// <summary>
    ///     锚定全部网格中 X 最接近给定值的顶点。
    /// </summary>
    private void AnchorNearestToX(double baseX)
    {
        // Without meshes no anchor is added. Every mesh added so far is appended into one
        // temporary mesh, and the vertex with the smallest distance in X to baseX is anchored, the
        // first found winning ties; the stored meshes are not changed.
        if (meshes.Count == 0) return;

        var allMeshes = new Mesh();
        foreach (var part in meshes) allMeshes.Append(part);
        allMeshes.Weld(0.01);
        allMeshes.Compact();

        var curDist = double.MaxValue;
        var bestPt = Point3d.Unset;
        for (var vi = 0; vi < allMeshes.Vertices.Count; vi++)
        {
            var pt = (Point3d)allMeshes.Vertices[vi];
            var absDx = Math.Abs(pt.X - baseX);
            if (absDx < curDist)
            {
                curDist = absDx;
                bestPt = pt;
            }
        }

        // bestPt stays Unset only when the combined mesh has no vertices.
        if (!bestPt.IsValid) return;

        GetGoals().Add(new Anchor(bestPt, bestPt, double.MaxValue));
    }

    private void AddSectionSprings(CanopyModel model, TuningParameters parameters)
    {
        // Both point lists must exist; pairs are matched by index up to the shorter list, so 12
        // section points and 10 rig points give 10 springs.
        var sectionPoints = model.BackSource?.GetSectionPoints();
        var rigPoints = model.MainRig2?.TargetPoints;
        if (sectionPoints == null || rigPoints == null) return;

        // 对应点之间按当前距离加弹簧
        var count = Math.Min(sectionPoints.Count, rigPoints.Count);
        for (var i = 0; i < count; i++)
        {
            // The rest length is the current distance, so each spring resists change from the
            // starting spacing; its strength comes from parameters.BatchSize().
            var restLength = sectionPoints[i].DistanceTo(rigPoints[i]);
            GetGoals().Add(new Spring(sectionPoints[i], rigPoints[i], restLength, parameters.BatchSize()));
        }
    }

    // 为所有目标分配粒子索引，并建立网格顶点 → 粒子索引映射
    public void AssignParticleIndices(PhysicalSystem system, double tolerance)
    {
        // Must run after BuildGoals and before GetMeshes: every goal is first registered with the
        // system, which sets its particle indices, and only then can the vertex maps be built from
        // the pressure goals.
        foreach (var goal in GetGoals()) system.AssignPIndex(goal, tolerance);

        MapPressureVertices(pressureGoals, meshes, vertexMaps);

        MapPressureVertices(secondaryPressureGoals, secondaryMeshes, secondaryVertexMaps);
    }

    // 通过压力目标的粒子位置匹配网格顶点（按 0.01 精度取整）
    private static void MapPressureVertices(List<(int Idx, IGoal Goal)> pressureGoalMap,
        List<Mesh> meshList, List<Dictionary<int, int>> maps)
    {
        // Keys are coordinates times 100, rounded, so points that agree to about 0.01 share a key;
        // (1.234, 5.678, 0.004) becomes (123, 568, 0). TryAdd keeps the first vertex when two
        // share a key.
        var vertexKeys = new Dictionary<(long, long, long), int>[meshList.Count];
        for (var mi = 0; mi < meshList.Count; mi++)
        {
            var mesh = meshList[mi];
            var lookup = new Dictionary<(long, long, long), int>(mesh.Vertices.Count);
            for (var vi = 0; vi < mesh.Vertices.Count; vi++)
            {
                var pt = (Point3d)mesh.Vertices[vi];
                (long, long, long) key = ((long)Math.Round(pt.X * 100),
                    (long)Math.Round(pt.Y * 100),
                    (long)Math.Round(pt.Z * 100));
                lookup.TryAdd(key, vi);
            }

            vertexKeys[mi] = lookup;
        }

        foreach (var (meshIndex, goal) in pressureGoalMap)
        {
            // Goals with fewer than three indices or positions are skipped. Each corner's key
            // picks the mesh vertex, the first goal to claim a vertex wins, and later goals
            // touching it are ignored.
            if (goal.PIndex is not { Length: >= 3 } || goal.PPos is not { Length: >= 3 }) continue;
            var map = maps[meshIndex];
            var lookup = vertexKeys[meshIndex];
            for (var i = 0; i < 3; i++)
            {
                var pt = goal.PPos[i];
                (long, long, long) key = ((long)Math.Round(pt.X * 100),
                    (long)Math.Round(pt.Y * 100),
                    (long)Math.Round(pt.Z * 100));
                if (!lookup.TryGetValue(key, out var vertexIndex) || map.ContainsKey(vertexIndex))
                    continue;

                // The vertex now points to the particle AssignPIndex gave this corner, which
                // ApplyParticlePositions reads after solving.
                map[vertexIndex] = goal.PIndex[i];
            }
        }
    }

    /// <summary>
    ///     返回按求解后粒子位置更新的主网格。
    /// </summary>
    public List<Mesh> GetMeshes(PhysicalSystem system)
    {
        // Uses the primary lists; before AssignParticleIndices has run, the maps are empty and
        // unmoved copies come back.
        return ApplyParticlePositions(system, meshes, vertexMaps);
    }

    /// <summary>
    ///     返回按求解后粒子位置更新的次级网格。
    /// </summary>
    public List<Mesh> GetSecondaryMeshes(PhysicalSystem system)
    {
        return ApplyParticlePositions(system, secondaryMeshes, secondaryVertexMaps);
    }

    public List<Point3d> GetParticlePositions(PhysicalSystem system)
    {
        return new List<Point3d>();
    }

    /// <summary>
    ///     复制网格，并把已映射顶点移动到对应粒子的位置。
    /// </summary>
    private static List<Mesh> ApplyParticlePositions(PhysicalSystem system, List<Mesh> meshList,
        List<Dictionary<int, int>> maps)
    {
        var result = new List<Mesh>();
        for (var i = 0; i < meshList.Count; i++)
        {
            // Each mesh is duplicated so the stored meshes keep their unsolved positions and can
            // be mapped again after another solve; vertices without a map entry keep their
            // original position.
            var dup = meshList[i].DuplicateMesh();
            var map = maps[i];

            for (var vi = 0; vi < dup.Vertices.Count; vi++)
                if (map.TryGetValue(vi, out var ppIdx))
                {
                    // The stored indices refer to the particles of the system passed to
                    // AssignParticleIndices, so the same system is expected here.
                    var pos = system.Particles[ppIdx].Position;
                    dup.Vertices.SetVertex(vi, pos.X, pos.Y, pos.Z);
                }

            // Normals are rebuilt because the vertex positions changed.
            dup.RebuildNormals();
            result.Add(dup);
        }

        return result;
    }

    /// <summary>
    ///     标记距离任一曲线不超过容差的网格顶点。
    /// </summary>
    private static bool[] FlagVerticesNearCurves(Mesh mesh, IReadOnlyList<Curve> curves, double tolerance,
        BoundingBox[] boxes = null)
    {
        // Boxes are built only when the caller passes none; supplied boxes are used as given,
        // already inflated by the caller.
        if (boxes == null)
        {
            boxes = new BoundingBox[curves.Count];
            for (var ci = 0; ci < curves.Count; ci++)
                if (curves[ci] != null)
                {
                    boxes[ci] = curves[ci].GetBoundingBox(false);
                    boxes[ci].Inflate(tolerance);
                }
        }

        var curveVertexFlags = new bool[mesh.Vertices.Count];
        // A vertex is flagged when it lies inside a curve's box and within tolerance of that
        // curve; the first match ends its search.
        for (var vi = 0; vi < mesh.Vertices.Count; vi++)
        {
            var pt = (Point3d)mesh.Vertices[vi];
            for (var ci = 0; ci < curves.Count; ci++)
            {
                var cc = curves[ci];
                if (cc == null) continue;
                if (!boxes[ci].Contains(pt)) continue;
                if (!cc.ClosestPoint(pt, out _, tolerance)) continue;
                curveVertexFlags[vi] = true;
                break;
            }
        }

        return curveVertexFlags;
    }

    /// <summary>
    ///     对含有曲线附近顶点的面做一次细分：三角形分为 4 个三角形，四边形分为 4 个四边形。
    /// </summary>
    private static Mesh SubdivideNearCurves(Mesh mesh, IReadOnlyList<Curve> curves, double tolerance,
        BoundingBox[] boxes)
    {
        // Faces with at least one flagged corner are split once; all other faces are copied with
        // the same vertex indices.
        var curveVertexFlags = FlagVerticesNearCurves(mesh, curves, tolerance, boxes);

        var result = new Mesh();

        // Original vertices are copied first in the same order, so the original face indices stay
        // valid in the result and new midpoints get higher indices.
        for (var vi = 0; vi < mesh.Vertices.Count; vi++)
            result.Vertices.Add((Point3d)mesh.Vertices[vi]);

        // 共享边的中点只创建一次
        var edgeMidIndex = new Dictionary<(int, int), int>();

        Func<int, int, int> getOrCreateMidpoint = (a, b) =>
        {
            // Keying by the sorted pair makes two split neighbors reuse the same midpoint vertex
            // on their shared edge.
            var key = (Math.Min(a, b), Math.Max(a, b));
            if (!edgeMidIndex.TryGetValue(key, out var idx))
            {
                var pa = (Point3d)mesh.Vertices[key.Item1];
                var pb = (Point3d)mesh.Vertices[key.Item2];
                var pm = new Point3d((pa.X + pb.X) * 0.5, (pa.Y + pb.Y) * 0.5, (pa.Z + pb.Z) * 0.5);
                idx = result.Vertices.Add(pm);
                edgeMidIndex[key] = idx;
            }

            return idx;
        };

        for (var fi = 0; fi < mesh.Faces.Count; fi++)
        {
            var face = mesh.Faces[fi];

            var hasCurveVertex = curveVertexFlags[face.A] || curveVertexFlags[face.B]
                                                          || curveVertexFlags[face.C]
                                                          || !face.IsTriangle
                                                          && curveVertexFlags[face.D];

            if (!hasCurveVertex)
            {
                if (face.IsTriangle)
                    result.Faces.AddFace(face.A, face.B, face.C);
                else
                    result.Faces.AddFace(face.A, face.B, face.C, face.D);
                continue;
            }

            if (face.IsTriangle)
            {
                var m01 = getOrCreateMidpoint(face.A, face.B);
                var m12 = getOrCreateMidpoint(face.B, face.C);
                var m20 = getOrCreateMidpoint(face.C, face.A);

                // Three corner triangles plus one middle triangle from the three edge midpoints,
                // each keeping the winding of the source face.
                result.Faces.AddFace(face.A, m01, m20);
                result.Faces.AddFace(m01, face.B, m12);
                result.Faces.AddFace(m20, m12, face.C);
                result.Faces.AddFace(m01, m12, m20);
            }
            else
            {
                var m01 = getOrCreateMidpoint(face.A, face.B);
                var m12 = getOrCreateMidpoint(face.B, face.C);
                var m23 = getOrCreateMidpoint(face.C, face.D);
                var m30 = getOrCreateMidpoint(face.D, face.A);

                // 四边形中心
                var center = new Point3d(
                    ((Point3d)mesh.Vertices[face.A]).X + ((Point3d)mesh.Vertices[face.B]).X
                                                       + ((Point3d)mesh.Vertices[face.C]).X +
                                                       ((Point3d)mesh.Vertices[face.D]).X,
                    ((Point3d)mesh.Vertices[face.A]).Y + ((Point3d)mesh.Vertices[face.B]).Y
                                                       + ((Point3d)mesh.Vertices[face.C]).Y +
                                                       ((Point3d)mesh.Vertices[face.D]).Y,
                    ((Point3d)mesh.Vertices[face.A]).Z + ((Point3d)mesh.Vertices[face.B]).Z
                                                       + ((Point3d)mesh.Vertices[face.C]).Z +
                                                       ((Point3d)mesh.Vertices[face.D]).Z) * 0.25;
                // The quad center, the corner sum times 0.25, is added as a new unshared vertex,
                // and the four new quads meet at it.
                var cIdx = result.Vertices.Add(center);

                result.Faces.AddFace(face.A, m01, cIdx, m30);
                result.Faces.AddFace(m01, face.B, m12, cIdx);
                result.Faces.AddFace(cIdx, m12, face.C, m23);
                result.Faces.AddFace(m30, cIdx, m23, face.D);
            }
        }

        // Face and vertex normals are computed for the new mesh, since none were copied over.
        result.FaceNormals.ComputeFaceNormals();
        result.Normals.ComputeNormals();
        return result;
    }

    /// <summary>
    ///     在曲线附近反复细分网格，直到边长从当前值接近目标值（最多 5 次）。
    /// </summary>
    private static Mesh RefineNearCurves(Mesh mesh, IReadOnlyList<Curve> curves, double tolerance,
        double targetLength, double currentLength)
    {
        // The input mesh is returned unchanged when there are no curves, the target is not
        // positive, or the current length is already at or below the target.
        if (curves == null || curves.Count == 0) return mesh;
        if (targetLength <= 0 || currentLength <= targetLength) return mesh;

        // The proximity threshold is at least targetLength: tolerance 1 and target 2 give 2.
        var threshold = Math.Max(tolerance * 0.5, targetLength);

        // The number of rounds needed to halve currentLength down to targetLength, capped at 5: 8
        // to 1 gives 3, 10 to 1 gives 3.32 rounded up to 4, and 100 to 1 gives 7, capped to 5.
        var count = Math.Min(5, (int)Math.Ceiling(Math.Log(currentLength / targetLength) / Math.Log(2)));

        // Boxes are built once and reused every round; each round flags vertices of the newest
        // mesh, so midpoints added near the curves are split again in the next round.
        var boxes = new BoundingBox[curves.Count];
        for (var ci = 0; ci < curves.Count; ci++)
            if (curves[ci] != null)
            {
                boxes[ci] = curves[ci].GetBoundingBox(false);
                boxes[ci].Inflate(threshold);
            }

        var wrk = mesh;
        for (var iteration = 0; iteration < count; iteration++)
            wrk = SubdivideNearCurves(wrk, curves, threshold, boxes);
        return wrk;
    }
}
