/*
 * Holds one drawing flag per wing component for the preview, which ParameterStore applies to the
 * wing model through ApplyPreview before each generation and on RedrawWing. The tensioned tube and
 * tensioned middle strut start hidden, and the other flags start shown.
 */
namespace Calleria.UI.Stores
{
    public class PreviewPreferences
    {
        public bool DrawCanopy;
        public bool DrawLeadingTube;
        public bool DrawProfiles;
        public bool DrawPoints;
        public bool DrawTensionedTube;
        public bool DrawMiddleStrout;
        public bool DrawTensionedMiddleStrut;
        public bool DrawLEFlairingVis;

        public PreviewPreferences()
        {
            DrawCanopy = true;
            DrawLeadingTube = true;
            DrawProfiles = true;
            DrawPoints = true;
            DrawTensionedTube = false;
            DrawMiddleStrout = true;
            DrawTensionedMiddleStrut = false;
            DrawLEFlairingVis = true;
        }
    }
}
