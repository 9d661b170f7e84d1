/*
 * Holds one sample along a curve: its anchor and position, tangent, left, right and normal points,
 * width, and two flags. Position and Width can be set only from code in the same assembly.
 */
namespace Canopy
{
    public class SamplePoint
    {
        private Rhino.Geometry.Point3d anchor;
        public Rhino.Geometry.Point3d Anchor
        {
            get { return this.anchor; }
            set { this.anchor = value; }
        }

        private Rhino.Geometry.Point3d leftPoint;
        public Rhino.Geometry.Point3d LeftPoint
        {
            get { return this.leftPoint; }
            set { this.leftPoint = value; }
        }

        private Rhino.Geometry.Vector3d tangent;
        public Rhino.Geometry.Vector3d Tangent
        {
            get { return this.tangent; }
            set { this.tangent = value; }
        }

        /// <summary>
        /// CurveResampler sets IsFixed on every sample it builds and HasTarget only on samples made
        /// from drivers.
        /// </summary>
        private bool isFixed = false;
        public bool IsFixed
        {
            get { return this.isFixed; }
            set { this.isFixed = value; }
        }

        private bool hasTarget = false;
        public bool HasTarget
        {
            get { return this.hasTarget; }
            set { this.hasTarget = value; }
        }


        /// <summary>
        /// The constructor does not set Position, so it keeps its default until code in this
        /// assembly assigns it; CurveResampler sets it to the same point as Anchor.
        /// </summary>
        private Rhino.Geometry.Point3d position;
        public Rhino.Geometry.Point3d Position
        {
            get { return this.position; }
            internal set { this.position = value; }
        }

        private double width;
        public double Width
        {
            get { return this.width; }
            internal set { this.width = value; }
        }

        private Rhino.Geometry.Point3d rightPoint;
        public Rhino.Geometry.Point3d RightPoint
        {
            get { return this.rightPoint; }
            set { this.rightPoint = value; }
        }

        private Rhino.Geometry.Point3d normalPoint;
        public Rhino.Geometry.Point3d NormalPoint
        {
            get { return this.normalPoint; }
            set { this.normalPoint = value; }
        }

        public SamplePoint (Rhino.Geometry.Point3d anchor, Rhino.Geometry.Vector3d tangent, Rhino.Geometry.Point3d normalPoint = default)
        {
            Anchor = anchor;

            Tangent = tangent;

            // Point3d's default is the origin, so an omitted argument and an explicit origin both
            // leave NormalPoint at the origin.
            if (normalPoint != default)
                NormalPoint = normalPoint;
        }
    }
}
