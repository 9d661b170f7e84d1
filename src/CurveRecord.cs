/*
 * Holds its own copy of a curve, made by DuplicateCurve, with a threshold and flags that callers
 * set after construction; only IsMarked restricts its setter to internal code.
 */
using Rhino.Geometry;

namespace Canopy
{
    public class CurveRecord
    {
        public Rhino.Geometry.Curve Source { get; set; }

        public double Threshold { get; set; }

        public bool IsClosed { get; set; }

        public bool IsFlipped { get; set; }

        public bool IsValid { get; set; }

        public bool IsMarked { get; internal set; }

        public CurveRecord(Curve curve)
        {
          this.Source = curve.DuplicateCurve();
        
        }
      
    }
}
