/*
 * Splits every section profile into a fixed number of pieces and builds one surface network per
 * piece: slice j of each profile feeds builder j, each builder is then built, and their joined
 * breps are gathered into one list. BuildPieces replaces both the breps and the pieces lists on
 * every call, so set the curves and spacings before calling it. The getters return the live lists,
 * not copies.
 */
using System.Collections.Generic;
using Rhino.Geometry;
using App.Surfaces;
using Canopy;

namespace App.Caching
{
    public class PanelBuilder: CurveHelper
    {
        private List<SectionProfile> curves = new List<SectionProfile>();
        private List<Brep> breps = new List<Brep>();
        private List<CurveNetworkBuilder> pieces = new List<CurveNetworkBuilder>();

        private double tolerance = -1;
        /// <summary>
        /// Starts empty and is passed unchanged to SliceAtPercents unless SetSpacings is called.
        /// </summary>
        private List<double> spacings = new List<double>();

        private bool simplify = false;

        public PanelBuilder(List<SectionProfile> curves, double tolerance = -1, bool simplify = false)
        {
            this.curves = curves;
            this.tolerance = tolerance;
            this.simplify = simplify;
        }

        public List<SectionProfile> GetCurves()
        {
            return this.curves;
        }

        public void SetCurves(List<SectionProfile> value)
        {
            this.curves = value;
        }

        public List<Brep> GetBreps()
        {
            return this.breps;
        }

        private void SetBreps(List<Brep> value)
        {
            this.breps = value;
        }

        public List<CurveNetworkBuilder> GetPieces()
        {
            return this.pieces;
        }

        private void SetPieces(List<CurveNetworkBuilder> value)
        {
            this.pieces = value;
        }

        public double GetTolerance()
        {
            return this.tolerance;
        }

        public void SetTolerance(double value)
        {
            this.tolerance = value;
        }

        public List<double> GetSpacings()
        {
            return this.spacings;
        }

        public void SetSpacings(List<double> value)
        {
            this.spacings = value;
        }

        public bool GetSimplify()
        {
            return this.simplify;
        }

        public void SetSimplify(bool value)
        {
            this.simplify = value;
        }

        /// <summary>
        /// With a count of 0 no builders are made, and breps and pieces end up empty.
        /// </summary>
        public void BuildPieces(int count)
        {
            int pieceCount = count;

            var builders = new List<CurveNetworkBuilder>(3);
            for (int i = 0; i < pieceCount; i++)
            {
                builders.Add(new CurveNetworkBuilder(false));
            }

            for (int i = 0; i < this.curves.Count; i++)
            {
                // Each profile has its corner points classified before it is sliced into
                // pieceCount parts at the given spacings.
                this.curves[i].ClassifyCornerPoints();
                var slices = this.curves[i].SliceAtPercents(pieceCount, spacings);
                // A profile whose slicing returns null or the wrong number of slices is skipped
                // entirely, so every builder receives units from the same profiles in the same
                // order.
                if (slices != null && slices.Count == builders.Count)
                {
                    for (int j = 0; j < builders.Count; j++)
                    {
                        builders[j].AddUnit(slices[j].Surface(), slices[j].Points);
                        builders[j].Curves.AddRange(slices[j].Curves());
                    }
                }
            }

            // The list is rebuilt here, so calling the method again doesn't add to earlier
            // results.
            this.breps = new List<Brep>();
            for (int i = 0; i < builders.Count; i++)
            {
                builders[i].Build(false);
                this.breps.AddRange(builders[i].JoinedBreps);
            }

            // A new list is made, but it holds the same builder objects whose breps were just
            // collected.
            this.pieces = new List<CurveNetworkBuilder>(builders);
        }
    }
}
