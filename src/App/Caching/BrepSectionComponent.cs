/*
 * Produces a section curve through a pair of Rhino breps near a point, or falls back to a circle.
 * SplitBreps trims the source brep between two planes 120 units either side of Origin along XAxis,
 * and trims the target brep the same way along YAxis. From each split it keeps the piece nearest
 * Origin. Solve then cuts a kept piece with the preset CutPlane, while Recompute fits its own
 * plane to sample points on the longest intersection curves of the two pieces. Both write
 * ResultCurve; when IsEnabled is set they skip splitting and use BoundaryCircle converted to a
 * NURBS curve.
 */
using App.Resources;
using Canopy;
using Rhino.Collections;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace App.Caching
{
	public class BrepSectionComponent : CurveHelper
	{
		private Point3d origin = Point3d.Unset;

		private Brep sourceBrep = new Brep();

		private Brep targetBrep = new Brep();

		private bool isEnabled;

		private Circle boundaryCircle = Circle.Unset;

		private Vector3d xAxis = Vector3d.Unset;

		private Vector3d yAxis = Vector3d.Unset;

		private Curve resultCurve = new ArcCurve();

		/// <summary>
		/// Starts true so that a component that has never been solved reads as failed.
		/// </summary>
		private bool hasFailed = true;

		private Plane cutPlane;

		/// <summary>
		/// Starts true; Solve sets it to its debug argument, so only a debug solve leaves it true.
		/// </summary>
		private bool isDirty = true;

		private Brep sourcePiece = new Brep();

		private Brep targetPiece = new Brep();

		public Point3d Origin
		{
			get
			{
				return origin;
			}
			set
			{
				origin = value;
			}
		}

		public Brep SourceBrep
		{
			get
			{
				return sourceBrep;
			}
			set
			{
				sourceBrep = value;
			}
		}

		public Brep TargetBrep
		{
			get
			{
				return targetBrep;
			}
			set
			{
				targetBrep = value;
			}
		}

		public bool IsEnabled
		{
			get
			{
				return isEnabled;
			}
			set
			{
				isEnabled = value;
			}
		}

		public Circle BoundaryCircle
		{
			get
			{
				return boundaryCircle;
			}
			set
			{
				boundaryCircle = value;
			}
		}

		public Vector3d XAxis
		{
			get
			{
				return xAxis;
			}
			set
			{
				xAxis = value;
			}
		}

		public Vector3d YAxis
		{
			get
			{
				return yAxis;
			}
			set
			{
				yAxis = value;
			}
		}

		public Curve ResultCurve
		{
			get
			{
				return resultCurve;
			}
			private set
			{
				resultCurve = value;
			}
		}

		public bool HasFailed
		{
			get
			{
				return hasFailed;
			}
			private set
			{
				hasFailed = value;
			}
		}

		public Plane CutPlane
		{
			get
			{
				return cutPlane;
			}
			// Solve intersects with this plane exactly as it is, so it must be assigned before
			// Solve runs; Recompute ignores it and fits its own plane.
			internal set
			{
				cutPlane = value;
			}
		}

		public bool IsDirty
		{
			get
			{
				return isDirty;
			}
			private set
			{
				isDirty = value;
			}
		}

		internal void Solve(bool debug = false)
		{
			IsDirty = debug;
			double num = 0.001;
			// HasFailed is reset first and cleared only once a non-null curve is produced; the
			// intersection tolerance is twice the 0.001 base, so 0.002.
			HasFailed = true;
			if (IsEnabled)
			{
				ResultCurve = BoundaryCircle.ToNurbsCurve();
				if (ResultCurve == null)
				{
					HasFailed = true;
					return;
				}
				HasFailed = false;
				return;
			}
			if (debug)
			{
				this.DrawBrep(Color.Green, SourceBrep, StringTable2.GetString102());
			}
			if (SplitBreps(SourceBrep, TargetBrep, BoundaryCircle))
			{
				Plane sectionplane = CutPlane;
				// The source piece is preferred, and the target piece is used only when no source
				// piece was kept; a true result from SplitBreps means at least one of them is
				// non-null.
				Brep cutter = ((sourcePiece != null) ? sourcePiece : targetPiece);
				if (Intersection.BrepPlane(cutter, sectionplane, 2.0 * num, out Curve[] curves, out Point3d[] _))
				{
					// Several section fragments are joined and only the first joined curve is
					// kept; if joining yields nothing, HasFailed stays true.
					if (curves.Length > 1)
					{
						Curve[] array = Curve.JoinCurves(curves);
						if (array.Length != 0)
						{
							ResultCurve = array[0];
							if (ResultCurve != null)
							{
								HasFailed = false;
							}
						}
					}
					else if (curves.Length == 1)
					{
						ResultCurve = curves[0];
						if (ResultCurve != null)
						{
							HasFailed = false;
						}
					}
					else
					{
						HasFailed = true;
					}
				}
				else
				{
					HasFailed = true;
				}
			}
			else
			{
				HasFailed = true;
			}
		}

		public void Recompute()
		{
			double num = 0.001;
			if (IsEnabled)
			{
				ResultCurve = BoundaryCircle.ToNurbsCurve();
				return;
			}
			// Unlike Solve, this needs both pieces, because the section plane is derived from
			// where they intersect.
			if (SplitBreps(SourceBrep, TargetBrep, BoundaryCircle) && sourcePiece != null && targetPiece != null)
			{
				Intersection.BrepBrep(sourcePiece, targetPiece, 2.0 * num, out Curve[] curveA, out Point3d[] _);
				// Example: intersection curves of lengths 3, 7 and 5 give [7, 5]; three points on
				// each then give six points for the plane fit.
				List<Curve> list = GetTwoLongestCurves(curveA);
				Plane plane = default(Plane);
				Plane.FitPlaneToPoints(GetSamplePoints(list), out plane);
				if (Intersection.BrepPlane(sourcePiece, plane, 2.0 * num, out Curve[] curves, out Point3d[] _))
				{
					if (curves.Length > 1)
					{
						Curve[] array = Curve.JoinCurves(curves);
						if (array.Length != 0)
						{
							ResultCurve = array[0];
						}
					}
					else if (curves.Length == 1)
					{
						ResultCurve = curves[0];
					}
					else
					{
						// No section curves counts as failure, and returning here keeps HasFailed
						// from being cleared below.
						HasFailed = true;
						return;
					}
					HasFailed = false;
				}
				else
				{
					HasFailed = true;
				}
			}
			else
			{
				HasFailed = true;
			}
		}

		private bool SplitBreps(Brep source, Brep target, Circle circle)
		{
			sourcePiece = null;
			targetPiece = null;
			// Example: Origin (0,0,0) with XAxis (5,0,0) gives cutting planes at x = 120 and x =
			// -120, with normals facing away from Origin; the source piece between them is the one
			// kept.
			double num = 120.0;
			Vector3d vector3d = new Vector3d(XAxis);
			Vector3d vector3d2 = new Vector3d(0.0 - XAxis.X, 0.0 - XAxis.Y, 0.0 - XAxis.Z);
			Vector3d vector3d3 = new Vector3d(YAxis);
			Vector3d vector3d4 = new Vector3d(0.0 - YAxis.X, 0.0 - YAxis.Y, 0.0 - YAxis.Z);
			// Unitizing before scaling makes the 120 offset independent of the axes' lengths.
			vector3d.Unitize();
			vector3d2.Unitize();
			vector3d3.Unitize();
			vector3d4.Unitize();
			vector3d *= num;
			vector3d2 *= num;
			vector3d3 *= num;
			vector3d4 *= num;
			Point3d point3d = Origin + vector3d;
			Point3d point3d2 = Origin + vector3d2;
			Point3d point3d3 = Origin + vector3d3;
			Point3d point3d4 = Origin + vector3d4;
			Plane plane = new Plane(point3d, vector3d);
			Plane plane2 = new Plane(point3d2, vector3d2);
			Plane plane3 = new Plane(point3d3, vector3d3);
			Plane plane4 = new Plane(point3d4, vector3d4);
			List<Brep> list = new List<Brep>();
			List<Brep> list2 = new List<Brep>();
			Brep plane5 = this.CreatePlaneBrep(plane);
			Brep plane6 = this.CreatePlaneBrep(plane2);
			Brep plane7 = this.CreatePlaneBrep(plane3);
			Brep plane8 = this.CreatePlaneBrep(plane4);
			list.Add(plane5);
			list.Add(plane6);
			list2.Add(plane7);
			list2.Add(plane8);
			// The split tolerance is 0.001; the source is cut only by the X planes and the target
			// only by the Y planes.
			Brep[] array = SourceBrep.Split(list, 0.001);
			Brep[] array2 = TargetBrep.Split(list2, 0.001);
			sourcePiece = this.GetClosestBrep(array, Origin);
			targetPiece = this.GetClosestBrep(array2, Origin);
			// Success needs only one kept piece; Recompute checks for both itself.
			if (sourcePiece != null || targetPiece != null)
			{
				return true;
			}
			return false;
		}

		private Brep CreatePlaneBrep(Plane plane)
		{
			// Each cutter is a 2000 by 2000 square centred on its plane origin, so it only cuts
			// breps within 1000 units of that point in the plane.
			PlaneSurface planeSurface = new PlaneSurface(plane, new Interval(-1000.0, 1000.0), new Interval(-1000.0, 1000.0));
			return planeSurface.ToBrep();
		}

		private Brep GetClosestBrep(Brep[] breps, Point3d point)
		{
			List<Brep> list = new List<Brep>(breps);
			// An empty split result yields null, and a single piece is returned without measuring.
			if (list.Count > 0)
			{
				if (list.Count == 1)
				{
					return list[0];
				}
				double num = double.MaxValue;
				int index = 0;
				for (int i = 0; i < list.Count; i++)
				{
					// Distance is measured from the bounding box centre of the first face only,
					// not of the whole brep; with strict less-than, a tie keeps the earlier piece.
					Point3d point3d = list[i].Faces[0].GetBoundingBox(accurate: false).PointAt(0.5, 0.5, 0.5);
					double num2 = point3d.DistanceTo(point);
					if (num2 < num)
					{
						num = num2;
						index = i;
					}
				}
				return list[index];
			}
			return null;
		}

		private List<Curve> GetTwoLongestCurves(Curve[] curves)
		{
			List<Curve> list = new List<Curve>();
			// The longest curve is taken and removed, then the longest of the rest is taken; ties
			// keep the lower index. One curve gives a one-item list, and none gives an empty list.
			if (curves.Length > 1)
			{
				list = new List<Curve>();
				List<Curve> list2 = new List<Curve>(curves);
				int index = 0;
				int index2 = 0;
				double num = double.MinValue;
				for (int i = 0; i < list2.Count; i++)
				{
					double length = list2[i].GetLength();
					if (length > num)
					{
						num = length;
						index = i;
					}
				}
				list.Add(list2[index]);
				list2.RemoveAt(index);
				num = double.MinValue;
				for (int j = 0; j < list2.Count; j++)
				{
					double length2 = list2[j].GetLength();
					if (length2 > num)
					{
						num = length2;
						index2 = j;
					}
				}
				list.Add(list2[index2]);
			}
			else if (curves.Length == 1)
			{
				list.Add(curves[0]);
			}
			return list;
		}

		public BrepSectionComponent()
		{
		}

		private List<Point3d> GetSamplePoints(List<Curve> curves)
		{
			List<Point3d> list = new List<Point3d>();
			for (int i = 0; i < curves.Count; i++)
			{
				Curve curve = curves[i];
				// Points at 50, 40 and 60 percent of arc length, added in that order, cluster
				// around each curve's middle.
				Point3d point3d = curve.PointAtNormalizedLength(0.5);
				Point3d point3d2 = curve.PointAtNormalizedLength(0.4);
				Point3d point3d3 = curve.PointAtNormalizedLength(0.6);
				list.Add(point3d);
				list.Add(point3d2);
				list.Add(point3d3);
			}
			return list;
		}
	}
}
