/*
 * Holds the outcome of a solve: convergence flag, iteration count, largest residual, elapsed time
 * and the resulting curve, points and meshes. Each value sits behind a pair of get and set
 * methods, and Describe formats the numeric part into one text line.
 */
using System;
using System.Collections.Generic;
using App.Resources;
using Rhino.Geometry;

namespace Canopy
{
    public class SolveReport
    {
        private bool _converged;
        private int _iterationCount;
        private double _maxResidual;
        private TimeSpan _elapsed;
        /// <summary>
        /// The geometry fields hold whatever references the setters receive. The list getters hand
        /// back that same list object, so any change a caller makes to it shows up in the report.
        /// </summary>
        private Curve _path;
        private List<Point3d> _points;
        private List<Mesh> _meshes;
        private List<Mesh> _extraMeshes;

        public bool GetConverged()
        {
            return _converged;
        }

        public void SetConverged(bool value)
        {
            _converged = value;
        }

        public int GetIterationCount()
        {
            return _iterationCount;
        }

        public void SetIterationCount(int value)
        {
            _iterationCount = value;
        }

        public double GetMaxResidual()
        {
            return _maxResidual;
        }

        public void SetMaxResidual(double value)
        {
            _maxResidual = value;
        }

        public TimeSpan GetElapsed()
        {
            return _elapsed;
        }

        public void SetElapsed(TimeSpan value)
        {
            _elapsed = value;
        }

        public Curve GetPath()
        {
            return _path;
        }

        public void SetPath(Curve value)
        {
            _path = value;
        }

        public List<Point3d> GetPoints()
        {
            return _points;
        }

        public void SetPoints(List<Point3d> value)
        {
            _points = value;
        }

        public List<Mesh> GetMeshes()
        {
            return _meshes;
        }

        public void SetMeshes(List<Mesh> value)
        {
            _meshes = value;
        }

        public List<Mesh> GetExtraMeshes()
        {
            return _extraMeshes;
        }

        public void SetExtraMeshes(List<Mesh> value)
        {
            _extraMeshes = value;
        }

        public string Describe()
        {
            // Joins labels from StringTable2 with the converged flag, iteration count, residual
            // and elapsed seconds. The residual and the seconds are formatted with format strings
            // from the same table. The path, points and meshes are left out of the text.
            return StringTable2.GetString205() + GetConverged()
                + StringTable2.GetString206() + GetIterationCount()
                + StringTable2.GetString207() + GetMaxResidual().ToString(StringTable2.GetString208())
                + StringTable2.GetString209() + GetElapsed().TotalSeconds.ToString(StringTable2.GetString68())
                + StringTable2.GetString210();
        }
    }
}
