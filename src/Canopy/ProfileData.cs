/*
 * Holds one loaded profile as a read-only bundle: names, sizes, point sets, offset and parameter
 * arrays, counts, a side and four margins. The constructor fixes all of these, and each has one
 * getter to read it back. The only changeable part is the layer value, which starts at its type's
 * default and is filled in later through SetLayer. Arrays are stored and returned by reference, so
 * each readonly field keeps the same array, but anyone holding that array can still change its
 * elements, and every caller sees the change.
 */
using Rhino.Display;
using Rhino.Geometry;

namespace Canopy
{
    public class ProfileData
    {
        private readonly string name;

        private readonly string category;

        private readonly double thickness;

        private readonly double radius;

        /// <summary>
        /// Point arrays hold whatever the caller passed, possibly null, and their lengths are not
        /// tied to segments, steps or count here.
        /// </summary>
        private readonly Point3d[] outerPoints;

        private readonly Point3d[] innerPoints;

        private readonly Point3d[] leftPoints;

        private readonly Point3d[] rightPoints;

        private readonly Point3d[] topPoints;

        private readonly Point3d[] bottomPoints;

        private readonly Point3d[] controlPoints;

        private readonly double[] outerOffsets;

        private readonly double[] innerOffsets;

        private readonly double baseOffset;

        private readonly double[] startParams;

        private readonly double endOffset;

        private readonly double[] endParams;

        private readonly double tolerance;

        private readonly double[] weights;

        private readonly double bias;

        private readonly double[] angles;

        private readonly double spacing;

        private readonly double[] lengths;

        private readonly double scale;

        /// <summary>
        /// Integer counts are stored without range checks, so zero or negative values pass through
        /// unchanged.
        /// </summary>
        private readonly int segments;

        private readonly int steps;

        private readonly int count;

        private readonly ProfileSide side;

        private readonly double marginTop;

        private readonly double marginBottom;

        private readonly double marginLeft;

        private readonly double marginRight;

        /// <summary>
        /// This field is not readonly and is not a constructor parameter, so GetLayer returns the
        /// default value of WingLoader.WingParameters2 until SetLayer runs.
        /// </summary>
        private WingLoader.WingParameters2 layer;

        /// <summary>
        /// Copies each argument to the field of the same name with no checks. Many neighbouring
        /// parameters share the type double or double[], so swapping two positional arguments still
        /// compiles; named arguments guard against that.
        /// </summary>
        public ProfileData(string name, string category, double thickness, double radius,
            Point3d[] outerPoints, Point3d[] innerPoints, Point3d[] leftPoints, Point3d[] rightPoints,
            Point3d[] topPoints, Point3d[] bottomPoints, Point3d[] controlPoints,
            double[] outerOffsets, double[] innerOffsets, double baseOffset, double[] startParams,
            double endOffset, double[] endParams, double tolerance, double[] weights, double bias,
            double[] angles, double spacing, double[] lengths, double scale,
            int segments, int steps, int count, ProfileSide side,
            double marginTop, double marginBottom, double marginLeft, double marginRight)
        {
            this.name = name;
            this.category = category;
            this.thickness = thickness;
            this.radius = radius;
            this.outerPoints = outerPoints;
            this.innerPoints = innerPoints;
            this.leftPoints = leftPoints;
            this.rightPoints = rightPoints;
            this.topPoints = topPoints;
            this.bottomPoints = bottomPoints;
            this.controlPoints = controlPoints;
            this.outerOffsets = outerOffsets;
            this.innerOffsets = innerOffsets;
            this.baseOffset = baseOffset;
            this.startParams = startParams;
            this.endOffset = endOffset;
            this.endParams = endParams;
            this.tolerance = tolerance;
            this.weights = weights;
            this.bias = bias;
            this.angles = angles;
            this.spacing = spacing;
            this.lengths = lengths;
            this.scale = scale;
            this.segments = segments;
            this.steps = steps;
            this.count = count;
            this.side = side;
            this.marginTop = marginTop;
            this.marginBottom = marginBottom;
            this.marginLeft = marginLeft;
            this.marginRight = marginRight;
        }

        public string GetName() => name;
        public string GetCategory() => category;
        public double GetThickness() => thickness;
        public double GetRadius() => radius;
        /// <summary>
        /// Returns the stored array itself, not a copy, and the same holds for every array getter
        /// below.
        /// </summary>
        public Point3d[] GetOuterPoints() => outerPoints;
        public Point3d[] GetInnerPoints() => innerPoints;
        public Point3d[] GetLeftPoints() => leftPoints;
        public Point3d[] GetRightPoints() => rightPoints;
        public Point3d[] GetTopPoints() => topPoints;
        public Point3d[] GetBottomPoints() => bottomPoints;
        public Point3d[] GetControlPoints() => controlPoints;
        public double[] GetOuterOffsets() => outerOffsets;
        public double[] GetInnerOffsets() => innerOffsets;
        public double GetBaseOffset() => baseOffset;
        public double[] GetStartParams() => startParams;
        public double GetEndOffset() => endOffset;
        public double[] GetEndParams() => endParams;
        public double GetTolerance() => tolerance;
        public double[] GetWeights() => weights;
        public double GetBias() => bias;
        public double[] GetAngles() => angles;
        public double GetSpacing() => spacing;
        public double[] GetLengths() => lengths;
        public double GetScale() => scale;
        public int GetSegments() => segments;
        public int GetSteps() => steps;
        public int GetCount() => count;
        public ProfileSide GetSide() => side;
        public double GetMarginTop() => marginTop;
        public double GetMarginBottom() => marginBottom;
        public double GetMarginLeft() => marginLeft;
        public double GetMarginRight() => marginRight;
        public WingLoader.WingParameters2 GetLayer() => layer;
        /// <summary>
        /// The only setter; it replaces any layer set before.
        /// </summary>
        public void SetLayer(WingLoader.WingParameters2 value) => layer = value;
    }
}
