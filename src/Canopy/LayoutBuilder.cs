namespace Canopy {
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Linq;
	using App.Caching;
	using App.Resources;
	using App.Surfaces;
	using Rhino;
	using Rhino.Commands;
	using Rhino.Display;
	using Rhino.DocObjects;
	using Rhino.Geometry;
	using Rhino.Geometry.Intersect;
	using Rhino.Input;
	using Rhino.Input.Custom;
	using Rhino.UI;

	public class LayoutBuilder : CurveHelper
	{
		public Curve StartCurve;
		public Point3d CurrentPoint;
		public Curve BaseCurve;
		public Curve EndCurve;
		public Curve CapCurve;
		private bool inputValid;

		public List<Brep> Breps = new List<Brep>();
		public List<Point3d> BasePoints = new List<Point3d>();
		public List<Point3d> TargetPoints = new List<Point3d>();
		public List<Point3d> RailPoints = new List<Point3d>();
		public List<Point3d> RailTargets = new List<Point3d>();
		public List<LineCurve> Segments = new List<LineCurve>();
		public List<Curve> SplitCurves = new List<Curve>();
		public List<int> Flags = new List<int>();

		public List<Curve> SourceCurves { get; set; } = new List<Curve>();

		public List<PolylineCurve> PolylineCurves { get; set; } = new List<PolylineCurve>();

		public Point3d ReferencePoint { get; set; } = new Point3d(0, 3000, 0);

		public BoundingBox Bounds { get; private set; } = BoundingBox.Empty;

		public Point3d OriginPoint { get; private set; } = new Point3d(-180, 558900, 0);

		public double Spacing { get; set; }

		public List<BrepSectionTool> Panels { get; private set; } = new List<BrepSectionTool>();

		public CanopyModel Output { get; private set; }
		public CanopyModel CanopyCanvasContext() => Output;

		public List<BrepSectionTool> MirroredPanels { get; private set; } = new List<BrepSectionTool>();

		public List<Curve> GuideCurves { get; private set; } = new List<Curve>();

		public List<Curve> SeamCurves { get; private set; } = new List<Curve>();

		public List<Curve> FlangeCurves { get; private set; } = new List<Curve>();

		public List<Brep> Solids { get; private set; } = new List<Brep>();

		public Curve ClosingCurve { get; private set; }

		public bool IsClosed { get; set; }

		public bool IsFlipped { get; internal set; }

		public List<Curve> CurveSequence { get; internal set; }

		public List<Point3d> SamplePoints { get; internal set; }
		public void ExtraPoints(List<Point3d> e) => SamplePoints = e;

		public List<double> Parameters { get; set; } = new List<double>();

		public double FirstScale { get; set; }

		public double SecondScale { get; set; }

		public double ThirdScale { get; set; }

		public int Divisions { get; set; }

		public LayoutBuilder()
		{
		}

		public LayoutBuilder(List<int> flags)
		{
			Flags = new List<int>(flags);
		}

		public bool Build(bool preparePanels = false)
		{
			LoadInput();
			BuildClosingCurve();
			if (inputValid)
			{
				if (RailPoints.Count != 0 && RailTargets.Count == RailPoints.Count)
				{
					CurrentPoint = RailTargets[0];
				}

				List<Curve> baseSegments = SplitBaseCurve();

				List<Curve> cuts = new List<Curve>();
				List<Curve> shellCurves = new List<Curve>();
				for (int i = 0; i < baseSegments.Count; i++)
				{
					if (i == baseSegments.Count - 2)
					{
						continue;
					}

					if (i == baseSegments.Count - 1 && i > 0)
					{
						Curve[] jcuts = Curve.JoinCurves(new List<Curve>() { baseSegments[i].DuplicateCurve(), baseSegments[i - 1].DuplicateCurve() });
						cuts.AddRange(jcuts);
					}
					else
					{
						cuts.Add(baseSegments[i]);
					}
				}

				for (int i = 1; i < RailPoints.Count; i++)
				{
					LineCurve shellCurve = new LineCurve(RailPoints[i], RailPoints[i - 1]);
					shellCurves.Add(shellCurve);
				}

				Breps = new List<Brep>();
				Panels = new List<BrepSectionTool>();
				if (IsFlipped)
				{
					shellCurves = new List<Curve>(CurveSequence);
					shellCurves.Reverse();
				}

				int count = 0;
				if (shellCurves.Count == cuts.Count)
				{
					count = shellCurves.Count;
				}
				else
				{
					count = Math.Min(shellCurves.Count, cuts.Count);
				}

				for (var i = 0; i < count; i++)
				{
					BrepSectionTool section = new BrepSectionTool(i == 0, i == shellCurves.Count - 1);

					var skinCurve = new List<Curve>();
					var sc = shellCurves[i].DuplicateCurve();
					var cc = cuts[i].DuplicateCurve();
					if (!Curve.DoDirectionsMatch(sc, cc))
					{
						cc.Reverse();
					}

					skinCurve.Add(sc);
					skinCurve.Add(cc);
					var loft = new List<Brep>(Brep.CreateFromLoftRebuild(skinCurve, Point3d.Unset, Point3d.Unset, LoftType.Normal, false, 50));

					//間の面処理
					if (i == shellCurves.Count - 1)
					{
						var finalLoft = ExtendAndTrim(CapCurve, loft);
						Breps.AddRange(finalLoft);
						if (finalLoft.Count == 1)
						{
							section.InputBrep = finalLoft[0];
						}
					}
					else
					{
						Breps.AddRange(loft);
						if (loft.Count == 1)
						{
							section.InputBrep = loft[0];
						}
					}

					if (preparePanels)
					{
						AlignCorners(i, sc, cc, section);
					}

					Panels.Add(section);
				}

				AttachSamplePoints(Panels, SamplePoints);

				//開口の追加
				GuideCurves = SplitAtOpenings(Breps, RailPoints, out var cutter);
				SeamCurves = cutter;

				FlangeCurves = ProjectPatternCurves(Panels);
				if (preparePanels)
				{
					//つなぎ目の追加
					for (int i = 0; i < Panels.Count; i++)
					{
						if (Panels[i].InputBrep == null) continue;
						Panels[i].PullCurvesToFace(GuideCurves);
						Panels[i].PullAndFilterCurves(SeamCurves);
						Panels[i].PullCurvesWithLabels(FlangeCurves);
					}
				}
			}

			if (Breps.Count > 0)
			{
				Spacing = ComputeArea(Breps);
			}

			return true;
		}

		private List<Curve> ProjectPatternCurves(List<BrepSectionTool> panels)
		{
			List<Curve> res = new List<Curve>();
			Plane pl = Plane.WorldXY;
			double depth = 3000;
			pl.Translate(new Vector3d(0, 0, -depth / 2.0));

			List<Curve> sourceCurves = new List<Curve>(SourceCurves);

			for (int i = 0; i < panels.Count; i++)
			{
				Brep brep = panels[i].InputBrep?.DuplicateBrep();
				if (brep == null)
				{
					continue;
				}

				ProjectCurvesOntoBrep(res, pl, depth, sourceCurves, brep);

				//スカラップ生成
				ProjectPolylineSegments(res, pl, depth, brep);
			}

			return res;
		}

		private static void ProjectCurvesOntoBrep(List<Curve> res, Plane pl, double depth, List<Curve> curves, Brep brep)
		{
			for (int j = 0; j < curves.Count; j++)
			{
				var curve = curves[j].DuplicateCurve();
				string t = curve.GetUserString(StringTable2.GetString418());
				string t2 = curve.GetUserString(StringTable2.GetString497());
				var extrusion = Extrusion.Create(curve, pl, depth, false).ToBrep();
				Intersection.BrepBrep(extrusion, brep, 0.01, out Curve[] intersections, out Point3d[] intersectionPoints);

				if (intersections.Length == 0)
				{
					continue;
				}

				foreach (var intersection in intersections)
				{
					if (intersection.GetLength() <= 1.5)
					{
						continue;
					}

					var pulled = intersection.PullToBrepFace(brep.Faces[0], 0.001);
					if (pulled.Length == 0)
					{
						continue;
					}

					var rebuilt = pulled[0].Rebuild(100, 3, true);
					if (t != null)
					{
						rebuilt.SetUserString(StringTable2.GetString418(), t);
					}

					if (t2 != null)
					{
						rebuilt.SetUserString(StringTable2.GetString497(), t2);
					}

					res.Add(rebuilt);
				}
			}
		}

		//パターンスカラップ生成
		private void ProjectPolylineSegments(List<Curve> res, Plane pl, double depth, Brep brep)
		{
			for (int j = 0; j < PolylineCurves.Count; j++)
			{
				Curve polyline = PolylineCurves[j];
				string t = PolylineCurves[j].GetUserString(StringTable2.GetString418());
				List<Curve> segments = new List<Curve>();
				var pieces = polyline.DuplicateSegments();
				segments.AddRange(pieces);
				if (segments.Count > 0)
				{
					for (int i = 0; i < segments.Count; i++)
					{
						if (t != null)
						{
							segments[i].SetUserString(StringTable2.GetString418(), t);
						}
					}
				}

				ProjectCurvesOntoBrep(res, pl, depth, segments, brep);
			}
		}


		//スカラップのポイントとSHを一致させる処理
		private void AttachSamplePoints(List<BrepSectionTool> panels, List<Point3d> points)
		{
			for (int i = 0; i < points.Count; i++)
			{
				Point3d point = points[i];
				for (int ko = 0; ko < panels.Count; ko++)
				{
					Point3d closest;
					closest = new Point3d();
					var brep = panels[ko].InputBrep?.DuplicateBrep();
					if (brep != null && brep.Faces.Count > 0)
					{
						closest = brep.ClosestPoint(point);
						if (closest.DistanceToSquared(point) < 10)
						{
							panels[ko].ExtraPoints.Add(closest);
						}
					}
				}
			}

			for (int ii = 0; ii < panels.Count; ii++)
			{
				if (panels[ii].ExtraPoints.Count > 0)
				{
					panels[ii].AddPoints(panels[ii].ExtraPoints, panels[ii].selectedPointsKey);
				}
			}
		}


		/// <summary>
		///バルジ面を方眼のボリュームに合わせる処理
		/// </summary>
		private void AlignCorners(int i, Curve shellCurve, Curve cutCurve, BrepSectionTool section)
		{
			if (i == 0)
			{
				if (RailPoints.Count > 1)
				{
					Point3d EL;
					EL = new Point3d();
					Point3d EL2;
					EL2 = new Point3d();
					Point3d opL;
					opL = new Point3d();
					Point3d opL2;
					opL2 = new Point3d();
					if (shellCurve.PointAtEnd.Y < RailPoints[1].Y)
					{
						EL = RailPoints[1];
						EL2 = shellCurve.PointAtEnd;
						opL = cutCurve.PointAtStart;
						opL2 = cutCurve.PointAtEnd;
					}
					else
					{
						section.SnapCorners(shellCurve.PointAtEnd, RailPoints[1], cutCurve.PointAtEnd, cutCurve.PointAtStart);
						EL = shellCurve.PointAtEnd;
						EL2 = RailPoints[1];
						opL = cutCurve.PointAtEnd;
						opL2 = cutCurve.PointAtStart;
					}

					//例外の時＋Yの最大値の小さいライン
					if (EL.DistanceToSquared(EL2) < 0.1)
					{
						if (shellCurve.PointAtEnd.Y < RailPoints[1].Y)
						{
							EL = RailPoints[1];
							EL2 = RailPoints[0];
						}
						else
						{
							EL = RailPoints[0];
							EL2 = RailPoints[1];
						}
					}

					//例外の時
					if (EL.DistanceToSquared(EL2) < 10)
					{
						if (shellCurve.PointAtStart.X < shellCurve.PointAtEnd.X)
						{
							EL = shellCurve.PointAtStart;
							EL2 = shellCurve.PointAtEnd;
						}
						else
						{
							EL2 = shellCurve.PointAtStart;
							EL = shellCurve.PointAtEnd;
						}
					}

					//小さい順に並び替え
					if (EL.X > EL2.X)
					{
						Point3d SWAP = EL2;
						EL2 = EL;
						EL = SWAP;
					}

					section.SnapCorners(EL, EL2, opL, opL2);

					return;
				}
				else
				{
					throw new Exception(StringTable2.GetString498());
				}
			}
			else
			{
				if (shellCurve.PointAtEnd.Y < shellCurve.PointAtStart.Y)
				{
					section.SnapCorners(shellCurve.PointAtStart, shellCurve.PointAtEnd, cutCurve.PointAtStart, cutCurve.PointAtEnd);
				}
				else
				{
					section.SnapCorners(shellCurve.PointAtEnd, shellCurve.PointAtStart, cutCurve.PointAtEnd, cutCurve.PointAtStart);
				}
			}
		}

		private double ComputeArea(List<Brep> breps)
		{
			double area = 0;
			for (int i = 0; i < breps.Count; i++)
			{
				area = area + breps[i].GetArea();
			}

			area = area * 2;
			return Math.Round(area / 1000000, 3);
		}

		private List<Brep> ExtendAndTrim(Curve cutter, List<Brep> breps)
		{
			List<Brep> trimmed = new List<Brep>();
			for (int i = 0; i < breps.Count; i++)
			{
				if (breps[i].Faces.Count > 0)
				{
					var northExtended = breps[i].Faces[0].Extend(IsoStatus.North, 500.0, false).ToBrep();
					var southExtended = breps[i].Faces[0].Extend(IsoStatus.South, 500.0, false).ToBrep();
					breps[i] = southExtended;
					if (northExtended.GetBoundingBox(true).Center.Y > southExtended.GetBoundingBox(true).Center.Y)
					{
						breps[i] = northExtended;
					}
				}

				Brep br = TrimBrepWithCurveAlongY(breps[i], cutter);
				trimmed.Add(br);
			}

			return trimmed;
		}

		private List<Curve> SplitBaseCurve()
		{
			List<Curve> pieces = new List<Curve>();
			List<double> splitParams = new List<double>();
			var railPoints = RailPoints;
			for (int i = 0; i < railPoints.Count; i++)
			{
				if (i != 0)
				{
					Point3d onCurve = new Point3d(railPoints[i]);
					var projection = Transform.PlanarProjection(new Plane(railPoints[i], new Vector3d(0, 0, 1)));
					var flatCurve = BaseCurve.DuplicateCurve();
					flatCurve.Transform(projection);
					flatCurve.ClosestPoint(railPoints[i], out double param);
					onCurve = flatCurve.PointAt(param);

					var up = new Vector3d(0.0, 0.0, 1.0);
					var hit = IntersectCurveWithRay(BaseCurve, onCurve, up, 1);
					if (hit.X != -100000)
					{
						BaseCurve.ClosestPoint(hit, out double splitParam);
						splitParams.Add(splitParam);
					}
				}
			}

			var splitCurves = BaseCurve.Split(splitParams);
			pieces.AddRange(splitCurves);
			SplitCurves = pieces;
			return pieces;
		}

		private void LoadInput()
		{
			if (BasePoints.Count != 0 && TargetPoints.Count == BasePoints.Count && StartCurve != null && EndCurve != null)
			{
				if (StartCurve.GetLength() != 0)
				{
					inputValid = true;
					RailPoints = new List<Point3d>(BasePoints);
					RailTargets = new List<Point3d>(TargetPoints);
					BaseCurve = StartCurve.DuplicateCurve();
					CapCurve = EndCurve.DuplicateCurve();
				}
				else
				{
					inputValid = false;
				}
			}
			else
			{
				inputValid = false;
			}
		}

		public void Generate(bool noRun = false, double custom190thickness = double.NaN)
		{
			IsClosed = noRun;
			Build(true);
			if (noRun)
			{
				MirroredPanels = BuildLoftedPanels(GuideCurves, SeamCurves);
				LayoutMirroredPanels();
			}
			else
			{
				LayoutPanels(custom190thickness);
			}
		}

		private void LayoutPanels(double custom190thickness = double.NaN)
		{
			for (int i = 0; i < Panels.Count; i++)
			{
				if (Panels[i].LeftPoint.Y < Panels[i].RightPoint.Y)
				{
					var pt = Panels[i].RightPoint;
					Panels[i].RightPoint = Panels[i].LeftPoint;
					Panels[i].LeftPoint = pt;
				}

				Panels[i].ApplyLayout(true, false);
				Panels[i].UnrollAndFilter(0.01, 0.01, 0.01);
				Panels[i].LoadPoints(true, false);
				Panels[i].BuildCurvesFromSpecs();
				Panels[i].CreateSectionPlane();
			}

			double Theta = 0;
			Vector3d v = new Vector3d(-1, 0, 0);
			v.Rotate(Theta, new Vector3d(0, 0, 1));
			for (int j = 0; j < Panels.Count; j++)
			{
				BrepSectionTool ia = Panels[j];
				Vector3d vA;
				if (j == Panels.Count - 1)
				{
					vA = ia.RightInnerPoint - ia.EndPoint;
					double an = this.SignedAngleBetweenXY(v, vA);
					ia.RotateAbout(-an, ia.EndPoint);
				}
				else
				{
					vA = ia.LeftInnerPoint - ia.InnerStartPoint;
					double an = this.SignedAngleBetweenXY(v, vA);
					ia.RotateAbout(-an, ia.InnerStartPoint);
				}
			}

			//梁の始点をコア左側に合わせる
			if (Panels.Count > 0)
			{
				var jp = ReferencePoint - Panels[0].LeftInnerPoint;
				jp.Z = 0;
				Panels[0].MoveBy(jp);
			}

			for (int a = 0; a < Panels.Count; a++)
			{
				BrepSectionTool ia = Panels[a];
				if (!ia.StartTrimmed)
				{
					Point3d gu = Panels[a].EndPoint;
					Vector3d ma = Panels[a - 1].InnerStartPoint - gu;
					ma = ma + new Vector3d(0, 100, 0);
					ia.MoveBy(ma);
				}
			}

			if (!double.IsNaN(custom190thickness) && Panels.Count > 0)
			{
				//厚み190を除外した厚みを足す
				BoundingBox wholebb = BoundingBox.Empty;
				foreach (var r1 in Panels)
				{
					if (r1.OutputBrep != null)
					{
						wholebb.Union(r1.OutputBrep.GetBoundingBox(true));
					}
				}

				if (wholebb.IsValid)
				{
					var move = new Vector3d(0, custom190thickness - wholebb.Max.Y, 0);
					foreach (var move1 in Panels)
					{
						move1.MoveBy(move);
					}
				}
			}

			BuildWalls();

			//リバース梁の追加
			Point3d YK = new Point3d(0, 0, 0);
			if (Panels.Count > 0)
			{
				YK = Panels[0].LeftInnerPoint;
			}

			List<BrepSectionTool> ad = new List<BrepSectionTool>();
			Plane pk = new Plane(YK, Plane.WorldYZ.Normal);
			for (int i = 0; i < Panels.Count; i++)
			{
				BrepSectionTool dk = Panels[i].Clone();
				dk.TransformByPlane(pk);
				ad.Add(dk);
			}

			Panels.AddRange(ad);

			//x方向でX = 0以前に始点が行ってしまうのを防ぐ処理
			if (Bounds.IsValid)
			{
				BoundingBox DIX = BoundingBox.Empty;
				foreach (var ms in Panels)
				{
					if (ms.OutputBrep != null)
					{
						DIX.Union(ms.OutputBrep.GetBoundingBox(true));
					}
				}

				if (DIX.IsValid)
				{
					if (DIX.Max.X > Bounds.Min.X)
					{
						var KGT = new Vector3d(Bounds.Min.X - DIX.Max.X - 500.0, 0, 0);
						foreach (var mt in Panels)
						{
							mt.MoveBy(KGT);
						}
					}
				}
			}

			//カラー付け
			for (int i = 0; i < Panels.Count; i++)
			{
				this.DrawBrep(Color.White, Panels[i].OutputBrep, StringTable2.GetString472());
				this.DrawBreps(Color.Red, Panels[i].TopEdges, StringTable2.GetString472());
				this.DrawBreps(Color.Green, Panels[i].ResultCurves, StringTable2.GetString472());
				this.DrawBreps(Color.Magenta, Panels[i].SelectedPoints, StringTable2.GetString472());
			}
		}

		private void BuildWalls()
		{
			FaceBuilder faceBuilder = new FaceBuilder(Panels, GuideCurves.Count);
			List<CurveNetworkBuilder> networks = new List<CurveNetworkBuilder>();
			faceBuilder.BuildFaces();
			networks.AddRange(faceBuilder.Shells);

			List<Brep> nkev = new List<Brep>();
			List<Point3d> nkev2 = new List<Point3d>();
			List<Curve> BE1 = new List<Curve>();
			for (int ii = 0; ii < networks.Count; ii++)
			{
				nkev.AddRange(networks[ii].JoinedBreps);
				if (networks[ii].Points.Count > 0)
				{
					nkev2.AddRange(networks[ii].Points);
				}

				if (networks[ii].Curves.Count > 0)
				{
					BE1.AddRange(networks[ii].NakedEdges);
				}
			}

			Point3d origin = nkev.Count > 0 ? nkev[0].GetBoundingBox(true).PointAt(0, 0, 0) : Point3d.Origin;
			BuildOutput(nkev, BE1, origin);

			//右側の追加
			var ft = new List<Brep>();
			for (int a = 0; a < nkev.Count; a++)
			{
				var ftA = nkev[a].DuplicateBrep();
				var mirror = Transform.Mirror(origin, new Vector3d(1, 0, 0));
				ftA.Transform(mirror);
				ft.Add(ftA);
			}

			var mirrorPoints = new List<Point3d>();
			for (int a = 0; a < nkev2.Count; a++)
			{
				var mirror = Transform.Mirror(origin, new Vector3d(1, 0, 0));
				var NTY = nkev2[a];
				NTY.Transform(mirror);
				mirrorPoints.Add(NTY);
			}

			nkev.AddRange(ft);
			nkev2.AddRange(mirrorPoints);

			var wallTotalBBox = BoundingBox.Empty;
			foreach (var item in nkev)
			{
				wallTotalBBox.Union(item.GetBoundingBox(true));
			}

			Bounds = wallTotalBBox;

			//mirrorcurveも作る
			var curve_1 = new List<Curve>();
			for (int a = 0; a < BE1.Count; a++)
			{
				var mirror = Transform.Mirror(origin, new Vector3d(1, 0, 0));
				var BE12 = BE1[a].DuplicateCurve();
				BE12.Transform(mirror);
				curve_1.Add(BE12);
			}

			BE1.AddRange(curve_1);


			this.DrawBreps(Color.AliceBlue, nkev, StringTable2.GetString472());
			this.DrawBreps(Color.Blue, nkev2, StringTable2.GetString472());

			for (int ii = 0; ii < BE1.Count; ii++)
			{
				Color color = Color.Blue;
				string col0 = BE1[ii].GetUserString(StringTable2.GetString418());
				if (col0 != null)
				{
					color = LabelToColor(col0);
				}

				DrawCurve(color, BE1[ii], StringTable2.GetString472());
			}

			//壁線
			var s3 = new List<Curve>(BE1);
			s3.AddRange(BuildCanvasCurves(origin));

			//コアを紋切り型処理
			SplitPanels(nkev, nkev2, s3);
		}

		/// <summary>
		/// コアを紋切り型処理
		/// </summary>
		/// <param name="inputCurves">開口部生成線</param>
		/// <param name="origin">中央基準線</param>
		private void BuildOutput(List<Brep> inputBase0, List<Curve> inputCurves, Point3d origin)
		{
			//リセット
			Output = null;

			//入力材料不足エラー
			if (inputBase0 == null || inputBase0.Count == 0)
			{
				return;
			}

			if (inputCurves == null || inputCurves.Count == 0)
			{
				return;
			}

			var funcOST = FilterByKey(inputCurves, StringTable2.GetString499());
			var funcOST1 = FilterByKey(inputCurves, StringTable2.GetString500());
			var funcOST2 = FilterByKey(inputCurves, StringTable2.GetString501());

			if (funcOST.Count == 0 || funcOST1.Count == 0 || funcOST2.Count == 0)
			{
				return;
			}

			Plane originTarget = new Plane(origin, new Vector3d(1, 0, 0));
			CanopyModel s3980 = new CanopyModel
			{
				SideCurves = funcOST,
				TopCurves = funcOST1,
				BottomCurves = funcOST2,
			};
			s3980.Surfaces = inputBase0.Select((keyExcept) => keyExcept?.DuplicateBrep()).Where((valueDeterminan) => valueDeterminan != null)
				.ToList();
			s3980.Frame = originTarget;
			Output = s3980;
			FillOutput(Output);
		}

		private void FillOutput(CanopyModel nex)
		{
			//エレメントから入力を復帰
			foreach (BrepSectionTool em in Panels)
			{
				if (em != null)
				{
					if (em.InputBrep != null)
					{
						nex.Patches.Add(em.InputBrep.DuplicateBrep());
					}

					if (em.LeftCurve != null)
					{
						nex.LeftCurves.Add(em.LeftCurve.DuplicateCurve());
					}

					if (em.BottomCurve != null)
					{
						nex.RightCurves.Add(em.BottomCurve.DuplicateCurve());
					}

					if (em.InputBrep != null && em.LeftCurve != null)
					{
						nex.Markers.Add(new CanopyModel.Marker { Patch = em.InputBrep.DuplicateBrep(), Guide = em.LeftCurve.DuplicateCurve()});
					}
				}
			}

			if (Panels.Count > 0)
			{
				nex.Anchor = Panels[0].LeftPoint;
			}
		}

		/// <summary>
		/// アウトプット形状から壁用のSTPを帰す
		/// </summary>
		private List<Curve> BuildCanvasCurves(Point3d newOrigin)
		{
			List<Curve> res = new List<Curve>();
			var mmr = Output;
			if (mmr == null || !mmr.IsComplete())
			{
				return res;
			}

			CanopyCanvas cti = new CanopyCanvas();
			if (cti.Curves().Count == 0)
			{
				return res;
			}

			int columnTimesCount = 0;
			int wallTimesCount = 0;
			var mirror = Transform.Mirror(newOrigin, new Vector3d(1, 0, 0));
			foreach (var t in cti.Curves())
			{
				var curveTo = cti.BuildCurve(t, mmr);
				if (curveTo != null)
				{
					string userString = t.ArgbLabel;
					curveTo.SetUserString(StringTable2.GetString418(), userString);
					res.Add(curveTo);

					var mirrorC = curveTo.DuplicateCurve();
					mirrorC.Transform(mirror);
					mirrorC.SetUserString(StringTable2.GetString418(), userString);
					res.Add(mirrorC);

					if (t.HasPresetName)
					{
						columnTimesCount++;
					}
					else
					{
						wallTimesCount++;
					}
				}
			}

			RhinoApp.WriteLine($"{StringTable2.GetString502()}{columnTimesCount}{StringTable2.GetString503()}{wallTimesCount}{StringTable2.GetString504()}");
			return res;
		}

		private static List<Curve> FilterByKey(List<Curve> fbs, string nok)
		{
			return fbs.Where(valueDzn => valueDzn != null && valueDzn.GetUserString(StringTable2.GetString497()) == nok)
				.Select((keyExcept) => keyExcept.DuplicateCurve()).ToList();
		}

		/// <summary>
		/// 開口処理
		/// </summary>
		private void SplitPanels(
			List<Brep> refBaseSurface,
			List<Point3d> jetBox,
			List<Curve> mounsdId)
		{
			PanelSplitter staDefo = new PanelSplitter(refBaseSurface, jetBox, mounsdId);
			staDefo.SeedCount = Divisions;
			if (Parameters.Count > 2)
			{
				staDefo.SeedSpacing = Parameters[0];
				staDefo.MinLength = Parameters[1];
				staDefo.EdgeOffset = Parameters[2];
			}
			else
			{
				staDefo.SeedSpacing = 20;
				staDefo.MinLength = 5;
				staDefo.EdgeOffset = 10;
			}

			staDefo.MaxLength = FirstScale;
			staDefo.Margin = SecondScale;
			staDefo.Scale = ThirdScale;
			staDefo.Run();
		}

		private void BuildClosingCurve()
		{
			if (Flags.Count > 0)
			{
				int adNo = -1;

				for (int i = 0; i < Flags.Count; i++)
				{
					if (Flags[i] == 1)
					{
						adNo = i;
					}
				}

				int sasu = Flags.Count - (adNo + 1) + 2;

				List<Point3d> aj = new List<Point3d>();

				if (RailPoints.Count > sasu)
				{
					for (int i = 0; i < sasu; i++)
					{
						aj.Add(RailPoints[RailPoints.Count - sasu + i]);
					}
				}

				if (aj.Count < 0)
				{
					Curve cv = Curve.CreateInterpolatedCurve(aj, 7);
					ClosingCurve = cv.DuplicateCurve();
				}
			}
		}

		/// <summary>
		/// sweep2連結側の場合 使用中
		/// </summary>
		private List<BrepSectionTool> BuildLoftedPanels(List<Curve> flpp, List<Curve> refShellCurve)
		{
			List<BrepSectionTool> pts01 = new List<BrepSectionTool>();
			List<Brep> loft9 = new List<Brep>();
			List<Point3d> ff9 = new List<Point3d>();
			List<Point3d> ff10 = new List<Point3d>();

			List<Curve> allCurv_ = RebuildInterpolated(flpp);

			this.DrawBreps(Color.Red, allCurv_, StringTable2.GetString472());

			//始点側と終点側の継ぎ目
			allCurv_.Insert(0, BaseCurve);
			if (ClosingCurve != null)
			{
				allCurv_.Add(ClosingCurve);
			}

			// 下層
			for (int i = 0; i < allCurv_.Count - 1; i++)
			{
				Curve h1 = allCurv_[i];
				Curve h2 = allCurv_[i + 1];

				h1 = h1.ToNurbsCurve();
				h1 = h1.Rebuild(100, h1.Degree, true);
				h2 = h2.ToNurbsCurve();
				h2 = h2.Rebuild(100, h2.Degree, true);

				Point3d ptS = new Point3d();
				Point3d ptE = new Point3d();

				if (h1.PointAtEnd.Y > h1.PointAtStart.Y)
				{
					ptS = h1.PointAtEnd;
					ptE = h1.PointAtStart;
				}
				else
				{
					ptS = h1.PointAtStart;
					ptE = h1.PointAtEnd;
				}

				ff9.Add(ptS);
				ff10.Add(ptE);

				if (i == allCurv_.Count - 2)
				{
					if (h2.PointAtEnd.Y > h2.PointAtStart.Y)
					{
						ff9.Add(h2.PointAtEnd);
						ff10.Add(h2.PointAtStart);
					}
					else
					{
						ff9.Add(h2.PointAtStart);
						ff10.Add(h2.PointAtEnd);
					}
				}

				Brep em = null;
				Brep[] fd = Brep.CreateDevelopableLoft(h1,
					h2,
					!Curve.DoDirectionsMatch(h1, h2),
					false,
					100);

				if (fd.Length == 1)
				{
					em = fd[0];
				}

				if (em != null)
				{
					loft9.Add(em);
				}
			}

			this.DrawBreps(Color.LightBlue, loft9, StringTable2.GetString472());
			loft9.Sort((eg, ha) =>
			{
				var df = eg.GetBoundingBox(true);
				var dh = df.Center;
				var of = ha.GetBoundingBox(true);
				var oh = of.Center;
				return oh.X.CompareTo(dh.X);
			});

			Solids = new List<Brep>(loft9);

			if (ff10.Count == ff9.Count && ff10.Count == loft9.Count + 1)
			{
				for (int i = 0; i < ff9.Count - 1; i++)
				{
					Brep em = loft9[i];

					BrepSectionTool No = new BrepSectionTool(i == 0, i == loft9.Count - 1);

					var cs = em.ClosestPoint(ff9[i]);
					var cs2 = em.ClosestPoint(ff9[i + 1]);

					var cs009 = em.ClosestPoint(ff10[i]);
					var cs010 = em.ClosestPoint(ff10[i + 1]);

					No.InputBrep = em.DuplicateBrep();
					No.SnapCorners(cs009, cs010, cs, cs2);
					No.ApplyLayout(true, false);

					pts01.Add(No);
				}
			}

			return pts01;
		}

		/// <summary>
		/// 開口上下位置でわけ
		/// </summary>
		private List<Curve> SplitAtOpenings(List<Brep> nno,
			List<Point3d> nushio,
			out List<Curve> b1)
		{
			b1 = new List<Curve>();
			List<Curve> mz = new List<Curve>();
			List<Plane> ns3 = CreatePlanes(nushio);

			if (ns3.Count > 1)
			{
				ns3.RemoveAt(0);
			}

			if (ns3.Count > 1)
			{
				ns3.RemoveAt(ns3.Count - 1);
			}

			Brep[] joins = Brep.JoinBreps(nno, 0.1);

			if (joins.Length == 1)
			{
				Brep hoge1 = joins[0];

				for (int i = 0; i < ns3.Count; i++)
				{
					Curve[] curve1;
					Curve cc;
					Intersection.BrepPlane(hoge1, ns3[i], 0.01, out curve1, out var hoge3);

					cc = null;
					curve1 = Curve.JoinCurves(curve1);

					if (curve1.Length == 1)
					{
						cc = curve1[0];
					}

					if (cc != null)
					{
						mz.Add(cc);
					}
				}
			}

			List<int> kj = new List<int>(Flags);
			if (kj.Count > 0)
			{
				kj.RemoveAt(0);
			}

			List<Curve> ms = new List<Curve>();
			if (mz.Count <= kj.Count)
			{
				for (int i = 0; i < mz.Count; i++)
				{
					if (kj[i] == 1)
					{
						ms.Add(mz[i]);
					}
					else
					{
						b1.Add(mz[i]);
					}
				}
			}

			return ms;
		}

		private List<Curve> RebuildInterpolated(List<Curve> hl99)
		{
			int degree = 3;

			List<Curve> crvs = new List<Curve>();

			for (int i = 0; i < hl99.Count; i++)
			{
				PolylineCurve pc = new PolylineCurve(hl99[i].ToPolyline(0.001, 0.01, 1.0, 1000.0));

				List<Point3d> points = new List<Point3d>();

				for (int j = 0; j < pc.PointCount; j++)
				{
					points.Add(pc.Point(j));
				}

				crvs.Add(Curve.CreateInterpolatedCurve(points, degree));
			}

			return crvs;
		}

		private List<Plane> CreatePlanes(List<Point3d> flp)
		{
			List<Plane> lp = new List<Plane>();

			for (int i = 0; i < flp.Count; i++)
			{
				Point3d nPt = flp[i];
				Vector3d v = new Vector3d(1, 0, 0);
				Plane plRes = new Plane(nPt, v);
				lp.Add(plRes);
			}

			return lp;
		}

		private void LayoutMirroredPanels()
		{
			for (int j = 0; j < MirroredPanels.Count; j++)
			{
				MirroredPanels[j].UnrollAndFilter(0.01, 0.01, 0.001);
				MirroredPanels[j].LoadPoints(true, false);
				MirroredPanels[j].CreateSectionPlane();
			}

			double rt = 0;
			Vector3d l7 = new Vector3d(0, 1, 0);
			l7.Rotate(rt, new Vector3d(0, 0, 1));

			for (int i = 0; i < MirroredPanels.Count; i++)
			{
				BrepSectionTool ml = MirroredPanels[i];
				Vector3d ml_z = ml.LeftInnerPoint - ml.InnerStartPoint;
				double ml_ = this.SignedAngleBetweenXY(l7, ml_z);
				ml.RotateAbout(-ml_, ml.TopPoint);
			}

			//梁の始点をコア左側に合わせる
			if (MirroredPanels.Count > 0)
			{
				var fj = ReferencePoint + OriginPoint - MirroredPanels[0].LeftInnerPoint;
				fj.Z = 0;
				MirroredPanels[0].MoveBy(fj);
			}

			for (int a = 0; a < MirroredPanels.Count; a++)
			{
				BrepSectionTool ia = MirroredPanels[a];
				if (!ia.StartTrimmed)
				{
					Point3d gu = MirroredPanels[a].InnerStartPoint;
					Vector3d ma = MirroredPanels[a - 1].EndPoint - gu;
					ma = ma + new Vector3d(-20, 0, 0);
					ia.MoveBy(ma);
				}
			}

			Point3d kj = new Point3d(0, 0, 0);
			if (Panels.Count > 0)
			{
				kj = Panels[0].LeftInnerPoint + new Point3d(-10, 0, 0);
			}

			List<BrepSectionTool> njp = new List<BrepSectionTool>();
			Plane pk = new Plane(kj, Plane.WorldYZ.Normal);
			for (int i = 0; i < MirroredPanels.Count; i++)
			{
				BrepSectionTool dk = MirroredPanels[i].Clone();
				dk.TransformByPlane(pk);
				njp.Add(dk);
			}

			MirroredPanels.AddRange(njp);

			//カラー付け
			for (int i = 0; i < MirroredPanels.Count; i++)
			{
				this.DrawBrep(Color.White, MirroredPanels[i].OutputBrep, StringTable2.GetString472());
			}
		}
	}
}
