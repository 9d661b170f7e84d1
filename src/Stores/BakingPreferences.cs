/*
 * Holds one bake flag per wing component, and every flag starts false.
 * ParameterStore.BakeSelectedComponents hands this object to the computed result, so nothing is
 * selected until the UI sets a flag.
 */
namespace Calleria.UI.Stores
{
    public class BakingPreferences
    {
        public bool BakeCanopy;
        public bool BakeLeadingTube;
        public bool BakeProfiles;
        public bool BakePoints;
        public bool BakeTensionedTube;
        public bool BakeMiddleStrut;
        public bool BakeTensionedMiddleStrut;
        public bool BakeWingDetails;

        public BakingPreferences()
        {
            BakeCanopy = false;
            BakeLeadingTube = false;
            BakeProfiles = false;
            BakePoints = false;
            BakeTensionedTube = false;
            BakeMiddleStrut = false;
            BakeTensionedMiddleStrut = false;
            BakeWingDetails = false;
        }
    }
}
