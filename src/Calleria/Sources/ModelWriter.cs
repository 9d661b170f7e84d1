/*
 * Turns a cached canopy model and simulation settings into one list of text lines describing a
 * simulation model: materials, sections and steps, a NURBS surface for each convertible brep face,
 * trim loops and trim curves, contacts, boundaries, loads and temperatures. ExportModel drives the
 * run. It adds materials and sections, caps and writes the source breps and their mirror copies,
 * and writes canopy breps when the settings are symmetric. It then derives contacts and
 * temperatures from the faces recorded along the way. Each Add method appends to its own list and
 * takes ids from counters held on the instance, so ids interleave in call order. BuildOutput runs
 * last and joins the lists in a fixed order, so every Add step must finish before it.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using App.Caching;
using App.Resources;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
#pragma warning disable CS8602

namespace Canopy
{
    /// <summary>
    /// Output collects in per-block lists and counters that nothing here resets, so one instance
    /// serves a single ExportModel call; a second call would continue the numbering and append to
    /// the earlier lines.
    /// </summary>
    class ModelWriter
    {
        /// <summary>
        /// Width of the id block for each element's trim curves: curve id = EdgeIdStride *
        /// elementId + trimIndex + 1. Element 3 with trim index 5 gives 3006, and an untrimmed
        /// element 3 uses 3001 to 3004. Ids stay inside their element's block while the trim index
        /// is below 999.
        /// </summary>
        private const int EdgeIdStride = 1000;
        /// <summary>
        /// Shared by surface control points, trim curve control points and the two end nodes of
        /// each line curve, so node ids are unique across all three and follow the order in which
        /// they are written.
        /// </summary>
        private int nextNodeId = 1;
        /// <summary>
        /// Each face that converts to a NURBS surface takes the next value, and the same number
        /// serves as its surface id, edge id, elset id and key in faceEntries.
        /// </summary>
        private int nextElementId = 1;
        private int nextContactId = 1;
        private int nextMaterialId = 1;
        /// <summary>
        /// Steps and sections draw from this one counter. With symmetric settings the solid step
        /// gets 1, the solid section 2, the interface section 3 and the base step 4; without them
        /// the base step gets 3.
        /// </summary>
        private int nextSectionId = 1;
        /// <summary>
        /// Shared by contact loads and temperature entries; contacts are added first, so
        /// temperature ids continue after the last contact load.
        /// </summary>
        private int nextLoadId = 1;
        /// <summary>
        /// Each list is filled by its own Add method and copied by BuildOutput in a fixed order,
        /// whatever order the lines were added in.
        /// </summary>
        private readonly List<string> materialLines = new();
        private readonly List<string> sectionLines = new();
        private readonly List<string> surfaceLines = new();
        private readonly List<string> loopLines = new();
        private readonly List<string> curveLines = new();
        private readonly List<string> nodeLines = new();
        private readonly List<string> elsetLines = new();
        private readonly List<string> contactLines = new();
        private readonly List<string> boundaryLines = new();
        private readonly List<string> temperatureLines = new();
        /// <summary>
        /// Ids of the temperature entries, listed a second time near the end of the output.
        /// </summary>
        private readonly List<int> loadIds = new();
        private readonly List<string> loadLines = new();
        private readonly List<int> outputIds = new();
        private readonly List<string> predefinedLines = new();
        private readonly List<int> elementIds = new();
        /// <summary>
        /// Every face written by AddFace, with its element id, owning brep and face, kept for the
        /// later contact, temperature and pairing passes.
        /// </summary>
        private readonly List<(int edgeSolidId, Brep brep, BrepFace face)> faceEntries = new();

        /// <summary>
        /// The order of steps matters. Faces refer to section ids, so the sections are created
        /// first. AddOriginContacts and AddTemperatures walk faceEntries, so every face must be
        /// added before them.
        /// </summary>
        public List<string> ExportModel(App.Caching.CanopyModel model, SimulationSettings settings)
        {
            // Sets the current thread's culture so that doubles concatenated straight into lines,
            // such as material and section values, also use '.' as the decimal separator.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

            // Both materials are always added, solid first, so the solid material gets id 1 and
            // the interface material id 2 even when no interface section refers to it.
            var solidMaterialId = AddMaterial(StringTable2.GetString220(), settings.MaxStress(), settings.PoissonRatio(), settings.ThermalExpansion());
            var interfaceMaterialId = AddMaterial(StringTable2.GetString221(), settings.Temperature(), settings.Friction(), settings.HeatCapacity());
            var solidSectionId = AddSolidSection(solidMaterialId, settings.Damping());
            // Stays -1 unless the settings are symmetric; it is only used inside the symmetric
            // branch further down.
            int interfaceSetId = -1;
            if (settings.IsSymmetric())
            {
                interfaceSetId = AddInterfaceSection(interfaceMaterialId, settings.Viscosity(), settings.Gravity(), settings.Porosity());
            }
            // Created after the sections, so its id follows theirs; every contact line written
            // later refers to this step.
            int uqElementId = AddBaseStep();
            var source = model.BackSource;
            if (source != null && source.GetSurfaces() != null)
            {
                foreach (var brep in source.GetSurfaces())
                {
                    if (brep is null) continue;
                    // Each brep is capped first so open borders with closed planar outlines become
                    // closed where possible; the face ids are then taken from the capped result.
                    var capped = CapNakedEdges(brep);
                    AddSolidBrep(capped, solidSectionId, settings);
                }
            }
            // Mirroring needs a set origin; when it is Point3d.Unset only the original breps are
            // written.
            if (source != null && source.GetSurfaces() != null && source.GetMirrorOrigin() != Point3d.Unset)
            {
                // Plane.WorldYZ.Normal is the world X axis, so the mirror plane is parallel to YZ
                // through the origin: with origin (5,0,0) a point (7,1,2) maps to (3,1,2).
                var transform = Transform.Mirror(
                    new Rhino.Geometry.Plane(source.GetMirrorOrigin(), Plane.WorldYZ.Normal));

                foreach (var brep in source.GetSurfaces())
                {
                    if (brep is null) continue;
                    // Transform changes a brep in place, so working on a copy leaves the source
                    // breps as they were for the second GetSurfaces pass and for later use.
                    var mirrored = brep.DuplicateBrep();
                    mirrored.Transform(transform);

                    var cappedMirror = CapNakedEdges(mirrored);
                    AddSolidBrep(cappedMirror, solidSectionId, settings);
                }
            }
            // Canopy breps are written only for symmetric settings, with the interface section,
            // and are not capped.
            if (settings.IsSymmetric())
            {
                if (model.CanopyBreps != null)
                    foreach (var brep in model.CanopyBreps)
                    {
                        if (brep is null) continue;
                        AddInterfaceBrep(brep, interfaceSetId, settings);
                    }
            }
            // Passes the base step id, which each contact line names.
            AddOriginContacts(model, settings, uqElementId);
            AddTemperatures(settings);
            BuildOutput(settings);
            // BuildOutput only reads the collected lists, so the returned list reflects everything
            // added above.
            return BuildOutput(settings);
        }

        /// <summary>
        /// Writes one material block and returns its id. The values go out in the order primary,
        /// tertiary, secondary, so the caller's third argument lands before the second.
        /// </summary>
        private int AddMaterial(string name, double primary, double secondary, double tertiary)
        {
            var setId = nextMaterialId++;
            materialLines.Add(StringTable2.GetString222());

            materialLines.Add(StringTable2.GetString223() + setId + StringTable2.GetString224());
            materialLines.Add(StringTable2.GetString225() + primary);
            materialLines.Add(StringTable2.GetString226());
            materialLines.Add(StringTable2.GetString227() + tertiary);
            materialLines.Add(StringTable2.GetString228() + secondary);

            return setId;
        }
        /// <summary>
        /// Creates its own step through AddStep before taking a section id, so the step id is one
        /// less than the returned section id and is written into the section block.
        /// </summary>
        private int AddSolidSection(int materialId, double value)
        {
            int stepId = AddStep();
            var sectionId = nextSectionId++;
            sectionLines.Add(StringTable2.GetString222());

            sectionLines.Add(StringTable2.GetString229() + sectionId + StringTable2.GetString230());
            sectionLines.Add(StringTable2.GetString231() + materialId);
            sectionLines.Add(StringTable2.GetString232() + stepId);
            sectionLines.Add(StringTable2.GetString233() + value);
            sectionLines.Add(StringTable2.GetString234());

            return sectionId;
        }
        /// <summary>
        /// Like AddSolidSection but without a step of its own. The extra three-line block is
        /// written only when first or second is non-zero; with both zero the section keeps its
        /// basic lines.
        /// </summary>
        private int AddInterfaceSection(int materialId, double value, double first, double second)
        {
            var sectionId = nextSectionId++;
            sectionLines.Add(StringTable2.GetString222());

            sectionLines.Add(StringTable2.GetString229() + sectionId + StringTable2.GetString235());
            sectionLines.Add(StringTable2.GetString231() + materialId);
            sectionLines.Add(StringTable2.GetString233() + value);
            sectionLines.Add(StringTable2.GetString236());

            if (first != 0 || second != 0)
            {
                sectionLines.Add(StringTable2.GetString237() + first + StringTable2.GetString238() + second + StringTable2.GetString239());
                sectionLines.Add(StringTable2.GetString240());
                sectionLines.Add(StringTable2.GetString241());
            }

            return sectionId;
        }

        /// <summary>
        /// Takes its id from the section counter and writes the step into sectionLines, so steps
        /// and sections interleave in the output in creation order.
        /// </summary>
        private int AddStep()
        {
            var stepId = nextSectionId++;
            sectionLines.Add(StringTable2.GetString242());

            sectionLines.Add(StringTable2.GetString229() + stepId + StringTable2.GetString243());
            sectionLines.Add(StringTable2.GetString244());
            sectionLines.Add(StringTable2.GetString245());
            sectionLines.Add(StringTable2.GetString246());
            sectionLines.Add(StringTable2.GetString247());

            return stepId;
        }

        /// <summary>
        /// Same layout as AddStep with one line swapped and one line fewer; the id it returns is
        /// the step that contacts refer to.
        /// </summary>
        private int AddBaseStep()
        {
            var stepId = nextSectionId++;
            sectionLines.Add(StringTable2.GetString242());

            sectionLines.Add(StringTable2.GetString229() + stepId + StringTable2.GetString243());
            sectionLines.Add(StringTable2.GetString248());
            sectionLines.Add(StringTable2.GetString245());
            sectionLines.Add(StringTable2.GetString247());

            return stepId;
        }

        /// <summary>
        /// Simply cap naked edges to fill holes
        /// </summary>
        private static Brep CapNakedEdges(Brep brep)
        {
            // Null passes straight through; callers already skip null breps.
            if (brep is null) return brep;

            // Only outer naked edges are taken (the first flag); inner naked edges are ignored.
            var nakedEdges = brep.DuplicateNakedEdgeCurves(true, false);
            if (nakedEdges is null || nakedEdges.Length == 0) return brep;

            // Joined with a 0.1 tolerance so edges with small gaps still chain into loops; chains
            // that stay open are skipped below.
            var joined = Curve.JoinCurves(nakedEdges, 1e-1);
            if (joined is null || joined.Length == 0) return brep;

            var headers = new List<Brep> { brep };
            foreach (var loop in joined)
            {
                if (!loop.IsClosed) continue;
                // Only closed planar loops give caps; for a non-planar loop CreatePlanarBreps
                // returns null and that hole stays open.
                var cap = Brep.CreatePlanarBreps(loop, tolerance: 1e-2);
                if (cap != null)
                    headers.AddRange(cap);
            }

            // When no loop could be capped, only the original brep is in the list, so it is
            // returned unchanged.
            if (headers.Count <= 1) return brep;

            // Joining can give several pieces; only the first is kept, and if joining gives
            // nothing the uncapped brep is returned.
            var joinedBreps = Brep.JoinBreps(headers, tolerance: 1e-1);
            return joinedBreps?.FirstOrDefault() ?? brep;
        }

        /// <summary>
        /// Writes each face with the given section; the brep gets no entry of its own beyond its
        /// faces.
        /// </summary>
        private void AddSolidBrep(Brep brep, int sectionId, SimulationSettings settings)
        {
            if (brep is null) return;
            foreach (var face in brep.Faces)
                AddFace(brep, face, sectionId, settings);
        }

        /// <summary>
        /// Same walk over faces as AddSolidBrep; only the section id passed in differs.
        /// </summary>
        private void AddInterfaceBrep(Brep brep, int sectionId, SimulationSettings settings)
        {
            if (brep is null) return;
            foreach (var face in brep.Faces)
                AddFace(brep, face, sectionId, settings);
        }

        /// <summary>
        /// Faces whose surface cannot become NURBS are skipped before an id is taken, so element
        /// ids stay consecutive over the written faces.
        /// </summary>
        private void AddFace(Brep brep, BrepFace face, int sectionId, SimulationSettings settings)
        {
            var nurbsSurface = face.UnderlyingSurface().ToNurbsSurface();
            if (nurbsSurface is null)
                return;

            var elementId = nextElementId++;
            elementIds.Add(elementId);
            faceEntries.Add((elementId, brep, face));

            // The surface's edge id equals its element id; trim curves use the separate block
            // derived through EdgeIdStride.
            var edgeId = elementId;
            AddSurface(elementId, edgeId, nurbsSurface);

            AddTrimLoops(elementId, brep, face);

            // Ties the element to its section in the element set block.
            elsetLines.Add($"{StringTable2.GetString249()}{elementId}{StringTable2.GetString250()}{sectionId}{StringTable2.GetString251()}{elementId}");

            // A zero Resolution or MeshOrder selects a fixed text; any other value is appended to
            // a prefix. For example, Resolution 3 gives that prefix followed by 3.
            var cdisBCName = settings.Resolution() == 0 ? StringTable2.GetString252() : $"{StringTable2.GetString253()}{settings.Resolution()}";
            var cdisBCField = settings.MeshOrder() == 0 ? StringTable2.GetString254() : $"{StringTable2.GetString255()}{settings.MeshOrder()}";

            boundaryLines.Add(
                $"{StringTable2.GetString256()}{elementId}{StringTable2.GetString251()}{cdisBCName}{StringTable2.GetString251()}{cdisBCField}{StringTable2.GetString257()}{settings.InnerCount()}{StringTable2.GetString258()}{settings.OuterCount()}");
        }

        /// <summary>
        /// Writes the surface header with the highest control point index in U and V (count minus
        /// one), both degrees, padded knot vectors and periodic flags, then one node line per
        /// weighted control point.
        /// </summary>
        private void AddSurface(int elementId, int edgeId, NurbsSurface surface)
        {
            var numberOfControlPointsU = surface.Points.CountU;
            var numberOfControlPointsV = surface.Points.CountV;
            var isUPeriodic = surface.IsPeriodic(0);
            var isVPeriodic = surface.IsPeriodic(1);

            surfaceLines.Add(StringTable2.GetString259());
            surfaceLines.Add(StringTable2.GetString260());
            surfaceLines.Add(StringTable2.GetString259());

            surfaceLines.Add($"{StringTable2.GetString261()}{elementId}{StringTable2.GetString262()}");
            surfaceLines.Add($"{StringTable2.GetString263()}{edgeId}");
            surfaceLines.Add($"{StringTable2.GetString264()}{numberOfControlPointsU - 1}");
            surfaceLines.Add($"{StringTable2.GetString265()}{numberOfControlPointsV - 1}");
            surfaceLines.Add($"{StringTable2.GetString266()}{surface.Degree(0)}");
            surfaceLines.Add($"{StringTable2.GetString267()}{surface.Degree(1)}");
            surfaceLines.Add(StringTable2.GetString268() + FormatSurfaceKnots(surface.KnotsU, isUPeriodic));
            surfaceLines.Add(StringTable2.GetString269() + FormatSurfaceKnots(surface.KnotsV, isVPeriodic));
            if (isUPeriodic)
                surfaceLines.Add(StringTable2.GetString270());
            if (isVPeriodic)
                surfaceLines.Add(StringTable2.GetString271());
            surfaceLines.Add($"{StringTable2.GetString272()}{elementId}");
            surfaceLines.Add(StringTable2.GetString222());

            surfaceLines.Add($"{StringTable2.GetString273()}{edgeId}");

            // V is the outer loop, so U varies fastest. A 4 by 3 net writes (0,0), (1,0), (2,0),
            // (3,0), (0,1) and so on, taking 12 consecutive node ids.
            for (var j = 0; j < numberOfControlPointsV; j++)
            {
                for (var k = 0; k < numberOfControlPointsU; k++)
                {
                    // Location is the Euclidean point; the weight is written as a separate column.
                    var cp = surface.Points.GetControlPoint(k, j);
                    var nodeId = nextNodeId++;
                    surfaceLines.Add(
                        $"{StringTable2.GetString274()}{nodeId}{StringTable2.GetString275()}{FormatNumber(cp.Location.X)}{StringTable2.GetString275()}{FormatNumber(cp.Location.Y)}{StringTable2.GetString275()}{FormatNumber(cp.Location.Z)}{StringTable2.GetString275()}{FormatNumber(cp.Weight)}");
                }
            }
        }

        /// <summary>
        /// Lists outer loops before inner loops and leaves loops of other types out. Each loop gets
        /// a 1-based number within the face, type 0 for outer or 1 for inner, and its trim curve
        /// ids in trim order.
        /// </summary>
        private void AddTrimLoops(int elementId, Brep brep, BrepFace face)
        {
            var builder = new StringBuilder();
            builder.Append($"{StringTable2.GetString276()}{elementId}");

            var surfaceLoop = face.Loops.Where(c => c.LoopType == BrepLoopType.Outer).ToList();
            var innerLoop = face.Loops.Where(c => c.LoopType == BrepLoopType.Inner).ToList();
            var loop = surfaceLoop.Concat(innerLoop).ToList();

            // A face with no outer or inner loop falls back to a rectangle over the whole surface
            // domain.
            if (loop.Count == 0)
            {
                AddUntrimmedLoop(elementId, face);
                return;
            }

            var loopModelId = 0;
            foreach (var l in loop)
            {
                var trimType = l.LoopType == BrepLoopType.Outer ? 0 : 1;

                var trimEdgeIds = new List<int>();

                foreach (var trim in l.Trims)
                {
                    // For element 2, trim index 0 gives 2001 and trim index 4 gives 2005;
                    // AddInterfacePairs and AddOriginContacts rebuild the same ids.
                    var trimEdgeId = EdgeIdStride * elementId + trim.TrimIndex + 1;
                    trimEdgeIds.Add(trimEdgeId);
                    AddTrimCurve(trimEdgeId, trim);
                }

                var numberOfLoop = $"{StringTable2.GetString277()}{++loopModelId}{StringTable2.GetString275()}{trimType}";
                foreach (var i in trimEdgeIds)
                    numberOfLoop += $"{StringTable2.GetString275()}{i}{StringTable2.GetString278()}";

                builder.Clear();
                builder.Append($"{StringTable2.GetString276()}{elementId}");

                // Each loop gets its own header block naming the element, so a face with one hole
                // writes two blocks.
                loopLines.Add(StringTable2.GetString259());
                loopLines.Add(StringTable2.GetString279());
                loopLines.Add(StringTable2.GetString259());
                loopLines.Add($"{StringTable2.GetString276()}{elementId}");
                loopLines.Add(numberOfLoop);
            }
        }

        /// <summary>
        /// Builds a four-edge loop over the full domain, bottom, right, top, left. With u in [0,10]
        /// and v in [0,5], the edges run (0,0)→(10,0), (10,0)→(10,5), (10,5)→(0,5) and (0,5)→(0,0),
        /// with ids 1000 * elementId + 1 to + 4.
        /// </summary>
        private void AddUntrimmedLoop(int elementId, BrepFace face)
        {
            var underlyingSurface = face.UnderlyingSurface();
            var nurbsSurface = underlyingSurface.ToNurbsSurface();
            var u = nurbsSurface.Domain(0);
            var v = nurbsSurface.Domain(1);

            var edgeIdStart = EdgeIdStride * elementId;

            var u1 = edgeIdStart + 1;
            // The last two arguments are the knot range. Edges along U use the U domain and edges
            // along V the V domain, whichever way they run.
            AddLineCurve(u1, u.Min, v.Min, u.Max, v.Min, u.Min, u.Max);
            var u2 = edgeIdStart + 2;
            AddLineCurve(u2, u.Max, v.Min, u.Max, v.Max, v.Min, v.Max);
            var u3 = edgeIdStart + 3;
            AddLineCurve(u3, u.Max, v.Max, u.Min, v.Max, u.Min, u.Max);
            var u4 = edgeIdStart + 4;
            AddLineCurve(u4, u.Min, v.Max, u.Min, v.Min, v.Min, v.Max);

            loopLines.Add(StringTable2.GetString259());
            loopLines.Add(StringTable2.GetString279());
            loopLines.Add(StringTable2.GetString259());
            loopLines.Add($"{StringTable2.GetString276()}{elementId}");
            loopLines.Add($"{StringTable2.GetString280()}{u1}{StringTable2.GetString281()}{u2}{StringTable2.GetString281()}{u3}{StringTable2.GetString281()}{u4}{StringTable2.GetString278()}");
        }

        /// <summary>
        /// Trims lie in the face's (u,v) parameter space, so each control point is written with its
        /// X and Y plus its weight. Control points go to nodeLines, and the curve block lists their
        /// node ids. A trim that cannot become NURBS writes no curve block.
        /// </summary>
        private void AddTrimCurve(int curveId, BrepTrim trim)
        {
            var nurbsLine = trim.ToNurbsCurve();
            if (nurbsLine is null)
                return;
            var numberOfLines = nurbsLine.Points.Count;

            curveLines.Add(StringTable2.GetString259());
            curveLines.Add(StringTable2.GetString282());
            curveLines.Add(StringTable2.GetString259());
            curveLines.Add($"{StringTable2.GetString283()}{curveId}{StringTable2.GetString284()}");
            curveLines.Add($"{StringTable2.GetString285()}{curveId}");
            // Highest control point index, matching the surface convention of count minus one.
            curveLines.Add($"{StringTable2.GetString264()}{numberOfLines - 1}");
            curveLines.Add($"{StringTable2.GetString266()}{nurbsLine.Degree}");
            curveLines.Add(StringTable2.GetString268() + FormatCurveKnots(nurbsLine.Knots));
            curveLines.Add(StringTable2.GetString222());

            curveLines.Add($"{StringTable2.GetString286()}{curveId}");
            foreach (var cp in nurbsLine.Points)
            {
                var nodeId = nextNodeId++;

                nodeLines.Add($"{StringTable2.GetString287()}{nodeId}{StringTable2.GetString275()}{FormatNumber(cp.Location.X)}{StringTable2.GetString275()}{FormatNumber(cp.Location.Y)}{StringTable2.GetString288()}{FormatNumber(cp.Weight)}");
                curveLines.Add($"{StringTable2.GetString289()}{nodeId}");
            }
        }

        /// <summary>
        /// Writes a straight two-node curve in parameter space with the clamped knot vector start,
        /// start, end, end. Its degree and count lines are fixed, and both nodes end with the same
        /// fixed text.
        /// </summary>
        private void AddLineCurve(int curveId, double startU, double startV, double endU, double endV, double knotStart, double knotEnd)
        {
            curveLines.Add(StringTable2.GetString259());
            curveLines.Add(StringTable2.GetString282());
            curveLines.Add(StringTable2.GetString259());
            curveLines.Add($"{StringTable2.GetString283()}{curveId}{StringTable2.GetString284()}");
            curveLines.Add($"{StringTable2.GetString285()}{curveId}");
            curveLines.Add(StringTable2.GetString290());
            curveLines.Add(StringTable2.GetString291());
            curveLines.Add(StringTable2.GetString268() + FormatNumber(knotStart) + StringTable2.GetString292() + FormatNumber(knotStart) + StringTable2.GetString292() + FormatNumber(knotEnd) + StringTable2.GetString292() + FormatNumber(knotEnd));
            curveLines.Add(StringTable2.GetString222());

            curveLines.Add($"{StringTable2.GetString286()}{curveId}");
            var nodeId1 = nextNodeId++;
            var nodeId2 = nextNodeId++;
            nodeLines.Add($"{StringTable2.GetString287()}{nodeId1}{StringTable2.GetString275()}{FormatNumber(startU)}{StringTable2.GetString275()}{FormatNumber(startV)}{StringTable2.GetString293()}");
            nodeLines.Add($"{StringTable2.GetString287()}{nodeId2}{StringTable2.GetString275()}{FormatNumber(endU)}{StringTable2.GetString275()}{FormatNumber(endV)}{StringTable2.GetString293()}");
            curveLines.Add($"{StringTable2.GetString289()}{nodeId1}");
            curveLines.Add($"{StringTable2.GetString289()}{nodeId2}");
        }

        /// <summary>
        /// Adds a contact only when a mirror origin is set. It goes through recorded faces whose
        /// surface passes within 1.0 of that origin and, for each, picks the trim whose edge lies
        /// nearest to it.
        /// </summary>
        private void AddOriginContacts(App.Caching.CanopyModel model, SimulationSettings settings, int stepId)
        {
            var mesh = model.BackSource;
            if (mesh == null)
                return;

            var v = mesh.GetMirrorOrigin();
            if (v == Point3d.Unset)
                return;

            foreach (var item in faceEntries)
            {
                var solidId = item.edgeSolidId;
                var brepFace = item.face;

                var surface = brepFace.UnderlyingSurface();
                // Faces whose closest-point search fails are skipped.
                if (!surface.ClosestPoint(v, out var uParameter, out var vParameter))
                    continue;

                var pt = surface.PointAt(uParameter, vParameter);

                // The distance is measured to the face's underlying surface, found by its closest
                // point to the origin.
                if (pt.DistanceTo(v) > 1.0)
                    continue;

                var matchedSurfaceId = -1;
                var minDistance = double.MaxValue;

                // Among trims that have an edge, the one whose edge midpoint lies nearest the
                // origin wins; the midpoint is taken at the middle of the parameter domain, not by
                // arc length.
                foreach (var loop in brepFace.Loops)
                {
                    foreach (var trim in loop.Trims)
                    {
                        var edge = trim.Edge;
                        if (edge is null)
                            continue;

                        var edgeCenter = edge.PointAt(edge.Domain.Mid);
                        var dist = edgeCenter.DistanceTo(v);
                        if (dist < minDistance)
                        {
                            minDistance = dist;
                            matchedSurfaceId = EdgeIdStride * solidId + trim.TrimIndex + 1;
                        }
                    }
                }

                // Stays -1 when no trim has an edge; otherwise it is at least 1001, since element
                // ids start at 1.
                if (matchedSurfaceId >= 0)
                {
                    // Contact and load counters advance together here: one load line per contact,
                    // pointing back to the contact id and the solid.
                    var setId = nextContactId++;
                    contactLines.Add(
                        $"{StringTable2.GetString294()}{setId}{StringTable2.GetString250()}{stepId}{StringTable2.GetString295()}{matchedSurfaceId}{StringTable2.GetString296()}{solidId}");

                    var setId2 = nextLoadId++;
                    loadLines.Add(
                        $"{StringTable2.GetString297()}{setId2}{StringTable2.GetString251()}{solidId}{StringTable2.GetString298()}{setId}{StringTable2.GetString299()}");
                }
            }
        }

        /// <summary>
        /// The same Absorption value applies to every face; zero or negative skips all temperature
        /// lines. Each face takes an id from the shared load counter, so after two contact loads
        /// the first temperature id is 3.
        /// </summary>
        private void AddTemperatures(SimulationSettings settings)
        {
            foreach (var item in faceEntries)
            {
                var id = item.edgeSolidId;
                var temperature = settings.Absorption();
                if (temperature <= 0)
                    continue;

                var predefineSetId = nextLoadId++;
                loadIds.Add(predefineSetId);
                temperatureLines.Add(
                    $"{StringTable2.GetString300()}{predefineSetId}{StringTable2.GetString301()}{id}{StringTable2.GetString302()}{temperature}");
            }
        }

        /// <summary>
        /// Compares each pair of recorded faces once (i &lt; j), trim by trim, and writes a contact
        /// line and a boundary line for each matching pair of edges.
        /// </summary>
        private void AddInterfacePairs(int stepId, SimulationSettings settings)
        {
            var tol = .1;
            var param_tol = 1.0;
            var duplicateCheck = new HashSet<(int, int, int, int)>();

            for (var i = 0; i < faceEntries.Count; i++)
            {
                for (var j = i + 1; j < faceEntries.Count; j++)
                {
                    var (id1, brep1, face1) = faceEntries[i];
                    var (id2, brep2, face2) = faceEntries[j];

                    // Reference equality decides which matching rule applies: faces of the same
                    // brep object can share topological edges, faces of different breps only
                    // coincide geometrically.
                    var sameBrep = ReferenceEquals(brep1, brep2);

                    foreach (var loop1 in face1.Loops)
                    foreach (var trim1 in loop1.Trims)
                    {
                        var edge1 = trim1.Edge;
                        if (edge1 == null) continue;

                        foreach (var loop2 in face2.Loops)
                        foreach (var trim2 in loop2.Trims)
                        {
                            var edge2 = trim2.Edge;
                            if (edge2 == null) continue;

                            var isDuplicate = false;

                            if (sameBrep)
                            {
                                // Within one brep, two trims match when they use the same
                                // topological edge, which is the seam the two faces share.
                                isDuplicate = edge1.EdgeIndex == edge2.EdgeIndex;
                            }
                            else
                            {
                                var crv1 = edge1.EdgeCurve;
                                var crv2 = edge2.EdgeCurve;

                                if (crv1 is not null && crv2 is not null)
                                {
                                    var start1 = crv1.PointAtStart;
                                    var end1 = crv1.PointAtEnd;
                                    var mid1 = crv1.PointAt(crv1.Domain.Mid);

                                    var start2 = crv2.PointAtStart;
                                    var end2 = crv2.PointAtEnd;
                                    var mid2 = crv2.PointAt(crv2.Domain.Mid);

                                    // Across breps, edges match when start, end and parametric
                                    // midpoint each lie within 1.0, in the same direction or
                                    // reversed. For example, a straight edge (0,0,0)→(10,0,0)
                                    // matches (10,0.5,0)→(0,0,0) in reverse.
                                    var matchNormal = start1.DistanceTo(start2) < param_tol &&
                                                      end1.DistanceTo(end2) < param_tol &&
                                                      mid1.DistanceTo(mid2) < param_tol;

                                    var matchReverse = start1.DistanceTo(end2) < param_tol &&
                                                       end1.DistanceTo(start2) < param_tol &&
                                                       mid1.DistanceTo(mid2) < param_tol;

                                    isDuplicate = matchNormal || matchReverse;
                                }
                            }

                            if (!isDuplicate) continue;

                            // Keeps each pair of trims to at most one contact line.
                            var key = (id1, trim1.TrimIndex, id2, trim2.TrimIndex);
                            if (!duplicateCheck.Add(key))
                                continue;

                            // Same id formula as AddTrimLoops, so the contact names the trim
                            // curves written there.
                            var surfId1 = EdgeIdStride * id1 + trim1.TrimIndex + 1;
                            var surfId2 = EdgeIdStride * id2 + trim2.TrimIndex + 1;

                            // The full parameter range of each trim is written with the pair,
                            // together with the fixed tolerance tol of 0.1.
                            var domain1 = trim1.Domain;
                            var domain2 = trim2.Domain;

                            var pairId = nextContactId++;
                            contactLines.Add(
                                $"{StringTable2.GetString294()}{pairId}{StringTable2.GetString250()}{stepId}{StringTable2.GetString295()}{surfId1}{StringTable2.GetString296()}{id1}{StringTable2.GetString295()}{surfId2}{StringTable2.GetString296()}{id2}{StringTable2.GetString303()}{tol}{StringTable2.GetString304()}{FormatNumber(domain1.Min)}{StringTable2.GetString305()}{FormatNumber(domain1.Max)}{StringTable2.GetString306()}{StringTable2.GetString307()}{FormatNumber(domain2.Min)}{StringTable2.GetString305()}{FormatNumber(domain2.Max)}{StringTable2.GetString306()}{StringTable2.GetString308()}");
                            // Each contact pair also gets a boundary entry keyed by its pair id.
                            boundaryLines.Add(
                                $"{StringTable2.GetString309()}{pairId}{StringTable2.GetString310()}");
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Builds the result in a fixed order. First come fixed header lines, the analysis block
        /// for the body type and shared settings. Then come materials, sections, surfaces, loops,
        /// curves, nodes, element sets, contacts, boundaries, loads, temperatures and the listed
        /// ids. Only lines already in the lists appear.
        /// </summary>
        private List<string> BuildOutput(SimulationSettings settings)
        {
            var r = new List<string>();

            r.Add(StringTable2.GetString259());
            r.Add(StringTable2.GetString311());
            r.Add(StringTable2.GetString259());

            r.Add(StringTable2.GetString222());
            r.Add(StringTable2.GetString312());
            r.Add(StringTable2.GetString313());
            r.Add(StringTable2.GetString222());

            // Static, Dynamic and Modal each add their own lines; any other value adds nothing
            // here.
            switch (settings.SourceBody())
            {
                case BodyInput.Static:
                    r.Add(StringTable2.GetString314());
                    r.Add(StringTable2.GetString315());
                    r.Add(StringTable2.GetString316());
                    r.Add(StringTable2.GetString317());
                    r.Add(StringTable2.GetString318());
                    break;
                case BodyInput.Dynamic:
                    r.Add(StringTable2.GetString319());
                    r.Add(StringTable2.GetString320());
                    r.Add(StringTable2.GetString315());
                    r.Add(StringTable2.GetString316());
                    r.Add(StringTable2.GetString317());
                    r.Add(StringTable2.GetString318());
                    r.Add(StringTable2.GetString321() + settings.Samples());
                    r.Add(StringTable2.GetString322() + settings.MaxPoints());
                    r.Add(StringTable2.GetString323() + settings.Tolerance());
                    r.Add(StringTable2.GetString324());
                    r.Add(StringTable2.GetString325());
                    r.Add(StringTable2.GetString326() + settings.SmoothingPasses());
                    break;
                case BodyInput.Modal:
                    r.Add(StringTable2.GetString327());
                    r.Add(StringTable2.GetString318());
                    r.Add(StringTable2.GetString316());
                    r.Add(StringTable2.GetString315());
                    r.Add(StringTable2.GetString317());
                    r.Add(StringTable2.GetString328() + settings.RetryCount());
                    r.Add(StringTable2.GetString322() + settings.TimeoutSeconds());
                    r.Add(StringTable2.GetString323() + settings.Tolerance());
                    r.Add(StringTable2.GetString329());
                    break;
            }

            r.Add(StringTable2.GetString222());

            r.Add(StringTable2.GetString330());
            r.Add(StringTable2.GetString331());
            r.Add(StringTable2.GetString222());
            r.Add(StringTable2.GetString332());
            r.Add(StringTable2.GetString333());
            r.Add(StringTable2.GetString334());
            r.Add(StringTable2.GetString335());
            r.Add(StringTable2.GetString336());
            r.Add(StringTable2.GetString337());
            r.Add(StringTable2.GetString338());
            r.Add(StringTable2.GetString339());
            r.Add(StringTable2.GetString340());
            r.Add(StringTable2.GetString341());
            r.Add(StringTable2.GetString342());
            r.Add(StringTable2.GetString343());
            r.Add(StringTable2.GetString344());
            r.Add(StringTable2.GetString345());
            r.Add(StringTable2.GetString346() + settings.ModelName());
            r.Add(StringTable2.GetString347());
            r.Add(StringTable2.GetString348());
            r.Add(StringTable2.GetString349());
            r.Add(StringTable2.GetString350());

            // Dynamic runs also add a start index line here and an extra trailer at the end.
            if (settings.SourceBody() == BodyInput.Dynamic)
                r.Add(StringTable2.GetString351() + settings.StartIndex());

            r.Add(StringTable2.GetString222());
            r.Add(StringTable2.GetString259());
            r.Add(StringTable2.GetString352());
            r.Add(StringTable2.GetString259());
            r.Add(StringTable2.GetString222());
            r.Add(StringTable2.GetString353());
            r.Add(StringTable2.GetString354());

            r.AddRange(materialLines);
            r.AddRange(sectionLines);
            r.AddRange(surfaceLines);
            r.AddRange(loopLines);
            r.AddRange(curveLines);

            // Node lines come only from trim and line curves; surface control points are already
            // inside surfaceLines, so the node header appears only when curves produced nodes.
            if (nodeLines.Count > 0)
            {
                r.Add(StringTable2.GetString222());
                r.Add(StringTable2.GetString355());
                r.AddRange(nodeLines);
            }

            r.Add(StringTable2.GetString259());
            r.Add(StringTable2.GetString356());
            r.Add(StringTable2.GetString259());

            r.Add(StringTable2.GetString222());
            r.Add(StringTable2.GetString357());
            r.Add(StringTable2.GetString358());
            r.AddRange(elsetLines);

            r.Add(StringTable2.GetString222());
            r.Add(StringTable2.GetString359());
            r.Add(StringTable2.GetString360());

            // The contact header and lines are written only when at least one contact exists.
            if (contactLines.Count > 0)
            {
                r.Add(StringTable2.GetString222());
                r.Add(StringTable2.GetString357());
                r.Add(StringTable2.GetString361());
                r.AddRange(contactLines);
            }

            r.Add(StringTable2.GetString222());
            r.Add(StringTable2.GetString362());
            r.AddRange(boundaryLines);
            r.Add(StringTable2.GetString222());
            r.Add(StringTable2.GetString363());

            // Contact loads come before temperatures, matching the order in which their ids were
            // taken.
            foreach (var item in loadLines)
            {
                r.Add(item);
            }

            foreach (var item in temperatureLines)
            {
                r.Add(item);
            }

            r.Add(StringTable2.GetString364());
            foreach (var item in outputIds)
                r.Add($"{StringTable2.GetString365()}{item}");

            // Each temperature id is listed again with a fixed suffix.
            foreach (var item in loadIds)
                r.Add($"{StringTable2.GetString366()}{item}{StringTable2.GetString367()}");

            if (settings.SourceBody() == BodyInput.Dynamic)
            {
                r.Add(StringTable2.GetString222());
                r.Add(StringTable2.GetString368());
                r.Add(StringTable2.GetString369());
                r.Add($"{StringTable2.GetString370()}{settings.ReportInterval()}{StringTable2.GetString371()}{settings.Scale()}");
            }

            return r;
        }

        /// <summary>
        /// Uses the invariant culture explicitly, so coordinates, weights and knots use '.'
        /// regardless of the thread culture.
        /// </summary>
        private static string FormatNumber(double value) => string.Format(CultureInfo.InvariantCulture, StringTable2.GetString372(), value);

        /// <summary>
        /// Rhino knot lists hold two fewer values than control points plus degree plus one, so one
        /// knot is added at each end. Clamped, [0,0,1,2,2] becomes [0,0,0,1,2,2,2]. Periodic, the
        /// end spacing is extended, so [0,1,2,3] becomes [-1,0,1,2,3,4].
        /// </summary>
        private static string FormatSurfaceKnots(NurbsSurfaceKnotList knots, bool periodic)
        {
            var values = new List<double>();

            if (periodic)
                values.Add(knots[0] - (knots[1] - knots[0]));
            else
                values.Add(knots[0]);

            for (var j = 0; j < knots.Count; j++)
                values.Add(knots[j]);

            if (periodic)
                values.Add(knots[knots.Count - 1] + (knots[knots.Count - 1] - knots[knots.Count - 2]));
            else
                values.Add(knots[knots.Count - 1]);

            return string.Join(StringTable2.GetString292(), values.Select(c => FormatNumber(c)));
        }

        /// <summary>
        /// Same padding as the clamped surface case, with no periodic branch: [0,0,1,1] becomes
        /// [0,0,0,1,1,1].
        /// </summary>
        private static string FormatCurveKnots(NurbsCurveKnotList knots)
        {
            var values = new List<double>();
            values.Add(knots[0]);
            for (var l = 0; l < knots.Count; l++)
                values.Add(knots[l]);
            values.Add(knots[knots.Count - 1]);

            return string.Join(StringTable2.GetString292(), values.Select(c => FormatNumber(c)));
        }
    }
}
