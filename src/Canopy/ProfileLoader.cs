/*
 * Collects the embedded wing profiles into a new list. Any exception is written to the Rhino
 * command line and not rethrown. The loaded count is always reported, and the method returns
 * whatever the list holds at that point.
 */
using System;
using System.Collections.Generic;

using App.Resources;

namespace Canopy
{
    public static class ProfileLoader
    {
        public static List<ProfileData> LoadProfiles()
        {
            var allInfo = new List<ProfileData>();
            try
            {
                allInfo.AddRange(WingLoader.LoadEmbeddedWings());
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine(StringTable2.GetString163() + ex);
            }
            Rhino.RhinoApp.WriteLine(StringTable2.GetString164() + allInfo.Count + StringTable2.GetString165());
            return allInfo;
        }
    }
}
