/*
 * Builds a lofted surface along a spine from circular cross-sections. Build asks a CurveResampler
 * for samples along the spine, turns each fixed sample into a CircleSectionComponent, merges
 * sections whose start points nearly coincide, and turns each circle to face along the chain of
 * neighbours. Each section's resolved input curve is then lofted to the next, giving Breps and a
 * SectionProfile for each pair that lofts; the first loft is extended, cut by a plane through
 * Focus, and its profile rebuilt. Seam sections are intersected with the extended guide, and the
 * seam points are interpolated into the Axis curve and split into Results. Guide is a private copy
 * that the first-segment step trims in place, so later pulls use the shortened curve.
 */
using App.Caching;
using Canopy;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Surfaces
{

	/// <summary>
	/// Holds the inputs, intermediate sections and generated geometry of one build; Joints and
	/// Intersections are appended to rather than cleared between builds.
	/// </summary>
	public class RibBuilder : RibBuilder2
	{

		public Curve PrimaryCurve;

		private Curve _spine;

		private Curve _guide;

		private Curve _rail;

		private Curve _profile;

		private Curve _axis;

		public List<double> Parameters = new List<double>();

		public List<Point3d> Points = new List<Point3d>();

		public List<CircleCurveDriver> ConicRibs = new List<CircleCurveDriver>();

		private List<Brep> _breps = new List<Brep>();

		private List<Curve> _curves = new List<Curve>();

		public List<Circle> Circles = new List<Circle>();

		private List<CircleSectionComponent> _sections = new List<CircleSectionComponent>();

		private List<CircleSectionComponent> _joints = new List<CircleSectionComponent>();

		private List<Curve> _edges = new List<Curve>();

		private List<Curve> _seams = new List<Curve>();

		/// <summary>
		/// Used as the extension length of the first loft at its West edge in BuildLoftBreps;
		/// defaults to 60 model units.
		/// </summary>
		private double _height = 60.0;
		private List<SectionProfile> _segments = new List<SectionProfile>();

		private Brep _solid;

		private Brep _cap;

		/// <summary>
		/// Only its position matters: the plane through it with normal along world X cuts the first
		/// loft.
		/// </summary>
		private Point3d _focus;

		/// <summary>
		/// Pieces of the axis split at the seam points, ordered from the axis end with the smaller
		/// X.
		/// </summary>
		private List<Curve> _results = new List<Curve>();

		/// <summary>
		/// Start and end parameters are handed to the CurveResampler that samples the spine.
		/// </summary>
		private double _startParameter;

		private double _endParameter;

		/// <summary>
		/// Every seam point found on a joint's input curve, appended in BuildAxisCurve.
		/// </summary>
		private List<Point3d> _intersections = new List<Point3d>();

		public Curve Spine { 
			get => _spine; 
			set => this._spine = value; 
		}
		/// <summary>
		/// Set to a duplicate in the constructor; AssignProfileToFirstSegment replaces it with its
		/// longest piece beyond the first section's plane, so later pulls use the trimmed curve.
		/// </summary>
		public Curve Guide { 
			get => _guide; 
			private set => this._guide = value; 
		}
		public Curve Rail { 
			get => _rail; 
			set => this._rail = value; 
		}
		public Curve Profile { 
			get => _profile; 
			set => this._profile = value; 
		}

		public List<Brep> Breps { 
			get => _breps;
			set => this._breps = value; 
		}

		public Curve Axis { 
			get => _axis;
			private set => this._axis = value; 
		}

		public List<Curve> Curves { 
			get => _curves; 
			set => this._curves = value; 
		}

		public Brep Solid { 
			get => _solid; 
			internal set => this._solid = value; 
		}

		public Brep Cap { 
			get => _cap; 
			private set => this._cap = value; 
		}

		public List<CircleSectionComponent> Sections { 
			get => _sections; 
			set => this._sections = value; 
		}

		/// <summary>
		/// Sections flagged UseSeam, appended by BuildAxisCurve.
		/// </summary>
		public List<CircleSectionComponent> Joints { 
			get => _joints; 
			set => this._joints = value; 
		}

		public List<Curve> Edges { 
			get => _edges; 
			set => this._edges = value; 
		}

		public List<Curve> Seams { 
			get => _seams; 
			set => this._seams = value; 
		}

		public double Height { 
			get => _height; 
			private set => this._height = value; 
		}

		public List<SectionProfile> Segments { 
			get => _segments; 
			internal set => this._segments = value; 
		}

		public Point3d Focus { 
			get => _focus;
			internal set => this._focus = value; 
		}

		public List<Curve> Results { 
			get => _results;
			private set => this._results = value; 
		}

		public double StartParameter { 
			get => _startParameter;
			set => this._startParameter = value; 
		}

		public double EndParameter { 
			get => _endParameter;
			set => this._endParameter = value; 
		}

		public List<Point3d> Intersections { 
			get => _intersections; 
			private set => this._intersections = value; 
		}

		/// <summary>
		/// The rib list is copied and the guide duplicated, so trimming Guide later leaves the
		/// caller's curve untouched; spine, profile and rail are kept by reference. guide must not
		/// be null because it is duplicated here.
		/// </summary>
		public RibBuilder(in List<CircleCurveDriver> conicRibs, Curve spine, Curve guide, Curve profile, Curve rail)
		{
			this.ConicRibs = new List<CircleCurveDriver>(conicRibs);
			Spine = spine;
			Guide = guide.DuplicateCurve();
			Profile = profile;
			Rail = rail;
		}

		/// <summary>
		/// StartParameter, EndParameter and Focus are read during Build, so set them first.
		/// Sections holds the raw sampled list while ProcessSections runs, and is replaced by the
		/// merged, reoriented list it returns.
		/// </summary>
		public void Build()
		{
			this.Sections = SampleSections(Spine);
			this.Sections = ProcessSections(Sections);
		}

		private CircleSectionComponent CreateSection(SamplePoint sample, double radius, Point3d position, Vector3d previousDirection, Vector3d nextDirection)
		{
			bool hasTarget = sample.HasTarget;
			Point3d leftPoint = sample.LeftPoint;
			Vector3d tangent = sample.Tangent;
			var section = new CircleSectionComponent();
			section.IsTrimmed = hasTarget;
			section.StartPoint = leftPoint;
			section.EndPoint = position;
			section.Radius = radius;
			// The plane normal is the sample tangent turned 90 degrees about world Z: a tangent
			// along X gives a normal along Y, so the circle lies in the world XZ plane. The circle
			// radius is half the passed value, so width 10 gives radius 5.
			var normal = new Vector3d(tangent);
			normal.Rotate(Math.PI / 2, new Vector3d(0.0, 0.0, 1.0));
			var plane = new Plane(position, normal);
			Circle circle = new Circle(plane, position, section.Radius / 2.0);
			section.Circle = circle;
			section.StartDirection = new Vector3d(previousDirection);
			section.EndDirection = new Vector3d(nextDirection);
			return section;
		}

		private List<CircleSectionComponent> SampleSections(Curve spine)
		{
			List<CircleSectionComponent> sections = new List<CircleSectionComponent>();
			var resampler = new CurveResampler(StartParameter, EndParameter, ConicRibs, Profile, Rail, Guide);
			resampler.Path = spine;
			var samples = resampler.BuildSamples();
			var previousDirection = new Vector3d(0.0, 0.0, 0.0);
			var nextDirection = new Vector3d(0.0, 0.0, 0.0);
			// Directions point from this sample toward its neighbours and are computed from every
			// sample, fixed or not; the first sample keeps a zero previous direction.
			for (int i = 0; i < samples.Count; i++)
			{
				var sample = samples[i];
				if (i != 0)
				{
					previousDirection = samples[i - 1].Position - samples[i].Position;
					previousDirection.Unitize();
				}
				if (i != samples.Count - 1)
				{
					nextDirection = samples[i + 1].Position - samples[i].Position;
					nextDirection.Unitize();
				}
				// Only fixed samples become sections; the others only contribute to neighbour
				// directions.
				if (sample.IsFixed)
				{
					double width = sample.Width;
					Point3d position = sample.Position;
					var section = CreateSection(sample, width, position, previousDirection, nextDirection);
					// ProjectedStart takes the sample's right-side point; UseSeam marks sections
					// later used as joints for the axis.
					section.StartPoint = sample.LeftPoint;
					section.ProjectedStart = sample.RightPoint;
					section.UseSeam = sample.HasTarget;
					sections.Add(section);
				}
			}
			return sections;
		}

		private List<CircleSectionComponent> ProcessSections(List<CircleSectionComponent> sections)
		{
			List<CircleSectionComponent> merged = new List<CircleSectionComponent>();
			// With more than two sections, a section whose start lies within 0.01 of the next
			// one's start is merged with it and the next is skipped. For example, A, B, C, D with
			// A and B starting at x=5.000 and x=5.004 give AB, C, D. A merged section is not
			// compared again, so three coincident starts give two sections.
			if (sections.Count > 2)
			{
				for (int i = 0; i < sections.Count; i++)
				{
					if (i < sections.Count - 1 && sections[i].StartPoint.DistanceTo(sections[i + 1].StartPoint) < 0.01)
					{
						var combined = MergeSections(sections[i], sections[i + 1]);
						merged.Add(combined);
						i++;
					}
					else
					{
						merged.Add(sections[i]);
					}
				}
			}
			else
			{
				merged.AddRange(sections);
			}
			sections = merged;
			List<SectionProfile> segments;
			// Reorientation runs only when more than two sections remain after merging; otherwise
			// circles keep the orientation from CreateSection or MergeSections.
			if (sections.Count > 2)
			{
				for (int i = 0; i < sections.Count; i++)
				{
					Vector3d toNext = default;
					Vector3d toPrevious = default;
					// End sections have only one neighbour, so the missing direction stays zero
					// and the end is flagged by ReverseStart or ReverseEnd.
					if (i == 0)
					{
						sections[i].ReverseStart = true;
						toNext = new Vector3d(sections[i + 1].EndPoint - sections[i].EndPoint);
						toNext.Unitize();
					}
					else if (i == sections.Count - 1)
					{
						sections[i].ReverseEnd = true;
						toPrevious = new Vector3d(sections[i - 1].EndPoint - sections[i].EndPoint);
						toPrevious.Unitize();
					}
					else
					{
						toNext = new Vector3d(sections[i + 1].EndPoint - sections[i].EndPoint);
						toPrevious = new Vector3d(sections[i - 1].EndPoint - sections[i].EndPoint);
						toNext.Unitize();
						toPrevious.Unitize();
					}
					sections[i].StartOffset = new Vector3d(toNext);
					sections[i].EndOffset = new Vector3d(toPrevious);
					// The normal is toNext minus toPrevious, which follows the chain through this
					// section: neighbours in unit directions (1,0,0) and (-1,0,0) give (2,0,0),
					// unitized to (1,0,0). At the first section it equals toNext, and at the last
					// it is the negated toPrevious.
					Vector3d normal = sections[i].StartOffset - sections[i].EndOffset;
					normal.Unitize();
					Plane plane = new Plane(sections[i].EndPoint, normal);
					sections[i].Circle = new Circle(plane, sections[i].EndPoint, sections[i].Radius / 2.0);
					sections[i].ComputeTrimLine();
				}
			}
			// Every section is pushed and its input curve resolved before snapping, since
			// SnapPointsToCurves, the lofts and the axis all read InputCurve.
			for (int i = 0; i < sections.Count; i++)
			{
				sections[i].PushToBuilder();
				sections[i].ResolveInputCurve();
			}
			// Order matters: lofting replaces the first section's InputCurve with the cut curve
			// before BuildAxisCurve intersects the joints' curve planes.
			SnapPointsToCurves(sections);
			this.Breps = BuildLoftBreps(sections, out segments);
			this.Axis = BuildAxisCurve(sections);
			this.Segments = new List<SectionProfile>(segments);
			return sections;
		}

		private Curve BuildAxisCurve(List<CircleSectionComponent> sections)
		{
			// Joints is appended to, not cleared, so repeated builds accumulate seam sections.
			for (int i = 0; i < sections.Count; i++)
			{
				if (sections[i].UseSeam)
				{
					Joints.Add(sections[i]);
				}
			}

			Curve guide = Guide.DuplicateCurve();

			// The copy is extended 200 units at both ends along straight lines, so joint planes
			// lying beyond the guide's ends can still be hit.
			guide = guide.Extend(CurveEnd.Both, 200.0, CurveExtensionStyle.Line);
			List<Point3d> seamPoints = new List<Point3d>();
			for (int i = 0; i < Joints.Count; i++)
			{
				Plane plane;
				// Each joint's curve plane is intersected with the extended guide at tolerance
				// 0.01. Every point hit is pulled onto the input curve within 30 units, and that
				// curve point becomes the seam point.
				Joints[i].InputCurve.TryGetPlane(out plane);
				CurveIntersections intersections = Intersection.CurvePlane(guide, plane, 0.01);
				if (intersections != null)
				{
					foreach (IntersectionEvent intersectionEvent in intersections)
					{
						if (intersectionEvent.IsPoint)
						{
							Point3d hit = intersectionEvent.PointA;
							Joints[i].InputCurve.ClosestPoint(hit, out var parameter, 30.0);
							Point3d seamPoint = Joints[i].InputCurve.PointAt(parameter);
							seamPoints.Add(seamPoint);
							Joints[i].SeamPoint = seamPoint;
							Intersections.Add(seamPoint);
						}
					}
				}
			}
			// Degree-5, chord-parameterized interpolation through the seam points in joint order;
			// when it cannot be built, null is returned and Axis becomes null.
			Curve axis = Curve.CreateInterpolatedCurve(seamPoints, 5, CurveKnotStyle.Chord);
			if (axis == null)
			{
				return null;
			}
			// Sections is still the sampled list assigned in Build, so its first element gets the
			// axis start as its seam point.
			if (Sections.Count > 0)
			{
				Sections[0].SeamPoint = axis.PointAtStart;
			}
			Results = CurveHelper.SplitCurveByParameters(axis, seamPoints);
			// Pieces are ordered by the distance of their start from the axis end with the smaller
			// X. An axis running from x=50 to x=0 uses its end, so the piece starting near x=0
			// comes first.
			Point3d referencePoint = axis.PointAtStart;
			if (axis.PointAtEnd.X < axis.PointAtStart.X)
			{
				referencePoint = axis.PointAtEnd;
			}
			Results.Sort((Curve first, Curve second) => first.PointAtStart.DistanceTo(referencePoint).CompareTo(second.PointAtStart.DistanceTo(referencePoint)));
			return axis;
		}

		/// <summary>
		/// Start points are pulled onto the input curve when within 20 units, and projected starts
		/// when within 40; sections without an input curve are left as they are.
		/// </summary>
		private void SnapPointsToCurves(List<CircleSectionComponent> sections)
		{
			for (int i = 0; i < sections.Count; i++)
			{
				if (sections[i].InputCurve != null)
				{
					sections[i].InputCurve.ClosestPoint(sections[i].StartPoint, out var startParameter, 20.0);
					sections[i].StartPoint = sections[i].InputCurve.PointAt(startParameter);
					sections[i].InputCurve.ClosestPoint(sections[i].ProjectedStart, out var projectedParameter, 40.0);
					sections[i].ProjectedStart = sections[i].InputCurve.PointAt(projectedParameter);
				}
			}
		}

		private CircleSectionComponent MergeSections(CircleSectionComponent first, CircleSectionComponent second)
		{
			var merged = new CircleSectionComponent();
			Point3d start = new Point3d(first.StartPoint);
			// Radii 10 and 14 give 12 and a circle of radius 6. The end is the midpoint of both
			// ends and the start comes from the first section. The circle normal is the
			// start-to-end direction turned 90 degrees about world Z. ProjectedStart and UseSeam
			// are not copied from either input.
			double radius = (first.Radius + second.Radius) / 2.0;
			Point3d end = first.EndPoint + (second.EndPoint - first.EndPoint) / 2.0;
			merged.StartPoint = start;
			merged.EndPoint = end;
			merged.Radius = radius;
			Vector3d direction = new Vector3d(end - start);
			direction.Unitize();
			Vector3d normal = new Vector3d(direction);
			normal.Rotate(Math.PI / 2, new Vector3d(0.0, 0.0, 1.0));
			Plane plane = new Plane(end, normal);
			Circle circle = new Circle(plane, end, merged.Radius / 2.0);
			merged.Circle = circle;
			merged.StartDirection = new Vector3d(first.StartDirection);
			merged.EndDirection = new Vector3d(second.EndDirection);
			return merged;
		}

		private List<Brep> BuildLoftBreps(List<CircleSectionComponent> sections, out List<SectionProfile> segments)
		{
			segments = new List<SectionProfile>();
			List<Brep> breps = new List<Brep>();
			for (int i = 0; i < sections.Count; i++)
			{
				// Each seam is aligned to the projected start, and ProjectedEnd is set at half the
				// input curve's length, before lofting uses these curves.
				sections[i].AlignSeam(sections[i].ProjectedStart);
				if (sections[i].InputCurve != null)
				{
					sections[i].ProjectedEnd = sections[i].InputCurve.PointAtNormalizedLength(0.5);
				}
			}
			// Consecutive sections are lofted pairwise, and the profile flags mark the first pair
			// (i == 0) and the last (i == Count - 2): four sections give pairs 0-1, 1-2 and 2-3,
			// flagged on pairs 0 and 2. A pair whose loft fails adds no segment.
			for (int i = 0; i < sections.Count - 1; i++)
			{
				List<Curve> pair = new List<Curve>();
				pair.Add(sections[i].InputCurve);
				pair.Add(sections[i + 1].InputCurve);
				List<Brep> lofts = LoftPairs(pair);
				foreach (Brep loft in lofts)
				{
					loft.Repair(0.1);
					breps.Add(loft);
				}
				if (lofts.Count > 0)
				{
					SectionProfile segment = new SectionProfile(lofts[0], i == 0, i == sections.Count - 2);
					this.AssignProfileToSegment(sections, i, lofts, segment);
					segments.Add(segment);
				}
			}
			this.Curves = new List<Curve>();
			for (int i = 0; i < sections.Count; i++)
			{
				Curves.Add(sections[i].InputCurve);
			}
			if (breps.Count > 0)
			{
				// The first loft is extended by Height and then cut by the plane through Focus
				// with normal along world X. The first intersection curve becomes the first
				// section's new input curve, and its points are snapped onto it again within 20
				// units.
				breps[0] = this.ExtendFirstBrep(sections[0], Height, breps[0]);
				Point3d focus = Focus;
				Plane plane = new Plane(focus, Plane.WorldYZ.Normal);
				Rhino.Geometry.Point3d[] intersectionPoints;
				Intersection.BrepPlane(breps[0], plane, 0.001, out var intersectionCurves, out intersectionPoints);
				Curve cutCurve = null;
				if (intersectionCurves.Length != 0)
				{
					cutCurve = intersectionCurves[0];
				}
				if (cutCurve != null)
				{
					Brep splitBrep = SplitBrepWithCurve(breps[0], cutCurve);
					breps[0] = splitBrep;
					sections[0].InputCurve = cutCurve;
					sections[0].InputCurve.ClosestPoint(sections[0].StartPoint, out var startParameter, 20.0);
					sections[0].StartPoint = sections[0].InputCurve.PointAt(startParameter);
					sections[0].InputCurve.ClosestPoint(sections[0].ProjectedStart, out var projectedParameter, 20.0);
					sections[0].ProjectedStart = sections[0].InputCurve.PointAt(projectedParameter);
					sections[0].ProjectedEnd = sections[0].InputCurve.PointAtNormalizedLength(0.5);
					// The first profile is rebuilt from the split brep only when there are at
					// least two segments; with one, the original stays.
					if (segments.Count > 1)
					{
						SectionProfile firstSegment = new SectionProfile(splitBrep, true, false);
						this.AssignProfileToFirstSegment(sections, splitBrep, firstSegment);
						segments[0] = firstSegment;
					}
				}
			}
			return breps;
		}
		/// <summary>
		/// Lofts an existing section to one exported from the driver, giving a profile flagged as
		/// the last segment, or null when no loft results. Both seams are aligned before lofting;
		/// the end section's ProjectedEnd is set only when the driver has a path.
		/// </summary>
		public SectionProfile BuildEndSegment(CircleSectionComponent section, CircleCurveDriver driver)
		{
			CircleSectionComponent endSection = this.ExportSection(driver);
			section.AlignSeam(section.ProjectedStart);
			endSection.AlignSeam(endSection.ProjectedStart);
			if (section.InputCurve != null)
			{
				section.ProjectedEnd = section.InputCurve.PointAtNormalizedLength(0.5);
			}
			if (driver.Path != null)
			{
				endSection.ProjectedEnd = endSection.InputCurve.PointAtNormalizedLength(0.5);
			}
			List<CircleSectionComponent> pairSections = new List<CircleSectionComponent>();
			pairSections.Add(section);
			pairSections.Add(endSection);
			List<Curve> pairCurves = new List<Curve>();
			pairCurves.Add(pairSections[0].InputCurve);
			pairCurves.Add(pairSections[1].InputCurve);
			List<Brep> lofts = LoftPairs(pairCurves);
			foreach (Brep loft in lofts)
			{
				loft.Repair(0.1);
			}
			if (lofts.Count > 0)
			{
				SectionProfile segment = new SectionProfile(lofts[0], false, true);
				this.AssignProfileToSegment(pairSections, 0, lofts, segment);
				return segment;
			}
			return null;
		}

		/// <summary>
		/// The cutter is a 4000 by 4000 planar square through the first section's projected start,
		/// normal to world X, and the longest piece after splitting is returned. Without sections,
		/// a single cutter or any pieces, an unchanged duplicate is returned.
		/// </summary>
		public Curve TrimToProfile(Curve curve)
		{
			Curve result = curve.DuplicateCurve();
			if (Sections.Count > 0)
			{
				Plane plane = new Plane(Sections[0].ProjectedStart, Plane.WorldYZ.Normal);
				Rectangle3d rectangle = new Rectangle3d(plane, new Interval(-2000.0, 2000.0), new Interval(-2000.0, 2000.0));
				var cutters = Brep.CreatePlanarBreps(rectangle.ToNurbsCurve(), 0.1);
				if (cutters.Length == 1)
				{
					Rhino.Geometry.Curve[] pieces = curve.Split(cutters[0], 0.001, 0.001);
					if (pieces.Length != 0)
					{
						List<Curve> sorted = new List<Curve>(pieces);
						sorted.Sort((Curve c1, Curve c2) => c2.GetLength().CompareTo(c1.GetLength()));
						result = sorted[0].DuplicateCurve();
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Besides setting corner points, this trims Guide itself to its longest piece beyond the
		/// first section's plane. It then pulls Guide onto the split brep's first face and adds the
		/// joined result as a side curve. Needs at least two sections.
		/// </summary>
		private void AssignProfileToFirstSegment(List<CircleSectionComponent> sections, Brep brep, SectionProfile segment)
		{
			GetSidePoints(sections[0], this.Spine, out var firstLeft, out var firstRight);
			this.GetSidePoints(sections[1], this.Spine, out var secondLeft, out var secondRight);
			segment.SetCornerPoints(firstLeft, secondLeft, firstRight, secondRight, sections[0].ProjectedEnd, sections[1].ProjectedEnd);
			var plane = new Plane(sections[0].ProjectedStart, Plane.WorldYZ.Normal);
			Rectangle3d rectangle = new Rectangle3d(plane, new Interval(-2000.0, 2000.0), new Interval(-2000.0, 2000.0));
			var cutters = Brep.CreatePlanarBreps(rectangle.ToNurbsCurve(), 0.1);
			if (cutters.Length == 1)
			{
				Rhino.Geometry.Curve[] pieces = this.Guide.Split(cutters[0], 0.001, 0.001);
				if (pieces.Length != 0)
				{
					List<Curve> sorted = new List<Curve>(pieces);
					sorted.Sort((Curve c1, Curve c2) =>c2.GetLength().CompareTo(c1.GetLength()));
					this.Guide = sorted[0].DuplicateCurve();
				}
			}
			var pulled = Curve.PullToBrepFace(Guide, brep.Faces[0], 0.2);
			if (pulled.Length != 0)
			{
				var joined = Rhino.Geometry.Curve.JoinCurves(pulled, 0.2);
				if (joined.Length != 0)
				{
					segment.AddSideCurve(joined[0]);
				}
			}
		}

		/// <summary>
		/// If pulling the guide onto the first loft's face fails, the guide is rebuilt with 150 and
		/// then 1500 control points (degree 5, tangents kept) and pulled again. The last attempt's
		/// outcome is not checked, Guide itself is not replaced, and only lofts[0] is used.
		/// </summary>
		private void AssignProfileToSegment(List<CircleSectionComponent> sections, int index, List<Brep> lofts, SectionProfile segment)
		{
			this.GetSidePoints(sections[index], this.Spine, out var firstLeft, out var firstRight);
			this.GetSidePoints(sections[index + 1], this.Spine, out var secondLeft, out var secondRight);
			segment.SetCornerPoints(firstLeft, secondLeft, firstRight, secondRight, sections[index].ProjectedEnd, sections[index + 1].ProjectedEnd);
			if (PullCurveFailed(lofts, segment, 0.2, Guide))
			{
				Rhino.Geometry.Curve rebuilt = Guide.Rebuild(150, 5, preserveTangents: true);
				if (PullCurveFailed(lofts, segment, 0.2, rebuilt))
				{
					rebuilt = Guide.Rebuild(1500, 5, preserveTangents: true);
					PullCurveFailed(lofts, segment, 0.2, rebuilt);
				}
			}
		}

		/// <summary>
		/// Returns true on failure, when the pull yields nothing or the pieces do not join; on
		/// success the first joined curve is added to the segment as a side curve.
		/// </summary>
		private bool PullCurveFailed(List<Brep> lofts, SectionProfile segment, double tolerance, Curve curve)
		{
			bool failed = false;
			Rhino.Geometry.Curve[] pulled = Rhino.Geometry.Curve.PullToBrepFace(curve, lofts[0].Faces[0], tolerance);
			if (pulled.Length != 0)
			{
				var joined = Rhino.Geometry.Curve.JoinCurves(pulled, tolerance);
				if (joined.Length != 0)
				{
					segment.AddSideCurve(joined[0]);
				}
				else
				{
					failed = true;
				}
			}
			else
			{
				failed = true;
			}
			return failed;
		}

		/// <summary>
		/// The spine tangent nearest the section end is flattened onto world XY and turned 90
		/// degrees about the end-to-projected-start axis. The points 2 units either side of the
		/// projected start are then snapped onto the input curve. For example, tangent (1,0,0.5)
		/// flattens to (1,0,0); with a vertical axis it turns to (0,1,0), giving center plus and
		/// minus (0,2,0). InputCurve must be set.
		/// </summary>
		private void GetSidePoints(CircleSectionComponent section, Curve spine, out Point3d leftPoint, out Point3d rightPoint)
		{
			leftPoint = default;
			rightPoint = default;
			Point3d center = section.ProjectedStart;
			spine.ClosestPoint(section.EndPoint, out var spineParameter);
			Vector3d tangent = spine.TangentAt(spineParameter);
			Vector3d side = Transform.PlanarProjection(Plane.WorldXY) * tangent;
			side.Unitize();
			Vector3d axis = section.ProjectedStart - section.EndPoint;
			axis.Unitize();
			side.Rotate(Math.PI / 2, axis);
			leftPoint = side * 2.0 + center;
			rightPoint = -side * 2.0 + center;
			section.InputCurve.ClosestPoint(leftPoint, out var leftParameter);
			leftPoint = section.InputCurve.PointAt(leftParameter);
			section.InputCurve.ClosestPoint(rightPoint, out var rightParameter);
			rightPoint = section.InputCurve.PointAt(rightParameter);
		}

		/// <summary>
		/// Extends only when the section has an input curve and a valid circle. The result is built
		/// from face 0's surface extended at its West edge without smoothing, so other faces and
		/// face trims are not carried over.
		/// </summary>
		private Brep ExtendFirstBrep(CircleSectionComponent section, double length, Brep brep)
		{
			var extended = brep.DuplicateBrep();
			if (section.InputCurve != null)
			{

				if (section.Circle.IsValid)
				{
					extended = ((Surface)extended.Faces[0]).Extend(IsoStatus.West, length, false).ToBrep();
				}
			}
			return extended;
		}

		/// <summary>
		/// When two neighbours run in opposite directions, the first curve is reversed in place,
		/// which also reverses the section InputCurve it came from. Pairs with a null curve are
		/// skipped.
		/// </summary>
		private List<Brep> LoftPairs(List<Curve> curves)
		{
			List<Brep> breps = new List<Brep>();
			for (int i = 0; i < curves.Count - 1; i++)
			{
				List<Rhino.Geometry.Curve> pair = new List<Rhino.Geometry.Curve>();
				pair.Add(curves[i]);
				pair.Add(curves[i + 1]);
				if (pair[0] != null && pair[1] != null)
				{
					if (!Rhino.Geometry.Curve.DoDirectionsMatch(pair[0], pair[1]))
					{
						pair[0].Reverse();
					}
					nativeUnrolligClassses.Utility.Loft(pair, out var lofts);
					breps.AddRange(lofts);
				}
			}
			return breps;
		}

		/// <summary>
		/// Returns the axis and a copy of the axis pieces, so callers can change the list without
		/// affecting Results.
		/// </summary>
		public Curve GetCurves(out List<Curve> curves)
		{
			curves = new List<Curve>(Results);
			return Axis;
		}
	}
}
