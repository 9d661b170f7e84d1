/*
 * Moves the objects of one or more layers in the active Rhino document into one of four slots on a
 * layout sheet, then draws a padded rectangle and a text dot around them. ArrangeLayers collects
 * the objects, gets the X shift from GetSlotX and the Y shift from GetSlotY, translates the
 * objects and calls DrawLabelFrame. DrawLabelFrame passes the ids of each slot's frame to
 * SaveGuidsToStrings under that slot's key. GetSlotBounds reads those ids back, so GetTopEdge and
 * GetSlotOffset are measured from frames that were already drawn. Row heights scale with the
 * model's MiddleStrut2 spacing, or with 5000 when the model has none.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using App.Resources;
using Canopy;


namespace App.Caching
{
    public class GridLayout: CurveHelper
    {
        /// <summary>
        /// The alias members reuse the four base values, so (int)slot always lands in 0..3 and
        /// indexes the slot arrays in the order Bottom, Top, Left, Right.
        /// </summary>
        public enum Slot
        {
            Bottom = 0,
            Top = 1,
            Left = 2,
            Right = 3,
            // the names the unroll and layout callers use: the sail canopy on the top row (titled as the canopy layer), the LE patterns on the wide bottom row
            INSERT = Top,
            Main = Bottom,
            Sections = Left,
            Preview = Right
        }

        public const string LayerKey = "Layout::Grid";
        /// <summary>
        /// Pads the frame on every side, and ArrangeLayers also subtracts it from the slot Y, so
        /// the top edge of a finished frame sits exactly at GetSlotY.
        /// </summary>
        public const double Margin = 300;

        private const double SlotGap = 800;
        private const double RowSpacing = 1000;
        private const double TopRowFactor = 1.5;
        private const double SideRowFactor = 1;
        private const double SpareFactor = 3;
        private const double SideGapFactor = 0.4;

        /// <summary>
        /// Both arrays are indexed by (int)slot, so their entries must stay in the enum order
        /// Bottom, Top, Left, Right.
        /// </summary>
        private static readonly string[] SlotTitles = new string[] { StringTable2.GetString671(), StringTable2.GetString221(), StringTable2.GetString672(), StringTable2.GetString673() };
        private static readonly string[] SlotKeys = new string[] { StringTable2.GetString674(), StringTable2.GetString675(), StringTable2.GetString676(), StringTable2.GetString677() };
        private static readonly double[] SlotWidths = new double[] { 16.0 * 1000, 14.0 * 1000, 5.0 * 1000, 3.0 * 1000 };

        /// <summary>
        /// The bottom frame's box includes the text dot, which sits 150 above the padded rectangle,
        /// so subtracting 150 and Margin gives back the top of the framed content. For example, a
        /// content top of 0 gives a rectangle top of 300, a dot at 450 and a result of 0.
        /// </summary>
        public double GetTopEdge()
        {
            var bounds = this.GetSlotBounds(Slot.Bottom);
            if (bounds.IsValid)
            {
                return bounds.Max.Y - 150.0 - Margin;
            }
            // This fallback is -(1.5 * 3000) = -4500, used when no bottom frame is saved or its
            // objects are gone.
            return -(TopRowFactor * 3000);
        }

        public double GetSlotOffset(Slot slot)
        {
            if (slot == Slot.Bottom)
            {
                return -8000;
            }
            if (slot == Slot.Top)
            {
                return 0;
            }

            // Left and Right are placed past the right-most existing frame among Bottom, Left and
            // Right, ignoring the slot itself. A bottom frame reaching X = 20000 gives 20800 for
            // Left.
            var maxX = double.NegativeInfinity;
            foreach (var other in new Slot[] { Slot.Bottom, Slot.Left, Slot.Right })
            {
                if (other == slot) continue;
                var otherBounds = this.GetSlotBounds(other);
                if (otherBounds.IsValid)
                {
                    maxX = Math.Max(maxX, otherBounds.Max.X);
                }
            }

            // This is true only when no other frame had valid bounds, so maxX is still negative
            // infinity.
            if (!(maxX > double.NegativeInfinity))
            {
                return 8500;
            }

            return maxX + SlotGap;
        }

        public void DrawLabelFrame(Slot slot, BoundingBox bounds, string? label = null)
        {
            // Nothing is drawn or deleted for an invalid box. When the frame layer can't be found,
            // the objects get default attributes.
            if (!bounds.IsValid) return;
            this.EnsureFrameLayer();
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            var attributes = new ObjectAttributes();
            var frameLayer = doc.Layers.FindName(StringTable2.GetString669());
            if (frameLayer != null)
            {
                attributes.LayerIndex = frameLayer.Index;
                attributes.ColorSource = ObjectColorSource.ColorFromLayer;
            }

            var min = new Point3d(bounds.Min.X - Margin, bounds.Min.Y - Margin, 0);
            var max = new Point3d(bounds.Max.X + Margin, bounds.Max.Y + Margin, 0);
            var rectangle = new Rectangle3d(Plane.WorldXY, min, max);
            var frame = rectangle.ToNurbsCurve();
            var labelPoint = new Point3d((min.X + max.X) / 2, max.Y + 150, 0);

            // The slot's earlier frame and dot are deleted first, so redrawing a slot replaces its
            // frame instead of stacking a second one.
            foreach (var id in this.GetGuidsFromStrings(SlotKeys[(int)slot]))
            {
                doc.Objects.Delete(id, true);
            }

            // A null or empty label falls back to the slot's title.
            var text = !string.IsNullOrEmpty(label) ? label : SlotTitles[(int)slot];
            var ids = new List<Guid>
            {
                doc.Objects.AddCurve(frame, attributes),
                doc.Objects.AddTextDot(text, labelPoint, attributes)
            };
            this.SaveGuidsToStrings(ids, SlotKeys[(int)slot], StringTable2.GetString670());
            doc.Views.Redraw();
        }

        /// <summary>
        /// Only objects whose layer index matches exactly are counted, so objects on sublayers are
        /// left out. With no document, no such layer or no objects, the result is an invalid empty
        /// box.
        /// </summary>
        public BoundingBox GetLayerBounds(string layerName)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return BoundingBox.Empty;

            var layer = doc.Layers.FindName(layerName);
            if (layer == null) return BoundingBox.Empty;

            var box = BoundingBox.Empty;
            foreach (var obj in doc.Objects)
            {
                if (obj == null) continue;
                if (obj.Attributes.LayerIndex != layer.Index) continue;
                box.Union(obj.Geometry.GetBoundingBox(true));
            }

            return box;
        }

        /// <summary>
        /// Ids whose objects were deleted are skipped, and if none remain the box stays empty and
        /// IsValid is false. Callers treat that case as "no frame".
        /// </summary>
        public BoundingBox GetSlotBounds(Slot slot)
        {
            var ids = this.GetGuidsFromStrings(SlotKeys[(int)slot]);
            if (ids.Count == 0) return BoundingBox.Empty;

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return BoundingBox.Empty;
            var box = BoundingBox.Empty;
            foreach (var id in ids)
            {
                var obj = doc.Objects.FindId(id);
                if (obj == null) continue;
                box.Union(obj.Geometry.GetBoundingBox(true));
            }

            return box;
        }

        /// <summary>
        /// Rows stack downward from the first anchor's Y. With no anchors and the 5000 fallback,
        /// topY = -1000, sideY = -1000 - 7500 - 1000 = -9500 and bottomY = -9500 - 5000 - 1000 =
        /// -15500. Left and Right share a row.
        /// </summary>
        public double GetSlotY(Slot slot, CanopyModel model)
        {
            var size = model != null && model.MiddleStrut2 != null && model.MiddleStrut2.Spacing > 0
                ? model.MiddleStrut2.Spacing
                : 5000;
            var topY = (model != null && model.Anchors.Count > 0
                ? model.Anchors[0].Y
                : 0.0) - RowSpacing;
            var sideY = topY - TopRowFactor * size - RowSpacing;
            var bottomY = sideY - SideRowFactor * size - RowSpacing;

            switch (slot)
            {
                case Slot.Top:
                    return topY;
                case Slot.Left:
                case Slot.Right:
                    return sideY;
                case Slot.Bottom:
                    return bottomY;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Returns a shift, not a position. Left moves the box's right edge to -gap/2 and Right
        /// moves its left edge to +gap/2, so the two side groups straddle X = 0. With size 5000 the
        /// gap is 2000, which puts those edges at -1000 and 1000. Top and Bottom keep their X.
        /// </summary>
        private double GetSlotX(Slot slot, CanopyModel model, BoundingBox bounds)
        {
            if (!bounds.IsValid) return 0;

            var size = model != null && model.MiddleStrut2 != null && model.MiddleStrut2.Spacing > 0
                ? model.MiddleStrut2.Spacing
                : 5000;
            var gap = SideGapFactor * size;
            switch (slot)
            {
                case Slot.Left:
                    return -gap / 2.0 - bounds.Max.X;
                case Slot.Right:
                    return gap / 2.0 - bounds.Min.X;
                default:
                    return 0;
            }
        }

        public Vector3d ArrangeLayer(Slot slot, CanopyModel model, string layerName, string? label = null)
        {
            return ArrangeLayers(slot, model, new[] { layerName }, label);
        }

        /// <summary>
        /// Layer names that don't exist are skipped, and the set drops duplicates. If nothing is
        /// found, the method returns a zero vector and draws no frame. Otherwise it returns the
        /// shift it applied.
        /// </summary>
        public Vector3d ArrangeLayers(Slot slot, CanopyModel model, IEnumerable<string> layerNames, string? label = null)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return Vector3d.Zero;

            var layerIndices = new HashSet<int>();
            foreach (var layerName in layerNames)
            {
                var layer = doc.Layers.FindName(layerName);
                if (layer != null) layerIndices.Add(layer.Index);
            }

            if (layerIndices.Count == 0) return Vector3d.Zero;

            var ids = new List<Guid>();
            var box = BoundingBox.Empty;
            foreach (var obj in doc.Objects)
            {
                if (obj == null) continue;
                if (!layerIndices.Contains(obj.Attributes.LayerIndex)) continue;
                box.Union(obj.Geometry.GetBoundingBox(true));
                ids.Add(obj.Id);
            }

            if (!box.IsValid || ids.Count == 0) return Vector3d.Zero;

            var dx = this.GetSlotX(slot, model, box);
            var dy = this.GetSlotY(slot, model) - Margin - box.Max.Y;

            // Moves smaller than 1e-6 are skipped, but the frame is still redrawn below.
            if (Math.Abs(dx) > 1e-6 || Math.Abs(dy) > 1e-6)
            {
                var move = Transform.Translation(dx, dy, 0);
                foreach (var id in ids)
                {
                    doc.Objects.Transform(id, move, true);
                }
            }

            // The moved box is found by shifting the measured box instead of measuring again, and
            // it is flattened to Z = 0, where the frame is drawn.
            var movedBox = new BoundingBox(
                new Point3d(box.Min.X + dx, box.Min.Y + dy, 0),
                new Point3d(box.Max.X + dx, box.Max.Y + dy, 0));
            this.DrawLabelFrame(slot, movedBox, label);
            return new Vector3d(dx, dy, 0);
        }

        /// <summary>
        /// Creates the frame layer once, in dim gray, so that DrawLabelFrame can find it and give
        /// its objects that layer's color.
        /// </summary>
        private void EnsureFrameLayer()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            if (doc.Layers.FindName(StringTable2.GetString669()) == null)
            {
                var layer = new Layer
                {
                    Name = StringTable2.GetString669(),
                    Color = System.Drawing.Color.DimGray
                };
                doc.Layers.Add(layer);
            }
        }
    }
}
