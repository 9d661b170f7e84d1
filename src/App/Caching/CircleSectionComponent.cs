/*
 * Stores a circle with its point, vector and flag settings, hands them to a
 * CircularIntersectionTool, and reads the resulting curve back into InputCurve. The calls run in
 * order: PushToBuilder builds a fresh tool, ResolveInputCurve takes the curve from it, and
 * AlignSeam then reshapes that curve. ComputeTrimLine works from Circle alone.
 */
using Canopy;
using Rhino.Geometry;

namespace App.Caching;

public class CircleSectionComponent : CurveHelper
{
	public bool ShowPreview;

	public Point3d StartPoint { get; set; }

	public Point3d EndPoint { get; set; }

	public double Radius { get; set; }

	public Circle Circle { get; set; }

	public Vector3d StartDirection { get; set; }

	public Vector3d EndDirection { get; set; }

	public Vector3d StartOffset { get; set; }

	public Vector3d EndOffset { get; set; }

	public bool ReverseStart { get; set; }

	public bool ReverseEnd { get; set; }

	public bool ForceClosed { get; set; }

	public CircularIntersectionTool Builder { get; set; } = new CircularIntersectionTool();

	public Curve InputCurve { get; internal set; }

	public Curve LineCurve { get; private set; }

	public bool IsTrimmed { get; internal set; }

	public Point3d ProjectedStart { get; internal set; }

	public Point3d ProjectedEnd { get; internal set; }

	public bool UseSeam { get; set; }

	public Point3d SeamPoint { get; internal set; }

	public void PushToBuilder()
	{
		// The tool is built from the current Circle, and values are copied as written rather than
		// by matching names, so EndOffset goes to FirstDirection and ReverseStart goes to
		// SkipJoin.
		Builder = new CircularIntersectionTool(Circle);
		Builder.Center = StartPoint;
		Builder.BasePoint = EndPoint;
		Builder.ForceCurve = ReverseEnd;
		Builder.SkipJoin = ReverseStart;
		Builder.IsParallel = ForceClosed;
		Builder.FirstDirection = EndOffset;
		Builder.SecondDirection = StartOffset;
		Builder.Radius = Radius;
		Builder.BuildCylinders();
	}

	public void ResolveInputCurve()
	{
		Builder.BuildPlaneIntersection();
		// StartPoint is overwritten with the tool's center after the plane intersection.
		StartPoint = new Point3d(Builder.Center);
		// The source is chosen in this order: the tool's circle if ForceCircle is set, then a
		// duplicate of GuideCurve, then this Circle.
		if (Builder.ForceCircle)
		{
			InputCurve = Builder.SourceCircle.ToNurbsCurve();
		}
		else if (Builder.GuideCurve != null)
		{
			InputCurve = Builder.GuideCurve.DuplicateCurve();
		}
		else
		{
			InputCurve = Circle.ToNurbsCurve();
		}
	}

	public Curve ComputeTrimLine()
	{
		Curve curve = null;
		// For an invalid or zero-radius circle this returns null and leaves LineCurve unchanged.
		if (Circle.IsValid && Circle.Radius != 0.0)
		{
			Rhino.Geometry.Intersect.Intersection.PlaneCircle(new Plane(Circle.Center, Plane.WorldXY.Normal), Circle, out var firstParameter, out var secondParameter);
			curve = new Rhino.Geometry.LineCurve(Circle.PointAt(firstParameter), Circle.PointAt(secondParameter));
			// This makes the start the higher-Y end, so a line from Y 2 to Y 5 is reversed to run
			// from Y 5 to Y 2.
			if (curve.PointAtStart.Y < curve.PointAtEnd.Y)
			{
				curve.Reverse();
			}
			LineCurve = curve.DuplicateCurve();
		}
		return curve;
	}

	internal void AlignSeam(Point3d e)
	{
		Point3d point = e;
		if (InputCurve != null)
		{
			// The closest-point search is limited to a distance of 300.
			InputCurve.ClosestPoint(point, out var t, 300.0);
			Point3d point2 = InputCurve.PointAt(t);
			InputCurve.ChangeClosedCurveSeam(t);
			InputCurve.SetStartPoint(point2);
			// The curve is rebuilt with 80 control points at its old degree, then reversed.
			InputCurve = InputCurve.Rebuild(80, InputCurve.Degree, preserveTangents: true);
			InputCurve.Reverse();
		}
	}
}
