/*
 * Builds a two-part 2D chart from a primary series of ribs (and optionally a secondary one) as
 * plain curves and text labels in the XY plane. The lower chart plots each rib's angle against the
 * cumulative distance between rib start points. The upper chart, stacked above it, plots the turn
 * angle between consecutive rib far points against the same kind of distance. Callers set the
 * series, call BuildChart, then read AxisCurves, GridCurves, Labels and Bounds, all of which
 * BuildChart rebuilds in place. The upper chart's position and scale are derived from the lower
 * chart's results, so the two halves must be built in this order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;
using App.Caching;
using App.Resources;
using App.Surfaces;

namespace Canopy
{
    public class ChartBuilder
    {
        /// <summary>
        /// AxisCurves collects solid strokes (axes, data polylines, ticks, cross markers),
        /// GridCurves the dashed chords and horizontal grid lines; both, with Labels, are cleared
        /// and refilled on every BuildChart call.
        /// </summary>
        private List<Curve> axisCurves = new List<Curve>();
        private List<Curve> gridCurves = new List<Curve>();
        private List<TextLabel> labels = new List<TextLabel>();
        private double originX = 2500; // X 轴起始点，放在底部数据右侧
        /// <summary>
        /// Nothing in this class assigns originY, so it stays 0 and the lower chart's axes start at
        /// y = 0.
        /// </summary>
        private double originY;
        /// <summary>
        /// LabelMargin shifts the Y axis right of originX (x = 2650 with the default 2500) and puts
        /// Y tick labels that far left of the axis, back at originX.
        /// </summary>
        private const double LabelMargin = 150;
        /// <summary>
        /// Replaced only at the end of a complete BuildChart run; an early return keeps the
        /// previous box even though the curve and label lists were emptied.
        /// </summary>
        private BoundingBox bounds = BoundingBox.Empty; // 实际包围盒
        private WingBuilder primary; // 上方（底部）数据
        private WingBuilder secondary; // 下方（顶部/镜像）数据

        public List<Curve> AxisCurves
        {
            get { return axisCurves; }
            private set { axisCurves = value; }
        }

        public List<Curve> GridCurves
        {
            get { return gridCurves; }
            private set { gridCurves = value; }
        }

        public List<TextLabel> Labels
        {
            get { return labels; }
            private set { labels = value; }
        }

        /// <summary>
        /// The public overload reads the box; the private overload taking a box is the setter
        /// BuildChart uses when it finishes.
        /// </summary>
        public BoundingBox Bounds() => bounds;
        private void Bounds(BoundingBox e) => bounds = e;

        public void SetPrimarySeries(WingBuilder e)
        {
            primary = e;
        }

        /// <summary>
        /// Optional; its ribs replace the primary's for the upper chart only when it has at least
        /// two, but its mirror origin is used whenever it is set.
        /// </summary>
        public void SetSecondarySeries(WingBuilder e)
        {
            secondary = e;
        }

        /// <summary>
        /// The label is built with a default plane and colour, and the requested colour is assigned
        /// afterwards.
        /// </summary>
        private TextLabel CreateLabel(string text, Point3d origin, double height, Color color)
        {
            TextLabel label = new TextLabel(text, origin, height, default(Plane), default(Color));
            label.Color = color;
            return label;
        }

        public void BuildChart()
        {
            // Clearing first means an early return leaves empty lists rather than geometry from an
            // earlier build.
            AxisCurves.Clear();
            GridCurves.Clear();
            Labels.Clear();

            if (primary == null || primary.Ribs == null || primary.Ribs.Count < 2)
                return;

            List<CircleCurveDriver> ribs = primary.Ribs;
            List<double> distances = new List<double>();
            List<double> angles = new List<double>();

            double distance = 0;
            distances.Add(0);
            angles.Add(ribs[0].GetAngle());

            // Distances accumulate along rib start points, e.g. start points (0,0), (3,4), (3,10)
            // give distances 0, 5, 11.
            for (int i = 1; i < ribs.Count; i++)
            {
                distance += ribs[i - 1].GetStartPoint().DistanceTo(ribs[i].GetStartPoint());
                distances.Add(distance);
                angles.Add(ribs[i].GetAngle());
            }

            double totalLength = distances.Last();
            double maxAngle = angles.Max();
            double minAngle = angles.Min();

            // All start points coinciding leaves no horizontal extent, so nothing further is
            // drawn.
            if (totalLength == 0)
                return;

            double range = maxAngle - minAngle;
            // Near-constant angles force range to 1 so padding and tick spacing stay nonzero. E.g.
            // angles 20 to 40: padding 2, lower 18, upper 42, span 24.
            if (range < 0.01) range = 1;

            double padding = range * 0.1;
            double lower = minAngle - padding;
            double upper = maxAngle + padding;
            double span = upper - lower;

            // Nothing is normalised: one drawing unit per unit of distance and per unit of angle,
            // and all text and marker sizes follow the padded span, e.g. span 24 gives textSize
            // 1.92 and markSize 0.6.
            double width = totalLength;
            double height = span;

            // 增大标注文字和坐标字号（随包围盒scale放大）
            double titleSize = height * 0.12;
            double textSize = height * 0.08;
            double tickSize = height * 0.03;
            double markSize = height * 0.025;

            Point3d origin = new Point3d(originX + LabelMargin, originY, 0);
            
            // Y 轴（上方对数据，向上增长）
            double axisTop = origin.Y + upper;
            double axisBottom = origin.Y;
            // The Y axis runs from origin.Y to origin.Y + upper while points plot at origin.Y +
            // angle, so lower does not shift the data; with lower 18 the axis still begins at 0
            // and the first tick sits 18 above it.
            AxisCurves.Add(new LineCurve(new Point3d(origin.X, axisBottom, 0), new Point3d(origin.X, axisTop, 0)));
            AxisCurves.Add(new LineCurve(new Point3d(origin.X, axisBottom, 0), new Point3d(origin.X + width, axisBottom, 0)));

            // Y 轴标签
            Labels.Add(CreateLabel(StringTable2.GetString428(), new Point3d(origin.X - textSize * 2, axisBottom - textSize * 0.3, 0), textSize * 0.7, Color.White));
            Labels.Add(CreateLabel(StringTable2.GetString429(), new Point3d(origin.X, axisTop + titleSize * 1.5, 0), titleSize, Color.White));
            Labels.Add(CreateLabel(StringTable2.GetString430(), new Point3d(origin.X + width / 2 - textSize * 5, axisBottom - textSize * 6, 0), textSize, Color.White));
            Labels.Add(CreateLabel(StringTable2.GetString431(), new Point3d(origin.X - LabelMargin, axisBottom - textSize * 6, 0), textSize, Color.White));

            // 完整曲线
            List<Point3d> points = new List<Point3d>();
            // Each rib becomes one point: x is its cumulative distance, y its raw angle.
            for (int i = 0; i < distances.Count; i++)
            {
                double px = origin.X + distances[i];
                double py = origin.Y + angles[i];
                points.Add(new Point3d(px, py, 0));
            }

            // 完整曲线段
            for (int i = 0; i < points.Count - 1; i++)
            {
                AxisCurves.Add(new LineCurve(points[i], points[i + 1]));
            }

            // A dashed chord joins the first and last point; dashes are 0.8% of the chord and gaps
            // half a dash, so a chord of 100 gives dashes 0.8 long every 1.2, 84 in all, the last
            // clipped at the end.
            if (points.Count >= 2)
            {
                Point3d start = points[0];
                Vector3d direction = points[points.Count - 1] - start;
                double length = direction.Length;
                if (length > 0)
                {
                    direction.Unitize();
                    double dash = length * 0.008;
                    double gap = dash * 0.5;
                    double position = 0;

                    while (position < length)
                    {
                        double end = Math.Min(position + dash, length);
                        Point3d dashStart = start + direction * position;
                        Point3d dashEnd = start + direction * end;
                        GridCurves.Add(new LineCurve(dashStart, dashEnd));
                        position = end + gap;
                    }
                }
            }

            // 底部采样点标记
            for (int i = 0; i < points.Count; i++)
            {
                // Two diagonals form an X of half-width markSize centred on the point, with the
                // angle value labelled above and left of it.
                AxisCurves.Add(new LineCurve(
                    new Point3d(points[i].X - markSize, points[i].Y - markSize, 0),
                    new Point3d(points[i].X + markSize, points[i].Y + markSize, 0)));
                AxisCurves.Add(new LineCurve(
                    new Point3d(points[i].X - markSize, points[i].Y + markSize, 0),
                    new Point3d(points[i].X + markSize, points[i].Y - markSize, 0)));
                Labels.Add(CreateLabel(angles[i].ToString(StringTable2.GetString68()), new Point3d(points[i].X - textSize, points[i].Y + textSize, 0), textSize * 0.8, Color.White));
            }

            // 底部 X 轴刻度
            for (int i = 0; i < points.Count; i++)
            {
                // Each rib gets a downward tick of tickSize on the X axis, labelled with its
                // cumulative distance two title heights below.
                double tickX = points[i].X;
                AxisCurves.Add(new LineCurve(
                    new Point3d(tickX, axisBottom, 0),
                    new Point3d(tickX, axisBottom - tickSize, 0)));
                Labels.Add(CreateLabel(distances[i].ToString(StringTable2.GetString432()), new Point3d(tickX - textSize * 0.5, axisBottom - titleSize * 2, 0), textSize * 0.7, Color.White));
            }

            // 底部 Y 轴刻度
            {
                // Six ticks (i = 0..5) split lower..upper evenly, e.g. lower 18, span 24 gives 18,
                // 22.8, 27.6, 32.4, 37.2, 42, each with a grid line across the full width.
                int steps = 5;
                for (int i = 0; i <= steps; i++)
                {
                    double value = lower + span * i / steps;
                    double tickY = origin.Y + value;
                    AxisCurves.Add(new LineCurve(new Point3d(origin.X - tickSize, tickY, 0), new Point3d(origin.X, tickY, 0)));
                    GridCurves.Add(new LineCurve(new Point3d(origin.X, tickY, 0), new Point3d(origin.X + width, tickY, 0)));
                    Labels.Add(CreateLabel(value.ToString(StringTable2.GetString68()), new Point3d(origin.X - LabelMargin, tickY - textSize * 0.3, 0), textSize * 0.7, Color.White));
                }
            }

            // The upper chart uses the secondary ribs only if there are at least two; otherwise it
            // reuses the primary ribs, which the earlier guard ensures number at least two.
            List<CircleCurveDriver> mirrorRibs = secondary != null && secondary.Ribs != null && secondary.Ribs.Count >= 2 ? secondary.Ribs : ribs;
            // A set secondary supplies the mirror origin even when its own ribs were rejected
            // above and the primary ribs are being plotted.
            Point3d mirrorOrigin = secondary != null ? secondary.GetMirrorOrigin() : primary.GetMirrorOrigin();

            List<double> turnAngles = new List<double>();
            for (int i = 0; i < mirrorRibs.Count; i++)
            {
                if (i == 0)
                {
                    if (mirrorRibs.Count >= 2)
                    {
                        Plane yz = Plane.WorldYZ;
                        // Rib 1's far point is reflected across the plane through mirrorOrigin
                        // whose normal is the world X axis, giving a virtual predecessor so rib 0
                        // gets a turn angle as if the path continued symmetrically. E.g. origin x
                        // = 0, far points (1,0) and (2,1): mirrored (-2,1), incoming (3,-1),
                        // outgoing (1,1), angle about 63.4 degrees.
                        Point3d mirrored = Transform.Mirror(new Plane(mirrorOrigin, yz.Normal)) * mirrorRibs[1].GetFarPoint();
                        Vector3d incoming = mirrorRibs[0].GetFarPoint() - mirrored;
                        Vector3d outgoing = mirrorRibs[1].GetFarPoint() - mirrorRibs[0].GetFarPoint();
                        double angle = Vector3d.VectorAngle(incoming, outgoing) * 180 / Math.PI;
                        turnAngles.Add(angle);
                    }
                    else
                    {
                        turnAngles.Add(0);
                    }
                }
                else if (i == mirrorRibs.Count - 1)
                {
                    // The last rib has no outgoing segment, so its turn is recorded as 0.
                    turnAngles.Add(0);
                }
                else
                {
                    // VectorAngle returns an unsigned angle, converted here to degrees, so left
                    // and right turns are not distinguished and a straight run gives 0.
                    Vector3d incoming = mirrorRibs[i].GetFarPoint() - mirrorRibs[i - 1].GetFarPoint();
                    Vector3d outgoing = mirrorRibs[i + 1].GetFarPoint() - mirrorRibs[i].GetFarPoint();
                    double angle = Vector3d.VectorAngle(incoming, outgoing) * 180 / Math.PI;
                    turnAngles.Add(angle);
                }
            }

            // Distances are measured between start points as in the lower chart, but over
            // mirrorRibs, so the two charts can differ in width.
            List<double> mirrorDistances = new List<double>();
            double mirrorDistance = 0;
            mirrorDistances.Add(0);
            for (int i = 1; i < mirrorRibs.Count; i++)
            {
                double previous = mirrorDistance;
                mirrorDistance = previous + mirrorRibs[i - 1].GetStartPoint().DistanceTo(mirrorRibs[i].GetStartPoint());
                mirrorDistances.Add(mirrorDistance);
            }

            double mirrorLength = mirrorDistances.Last();
            double maxTurn = turnAngles.Max();
            double minTurn = turnAngles.Min();
            double turnRange = maxTurn - minTurn;
            if (turnRange < 0.01) turnRange = 1;

            double turnPadding = turnRange * 0.1;
            double turnLower = minTurn - turnPadding;
            double turnSpan = maxTurn + turnPadding - turnLower;

            // Scaling by height / turnSpan makes upperHeight equal height, so the upper chart
            // matches the lower one in height and text size; e.g. turnSpan 12 and height 24 give
            // scale 2.
            double scale = height / turnSpan;

            // The upper chart sits eight title heights above the lower chart's axis top, leaving
            // room for the lower title label.
            double chartGap = titleSize * 8;
            double upperBase = axisTop + chartGap;

            double upperHeight = turnSpan * scale;
            double upperTitleSize = upperHeight * 0.12;
            double upperTextSize = upperHeight * 0.08;
            double upperTickSize = upperHeight * 0.03;
            double upperMarkSize = upperHeight * 0.025;

            // 上方 X 轴起始点
            double upperAxisBottom = upperBase;
            double upperAxisTop = upperBase + upperHeight;

            // Y 轴
            AxisCurves.Add(new LineCurve(new Point3d(origin.X, upperAxisBottom, 0), new Point3d(origin.X, upperAxisTop, 0)));
            AxisCurves.Add(new LineCurve(new Point3d(origin.X, upperAxisBottom, 0), new Point3d(origin.X + mirrorLength, upperAxisBottom, 0)));

            // 上方 Y 轴标签
            Labels.Add(CreateLabel(StringTable2.GetString433(), new Point3d(origin.X, upperAxisTop + upperTitleSize * 1.5, 0), upperTitleSize, Color.White));
            Labels.Add(CreateLabel(StringTable2.GetString430(), new Point3d(origin.X + mirrorLength / 2 - upperTextSize * 5, upperAxisBottom - upperTextSize * 6, 0), upperTextSize, Color.White));
            Labels.Add(CreateLabel(StringTable2.GetString434(), new Point3d(origin.X - LabelMargin, upperAxisBottom - upperTextSize * 6, 0), upperTextSize, Color.White));

            List<Point3d> upperPoints = new List<Point3d>();
            for (int i = 0; i < mirrorDistances.Count; i++)
            {
                double px = origin.X + mirrorDistances[i];
                // Unlike the lower chart, values are offset by turnLower and scaled, so turnLower
                // lands exactly on the upper axis bottom.
                double py = upperAxisBottom + (turnAngles[i] - turnLower) * scale;
                upperPoints.Add(new Point3d(px, py, 0));
            }

            // 上方曲線段
            for (int i = 0; i < upperPoints.Count - 1; i++)
            {
                AxisCurves.Add(new LineCurve(upperPoints[i], upperPoints[i + 1]));
            }

            if (upperPoints.Count >= 2)
            {
                Point3d start = upperPoints[0];
                Vector3d direction = upperPoints[upperPoints.Count - 1] - start;
                double length = direction.Length;
                if (length > 0)
                {
                    direction.Unitize();
                    double dash = length * 0.008;
                    double gap = dash * 0.5;
                    double position = 0;

                    while (position < length)
                    {
                        double end = Math.Min(position + dash, length);
                        Point3d dashStart = start + direction * position;
                        Point3d dashEnd = start + direction * end;
                        GridCurves.Add(new LineCurve(dashStart, dashEnd));
                        position = end + gap;
                    }
                }
            }

            // 上方采样点标记
            for (int i = 0; i < upperPoints.Count; i++)
            {
                AxisCurves.Add(new LineCurve(
                    new Point3d(upperPoints[i].X - upperMarkSize, upperPoints[i].Y - upperMarkSize, 0),
                    new Point3d(upperPoints[i].X + upperMarkSize, upperPoints[i].Y + upperMarkSize, 0)));
                AxisCurves.Add(new LineCurve(
                    new Point3d(upperPoints[i].X - upperMarkSize, upperPoints[i].Y + upperMarkSize, 0),
                    new Point3d(upperPoints[i].X + upperMarkSize, upperPoints[i].Y - upperMarkSize, 0)));
                Labels.Add(CreateLabel(turnAngles[i].ToString(StringTable2.GetString71()), new Point3d(upperPoints[i].X - upperTextSize, upperPoints[i].Y + upperTextSize, 0), upperTextSize * 0.8, Color.White));
            }

            // 上方 X 轴刻度
            for (int i = 0; i < upperPoints.Count; i++)
            {
                double tickX = upperPoints[i].X;
                AxisCurves.Add(new LineCurve(
                    new Point3d(tickX, upperAxisBottom, 0),
                    new Point3d(tickX, upperAxisBottom - upperTickSize, 0)));
                Labels.Add(CreateLabel(mirrorDistances[i].ToString(StringTable2.GetString432()), new Point3d(tickX - upperTextSize * 0.5, upperAxisBottom - upperTitleSize * 2, 0), upperTextSize * 0.7, Color.White));
            }

            // 上方 Y 轴刻度
            {
                int steps = 5;
                for (int i = 0; i <= steps; i++)
                {
                    double value = turnLower + turnSpan * i / steps;
                    // Because value - turnLower runs over i * turnSpan / 5, ticks fall every
                    // upperHeight / 5 from the upper axis bottom to its top.
                    double tickY = upperAxisBottom + (value - turnLower) * scale;
                    AxisCurves.Add(new LineCurve(new Point3d(origin.X - upperTickSize, tickY, 0), new Point3d(origin.X, tickY, 0)));
                    GridCurves.Add(new LineCurve(new Point3d(origin.X, tickY, 0), new Point3d(origin.X + mirrorLength, tickY, 0)));
                    Labels.Add(CreateLabel(value.ToString(StringTable2.GetString71()), new Point3d(origin.X - LabelMargin, tickY - upperTextSize * 0.3, 0), upperTextSize * 0.7, Color.White));
                }
            }

            // 包围盒（所有几何体和文字元素的最大边界，支持不同scale）
            BoundingBox box = BoundingBox.Empty;
            foreach (Curve curve in AxisCurves)
            {
                box.Union(curve.GetBoundingBox(true));
            }
            foreach (Curve curve in GridCurves)
            {
                box.Union(curve.GetBoundingBox(true));
            }
            foreach (TextLabel label in Labels)
            {
                // Label extent is estimated, not measured: character count times 0.6 of the text
                // height wide and one text height tall, from the label origin.
                double textWidth = (label.Text?.Length ?? 0) * label.Height * 0.6;
                Point3d labelMin = new Point3d(label.Origin.X, label.Origin.Y, 0);
                Point3d labelMax = new Point3d(label.Origin.X + textWidth, label.Origin.Y + label.Height, 0);
                box.Union(new BoundingBox(labelMin, labelMax));
            }
            // The box covers every curve and estimated label extent from both charts.
            Bounds(box);
        }
    }
}
