using Canopy;
using Xunit;

namespace Calleria.Tests
{
    public class StringTableTests
    {
        // A canvas curve's colour profile is kept in the document strings: its version tag, separators, flags and
        // round-trip number format must read back what they wrote.
        [Fact]
        public void ColorProfileReadsBackWhatItWrites()
        {
            var profile = new ColorProfile { Mode = CanopyAnchor.TopFace, IsMirrored = true, IsReversed = true, Argb = -65536 };
            profile.Segments(5);
            profile.Points.Add(new ColorProfile.CurvePoint(0.1, 1.0 / 3.0, true));
            profile.Points.Add(new ColorProfile.CurvePoint(0.9, -2.5e-7));

            var read = ColorProfile.Parse(profile.Serialize(), out bool legacy);

            Assert.False(legacy);
            Assert.Equal(CanopyAnchor.TopFace, read.Mode);
            Assert.True(read.IsMirrored && read.IsReversed);
            Assert.Equal(5, read.Segments());
            Assert.Equal(-65536, read.Argb);
            Assert.Equal(1.0 / 3.0, read.Points[0].Y);
            Assert.True(read.Points[0].Smooth);
            Assert.Equal(-2.5e-7, read.Points[1].Y);
            Assert.False(read.Points[1].Smooth);
        }
    }
}
