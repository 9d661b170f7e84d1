// Stand-in for KangarooSolver.Goals (Kangaroo's goals, not served here): each goal computed plainly from its definition.
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace KangarooSolver.Goals
{
    /// <summary>Keeps two particles at a rest length: each moves half the length error along the line between them.</summary>
    public class Spring : GoalObject
    {
        public double RestLength, Strength;
        public Spring(Point3d start, Point3d end, double restLength, double strength)
        {
            SetPoints(start, end);
            RestLength = restLength;
            Strength = strength;
        }

        public override void Calculate(List<Particle> p)
        {
            var d = p[PIndex[1]].Position - p[PIndex[0]].Position;
            double length = d.Length;
            var half = length < 1e-12 ? Vector3d.Zero : d * (0.5 * (length - RestLength) / length);
            Move[0] = half;
            Move[1] = -half;
            Weighting[0] = Weighting[1] = Strength;
        }
    }

    /// <summary>Pushes the three corners of a triangle along its area vector (normal × area), a third to each corner, times the pressure.</summary>
    public class Pressure : GoalObject
    {
        public double Strength;
        public Pressure(Point3d[] triangle, double strength)
        {
            SetPoints(triangle.ToArray());
            Strength = strength;
        }

        public override void Calculate(List<Particle> p)
        {
            Point3d a = p[PIndex[0]].Position, b = p[PIndex[1]].Position, c = p[PIndex[2]].Position;
            var push = Vector3d.CrossProduct(b - a, c - a) * (0.5 * Strength / 3.0);
            for (int i = 0; i < 3; i++) { Move[i] = push; Weighting[i] = 1.0; }
        }
    }

    /// <summary>Pulls a particle to a fixed target point.</summary>
    public class Anchor : GoalObject
    {
        public Point3d Target;
        public double Strength;
        public Anchor(Point3d point, Point3d target, double strength)
        {
            SetPoints(point);
            Target = target;
            Strength = strength;
        }

        public override void Calculate(List<Particle> p)
        {
            Move[0] = Target - p[PIndex[0]].Position;
            Weighting[0] = Strength;
        }
    }

    /// <summary>Pulls each particle to its closest point on a plane.</summary>
    public class OnPlane : GoalObject
    {
        public Plane Plane;
        public double Strength;
        public OnPlane(IEnumerable<Point3d> points, Plane plane, double strength)
        {
            SetPoints(points.ToArray());
            Plane = plane;
            Strength = strength;
        }

        public override void Calculate(List<Particle> p)
        {
            for (int i = 0; i < PIndex.Length; i++)
            {
                var at = p[PIndex[i]].Position;
                Move[i] = Plane.ClosestPoint(at) - at;
                Weighting[i] = Strength;
            }
        }
    }
}
