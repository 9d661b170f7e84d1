namespace Canopy
{
    /// <summary>Which canopy edge a canvas curve hangs on; persisted as its int value (ColorProfile.Serialize/Parse).</summary>
    public enum CanopyAnchor
    {
        Side = 0,
        TopFace = 1,
        BottomFace = 2
    }
}
