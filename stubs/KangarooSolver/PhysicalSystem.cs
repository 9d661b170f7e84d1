// Stand-in for KangarooSolver (Kangaroo's particle solver, not served here): a plain solver. Each step every goal proposes
// moves for its particles; each particle takes the weighted mean of the moves proposed for it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rhino.Geometry;

namespace KangarooSolver
{
    public class Particle
    {
        public Particle(Point3d position) { Position = StartPosition = position; }
        public Point3d Position { get; set; }
        public Point3d StartPosition { get; }
    }

    /// <summary>A goal: for the particles PIndex (first found at PPos) it proposes the moves Move, with the weights Weighting.</summary>
    public interface IGoal
    {
        int[] PIndex { get; set; }
        Point3d[] PPos { get; set; }
        Vector3d[] Move { get; set; }
        double[] Weighting { get; set; }
        void Calculate(List<Particle> p);
    }

    public abstract class GoalObject : IGoal
    {
        public int[] PIndex { get; set; }
        public Point3d[] PPos { get; set; }
        public Vector3d[] Move { get; set; }
        public double[] Weighting { get; set; }
        public abstract void Calculate(List<Particle> p);

        /// <summary>Sets PPos and empty Move/Weighting arrays of the same length.</summary>
        protected void SetPoints(params Point3d[] points)
        {
            PPos = points;
            Move = new Vector3d[points.Length];
            Weighting = new double[points.Length];
        }
    }

    public class PhysicalSystem
    {
        private readonly Dictionary<(long, long, long), List<int>> grid = new Dictionary<(long, long, long), List<int>>();
        private double cell = -1;
        private double vSum;

        public List<Particle> Particles { get; } = new List<Particle>();

        /// <summary>Gives each point of the goal the index of a particle within <paramref name="tolerance"/> of it, making new particles where none is.</summary>
        public void AssignPIndex(IGoal goal, double tolerance)
        {
            if (cell < 0) cell = tolerance > 0 ? tolerance : 1e-9;
            var index = new int[goal.PPos.Length];
            for (int i = 0; i < index.Length; i++) index[i] = FindOrAdd(goal.PPos[i], tolerance);
            goal.PIndex = index;
        }

        private (long, long, long) Key(Point3d p) => ((long)Math.Floor(p.X / cell), (long)Math.Floor(p.Y / cell), (long)Math.Floor(p.Z / cell));

        private int FindOrAdd(Point3d p, double tolerance)
        {
            var (kx, ky, kz) = Key(p);
            int span = (int)Math.Ceiling(Math.Max(tolerance, 0) / cell);
            int best = -1;
            double bestD = tolerance * tolerance;
            for (long x = kx - span; x <= kx + span; x++)
                for (long y = ky - span; y <= ky + span; y++)
                    for (long z = kz - span; z <= kz + span; z++)
                        if (grid.TryGetValue((x, y, z), out var list))
                            foreach (var i in list)
                            {
                                double d = Particles[i].StartPosition.DistanceToSquared(p);
                                if (d <= bestD) { bestD = d; best = i; }
                            }
            if (best >= 0) return best;
            Particles.Add(new Particle(p));
            if (!grid.TryGetValue((kx, ky, kz), out var cellList)) grid[(kx, ky, kz)] = cellList = new List<int>();
            cellList.Add(Particles.Count - 1);
            return Particles.Count - 1;
        }

        /// <summary>One step: every goal proposes its moves (in parallel when asked), then each particle moves by the
        /// weighted mean of its proposals. <paramref name="threshold"/> is what the caller compares GetvSum() with;
        /// the step itself always applies the moves (the real solver's momentum and damping are not rebuilt).</summary>
        public void Step(List<IGoal> goals, bool parallel, double threshold)
        {
            if (parallel) Parallel.ForEach(goals, g => g.Calculate(Particles));
            else foreach (var g in goals) g.Calculate(Particles);

            // Weights are scaled by each particle's largest weight, so that anchors weighted double.MaxValue do not overflow.
            var maxW = new double[Particles.Count];
            foreach (var g in goals)
                for (int i = 0; i < g.PIndex.Length; i++)
                    maxW[g.PIndex[i]] = Math.Max(maxW[g.PIndex[i]], g.Weighting[i]);
            var sum = new Vector3d[Particles.Count];
            var weight = new double[Particles.Count];
            foreach (var g in goals)
                for (int i = 0; i < g.PIndex.Length; i++)
                {
                    int p = g.PIndex[i];
                    if (!(g.Weighting[i] > 0)) continue;
                    double w = g.Weighting[i] / maxW[p];
                    sum[p] += g.Move[i] * w;
                    weight[p] += w;
                }
            vSum = 0;
            for (int p = 0; p < Particles.Count; p++)
            {
                if (weight[p] <= 0) continue;
                var move = sum[p] / weight[p];
                Particles[p].Position += move;
                vSum += move.SquareLength;
            }
        }

        /// <summary>Sum of the squared lengths of the moves of the last step.</summary>
        public double GetvSum() => vSum;
    }
}
