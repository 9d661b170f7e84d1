using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Canopy
{
public class ChannelData
{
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

    public List<double> Lefts { get; set; } = new List<double>();
    public double Gain { get; set; }
    public List<double> Rights { get; set; } = new List<double>();
    public double Threshold { get; set; }
    public double Bias { get; set; }
    public double MinimumValue { get; set; } = -1;
    public List<double> Tops { get; set; } = new List<double>();
    public List<double> Bottoms { get; set; } = new List<double>();
    public List<double> Centers { get; set; } = new List<double>();
    public List<string> Labels { get; set; } = new List<string>();
    public List<double> Lows { get; set; } = new List<double>();
    public List<double> Highs { get; set; } = new List<double>();
    public List<double> Medians { get; set; } = new List<double>();
    public List<string> Names { get; set; } = new List<string>();
    public List<int> Indices { get; set; } = new List<int>();
    public List<double> Samples { get; set; } = new List<double>();
    public double Slope { get; set; }
    public double Intercept { get; set; }
    public double Scale { get; set; }
    public double Offset { get; set; }
    public double Tolerance { get; set; }
    public int FirstIndex { get; internal set; }
    public int SecondIndex { get; internal set; }
    public int ThirdIndex { get; internal set; }
    public int FourthIndex { get; internal set; }
    public int FifthIndex { get; internal set; }
    public int SixthIndex { get; internal set; }
    public bool IsLocked { get; internal set; }
    public List<double> Peaks { get; set; } = new List<double>();
    public List<double> Valleys { get; set; } = new List<double>();
    public List<double> Totals { get; set; } = new List<double>();
    public double Minimum { get; internal set; }
    public double Maximum { get; internal set; }
    public int Count { get; internal set; }
    public double Start { get; set; }
    public double End { get; set; }
    public double Step { get; set; }
    public double Width { get; set; }
    public double LowerLimit { get; set; } = -1000;
    public double Left { get; set; }
    public double Right { get; set; }
    public double Top { get; set; }
    public double Bottom { get; set; }
    public double Depth { get; set; }
    public double Radius { get; set; }
    public bool IsVisible { get; set; }
    public double Pitch { get; set; }
    public double Roll { get; set; }
    public double Yaw { get; set; }
    public double Zoom { get; set; }

    public ChannelData()
    {
    }

    public void Process()
    {
        PrepareRibs();
        RecordValues();
        Totals = RemoveZeroValues(Totals);
    }

    public void PrepareRibs()
    {
        ReadRibExists();
        Heights = TrimListByRibExists(Heights, ribExists);
        Starts = TrimListByRibExists(Starts, ribExists);

        List<bool> ribExistsIncludingFirst = new List<bool>(ribExists);
        ribExistsIncludingFirst.Insert(0, true);
        Widths = TrimListByRibExists(Widths, ribExistsIncludingFirst);
        Ends = TrimListByRibExists(Ends, ribExistsIncludingFirst);
        Offsets = TrimListByRibExists(Offsets, ribExistsIncludingFirst);
        Lefts = TrimListByRibExists(Lefts, ribExistsIncludingFirst);
        Rights = TrimListByRibExists(Rights, ribExistsIncludingFirst);
        Indices = TrimListByRibExists(Indices, ribExistsIncludingFirst);
    }

    public void RecordValues()
    {
        Ends.Add(EndValue);
        Offsets.Add(OffsetValue);
        Lefts.Add(Gain);
        Widths.Add(WidthValue);
        Starts.Insert(0, StartValue);
    }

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
