/*
 * Wraps a Rhino Brep together with its corner vertices and keeps several derived point lists and
 * boundary curves moving in step with it under translation, rotation and general transforms. The
 * constructor compacts the brep, records its bounding-box center and then finds corners. A vertex
 * counts as a corner unless exactly two edges meet there with less than five degrees of turn in
 * plan. Corners are sorted by Y and then by X. Instances order by center X, or by center Y when
 * IsClosed is set, and BrepSnapshot is a plain holder for a surface, curves and point lists.
 */
using System;
using System.Collections.Generic;

using Rhino;
using Rhino.Geometry;
using Rhino.Commands;
using Rhino.UI;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Display;
using Rhino.DocObjects;
using App.Resources;


namespace Canopy
{
    public class BrepPointSet : IComparable<BrepPointSet>
    {
        private Brep sourceBrep = new Brep();
        public Brep SourceBrep
        {
            get { return sourceBrep; }
            set { sourceBrep = value; }
        }
        private List<Curve> boundaryCurves = new List<Curve>();
        public List<Curve> BoundaryCurves
        {
            get { return boundaryCurves; }
            set { boundaryCurves = value; }
        }
        private Point3d center;
        public Point3d Center
        {
            get { return center; }
            set { center = value; }
        }
        private Point3d firstCorner;
        public Point3d FirstCorner
        {
            get { return firstCorner; }
            set { firstCorner = value; }
        }
        private Point3d thirdCorner;
        public Point3d ThirdCorner
        {
            get { return thirdCorner; }
            set { thirdCorner = value; }
        }
        private Point3d secondCorner;
        public Point3d SecondCorner
        {
            get { return secondCorner; }
            set { secondCorner = value; }
        }
        private Point3d fourthCorner;
        public Point3d FourthCorner
        {
            get { return fourthCorner; }
            set { fourthCorner = value; }
        }
        /// <summary>
        /// Default used only until the constructor replaces it with the active document's absolute
        /// tolerance.
        /// </summary>
        private double tolerance = 0.001;
        private double Tolerance
        {
            get { return tolerance; }
            set { tolerance = value; }
        }
        /// <summary>
        /// Holds the brep's corner locations; after FindCorners these are the sorted four corners
        /// when at least four were found.
        /// </summary>
        private List<Point3d> vertexPoints = new List<Point3d>();
        public List<Point3d> VertexPoints
        {
            get { return vertexPoints; }
            set { vertexPoints = value; }
        }
        private List<Point3d> projectedPoints = new List<Point3d>();
        public List<Point3d> ProjectedPoints
        {
            get { return projectedPoints; }
            set { projectedPoints = value; }
        }
        private List<Point3d> secondaryPoints = new List<Point3d>();
        public List<Point3d> SecondaryPoints
        {
            get { return secondaryPoints; }
            set { secondaryPoints = value; }
        }
        private List<string> labels = new List<string>();
        public List<string> Labels
        {
            get { return labels; }
            set { labels = value; }
        }
        /// <summary>
        /// Filled by CollectPointsNearCurves, which replaces the whole list on each call.
        /// </summary>
        private List<Point3d> pointsNearCurves = new List<Point3d>();
        public List<Point3d> PointsNearCurves
        {
            get { return pointsNearCurves; }
            set { pointsNearCurves = value; }
        }
        /// <summary>
        /// new bool() is false, so instances sort by center X until IsClosed is set.
        /// </summary>
        private bool isClosed = new bool();
        public bool IsClosed
        {
            get { return isClosed; }
            set { isClosed = value; }
        }
        // FindCorners sorts the corners lower-left, lower-right, upper-left, upper-right; units chain along their lower edge.
        public Point3d GetStartPoint() => FirstCorner;
        public Point3d GetEndPoint() => SecondCorner;
        public Point3d GetCornerPoint() => ThirdCorner;
        /// <summary>
        /// Needs RhinoDoc.ActiveDoc to be non-null. Compact runs before the bounding box is read.
        /// PointAt(.5, .5, 0) takes normalized box coordinates, so Center lies mid-way in X and Y
        /// and at the box's lowest Z.
        /// </summary>
        public BrepPointSet(Brep brep)
        {
            Tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            brep.Compact();
            Center = brep.GetBoundingBox(false).PointAt(.5, .5, 0);
            SourceBrep = brep;
            FindCorners();
        }
        /// <summary>
        /// Moves only in the XY plane. Every point list and all four corners shift with the brep
        /// and curves so they stay aligned; Center is not moved.
        /// </summary>
        public void Translate2(double dx, double dy)
        {
            SourceBrep.Translate(dx, dy, 0);
            for (int i = 0; i < BoundaryCurves.Count; i++)
            {
                BoundaryCurves[i].Translate(dx, dy, 0);
            }
            for (int i = 0; i < VertexPoints.Count; i++)
            {
                // Adding a Point3d to a Point3d adds the coordinates component-wise, so each point
                // shifts by (dx, dy, 0).
                VertexPoints[i] += new Point3d(dx, dy, 0);
            }
            for (int i = 0; i < ProjectedPoints.Count; i++)
            {
                ProjectedPoints[i] += new Point3d(dx, dy, 0);
            }
            for (int i = 0; i < SecondaryPoints.Count; i++)
            {
                SecondaryPoints[i] += new Point3d(dx, dy, 0);
            }
            for (int i = 0; i < PointsNearCurves.Count; i++)
            {
                PointsNearCurves[i] += new Point3d(dx, dy, 0);
            }
            ThirdCorner = ThirdCorner + new Point3d(dx, dy, 0);
            FourthCorner = FourthCorner + new Point3d(dx, dy, 0);
            FirstCorner = FirstCorner + new Point3d(dx, dy, 0);
            SecondCorner = SecondCorner + new Point3d(dx, dy, 0);
        }
        /// <summary>
        /// Rotates about the world Z axis through origin. Rhino takes the angle in radians, so 90
        /// degrees is Math.PI / 2. The brep and curves rotate in place, and the points are rotated
        /// with an equivalent Transform so that all of them stay consistent.
        /// </summary>
        public void Rotate2(double angle, Point3d origin)
        {
            SourceBrep.Rotate(angle, new Vector3d(0, 0, 1), origin);
            
            for (int i = 0; i < BoundaryCurves.Count; i++)
            {
                BoundaryCurves[i].Rotate(angle, new Vector3d(0, 0, 1), origin);
            }
            Transform rotation = Transform.Rotation(angle, new Vector3d(0, 0, 1), origin);
            for (int i = 0; i < VertexPoints.Count; i++)
            {
                VertexPoints[i] = rotation * VertexPoints[i];
            }
            ThirdCorner = rotation * ThirdCorner;
            FourthCorner = rotation * FourthCorner;
            FirstCorner = rotation * FirstCorner;
            SecondCorner = rotation * SecondCorner;

            for (int i = 0; i < ProjectedPoints.Count; i++)
            {
                ProjectedPoints[i] = rotation * ProjectedPoints[i];
            }
            for (int i = 0; i < SecondaryPoints.Count; i++)
            {
                SecondaryPoints[i] = rotation * SecondaryPoints[i];
            }
            for (int i = 0; i < PointsNearCurves.Count; i++)
            {
                PointsNearCurves[i] = rotation * PointsNearCurves[i];
            }
        }
        /// <summary>
        /// Applies one arbitrary transform to the brep, the curves, every point list and the
        /// corners, so non-planar transforms such as scaling or mirroring also keep them aligned.
        /// </summary>
        public void Transform2(Transform transform)
        {
            SourceBrep.Transform(transform);
            for (int i = 0; i < BoundaryCurves.Count; i++)
            {
                BoundaryCurves[i].Transform(transform);
            }
            for (int i = 0; i < VertexPoints.Count; i++)
            {
                VertexPoints[i] = transform * VertexPoints[i];
            }
            for (int i = 0; i < ProjectedPoints.Count; i++)
            {
                ProjectedPoints[i] = transform * ProjectedPoints[i];
            }
            for (int i = 0; i < SecondaryPoints.Count; i++)
            {
                SecondaryPoints[i] = transform * SecondaryPoints[i];
            }
            for (int i = 0; i < PointsNearCurves.Count; i++)
            {
                PointsNearCurves[i] = transform * PointsNearCurves[i];
            }
            ThirdCorner = transform * ThirdCorner;
            FourthCorner = transform * FourthCorner;
            FirstCorner = transform * FirstCorner;
            SecondCorner = transform * SecondCorner;
        }
        /// <summary>
        /// Tests every vertex against every curve with a fixed 0.5 model-unit distance that does
        /// not depend on Tolerance. A vertex within 0.5 of two curves is added twice. For example,
        /// a vertex 0.3 from a curve is kept, while one 0.6 away is not.
        /// </summary>
        public void CollectPointsNearCurves(List<Curve> curves)
        {
            PointsNearCurves = new List<Point3d>();
            for (int i = 0; i < curves.Count; i++)
            {
                for (int j = 0; j < VertexPoints.Count; j++)
                {
                    double parameter;
                    curves[i].ClosestPoint(VertexPoints[j], out parameter);
                    if(curves[i].PointAt(parameter).DistanceTo(VertexPoints[j]) < 0.5)
                    {
                        PointsNearCurves.Add(VertexPoints[j]);
                    }
                }
            }
        }
        /// <summary>
        /// Pulls each curve onto the brep's first face only and appends every resulting piece to
        /// BoundaryCurves, which is not cleared first.
        /// </summary>
        private void PullCurvesToFace(List<Curve> curves)
        {
            for (int i = 0; i < curves.Count; i++)
            {
                foreach (Curve pulled in curves[i].PullToBrepFace(SourceBrep.Faces[0], Tolerance))
                {
                    BoundaryCurves.Add(pulled);
                }
            }
        }
        /// <summary>
        /// Corners stay at the default origin when fewer than four non-smooth vertices exist, so
        /// callers should check VertexPoints.Count before trusting them.
        /// </summary>
        private void FindCorners()
        {
            foreach(BrepVertex vertex in SourceBrep.Vertices)
            {
                vertex.EdgeIndices();
                if (IsSmoothVertex(vertex, SourceBrep) == false)
                {
                    VertexPoints.Add(vertex.Location);
                }
            }
            if (VertexPoints.Count >= 4)
            {
                // SortCorners returns exactly four points, so when there are more than four
                // candidates the extras are dropped from VertexPoints.
                VertexPoints = SortCorners(VertexPoints);
            }
            if (VertexPoints.Count>3)
            {
                FirstCorner = VertexPoints[0];
                SecondCorner = VertexPoints[1];
                ThirdCorner = VertexPoints[2];
                FourthCorner = VertexPoints[3];
            }
        }
        /// <summary>
        /// Takes the two lowest points by Y as the lower edge and the next two as the upper edge,
        /// then orders each pair by X. With more than four points, only the four lowest by Y are
        /// used. For example, (0,0), (5,1), (0,4) and (5,5) become (0,0), (5,1), (0,4), (5,5).
        /// Fewer than four points give an empty list.
        /// </summary>
        private List<Point3d> SortCorners(List<Point3d> points)
        {
            List<Point3d> sorted = new List<Point3d>();
            if (points.Count >= 4)
            {
                List<Point3d> byY = new List<Point3d>(points);
                byY.Sort((p, q) => p.Y.CompareTo(q.Y));
                List<Point3d> lower = new List<Point3d>() { byY[0], byY[1] };
                List<Point3d> upper = new List<Point3d>() { byY[2], byY[3] };
                lower.Sort((p, q) => p.X.CompareTo(q.X));
                upper.Sort((p, q) => p.X.CompareTo(q.X));
                sorted.Add(lower[0]);
                sorted.Add(lower[1]);
                sorted.Add(upper[0]);
                sorted.Add(upper[1]);
            }
            return sorted;
        }
        /// <summary>
        /// Adds a single point object to the active document. Its color comes from the object, not
        /// from the layer. The layer is assigned only when layerName differs from the string
        /// returned by StringTable2 and a layer with that name exists; otherwise the document's
        /// default layer is used. The views are redrawn after each call.
        /// </summary>
        protected void AddColoredPoint(System.Drawing.Color color, Point3d point, string layerName="")
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            ObjectAttributes attributes = new ObjectAttributes();
            attributes.ObjectColor = color;
            attributes.WireDensity = -1;
            attributes.ColorSource = ObjectColorSource.ColorFromObject;
            if(layerName!=StringTable2.GetString102())
            {
                Rhino.DocObjects.Layer layer = doc.Layers.FindName(layerName);
                if(layer!=null)
                {
                    attributes.LayerIndex = layer.Index;
                }
            }
            Point3d location = point;
            doc.Objects.AddPoint(location, attributes);
            doc.Views.Redraw();
        }
        /// <summary>
        /// Only a vertex shared by exactly two edges can be smooth, and it is smooth when the
        /// in-plan tangent turn is under five degrees. Any other edge count, or a failed angle
        /// lookup, makes it a corner. For example, tangents (1,0) and (1,0.05) differ by about 2.86
        /// degrees, so the vertex is smooth.
        /// </summary>
        private bool IsSmoothVertex(BrepVertex vertex, Brep brep)
        {
            double maxAngle = 5;
            List<Curve> edges = new List<Curve>();
            List<int> edgeIndices = new List<int>(vertex.EdgeIndices());
            if(edgeIndices.Count == 2)
            {
                for (int i = 0; i < edgeIndices.Count; i++)
                {
                    edges.Add(brep.Edges[edgeIndices[i]]);
                }
                double angle = AngleAtVertex(vertex, edges);
                // -1000 is the marker AngleAtVertex returns when it did not get two tangents.
                if (angle == -1000) return false;
                angle = Math.Abs(angle * (180/Math.PI));
                if(angle < maxAngle)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return false;
        }
        /// <summary>
        /// Takes each edge's tangent at the parameter closest to the vertex. The 0.5 argument
        /// limits the search distance, and the two tangents are passed on to AngleBetween.
        /// </summary>
        private double AngleAtVertex(BrepVertex vertex, List<Curve> edges)
        {
            Point3d location = vertex.Location;
            List<Vector3d> tangents = new List<Vector3d>();
            for (int i = 0; i < edges.Count; i++)
            {
                double parameter;
                edges[i].ClosestPoint(location, out parameter,0.5);
                Vector3d tangent= edges[i].TangentAt(parameter);
                tangents.Add(tangent);
            }
            if (tangents.Count == 2)
            {
                return AngleBetween(tangents[0], tangents[1]);
            }
            else
            {
                return -1000;
            }
        }
        /// <summary>
        /// Measures only the XY directions, ignoring Z, and wraps the signed difference into the
        /// range from minus pi to pi. For example, if a points at 170 degrees and b at minus 170
        /// degrees, the raw difference is minus 340 degrees, which wraps to plus 20 degrees.
        /// </summary>
        private double AngleBetween(Vector3d first, Vector3d second)
        {
            Vector3d a = new Vector3d(first);
            Vector3d b = new Vector3d(second);
            a.Unitize();
            b.Unitize();
            double angleA =Math.Atan2(a.Y, a.X);
            double diff = Math.Atan2(b.Y, b.X) - angleA;
            if (diff > Math.PI) diff -= 2 * Math.PI;
            else if (diff < -Math.PI) diff += 2 * Math.PI;
            return diff;
        }
        /// <summary>
        /// Uses this instance's IsClosed to choose the axis for both operands, so sorting a list
        /// gives a left-to-right order, or a bottom-to-top order when closed.
        /// </summary>
        public int CompareTo(BrepPointSet other)
        {
            if(IsClosed==false)
            {
                return this.Center.X.CompareTo(other.Center.X);
            }
            else
            {
                return this.Center.Y.CompareTo(other.Center.Y);
            }
        }
    }
    /// <summary>
    /// Exposes surface, curves and picked points through paired getter and setter methods rather
    /// than properties. The picked-points setter is internal to the assembly.
    /// </summary>
    public class BrepSnapshot
    {
        private Brep surface = new Brep();
        public Brep Surface() => surface;
        public void Surface(Brep e) => surface = e;
        private List<Curve> curves = new List<Curve>();
        public List<Curve> Curves() => curves;
        public void Curves(List<Curve> e) => curves = e;
        private List<Point3d> points = new List<Point3d>();
        public List<Point3d> Points
        {
            get { return points; }
            set { points = value; }
        }
        private List<Point3d> pickedPoints = new List<Point3d>();
        public List<Point3d> PickedPoints() => pickedPoints;
        internal void PickedPoints(List<Point3d> e) => pickedPoints = e;
        private List<Curve> trimCurves = new List<Curve>();
        public List<Curve> TrimCurves
        {
            get { return trimCurves; }
            set { trimCurves = value; }
        }
    }
}
