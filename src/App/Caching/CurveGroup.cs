/*
 * Holds a list of curves drawn with one shared color and an optional transparency, which the
 * preview conduit draws as a group. The first constructor switches the group to per-curve colors
 * and, when asked, fills CurveColors from each curve's user string under
 * StaticStorage.entityColorKey through LabelToColor; the second sets a transparency instead.
 */
using Canopy;
using Rhino.Geometry;
using System.Collections.Generic;
using System.Drawing;

namespace App.Caching
{
    /// <summary>
    /// Contains a list of curves to be drawn with the same color.
    /// </summary>
    public class CurveGroup : CurveHelper
    {
        public List<Curve> Curves = new List<Curve>();
        public Color Color = Color.Black;
        /// <summary>
        /// -1 means no override, so the conduit keeps its own default transparency.
        /// </summary>
        public double Transparency = -1;
        public bool UseCustomColors;

        List<Color> _curveColors = new List<Color>();

        public List<Color> CurveColors
        {
            get { return _curveColors; }
            internal set { _curveColors = value; }
        }

        public CurveGroup(List<Curve> _curves, Color _color, bool DrawColoredCrvs = false)
        {
            this.Curves = _curves;
            this.UseCustomColors = true;

            if (DrawColoredCrvs)
            {
                for (int i = 0; i < _curves.Count; i++)
                {
                    var str = _curves[i].GetUserString(StaticStorage.entityColorKey);

                    Color c = LabelToColor(str);

                    CurveColors.Add(c);
                }
            }

            this.Color = _color;
        }

        public CurveGroup(List<Curve> _curves, Color _color, double _transparency)
        {
            this.Curves = _curves;
            this.Color = _color;
            this.Transparency = _transparency;

        }
    }
}
