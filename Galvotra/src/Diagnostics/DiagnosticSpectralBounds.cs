/*
 * Converts optional left and right bounds, given either as array indices or as frequencies, into
 * an inclusive index interval over a spectrum array. Frequencies map linearly onto indices
 * 0..sampleCount-1 across 0..upperFreq Hz. TryCreate reads the flags to choose the bound type, a
 * center-plus-half-width mode and whether each edge moves outward or inward by one point. It then
 * clamps the interval into the array, widens it to a minimum width and records the matching
 * frequencies and a text comment. Slice cuts that interval out of a sample array, and
 * DiagnosticsResult bundles a final state with optional calculation details.
 */
using System;
using System.Collections.Generic;

namespace Galvotra.Diagnostics {
    /// <summary>
    /// Интервал спектральных компонентов, который диагностический процессор анализирует напрямую.
    /// </summary>
    public sealed record DiagnosticSpectralBounds(
        int LeftIndex,
        int RightIndex,
        double LeftFrequency,
        double RightFrequency,
        bool IsWholeRange,
        bool IsFrequencyBased,
        string Comment) {
        /// <summary>Количество точек в индексном интервале.</summary>
        public int Length => Math.Max(0, RightIndex - LeftIndex + 1);

        /// <summary>
        /// Builds an interval over every index. A non-positive sampleCount still gives right = 0,
        /// and the supplied reason replaces the default comment.
        /// </summary>
        public static DiagnosticSpectralBounds Whole(int sampleCount, int upperFreq, string reason = null) {
            var right = Math.Max(0, sampleCount - 1);
            return new DiagnosticSpectralBounds(
                0,
                right,
                IndexToFrequency(0, sampleCount, upperFreq),
                IndexToFrequency(right, sampleCount, upperFreq),
                true,
                false,
                reason ?? $"ROI весь массив: 0..{right}");
        }

        /// <summary>
        /// Returns null when sampleCount is not positive or when the interval ends up empty. When
        /// both bounds are null it returns Whole instead of computing anything.
        /// </summary>
        public static DiagnosticSpectralBounds TryCreate(
            int sampleCount,
            int upperFreq,
            LegacyProcFlags flags,
            double? leftBound,
            double? rightBound,
            int minWidth = 3) {
            if (sampleCount <= 0)
                return null;
            if (leftBound == null && rightBound == null)
                return Whole(sampleCount, upperFreq, "границы ROI не заданы");

            var leftFreq = (flags & LegacyProcFlags.LeftUseFreq) != 0;
            var rightFreq = (flags & LegacyProcFlags.RightUseFreq) != 0;
            var frequencyBased = leftFreq || rightFreq;
            var binWidth = GetBinWidth(sampleCount, upperFreq);
            var leftValue = leftBound ?? 0d;
            // A missing right bound defaults to the last index, or to that index's frequency
            // (upperFreq) when the right side is frequency-based.
            var rightValue = rightBound ?? (rightFreq ? IndexToFrequency(sampleCount - 1, sampleCount, upperFreq) : sampleCount - 1);

            int leftIndex;
            int rightExclusive;
            // In half-zone mode the left value is the center and the right value is the
            // half-width, with index values converted to Hz through binWidth. For example, 101
            // samples at 1000 Hz give a binWidth of 10, so 250 Hz gives center 25, 30 Hz gives
            // half 3, and the interval is 22..28.
            if ((flags & LegacyProcFlags.HalfZone) != 0) {
                var leftFrequency = leftFreq ? leftValue : leftValue * binWidth;
                var rightFrequency = rightFreq ? rightValue : rightValue * binWidth;
                var center = FrequencyToNearestIndex(leftFrequency, sampleCount, upperFreq);
                // When there is no frequency scale, the half-width comes straight from the raw
                // right value.
                var half = binWidth > 0
                    ? Math.Max(0, (int)Math.Ceiling(Math.Abs(rightFrequency) / binWidth))
                    : Math.Max(0, (int)Math.Ceiling(Math.Abs(rightValue)));
                leftIndex = center - half;
                rightExclusive = center + half + 1;
            } else {
                // Frequency edges round outward: the left edge uses floor and the right edge uses
                // ceiling, so the band stays fully covered. For example, 245..255 Hz over 101
                // samples at 1000 Hz gives 24..26. Index values are rounded half away from zero.
                leftIndex = leftFreq
                    ? FrequencyToFloorIndex(leftValue, sampleCount, upperFreq)
                    : (int)Math.Round(leftValue, MidpointRounding.AwayFromZero);
                rightExclusive = (rightFreq
                                     ? FrequencyToCeilIndex(rightValue, sampleCount, upperFreq)
                                     : (int)Math.Round(rightValue, MidpointRounding.AwayFromZero)) + 1;
            }

            // An inverted interval is rejected here, before the edge adjustment below can alter
            // it.
            if (rightExclusive - 1 < leftIndex)
                return null;

            // By default each edge moves one point outward; the NoLeftExt and NoRightExt flags
            // move it one point inward instead. So 24..26 becomes 23..27 by default, or 25..25
            // with both flags set.
            if ((flags & LegacyProcFlags.NoLeftExt) != 0)
                leftIndex++;
            else
                leftIndex--;

            if ((flags & LegacyProcFlags.NoRightExt) != 0)
                rightExclusive--;
            else
                rightExclusive++;

            var rightIndex = rightExclusive - 1;
            // Clamping comes before widening so that EnsureMinimumWidth works only with in-range
            // indices.
            NormalizeIntoRange(ref leftIndex, ref rightIndex, sampleCount);
            EnsureMinimumWidth(ref leftIndex, ref rightIndex, sampleCount, minWidth);
            // An interval inverted by the inward shift stays inverted when widening is skipped
            // (minWidth ≤ 1 or a single sample), and it is rejected here.
            if (rightIndex < leftIndex)
                return null;

            bool isWhole = leftIndex == 0 && rightIndex == sampleCount - 1;
            var comment = BuildComment(
                leftIndex,
                rightIndex,
                sampleCount,
                upperFreq,
                flags,
                frequencyBased,
                isWhole);
            return new DiagnosticSpectralBounds(
                leftIndex,
                rightIndex,
                IndexToFrequency(leftIndex, sampleCount, upperFreq),
                IndexToFrequency(rightIndex, sampleCount, upperFreq),
                isWhole,
                frequencyBased,
                comment);
        }

        /// <summary>
        /// Returns the same array instance when it is empty, when the interval is whole, or when
        /// the interval covers the entire array; otherwise it returns a copy. The length is capped
        /// at the elements that remain after LeftIndex.
        /// </summary>
        public float[] Slice(float[] samples) {
            if (samples.Length == 0 || IsWholeRange)
                return samples;
            var length = Math.Min(Length, samples.Length - LeftIndex);
            if (LeftIndex == 0 && length == samples.Length)
                return samples;
            var result = new float[length];
            Array.Copy(samples, LeftIndex, result, 0, length);
            return result;
        }

        /// <summary>
        /// If only one edge is out of range, that edge snaps to the array boundary; the clamps then
        /// force both edges into 0..sampleCount-1. With 10 samples, -1..4 becomes 0..4, and 12..15
        /// collapses to 9..9.
        /// </summary>
        private static void NormalizeIntoRange(ref int leftIndex, ref int rightIndex, int sampleCount) {
            if (sampleCount <= 0)
                return;

            if (leftIndex < 0 && rightIndex >= 0 && rightIndex < sampleCount)
                leftIndex = 0;
            else if (rightIndex >= sampleCount && leftIndex >= 0 && leftIndex < sampleCount)
                rightIndex = sampleCount - 1;

            leftIndex = Math.Clamp(leftIndex, 0, sampleCount - 1);
            rightIndex = Math.Clamp(rightIndex, 0, sampleCount - 1);
        }

        /// <summary>
        /// Grows the interval around its center, giving the odd extra point to the right, and
        /// shifts the interval away from an array edge it hits. With 10 samples and minWidth 3,
        /// 0..0 goes to -1..1 and then to 0..2, and 9..9 goes to 8..10 and then to 7..9. If
        /// sampleCount is below minWidth, the result is the whole array.
        /// </summary>
        private static void EnsureMinimumWidth(ref int leftIndex, ref int rightIndex, int sampleCount, int minWidth) {
            if (minWidth <= 1 || sampleCount <= 1)
                return;
            var width = rightIndex - leftIndex + 1;
            if (width >= minWidth)
                return;
            var needed = minWidth - width;
            var left = needed / 2;
            var right = needed - left;
            leftIndex -= left;
            rightIndex += right;
            if (leftIndex < 0) {
                rightIndex = Math.Min(sampleCount - 1, rightIndex - leftIndex);
                leftIndex = 0;
            }
            if (rightIndex >= sampleCount) {
                var overflow = rightIndex - (sampleCount - 1);
                leftIndex = Math.Max(0, leftIndex - overflow);
                rightIndex = sampleCount - 1;
            }
        }

        /// <summary>
        /// Joins the parts with "; ". Frequencies are formatted as G6 in the invariant culture, so
        /// the decimal separator does not depend on the current culture. The frequency part appears
        /// only when a scale exists.
        /// </summary>
        private static string BuildComment(
            int leftIndex,
            int rightIndex,
            int sampleCount,
            int upperFreq,
            LegacyProcFlags flags,
            bool frequencyBased,
            bool isWhole) {
            var parts = new System.Collections.Generic.List<string> {
                isWhole
                    ? $"ROI весь массив: {leftIndex}..{rightIndex}"
                    : $"ROI {leftIndex}..{rightIndex} из {sampleCount}"
            };
            if (frequencyBased)
                parts.Add("границы частотные");
            if ((flags & LegacyProcFlags.HalfZone) != 0)
                parts.Add("half-zone");
            if ((flags & LegacyProcFlags.NoLeftExt) != 0)
                parts.Add("без левого расширения");
            if ((flags & LegacyProcFlags.NoRightExt) != 0)
                parts.Add("без правого расширения");
            if (upperFreq > 0 && sampleCount > 1)
                parts.Add($"частоты {IndexToFrequency(leftIndex, sampleCount, upperFreq).ToString("G6", System.Globalization.CultureInfo.InvariantCulture)}..{IndexToFrequency(rightIndex, sampleCount, upperFreq).ToString("G6", System.Globalization.CultureInfo.InvariantCulture)}Hz");
            return string.Join("; ", parts);
        }

        /// <summary>
        /// The index is frequency / upperFreq * (sampleCount - 1), rounded half away from zero.
        /// Without a usable scale, the frequency value is treated as an index.
        /// </summary>
        private static int FrequencyToNearestIndex(double frequency, int sampleCount, int upperFreq) {
            if (upperFreq <= 0 || sampleCount <= 1)
                return (int)Math.Round(frequency, MidpointRounding.AwayFromZero);
            return (int)Math.Round(frequency / upperFreq * (sampleCount - 1), MidpointRounding.AwayFromZero);
        }

        private static int FrequencyToFloorIndex(double frequency, int sampleCount, int upperFreq) {
            if (upperFreq <= 0 || sampleCount <= 1)
                return (int)Math.Floor(frequency);
            return (int)Math.Floor(frequency / upperFreq * (sampleCount - 1));
        }

        private static int FrequencyToCeilIndex(double frequency, int sampleCount, int upperFreq) {
            if (upperFreq <= 0 || sampleCount <= 1)
                return (int)Math.Ceiling(frequency);
            return (int)Math.Ceiling(frequency / upperFreq * (sampleCount - 1));
        }

        /// <summary>
        /// Inverse of the frequency-to-index mapping; without a scale, the index itself is
        /// returned.
        /// </summary>
        private static double IndexToFrequency(int index, int sampleCount, int upperFreq) {
            if (upperFreq <= 0 || sampleCount <= 1)
                return index;
            return (double)index * upperFreq / (sampleCount - 1);
        }

        /// <summary>
        /// Spacing in Hz between adjacent indices. A result of 0 tells callers that no frequency
        /// scale exists.
        /// </summary>
        private static double GetBinWidth(int sampleCount, int upperFreq) {
            if (upperFreq <= 0 || sampleCount <= 1)
                return 0;
            return (double)upperFreq / (sampleCount - 1);
        }
    }

    /// <summary>
    /// Результат диагностики: итоговое состояние, дата, комментарий и необязательные подробности расчёта.
    /// </summary>
    public record DiagnosticsResult(FaultState State, DateTimeOffset Date, string Comment,
        IReadOnlyList<DiagnosticStateRecord> States = null,
        DiagnosticRunSummary Summary = null,
        DiagnosticProcessorAlgorithmPlanReport AlgorithmReport = null,
        DiagnosticCalculationTrace CalculationTrace = null,
        DiagnosticStateAggregationResult StateAggregation = null,
        DiagnosticTechnicalConclusion TechnicalConclusion = null,
        DiagnosticPrognosisResult Prognosis = null);
}
