/*
 * Mutable option holder for one profile build, read by BuildProfile through its getters; the
 * fields start at fixed defaults and the setters store values without validation.
 */
namespace Canopy
{
    public class ProfileSettings
    {
        /// <summary>
        /// Stays null until SetProfile is called.
        /// </summary>
        private ProfileData profile;

        private double height = 6;

        private double width = 1.6;

        private ProfileKind kind = ProfileKind.Visible;

        private int innerSegments = 5;

        private int outerSegments = 7;

        /// <summary>
        /// Linear is the only mode in which BuildProfile adds rib lines.
        /// </summary>
        private SweepMode mode = SweepMode.Linear;

        private int layerCount = 3;

        /// <summary>
        /// BuildProfile treats zero or negative values as 5 segments and ignores this value in
        /// Circlesss mode.
        /// </summary>
        private int sampleCount = 5;

        /// <summary>
        /// Left at the enum's default value until SetSide is called.
        /// </summary>
        private ProfileSide side;

        public ProfileData GetProfile() => profile;
        public void SetProfile(ProfileData value) => profile = value;

        public double GetHeight() => height;
        public void SetHeight(double value) => height = value;

        public double GetWidth() => width;
        public void SetWidth(double value) => width = value;

        public ProfileKind GetKind() => kind;
        public void SetKind(ProfileKind value) => kind = value;

        public int GetInnerSegments() => innerSegments;
        public void SetInnerSegments(int value) => innerSegments = value;

        public int GetOuterSegments() => outerSegments;
        public void SetOuterSegments(int value) => outerSegments = value;

        public SweepMode GetMode() => mode;
        public void SetMode(SweepMode value) => mode = value;

        public int GetLayerCount() => layerCount;
        public void SetLayerCount(int value) => layerCount = value;

        public int GetSampleCount() => sampleCount;
        public void SetSampleCount(int value) => sampleCount = value;

        public ProfileSide GetSide() => side;
        public void SetSide(ProfileSide value) => side = value;
    }
}
