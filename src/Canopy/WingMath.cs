using System;
using System.Collections.Generic;
using System.Linq;

namespace Canopy
{
    public static class WingMath
    {
        public static List<double> SpacedPercentages(int count)
        {
            var result = new List<double>();
            for (int i = 0; i < count; i++)
            {
                double value = (double)(i + 1) / (count + 1) * 100;
                result.Add(Math.Round(value, 1));
            }
            return result;
        }

        public static List<double> ResampleValues(double[] data, int targetCount)
        {
            // If data is empty, return zeros
            if (data == null || data.Length == 0)
                return Enumerable.Repeat(0.0, targetCount).ToList();

            // Case of 1 point only - repeat that value
            if (data.Length == 1)
                return Enumerable.Repeat(data[0], targetCount).ToList();

            var result = new List<double>();

            // Linear interpolation to adjust to target point count
            for (int i = 0; i < targetCount; i++)
            {
                double position = (double)i / (targetCount - 1) * (data.Length - 1);
                int lowerIndex = (int)Math.Floor(position);
                int upperIndex = Math.Min(lowerIndex + 1, data.Length - 1);
                double fraction = position - lowerIndex;

                double interpolatedValue = data[lowerIndex] * (1 - fraction) +
                                          data[upperIndex] * fraction;

                result.Add(Math.Round(interpolatedValue, 2));
            }

            return result;
        }

        /// <summary>
        /// Helper method to interpolate array data with position-based transformation
        /// </summary>
        public static List<double> ResampleScaled(double[] continuousData, int numSpans, double positionRatio, double transformWeight = 0.5)
        {
            var baseData = ResampleValues(continuousData, numSpans + 1);

            // Apply position-based transformation
            double normalizedTransform = 1.0 + (positionRatio - 1.0) * transformWeight;
            for (int i = 0; i < baseData.Count; i++)
            {
                baseData[i] = Math.Round(baseData[i] * normalizedTransform, 1);
            }

            return baseData;
        }

        public static List<double> ResampleUpper(double[] continuousData, int numSpans)
        {
            return ResampleValues(continuousData, numSpans + 1);
        }

        public static List<double> ResampleLower(double[] continuousData, int numSpans)
        {
            return ResampleValues(continuousData, numSpans + 1);
        }

        public static List<double> ResampleCamber(double[] continuousData, int numSpans)
        {
            return ResampleValues(continuousData, numSpans);
        }

        public static List<double> ResampleThickness(double[] continuousData, int numSpans)
        {
            return ResampleValues(continuousData, numSpans + 1);
        }

        public static List<double> ResampleTrailing(double[] continuousData, int numSpans)
        {
            return ResampleValues(continuousData, numSpans + 1);
        }

        public static List<int> ZeroIndices(int count)
        {
            return Enumerable.Repeat(0, count + 1).ToList();
        }

        public static List<double> LowerHalfPercents(int lightValue)
        {
            if (lightValue <= 1)
                return new List<double>();

            var result = new List<double>();
            for (int i = 1; i < lightValue; i++)
            {
                double value = (double)i / lightValue * 50;
                result.Add(Math.Round(value, 1));
            }
            return result;
        }

        public static List<double> UpperHalfPercents(int columValue)
        {
            if (columValue <= 1)
                return new List<double>();

            var result = new List<double>();
            for (int i = 1; i < columValue; i++)
            {
                double value = 50 + (double)i / columValue * 50;
                result.Add(Math.Round(value, 1));
            }
            return result;
        }

        public static List<double> HalfPercentsOdd(int curoValue)
        {
            if (curoValue <= 1)
                return new List<double>();

            var result = new List<double>();
            if (curoValue % 2 == 0)
            {
                return result; // Return empty list for even numbers
            }
            else
            {
                int halfSteps = (curoValue - 1) / 2;
                for (int i = 0; i < halfSteps; i++)
                {
                    double value = (i + 1) * 100.0 / curoValue;
                    result.Add(value);
                }
                return result;
            }
        }

        public static double SqrtRatio(double width, double thickness)
        {
            if (thickness <= 0)
                return 1.0;

            return Math.Sqrt(width / thickness);
        }

        public static void ComputeScaleFactors(double x, double y, double defaultAsp, double defaultNai,
            out double ksx, out double ksy)
        {
            double koho = Math.Sqrt(defaultAsp * defaultNai);
            double kok = Math.Sqrt(defaultAsp / defaultNai);

            double xy = Math.Sqrt(x * y);
            double yz = Math.Sqrt(x / y);

            ksx = xy / koho;
            ksy = yz / kok;
        }

        public static double ScaleRounded(double value, double ratio, double factor = 0.5)
        {
            double scale = 1.0 + (ratio - 1.0) * factor;
            return Math.Round(value * scale, 1);
        }

        public static ChannelData BuildWing(ProfileSettings settings)
        {
            ProfileData profile = settings.GetProfile();
            double positionRatio = SqrtRatio(settings.GetHeight(), profile.GetThickness());
            int count = settings.GetOuterSegments();
            var data = new ChannelData();

            double[] outerOffsets = TrimTrailingZeros(profile.GetOuterOffsets());
            data.Heights = ResampleValues(outerOffsets, count).Select(v => Math.Round(v, 1)).ToList();
            data.StartValue = profile.GetBaseOffset();
            data.Starts = Enumerable.Repeat(0.0, count).ToList();
            if (count > 0 && profile.GetInnerOffsets() != null && profile.GetInnerOffsets().Length != 0)
            {
                data.Starts[0] = profile.GetInnerOffsets()[0];
            }

            double[] startParams = TrimTrailingZerosAfterFirst(profile.GetStartParams());
            data.Widths = ResampleScaled(startParams, count, positionRatio, 0.5);
            data.WidthValue = ScaleRounded(profile.GetEndOffset(), positionRatio, 0.5);

            double firstEnd = FirstValueOr(profile.GetEndParams(), 50.0);
            double nextEnd = FirstNonZeroAfterFirst(profile.GetEndParams(), 65.0);
            data.Ends = BuildRamp(firstEnd, nextEnd, 90.0, count);
            data.EndValue = profile.GetTolerance();
            data.Offsets = Enumerable.Repeat(-90.0, count + 1).ToList();
            data.OffsetValue = -90.0;

            double firstAngle = FirstValueOr(profile.GetAngles(), 0.0);
            data.Lefts(new List<double>(count + 1) { firstAngle });
            data.Lefts().AddRange(Enumerable.Repeat(0.0, count));
            data.Gain(profile.GetSpacing());

            double firstLength = FirstValueOr(profile.GetLengths(), 0.0);
            data.Rights(new List<double>(count + 1) { firstLength });
            data.Rights().AddRange(Enumerable.Repeat(0.0, count));
            data.Threshold(profile.GetScale());

            data.SegmentIndices = ZeroIndices(count);
            data.IsLocked(settings.GetKind() == ProfileKind.Primary);
            data.SegmentCount = settings.GetKind() == ProfileKind.Primary ? count : 0;
            data.Peaks(LowerHalfPercents(settings.GetInnerSegments()));
            data.UpperPercents = UpperHalfPercents(settings.GetInnerSegments());
            data.LowerBound = 50.0;
            data.UpperBound = 200.0;
            data.Totals(HalfPercentsOdd(settings.GetMode() == SweepMode.ByCount ? settings.GetLayerCount() : 1));

            ComputeScaleFactors(settings.GetHeight(), settings.GetWidth(), profile.GetThickness(), profile.GetRadius(),
                out double spanFactor, out double chordFactor);
            double baseSpan = Math.Sqrt(profile.GetThickness() * profile.GetRadius()) * 1000.0;
            double baseChord = Math.Sqrt(profile.GetThickness() / profile.GetRadius()) * 1000.0;
            data.Left(Math.Round(baseSpan * spanFactor, 0));
            data.Right(Math.Round(baseChord * chordFactor, 0));

            return data;
        }

        private static double[] TrimTrailingZeros(double[] values)
        {
            if (values == null || values.Length == 0)
                return Array.Empty<double>();

            int last = values.Length - 1;
            while (last > 0 && values[last] == 0)
                last--;

            if (last == 0 && values[0] == 0)
                return Array.Empty<double>();

            var result = new double[last + 1];
            Array.Copy(values, result, last + 1);
            return result;
        }

        private static double[] TrimTrailingZerosAfterFirst(double[] values)
        {
            if (values == null || values.Length == 0)
                return new double[1];

            double first = values[0];
            var rest = new double[values.Length - 1];
            Array.Copy(values, 1, rest, 0, rest.Length);
            double[] trimmed = TrimTrailingZeros(rest);

            var result = new double[trimmed.Length + 1];
            result[0] = first;
            Array.Copy(trimmed, 0, result, 1, trimmed.Length);
            return result;
        }

        private static double FirstValueOr(double[] values, double fallback)
        {
            if (values == null || values.Length == 0)
                return fallback;

            return values[0];
        }

        private static double FirstNonZeroAfterFirst(double[] values, double fallback)
        {
            if (values == null || values.Length < 2)
                return fallback;

            for (int i = 1; i < values.Length; i++)
            {
                if (values[i] != 0)
                    return values[i];
            }
            return fallback;
        }

        private static List<double> BuildRamp(double first, double start, double end, int count)
        {
            var result = new List<double>(count + 1) { first };
            for (int i = 0; i < count; i++)
            {
                double t = count > 1 ? (double)i / (count - 1) : 0.0;
                result.Add(Math.Round(start + (end - start) * t, 1));
            }
            return result;
        }
    }
}
