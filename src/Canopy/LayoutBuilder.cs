/*
 * Builds lofted surface panels from a base curve, a cap curve and matching lists of rail points,
 * then lays the panels out, mirrors them and passes wall geometry to a splitter. Callers fill
 * StartCurve, EndCurve, BasePoints, TargetPoints and the other public inputs, then call Generate.
 * Generate runs Build with panel preparation and then follows one of two layout paths, chosen by
 * its flag. Build copies the inputs into working fields, splits BaseCurve at the rail points and
 * lofts each piece against a rail line. It then pulls guide, seam and projected pattern curves
 * onto each panel. Panels, GuideCurves, SeamCurves, Bounds and Output are shared state, so each
 * later step reads what an earlier step stored.
 */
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

	/// <summary>
	/// Build and Generate reset only part of this state. Flags, SourceCurves, PolylineCurves and
	/// the scale settings are kept between runs on the same instance.
	/// </summary>
	public class LayoutBuilder : CurveHelper
	{
		/// <summary>
		/// LoadInput copies this into BaseCurve. A null curve or one of zero length marks the run
		/// invalid.
		/// </summary>
		public Curve StartCurve;
		public Point3d CurrentPoint;
		public Curve BaseCurve;
		/// <summary>
		/// LoadInput copies this into CapCurve. It must be non-null for a run to count as valid.
		/// </summary>
		public Curve EndCurve;
		/// <summary>
		/// Cutter that ExtendAndTrim uses, only on the loft of the last rail line.
		/// </summary>
		public Curve CapCurve;
		/// <summary>
		/// LoadInput sets this on every Build. When it is false, Build skips all geometry and only
		/// recomputes Spacing from whatever Breps already holds.
		/// </summary>
		private bool inputValid;

		/// <summary>
		/// Lofted surfaces from the current Build. ComputeArea sums them and SplitAtOpenings joins
		/// them.
		/// </summary>
		public List<Brep> Breps = new List<Brep>();
		/// <summary>
		/// Input rail points. The list must be non-empty and match TargetPoints in count before
		/// LoadInput accepts the run.
		/// </summary>
		public List<Point3d> BasePoints = new List<Point3d>();
		public List<Point3d> TargetPoints = new List<Point3d>();
		/// <summary>
		/// Working copy of BasePoints. Each consecutive pair gives one rail line, and each point
		/// from the second on gives one split parameter and one cutting plane.
		/// </summary>
		public List<Point3d> RailPoints = new List<Point3d>();
		/// <summary>
		/// Copy of TargetPoints. Only its first entry is read, into CurrentPoint.
		/// </summary>
		public List<Point3d> RailTargets = new List<Point3d>();
		public List<LineCurve> Segments = new List<LineCurve>();
		public List<Curve> SplitCurves = new List<Curve>();
		/// <summary>
		/// Per-rail-point flags. In SplitAtOpenings a value of 1 marks a section as a guide and any
		/// other value marks it as a seam. BuildClosingCurve uses the position of the last 1.
		/// </summary>
		public List<int> Flags = new List<int>();

		/// <summary>
		/// Each curve is extruded to a depth of 3000 and intersected with every panel brep, which
		/// gives FlangeCurves.
		/// </summary>
		public List<Curve> SourceCurves { get; set; } = new List<Curve>();

		/// <summary>
		/// Each polyline is broken into segments that are projected like SourceCurves. Only the
		/// first user-string key is copied onto the segments.
		/// </summary>
		public List<PolylineCurve> PolylineCurves { get; set; } = new List<PolylineCurve>();

		/// <summary>
		/// Target in XY for the first panel's LeftInnerPoint after layout. The Z part of the offset
		/// is dropped.
		/// </summary>
		public Point3d ReferencePoint { get; set; } = new Point3d(0, 3000, 0);

		/// <summary>
		/// BuildWalls sets this to the box around the wall breps and their mirror images.
		/// LayoutPanels uses its Min.X to keep panels on the negative-X side of the walls.
		/// </summary>
		public BoundingBox Bounds { get; private set; } = BoundingBox.Empty;

		/// <summary>
		/// LayoutMirroredPanels adds this to ReferencePoint to place the first mirrored panel.
		/// </summary>
		public Point3d OriginPoint { get; private set; } = new Point3d(-180, 558900, 0);

		/// <summary>
		/// Doubled total loft area divided by one million and rounded to three places; see
		/// ComputeArea.
		/// </summary>
		public double Spacing { get; set; }

		public List<BrepSectionTool> Panels { get; private set; } = new List<BrepSectionTool>();

		/// <summary>
		/// BuildOutput sets this to null first and leaves it null when any input group is missing.
		/// </summary>
		public CanopyModel Output { get; private set; }
		public CanopyModel CanopyCanvasContext() => Output;

		/// <summary>
		/// Filled only when Generate runs with noRun set to true.
		/// </summary>
		public List<BrepSectionTool> MirroredPanels { get; private set; } = new List<BrepSectionTool>();

		public List<Curve> GuideCurves { get; private set; } = new List<Curve>();

		public List<Curve> SeamCurves { get; private set; } = new List<Curve>();

		public List<Curve> FlangeCurves { get; private set; } = new List<Curve>();

		public List<Brep> Solids { get; private set; } = new List<Brep>();

		/// <summary>
		/// Appended as the last loft curve in BuildLoftedPanels when it is not null.
		/// </summary>
		public Curve ClosingCurve { get; private set; }

		public bool IsClosed { get; set; }

		/// <summary>
		/// When true, Build replaces the rail lines with a reversed copy of CurveSequence, so
		/// CurveSequence must be set first.
		/// </summary>
		public bool IsFlipped { get; internal set; }

		public List<Curve> CurveSequence { get; internal set; }

		/// <summary>
		/// AttachSamplePoints reads this without a null check, so it must be set, for example
		/// through ExtraPoints, before Build runs.
		/// </summary>
		public List<Point3d> SamplePoints { get; internal set; }
		public void ExtraPoints(List<Point3d> e) => SamplePoints = e;

		/// <summary>
		/// Read only when it holds more than two values. The first three become the splitter's seed
		/// spacing, minimum length and edge offset.
		/// </summary>
		public List<double> Parameters { get; set; } = new List<double>();

		/// <summary>
		/// FirstScale, SecondScale and ThirdScale go to the splitter's MaxLength, Margin and Scale
		/// without change.
		/// </summary>
		public double FirstScale { get; set; }

		public double SecondScale { get; set; }

		public double ThirdScale { get; set; }

		/// <summary>
		/// Passed to the splitter as SeedCount.
		/// </summary>
		public int Divisions { get; set; }

		public LayoutBuilder()
		{
		}

		public LayoutBuilder(List<int> flags)
		{
			// The flags are copied, so later changes to the caller's list do not reach this
			// builder.
			Flags = new List<int>(flags);
		}

		/// <summary>
		/// Returns true in every case. A rejected input shows up only as empty Panels and Breps.
		/// With preparePanels set, corners are aligned and guide, seam and flange curves are pulled
		/// onto each panel.
		/// </summary>
		public bool Build(bool preparePanels = false)
		{
			LoadInput();
			// Runs after LoadInput because it reads RailPoints, which LoadInput refreshes.
			BuildClosingCurve();
			if (inputValid)
			{
				if (RailPoints.Count != 0 && RailTargets.Count == RailPoints.Count)
				{
					CurrentPoint = RailTargets[0];
				}

				// With N rail points, up to N pieces come back, one more than the number of split
				// parameters that were found.
				List<Curve> baseSegments = SplitBaseCurve();

				List<Curve> cuts = new List<Curve>();
				List<Curve> shellCurves = new List<Curve>();
				// Turns N pieces into N-1 cuts by skipping the second-to-last piece and joining it
				// onto the last. For example, pieces p0 to p3 give p0, p1 and join(p3, p2). A
				// single piece is passed through as it is. If the join fails to connect, every
				// resulting curve is added.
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

				// Each rail line runs from point i back to point i-1. N points give N-1 lines.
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

				// Both branches give the smaller of the two counts, so any extra rail lines or
				// cuts are left out.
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
					// The last-panel flag compares against shellCurves. When there are fewer cuts
					// than rail lines, no panel gets that flag.
					BrepSectionTool section = new BrepSectionTool(i == 0, i == shellCurves.Count - 1);

					var skinCurve = new List<Curve>();
					var sc = shellCurves[i].DuplicateCurve();
					var cc = cuts[i].DuplicateCurve();
					// Reversing the cut to match the rail direction keeps the two loft sections
					// running the same way, so the loft does not twist.
					if (!Curve.DoDirectionsMatch(sc, cc))
					{
						cc.Reverse();
					}

					skinCurve.Add(sc);
					skinCurve.Add(cc);
					// Normal loft, not closed, with both sections rebuilt to 50 control points.
					var loft = new List<Brep>(Brep.CreateFromLoftRebuild(skinCurve, Point3d.Unset, Point3d.Unset, LoftType.Normal, false, 50));

					//間の面処理
					if (i == shellCurves.Count - 1)
					{
						// Only the loft of the last rail line is extended and trimmed against
						// CapCurve.
						var finalLoft = ExtendAndTrim(CapCurve, loft);
						Breps.AddRange(finalLoft);
						if (finalLoft.Count == 1)
						{
							// InputBrep is set only when exactly one brep results. Panels without
							// one are skipped by the later pull, projection and sample-point
							// steps.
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

				// Matches SamplePoints to panels. This runs before the guide and flange curves are
				// built, but it only reads the panel breps.
				AttachSamplePoints(Panels, SamplePoints);

				//開口の追加
				GuideCurves = SplitAtOpenings(Breps, RailPoints, out var cutter);
				// SplitAtOpenings cuts the joined lofts with rail-point planes. Sections flagged 1
				// come back as guides and the rest come back through the out list as seams.
				SeamCurves = cutter;

				// Flanges are the projections of SourceCurves and PolylineCurves onto every panel
				// that has an InputBrep.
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

			// This also runs when the input was rejected, and then reuses the Breps from an
			// earlier run.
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
			// The plane is lowered by half of the 3000 depth, and the same depth is passed to
			// every extrusion.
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

		/// <summary>
		/// For each curve, appends to res every intersection with brep longer than 1.5. Each one is
		/// pulled onto face 0, rebuilt and tagged with the source curve's two user strings where
		/// they exist.
		/// </summary>
		private static void ProjectCurvesOntoBrep(List<Curve> res, Plane pl, double depth, List<Curve> curves, Brep brep)
		{
			for (int j = 0; j < curves.Count; j++)
			{
				var curve = curves[j].DuplicateCurve();
				string t = curve.GetUserString(StringTable2.GetString418());
				string t2 = curve.GetUserString(StringTable2.GetString497());
				var extrusion = Extrusion.Create(curve, pl, depth, false).ToBrep();
				// Intersection tolerance is 0.01. A curve that misses the brep adds nothing.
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

					// Pulling uses only the first face, so intersections lying on other faces can
					// return nothing and are dropped.
					var pulled = intersection.PullToBrepFace(brep.Faces[0], 0.001);
					if (pulled.Length == 0)
					{
						continue;
					}

					// Rebuilt to 100 control points at degree 3, preserving end tangents.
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
			// Each polyline is split into its segments, and the polyline's first-key string is
			// copied onto every segment. The segments then go through ProjectCurvesOntoBrep
			// against this brep.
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
			// Each point is tested against every panel and kept when the squared distance to the
			// panel's closest point is under 10, which is a distance under about 3.16. For
			// example, 3 units gives 9 and is kept, while 3.2 gives 10.24 and is not. A point near
			// several panels is added to each of them.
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

			// AddPoints runs only for panels that collected points and passes each panel's own
			// selectedPointsKey.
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
			// Panel 0 picks its two rail corners from the first two rail points, with fallbacks
			// for nearly coincident corners. Every other panel orders the corners by Y alone.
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
					// Compares the rail line's end with RailPoints[1] in Y to decide which corner
					// comes first and in which order the cut's ends go.
					if (shellCurve.PointAtEnd.Y < RailPoints[1].Y)
					{
						EL = RailPoints[1];
						EL2 = shellCurve.PointAtEnd;
						opL = cutCurve.PointAtStart;
						opL2 = cutCurve.PointAtEnd;
					}
					else
					{
						// This branch also calls SnapCorners once with the raw corners before the
						// adjusted call further down.
						section.SnapCorners(shellCurve.PointAtEnd, RailPoints[1], cutCurve.PointAtEnd, cutCurve.PointAtStart);
						EL = shellCurve.PointAtEnd;
						EL2 = RailPoints[1];
						opL = cutCurve.PointAtEnd;
						opL2 = cutCurve.PointAtStart;
					}

					//例外の時＋Yの最大値の小さいライン
					if (EL.DistanceToSquared(EL2) < 0.1)
					{
						// When the chosen corners nearly coincide (squared distance under 0.1),
						// they are replaced by the first two rail points, ordered by the same Y
						// test.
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
						// If the corners are still within a squared distance of 10, the rail
						// line's own ends are used, with the lower X first.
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
						// Swaps the corners so EL has the smaller X. For example, X values of 50
						// and 20 end up as 20 and 50.
						Point3d SWAP = EL2;
						EL2 = EL;
						EL = SWAP;
					}

					section.SnapCorners(EL, EL2, opL, opL2);

					return;
				}
				else
				{
					// Panel 0 needs at least two rail points. With fewer, this throws.
					throw new Exception(StringTable2.GetString498());
				}
			}
			else
			{
				// The rail end with the higher Y is passed first. The cut's ends follow the same
				// start and end choice, which is valid because the cut was reversed to match the
				// rail line.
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

		/// <summary>
		/// Sums the brep areas, doubles the sum and scales it by one million. For example, 300000
		/// and 200000 give 1000000 after doubling, which returns 1.0.
		/// </summary>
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

		/// <summary>
		/// Extends face 0 of each brep by 500 at the north side and at the south side separately.
		/// It keeps whichever result has the higher box-centre Y, with south winning a tie, and
		/// then trims it with cutter. The extended brep also replaces the entry in the caller's
		/// list.
		/// </summary>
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

				// Breps without faces skip the extension and go straight to trimming.
				Brep br = TrimBrepWithCurveAlongY(breps[i], cutter);
				trimmed.Add(br);
			}

			return trimmed;
		}

		/// <summary>
		/// For each rail point after the first, finds the parameter on BaseCurve straight above or
		/// below that point, and then splits BaseCurve at all of the parameters found.
		/// </summary>
		private List<Curve> SplitBaseCurve()
		{
			List<Curve> pieces = new List<Curve>();
			List<double> splitParams = new List<double>();
			for (int i = 0; i < RailPoints.Count; i++)
			{
				if (i != 0)
				{
					Point3d onCurve = new Point3d(RailPoints[i]);
					// Projecting BaseCurve onto the horizontal plane through the point lets the
					// closest-point search work in plan only.
					var projection = Transform.PlanarProjection(new Plane(RailPoints[i], new Vector3d(0, 0, 1)));
					var flatCurve = BaseCurve.DuplicateCurve();
					flatCurve.Transform(projection);
					flatCurve.ClosestPoint(RailPoints[i], out double param);
					onCurve = flatCurve.PointAt(param);

					var up = new Vector3d(0.0, 0.0, 1.0);
					var hit = IntersectCurveWithRay(BaseCurve, onCurve, up, 1);
					// A hit whose X is -100000 counts as a miss, so no split parameter is added
					// for that rail point.
					if (hit.X != -100000)
					{
						BaseCurve.ClosestPoint(hit, out double splitParam);
						splitParams.Add(splitParam);
					}
				}
			}

			var splitCurves = BaseCurve.Split(splitParams);
			pieces.AddRange(splitCurves);
			// The pieces are also kept in SplitCurves.
			SplitCurves = pieces;
			return pieces;
		}

		private void LoadInput()
		{
			// All four inputs must be present and the two point lists must have equal, non-zero
			// counts. On failure the working fields keep their earlier values.
			if (BasePoints.Count != 0 && TargetPoints.Count == BasePoints.Count && StartCurve != null && EndCurve != null)
			{
				if (StartCurve.GetLength() != 0)
				{
					inputValid = true;
					// Lists and curves are copied, so later work never changes the caller's
					// inputs.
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

		/// <summary>
		/// noRun set to true also sets IsClosed and takes the lofted path built from guides and
		/// seams. Otherwise the panels from Build are laid out, with an optional thickness.
		/// </summary>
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
				// Swaps the two points so LeftPoint always has the higher Y.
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

			// Theta is zero, so v stays (-1, 0, 0).
			double Theta = 0;
			Vector3d v = new Vector3d(-1, 0, 0);
			v.Rotate(Theta, new Vector3d(0, 0, 1));
			for (int j = 0; j < Panels.Count; j++)
			{
				BrepSectionTool panel = Panels[j];
				Vector3d direction;
				// The last panel is rotated about EndPoint using the RightInnerPoint direction.
				// All other panels are rotated about InnerStartPoint using the LeftInnerPoint
				// direction. Each is turned by the negated signed angle from v.
				if (j == Panels.Count - 1)
				{
					direction = panel.RightInnerPoint - panel.EndPoint;
					double angle = this.SignedAngleBetweenXY(v, direction);
					panel.RotateAbout(-angle, panel.EndPoint);
				}
				else
				{
					direction = panel.LeftInnerPoint - panel.InnerStartPoint;
					double angle = this.SignedAngleBetweenXY(v, direction);
					panel.RotateAbout(-angle, panel.InnerStartPoint);
				}
			}

			//梁の始点をコア左側に合わせる
			if (Panels.Count > 0)
			{
				// Moves the first panel in XY so its LeftInnerPoint lands on ReferencePoint.
				var offset = ReferencePoint - Panels[0].LeftInnerPoint;
				offset.Z = 0;
				Panels[0].MoveBy(offset);
			}

			for (int a = 0; a < Panels.Count; a++)
			{
				BrepSectionTool panel = Panels[a];
				// Chains each panel that is not start-trimmed so its EndPoint meets the previous
				// panel's InnerStartPoint, plus 100 in Y. This reads Panels[a - 1], so it relies
				// on panel 0 being start-trimmed.
				if (!panel.StartTrimmed)
				{
					Point3d end = Panels[a].EndPoint;
					Vector3d shift = Panels[a - 1].InnerStartPoint - end;
					shift = shift + new Vector3d(0, 100, 0);
					panel.MoveBy(shift);
				}
			}

			// Shifts every panel in Y so the top of their combined box sits at the given value.
			// For example, a Max.Y of 850 with a thickness of 1000 moves everything by +150.
			// Panels without an OutputBrep are still moved but do not count toward the box.
			if (!double.IsNaN(custom190thickness) && Panels.Count > 0)
			{
				//厚み190を除外した厚みを足す
				BoundingBox totalBox = BoundingBox.Empty;
				foreach (var panel in Panels)
				{
					if (panel.OutputBrep != null)
					{
						totalBox.Union(panel.OutputBrep.GetBoundingBox(true));
					}
				}

				if (totalBox.IsValid)
				{
					var move = new Vector3d(0, custom190thickness - totalBox.Max.Y, 0);
					foreach (var panel in Panels)
					{
						panel.MoveBy(move);
					}
				}
			}

			// Runs before mirroring, so the walls and Output see only the unmirrored panels.
			BuildWalls();

			//リバース梁の追加
			Point3d mirrorOrigin = new Point3d(0, 0, 0);
			if (Panels.Count > 0)
			{
				mirrorOrigin = Panels[0].LeftInnerPoint;
			}

			List<BrepSectionTool> mirrored = new List<BrepSectionTool>();
			// The plane's normal is the X axis, so each copy is reflected across the line X equal
			// to the first panel's LeftInnerPoint.X.
			Plane mirrorPlane = new Plane(mirrorOrigin, Plane.WorldYZ.Normal);
			for (int i = 0; i < Panels.Count; i++)
			{
				BrepSectionTool copy = Panels[i].Clone();
				copy.TransformByPlane(mirrorPlane);
				mirrored.Add(copy);
			}

			// Panels now holds the originals followed by their mirrored copies, which doubles its
			// count.
			Panels.AddRange(mirrored);

			//x方向でX = 0以前に始点が行ってしまうのを防ぐ処理
			if (Bounds.IsValid)
			{
				BoundingBox panelsBox = BoundingBox.Empty;
				foreach (var panel in Panels)
				{
					if (panel.OutputBrep != null)
					{
						panelsBox.Union(panel.OutputBrep.GetBoundingBox(true));
					}
				}

				if (panelsBox.IsValid)
				{
					if (panelsBox.Max.X > Bounds.Min.X)
					{
						var xShift = new Vector3d(Bounds.Min.X - panelsBox.Max.X - 500.0, 0, 0);
						foreach (var panel in Panels)
						{
							panel.MoveBy(xShift);
						}
					}
				}
			}

			//カラー付け
			for (int i = 0; i < Panels.Count; i++)
			{
				// Each panel's brep, top edges, result curves and selected points are drawn in
				// four colours under the same string key.
				this.DrawBrep(Color.White, Panels[i].OutputBrep, StringTable2.GetString472());
				this.DrawBreps(Color.Red, Panels[i].TopEdges, StringTable2.GetString472());
				this.DrawBreps(Color.Green, Panels[i].ResultCurves, StringTable2.GetString472());
				this.DrawBreps(Color.Magenta, Panels[i].SelectedPoints, StringTable2.GetString472());
			}
		}

		/// <summary>
		/// Builds wall faces from the laid-out panels and collects their joined breps, points and
		/// naked edges. It then fills Output from the unmirrored walls, mirrors everything across
		/// the X normal at the walls' origin, sets Bounds, draws the result and splits it.
		/// </summary>
		private void BuildWalls()
		{
			FaceBuilder faceBuilder = new FaceBuilder(Panels, GuideCurves.Count);
			List<CurveNetworkBuilder> networks = new List<CurveNetworkBuilder>();
			faceBuilder.BuildFaces();
			networks.AddRange(faceBuilder.Shells);

			List<Brep> wallBreps = new List<Brep>();
			List<Point3d> wallPoints = new List<Point3d>();
			List<Curve> edgeCurves = new List<Curve>();
			for (int ii = 0; ii < networks.Count; ii++)
			{
				wallBreps.AddRange(networks[ii].JoinedBreps);
				if (networks[ii].Points.Count > 0)
				{
					wallPoints.AddRange(networks[ii].Points);
				}

				// Naked edges are collected only from networks whose Curves list is non-empty.
				if (networks[ii].Curves.Count > 0)
				{
					edgeCurves.AddRange(networks[ii].NakedEdges);
				}
			}

			// The origin is the minimum corner of the first wall brep's box, or the world origin
			// when there are no walls. Output and every mirror use it.
			Point3d origin = wallBreps.Count > 0 ? wallBreps[0].GetBoundingBox(true).PointAt(0, 0, 0) : Point3d.Origin;
			BuildOutput(wallBreps, edgeCurves, origin);

			//右側の追加
			var mirroredBreps = new List<Brep>();
			for (int a = 0; a < wallBreps.Count; a++)
			{
				var mirroredBrep = wallBreps[a].DuplicateBrep();
				var mirror = Transform.Mirror(origin, new Vector3d(1, 0, 0));
				mirroredBrep.Transform(mirror);
				mirroredBreps.Add(mirroredBrep);
			}

			var mirrorPoints = new List<Point3d>();
			for (int a = 0; a < wallPoints.Count; a++)
			{
				var mirror = Transform.Mirror(origin, new Vector3d(1, 0, 0));
				var point = wallPoints[a];
				point.Transform(mirror);
				mirrorPoints.Add(point);
			}

			wallBreps.AddRange(mirroredBreps);
			wallPoints.AddRange(mirrorPoints);

			var wallTotalBBox = BoundingBox.Empty;
			foreach (var item in wallBreps)
			{
				wallTotalBBox.Union(item.GetBoundingBox(true));
			}

			// Bounds covers both the walls and their mirrored copies.
			Bounds = wallTotalBBox;

			//mirrorcurveも作る
			var mirroredCurves = new List<Curve>();
			for (int a = 0; a < edgeCurves.Count; a++)
			{
				var mirror = Transform.Mirror(origin, new Vector3d(1, 0, 0));
				var mirroredCurve = edgeCurves[a].DuplicateCurve();
				mirroredCurve.Transform(mirror);
				mirroredCurves.Add(mirroredCurve);
			}

			edgeCurves.AddRange(mirroredCurves);


			this.DrawBreps(Color.AliceBlue, wallBreps, StringTable2.GetString472());
			this.DrawBreps(Color.Blue, wallPoints, StringTable2.GetString472());

			// Edges are blue unless they carry a first-key label, in which case LabelToColor picks
			// the colour.
			for (int ii = 0; ii < edgeCurves.Count; ii++)
			{
				Color color = Color.Blue;
				string label = edgeCurves[ii].GetUserString(StringTable2.GetString418());
				if (label != null)
				{
					color = LabelToColor(label);
				}

				DrawCurve(color, edgeCurves[ii], StringTable2.GetString472());
			}

			//壁線
			var cutCurves = new List<Curve>(edgeCurves);
			// Cutters are the edges and their mirrors, plus the canvas curves, which
			// BuildCanvasCurves has already mirrored.
			cutCurves.AddRange(BuildCanvasCurves(origin));

			//コアを紋切り型処理
			SplitPanels(wallBreps, wallPoints, cutCurves);
		}

		/// <summary>
		/// コアを紋切り型処理
		/// </summary>
		/// <param name="inputCurves">開口部生成線</param>
		/// <param name="origin">中央基準線</param>
		private void BuildOutput(List<Brep> inputBreps, List<Curve> inputCurves, Point3d origin)
		{
			//リセット
			Output = null;

			//入力材料不足エラー
			if (inputBreps == null || inputBreps.Count == 0)
			{
				// Output stays null when there are no wall breps or no edge curves.
				return;
			}

			if (inputCurves == null || inputCurves.Count == 0)
			{
				return;
			}

			// Edges are grouped by the value of their second user-string key against three table
			// values. If any group is empty, Output stays null.
			var sideCurves = FilterByKey(inputCurves, StringTable2.GetString499());
			var topCurves = FilterByKey(inputCurves, StringTable2.GetString500());
			var bottomCurves = FilterByKey(inputCurves, StringTable2.GetString501());

			if (sideCurves.Count == 0 || topCurves.Count == 0 || bottomCurves.Count == 0)
			{
				return;
			}

			// Frame through the wall origin with an X normal, the same normal the mirrors use.
			Plane originTarget = new Plane(origin, new Vector3d(1, 0, 0));
			CanopyModel model = new CanopyModel
			{
				SideCurves = sideCurves,
				TopCurves = topCurves,
				BottomCurves = bottomCurves,
			};
			// Only non-null breps are copied in.
			model.Surfaces = inputBreps.Select((brep) => brep?.DuplicateBrep()).Where((copy) => copy != null)
				.ToList();
			model.Frame = originTarget;
			Output = model;
			FillOutput(Output);
		}

		private void FillOutput(CanopyModel model)
		{
			//エレメントから入力を復帰
			foreach (BrepSectionTool panel in Panels)
			{
				// Per panel, InputBrep goes to Patches, LeftCurve to LeftCurves and BottomCurve to
				// RightCurves. A marker is added only when both the brep and LeftCurve exist. All
				// of them are copies.
				if (panel != null)
				{
					if (panel.InputBrep != null)
					{
						model.Patches.Add(panel.InputBrep.DuplicateBrep());
					}

					if (panel.LeftCurve != null)
					{
						model.LeftCurves.Add(panel.LeftCurve.DuplicateCurve());
					}

					if (panel.BottomCurve != null)
					{
						model.RightCurves.Add(panel.BottomCurve.DuplicateCurve());
					}

					if (panel.InputBrep != null && panel.LeftCurve != null)
					{
						model.Markers.Add(new CanopyModel.Marker { Patch = panel.InputBrep.DuplicateBrep(), Guide = panel.LeftCurve.DuplicateCurve()});
					}
				}
			}

			if (Panels.Count > 0)
			{
				// The anchor is the first panel's LeftPoint after layout.
				model.Anchor = Panels[0].LeftPoint;
			}
		}

		/// <summary>
		/// アウトプット形状から壁用のSTPを帰す
		/// </summary>
		private List<Curve> BuildCanvasCurves(Point3d newOrigin)
		{
			List<Curve> res = new List<Curve>();
			var model = Output;
			// Returns nothing until BuildOutput has produced a model that reports itself complete.
			if (model == null || !model.IsComplete())
			{
				return res;
			}

			CanopyCanvas canvas = new CanopyCanvas();
			if (canvas.Curves().Count == 0)
			{
				return res;
			}

			int columnTimesCount = 0;
			int wallTimesCount = 0;
			var mirror = Transform.Mirror(newOrigin, new Vector3d(1, 0, 0));
			foreach (var profile in canvas.Curves())
			{
				// Each profile that yields a curve adds it and its mirror across newOrigin. Both
				// are tagged with the profile's ArgbLabel under the first key and counted by
				// whether the profile has a preset name.
				var curveTo = canvas.BuildCurve(profile, model);
				if (curveTo != null)
				{
					string userString = profile.ArgbLabel;
					curveTo.SetUserString(StringTable2.GetString418(), userString);
					res.Add(curveTo);

					var mirrorC = curveTo.DuplicateCurve();
					mirrorC.Transform(mirror);
					mirrorC.SetUserString(StringTable2.GetString418(), userString);
					res.Add(mirrorC);

					if (profile.HasPresetName)
					{
						columnTimesCount++;
					}
					else
					{
						wallTimesCount++;
					}
				}
			}

			// Writes the two counts to the command line between table strings.
			RhinoApp.WriteLine($"{StringTable2.GetString502()}{columnTimesCount}{StringTable2.GetString503()}{wallTimesCount}{StringTable2.GetString504()}");
			return res;
		}

		private static List<Curve> FilterByKey(List<Curve> curves, string key)
		{
			// Null curves are skipped, and the matches are returned as copies.
			return curves.Where(curve => curve != null && curve.GetUserString(StringTable2.GetString497()) == key)
				.Select((curve) => curve.DuplicateCurve()).ToList();
		}

		/// <summary>
		/// 開口処理
		/// </summary>
		private void SplitPanels(
			List<Brep> breps,
			List<Point3d> seedPoints,
			List<Curve> curves)
		{
			PanelSplitter splitter = new PanelSplitter(breps, seedPoints, curves);
			splitter.SeedCount = Divisions;
			// With three or more Parameters the first three are used. Otherwise the defaults are
			// 20, 5 and 10.
			if (Parameters.Count > 2)
			{
				splitter.SeedSpacing = Parameters[0];
				splitter.MinLength = Parameters[1];
				splitter.EdgeOffset = Parameters[2];
			}
			else
			{
				splitter.SeedSpacing = 20;
				splitter.MinLength = 5;
				splitter.EdgeOffset = 10;
			}

			splitter.MaxLength = FirstScale;
			splitter.Margin = SecondScale;
			splitter.Scale = ThirdScale;
			// Run is called only after every setting has been assigned.
			splitter.Run();
		}

		private void BuildClosingCurve()
		{
			if (Flags.Count > 0)
			{
				// Finds the last index flagged 1 and takes that many trailing rail points: the
				// flags after it, plus two. For example, flags [0,1,0,1,0,0] give an index of 3
				// and 6-4+2 = 4 points. With no 1 at all, the count is Flags.Count+2.
				int lastOpening = -1;

				for (int i = 0; i < Flags.Count; i++)
				{
					if (Flags[i] == 1)
					{
						lastOpening = i;
					}
				}

				int tailCount = Flags.Count - (lastOpening + 1) + 2;

				List<Point3d> tailPoints = new List<Point3d>();

				// Points are taken only when RailPoints has more entries than tailCount.
				if (RailPoints.Count > tailCount)
				{
					for (int i = 0; i < tailCount; i++)
					{
						tailPoints.Add(RailPoints[RailPoints.Count - tailCount + i]);
					}
				}

				if (tailPoints.Count < 0)
				{
					Curve cv = Curve.CreateInterpolatedCurve(tailPoints, 7);
					ClosingCurve = cv.DuplicateCurve();
				}
			}
		}

		/// <summary>
		/// sweep2連結側の場合 使用中
		/// </summary>
		private List<BrepSectionTool> BuildLoftedPanels(List<Curve> guideCurves, List<Curve> seamCurves)
		{
			List<BrepSectionTool> panels = new List<BrepSectionTool>();
			List<Brep> lofts = new List<Brep>();
			List<Point3d> upperPoints = new List<Point3d>();
			List<Point3d> lowerPoints = new List<Point3d>();

			// Every guide is turned into a polyline and re-interpolated at degree 3 before
			// lofting.
			List<Curve> curves = RebuildInterpolated(guideCurves);

			this.DrawBreps(Color.Red, curves, StringTable2.GetString472());

			//始点側と終点側の継ぎ目
			curves.Insert(0, BaseCurve);
			// BaseCurve goes first and ClosingCurve, when set, goes last, so the lofts run from
			// the base across each guide.
			if (ClosingCurve != null)
			{
				curves.Add(ClosingCurve);
			}

			// 下層
			for (int i = 0; i < curves.Count - 1; i++)
			{
				Curve h1 = curves[i];
				Curve h2 = curves[i + 1];

				// Both curves of the pair are rebuilt to 100 control points at their own degree.
				h1 = h1.ToNurbsCurve();
				h1 = h1.Rebuild(100, h1.Degree, true);
				h2 = h2.ToNurbsCurve();
				h2 = h2.Rebuild(100, h2.Degree, true);

				Point3d ptS = new Point3d();
				Point3d ptE = new Point3d();

				// The end with the larger Y goes to upperPoints and the other to lowerPoints. The
				// last pair also adds h2's ends, so N curves give N points in each list.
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

				upperPoints.Add(ptS);
				lowerPoints.Add(ptE);

				if (i == curves.Count - 2)
				{
					if (h2.PointAtEnd.Y > h2.PointAtStart.Y)
					{
						upperPoints.Add(h2.PointAtEnd);
						lowerPoints.Add(h2.PointAtStart);
					}
					else
					{
						upperPoints.Add(h2.PointAtStart);
						lowerPoints.Add(h2.PointAtEnd);
					}
				}

				Brep loft = null;
				// Developable loft, reversed when the two directions differ. Only pairs that give
				// exactly one brep are kept.
				Brep[] created = Brep.CreateDevelopableLoft(h1,
					h2,
					!Curve.DoDirectionsMatch(h1, h2),
					false,
					100);

				if (created.Length == 1)
				{
					loft = created[0];
				}

				if (loft != null)
				{
					lofts.Add(loft);
				}
			}

			this.DrawBreps(Color.LightBlue, lofts, StringTable2.GetString472());
			// Orders the lofts by box-centre X, largest first.
			lofts.Sort((a, b) =>
			{
				var boxA = a.GetBoundingBox(true);
				var centerA = boxA.Center;
				var boxB = b.GetBoundingBox(true);
				var centerB = boxB.Center;
				return centerB.X.CompareTo(centerA.X);
			});

			Solids = new List<Brep>(lofts);

			// Panels are built only when every pair lofted, meaning there is one more point than
			// there are lofts. Otherwise the list is returned empty.
			if (lowerPoints.Count == upperPoints.Count && lowerPoints.Count == lofts.Count + 1)
			{
				for (int i = 0; i < upperPoints.Count - 1; i++)
				{
					Brep loft = lofts[i];

					BrepSectionTool section = new BrepSectionTool(i == 0, i == lofts.Count - 1);

					var upperStart = loft.ClosestPoint(upperPoints[i]);
					var upperEnd = loft.ClosestPoint(upperPoints[i + 1]);

					var lowerStart = loft.ClosestPoint(lowerPoints[i]);
					var lowerEnd = loft.ClosestPoint(lowerPoints[i + 1]);

					section.InputBrep = loft.DuplicateBrep();
					// The corners are the loft's closest points to the lower pair and then the
					// upper pair.
					section.SnapCorners(lowerStart, lowerEnd, upperStart, upperEnd);
					section.ApplyLayout(true, false);

					panels.Add(section);
				}
			}

			return panels;
		}

		/// <summary>
		/// 開口上下位置でわけ
		/// </summary>
		private List<Curve> SplitAtOpenings(List<Brep> breps,
			List<Point3d> points,
			out List<Curve> seams)
		{
			// Cuts the joined lofts with X-normal planes through the inner rail points. The first
			// and last planes are dropped while more than one remains.
			seams = new List<Curve>();
			List<Curve> sections = new List<Curve>();
			List<Plane> planes = CreatePlanes(points);

			if (planes.Count > 1)
			{
				planes.RemoveAt(0);
			}

			if (planes.Count > 1)
			{
				planes.RemoveAt(planes.Count - 1);
			}

			Brep[] joins = Brep.JoinBreps(breps, 0.1);

			// Sections come only from a single joined brep. A section is kept only when its
			// intersection joins into one curve.
			if (joins.Length == 1)
			{
				Brep joined = joins[0];

				for (int i = 0; i < planes.Count; i++)
				{
					Curve[] curve1;
					Curve cc;
					Intersection.BrepPlane(joined, planes[i], 0.01, out curve1, out var intersectionPoints);

					cc = null;
					curve1 = Curve.JoinCurves(curve1);

					if (curve1.Length == 1)
					{
						cc = curve1[0];
					}

					if (cc != null)
					{
						sections.Add(cc);
					}
				}
			}

			// After the first flag is dropped, flags[k] belongs to the same rail point as section
			// k. For example, section 0 comes from RailPoints[1] and reads Flags[1]. This holds
			// only if no section was skipped.
			List<int> flags = new List<int>(Flags);
			if (flags.Count > 0)
			{
				flags.RemoveAt(0);
			}

			List<Curve> guides = new List<Curve>();
			// When there are more sections than flags, nothing is sorted and both lists stay
			// empty.
			if (sections.Count <= flags.Count)
			{
				for (int i = 0; i < sections.Count; i++)
				{
					if (flags[i] == 1)
					{
						guides.Add(sections[i]);
					}
					else
					{
						seams.Add(sections[i]);
					}
				}
			}

			return guides;
		}

		private List<Curve> RebuildInterpolated(List<Curve> curves)
		{
			int degree = 3;

			List<Curve> crvs = new List<Curve>();

			for (int i = 0; i < curves.Count; i++)
			{
				// Polyline tolerance is 0.001 and angle tolerance 0.01, with segment lengths
				// between 1 and 1000. The vertices are then used for a degree-3 interpolation.
				PolylineCurve pc = new PolylineCurve(curves[i].ToPolyline(0.001, 0.01, 1.0, 1000.0));

				List<Point3d> points = new List<Point3d>();

				for (int j = 0; j < pc.PointCount; j++)
				{
					points.Add(pc.Point(j));
				}

				crvs.Add(Curve.CreateInterpolatedCurve(points, degree));
			}

			return crvs;
		}

		private List<Plane> CreatePlanes(List<Point3d> points)
		{
			List<Plane> planes = new List<Plane>();

			for (int i = 0; i < points.Count; i++)
			{
				Point3d point = points[i];
				Vector3d v = new Vector3d(1, 0, 0);
				// The normal is the X axis, so every plane is parallel to world YZ.
				Plane plane = new Plane(point, v);
				planes.Add(plane);
			}

			return planes;
		}

		private void LayoutMirroredPanels()
		{
			for (int j = 0; j < MirroredPanels.Count; j++)
			{
				// The last tolerance here is 0.001 instead of 0.01. ApplyLayout is skipped because
				// BuildLoftedPanels has already called it.
				MirroredPanels[j].UnrollAndFilter(0.01, 0.01, 0.001);
				MirroredPanels[j].LoadPoints(true, false);
				MirroredPanels[j].CreateSectionPlane();
			}

			double theta = 0;
			Vector3d axis = new Vector3d(0, 1, 0);
			// Theta is zero, so the reference axis stays +Y. Each panel is turned about its
			// TopPoint.
			axis.Rotate(theta, new Vector3d(0, 0, 1));

			for (int i = 0; i < MirroredPanels.Count; i++)
			{
				BrepSectionTool panel = MirroredPanels[i];
				Vector3d direction = panel.LeftInnerPoint - panel.InnerStartPoint;
				double angle = this.SignedAngleBetweenXY(axis, direction);
				panel.RotateAbout(-angle, panel.TopPoint);
			}

			//梁の始点をコア左側に合わせる
			if (MirroredPanels.Count > 0)
			{
				// The first panel's LeftInnerPoint is moved in XY to ReferencePoint plus
				// OriginPoint.
				var offset = ReferencePoint + OriginPoint - MirroredPanels[0].LeftInnerPoint;
				offset.Z = 0;
				MirroredPanels[0].MoveBy(offset);
			}

			for (int a = 0; a < MirroredPanels.Count; a++)
			{
				BrepSectionTool panel = MirroredPanels[a];
				// Panels that are not start-trimmed are moved so their InnerStartPoint meets the
				// previous panel's EndPoint, then shifted a further 20 in -X.
				if (!panel.StartTrimmed)
				{
					Point3d start = MirroredPanels[a].InnerStartPoint;
					Vector3d shift = MirroredPanels[a - 1].EndPoint - start;
					shift = shift + new Vector3d(-20, 0, 0);
					panel.MoveBy(shift);
				}
			}

			Point3d mirrorOrigin = new Point3d(0, 0, 0);
			if (Panels.Count > 0)
			{
				// The mirror origin comes from the first entry of Panels, moved 10 in -X, or from
				// the world origin when Panels is empty.
				mirrorOrigin = Panels[0].LeftInnerPoint + new Point3d(-10, 0, 0);
			}

			List<BrepSectionTool> mirrored = new List<BrepSectionTool>();
			Plane mirrorPlane = new Plane(mirrorOrigin, Plane.WorldYZ.Normal);
			for (int i = 0; i < MirroredPanels.Count; i++)
			{
				BrepSectionTool copy = MirroredPanels[i].Clone();
				copy.TransformByPlane(mirrorPlane);
				mirrored.Add(copy);
			}

			MirroredPanels.AddRange(mirrored);

			//カラー付け
			for (int i = 0; i < MirroredPanels.Count; i++)
			{
				// Only the output breps of the mirrored layout are drawn.
				this.DrawBrep(Color.White, MirroredPanels[i].OutputBrep, StringTable2.GetString472());
			}
		}
	}
}
