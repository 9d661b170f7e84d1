/*
 * Pairs a list of breps with one color and an optional transparency, which the preview conduit
 * draws with one shaded material per group; a transparency of -1 leaves the conduit's default.
 */
using System.Collections.Generic;
using System.Drawing;
using Rhino.Geometry;

namespace Canopy
{
    /// <summary>
    /// Data structure to store brep and color
    /// </summary>
    public class BrepGroup
    {
        public List<Brep> Breps = new List<Brep>();
        public Color Color = Color.Black;
        public double Transparency = -1;


        public BrepGroup(List<Brep> _breps, Color _color)
        {
            Breps = _breps; Color = _color;
        }

        public BrepGroup(List<Brep> _breps, Color _color, double transparency)
        {
            Breps = _breps; Color = _color; this.Transparency = transparency;
        }


    }
}
