namespace App.Caching
{
    public static class StaticStorage
    {
        /// <summary>User-string key of an entity's colour label (written by CurveHelper with ColorToLabel).</summary>
        public static readonly string entityColorKey = App.Resources.StringTable2.GetString418();
    }
}
