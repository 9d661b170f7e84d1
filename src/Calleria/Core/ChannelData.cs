/*
 * Holds per-rib lists and single cell values for a wing, mostly behind paired getter and setter
 * methods, and exposes them again under descriptive property names tagged with their spreadsheet
 * cells. Process() runs PrepareRibs, then RecordValues, then drops zeros from Totals. PrepareRibs
 * makes one existence flag per Heights entry, where nonzero means present, and keeps only the
 * flagged entries of each rib list. Heights and Starts use the flags as they are, while Widths,
 * Ends, Offsets, Lefts, Rights and Indices get an extra leading true, so those lists are expected
 * to be one entry longer. RecordValues then adds the single values to the trimmed lists.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Canopy
{
public class ChannelData
{
    /// <summary>
    /// One flag per Heights entry, filled by ReadRibExists and read by PrepareRibs; entries are
    /// only ever appended.
    /// </summary>
    private List<bool> ribExists = new List<bool>();
    public List<double> Heights = new List<double>();
    public List<double> Starts = new List<double>();
    public double StartValue;
    public List<double> Widths = new List<double>();
    public double WidthValue;
    public List<double> Ends = new List<double>();
    public double EndValue;
    public List<double> Offsets = new List<double>();
    public double OffsetValue;

    /// <summary>
    /// Each backing field below has a no-argument getter and a one-argument setter of the same
    /// name; list setters store the caller's list object itself, so later changes to that list show
    /// up here.
    /// </summary>
    private List<double> lefts = new List<double>(); public List<double> Lefts() => lefts; public void Lefts(List<double> e) => lefts = e;
    private double gain; public double Gain() => gain; public void Gain(double e) => gain = e;
    private List<double> rights = new List<double>(); public List<double> Rights() => rights; public void Rights(List<double> e) => rights = e;
    private double threshold; public double Threshold() => threshold; public void Threshold(double e) => threshold = e;
    private double bias; public double Bias() => bias; public void Bias(double e) => bias = e;
    private double minimumValue = -1; public double MinimumValue() => minimumValue; public void MinimumValue(double e) => minimumValue = e;
    private List<double> tops = new List<double>(); public List<double> Tops() => tops; public void Tops(List<double> e) => tops = e;
    private List<double> bottoms = new List<double>(); public List<double> Bottoms() => bottoms; public void Bottoms(List<double> e) => bottoms = e;
    private List<double> centers = new List<double>(); public List<double> Centers() => centers; public void Centers(List<double> e) => centers = e;
    private List<string> labels = new List<string>(); public List<string> Labels() => labels; public void Labels(List<string> e) => labels = e;
    private List<double> lows = new List<double>(); public List<double> Lows() => lows; public void Lows(List<double> e) => lows = e;
    private List<double> highs = new List<double>(); public List<double> Highs() => highs; public void Highs(List<double> e) => highs = e;
    private List<double> medians = new List<double>(); public List<double> Medians() => medians; public void Medians(List<double> e) => medians = e;
    private List<string> names = new List<string>(); public List<string> Names() => names; public void Names(List<string> e) => names = e;
    private List<int> indices = new List<int>(); public List<int> Indices() => indices; public void Indices(List<int> e) => indices = e;
    private List<double> samples = new List<double>(); public List<double> Samples() => samples; public void Samples(List<double> e) => samples = e;
    private double slope; public double Slope() => slope; public void Slope(double e) => slope = e;
    private double intercept; public double Intercept() => intercept; public void Intercept(double e) => intercept = e;
    private double scale; public double Scale() => scale; public void Scale(double e) => scale = e;
    private double offset; public double Offset() => offset; public void Offset(double e) => offset = e;
    private double tolerance; public double Tolerance() => tolerance; public void Tolerance(double e) => tolerance = e;
    /// <summary>
    /// The index, bound, count and lock setters are internal, so outside code cannot call them
    /// directly; but the descriptive properties that wrap most of them have public setters.
    /// </summary>
    private int firstIndex; public int FirstIndex() => firstIndex; internal void FirstIndex(int e) => firstIndex = e;
    private int secondIndex; public int SecondIndex() => secondIndex; internal void SecondIndex(int e) => secondIndex = e;
    private int thirdIndex; public int ThirdIndex() => thirdIndex; internal void ThirdIndex(int e) => thirdIndex = e;
    private int fourthIndex; public int FourthIndex() => fourthIndex; internal void FourthIndex(int e) => fourthIndex = e;
    private int fifthIndex; public int FifthIndex() => fifthIndex; internal void FifthIndex(int e) => fifthIndex = e;
    private int sixthIndex; public int SixthIndex() => sixthIndex; internal void SixthIndex(int e) => sixthIndex = e;
    private bool isLocked; public bool IsLocked() => isLocked; internal void IsLocked(bool e) => isLocked = e;
    private List<double> peaks = new List<double>(); public List<double> Peaks() => peaks; public void Peaks(List<double> e) => peaks = e;
    private List<double> valleys = new List<double>(); public List<double> Valleys() => valleys; public void Valleys(List<double> e) => valleys = e;
    private List<double> totals = new List<double>(); public List<double> Totals() => totals; public void Totals(List<double> e) => totals = e;
    private double minimum; public double Minimum() => minimum; internal void Minimum(double e) => minimum = e;
    private double maximum; public double Maximum() => maximum; internal void Maximum(double e) => maximum = e;
    private int count; public int Count() => count; internal void Count(int e) => count = e;
    private double start; public double Start() => start; public void Start(double e) => start = e;
    private double end; public double End() => end; public void End(double e) => end = e;
    private double step; public double Step() => step; public void Step(double e) => step = e;
    private double width; public double Width() => width; public void Width(double e) => width = e;
    private double lowerLimit = -1000; public double LowerLimit() => lowerLimit; public void LowerLimit(double e) => lowerLimit = e;
    private double left; public double Left() => left; public void Left(double e) => left = e;
    private double right; public double Right() => right; public void Right(double e) => right = e;
    private double top; public double Top() => top; public void Top(double e) => top = e;
    private double bottom; public double Bottom() => bottom; public void Bottom(double e) => bottom = e;
    private double depth; public double Depth() => depth; public void Depth(double e) => depth = e;
    private double radius; public double Radius() => radius; public void Radius(double e) => radius = e;
    private bool isVisible; public bool IsVisible() => isVisible; public void IsVisible(bool e) => isVisible = e;
    private double pitch; public double Pitch() => pitch; public void Pitch(double e) => pitch = e;
    private double roll; public double Roll() => roll; public void Roll(double e) => roll = e;
    private double yaw; public double Yaw() => yaw; public void Yaw(double e) => yaw = e;
    private double zoom; public double Zoom() => zoom; public void Zoom(double e) => zoom = e;

    // Descriptive names (template wings: RhinoExcelExporter, WingMath) of the members the Excel writers use for the same cell.
    public double LeIntersegmentOffset { get => Slope(); set => Slope(value); } // H24
    public double LeClosingSeamOffset { get => Intercept(); set => Intercept(value); } // H25
    public double SowToLineOffset { get => Start(); set => Start(value); } // H26
    public double LeadingEdgeBladderExtension { get => Yaw(); set => Yaw(value); } // H27
    public double LeadingEdgeBladderAllowance { get => Zoom(); set => Zoom(value); } // H28
    public double CanopyCenterOffset { get => End(); set => End(value); } // H30
    public double TrailingEdgeFoldover { get => Step(); set => Step(value); } // H31
    /// <summary>
    /// The point-density properties do not map to the index methods in order: I26 uses SixthIndex,
    /// while L24 to L26 use ThirdIndex to FifthIndex.
    /// </summary>
    public int LeIntersegmentPointDensity { get => FirstIndex(); set => FirstIndex(value); } // I24
    public int LeClosingSeamPointDensity { get => SecondIndex(); set => SecondIndex(value); } // I25
    public int LeSowtolinePointDensity { get => SixthIndex(); set => SixthIndex(value); } // I26
    public double StrutIntersegmentOffset { get => Scale(); set => Scale(value); } // K24
    public double StrutClosingSeamOffset { get => Offset(); set => Offset(value); } // K25
    public double LeIntersectionSeamAllowance { get => Tolerance(); set => Tolerance(value); } // K26
    public double MiddleStrutBladderExtension { get => Pitch(); set => Pitch(value); } // K27
    public double MiddleStrutBladderAllowance { get => Roll(); set => Roll(value); } // K28
    public int StrutIntersegmentPointDensity { get => ThirdIndex(); set => ThirdIndex(value); } // L24
    public int StrutClosingSeamPointDensity { get => FourthIndex(); set => FourthIndex(value); } // L25
    public int LeIntersectionPointDensity { get => FifthIndex(); set => FifthIndex(value); } // L26
    public double StrutTensioningRotation { get => Width(); set => Width(value); } // E48
    public double TensionedStrutTrimming { get => LowerLimit(); set => LowerLimit(value); } // E49
    public double WingShapeWingtipPositionPct { get => Top(); set => Top(value); } // L5
    public double WingShapeWingtipLengthPct { get => Bottom(); set => Bottom(value); } // L6
    public double WingShapeWingtipAngle { get => Depth(); set => Depth(value); } // L7
    public double WingShapeCenterSweepAngle { get => Radius(); set => Radius(value); } // L8
    public bool WingShapeDrawGuideFrame { get => IsVisible(); set => IsVisible(value); } // L9
    /// <summary>
    /// Reading this gives the live Indices list, which PrepareRibs replaces with a trimmed copy; a
    /// reference taken before Process still holds the untrimmed entries.
    /// </summary>
    public List<int> SegmentIndices { get => Indices(); set => Indices(value); } // I5:I18
    public int SegmentCount { get => Count(); set => Count(value); }
    public List<double> UpperPercents { get => Valleys(); set => Valleys(value); } // B51:B58
    public double LowerBound { get => Minimum(); set => Minimum(value); } // B60
    public double UpperBound { get => Maximum(); set => Maximum(value); } // B61
    /// <summary>
    /// Both getters return the current Ends and Offsets objects, so adding to them adds to those
    /// lists, and after PrepareRibs they return the newly trimmed lists.
    /// </summary>
    public List<double> RibAngles => Ends; // E5:E18 sow-to angles
    public List<double> SeamAngles => Offsets; // H5:H18 closing seam angles
    /// <summary>
    /// Return the same values as LeIntersegmentOffset and LeClosingSeamOffset, with no setter.
    /// </summary>
    public double GetFirstOffset() => Slope(); // H24 LE intersegment offset
    public double GetSecondOffset() => Intercept(); // H25 LE closing seam offset

    public ChannelData()
    {
    }

    /// <summary>
    /// Example: Heights [5, 0, 3] and Starts [1, 2, 3] give flags [true, false, true], so Heights
    /// becomes [5, 3] and Starts becomes [1, 3], then StartValue is put in front to give
    /// [StartValue, 1, 3]. Widths [w0, w1, w2, w3] are trimmed with [true, true, false, true] and
    /// end as [w0, w1, w3, WidthValue].
    /// </summary>
    public void Process()
    {
        PrepareRibs();
        RecordValues();
        // Totals is not trimmed by rib flags; only its exact zeros are dropped.
        Totals(RemoveZeroValues(Totals()));
    }

    public void PrepareRibs()
    {
        // The flags must be read from Heights before Heights itself is trimmed on the next line.
        // Read afterwards, they would give one flag per surviving rib, and the other lists would
        // no longer match in length.
        ReadRibExists();
        Heights = TrimListByRibExists(Heights, ribExists);
        Starts = TrimListByRibExists(Starts, ribExists);

        // A copy is used so the inserted leading true does not change the flags used for Heights
        // and Starts; whenever lengths match, entry 0 of these longer lists is always kept.
        List<bool> ribExistsIncludingFirst = new List<bool>(ribExists);
        ribExistsIncludingFirst.Insert(0, true);
        Widths = TrimListByRibExists(Widths, ribExistsIncludingFirst);
        Ends = TrimListByRibExists(Ends, ribExistsIncludingFirst);
        Offsets = TrimListByRibExists(Offsets, ribExistsIncludingFirst);
        // Lefts, Rights and Indices are replaced through their setters, so references to the old
        // list objects no longer track this instance.
        Lefts(TrimListByRibExists(Lefts(), ribExistsIncludingFirst));
        Rights(TrimListByRibExists(Rights(), ribExistsIncludingFirst));
        Indices(TrimListByRibExists(Indices(), ribExistsIncludingFirst));
    }

    public void RecordValues()
    {
        // Ends, Offsets, Lefts and Widths get their value appended at the end, but Starts gets
        // StartValue inserted at index 0; every call adds another entry. Lefts receives Gain()
        // rather than a field with a Value suffix.
        Ends.Add(EndValue);
        Offsets.Add(OffsetValue);
        Lefts().Add(Gain());
        Widths.Add(WidthValue);
        Starts.Insert(0, StartValue);
    }

    /// <summary>
    /// Returns a new list of the entries whose flag is true, keeping their order. If the lengths
    /// differ the result is empty, so a list of the wrong length is cleared rather than partly
    /// kept. Example: [1, 2, 3] with [true, false, true] gives [1, 3], while [1, 2] with three
    /// flags gives [].
    /// </summary>
    private static List<double> TrimListByRibExists(List<double> originalList, in List<bool> ribExists)
    {
        List<double> originalListCopy = new List<double>(originalList);
        List<double> trimmedList = new List<double>();

        if (originalListCopy.Count == ribExists.Count)
        {
            for (int i = 0; i < originalListCopy.Count; i++)
            {
                if (ribExists[i])
                {
                    trimmedList.Add(originalListCopy[i]);
                }
            }
        }

        return trimmedList;
    }
    /// <summary>
    /// Keeps order and drops entries equal to zero. -0.0 also compares equal to 0 and is dropped,
    /// while NaN is kept because NaN != 0 is true. Example: [0, 4, 0, 2] gives [4, 2].
    /// </summary>
    private static List<double> RemoveZeroValues(List<double> originalList)
    {
        List<double> trimmedList = new List<double>();

        for (int i = 0; i < originalList.Count; i++)
        {
            if (originalList[i] != 0)
            {
                trimmedList.Add(originalList[i]);
            }
        }

        return trimmedList;
    }

    /// <summary>
    /// Same rule as the double overload; PrepareRibs uses it for Indices.
    /// </summary>
    private static List<int> TrimListByRibExists(List<int> originalList, in List<bool> ribExists)
    {
        List<int> originalListCopy = new List<int>(originalList);
        List<int> trimmedList = new List<int>();

        if (originalListCopy.Count == ribExists.Count)
        {
            for (int i = 0; i < originalListCopy.Count; i++)
            {
                if (ribExists[i])
                {
                    trimmedList.Add(originalListCopy[i]);
                }
            }
        }

        return trimmedList;
    }
    /// <summary>
    /// Adds one flag per Heights entry: true for any nonzero value, negatives included, and false
    /// for exactly 0. New flags are appended after any already present.
    /// </summary>
    private void ReadRibExists()
    {
        for (int i = 0; i < Heights.Count; i++)
        {
            if (Heights[i] != 0)
            {
                ribExists.Add(true);
            }
            else
            {
                ribExists.Add(false);
            }
        }
    }
}
}
