/*
 * Holds the settings of a point-based profile: an anchor mode, mirror and reverse flags, a segment
 * count, an ARGB color and a list of points with smooth flags. It converts these to and from one
 * '|'-separated text token. Serialize writes the fields at fixed positions and Parse reads the
 * same positions, so the two must change together. Describe and ArgbLabel build display text and
 * use a preset name when the color's RGB matches a preset entry.
 */
using App.Resources;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Canopy;

public class ColorProfile
{
    private CanopyAnchor mode;
    private bool isMirrored;
    private bool isReversed;
    /// <summary>
    /// Default segment count, kept when a parsed token's segment field is not an integer.
    /// </summary>
    private int segments = 3;
    private int argb = -29696;
    private List<CurvePoint> points = new List<CurvePoint>();
    /// <summary>
    /// Each entry is an R,G,B triple compared against a color's channels. presetNames is matched by
    /// index, so both arrays must keep the same length and order.
    /// </summary>
    private static readonly int[][] presetColors =
    {
        new[] { 255, 0, 0 },
        new[] { 255, 127, 0 },
        new[] { 255, 165, 0 },
        new[] { 255, 191, 191 },
        new[] { 255, 192, 203 }
    };
    private static readonly string[] presetNames = new string[5]
    {
            StringTable2.GetString421(),
            StringTable2.GetString422(),
            StringTable2.GetString422(),
            StringTable2.GetString423(),
            StringTable2.GetString423()
    };
    public const string FormatVersion = "v2";

    public CanopyAnchor Mode
    {
        get => mode;
        set => mode = value;
    }

    /// <summary>
    /// Alpha is ignored. The name of the first preset whose R, G and B all match is returned,
    /// otherwise null.
    /// </summary>
    public static string LookupName(int argb)
    {
        System.Drawing.Color color = System.Drawing.Color.FromArgb(argb);
        for (int index = 0; index < presetColors.Length; ++index)
        {
            int[] numArray = presetColors[index];
            if ((int)color.R == numArray[0] && (int)color.G == numArray[1] && (int)color.B == numArray[2])
                return presetNames[index];
        }
        return (string)null;
    }

    /// <summary>
    /// With no preset match, the label is built from the numeric A, R, G and B channels.
    /// </summary>
    public string ArgbLabel
    {
        get
        {
            string colorName = LookupName(Argb);
            if (colorName != null)
                return colorName;
            System.Drawing.Color color = System.Drawing.Color.FromArgb(Argb);
            return $"{StringTable2.GetString446()}{color.A}{StringTable2.GetString447()}{color.R}{StringTable2.GetString448()}{color.G}{StringTable2.GetString449()}{color.B}{StringTable2.GetString306()}";
        }
    }

    public bool HasPresetName => LookupName(Argb) != null;

    public bool IsMirrored
    {
        get => isMirrored;
        set => isMirrored = value;
    }

    /// <summary>
    /// Segment count is exposed as a getter/setter method pair rather than a property.
    /// </summary>
    public int Segments() => segments;
    public void Segments(int e) => segments = e;

    public bool IsReversed
    {
        get => isReversed;
        set => isReversed = value;
    }

    public int Argb
    {
        get => argb;
        set => argb = value;
    }

    public List<CurvePoint> Points
    {
        get => points;
        set => points = value;
    }

    /// <summary>
    /// Sorts the absolute Y values and takes the element at Count/2, which is the upper middle for
    /// even counts. For Y values -3, 1, 2, 5 the sorted list is 1, 2, 3, 5, and index 2 gives 3. An
    /// empty list yields 0.
    /// </summary>
    public double MedianMagnitude
    {
        get
        {
            if (Points.Count == 0)
                return 0.0;
            List<double> doubleList = Points.Select(p => Math.Abs(p.Y)).OrderBy(d => d).ToList();
            return doubleList[doubleList.Count / 2];
        }
    }

    public string Describe()
    {
        string str1;
        switch ((int)Mode)
        {
            case 1:
                str1 = StringTable2.GetString450();
                break;
            case 2:
                str1 = StringTable2.GetString451();
                break;
            case 3:
                str1 = StringTable2.GetString452();
                break;
            default:
                str1 = StringTable2.GetString453();
                break;
        }
        // In mode 0 the median is scaled by 100 before formatting, with a different suffix. For
        // example, 0.25 becomes 25 in mode 0 but stays 0.25 in any other mode.
        string str2 = Mode != 0 ? MedianMagnitude.ToString(StringTable2.GetString454()) + StringTable2.GetString455() : (MedianMagnitude * 100.0).ToString(StringTable2.GetString454()) + StringTable2.GetString456();
        string presetName = LookupName(Argb);
        string str3 = presetName != null ? StringTable2.GetString458() + presetName + StringTable2.GetString459() : StringTable2.GetString457();
        return str1 + StringTable2.GetString460() + str2 + StringTable2.GetString460() + str3 + StringTable2.GetString460() + Points.Count.ToString() + StringTable2.GetString461() + (IsReversed ? StringTable2.GetString462() : StringTable2.GetString102()) + (IsMirrored ? StringTable2.GetString463() : StringTable2.GetString102());
    }

    /// <summary>
    /// Field order: header, mode, preset-name flag, mirror flag, segments, points, ARGB, reversed
    /// flag. Numbers use the invariant culture so the decimal separator does not depend on the
    /// user's locale.
    /// </summary>
    public string Serialize()
    {
        CultureInfo invariantCulture = CultureInfo.InvariantCulture;
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(StringTable2.GetString464()).Append('|');
        stringBuilder.Append((int)Mode).Append('|');
        stringBuilder.Append(HasPresetName ? '1' : '0').Append('|');
        stringBuilder.Append(IsMirrored ? '1' : '0').Append('|');
        stringBuilder.Append(Segments()).Append('|');
        stringBuilder.Append(string.Join(StringTable2.GetString219(), Points.Select(p => p.X.ToString(StringTable2.GetString443(), (IFormatProvider)invariantCulture) + StringTable2.GetString442() + p.Y.ToString(StringTable2.GetString443(), (IFormatProvider)invariantCulture) + StringTable2.GetString442() + (p.Smooth ? StringTable2.GetString465() : StringTable2.GetString428()))));
        stringBuilder.Append('|').Append(Argb.ToString((IFormatProvider)invariantCulture));
        stringBuilder.Append('|').Append(IsReversed ? '1' : '0');
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Returns null for blank input, a foreign header (flagged as legacy), fewer than six fields,
    /// or fewer than two valid points. Mode and segment values that fail to parse keep their
    /// defaults. ARGB and the reversed flag are read only when a seventh or eighth field is
    /// present, so shorter tokens still load.
    /// </summary>
    public static ColorProfile Parse(string token, out bool isLegacy)
    {
        isLegacy = false;
        if (string.IsNullOrWhiteSpace(token))
            return (ColorProfile)null;
        CultureInfo invariantCulture = CultureInfo.InvariantCulture;
        string[] strArray1 = token.Split('|');
        if (strArray1[0] != StringTable2.GetString464())
        {
            isLegacy = true;
            return (ColorProfile)null;
        }
        if (strArray1.Length < 6)
            return (ColorProfile)null;
        ColorProfile profile = new ColorProfile();
        int result;
        if (int.TryParse(strArray1[1], NumberStyles.Integer, (IFormatProvider)invariantCulture, out result))
            profile.Mode = (CanopyAnchor)result;
        profile.IsMirrored = strArray1[3] == StringTable2.GetString465();
        int segmentCount;
        if (int.TryParse(strArray1[4], NumberStyles.Integer, (IFormatProvider)invariantCulture, out segmentCount))
            profile.Segments(segmentCount);
        // Points are split on ';' and coordinates on ','. An entry without two parseable numbers
        // is skipped, and the optional third part sets the smooth flag.
        foreach (string str in strArray1[5].Split(';'))
        {
            if (!string.IsNullOrEmpty(str))
            {
                string[] strArray2 = str.Split(',');
                double result1;
                double result2;
                if (strArray2.Length >= 2 && double.TryParse(strArray2[0], NumberStyles.Float, (IFormatProvider)invariantCulture, out result1) && double.TryParse(strArray2[1], NumberStyles.Float, (IFormatProvider)invariantCulture, out result2))
                {
                    bool smooth = strArray2.Length >= 3 && strArray2[2] == StringTable2.GetString465();
                    profile.Points.Add(new CurvePoint(result1, result2, smooth));
                }
            }
        }
        int result3;
        if (strArray1.Length >= 7 && int.TryParse(strArray1[6], NumberStyles.Integer, (IFormatProvider)invariantCulture, out result3))
            profile.Argb = result3;
        if (strArray1.Length >= 8)
            profile.IsReversed = strArray1[7] == StringTable2.GetString465();
        return profile.Points.Count >= 2 ? profile : (ColorProfile)null;
    }
    /// <summary>
    /// Convenience overload for callers that do not need to know whether the token was legacy.
    /// </summary>
    public static ColorProfile Parse(string token) => Parse(token, out var _);

    /// <summary>
    /// One profile point: X and Y coordinates plus a flag marking it as smooth rather than a sharp
    /// corner.
    /// </summary>
    public struct CurvePoint
    {
        public double X;
        public double Y;
        public bool Smooth;

        public CurvePoint(double x, double y, bool smooth = false)
        {
            this.X = x;
            this.Y = y;
            this.Smooth = smooth;
        }
    }
}
