/*
 * Builds the tapered joint geometry and the boundary and top lines for a row of circular ribs,
 * each held as a CircleCurveDriver. OrientRibs first runs CreateBlendSurfaces, which stores a cone
 * and a joined tube Brep toward each neighbour on every inner rib. ComputeBisectorPlane then reads
 * those two cones back to find each inner rib's new work plane, so the cones must be set before it
 * runs. ExtendPoints and GetRibWidths pad the row with one extra start point and width at the end,
 * which CreateEndRib can use to build a rib past the last one. UpdateRibs snaps, places and
 * reconnects the ribs and returns the boundary lines. ExportSection copies one driver's state into
 * a CircleSectionComponent.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Rhino.Geometry;

//主风梁
namespace App.Caching
{
    /// <summary>
    /// Derives from Canopy.CurveHelper, from which it takes RadiansToDegrees and
    /// LineIntersectionPoint.
    /// </summary>
    public class RibBuilder2 : Canopy.CurveHelper
    {



        #region  属性
        /// <summary>
        /// Rotation, divided by RadiansToDegrees before use, that tilts the extrapolated direction
        /// in ExtendPoints and CreateEndRib.
        /// </summary>
        double ribRotateAngle = -20;//调整主风梁肋骨角度
        /// <summary>
        /// Length given to the extrapolated offset vector after it is unitized, so a new end point
        /// lies exactly 200 units from the last real point.
        /// </summary>
        double ribMaxDistance = 200;//肋骨距离最大值
        #endregion

        #region 添加新肋骨
        /// <summary>
        /// Copies one rib into a new CircleSectionComponent. The vectors are wrapped in new
        /// Vector3d values and the path is duplicated, so later edits to the section do not reach
        /// the driver through these members.
        /// </summary>
        public CircleSectionComponent ExportSection(CircleCurveDriver rib)
        {
            CircleSectionComponent ribNew = new CircleSectionComponent();

            ribNew.StartPoint = rib.GetStartPoint();
            ribNew.EndPoint = rib.GetFarPoint();
            // GetAngle's value goes into Radius here, though CreateCreate halves the same value as
            // a diameter.
            ribNew.Radius = rib.GetAngle();
            ribNew.Circle = rib.BaseCircle;

            ribNew.StartDirection = new Vector3d(rib.Offset);
            ribNew.EndDirection = new Vector3d(rib.Displacement);
            // Tangent and Direction, set in CreateBlendSurfaces to the vectors toward the previous
            // and next rib, land in EndOffset and StartOffset respectively.
            ribNew.EndOffset = new Vector3d(rib.Tangent);
            ribNew.StartOffset = new Vector3d(rib.Direction);

            ribNew.ForceClosed = rib.GetLocked();
            ribNew.ReverseStart = rib.GetMirrored();
            ribNew.ReverseEnd = rib.GetAligned();

            // InputCurve is left at its default when the driver has no path.
            if (rib.Path != null)
            {
                ribNew.InputCurve = rib.Path.DuplicateCurve();
            }

            ribNew.SeamPoint = rib.GetEndPoint();
            ribNew.ProjectedStart = rib.GetMidPoint();


            return ribNew;
        }

        #endregion

        #region 点击刷新<按钮事件>时,调整主风梁的方向
        /// <summary>
        /// Returns only the inner ribs (indices 1 to Count-2), the same objects mutated in place.
        /// With fewer than three ribs nothing is set and the list is empty.
        /// </summary>
        public List<CircleCurveDriver> OrientRibs(List<CircleCurveDriver> Ribs,bool IsLeft=false)
        {
            // Must run first, because ComputeBisectorPlane reads the start and end cones this call
            // stores.
            CreateBlendSurfaces(Ribs);



            List<CircleCurveDriver> Outputs = new List<CircleCurveDriver>();

            for (int i = 1; i < Ribs.Count - 1; i++)
            {
                Plane newPlane = ComputeBisectorPlane(Ribs[i]);

                Ribs[i].SetWorkPlane(newPlane);
                // IsLeft is passed through unchanged to BuildPath, which runs after the new plane
                // is set.
                Ribs[i].BuildPath(IsLeft);
                Outputs.Add(Ribs[i]);
            }

            return Outputs;
        }

        /// <summary>
        /// 为中间肋骨创建两侧圆锥及管状brep
        /// </summary>
        /// <param name="Ribs"></param>
        protected void CreateBlendSurfaces(List<CircleCurveDriver> Ribs)
        {
            // Used as the extrusion tolerance in BrepCreate; twice this value is the join
            // tolerance.
            double brepThickness = 0.001;

            if (Ribs.Count >= 3)
            {
                for (int i = 1; i < Ribs.Count - 1; i++)
                {
                    CircleCurveDriver New = Ribs[i];
                    CircleCurveDriver rib_Before = Ribs[i - 1];
                    CircleCurveDriver rib_After = Ribs[i + 1];

                    // The vectors run from this rib's far point toward each neighbour's far point.
                    // They are stored at full length before being unitized below.
                    Vector3d toBefore = rib_Before.GetFarPoint() - New.GetFarPoint();
                    Vector3d toAfter = rib_After.GetFarPoint() - New.GetFarPoint();

                    Ribs[i].Tangent = new Vector3d(toBefore);
                    Ribs[i].Direction = new Vector3d(toAfter);

                    toAfter.Unitize();
                    toBefore.Unitize();

                    // Both circles sit at the rib's far point with the same size, each facing one
                    // neighbour.
                    Circle circleBefore = CreateCreate(New.GetFarPoint(), New.GetAngle(), toBefore);
                    Circle circleAfter = CreateCreate(New.GetFarPoint(), New.GetAngle(), toAfter);

                    double distanceBefore, distanceAfter, angleBefore, angleAfter;

                    distanceBefore = New.GetFarPoint().DistanceTo(rib_Before.GetFarPoint());
                    distanceAfter = New.GetFarPoint().DistanceTo(rib_After.GetFarPoint());

                    // The taper angle comes from the width difference over the far-point distance,
                    // for example widths 10 and 14 at distance 20 give -atan(0.1), about -0.0997
                    // rad.
                    angleBefore = GetAngle(New.GetAngle(), rib_Before.GetAngle(), distanceBefore);
                    angleAfter = GetAngle(New.GetAngle(), rib_After.GetAngle(), distanceAfter);

                    #region 创建并组合为一个整体【管状brep】
                    // distanceBefore is passed by ref, so if BrepCreate shortens it, the flipped
                    // call below extrudes the shortened length too.
                    Brep[] beforeTube = BrepCreate(brepThickness, toBefore, ref circleBefore, ref distanceBefore, angleBefore, circleBefore.Plane);

                    Plane pln = new Plane(circleBefore.Plane);
                    pln.Flip();
                    // A second extrusion of the same circle uses the flipped reference plane, and
                    // the two results are joined below into one piece.
                    Brep[] beforeTubeFlipped = BrepCreate(brepThickness, toBefore, ref circleBefore, ref distanceBefore, angleBefore, pln);

                    Brep[] afterTube = BrepCreate(brepThickness, toAfter, ref circleAfter, ref distanceAfter, angleAfter, circleAfter.Plane);
                    #endregion

                    #region 判断1
                    // The cones get the negated taper. ComputeBisectorPlane and PointIntersect
                    // later read their axes, angles and apexes.
                    Cone cone1 = ConeCreate(circleBefore, -angleBefore, toBefore);
                    Cone cone2 = ConeCreate(circleAfter, -angleAfter, toAfter);

                    Ribs[i].SetStartCone(cone1);
                    Ribs[i].SetEndCone(cone2);

                    //新圆心对正交面
                    Plane pln3 = new Plane(circleAfter.Plane);
                    pln3.Flip();
                    Brep[] afterTubeFlipped = BrepCreate(brepThickness, toAfter, ref circleAfter, ref distanceAfter, angleAfter, pln3);
                    #endregion

                    #region 合并布尔
                    Brep topBrep = null;
                    Brep bottomBrep = null;
                    List<Brep> beforeParts = new List<Brep>();
                    beforeParts.AddRange(beforeTube);
                    beforeParts.AddRange(beforeTubeFlipped);
                    //合并主体管状
                    var joinedBefore = Brep.JoinBreps(beforeParts, brepThickness * 2);
                    // Only the first joined Brep is kept. If joining yields nothing, topBrep stays
                    // null and is stored as null.
                    foreach (var joined in joinedBefore)
                    {
                        topBrep = joined;
                        break;
                    }
                    List<Brep> afterParts = new List<Brep>();
                    afterParts.AddRange(afterTube);
                    afterParts.AddRange(afterTubeFlipped);

                    var joinedAfter = Brep.JoinBreps(afterParts, brepThickness * 2);
                    foreach (var joined in joinedAfter)
                    {
                        bottomBrep = joined;
                        break;
                    }
                    #endregion

                    //最终
                    Ribs[i].TopBrep = topBrep;
                    Ribs[i].BottomBrep = bottomBrep;
                }
            }
        }

        /// <summary>
        /// 根据表皮方向调整旋转姿态
        /// </summary>
        /// <param name="rib"></param>
        protected Plane ComputeBisectorPlane(CircleCurveDriver rib)
        {
            Plane plane = new Plane();
            // The rotation axis is perpendicular to both cone axes. When they are parallel the
            // cross product is zero and Unitize returns false, so any vector perpendicular to the
            // end cone axis is used instead.
            Vector3d cross = Vector3d.CrossProduct(rib.GetEndCone().Axis, rib.GetStartCone().Axis);
            if (!cross.Unitize())
            {
                cross.PerpendicularTo(rib.GetEndCone().Axis);
                cross.Unitize();
            }
            //旋转轴
            Plane pln = new Plane(rib.GetFarPoint(), cross);
            //表皮方向交点
            Point3d CPsn = PointIntersect(rib, pln);
            // The same plane gives two crossing points, one per rotation sign, on the two sides of
            // the cone pair.
            Point3d CAnt = PointIntersect(rib, pln, false);

            Vector3d vector = CPsn - CAnt;

            Vector3d vector3 = new Vector3d(pln.Normal);
            // The new centre is the midpoint between the two crossing points.
            Point3d cen = CAnt + vector / 2;//新圆心

            // Turning the rotation plane's normal 90 degrees about the line joining the crossing
            // points gives the normal of the returned plane.
            vector3.Rotate(Math.PI / 2, vector);//绕新旋转轴vector旋转的法向量
            plane = new Plane(cen, vector3);

            //创建相交面域
            Rectangle3d rect = new Rectangle3d(plane, new Interval(-200, 200), new Interval(-200, 200));
            var breps = Brep.CreatePlanarBreps(rect.ToNurbsCurve(), 0.01);
            return plane;
        }

        /// <summary>
        /// 查找圆锥顶点与表皮向量相交得到交点
        /// </summary>
        /// <param name="rib"></param>
        /// <param name="pln"></param>
        /// <param name="IsPositive"></param>
        private Point3d PointIntersect(CircleCurveDriver rib, Plane pln, bool IsPositive = true)
        {
            #region 绕旋转后的边界面旋转获得两个交点
            int I = -1;
            if (IsPositive)
            {
                I = 1;
            }

            Vector3d v1 = new Vector3d(rib.GetStartCone().Axis);//表皮向量1
            v1.Unitize();
            v1.Rotate(I * rib.GetStartCone().AngleInRadians(), pln.Normal);

            Vector3d v2 = new Vector3d(rib.GetEndCone().Axis);//表皮向量2
            v2.Unitize();
            v2.Rotate(-I * rib.GetEndCone().AngleInRadians(), pln.Normal);

            // Intersects the line from the end cone apex along v2 with the line from the start
            // cone apex along v1.
            return LineIntersectionPoint(rib.GetEndCone().ApexPoint, v2, rib.GetStartCone().ApexPoint, v1);
            #endregion
        }

        /// <summary>
        /// 根据圆形轮廓线和拔模角度生成对应的圆锥
        /// </summary>
        /// <param name="circle"></param>
        /// <param name="dAngle"></param>
        /// <returns></returns>
        private Cone ConeCreate(Circle circle, double dAngle, Vector3d baseNormal)
        {
            Cone cone1 = new Cone();
            // d = radius / tan(angle), for example radius 5 at 0.1 rad gives about 49.8. The
            // cone's base plane is placed d back along the circle normal, and a negative angle
            // gives a negative d. baseNormal does not affect the result.
            double d = circle.Radius / Math.Tan(dAngle);
            baseNormal.Unitize();
            Point3d point = circle.Center - circle.Normal * d;
            Plane pln = new Plane(point, circle.Normal);

            cone1 = new Cone(pln, d, circle.Radius);

            Point3d point3 = cone1.ApexPoint;

            return cone1;
        }

        /// <summary>
        /// 根据两端直径差和距离求出拔模角度
        /// </summary>
        /// <param name="diameter"></param>
        /// <param name="otherDiameter"></param>
        /// <param name="thickness"></param>
        /// <returns></returns>
        private double GetAngle(double diameter, double otherDiameter, double thickness)
        {
            double t = 0;
            // The sign follows which end is larger, so the angle is negative when the other width
            // exceeds this one. Halving the difference turns it into a per-side offset.
            if (otherDiameter > diameter)
            {
                t = -Math.Atan(0.5 * (otherDiameter - diameter) / thickness);
            }
            else
            {
                t = Math.Atan(0.5 * (diameter - otherDiameter) / thickness);
            }
            // Equal widths would give zero, and ConeCreate and BrepCreate divide by tan of this
            // angle, so a small nonzero angle is substituted.
            if (t == 0)
            {
                t = 0.01 / RadiansToDegrees;
            }

            return t;
        }

        /// <summary>
        /// 创建圆
        /// </summary>
        /// <param name="Point3d">圆心</param>
        /// <param name="diameter">直径</param>
        /// <param name="v3">所在平面</param>
        /// <returns></returns>
        private static Circle CreateCreate(Point3d Point3d, double diameter, Vector3d v3)
        {
            Plane p1 = new Plane(Point3d, v3);
            Circle circle = new Circle(p1, Point3d, diameter / 2);
            return circle;
        }

        /// <summary>
        /// 创建管状brep
        /// </summary>
        /// <param name="brepThickness"></param>
        /// <param name="v3"></param>
        /// <param name="circ"></param>
        /// <param name="distance"></param>
        /// <param name="taper_angle"></param>
        /// <param name="pln"></param>
        private static Brep[] BrepCreate(double brepThickness, Vector3d v3, ref Circle circ, ref double distance, double taper_angle, Plane pln)
        {
            // distant is the length at which the taper narrows the radius to zero, for example
            // radius 5 at 0.1 rad gives about 49.8.
            double distant = Math.Abs(circ.Radius / Math.Tan(taper_angle));

            // When the requested length is within 10 of that point and above 10, it is cut to 10
            // short of it, for example 45 becomes 39.8. The change is written back to the caller
            // through ref.
            if (Math.Abs(distant - distance) < 10)
            {
                if (distance > 10)
                    distance = distant - 10;
            }
            // Extrudes away from the neighbour along -v3 with the negated draft, measured against
            // pln.
            return Brep.CreateFromTaperedExtrudeWithRef(circ.ToNurbsCurve(), -v3, distance, -taper_angle, pln, brepThickness);
        }
        #endregion


        #region 获得并建立所有rib的底端的点组(要求已经创建底端点组)
        /// <summary>
        /// 创建主风梁端点组
        /// </summary>
        /// <returns></returns>
        protected static List<double> GetRibWidths(List<CircleCurveDriver> mainRibs)
        {
            // Collects each rib's GetAngle value and repeats the last one, so [4, 6, 8] becomes
            // [4, 6, 8, 8]. Fewer than two ribs give an empty list.
            List<double> brandEnds = new List<double>();
            for (int i = 0; i < mainRibs.Count; i++)
            {
                brandEnds.Add(mainRibs[i].GetAngle());
            }

            List<double> brandEnds_I = new List<double>();
            if (brandEnds.Count >= 2)
            {
                brandEnds_I.AddRange(brandEnds);
                brandEnds_I.Add(brandEnds[brandEnds.Count - 1]);
            }

            return brandEnds_I;
        }
        #endregion


        #region 获得新主风梁肋骨底端点组(调用此方法)
        /// <summary>
        /// Returns the start points with one point added at each end, so n points become n + 2.
        /// Fewer than three ribs give an empty list.
        /// </summary>
        protected List<Point3d> ExtendPoints(List<CircleCurveDriver> mainRibs)
        {
            List<Point3d> ribEnds = new List<Point3d>();
            for (int i = 0; i < mainRibs.Count; i++)
            {
                ribEnds.Add(mainRibs[i].GetStartPoint());
            }

            List<Point3d> ribRebEnds = new List<Point3d>();
            if (ribEnds.Count >= 3)
            {
                Point3d ribEnds_First = ribEnds[0];//底端点
                Point3d ribEnds_Second = ribEnds[1];//第二底端点

                // Mirrors the second start point across the plane through the first point with
                // world X as its normal, for example first (0,0,0) and second (30,5,0) give
                // (-30,5,0).
                Point3d pos_First_Mirror = Transform.Mirror(new Plane(ribEnds_First, Plane.WorldYZ.Normal)) * ribEnds_Second;//第一底端点镜像点(关于第一肋骨顶部端点)


                ribRebEnds.Add(pos_First_Mirror);
                ribRebEnds.AddRange(ribEnds);

                Point3d ribTop_Last = ribEnds[ribEnds.Count - 1];
                Point3d ribTop_Last_Previous = ribEnds[ribEnds.Count - 2];
                // The rotation axis is the normal of the triangle formed by the last three start
                // points, so the extension stays in their plane. Collinear points give a zero
                // axis.
                Vector3d vector3d_Last_Newpos = Vector3d.CrossProduct(new Vector3d(ribEnds[ribEnds.Count - 3] - ribTop_Last_Previous), new Vector3d(ribTop_Last - ribTop_Last_Previous));
                Vector3d vector3d_Last_Pos = new Vector3d(ribTop_Last - ribTop_Last_Previous);

                vector3d_Last_Pos.Rotate(ribRotateAngle / RadiansToDegrees, vector3d_Last_Newpos);
                vector3d_Last_Pos.Unitize();


                // After the rotation, the direction from the second-to-last to the last point is
                // scaled to ribMaxDistance to place the new end point.
                vector3d_Last_Pos *= ribMaxDistance;

                Point3d pos_Last = ribTop_Last + vector3d_Last_Pos;//最小镜像点

                ribRebEnds.Add(pos_Last);
            }

            return ribRebEnds;
        }

        #endregion

        #region 重置半径
        /// <summary>
        /// 根据末端点组创建末端新肋骨
        /// </summary>
        /// <param name="ribs"></param>
        /// <param name="ribEnds"></param>
        /// <param name="ribR"></param>
        /// <param name="Ribrcs"></param>
        protected CircleCurveDriver CreateEndRib(List<CircleCurveDriver> ribs, List<Point3d> ribEnds, List<double> ribR, List<CircleCurveDriver> Ribrcs)
        {
            // Needs at least four points in ribEnds and non-empty ribs and ribR. The new rib takes
            // the last width and last point, and the previous rib's locked state.
            CircleCurveDriver New = new CircleCurveDriver();

            New.SetAngle(ribR[ribR.Count - 1]);

            New.SetStartPoint(ribEnds[ribEnds.Count - 1]);
            New.SetLocked(ribs[ribs.Count - 1].GetLocked());

            Point3d Ribpos = ribs[ribs.Count - 1].GetFarPoint();
            Circle circ = new Circle(ribs[ribs.Count - 1].BaseCircle.Plane, ribs[ribs.Count - 1].BaseCircle.Center, ribs[ribs.Count - 1].BaseCircle.Diameter / 2);

            Point3d pos1 = ribEnds[ribEnds.Count - 2];
            Point3d pos2 = ribEnds[ribEnds.Count - 3];
            // Uses the three points before the last one. With ExtendPoints' output these are the
            // last three real start points, so the offset matches the one that produced the last
            // point.
            Vector3d vector11 = Vector3d.CrossProduct(new Vector3d(ribEnds[ribEnds.Count - 4] - pos2), new Vector3d(pos1 - pos2));
            Vector3d vector12 = new Vector3d(pos1 - pos2);
            vector12.Rotate(ribRotateAngle / RadiansToDegrees, vector11);
            vector12.Unitize();
            vector12 *= ribMaxDistance;
            New.SetFarPoint(Ribpos + vector12);
            // The copied base circle and the far point move by the same offset, keeping the circle
            // centred relative to the far point as on the previous rib.
            circ.Translate(vector12);
            New.BaseCircle = circ;
            return New;
        }

        /// <summary>
        /// 限制肋骨粗度，重置肋骨底端和边界线
        /// </summary>
        /// <param name="ribs"></param>
        /// <param name="curls"></param>
        /// <param name="outSewCrcs"></param>
        protected void UpdateRibs(List<CircleCurveDriver> ribs, List<double> ribR, List<double> curls, out List<Curve> outSewCrcs)
        {
            // Ribs are snapped to their paths before positions are set, so placement starts from
            // the snapped state.
            ResetRibs(ribs);

            if (ribs.Count > 0)
            {
                // The last rib has no next neighbour in CreateBlendSurfaces, so its Direction is
                // set opposite to its Tangent.
                ribs[ribs.Count - 1].Direction = -1 * ribs[ribs.Count - 1].Tangent;
            }


            List<Curve> UD;
            this.SetRibPositions(ribs, ribR, out UD);//边界底曲线

            outSewCrcs = UD;

            this.BuildCenterLines(ribs, curls);//顶部曲线
        }

        /// <summary>
        /// 重置肋骨属性为默认值
        /// </summary>
        /// <param name="ribs"></param>
        protected void ResetRibs(List<CircleCurveDriver> ribs)
        {
            for (int i = 0; i < ribs.Count; i++)
            {
                ribs[i].SnapPointToPath();

            }
        }

        /// <summary>
        /// 平划顶点——创建边界曲线
        /// </summary>
        /// <param name="ribs"></param>
        /// <param name="ribR"></param>
        /// <param name="outSewCrcs"></param>
        /// <returns></returns>
        protected List<Point3d> SetRibPositions(List<CircleCurveDriver> ribs, List<double> ribR, out List<Curve> outSewCrcs)
        {
            List<Point3d> AntPoint = new List<Point3d>();
            // Ribs are placed only when there is one value per rib. The lines are still built from
            // the current end points either way, and the returned point list is then empty.
            if (ribR.Count == ribs.Count)
            {
                for (int i = 0; i < ribs.Count; i++)
                {
                    ribs[i].PlaceAtAngle(ribR[i]);
                    AntPoint.Add(ribs[i].GetEndPoint());
                }
            }

            outSewCrcs = BuildRibLines(ribs);

            return AntPoint;
        }

        /// <summary>
        /// Joins consecutive end points with straight segments, giving n-1 lines for n ribs and
        /// none for zero or one rib.
        /// </summary>
        protected List<Curve> BuildRibLines(in List<CircleCurveDriver> ribCrcs)
        {
            List<Curve> ResultCrvs = new List<Curve>();
            for (int i = 0; i < ribCrcs.Count - 1; i++)
            {
                Point3d p1 = ribCrcs[i].GetEndPoint();
                Point3d p2 = ribCrcs[i + 1].GetEndPoint();
                LineCurve lineCurve = new LineCurve(p1, p2);
                ResultCrvs.Add(lineCurve);
            }
            return ResultCrvs;
        }


        /// <summary>
        /// 平划底点——创建顶点曲线
        /// </summary>
        /// <param name="ribs"></param>
        /// <param name="curls"></param>
        protected List<Curve> BuildCenterLines(List<CircleCurveDriver> ribs, List<double> curls)
        {
            List<Curve> lineCurves = new List<Curve>();
            // As in SetRibPositions, ribs are moved only when curls has one value per rib. The
            // lines then join consecutive mid points, n-1 for n ribs.
            if (curls.Count == ribs.Count)
            {
                for (int i = 0; i < ribs.Count; i++)
                {
                    ribs[i].PlaceAtAngleAndNext(curls[i]);
                }
            }

            for (int i = 0; i < ribs.Count - 1; i++)
            {
                Point3d p14 = ribs[i].GetMidPoint();
                Point3d p15 = ribs[i + 1].GetMidPoint();
                LineCurve lineCurve = new LineCurve(p14, p15);
                lineCurves.Add(lineCurve);
            }
            return lineCurves;

        }

        #endregion
    }
}
