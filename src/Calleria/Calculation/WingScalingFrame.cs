namespace Calleria.Scaling;

/// <summary>
/// Stores the matched-fit parameter values for a frame wing.
/// </summary>
public class WingScalingFrame
{
    /// <summary>
    /// Setters are private, so only members of this class can assign these values.
    /// </summary>
    public double MatchedSpan { get; private set; }
    public double MatchedChord { get; private set; }
    public double MatchedWingtipPositionPct { get; private set; }
    public double MatchedWingtipLengthPct { get; private set; }
    public double MatchedWingtipAngle { get; private set; }
    public double MatchedCenterSweepAngle { get; private set; }
}
