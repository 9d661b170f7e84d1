/*
 * Splits the source Breps along tagged curves into panels and lays them out. Input curves are
 * sorted into cutting and other curves by their user strings, and each Brep is split by the
 * cutting curves. Every resulting piece becomes a PanelLayout that carries the configured offsets.
 * Corner points are sampled along outer naked edges that overlap a qualifying cutting curve; these
 * and the seed points are then shifted with the panels and given to the first panel whose Brep
 * they touch. Run drives the sequence: panels are pushed apart from their area-weighted center,
 * outlined, ordered by centroid X and numbered, with the curve lists shared between its steps.
 */
using System.Collections.Generic;

namespace App.Caching
{
    public class PanelSplitter : Canopy.CurveHelper
    {
        /// <summary>
        /// Held by reference and never modified here; splitting produces new Breps, and a Brep that
        /// does not split is duplicated instead.
        /// </summary>
        private readonly List<Rhino.Geometry.Brep> sourceBreps;   // 输入的Brep对象列表
        private readonly List<Rhino.Geometry.Curve> inputCurves;  // 输入的曲线列表
        /// <summary>
        /// This value and the next four, together with Scale, are only copied onto each panel in
        /// CreatePanels; this class does no arithmetic with them.
        /// </summary>
        private double seedSpacing = 20.0;
        private double edgeOffset = 10.0;
        private double minLength = 5.0;
        private double maxLength = 12.0;
        private double margin = 8.0;
        /// <summary>
        /// Has no initializer, so it stays 0 unless set before Run; it becomes each panel's
        /// TopOffset.
        /// </summary>
        private double scale;
        /// <summary>
        /// Number of points sampled per qualifying boundary in CollectBoundaryPoints, both ends
        /// included, for values of 2 or more; 0 or less produces no corner points.
        /// </summary>
        private int seedCount;
        /// <summary>
        /// Filled by ClassifyCurves, so it is empty until Run starts.
        /// </summary>
        private List<Rhino.Geometry.Curve> cuttingCurves = new List<Rhino.Geometry.Curve>();  // 用于分割的曲线
        /// <summary>
        /// Shares the list passed to the constructor, so the caller sees the stepX shift that
        /// CreatePanels applies to it in place.
        /// </summary>
        private List<Rhino.Geometry.Point3d> seedPoints = new List<Rhino.Geometry.Point3d>();
        private List<Rhino.Geometry.Point3d> cornerPoints = new List<Rhino.Geometry.Point3d>();
        private List<Rhino.Geometry.Curve> otherCurves = new List<Rhino.Geometry.Curve>();
        private List<Rhino.Geometry.Curve> excludedCurves = new List<Rhino.Geometry.Curve>();
        private List<Rhino.Geometry.Curve> referenceCurves = new List<Rhino.Geometry.Curve>();
        /// <summary>
        /// Read once at construction; used as the distance for dropping duplicate corner points and
        /// for deciding which panel a point lies on.
        /// </summary>
        private readonly double tolerance; // 模型容差

        public double SeedSpacing
        {
            get { return this.seedSpacing; }
            set { this.seedSpacing = value; }
        }

        public double EdgeOffset
        {
            get { return this.edgeOffset; }
            set { this.edgeOffset = value; }
        }

        public double MinLength
        {
            get { return this.minLength; }
            set { this.minLength = value; }
        }

        public double MaxLength
        {
            get { return this.maxLength; }
            set { this.maxLength = value; }
        }

        public double Margin
        {
            get { return this.margin; }
            set { this.margin = value; }
        }

        public double Scale
        {
            get { return this.scale; }
            set { this.scale = value; }
        }

        public List<Rhino.Geometry.Curve> CuttingCurves
        {
            get { return this.cuttingCurves; }
            private set { this.cuttingCurves = value; }
        }

        public List<Rhino.Geometry.Point3d> SeedPoints
        {
            get { return this.seedPoints; }
            private set { this.seedPoints = value; }
        }

        public List<Rhino.Geometry.Point3d> CornerPoints
        {
            get { return this.cornerPoints; }
            private set { this.cornerPoints = value; }
        }

        public int SeedCount
        {
            get { return this.seedCount; }
            set { this.seedCount = value; }
        }

        public List<Rhino.Geometry.Curve> OtherCurves
        {
            get { return this.otherCurves; }
            private set { this.otherCurves = value; }
        }

        public List<Rhino.Geometry.Curve> ExcludedCurves
        {
            get { return this.excludedCurves; }
            private set { this.excludedCurves = value; }
        }

        public List<Rhino.Geometry.Curve> ReferenceCurves
        {
            get { return this.referenceCurves; }
            private set { this.referenceCurves = value; }
        }

        // 构造函数
        public PanelSplitter(List<Rhino.Geometry.Brep> breps, List<Rhino.Geometry.Point3d> points, List<Rhino.Geometry.Curve> curves)
        {
            // The lists are stored by reference, not copied.
            sourceBreps = breps;
            inputCurves = curves;
            SeedPoints = points;

            // 获取当前模型容差
            tolerance = Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
        }

        // 执行主要的处理流程的方法
        public void Run()
        {
            // 第一步：分类管理输入曲线
            ClassifyCurves();

            // 第二步：创建闭合区域对象并计算属性
            List<PanelLayout> panels = CreatePanels();

            // 第三步：以面积加权中心为基准分开各区域
            SpreadFromWeightedCenter(panels);

            // 第四步：生成各区域轮廓
            BuildOutlines(panels);

            // 第五步：闭合区域排序与编号
            panels.Sort((left, right) => { var lp = left.Centroid; var rp = right.Centroid; return lp.X.CompareTo(rp.X); });
            // After the sort, numbering runs left to right by centroid X, starting at 1; List.Sort
            // is not stable, so panels with equal X may take either number.
            for (int i = 0; i < panels.Count; i++)
            {
                // Copies is set to the panel's 1-based position before DisplayAll runs for that
                // panel.
                panels[i].Copies = i + 1;
                panels[i].DisplayAll();
            }
        }

        // 生成区域轮廓的方法
        private void BuildOutlines(List<PanelLayout> panels)
        {
            // Runs after SpreadFromWeightedCenter in Run, so each panel has already been
            // translated when BuildOutline is called.
            for (int i = 0; i < panels.Count; i++)
            {
                panels[i].BuildOutline();
            }
        }

        // 以面积加权中心为基准移动各区域的方法
        private void SpreadFromWeightedCenter(List<PanelLayout> panels)
        {
            // 按面积加权计算中心，并将各区域沿远离中心的方向移动
            double totalX = 0, totalY = 0, totalWeight = 0;
            // With one panel or none, nothing moves, since the center would coincide with the lone
            // centroid.
            if (panels.Count > 1)
            {
                for (int i = 0; i < panels.Count; i++)
                {
                    Rhino.Geometry.Point3d centroid = panels[i].Centroid;
                    double area = panels[i].Area;
                    totalX += area * centroid.X;
                    totalY += area * centroid.Y;
                    totalWeight += area;
                }
                // Guards the division below; if every area is zero, no panel moves.
                if (totalWeight > 0)
                {
                    // Example: areas 1 and 3 at X 0 and 8 give a center X of (0 + 24) / 4 = 6. Z
                    // is fixed at 0.
                    Rhino.Geometry.Point3d weightedCenter = new Rhino.Geometry.Point3d(totalX / totalWeight, totalY / totalWeight, 0);
                    for (int i = 0; i < panels.Count; i++)
                    {
                        Rhino.Geometry.Vector3d v = panels[i].Centroid - weightedCenter;
                        // Each panel moves 30% of its offset from the center, so a centroid at
                        // (10, 4) with the center at (0, 0) moves by (3, 1.2). The X order of
                        // centroids is kept, because the new X is 1.3·X − 0.3·centerX.
                        v *= 0.3;
                        // Only X and Y are passed, so the Z part of the offset is dropped.
                        panels[i].TranslateAll(v.X, v.Y);
                    }
                }
            }
        }

        // 闭合区域创建与计算属性的方法
        private List<PanelLayout> CreatePanels()
        {
            // 存储分割得到的Brep
            List<Rhino.Geometry.Brep> breps = new List<Rhino.Geometry.Brep>();

            // Every panel and both point lists are moved by this same X distance, which keeps
            // points and panels aligned for AssignPoints.
            const double stepX = 5000;
            int n = SeedCount;
            // Corner points are sampled from the unsplit source Breps, before the splitting below.
            CornerPoints = CollectBoundaryPoints(n, sourceBreps);

            // 使用指定线切割Brep
            for (int i = 0; i < sourceBreps.Count; i++)
            {
                // Split uses a fixed 0.01 tolerance, not the model tolerance.
                var brepSplitByList = sourceBreps[i].Split(CuttingCurves, 0.01);
                // When the split gives nothing, a copy of the whole Brep is used, so every source
                // Brep yields at least one panel.
                if (brepSplitByList != null && brepSplitByList.Length > 0)
                    breps.AddRange(brepSplitByList);
                else
                    breps.Add(sourceBreps[i].DuplicateBrep());
            }

            // 将分割后的Brep进行压缩和修复
            for (int i = 0; i < breps.Count; i++)
            {
                // Each piece is compacted and then repaired with 0.001 before it becomes a panel.
                breps[i].Compact();
                breps[i].Repair(0.001);
            }

            // 创建区域对象并计算属性
            List<PanelLayout> panels = new List<PanelLayout>();
            for (int i = 0; i < breps.Count; i++)
            {
                // Each panel receives the full cutting and other curve lists, not only the curves
                // that touch its piece.
                PanelLayout panel = new PanelLayout(breps[i], CuttingCurves, OtherCurves);
                panel.SeamOffset = SeedSpacing;
                panel.CutOffset = EdgeOffset;
                panel.FoldOffset = MinLength;
                panel.RightOffset = MaxLength;
                panel.LeftOffset = Margin;
                panel.TopOffset = Scale;
                // ClassifyNakedEdges and PullCurvesToFaces run before the translation, so they
                // work at the original position.
                panel.ClassifyNakedEdges();
                panel.PullCurvesToFaces();
                panel.TranslateAll(stepX, 0);
                panels.Add(panel);
            }

            // 移动两类特征点
            for (int i = 0; i < SeedPoints.Count; i++)
            {
                // Each point is rewritten in place by adding (stepX, 0, 0); the Vector3d round
                // trip only converts types and gives the same shifted point.
                SeedPoints[i] = new Rhino.Geometry.Point3d((Rhino.Geometry.Vector3d)(SeedPoints[i] + new Rhino.Geometry.Vector3d(stepX, 0.0, 0.0)));
            }
            for (int i = 0; i < CornerPoints.Count; i++)
            {
                CornerPoints[i] = new Rhino.Geometry.Point3d((Rhino.Geometry.Vector3d)(CornerPoints[i] + new Rhino.Geometry.Vector3d(stepX, 0.0, 0.0)));
            }

            // Seed points go to Anchors and corner points go to ExtraPoints.
            AssignPoints(panels, SeedPoints, false);
            AssignPoints(panels, CornerPoints, true);

            return panels;
        }

        // 在匹配的边界曲线上等分取点的方法
        private List<Rhino.Geometry.Point3d> CollectBoundaryPoints(int n, List<Rhino.Geometry.Brep> breps)
        {
            List<Rhino.Geometry.Point3d> resultPoints = new List<Rhino.Geometry.Point3d>();
            if (n <= 0)
                return resultPoints;

            const double overlapTolerance = 5.0;

            // 遍历所有Brep，提取需要处理的边界曲线
            foreach (var brep in breps)
            {
                // Only outer naked edges are taken (outer true, inner false), so edges around
                // holes give no points.
                var brepNakedEdgeCurves = brep.DuplicateNakedEdgeCurves(true, false);
                if (brepNakedEdgeCurves != null && brepNakedEdgeCurves.Length > 0)
                {
                    foreach (var boundary in brepNakedEdgeCurves)
                    {
                        bool isMatchedBoundary = false;
                        // 判断边界曲线是否与切割曲线重合
                        foreach (var cutter in CuttingCurves)
                        {
                            // Only the first cutter that overlaps this edge is checked; after it
                            // the loop stops whether or not its tags match.
                            if (PanelLayout.HasSufficientOverlap(boundary, cutter, overlapTolerance, tolerance))
                            {
                                // 检查切割曲线的用户标记
                                string firstTag = cutter.GetUserString(App.Resources.StringTable2.GetString418());
                                string secondTag = cutter.GetUserString(App.Resources.StringTable2.GetString497());
                                // The edge qualifies only when that cutter has no first tag and
                                // its second tag equals one specific resource value.
                                if (firstTag == null && secondTag == App.Resources.StringTable2.GetString499())
                                {
                                    isMatchedBoundary = true;
                                }
                                break;
                            }
                        }

                        if (isMatchedBoundary)
                        {
                            // Zero-length edges are skipped.
                            if (boundary.GetLength() > 0)
                            {
                                // 添加起点
                                resultPoints.Add(boundary.PointAtStart);
                                // 根据n计算等分参数
                                int internalCount = n - 2;
                                // Each edge gets its start, n − 2 points evenly spaced by length,
                                // and its end. For n = 4 the inner fractions are 1/3 and 2/3. For
                                // n of 1 or 2 this loop does not run and only the two ends are
                                // added.
                                for (int k = 0; k < internalCount; k++)
                                {
                                    double normalizedLength = (k + 1.0) / (internalCount + 1);
                                    double normalizedLengthParameter;
                                    // A point whose parameter cannot be found is skipped, leaving
                                    // fewer than n points for that edge.
                                    if (boundary.NormalizedLengthParameter(normalizedLength, out normalizedLengthParameter))
                                    {
                                        Rhino.Geometry.Point3d point = boundary.PointAt(normalizedLengthParameter);
                                        resultPoints.Add(point);
                                    }
                                }
                                // 添加终点
                                resultPoints.Add(boundary.PointAtEnd);
                            }
                        }
                    }
                }
            }

            // 去重（如果存在重复的点）
            for (int i = resultPoints.Count - 1; i >= 1; i--)
            {
                // Each point is compared with every earlier one and removed if it lies within
                // tolerance, so the first occurrence is kept. Shared ends of adjacent edges, and
                // the matching start and end of a closed edge, collapse to one point. The cost
                // grows with the square of the count.
                for (int j = 0; j < i; j++)
                {
                    if (resultPoints[i].DistanceTo(resultPoints[j]) <= tolerance)
                    {
                        resultPoints.RemoveAt(i);
                        break;
                    }
                }
            }

            // 存储最终结果列表
            CornerPoints = resultPoints;

            DrawBreps(System.Drawing.Color.Orange, resultPoints, App.Resources.StringTable2.GetString472());

            return resultPoints;
        }

        // 将点分配给所在区域的方法
        private void AssignPoints(List<PanelLayout> panels, List<Rhino.Geometry.Point3d> ptList, bool toExtraPoints = false)
        {
            foreach (Rhino.Geometry.Point3d point in ptList)
            {
                // 找到包含该点的第一个区域
                for (int i = 0; i < panels.Count; i++)
                {
                    var brep = panels[i].SourceBrep;
                    // A point goes to the first panel whose Brep lies within tolerance of it. A
                    // point on a shared edge goes to the lower-index panel, and a point near no
                    // panel is dropped.
                    if (brep.ClosestPoint(point).DistanceTo(point) <= tolerance)
                    {
                        if (toExtraPoints)
                        {
                            panels[i].ExtraPoints.Add(point);
                        }
                        else
                        {
                            panels[i].Anchors.Add(point);
                        }
                        break;
                    }
                }
            }
        }

        // 根据属性分类存储曲线的方法
        private void ClassifyCurves()
        {
            // 清空两个列表，防止之前的数据影响当前操作
            CuttingCurves.Clear();
            // Both lists are cleared so that a second Run does not accumulate curves.
            OtherCurves.Clear();

            // 遍历输入的所有曲线进行分类
            foreach (Rhino.Geometry.Curve curve in inputCurves)
            {
                string firstTag = curve.GetUserString(App.Resources.StringTable2.GetString418());
                string secondTag = curve.GetUserString(App.Resources.StringTable2.GetString497());

                // A curve becomes a cutter if its first tag is in the first group or its second
                // tag is in the second group. Every other curve, including untagged ones, goes to
                // OtherCurves, so each input curve lands in exactly one list.
                if ((firstTag != null && IsFirstGroupTag(firstTag)) || IsSecondGroupTag(secondTag))
                {
                    CuttingCurves.Add(curve); // 符合条件的曲线
                }
                else
                {
                    OtherCurves.Add(curve); // 不符合条件的曲线
                }
            }
        }

        // 检查UserString是否属于第一组标记的方法
        private bool IsFirstGroupTag(string value)
        {
            // Exact, case-sensitive comparison against three resource strings; any other value, or
            // none, returns false.
            return value == App.Resources.StringTable2.GetString421() ||
                   value == App.Resources.StringTable2.GetString423() ||
                   value == App.Resources.StringTable2.GetString422();
        }

        // 检查UserString是否属于第二组标记的方法
        private bool IsSecondGroupTag(string value)
        {
            return value == App.Resources.StringTable2.GetString499() ||
                   value == App.Resources.StringTable2.GetString500() ||
                   value == App.Resources.StringTable2.GetString501();
        }
    }
}
