namespace Calleria.Scaling
{
    /// <summary>
    /// Holds the current user-selected scaling parameters.
    /// </summary>
    public class ScalingParameters
    {
        /// <summary>Spanwise scale factor (1.0 = unchanged).</summary>
        public double SpanScale { get; set; } = 1.0;

        /// <summary>Chordwise scale factor (1.0 = unchanged).</summary>
        public double ChordScale { get; set; } = 1.0;

        /// <summary>
        /// When true, ChordScale mirrors SpanScale — scaling is uniform and
        /// the camber aspect ratio is preserved.
        /// </summary>
        public bool ChainSpanAndChord { get; set; } = true;

        /// <summary>
        /// How much the leading-edge tube diameters follow the chord scale.
        /// 0 = diameter unchanged, 0.5 = half the chord effect, 1 = diameters scale fully
        /// with the chord.
        /// </summary>
        public double DiameterScaleRatio { get; set; } = 1.0;

        /// <summary>
        /// Stored without clamping. Unlike DiameterScaleRatio, the view model applies no range to
        /// it.
        /// </summary>
        public double LETubeProportion { get; set; } = 1.0;

        /// <summary>
        /// Fallback defaults. ScalingViewModel replaces these four with GetFreshWingData values
        /// when that returns data.
        /// </summary>
        public double WingtipPositionPct { get; set; } = 50;
        public double WingtipLengthPct { get; set; } = 40;
        public double WingtipAngle { get; set; } = 3;
        public double CenterSweepAngle { get; set; } = 1;

        /// <summary>
        /// Effective diameter scale, derived from the chord scale and diameter ratio.
        /// </summary>
        public double EffectiveDiameterScale =>
            1.0 + (ChordScale - 1.0) * DiameterScaleRatio;
    }
}
