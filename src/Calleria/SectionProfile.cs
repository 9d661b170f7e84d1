/*
 * Holds one flat panel built on CurveSequenceBuilder and keeps its corner points, marking curves
 * and labelled point sets aligned with its output Brep. Labels from the base class decide which
 * output curves become the left, right and section curves. Non-smooth Brep vertices are matched to
 * the four corner fields. TransformByPlane, MoveBy and RotateAbout apply one transform to the
 * Brep, these curves and the point sets so they stay in step. The slice methods need the corners
 * assigned first, because they find the two edges joining those corners, cut the Brep across them
 * and build a BrepSnapshot per piece with pulled curves and points.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;
using App.Caching;
using App.Resources;
using Canopy;
using Point3d = Rhino.Geometry.Point3d;

namespace App.Surfaces
{
    /// <summary>
    /// 单一的板件
    /// </summary>
    public class SectionProfile : CurveSequenceBuilder
    {
        // 定义四个角
        Point3d startPoint, endPoint, apexPoint, basePoint;
        /// <summary>
        /// Marking curves set by AssignCurvesToSegments: left from a single main-layer label, right
        /// from a single side-layer label; either stays null when no label matches, and every use
        /// in this class checks for null first.
        /// </summary>
        Curve leftCurve, rightCurve;

        private bool isFlipped;
        /// <summary>
        /// Locations of Brep vertices that are not smooth, appended by CollectVertexPoints;
        /// SplitTopBottom reads this list and needs at least four entries.
        /// </summary>
        List<Point3d> vertexPoints = new List<Point3d>();
        /// <summary>
        /// Layer names come from the string table; mainLayer and SideLayer() are also the label
        /// texts that AssignCurvesToSegments compares against, and AddMainCurve and AddSideCurve
        /// pass them to AddCurve.
        /// </summary>
        string mainLayer = StringTable2.GetString785(); string sideLayer = StringTable2.GetString786(); List<Curve> sectionCurves = new List<Curve>();
        /// <summary>
        /// A further string-table layer name and a point list, exposed through CutLayer() and
        /// ProjectedPoints() with private setters.
        /// </summary>
        string cutLayer = StringTable2.GetString787(); List<Point3d> projectedPoints = new List<Point3d>();
        //  ------------------------ 字段（方法封装） ------------------------
        /// <summary>
        /// 板件的右下角点
        /// </summary>
        public Point3d StartPoint3() => startPoint; 
        /// <summary>
        /// 板件的右下角点
        /// </summary>
        public void StartPoint2(Point3d e) => startPoint = e; 
        /// <summary>
        /// 板件的左下角点
        /// </summary>
        public Point3d EndPoint3() => endPoint; 
        /// <summary>
        /// 板件的左下角点
        /// </summary>
        public void EndPoint2(Point3d e) => endPoint = e;
        /// <summary>
        /// 板件的右上角点
        /// </summary>
        public Point3d ApexPoint() => apexPoint;

        /// <summary>
        /// 板件的右上角点
        /// </summary>
        public void ApexPoint(Point3d e) => apexPoint = e;
        /// <summary>
        /// 板件的左上角点
        /// </summary>
        public Point3d BasePoint() => basePoint;
        /// <summary>
        /// 板件的左上角点
        /// </summary>
        public void BasePoint(Point3d e) => basePoint = e;
        //  ------------------------ 属性（方法封装） ------------------------ 
        /// <summary>
        /// 板件的顶点轮廓
        /// </summary>
        public List<Point3d> VertexPoints() => vertexPoints;
        /// <summary>
        /// 板件的顶点轮廓
        /// </summary>
        public void VertexPoints(List<Point3d> e) => vertexPoints = e;
        public string SideLayer() => sideLayer;
        void SideLayer(string e) => sideLayer = e;
        public Curve LeftCurve() => leftCurve;
        private void LeftCurve(Curve? e) => leftCurve = e;
        public Curve RightCurve() => rightCurve;
        public void RightCurve(Curve? e) => rightCurve = e;
        /// <summary>
        /// Returns the stored list itself, so callers and the transform methods edit it in place;
        /// AssignCurvesToSegments and SetSectionCurves replace it with another list.
        /// </summary>
        public List<Curve> SectionCurves() => sectionCurves;
        private void SectionCurves(List<Curve> e) => sectionCurves = e;
        public string CutLayer() => cutLayer;
        private void CutLayer(string e) => cutLayer = e;
        public List<Point3d> ProjectedPoints() => projectedPoints;
        private void ProjectedPoints(List<Point3d> e) => projectedPoints = e;
        /// <summary>
        /// The flag can be set only from code in the same assembly.
        /// </summary>
        public bool IsFlipped { get => isFlipped; internal set => isFlipped = value; }
        //  ------------------------ 构造函数 ------------------------
        public SectionProfile(Brep Profile, bool isSymmetry, bool isRearView)
        {
            // Passes the Brep and both flags to the base class; isSymmetry is stored in
            // StartTrimmed and isRearView in EndTrimmed.
            InputBrep = Profile;
            StartTrimmed = isSymmetry;
            EndTrimmed = isRearView;
        }
        public SectionProfile(Brep Profile, bool isSymmetry, bool isRearView, Curve cncCutMark)
        {
            InputBrep = Profile;
            StartTrimmed = isSymmetry;
            EndTrimmed = isRearView;
            // Only this overload sets Guide, to the supplied curve.
            Guide = cncCutMark;
        }
        //  ------------------------ 方法 ------------------------
        /// <summary>
        /// 给板件添加曲线
        /// </summary>
        public void AddMainCurve(Curve edgeLine) => AddCurve(edgeLine, mainLayer);
        /// <summary>
        /// 给板件添加曲线
        /// </summary>
        public void AddSideCurve(Curve? cutLine) => AddCurve(cutLine, SideLayer());
        /// <summary>
        /// 给板件添加曲线集合
        /// </summary>
        public void AddMainCurves(List<Curve> cutLines) => AddUntrimmedCurves(cutLines, mainLayer);
        /// <summary>
        /// Behaves exactly like AddMainCurves: the curves are added untrimmed on the main layer.
        /// </summary>
        public void AddCurves(List<Curve> cutLines) => AddMainCurves(cutLines);
        /// <summary>
        /// Stores the given list without copying it, so the caller's curve objects are the ones
        /// later mirrored, moved, rotated or pulled onto pieces.
        /// </summary>
        public void SetSectionCurves(List<Curve> curves) => SectionCurves(curves);
        /// <summary>
        /// 设置板件的角点
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="p3"></param>
        /// <param name="p4"></param>
        /// <param name="p5"></param>
        /// <param name="p6"></param>
        public void SetCornerPoints
        (
            Point3d p1 = default, Point3d p2 = default, 
            Point3d p3 = default, Point3d p4 = default, 
            Point3d p5 = default, Point3d p6 = default
        )
        {
            // Omitted parameters default to the origin; the six points go to base-class members,
            // not to the four corner fields of this class.
            StartPoint = p1;
            InnerEndPoint = p2;
            LeftPoint = p3;
            RightPoint = p4;
            BottomPoint = p5;
            BottomInnerPoint = p6;
        }
        /// <summary>
        /// 默认翻转矩形板件，使长边在上方
        /// </summary>
        public void OrientFromTop()
        {
            // Midpoint of the edge from TopPoint to TopInnerPoint; the mirror plane below passes
            // through it.
            Point3d YcPt =
                new Line(TopPoint, TopInnerPoint).ToNurbsCurve().PointAtNormalizedLength(0.5);

            // Mirrors when the midpoint of InnerStartPoint–EndPoint has a larger Y than that
            // midpoint, which puts that side below afterwards. Example: TopPoint (0,0),
            // TopInnerPoint (10,0) and the other midpoint at Y=5 give tangent (1,0), rotated −90°
            // about Z to normal (0,−1). The plane through (5,0) is then the line Y=0, and
            // mirroring moves Y=5 to Y=−5.
            if
            (
                new Line(InnerStartPoint, EndPoint).ToNurbsCurve().PointAtNormalizedLength(0.5)
                .Y > YcPt.Y
            )
            {
                Vector3d tangent = TopInnerPoint - TopPoint;
                tangent.Unitize();
                tangent.Rotate(-90 * (Math.PI / 180), new Vector3d(0, 0, 1));

                // The origin is YcPt and the normal is the rotated tangent, so the plane contains
                // the TopPoint edge and the Z axis; mirroring in it flips the panel across that
                // edge line.
                Plane edgePlane = new Plane(YcPt, tangent);

                TransformByPlane(edgePlane);
            }
        }
        /// <summary>
        /// 按顶点绕向翻转板件
        /// </summary>
        public void OrientByWinding()
        {
            Point3d YcPt =
                new Line(TopPoint, TopInnerPoint).ToNurbsCurve().PointAtNormalizedLength(0.5);

            // Vectors from EndPoint to InnerStartPoint and to TopInnerPoint; their cross product
            // has negative Z when the turn from the first to the second is clockwise seen from +Z.
            // Example: nd (1,0,0) and ne (0,−1,0) give Z = −1, so the panel is mirrored.
            Vector3d nd = InnerStartPoint - EndPoint;
            Vector3d ne = TopInnerPoint - EndPoint;
            nd.Unitize();
            ne.Unitize();


            if (Vector3d.CrossProduct(nd, ne).Z < 0)
            {

                Vector3d tangent = TopInnerPoint - TopPoint;
                tangent.Unitize();
                tangent.Rotate(-90 * (Math.PI / 180), new Vector3d(0, 0, 1));
                // Builds the same plane as OrientFromTop, through the TopPoint edge midpoint.
                Plane edgePlane = new Plane(YcPt, tangent);

                TransformByPlane(edgePlane);
            }
        }
        /// <summary>
        /// 验证数控标注线
        /// </summary>
        public void AssignCurvesToSegments()
        {
            // Runs only when there are no more labels than output curves; otherwise nothing is
            // assigned and the current curves stay as they are.
            if (this.CurveLabels.Count <= this.OutputCurves.Count)
            {
                for (int i = 0; i < this.CurveLabels.Count; i++)
                {
                    // Labels are handled in order, so a later matching label overwrites the curve
                    // or list set by an earlier one.
                    BrepUnrollBase.CurveLabel tag = this.CurveLabels[i];

                    //  筛选出符合字符标签的标注线
                    if (tag.Text == mainLayer)
                    {
                        // A single (non-range) label takes the curve at tag.Index as LeftCurve.
                        if (!tag.IsRange)  //  最上最下最右最左的标记线
                            LeftCurve(this.OutputCurves[tag.Index]);

                        else  //  长孔标注
                        {
                            // Each main-layer range label starts a fresh list, so only the last
                            // such label's curves remain. StartIndex..EndIndex is inclusive: 2..4
                            // collects three curves when at least five output curves exist.
                            SectionCurves(new List<Curve>());
                            for (int j = tag.StartIndex; j <= tag.EndIndex; j++)
                            {
                                //  安全检查，防止越界异常，仅在下标有效时添加
                                if (j < this.OutputCurves.Count)
                                {
                                    this.SectionCurves().Add(this.OutputCurves[j]);
                                }
                            }
                        }
                    }
                    //  筛选出符合字符标签的标注线
                    if (tag.Text == SideLayer())
                    {
                        // Side-layer range labels are ignored; only single labels set RightCurve.
                        if (!tag.IsRange)  //  最上最下最右最左的标记线
                            RightCurve(this.OutputCurves[tag.Index]);
                    }
                }
            }
        }
        /// <summary>
        /// 重置曲线
        /// </summary>
        public void ResetCurves(bool flag = false)
        {
            // Curves becomes a new list holding the same curve objects as SectionCurves(), which
            // is why MoveBy skips those instances when it moves Curves.
            Curves = SectionCurves().ToList();
            IsClosed = true;
            Reversed = flag;

            // ExtraCurve gets a duplicate of LeftCurve, so later in-place transforms of LeftCurve
            // do not reach it.
            if (LeftCurve() != null)
                ExtraCurve = LeftCurve().DuplicateCurve();
        }
        /// <summary>
        /// 内部将镜像所有几何参数
        /// </summary>
        public void TransformByPlane(Plane edgePlane)
        {
            // Each item is mirrored and then projected onto WorldXY, which sets Z to 0 and keeps
            // the panel flat even when the mirror plane is tilted.
            var transformR = Transform.Mirror(edgePlane);
            var transformF = Transform.PlanarProjection(Plane.WorldXY);

            //  镜像及移动所有属性几何
            //  所有几何变换
            if (OutputBrep != null)
            {
                OutputBrep.Transform(transformR);
                OutputBrep.Transform(transformF);
            }

            if (SectionCurves().Count > 0)
            {
                for (int i = 0; i < SectionCurves().Count; i++)
                {
                    SectionCurves()[i].Transform(transformR);
                    SectionCurves()[i].Transform(transformF);
                }
            }

            if (LeftCurve() != null)
            {
                LeftCurve().Transform(transformR);
                LeftCurve().Transform(transformF);
            }

            if (RightCurve() != null)
            {
                RightCurve().Transform(transformR);
                RightCurve().Transform(transformF);
            }

            // The six base-class points are mirrored and projected through TransformPoint; the
            // corner fields startPoint, endPoint, apexPoint and basePoint are not changed by this
            // method.
            InnerStartPoint = TransformPoint(InnerStartPoint, transformR);
            InnerStartPoint = TransformPoint(InnerStartPoint, transformF);

            EndPoint = TransformPoint(EndPoint, transformR);
            EndPoint = TransformPoint(EndPoint, transformF);

            LeftInnerPoint = TransformPoint(LeftInnerPoint, transformR);
            LeftInnerPoint = TransformPoint(LeftInnerPoint, transformF);

            RightInnerPoint = TransformPoint(RightInnerPoint, transformR);
            RightInnerPoint = TransformPoint(RightInnerPoint, transformF);

            TopPoint = TransformPoint(TopPoint, transformR);
            TopPoint = TransformPoint(TopPoint, transformF);

            TopInnerPoint = TransformPoint(TopInnerPoint, transformR);
            TopInnerPoint = TransformPoint(TopInnerPoint, transformF);

            //  几何坐标变换镜像
            for (int i = 0; i < SelectedPoints.Count; i++)
                SelectedPoints[i] = TransformPoint(TransformPoint(SelectedPoints[i], transformR), transformF);

            for (int i = 0; i < StartPoints().Count; i++)
                StartPoints()[i] = TransformPoint(TransformPoint(StartPoints()[i], transformR), transformF);

            for (int i = 0; i < EndPoints.Count; i++)
                EndPoints[i] = TransformPoint(TransformPoint(EndPoints[i], transformR), transformF);
        }
        //  将单个点拉到曲面上
        Point3d PullPointToFace(Brep box, Point3d l)
        {
            // Wraps the point in a list because PullPointsToFace takes a collection; only the
            // first face is used, with tolerance 0.01.
            List<Point3d> pt = new List<Point3d>();
            pt.Add(l);

            // Falls back to the origin when the Brep has no face or nothing is pulled, so a
            // returned origin can also mean the pull failed.
            Point3d p = new Point3d(0, 0, 0);
            if (box.Faces.Count > 0)
            {
                Point3d[] pp = box.Faces[0].PullPointsToFace(pt, 0.01);
                if (pp.Length > 0)
                {
                    p = pp[0];
                }
            }

            return p;
        }
        /// <summary>
        /// 内部将移动所有几何参数
        /// </summary>
        public void MoveBy(Vector3d edgeVector)
        {
            //  所有几何变换
            InnerStartPoint = InnerStartPoint + edgeVector;
            EndPoint = EndPoint + edgeVector;
            LeftInnerPoint = LeftInnerPoint + edgeVector;
            RightInnerPoint = RightInnerPoint + edgeVector;
            TopPoint = TopPoint + edgeVector;
            TopInnerPoint = TopInnerPoint + edgeVector;

            if (OutputBrep != null)
                OutputBrep.Translate(edgeVector);

            if (SectionCurves().Count > 0)
            {
                for (int i = 0; i < SectionCurves().Count; i++)
                    SectionCurves()[i].Translate(edgeVector);
            }

            if (LeftCurve() != null)
                LeftCurve().Translate(edgeVector);

            if (RightCurve() != null)
                RightCurve().Translate(edgeVector);

            if (SelectedPoints.Count > 0)
                for (int i = 0; i < SelectedPoints.Count; i++) SelectedPoints[i] += edgeVector;

            if (StartPoints().Count > 0)
                for (int i = 0; i < StartPoints().Count; i++) StartPoints()[i] += edgeVector;

            if (EndPoints.Count > 0)
                for (int i = 0; i < EndPoints.Count; i++) EndPoints[i] += edgeVector;

            // Curves from ResetCurves share objects with SectionCurves(), which were already moved
            // above; the reference check keeps them from being moved twice.
            for (int i = 0; i < Curves.Count; i++)
                if (!SectionCurves().Any(c => ReferenceEquals(c, Curves[i]))) Curves[i].Translate(edgeVector);
        }
        /// <summary>
        /// 内部将旋转所有几何参数
        /// </summary>
        public void RotateAbout(double edgeAngle, Point3d edgePoint)
        {
            // Rotation is about the world Z axis through edgePoint, with edgeAngle in radians as
            // RhinoCommon expects.
            var ZAxes = new Vector3d(0, 0, 1);

            if (OutputBrep != null)
                OutputBrep.Rotate(edgeAngle, ZAxes, edgePoint);

            // The same rotation as a Transform, for the points passed through TransformPoint.
            Transform tran = Transform.Rotation(edgeAngle, ZAxes, edgePoint);

            InnerStartPoint = TransformPoint(InnerStartPoint, tran);
            EndPoint = TransformPoint(EndPoint, tran);
            LeftInnerPoint = TransformPoint(LeftInnerPoint, tran);
            RightInnerPoint = TransformPoint(RightInnerPoint, tran);
            TopPoint = TransformPoint(TopPoint, tran);
            TopInnerPoint = TransformPoint(TopInnerPoint, tran);

            if (SectionCurves().Count > 0)
            {
                for (int i = 0; i < SectionCurves().Count; i++)
                    SectionCurves()[i].Rotate(edgeAngle, ZAxes, edgePoint);
            }

            if (LeftCurve() != null)
                LeftCurve().Rotate(edgeAngle, ZAxes, edgePoint);

            if (RightCurve() != null)
                RightCurve().Rotate(edgeAngle, ZAxes, edgePoint);

            if (SelectedPoints.Count > 0)
                for (int i = 0; i < SelectedPoints.Count; i++) SelectedPoints[i] = TransformPoint(SelectedPoints[i], tran);

            if (StartPoints().Count > 0)
                for (int i = 0; i < StartPoints().Count; i++) StartPoints()[i] = TransformPoint(StartPoints()[i], tran);

            if (EndPoints.Count > 0)
                for (int i = 0; i < EndPoints.Count; i++) EndPoints[i] = TransformPoint(EndPoints[i], tran);
        }
        /// <summary>
        /// 收集板件的角点
        /// </summary>
        private void CollectVertexPoints(Brep shell)
        {
            // Each vertex that IsSmoothVertex rejects is appended to whatever VertexPoints()
            // already holds.
            foreach (BrepVertex item in shell.Vertices)
            {
                if (!IsSmoothVertex(item, shell))
                    VertexPoints().Add(item.Location);
            }
        }
        private bool IsSmoothVertex(BrepVertex item, Brep shell)
        {
            // Threshold in degrees below which a vertex counts as smooth.
            double minAngle = 5;

            List<Curve> edges = new List<Curve>();
            List<int> edgeId = new List<int>(item.EdgeIndices());

            // Only a vertex where exactly two edges meet can be smooth; any other edge count keeps
            // it as a corner.
            if (edgeId.Count == 2)
            {
                for (int i = 0; i < edgeId.Count; i++)
                {
                    edges.Add(shell.Edges[edgeId[i]]);
                }

                double angle = GetVertexAngle(item, edges);

                // The −1000 sentinel from GetVertexAngle keeps the vertex as a corner.
                if (angle == -1000) //  错误状态
                    return false;

                // Converts radians to degrees and drops the sign. A turn of −0.05 rad gives about
                // 2.9°, which is below 5, so the vertex is smooth.
                angle = Math.Abs(angle * 180 / Math.PI);

                if (angle < minAngle) return true;

                return false;
            }
            else
                return false;
        }
        private double GetVertexAngle(BrepVertex item, List<Curve> edges)
        {
            Point3d pt = item.Location;
            List<Vector3d> vectors = new List<Vector3d>();

            for (int i = 0; i < edges.Count; i++)
            {
                double t;
                // Finds the edge parameter nearest the vertex, searching within 0.5, and takes the
                // tangent there. Each tangent follows its edge's own direction, so two collinear
                // edges running opposite ways give about 180° and stay a corner.
                edges[i].ClosestPoint(pt, out t, 0.5);

                Vector3d v = edges[i].TangentAt(t);
                vectors.Add(v);
            }

            if (vectors.Count == 2)
            {
                return SignedAngle(vectors[0], vectors[1]);
            }
            else
                return -1000;
        }
        private double SignedAngle(Vector3d v1, Vector3d v2)
        {
            Vector3d vec1 = new Vector3d(v1);
            Vector3d vec2 = new Vector3d(v2);

            vec1.Unitize();
            vec2.Unitize();

            // Only X and Y are used, so the angle is measured in the XY plane and any Z component
            // is ignored.
            double angle1 = Math.Atan2(vec1.Y, vec1.X);

            double angle2 = Math.Atan2(vec2.Y, vec2.X);

            //  右手坐标系，逆时针为正（中轴线向量1与中轴线向量2之间的角度）
            double returnAngle = angle2 - angle1;
            // Wraps the difference into [−π, π]: vectors at 170° and −170° give −340°, which
            // becomes 20°.
            if (returnAngle > Math.PI) returnAngle -= 2 * Math.PI;
            else if (returnAngle < -Math.PI) returnAngle += 2 * Math.PI;

            return returnAngle;
        }
        /// <summary>
        /// 验证板件的所有矩形节点是否符合筛选条件
        /// 只关注四个角的节点坐标是否正确
        /// </summary>
        public void AssignCornerPoints()
        {
            // Requires OutputBrep and fills VertexPoints() from its vertices.
            CollectVertexPoints(OutputBrep);

            for (int i = 0; i < VertexPoints().Count; i++)
            {
                var vertix = VertexPoints()[i];

                // A vertex within 3 units of a reference point takes that corner. The checks run
                // in the order LeftInnerPoint, RightInnerPoint, InnerStartPoint, EndPoint, so a
                // vertex near two of them takes only the first. A later vertex overwrites an
                // earlier match.
                if (vertix.DistanceTo(LeftInnerPoint) < 3)
                {
                    EndPoint2(vertix);
                    continue;
                }
                else if (vertix.DistanceTo(RightInnerPoint) < 3)
                {
                    StartPoint2(vertix);
                    continue;
                }
                else if (vertix.DistanceTo(InnerStartPoint) < 3)
                {
                    BasePoint(vertix);
                    continue;
                }
                else if (vertix.DistanceTo(EndPoint) < 3)
                {
                    ApexPoint(vertix);
                }
            }

            //  未匹配上的角点按上下位置补齐
            if (EndPoint3().DistanceTo(new Point3d(0, 0, 0)) < 0.01)
            {
                // A corner still within 0.01 of the origin counts as unmatched, so a real corner
                // at the origin is refilled too. Example: vertices (0,10), (20,10), (0,0), (20,0)
                // give endPoint (0,0), startPoint (20,0), basePoint (0,10) and apexPoint (20,10).
                SplitTopBottom(out var top, out var bottom);
                if (bottom.Count > 0)
                {
                    EndPoint2(bottom[0]);
                }
            }

            if (StartPoint3().DistanceTo(new Point3d(0, 0, 0)) < 0.01)
            {
                SplitTopBottom(out var top, out var bottom);
                if (bottom.Count > 1)
                {
                    StartPoint2(bottom[1]);
                }
            }

            if (BasePoint().DistanceTo(new Point3d(0, 0, 0)) < 0.01)
            {
                SplitTopBottom(out var top, out var bottom);
                if (top.Count > 0)
                {
                    BasePoint(top[0]);
                }
            }

            if (ApexPoint().DistanceTo(new Point3d(0, 0, 0)) < 0.01)
            {
                SplitTopBottom(out var top, out var bottom);
                if (top.Count > 1)
                {
                    ApexPoint(top[1]);
                }
            }
        }
        //  区分上下矩形点
        private void SplitTopBottom(out List<Point3d> top, out List<Point3d> bottom)
        {
            top = new List<Point3d>();
            bottom = new List<Point3d>();

            // With fewer than four vertices both lists stay empty, so the callers' count checks
            // leave the corners unset; with more than four, only the two highest and the next two
            // by Y are used.
            if (VertexPoints().Count >= 4)
            {
                List<Point3d> l = new List<Point3d>(VertexPoints());
                // Sorts by descending Y, so the first two entries are the highest.
                l.Sort((a, b) => b.Y.CompareTo(a.Y));

                top = new List<Point3d>(l.GetRange(0, 2)); //  前两个是上面两点
                bottom = new List<Point3d>(l.GetRange(2, 2));//  后两个是下面两点

                // Sorting each pair by ascending X puts the left point first.
                top.Sort((a, b) => a.X.CompareTo(b.X));
                bottom.Sort((a, b) => a.X.CompareTo(b.X));
            }
        }
        /// <summary>
        /// 基础板件的矩形顶点判断
        /// </summary>
        public void ClassifyCornerPoints()
        {
            // Same matching as AssignCornerPoints but with no fallback, so a corner without a
            // vertex within 3 units keeps its previous value.
            CollectVertexPoints(OutputBrep);

            for (int i = 0; i < VertexPoints().Count; i++)
            {
                var vertix = VertexPoints()[i];

                if (vertix.DistanceTo(LeftInnerPoint) < 3)
                {
                    EndPoint2(vertix);
                    continue;
                }
                else if (vertix.DistanceTo(RightInnerPoint) < 3)
                {
                    StartPoint2(vertix);
                    continue;
                }
                else if (vertix.DistanceTo(InnerStartPoint) < 3)
                {
                    BasePoint(vertix);
                    continue;
                }
                else if (vertix.DistanceTo(EndPoint) < 3)
                {
                    ApexPoint(vertix);
                }
            }
        }
        /// <summary>
        /// 按比例切割板件
        /// </summary>
        public List<BrepSnapshot> SliceAtPercent(int edgeId, double edgePercentage)
        {
            List<BrepSnapshot> newProfiles = new List<BrepSnapshot>();

            // The cuts run between the edge joining endPoint and basePoint and the edge joining
            // startPoint and apexPoint, so the corners must be assigned first; null means either
            // edge was not found.
            int topLineIndex = FindEdgeIndex(EndPoint3(), BasePoint(), OutputBrep);
            int btmLineIndex = FindEdgeIndex(StartPoint3(), ApexPoint(), OutputBrep);

            if (topLineIndex == -1 || btmLineIndex == -1) return null;

            Curve topLine = OutputBrep.Edges[topLineIndex].EdgeCurve;
            Curve btmLine = OutputBrep.Edges[btmLineIndex].EdgeCurve;

            List<Point3d> bottomStartPts = new List<Point3d>();
            List<Point3d> bottomEndPts = new List<Point3d>();

            // Gives two cut points per edge, at p and 1−p of arc length. Example: 25 on an edge of
            // length 200 gives points 50 and 150 along it, while 50 gives the same point twice.
            bottomEndPts.Add(topLine.PointAtNormalizedLength(edgePercentage / 100));
            bottomStartPts.Add(btmLine.PointAtNormalizedLength(edgePercentage / 100));

            bottomEndPts.Add(topLine.PointAtNormalizedLength(1 - edgePercentage / 100));
            bottomStartPts.Add(btmLine.PointAtNormalizedLength(1 - edgePercentage / 100));

            // Sorting both lists by Y pairs points across the two edges whichever way each edge
            // runs, so line i joins matching positions.
            bottomEndPts.Sort((a, b) => a.Y.CompareTo(b.Y));
            bottomStartPts.Sort((a, b) => a.Y.CompareTo(b.Y));

            List<Curve> lines = new List<Curve>();

            for (int i = 0; i < bottomEndPts.Count; i++)
            {
                Curve line = new Line(bottomEndPts[i], bottomStartPts[i]).ToNurbsCurve();

                lines.Add(line);
            }

            // Splits with tolerance 0.1; the pieces are then ordered by the lowest Y of their
            // bounding boxes, bottom first.
            Brep[] breps = OutputBrep.Split(lines, 0.1);

            List<Brep> breps2 = new List<Brep>();
            breps2.AddRange(breps);
            breps2.Sort((a, b) => a.GetBoundingBox(true).Min.Y.CompareTo(b.GetBoundingBox(true).Min.Y));

            for (int i = 0; i < breps2.Count; i++)
            {
                BrepSnapshot newOne = new BrepSnapshot();

                newOne.Surface(breps2[i]);

                List<Curve> list = new List<Curve>();

                if (SectionCurves().Count > 0)
                {
                    for (int j = 0; j < SectionCurves().Count; j++)
                    {
                        // Section curves and LeftCurve are pulled onto each piece's first face
                        // with tolerance 0.1, and the pulled results go to the snapshot;
                        // RightCurve is not pulled here.
                        Curve[] curves = SectionCurves()[j].PullToBrepFace(breps2[i].Faces[0], 0.1);
                        list.AddRange(curves);
                    }
                }

                if (LeftCurve() != null)
                {
                    Curve[] curves = LeftCurve().PullToBrepFace(breps2[i].Faces[0], 0.1);
                    list.AddRange(curves);
                }

                if (list.Count > 0)
                {
                    newOne.Curves(list.ToList());
                }

                var ptss = new List<Point3d>(SelectedPoints);
                ptss.AddRange(StartPoints());
                // Keeps only the selected and start points lying within 0.01 of this piece, so a
                // point on a cut line can land in two pieces.
                newOne.Points = PointsOnBrep(newOne.Surface(), ptss);

                newProfiles.Add(newOne);
            }

            return newProfiles;
        }
        /// <summary>
        /// 按比例列表切割板件
        /// </summary>
        public List<BrepSnapshot> SliceAtPercentPairs(List<double> edgePercentage, List<double> secondPercentage)
        {
            //  板件切割后获得的板件集合
            List<BrepSnapshot> newProfiles = new List<BrepSnapshot>();

            int topLineIndex = FindEdgeIndex(EndPoint3(), BasePoint(), OutputBrep);
            int btmLineIndex = FindEdgeIndex(StartPoint3(), ApexPoint(), OutputBrep);

            //  防止异常状态
            if (topLineIndex == -1 || btmLineIndex == -1) return null;

            // Works on copies of the edges, so reversing them and resetting their domains leaves
            // OutputBrep's edges unchanged.
            Curve topLine = OutputBrep.Edges[topLineIndex].EdgeCurve.DuplicateCurve();
            Curve btmLine = OutputBrep.Edges[btmLineIndex].EdgeCurve.DuplicateCurve();

            List<Point3d> bottomStartPts = new List<Point3d>();
            List<Point3d> bottomEndPts = new List<Point3d>();

            // Both copies are made to run toward increasing Y, so the same percentage is measured
            // from the low-Y end on each edge.
            if (topLine.PointAtStart.Y > topLine.PointAtEnd.Y)
            {
                topLine.Reverse();
            }

            if (btmLine.PointAtStart.Y > btmLine.PointAtEnd.Y)
            {
                btmLine.Reverse();
            }

            //  固定两边的定义域为0到1
            var bottomDomain = new Interval(0.0, 1.0);
            var topDomain = new Interval(0.0, 1.0);

            topLine.Domain = topDomain;
            btmLine.Domain = bottomDomain;

            // RightCurve is reversed in place to run toward increasing X; this changes the stored
            // curve itself.
            if (RightCurve() != null)
            {
                if (RightCurve().PointAtStart.X > RightCurve().PointAtEnd.X)
                {
                    RightCurve().Reverse();
                }
            }

            // Zero entries are skipped, and each other value gives one cut, unlike
            // SliceAtPercents. Example: [30, 0, 60] yields cuts at 30% and 60%, normally three
            // pieces.
            for (int j = 0; j < edgePercentage.Count; j++)
            {
                if (edgePercentage[j] != 0)
                {
                    double p = edgePercentage[j] / 100;

                    Point3d ep = topLine.PointAtNormalizedLength(p);
                    Point3d sp = btmLine.PointAtNormalizedLength(p);

                    //  添加到对应集合
                    bottomEndPts.Add(ep);
                    bottomStartPts.Add(sp);
                }
            }

            //  根据坐标系对齐，目的是方便后续的偏移处理和移动
            bottomEndPts.Sort((a, b) => a.Y.CompareTo(b.Y));
            bottomStartPts.Sort((a, b) => a.Y.CompareTo(b.Y));

            // SplitByLines fills newProfiles; here points go to the nearest piece instead of being
            // filtered by distance.
            SplitByLines(newProfiles, bottomStartPts, bottomEndPts);

            return newProfiles;
        }
        /// <summary>
        /// 按切割点连线切割板件
        /// </summary>
        private void SplitByLines(List<BrepSnapshot> newProfiles, List<Point3d> bottomStartPts, List<Point3d> bottomEndPts)
        {
            //  提取切割直线
            List<Curve> lines = new List<Curve>();
            // Each line joins bottomEndPts[i] to bottomStartPts[i], so both lists must have the
            // same length and matching order.
            for (int i = 0; i < bottomEndPts.Count; i++)
            {
                Curve line = new Line(bottomEndPts[i], bottomStartPts[i]).ToNurbsCurve();

                lines.Add(line);
            }

            // Draws the cut lines in red for display, using a layer name from the string table.
            DrawBreps(Color.Red, lines, StringTable2.GetString475());

            //  进行切割
            Brep[] breps = OutputBrep.Split(lines, 0.1);

            //  对集合进行排序，目的是方便后续找到对应的基础板件及镜像后的相对属性
            List<Brep> breps2 = new List<Brep>();
            breps2.AddRange(breps);
            // Pieces are sorted by descending minimum Y, top first, which is the reverse of the
            // other slice methods.
            breps2.Sort((a, b) => b.GetBoundingBox(true).Min.Y.CompareTo(a.GetBoundingBox(true).Min.Y));

            //  切割对应的基础板件用于后续匹配属性
            for (int i = 0; i < breps2.Count; i++)
            {
                BrepSnapshot newOne = new BrepSnapshot();

                newOne.Surface(breps2[i]);

                List<Curve> list = new List<Curve>();

                if (SectionCurves().Count > 0)
                {
                    for (int j = 0; j < SectionCurves().Count; j++)
                    {
                        Curve[] curves = SectionCurves()[j].PullToBrepFace(breps2[i].Faces[0], 0.1);
                        list.AddRange(curves);
                    }
                }

                if (LeftCurve() != null)
                {
                    Curve[] curves = LeftCurve().PullToBrepFace(breps2[i].Faces[0], 0.1);
                    list.AddRange(curves);
                }

                // Unlike the other slice methods, RightCurve is pulled onto each piece here too.
                if (RightCurve() != null)
                {
                    Curve[] curves = RightCurve().PullToBrepFace(breps2[i].Faces[0], 0.1);
                    list.AddRange(curves);
                }

                if (list.Count > 0)
                {
                    newOne.Curves(list.ToList());
                }

                //  清空点集合
                newOne.Points = new List<Point3d>();
                // Both point lists start empty because CatchedPointTag only adds to them.
                newOne.PickedPoints(new List<Point3d>());

                newProfiles.Add(newOne);
            }

            //  将点分配到最近的板件
            CatchedPointTag(newProfiles, StartPoints(), 1, false);
            CatchedPointTag(newProfiles, SelectedPoints, 1, true);
        }
        /// <summary>
        /// 将每个点分配给距离最近的板件
        /// </summary>
        /// <param name="profiles"></param>
        /// <param name="points"></param>
        /// <param name="num"></param>
        /// <param name="flag">若为TRUE则加入拾取点集合</param>
        private void CatchedPointTag(List<BrepSnapshot> profiles, List<Point3d> points, int num, bool flag)
        {
            // Returns without any change when there are no points or no pieces.
            if (points == null || points.Count == 0 || profiles.Count == 0) return;

            for (int i = 0; i < points.Count; i++)
            {
                List<KeyValuePair<int, double>> de = new List<KeyValuePair<int, double>>();
                for (int j = 0; j < profiles.Count; j++)
                {
                    // The distance to a piece is measured to the closest point on its Brep.
                    Point3d po = profiles[j].Surface().ClosestPoint(points[i]);
                    double d = po.DistanceTo(points[i]);
                    de.Add(new KeyValuePair<int, double>(j, d));
                }
                // The ascending sort puts the nearest pieces first, and num is capped at the piece
                // count. Example: distances {0: 4.0, 1: 0.0, 2: 7.5} with num 1 send the point to
                // piece 1.
                de.Sort((x, y) => x.Value.CompareTo(y.Value));
                int c = Math.Min(num, de.Count);
                for (int k = 0; k < c; k++)
                {
                    // flag selects PickedPoints() instead of Points.
                    if (flag) profiles[de[k].Key].PickedPoints().Add(points[i]);
                    else profiles[de[k].Key].Points.Add(points[i]);
                }
            }
        }
        private List<Point3d> PointsOnBrep(Brep old, List<Point3d> cncCutMark)
        {
            List<Point3d> points = new List<Point3d>();

            if (cncCutMark.Count > 0)
            {
                for (int i = 0; i < cncCutMark.Count; i++)
                {
                    // Keeps only points within 0.01 of the Brep, in their input order.
                    if (old.ClosestPoint(cncCutMark[i]).DistanceTo(cncCutMark[i]) < 0.01)
                    {
                        points.Add(cncCutMark[i]);
                    }
                }
            }

            return points;
        }
        /// <summary>
        /// 查找连接两点的边的索引
        /// </summary>
        /// <param name="TopPoint"></param>
        /// <param name="BottomPoint"></param>
        /// <param name="Shell"></param>
        /// <returns></returns>
        private int FindEdgeIndex(Point3d TopPoint, Point3d BottomPoint, Brep Shell)
        {
            int targetEdgeIndex = -1;

            for (int k = 0; k < Shell.Edges.Count; k++)
            {
                BrepEdge edge = Shell.Edges[k];

                // An edge matches when its two vertices lie within 0.1 of the two points, in
                // either order; the loop never stops early, so the last matching edge wins and −1
                // means none matched.
                if (edge.StartVertex.Location.DistanceTo(TopPoint) < 0.1 &&
                    edge.EndVertex.Location.DistanceTo(BottomPoint) < 0.1 ||
                    edge.EndVertex.Location.DistanceTo(TopPoint) < 0.1 &&
                    edge.StartVertex.Location.DistanceTo(BottomPoint) < 0.1)
                {
                    targetEdgeIndex = k;
                }
            }

            return targetEdgeIndex;
        }

        /// <summary>
        /// 按对称比例切割板件
        /// </summary>
        public List<BrepSnapshot> SliceAtPercents(int edgeId, List<double> edgeDistance)
        {
            //  板件切割后获得的板件集合
            List<BrepSnapshot> newProfiles = new List<BrepSnapshot>();

            // Same edge lookup as SliceAtPercent; null when either edge joining the corners is
            // missing.
            int topLineIndex = FindEdgeIndex(EndPoint3(), BasePoint(), OutputBrep);
            int btmLineIndex = FindEdgeIndex(StartPoint3(), ApexPoint(), OutputBrep);

            //  防止异常状态
            if (topLineIndex == -1 || btmLineIndex == -1) return null;

            Curve topLine = OutputBrep.Edges[topLineIndex].EdgeCurve;
            Curve btmLine = OutputBrep.Edges[btmLineIndex].EdgeCurve;

            List<Point3d> bottomStartPts = new List<Point3d>();
            List<Point3d> bottomEndPts = new List<Point3d>();

            for (int j = 0; j < edgeDistance.Count; j++)
            {
                double p = edgeDistance[j];

                // Values above 49.99999 become 49.9, so p and 1−p stay two separate cuts near the
                // middle. Example: 50 gives cuts at 49.9% and 50.1%, and 20 gives cuts at 20% and
                // 80%.
                if (p > 49.99999)
                {
                    p = 49.9;
                }

                //  开辟出两条上下边
                bottomEndPts.Add(topLine.PointAtNormalizedLength(p / 100));
                bottomStartPts.Add(btmLine.PointAtNormalizedLength(p / 100));

                bottomEndPts.Add(topLine.PointAtNormalizedLength(1 - p / 100));
                bottomStartPts.Add(btmLine.PointAtNormalizedLength(1 - p / 100));
            }

            //  根据坐标系对齐，目的是方便后续的偏移处理和移动
            bottomEndPts.Sort((a, b) => a.Y.CompareTo(b.Y));
            bottomStartPts.Sort((a, b) => a.Y.CompareTo(b.Y));

            //  提取切割直线
            List<Curve> lines = new List<Curve>();
            for (int i = 0; i < bottomEndPts.Count; i++)
            {
                Curve line = new Line(bottomEndPts[i], bottomStartPts[i]).ToNurbsCurve();

                lines.Add(line);
            }

            //  进行切割
            Brep[] breps = OutputBrep.Split(lines, 0.1);

            //  对集合进行排序，目的是方便后续找到对应的基础板件及镜像后的相对属性
            List<Brep> breps2 = new List<Brep>();
            breps2.AddRange(breps);
            // Ascending by minimum Y, bottom piece first, as in SliceAtPercent.
            breps2.Sort((a, b) => a.GetBoundingBox(true).Min.Y.CompareTo(b.GetBoundingBox(true).Min.Y));

            //  切割对应的基础板件用于后续匹配属性
            for (int i = 0; i < breps2.Count; i++)
            {
                BrepSnapshot newOne = new BrepSnapshot();

                newOne.Surface(breps2[i]);

                List<Curve> list = new List<Curve>();

                if (SectionCurves().Count > 0)
                {
                    for (int j = 0; j < SectionCurves().Count; j++)
                    {
                        Curve[] curves = SectionCurves()[j].PullToBrepFace(breps2[i].Faces[0], 0.1);
                        list.AddRange(curves);
                    }
                }

                if (LeftCurve() != null)
                {
                    Curve[] curves = LeftCurve().PullToBrepFace(breps2[i].Faces[0], 0.1);
                    list.AddRange(curves);
                }

                if (list.Count > 0)
                {
                    newOne.Curves(list.ToList());
                }


                var ptss = new List<Point3d>(SelectedPoints);
                ptss.AddRange(StartPoints());
                // Each piece gets its own list of selected and start points that lie within 0.01
                // of it.
                newOne.Points = PointsOnBrep(newOne.Surface(), ptss);

                newProfiles.Add(newOne);
            }

            return newProfiles;
        }
    }
}
