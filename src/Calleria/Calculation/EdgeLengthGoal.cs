/*
 * Defines a solver goal for one edge between two particles. Each call to Calculate measures the
 * current edge and moves both ends equally toward the rest length. It weights that move by a
 * stiffness that grows with stretch once the slack ratio is passed.
 */
using System;
using System.Collections.Generic;
using KangarooSolver;
using Rhino.Geometry;

namespace Canopy
{
    /// <summary>
    /// Pulls two particles toward a rest length, stiffening once the edge is stretched beyond the slack ratio.
    /// </summary>
    public class EdgeLengthGoal : GoalObject
    {
        public double RestLength;
        public double BaseStrength;
        public double SlackRatio;
        public double StretchExponent;

        public EdgeLengthGoal(
            Point3d startPt,
            Point3d endPt,
            double segmentLen,
            double curveLen,
            double tolerance = 0.02,
            double compressionStiffness = 5.0)
        {
            PPos = new Point3d[] { startPt, endPt };
            Move = new Vector3d[2];
            Weighting = new double[2];

            // The arguments map by position: segmentLen becomes RestLength, curveLen becomes
            // BaseStrength, tolerance becomes SlackRatio and compressionStiffness becomes
            // StretchExponent.
            RestLength = segmentLen;
            BaseStrength = curveLen;
            SlackRatio = tolerance;
            StretchExponent = compressionStiffness;
        }

        public override void Calculate(List<Particle> p)
        {
            Vector3d edgeVector = p[PIndex[1]].Position - p[PIndex[0]].Position;
            double currentistance = edgeVector.Length;

            // A near-zero edge has no direction, so the call returns and Move and Weighting keep
            // their previous values.
            if (currentistance < 1e-12) return;

            double stretchRatio = (currentistance - RestLength) / RestLength;
            double snapStiffness = BaseStrength;

            if (stretchRatio > SlackRatio)
            {
                // Example: RestLength 1 and length 1.5 give a ratio of 0.5, above the 0.02
                // default, so stiffness is BaseStrength times 1.5^5, about 7.6 times BaseStrength.
                snapStiffness *= Math.Pow(1.0 + stretchRatio, StretchExponent);
            }

            // Each end takes half the length error. With rest 1 and length 1.5 the correction is
            // edge/6, which is 0.25 per end and closes the 0.5 gap. A shorter edge gives a
            // negative factor, which pushes the ends apart.
            Vector3d correction = edgeVector * (1.0 - RestLength / currentistance) * 0.5;
            Move[0] = correction;
            Move[1] = -correction;
            Weighting[0] = Weighting[1] = snapStiffness;
        }
    }
}
