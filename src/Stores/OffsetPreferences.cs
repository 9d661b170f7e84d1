namespace Calleria.UI.Stores
{
    public class OffsetPreferences
    {
    }
}
