/*
 * Holds a piece of text with its position, height, orientation plane and color, and draws it as 3D
 * Arial text. Both constructors treat a default Plane or Color as not given. A missing plane
 * becomes a plane at the location with the world Z normal, and a missing color becomes black. Only
 * the second constructor sets the height, which otherwise stays 40. Draw moves the plane to the
 * current Origin each time, so changing Origin moves the text.
 */
using App.Resources;
using Rhino.Display;
using Rhino.Geometry;
using System.Drawing;

namespace Canopy
{
    public class TextLabel
    {
        string text = StringTable2.GetString102();
        Point3d location = new Point3d(0, 0, 0);
        double textHeight = 40;
        Plane plane = Plane.WorldXY;
        Color color;

        public string Text { get { return text; } set { text = value; } }
        public Point3d Origin { get { return location; } set { location = value; } }
        public double Height { get { return textHeight; } set { textHeight = value; } }
        public Plane Orientation() => plane;
        public Color Color { get { return color; } set { color = value; } }

        public TextLabel(string _text, Point3d _location, Plane _plane = default(Plane), Color _color = default(Color))
        {
            this.text = _text;
            this.location = _location;

            if (_plane == default(Plane))
            {
                this.plane = new Plane(_location, Plane.WorldXY.Normal);
            }
            else
            {
                this.plane = _plane;
            }

            if (_color == default(Color))
            {
                this.color = Color.Black;
            }
            else
            {
                this.color = _color;
            }
        }

        public TextLabel(string _text, Point3d _location, double _textHeight, Plane _plane = default(Plane), Color _color = default(Color))
        {
            this.text = _text;
            this.location = _location;

            if (_plane == default(Plane))
            {
                this.plane = new Plane(_location, Plane.WorldXY.Normal);
            }
            else
            {
                this.plane = _plane;
            }

            if (_color == default(Color))
            {
                this.color = Color.Black;
            }
            else
            {
                this.color = _color;
            }

            this.textHeight = _textHeight;
        }

        public void Draw(DrawEventArgs e)
        {
            this.location = location;

            // Rebuilding the plane from the origin and the stored normal keeps only the normal of
            // a custom plane, not its in-plane axes.
            this.plane = new Plane(location, plane.Normal);

            // A null Text draws nothing instead of being passed to Draw3dText.
            if (text != null)
            {
                e.Display.Draw3dText(this.text, this.color, this.plane, this.textHeight, "Arial");
            }
        }
    }
}
