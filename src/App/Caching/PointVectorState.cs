/*
 * Holds an origin and direction together with snap, alignment and constraint flags and a pair of
 * points.
 */
using Canopy;
using Rhino.Geometry;

namespace App.Caching;

public class PointVectorState : CurveHelper
{
	public Point3d Origin { get; set; }

	public Vector3d Direction { get; set; }

	public bool IsAligned { get; set; }

	public bool IsReversed { get; set; }

	public Point3d FirstPoint { get; set; }

	public Point3d SecondPoint { get; set; }

	public Point3d ClosestPoint { get; set; }

	public bool IsSnapped { get; set; }

	public bool IsConstrained { get; set; }

	/// <summary>
	/// Index, Count, Rank and Depth stay at -1 until they are assigned.
	/// </summary>
	public int Index { get; set; } = -1;

	public int Count { get; set; } = -1;

	public int Rank { get; set; } = -1;

	public int Depth { get; set; } = -1;

	public bool IsEnabled { get; set; }

	/// <summary>
	/// Only Origin and Direction are set here.
	/// </summary>
	public PointVectorState(Point3d e, Vector3d s)
	{
		Origin = e;
		Direction = s;
	}
}
