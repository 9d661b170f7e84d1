/*
 * Keeps the curves a user assigns in the active Rhino document and persists their object ids in
 * the document's string table, so the assignments can be rebuilt in later sessions. Three slots
 * (Base, Guide, Area) each hold one curve and its id under one key. The list slots keep many ids
 * through SaveGuidsToStrings and read them back with GetGuidsFromStrings. Each strut and panel
 * Select method first releases the previously stored objects and their labels, then takes the new
 * selection, flattens it onto world XY, orders it, saves the ids, moves the objects to a layer and
 * writes locked text labels. The constructor runs LoadFromDocument, and the many alias properties
 * share the same backing fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using App.Resources;
using Canopy;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace App.Caching
{
    /// <summary>
    /// The selection, id-lookup and orientation calls used here (TryGetSelectedCurve,
    /// GetGuidsFromStrings, SaveGuidsToStrings, OrientCurves, OrientPolylines and others) are not
    /// declared in this class and come through CurveHelper.
    /// </summary>
    public class CurvePageCache : CurveHelper
    {
        /// <summary>
        /// Each *Key string is the string-table key under which a slot's id or ids are saved. The
        /// matching Curve field holds the geometry last selected or loaded, and the Guid field
        /// holds the document object it came from, with Guid.Empty meaning nothing is assigned.
        /// </summary>
        public string BaseCurveKey = StringTable2.GetString149();
        public Curve BaseCurve = null;
        public Guid BaseCurveId = Guid.Empty;
        public string GuideCurveKey = StringTable2.GetString150();
        public Curve GuideCurve = null;
        public Guid GuideCurveId = Guid.Empty;
        public string AreaCurveKey = StringTable2.GetString151();
        public Curve AreaCurve = null;
        public Guid AreaCurveId = Guid.Empty;
        /// <summary>
        /// No method in this class sets SpareCurve or SpareCurveId; within the class, only
        /// GetReferencePoint reads SpareCurve.
        /// </summary>
        public Curve SpareCurve = null;
        public Guid SpareCurveId = Guid.Empty;
        public string SpareKey = StringTable2.GetString645();
        /// <summary>
        /// Each of the strut groups keeps a polyline list and a curve list, each saved under its
        /// own key; the Select and Load methods rebuild both together.
        /// </summary>
        public string BuildingPolylinesKey = StringTable2.GetString155();
        public List<PolylineCurve> BuildingPolylines = new List<PolylineCurve>();
        public string ObstaclePolylinesKey = StringTable2.GetString154();
        public List<PolylineCurve> ObstaclePolylines = new List<PolylineCurve>();
        public string BuildingCurvesKey = StringTable2.GetString153();
        public List<Curve> BuildingCurves = new List<Curve>();
        public string ObstacleCurvesKey = StringTable2.GetString152();
        public List<Curve> ObstacleCurves = new List<Curve>();
        public string ComponentCurvesKey = StringTable2.GetString156();
        public List<Curve> ComponentCurves = new List<Curve>();
        /// <summary>
        /// crvCW keeps its ids under the key held in TextThickness, not under a key of its own.
        /// </summary>
        private List<Curve> _crvCW = new List<Curve>();
        public List<Curve> crvCW { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _crvCW; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _crvCW = value; }
        /// <summary>
        /// Whatever its name suggests, this value is used only as a string-table key:
        /// SelectInfillPanel saves the crvCW ids under it, and LoadFromDocument reads them back.
        /// </summary>
        private string _textThickness = StringTable2.GetString172();
        public string TextThickness { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _textThickness; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _textThickness = value; }
        /// <summary>
        /// curvesTop ids are saved under the key in LayerTop. LoadTopAndCWCurves also appends the
        /// non-polyline objects found under LayerCW, so this list can grow longer than its own id
        /// list.
        /// </summary>
        private List<Curve> _curvesTop = new List<Curve>();
        public List<Curve> curvesTop { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _curvesTop; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _curvesTop = value; }
        private string _layerTop = StringTable2.GetString646();
        public string LayerTop { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _layerTop; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _layerTop = value; }
        /// <summary>
        /// This field stays null until LoadTopAndCWCurves or SelectMeshCanopySailCurve assigns a
        /// list; the constructor's load path reaches LoadTopAndCWCurves.
        /// </summary>
        private List<PolylineCurve> _polyCW;
        public List<PolylineCurve> polyCW { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _polyCW; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _polyCW = value; }
        private string _layerCW = StringTable2.GetString647();
        public string LayerCW { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _layerCW; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _layerCW = value; }

        // The callers name the same slots in four schemes (ParameterStore, CanopyModel2, WingScaler, ScaleWingCommand, SectionModel):
        // leading edge = BaseCurve, trailing edge = GuideCurve, middle profile = AreaCurve, strut top = Obstacle*, strut bottom = Building*,
        // strut rib lines = ComponentCurves, infill panel edges = crvCW.
        public Curve LEadingCurve { get => BaseCurve; set => BaseCurve = value; }
        /// <summary>
        /// Every alias reads and writes the same field as its siblings, so assigning LE also
        /// replaces PrimaryCurve, LEadingCurve and BaseCurve. The Guid aliases such as BoundingBox
        /// hold object ids, not geometry.
        /// </summary>
        public Curve LE { get => BaseCurve; set => BaseCurve = value; }
        public Curve PrimaryCurve { get => BaseCurve; set => BaseCurve = value; }
        public Guid MidStrutCurve { get => BaseCurveId; set => BaseCurveId = value; }
        public Guid BoundingBox { get => BaseCurveId; set => BaseCurveId = value; }
        public Curve TEdgeCurve { get => GuideCurve; set => GuideCurve = value; }
        public Curve TU { get => GuideCurve; set => GuideCurve = value; }
        public Guid BottomEdge { get => GuideCurveId; set => GuideCurveId = value; }
        public Guid BoundingRect { get => GuideCurveId; set => GuideCurveId = value; }
        public Curve TopEdge { get => AreaCurve; set => AreaCurve = value; }
        public Curve LV { get => AreaCurve; set => AreaCurve = value; }
        public Guid MiddleLeverPath { get => AreaCurveId; set => AreaCurveId = value; }
        public Guid Diagonal { get => AreaCurveId; set => AreaCurveId = value; }
        public List<Curve> UpperCurves { get => ObstacleCurves; set => ObstacleCurves = value; }
        public List<Curve> Leading { get => ObstacleCurves; set => ObstacleCurves = value; }
        public List<Curve> InnerTwistHigh { get => ObstacleCurves; set => ObstacleCurves = value; }
        public List<Curve> GuideCurves { get => ObstacleCurves; set => ObstacleCurves = value; }
        public List<PolylineCurve> UpperPolylines { get => ObstaclePolylines; set => ObstaclePolylines = value; }
        public List<PolylineCurve> Trailing { get => ObstaclePolylines; set => ObstaclePolylines = value; }
        public List<PolylineCurve> OuterTwistHighCurves { get => ObstaclePolylines; set => ObstaclePolylines = value; }
        public List<PolylineCurve> GuidePolylines { get => ObstaclePolylines; set => ObstaclePolylines = value; }
        public List<Curve> LowerCurves { get => BuildingCurves; set => BuildingCurves = value; }
        public List<Curve> LeadingDirect { get => BuildingCurves; set => BuildingCurves = value; }
        public List<Curve> InnerTwistLow { get => BuildingCurves; set => BuildingCurves = value; }
        public List<Curve> OutlineCurves { get => BuildingCurves; set => BuildingCurves = value; }
        public List<PolylineCurve> LowerPolylines { get => BuildingPolylines; set => BuildingPolylines = value; }
        public List<PolylineCurve> TrailingDirect { get => BuildingPolylines; set => BuildingPolylines = value; }
        public List<PolylineCurve> OuterTwistLowCurves { get => BuildingPolylines; set => BuildingPolylines = value; }
        public List<PolylineCurve> OutlinePolylines { get => BuildingPolylines; set => BuildingPolylines = value; }
        public List<Curve> ExtraCurves { get => ComponentCurves; set => ComponentCurves = value; }
        public List<Curve> Profiles { get => ComponentCurves; set => ComponentCurves = value; }
        public List<Curve> CenterTwist { get => ComponentCurves; set => ComponentCurves = value; }
        public List<Curve> ConstraintCurves { get => ComponentCurves; set => ComponentCurves = value; }
        /// <summary>
        /// These properties return the key strings, not ids; pass one to ParseGuids to get the
        /// stored ids.
        /// </summary>
        public string InnerTwistHighIds => ObstacleCurvesKey;
        public string OuterTwistHighIds => ObstaclePolylinesKey;
        public string InnerTwistLowIds => BuildingCurvesKey;
        public string OuterTwistLowIds => BuildingPolylinesKey;
        public string CenterTwistIds => ComponentCurvesKey;
        /// <summary>
        /// GetProfileCurves hands out the same list instance as crvCW, so a caller that changes it
        /// changes the cache.
        /// </summary>
        public void SetTrimCurves(List<Curve> curves) => crvCW = curves;
        public List<Curve> GetProfileCurves() => crvCW;

        /// <summary>
        /// Construction calls into the document straight away: stored objects are moved to their
        /// layers and the Base and Guide labels are rebuilt.
        /// </summary>
        public CurvePageCache()
        {
            LoadFromDocument();
        }



        /// <summary>
        /// If no curve is selected, nothing changes. Otherwise the id is saved as text under
        /// BaseCurveKey before the fields are set, and a single label is placed at the curve's
        /// midpoint.
        /// </summary>
        public void SelectUnassignedLE()
        {
            var doc = RhinoDoc.ActiveDoc;
            Curve crv;
            Guid id;
            if (!TryGetSelectedCurve(out crv, out id))
            {
                return;
            }

            doc.Strings.SetString(BaseCurveKey, id.ToString());
            BaseCurve = crv;
            BaseCurveId = id;

            // With numbered set to false, the label text is the layer name alone. The call first
            // runs clean on that layer, so repeated selections replace the old label rather than
            // stack a new one.
            setLayer(new List<Curve> { BaseCurve }, StringTable2.GetString648(), false, 12);
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// This follows SelectUnassignedLE but uses the Guide slot, and the cached curve is
        /// lengthened before it is labelled.
        /// </summary>
        public void SelectUnassignedTE()
        {
            var doc = RhinoDoc.ActiveDoc;
            Curve crv;
            Guid id;
            if (!TryGetSelectedCurve(out crv, out id))
            {
                return;
            }

            doc.Strings.SetString(GuideCurveKey, id.ToString());
            GuideCurve = crv;
            if (GuideCurve != null)
            {
                // Extend returns a new curve, so the document object keeps its length while the
                // cached copy gains a 300-unit straight segment at each end. The label's midpoint
                // does not move: for a 1000-unit curve, the extended length is 1600, and half of
                // that is 800, which is 300 + 500, the old midpoint.
                GuideCurve = GuideCurve.Extend(CurveEnd.Both, 300, CurveExtensionStyle.Line);
            }

            GuideCurveId = id;
            setLayer(new List<Curve> { GuideCurve }, StringTable2.GetString649(), false, 12);
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Unlike LE and TE, this slot gets no layer move and no label.
        /// </summary>
        public void SelectMiddleCurve()
        {
            var doc = RhinoDoc.ActiveDoc;
            Curve crv;
            Guid id;
            if (!TryGetSelectedCurve(out crv, out id))
            {
                return;
            }

            doc.Strings.SetString(AreaCurveKey, id.ToString());
            AreaCurve = crv;
            AreaCurveId = id;
        }

        /// <summary>
        /// The old assignment is read and released before the new selection is saved. Reversing
        /// that order would overwrite the keys and leave the earlier objects on the strut layer
        /// with their labels in place.
        /// </summary>
        public void SelectStrutBottom()
        {
            // The overload that takes a list of ids moves each object to the document's current
            // layer, and its name argument only selects which labels clean removes.
            List<Guid> currentBuildingghostbakeInt = GetGuidsFromStrings(BuildingCurvesKey);
            List<Guid> currentBuildingbakeInt = GetGuidsFromStrings(BuildingPolylinesKey);

            setLayer(currentBuildingghostbakeInt, StringTable2.GetString650());
            setLayer(currentBuildingbakeInt, StringTable2.GetString650());

            List<PolylineCurve> currentBuildingghost;
            List<Curve> currentBuilding;
            List<Guid> currentBuildingghostbake, currentBuildingbake;
            // Returns two geometry lists (polylines, other curves) and two id lists; the first id
            // list is saved under BuildingCurvesKey and the second under BuildingPolylinesKey.
            GetSelectedPolylinesAndCurves(out currentBuildingghost, out currentBuilding, out currentBuildingghostbake, out currentBuildingbake);
            // Projecting onto WorldXY sets every control point's z to 0. Null entries are skipped,
            // and they are still handed to the Orient calls.
            var matrix = Transform.PlanarProjection(Plane.WorldXY);
            foreach (var item in currentBuildingghost)
            {
                if (item != null)
                    item.Transform(matrix);
            }

            foreach (var item in currentBuilding)
            {

                if (item != null)
                    item.Transform(matrix);
            }

            // Orientation is applied after flattening, so any direction test the helpers make sees
            // the planar shapes.
            BuildingPolylines = OrientPolylines(currentBuildingghost);
            BuildingCurves = OrientCurves(currentBuilding);

            SaveGuidsToStrings(currentBuildingghostbake, BuildingCurvesKey, StringTable2.GetString651());
            SaveGuidsToStrings(currentBuildingbake, BuildingPolylinesKey, StringTable2.GetString652());

            // The selected objects go to the same layer that LoadCurveSets uses for the Building
            // ids, so a later load puts them back where this method left them.
            foreach (var item in currentBuildingghostbake)
            {
                setLayer(item, StringTable2.GetString479());
            }

            foreach (var item in currentBuildingbake)
            {
                setLayer(item, StringTable2.GetString479());
            }

            // Labels are numbered over the combined list, polylines first and then curves. With
            // two polylines and one curve, the curve's label ends in 2.
            var par = new List<Curve>();
            par.AddRange(BuildingPolylines.Cast<Curve>());
            par.AddRange(BuildingCurves);

            setLayer(par, StringTable2.GetString650(), true, 8);
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// This mirrors SelectStrutBottom, using the Obstacle slots, their keys and their own layer
        /// names.
        /// </summary>
        public void SelectStrutTop()
        {
            List<Guid> currentObjectstoAvoidghostbakeInt = GetGuidsFromStrings(ObstacleCurvesKey);
            List<Guid> currentObjectstoAvoidbakeInt = GetGuidsFromStrings(ObstaclePolylinesKey);

            setLayer(currentObjectstoAvoidghostbakeInt, StringTable2.GetString653());
            setLayer(currentObjectstoAvoidbakeInt, StringTable2.GetString653());

            List<PolylineCurve> currentObjectstoAvoid;
            List<Curve> currentObjectstoAvoidnonlines;
            List<Guid> currentObjectstoAvoidghostbake, currentObjectstoAvoidbake;
            GetSelectedPolylinesAndCurves(out currentObjectstoAvoid, out currentObjectstoAvoidnonlines, out currentObjectstoAvoidghostbake, out currentObjectstoAvoidbake);
            var matrix = Transform.PlanarProjection(Plane.WorldXY);
            foreach (var item in currentObjectstoAvoid)
            {
                if (item != null)
                    item.Transform(matrix);
            }

            foreach (var item in currentObjectstoAvoidnonlines)
            {

                if (item != null)
                    item.Transform(matrix);
            }

            ObstaclePolylines = OrientPolylines(currentObjectstoAvoid);
            ObstacleCurves = OrientCurves(currentObjectstoAvoidnonlines);

            SaveGuidsToStrings(currentObjectstoAvoidghostbake, ObstacleCurvesKey, StringTable2.GetString651());
            SaveGuidsToStrings(currentObjectstoAvoidbake, ObstaclePolylinesKey, StringTable2.GetString652());

            foreach (var item in currentObjectstoAvoidghostbake)
            {
                setLayer(item, StringTable2.GetString478());
            }

            foreach (var item in currentObjectstoAvoidbake)
            {
                setLayer(item, StringTable2.GetString478());
            }

            var par = new List<Curve>();
            par.AddRange(ObstaclePolylines.Cast<Curve>());
            par.AddRange(ObstacleCurves);

            setLayer(par, StringTable2.GetString653(), true, 8);
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// This releases the old rib objects and their labels, then keeps the newly selected
        /// curves, flattened onto XY.
        /// </summary>
        public void SelectStrutRib()
        {
            List<Guid> comp = GetGuidsFromStrings(ComponentCurvesKey);
            setLayer(comp, StringTable2.GetString654());

            List<Curve> comp2;
            List<Guid> comp2Interactif;
            GetSelectedCurves(out comp2, out comp2Interactif);

            var matrix = Transform.PlanarProjection(Plane.WorldXY);
            ComponentCurves = new List<Curve>();
            foreach (var item in comp2)
            {
                // Null curves are left out of ComponentCurves, while SaveGuidsToStrings below
                // still receives every selected id.
                if (item != null)
                {
                    item.Transform(matrix);
                    ComponentCurves.Add(item);
                }
            }

            // Ribs are ordered by the x of the point at half their length, so label numbers run
            // left to right: midpoint x values of 40, 10 and 25 give the order 10, 25, 40 and
            // labels 0, 1, 2. List.Sort is not stable, so ribs with equal x may swap places.
            ComponentCurves.Sort((s, other) => s.PointAtNormalizedLength(0.5).X.CompareTo(other.PointAtNormalizedLength(0.5).X));

            SaveGuidsToStrings(comp2Interactif, ComponentCurvesKey, StringTable2.GetString171());
            foreach (var item in comp2Interactif)
            {
                setLayer(item, StringTable2.GetString480());
            }

            setLayer(ComponentCurves, StringTable2.GetString654(), true, 8);
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Only the second geometry list from the selection becomes crvCW. It is flattened but not
        /// sorted or oriented, and it is stored as the same list instance.
        /// </summary>
        public void SelectInfillPanel()
        {
            List<Guid> comp = GetGuidsFromStrings(TextThickness);
            setLayer(comp, StringTable2.GetString655());

            List<PolylineCurve> crvCWghostbake;
            List<Curve> crvCWbake;
            List<Guid> crvCWghostbakeInt, crvCWbakeInt;
            GetSelectedPolylinesAndCurves(out crvCWghostbake, out crvCWbake, out crvCWghostbakeInt, out crvCWbakeInt);

            var matrix = Transform.PlanarProjection(Plane.WorldXY);
            foreach (var item in crvCWbake)
            {
                if (item != null)
                    item.Transform(matrix);
            }

            crvCW = crvCWbake;

            SaveGuidsToStrings(crvCWghostbakeInt, TextThickness, StringTable2.GetString174());
            foreach (var item in crvCWghostbakeInt)
            {
                setLayer(item, StringTable2.GetString481());
            }

            setLayer(crvCW, StringTable2.GetString655(), true, 8);
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Unlike the other list selections, this one does not release old objects, project onto
        /// XY, move layers or write labels. It only replaces curvesTop and polyCW and saves the two
        /// id lists.
        /// </summary>
        internal void SelectMeshCanopySailCurve()
        {
            List<PolylineCurve> polyCWghost;
            List<Curve> crvCWghost;
            List<Guid> crvCWghostInt, polyCWghostInt;
            GetSelectedPolylinesAndCurves(out polyCWghost, out crvCWghost, out crvCWghostInt, out polyCWghostInt);
            curvesTop = crvCWghost;
            polyCW = polyCWghost;
            SaveGuidsToStrings(crvCWghostInt, LayerTop, StringTable2.GetString490());
            SaveGuidsToStrings(polyCWghostInt, LayerCW, StringTable2.GetString490());
        }

        /// <summary>
        /// The loading order is the single-curve slots, then the strut lists, then the top and CW
        /// lists, then crvCW. GuideCurve is kept at its stored length here; only SelectUnassignedTE
        /// and ResolveSplitFlapAssignments add the 300-unit extension.
        /// </summary>
        public void LoadFromDocument()
        {
            Guid ghostbakeInt;
            BaseCurve = GetStoredCurve(BaseCurveKey, out ghostbakeInt);
            BaseCurveId = ghostbakeInt;
            // When nothing is stored, the id is Guid.Empty. setLayer then finds no object and does
            // nothing, so a missing slot is harmless.
            setLayer(ghostbakeInt, StringTable2.GetString485());
            if (BaseCurve != null)
            {
                setLayer(new List<Curve> { BaseCurve }, StringTable2.GetString648(), false, 12);
            }

            Guid ghostbakeInt1;
            GuideCurve = GetStoredCurve(GuideCurveKey, out ghostbakeInt1);
            GuideCurveId = ghostbakeInt1;
            setLayer(ghostbakeInt1, StringTable2.GetString486());
            if (GuideCurve != null)
            {
                setLayer(new List<Curve> { GuideCurve }, StringTable2.GetString649(), false, 12);
            }

            Guid ghostbakeInt2;
            AreaCurve = GetStoredCurve(AreaCurveKey, out ghostbakeInt2);
            AreaCurveId = ghostbakeInt2;
            setLayer(ghostbakeInt2, StringTable2.GetString482());

            LoadCurveSets();
            LoadTopAndCWCurves();

            crvCW = new List<Curve>();
            // Unlike LoadCurveSets, this loop adds the GetCurveById result without a null check,
            // so crvCW can hold null entries. The label writer skips them.
            List<Guid> crvCWghostInt = GetGuidsFromStrings(TextThickness);
            foreach (var item in crvCWghostInt)
            {
                setLayer(item, StringTable2.GetString481());
                var crv = GetCurveById(item);
                crvCW.Add(crv);
            }
        }

        /// <summary>
        /// Moves one object to the named layer and makes it take its color from that layer. If
        /// there is no document, no object with that id or no layer with that name, it does
        /// nothing; it never creates a layer.
        /// </summary>
        protected void setLayer(Guid ghostbakeInt, string name)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                var obj = doc.Objects.FindId(ghostbakeInt);
                if (obj != null)
                {
                    var layer = doc.Layers.FindName(name);

                    if (layer != null)
                    {
                        obj.Attributes.LayerIndex = layer.Index;
                        obj.Attributes.ColorSource = ObjectColorSource.ColorFromLayer;
                        obj.CommitChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Sends every listed object to whichever layer is current at the time of the call. A null
        /// newName skips label removal.
        /// </summary>
        protected void setLayer(List<Guid> ghostbakeInt, string newName = null)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                foreach (var item in ghostbakeInt)
                {
                    var obj = doc.Objects.FindId(item);
                    if (obj != null)
                    {
                        obj.Attributes.LayerIndex = doc.Layers.CurrentLayerIndex;
                        obj.Attributes.ColorSource = ObjectColorSource.ColorFromLayer;
                        obj.CommitChanges();
                    }
                }

                if (newName != null)
                {
                    clean(newName);
                }
            }

        }

        /// <summary>
        /// Writes a label for each non-null curve; the curves themselves are not moved. Because i
        /// is the list index, null entries leave gaps in the numbering, so [c0, null, c2] gives
        /// labels ending in 0 and 2.
        /// </summary>
        private void setLayer(List<Curve> crv, string layer, bool numbered = true, double textHeight = 8)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            clean(layer);
            for (var i = 0; i < crv.Count; i++)
            {
                if (crv[i] == null) continue;
                var centroidPoint = crv[i].PointAtNormalizedLength(0.5);
                // The object name is built from the same prefix that clean looks for, so the next
                // clean on this layer finds and deletes these labels.
                var txt = numbered ? layer + StringTable2.GetString305() + i : layer;

                Plane newPlane = new Plane(centroidPoint, Plane.WorldXY.Normal);
                var txtObj = new TextEntity { Plane = newPlane, PlainText = txt, TextHeight = textHeight };
                txtObj.DimensionStyleId = doc.DimStyles.Current.Id;

                // The override style carries the requested height at scale 1, so the text does not
                // pick up the current dimension style's own height or scale.
                DimensionStyle txtStyle = new DimensionStyle { TextHeight = textHeight, DimensionScale = 1 };
                txtObj.SetOverrideDimStyle(txtStyle);
                var att = new ObjectAttributes
                {
                    Name = StringTable2.GetString656() + layer.Replace(StringTable2.GetString305(), StringTable2.GetString531()) + StringTable2.GetString531() + i,
                    ObjectColor = Color.Black,
                    ColorSource = ObjectColorSource.ColorFromObject,
                    Mode = ObjectMode.Locked
                };
                // Labels are added as locked, so the user cannot pick or move them; clean unlocks
                // them before deleting.
                doc.Objects.AddText(txtObj, att);

            }
        }

        /// <summary>
        /// Deletes every text dot and annotation whose object name starts with the prefix for this
        /// layer. The match is a prefix test, so labels for any layer whose transformed name begins
        /// with this layer's name are deleted as well.
        /// </summary>
        private void clean(string layer)
        {
            var doc = RhinoDoc.ActiveDoc;

            if (doc == null)
            {
                return;
            }
            string prefix = StringTable2.GetString656() + layer.Replace(StringTable2.GetString305(), StringTable2.GetString531());

            var objListText = doc.Objects.GetObjectList(ObjectType.TextDot);


            var objListAnnotation = doc.Objects.GetObjectList(ObjectType.Annotation);
            var objlist = new List<RhinoObject>();
            objlist.AddRange(objListText);
            objlist.AddRange(objListAnnotation);
            foreach (RhinoObject obj in objlist)
            {
                if (obj.Name != null && obj.Name.StartsWith(prefix))
                {
                    // Locked objects are unlocked and committed first so that the delete applies
                    // to them.
                    if (obj.Attributes.Mode == ObjectMode.Locked)
                    {
                        obj.Attributes.Mode = ObjectMode.Normal;
                        obj.CommitChanges();
                    }
                    doc.Objects.Delete(obj.Id, true);
                }
            }
        }

        /// <summary>
        /// Rebuilds the five strut lists from their stored ids. Each object found is flattened onto
        /// XY and its document object is moved to the group's layer; ids with no curve are skipped.
        /// </summary>
        protected void LoadCurveSets()
        {
            var matrix = Transform.PlanarProjection(Plane.WorldXY);

            ObstacleCurves = new List<Curve>();
            foreach (var item in GetGuidsFromStrings(ObstacleCurvesKey))
            {
                var crv = GetCurveById(item);
                if (crv == null) continue;
                crv.Transform(matrix);
                setLayer(item, StringTable2.GetString478());
                ObstacleCurves.Add(crv);
            }

            ObstaclePolylines = new List<PolylineCurve>();
            foreach (var item in GetGuidsFromStrings(ObstaclePolylinesKey))
            {
                setLayer(item, StringTable2.GetString478());
                var crv = GetPolylineById(item);
                if (crv == null) continue;
                crv.Transform(matrix);
                ObstaclePolylines.Add(crv);
            }

            BuildingCurves = new List<Curve>();
            foreach (var item in GetGuidsFromStrings(BuildingCurvesKey))
            {
                setLayer(item, StringTable2.GetString479());
                var crv = GetCurveById(item);
                if (crv == null) continue;
                crv.Transform(matrix);
                BuildingCurves.Add(crv);
            }

            BuildingPolylines = new List<PolylineCurve>();
            foreach (var item in GetGuidsFromStrings(BuildingPolylinesKey))
            {
                setLayer(item, StringTable2.GetString479());
                var crv = GetPolylineById(item);
                if (crv == null) continue;
                crv.Transform(matrix);
                BuildingPolylines.Add(crv);
            }

            ComponentCurves = new List<Curve>();
            foreach (var item in GetGuidsFromStrings(ComponentCurvesKey))
            {
                setLayer(item, StringTable2.GetString480());
                var crv = GetCurveById(item);
                if (crv == null) continue;
                crv.Transform(matrix);
                ComponentCurves.Add(crv);
            }

            // The lists are oriented and sorted in the same way as in the Select methods, so the
            // order and label numbers after a load match those after a selection.
            BuildingPolylines = OrientPolylines(BuildingPolylines);
            BuildingCurves = OrientCurves(BuildingCurves);
            ComponentCurves.Sort((s, other) => s.PointAtNormalizedLength(0.5).X.CompareTo(other.PointAtNormalizedLength(0.5).X));

            ObstaclePolylines = OrientPolylines(ObstaclePolylines);
            ObstacleCurves = OrientCurves(ObstacleCurves);
        }

        /// <summary>
        /// Nothing is projected here, unlike LoadCurveSets. For each LayerCW id, a polyline goes to
        /// polyCW and any other curve is appended to curvesTop.
        /// </summary>
        protected void LoadTopAndCWCurves()
        {
            curvesTop = new List<Curve>();
            var ids = GetGuidsFromStrings(this.LayerTop);
            foreach (var item in ids)
            {
                var crv = GetCurveById(item);
                if (crv != null)
                {
                    this.curvesTop.Add(crv);

                }

            }

            polyCW = new List<PolylineCurve>();

            foreach (var item in GetGuidsFromStrings(this.LayerCW))
            {

                PolylineCurve polyCWins;
                Curve crvCWins;
                polyCWins = GetPolylineOrCurveById(item, out crvCWins);
                if (polyCWins != null)
                {
                    this.polyCW.Add(polyCWins);

                }
                else if (crvCWins != null)
                {
                    this.curvesTop.Add(crvCWins);

                }
            }
        }
        /// <summary>Re-reads the three assigned curves from the document before a computation: they may have been edited, scaled or undone since.</summary>
        public void ResolveSplitFlapAssignments()
        {
            // Writing the ids straight into the fields through out means that an object missing
            // from the document resets the id to Guid.Empty together with a null curve.
            BaseCurve = GetStoredCurve(BaseCurveKey, out BaseCurveId);
            GuideCurve = GetStoredCurve(GuideCurveKey, out GuideCurveId);
            // If Extend yields null, the unextended curve is kept rather than losing the guide.
            GuideCurve = GuideCurve?.Extend(CurveEnd.Both, 300, CurveExtensionStyle.Line) ?? GuideCurve;
            AreaCurve = GetStoredCurve(AreaCurveKey, out AreaCurveId);
        }

        /// <summary>Forgets the ids of the assigned curves after they were transformed; ResolveSplitFlapAssignments reads them again.</summary>
        public void ClearBoundingBoxGuids()
        {
            // Only the ids are cleared; the cached curves remain until ResolveSplitFlapAssignments
            // reads them again.
            BaseCurveId = GuideCurveId = AreaCurveId = Guid.Empty;
        }

        public IEnumerable<Guid> ParseGuids(string key) => GetGuidsFromStrings(key);

        /// <summary>
        /// Returns false when no base curve is assigned.
        /// </summary>
        public bool IsClosed() => BaseCurve != null && BaseCurve.IsClosed;

        /// <summary>Where LayoutBuilder starts the flat panels: the spare curve's start when one is stored, else LayoutBuilder's own default.</summary>
        public Point3d GetReferencePoint() => SpareCurve?.PointAtStart ?? new Point3d(0, 3000, 0);

        /// <summary>
        /// Reads the stored text for the key and rejects null, the two sentinel strings from
        /// StringTable2, and ids with no document object. In every other case it returns that
        /// object's geometry cast to Curve. Guid.Parse throws on text that is not a Guid, and the
        /// cast throws if the object is not a curve; on rejection, the out id is Guid.Empty.
        /// </summary>
        public Curve GetStoredCurve(string layer, out Guid ghostbakeInt)
        {
            ghostbakeInt = Guid.Empty;
            var doc = RhinoDoc.ActiveDoc;
            Curve crv = null;
            if (doc != null)
            {
                var str = doc.Strings.GetValue(layer);
                if (str != null && str != StringTable2.GetString102()
                                && str != StringTable2.GetString417() && doc.Objects.FindId(Guid.Parse(str)) != null)
                {
                    crv = (Curve)doc.Objects.FindId(Guid.Parse(str)).Geometry;
                    ghostbakeInt = Guid.Parse(str);
                }

                return crv;
            }

            return null;
        }
    }
}
