// LockMode is the older name of ProfileSide (CanopyDataLoader passes LockMode.DEFAULT for the profile side).
global using LockMode = Canopy.ProfileSide;

namespace Canopy
{
    public enum ProfileSide
    {
        Top = 0,
        Bottom = 1,
        DEFAULT = Top
    }

    public enum SweepMode
    {
        Linear,
        Circlesss,
        ByCount,
        ByPosition
    }

    public enum ProfileKind
    {
        Visible,
        Primary,
        Secondary
    }
}
