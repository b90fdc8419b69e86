/*
 * Refines spin, gear-mesh and harmonic frequencies from measured spectra, and extracts peak,
 * envelope and RMS values inside a frequency region of interest (ROI). Every public entry turns a
 * pair of bounds plus LegacyProcFlags into a CdpBounds window of sample indexes, widens or shifts
 * that window, and then searches or averages the samples inside it. The multi-record overloads
 * first keep only the finest-resolution spectra whose ROI fits below their upper frequency,
 * peak-search each one, and merge the results with SelectPeakFrequency. The frequency resolvers
 * return the ROI middle or the nominal value when no peak is found, and each method reports
 * through a trace comment how it got its result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galvotra.Diagnostics;

namespace Galvotra.Diagnostics;

public static class DiagnosticCdpProcessorCompatibility
{
    /// <summary>
    /// Narrowest ROI in bins for ordinary peak and RMS searches; CheckExpand widens anything
    /// narrower.
    /// </summary>
    private const int MinZoneWidth = 3;
    /// <summary>
    /// Rounded (envelope) spectra use a wider minimum window and keep the window at least
    /// MinRoundedLeftMargin bins from bin 0.
    /// </summary>
    private const int MinRoundedZoneWidth = 7;
    private const int MinRoundedLeftMargin = 5;
    /// <summary>
    /// Below this spin frequency the RMS window's left edge is moved down to
    /// LowSpeedRmsLowerFrequency (see CheckForRms).
    /// </summary>
    private const double MinRmsSpinFrequency = 10.0;
    private const double LowSpeedRmsLowerFrequency = 2.0;

    /// <summary>
    /// Searches raw, unweighted samples with no rejection threshold, so any local maximum in the
    /// widened window qualifies. Returns null for non-spectrum records, records with three or fewer
    /// samples, a non-positive upper frequency, or a window that cannot be built.
    /// </summary>
    public static CdpPeakSearchResult? TryFindPeakInRoi(
        MeasurementSamplesRecord record,
        double leftBound,
        double rightBound,
        LegacyProcFlags flags)
    {
        if (record.AcsType != AcsType.Spectrum || record.Samples.Length <= MinZoneWidth || record.UpperFreq <= 0)
            return null;

        var bounds = CdpBounds.TryCreate(
            record.Samples.Length,
            record.UpperFreq,
            leftBound,
            rightBound,
            flags);

        if (bounds is null)
            return null;

        bounds = bounds.CheckExpand(MinZoneWidth);
        if (!bounds.IsValid)
            return null;

        return FindPeak(record.Samples, bounds);
    }

    /// <summary>
    /// A zero-width ROI without HalfZone is an exact frequency and is returned unchanged. Otherwise
    /// the fallback is GetFrequencyMiddle, which is 0 unless both LeftUseFreq and RightUseFreq are
    /// set, so callers should read a 0 result as nothing found.
    /// </summary>
    public static double ResolveSpinFrequency(
        MeasurementSamplesRecord record,
        double leftBound,
        double rightBound,
        LegacyProcFlags flags,
        out string comment)
    {
        if ((flags & LegacyProcFlags.HalfZone) == 0 && Math.Abs(rightBound - leftBound) < double.Epsilon)
        {
            comment = "CDP calcSpinFreq: точная граница " + leftBound.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) + "Hz";
            return leftBound;
        }

        var middle = CdpBounds.GetFrequencyMiddle(leftBound, rightBound, flags);
        var peak = TryFindPeakInRoi(record, leftBound, rightBound, flags);
        if (peak is null)
        {
            comment = "CDP calcSpinFreq: пик не найден, середина ROI " + middle.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) + "Hz";
            return middle;
        }

        comment = $"CDP calcSpinFreq: пик {peak.Frequency.ToString("G6", System.Globalization.CultureInfo.InvariantCulture)}Hz в ROI {peak.LeftIndex}..{peak.RightIndex}";
        return peak.Frequency;
    }

    /// <summary>
    /// Same contract as the single-record overload, but only the finest-resolution ordinary, normal
    /// or displacement spectra are searched. The peaks they yield are merged by
    /// SelectPeakFrequency, and the middle is used if no record yields one.
    /// </summary>
    public static double ResolveSpinFrequency(
        IReadOnlyList<MeasurementSamplesRecord> records,
        double leftBound,
        double rightBound,
        LegacyProcFlags flags,
        out string comment)
    {
        if ((flags & LegacyProcFlags.HalfZone) == 0 && Math.Abs(rightBound - leftBound) < double.Epsilon)
        {
            comment = "CDP calcSpinFreq: точная граница " + leftBound.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) + "Hz";
            return leftBound;
        }

        var middle = CdpBounds.GetFrequencyMiddle(leftBound, rightBound, flags);
        var candidates = SelectMaxResolutionSpectraForRoi(records, leftBound, rightBound, flags, IsOrdinaryLikeSpectrum).ToArray();
        if (candidates.Length == 0)
        {
            comment = "CDP calcSpinFreq: нет max-res спектров с ROI в диапазоне, середина ROI " + middle.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) + "Hz";
            return middle;
        }

        // Records with no peak in their ROI are skipped, so peaks may be shorter than candidates,
        // and the trace lists only records that contributed.
        var peaks = new List<double>(candidates.Length);
        var trace = new List<string>(candidates.Length);
        foreach (var candidate in candidates)
        {
            var peak = TryFindPeakInRoi(candidate, leftBound, rightBound, flags);
            if (peak is null)
                continue;

            peaks.Add(peak.Frequency);
            trace.Add(peak.Frequency.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) + "Hz/" + GetBinWidth(candidate).ToString("G6", System.Globalization.CultureInfo.InvariantCulture) + "Hz-bin");
        }

        if (peaks.Count == 0)
        {
            comment = "CDP calcSpinFreq: ROI не рассчитан на max-res спектрах, середина ROI " + middle.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) + "Hz";
            return middle;
        }

        var selected = SelectPeakFrequency(peaks);
        comment = $"CDP calcSpinFreq: max-res выбор по {peaks.Count} спектрам => {selected.ToString("G6", System.Globalization.CultureInfo.InvariantCulture)}Hz ({string.Join(", ", trace)})";
        // SelectPeakFrequency can return 0 or a negative midpoint only for degenerate input, and
        // the ROI middle replaces such a value.
        return selected > 0 ? selected : middle;
    }

    public static double ResolveTransmissionFrequency(
        MeasurementSamplesRecord record,
        int ratio,
        double spinFrequency,
        out string comment)
        => ResolveTransmissionFrequency([record], ratio, spinFrequency, out comment);

    /// <summary>
    /// Searches half a ratio of bins on each side of ratio × spin. Example: ratio 20 and F0 25 Hz
    /// give a 500 Hz center with a radius of 10 bins.
    /// </summary>
    public static double ResolveTransmissionFrequency(
        IReadOnlyList<MeasurementSamplesRecord> records,
        int ratio,
        double spinFrequency,
        out string comment)
    {
        if (ratio <= 0 || spinFrequency <= 0)
        {
            comment = "CDP calcTransmFreq: ratio/F0 не заданы";
            return 0.0;
        }

        var nominalFrequency = ratio * spinFrequency;
        // RightUseFreq is not set, so 0.5 * ratio is a radius in bins rather than in hertz. For
        // the same reason GetFrequencyMiddle returns 0, which drives the fallback below whenever
        // no peak is found.
        var found = ResolveSpinFrequency(
            records,
            nominalFrequency,
            0.5 * ratio,
            LegacyProcFlags.AllFreq | LegacyProcFlags.LeftUseFreq | LegacyProcFlags.HalfZone | LegacyProcFlags.AvgWide,
            out var subComment);

        if (found <= 0)
        {
            comment = "CDP calcTransmFreq: fallback " + nominalFrequency.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) + "Hz";
            return nominalFrequency;
        }

        comment = "CDP calcTransmFreq: " + subComment;
        return found;
    }

    public static double ResolveHarmonicFrequency(
        MeasurementSamplesRecord record,
        double harmonicMultiplier,
        double spinFrequency,
        AcsMode spectrumMode,
        out string comment)
        => ResolveHarmonicFrequency([record], harmonicMultiplier, spinFrequency, spectrumMode, out comment);

    /// <summary>
    /// Looks for the peak near harmonicMultiplier × F0 in the finest spectra of the requested mode,
    /// where AcsMode.Unknown accepts any mode. The nominal frequency is returned whenever nothing
    /// better is found.
    /// </summary>
    public static double ResolveHarmonicFrequency(
        IReadOnlyList<MeasurementSamplesRecord> records,
        double harmonicMultiplier,
        double spinFrequency,
        AcsMode spectrumMode,
        out string comment)
    {
        if (spinFrequency <= 0)
        {
            comment = "CDP calcHarmonics: F0 не задана";
            return 0.0;
        }

        if (harmonicMultiplier <= 0)
        {
            comment = "CDP calcHarmonics: номер/коэффициент гармоники не задан";
            return 0.0;
        }

        var nominalFrequency = harmonicMultiplier * spinFrequency;
        // Radius in bins, since RightUseFreq is not set, and never below 2. Example: harmonic 3
        // gives a radius of 2 bins and harmonic 10 gives 5 bins.
        var leftRadius = Math.Max(harmonicMultiplier / 2.0, 2.0);
        var candidates = SelectMaxResolutionSpectraForRoi(
            records,
            nominalFrequency,
            leftRadius,
            LegacyProcFlags.AllFreq | LegacyProcFlags.LeftUseFreq | LegacyProcFlags.HalfZone,
            record => record.AcsType == AcsType.Spectrum && (spectrumMode == AcsMode.Unknown || record.AcsMode == spectrumMode))
            .ToArray();

        if (candidates.Length == 0)
        {
            comment = "CDP calcHarmonics: нет max-res спектров с ROI в диапазоне, номинал " + nominalFrequency.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) + "Hz";
            return nominalFrequency;
        }

        var peaks = new List<double>(candidates.Length);
        foreach (var candidate in candidates)
        {
            // Must use the same bounds and flags as the candidate selection above, otherwise a
            // record that passed the fit check could be searched over a different window.
            var peak = TryFindPeakInRoi(candidate, nominalFrequency, leftRadius, LegacyProcFlags.AllFreq | LegacyProcFlags.LeftUseFreq | LegacyProcFlags.HalfZone);
            if (peak is not null)
                peaks.Add(peak.Frequency);
        }

        if (peaks.Count == 0)
        {
            comment = "CDP calcHarmonics: пик не найден, номинал " + nominalFrequency.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) + "Hz";
            return nominalFrequency;
        }

        var selected = SelectPeakFrequency(peaks);
        comment = $"CDP calcHarmonics: H{harmonicMultiplier.ToString("G6", System.Globalization.CultureInfo.InvariantCulture)} уточнена {nominalFrequency.ToString("G6", System.Globalization.CultureInfo.InvariantCulture)}Hz -> {selected.ToString("G6", System.Globalization.CultureInfo.InvariantCulture)}Hz по {peaks.Count} max-res спектрам";
        return selected > 0 ? selected : nominalFrequency;
    }

    /// <summary>
    /// Keeps spectra whose bin width equals the smallest positive bin width among the filtered
    /// records, and whose ROI right edge stays within their own upper frequency. Example: a 3200 Hz
    /// / 1601-sample record (2 Hz bins) and a 1000 Hz / 801-sample record (1.25 Hz bins) leave only
    /// the 1.25 Hz one. Returns an empty list if no record qualifies.
    /// </summary>
    public static IReadOnlyList<MeasurementSamplesRecord> SelectMaxResolutionSpectraForRoi(
        IEnumerable<MeasurementSamplesRecord> records,
        double leftBound,
        double rightBound,
        LegacyProcFlags flags,
        Func<MeasurementSamplesRecord, bool>? predicate = null)
    {
        var spectra = records
            .Where(record => record.AcsType == AcsType.Spectrum && record.Samples.Length > 1 && record.UpperFreq > 0)
            .Where(record => predicate?.Invoke(record) ?? true)
            .ToArray();

        if (spectra.Length == 0)
            return [];

        var minStep = spectra
            .Select(GetBinWidth)
            .Where(step => step > 0)
            .DefaultIfEmpty(0)
            .Min();

        if (minStep <= 0)
            return [];

        return spectra
            .Where(record => AlmostEqual(GetBinWidth(record), minStep))
            .Where(record => RoiRightBoundFits(record, leftBound, rightBound, flags))
            .ToArray();
    }

    /// <summary>
    /// Accepts ordinary, normal and displacement spectra only, and requires a positive spin
    /// frequency. A gear-mesh frequency switches CalculateLegacyAverage to its wide band when
    /// AvgWide is set, and a positive maxSpeed enables the amplitude threshold check.
    /// </summary>
    public static CdpRoiValueResult? TryCalculateOrdinaryPeakInRoi(
        MeasurementSamplesRecord record,
        double leftBound,
        double rightBound,
        LegacyProcFlags flags,
        double spinFrequency,
        double gearMeshFrequency = 0.0,
        double maxSpeed = 0.0)
    {
        if (record.AcsType != AcsType.Spectrum
            || (record.AcsMode != AcsMode.Ordinary
                && record.AcsMode != AcsMode.Normal
                && record.AcsMode != AcsMode.Displacement)
            || spinFrequency <= 0)
        {
            return null;
        }

        return TryCalculatePeakInRoi(
            record,
            leftBound,
            rightBound,
            flags,
            spinFrequency,
            gearMeshFrequency,
            maxSpeed,
            MinZoneWidth);
    }

    /// <summary>
    /// Envelope variant for Rounded spectra: the window is at least 7 bins wide and is shifted away
    /// from the low-frequency end before the usual peak calculation. The reported average is then
    /// replaced by a plain mean over the window widened by one bin on each side.
    /// </summary>
    public static CdpRoiValueResult? TryCalculateEnvelopePeakInRoi(
        MeasurementSamplesRecord record,
        double leftBound,
        double rightBound,
        LegacyProcFlags flags,
        double spinFrequency,
        double gearMeshFrequency = 0.0,
        double maxSpeed = 0.0)
    {
        if (record.AcsType != AcsType.Spectrum || record.AcsMode != AcsMode.Rounded || spinFrequency <= 0)
            return null;

        // The null-conditional skips both adjustments when TryCreate fails. CheckOffset caps the
        // right edge at the sample count, so the window is slid left instead of running past the
        // last sample.
        var bounds = CdpBounds.TryCreate(
                record.Samples.Length,
                record.UpperFreq,
                leftBound,
                rightBound,
                flags)?
            .CheckExpand(MinRoundedZoneWidth)
            .CheckOffset(MinRoundedLeftMargin, record.Samples.Length);

        if (bounds is null || !bounds.IsValid)
            return null;

        var peak = CalculatePeakInBounds(record.Samples, bounds, flags, spinFrequency, gearMeshFrequency, maxSpeed);
        // One bin beyond each edge of the window; Average clamps these indexes to the array, and
        // the frequency fields clamp the left index to zero.
        var averageLeftIndex = bounds.LeftIndex - 1;
        var averageRightIndex = bounds.RightExclusive + 1;
        var prepared = PrepareAsvSamples(record.Samples, bounds, flags);
        var average = Average(prepared, averageLeftIndex, averageRightIndex);
        return peak with
        {
            AverageValue = average,
            AverageLeftFrequency = bounds.Step * Math.Max(0, averageLeftIndex),
            AverageRightFrequency = bounds.Step * Math.Max(0, averageRightIndex - 1),
            Comment = peak.Comment.Replace("CDP getAmplInROI", "CDP get_D", StringComparison.Ordinal)
        };
    }

    /// <summary>
    /// RMS over the ROI of an ordinary spectrum after optional speed or shift weighting. The result
    /// fills both the value and the average fields with the RMS, and reports a ratio of 0.
    /// </summary>
    public static CdpRoiValueResult? TryCalculateRmsInRoi(
        MeasurementSamplesRecord record,
        double leftBound,
        double rightBound,
        LegacyProcFlags flags,
        double spinFrequency)
    {
        if (record.AcsType != AcsType.Spectrum || record.AcsMode != AcsMode.Ordinary || spinFrequency <= 0)
            return null;

        var bounds = CdpBounds.TryCreate(record.Samples.Length, record.UpperFreq, leftBound, rightBound, flags)?
            .CheckExpand(MinZoneWidth);

        if (bounds is null || !bounds.IsValid)
            return null;

        // For spin below 10 Hz the window starts at 2 Hz. Example: a 0.5 Hz step moves the left
        // index to 4, whatever it was before.
        var lowSpeedBounds = bounds.CheckForRms(spinFrequency);
        if (!lowSpeedBounds.IsValid)
            return null;

        var prepared = PrepareAsvSamples(record.Samples, lowSpeedBounds, flags);
        var value = CalculateRms(prepared, lowSpeedBounds.LeftIndex, lowSpeedBounds.RightExclusive);
        return new CdpRoiValueResult(
            value,
            lowSpeedBounds.MiddleFrequency,
            0.0,
            value,
            lowSpeedBounds.LeftFrequency,
            lowSpeedBounds.RightFrequency,
            lowSpeedBounds.LeftIndex,
            Math.Min(record.Samples.Length - 1, lowSpeedBounds.RightExclusive - 1),
            "CDP getASVInROI: RMS в ROI");
    }

    /// <summary>
    /// Takes the smallest gap between any two frequencies and averages the midpoints of every pair
    /// separated by that gap, so the closest-agreeing spectra decide. Example: 100, 100.5 and 103
    /// Hz give a gap of 0.5 and a result of 100.25 Hz. Duplicates give a zero gap and resolve to
    /// the duplicated value. The pairwise scan is quadratic in the number of frequencies.
    /// </summary>
    public static double SelectPeakFrequency(IReadOnlyList<double> frequencies)
    {
        if (frequencies.Count == 0)
            return 0.0;
        if (frequencies.Count == 1)
            return frequencies[0];

        var minGap = double.MaxValue;
        for (var i = 0; i < frequencies.Count; i++)
        for (var k = i + 1; k < frequencies.Count; k++)
        {
            var gap = Math.Abs(frequencies[i] - frequencies[k]);
            if (gap < minGap)
                minGap = gap;
        }

        var sum = 0.0;
        var count = 0;
        for (var i = 0; i < frequencies.Count; i++)
        for (var k = i + 1; k < frequencies.Count; k++)
        {
            if (!AlmostEqual(Math.Abs(frequencies[i] - frequencies[k]), minGap))
                continue;

            count++;
            sum += (frequencies[i] + frequencies[k]) / 2.0;
        }

        return count == 0 ? 0.0 : sum / count;
    }

    private static CdpRoiValueResult? TryCalculatePeakInRoi(
        MeasurementSamplesRecord record,
        double leftBound,
        double rightBound,
        LegacyProcFlags flags,
        double spinFrequency,
        double gearMeshFrequency,
        double maxSpeed,
        int minZoneWidth)
    {
        var bounds = CdpBounds.TryCreate(
            record.Samples.Length,
            record.UpperFreq,
            leftBound,
            rightBound,
            flags)?.CheckExpand(minZoneWidth);

        if (bounds is null || !bounds.IsValid)
            return null;

        return CalculatePeakInBounds(record.Samples, bounds, flags, spinFrequency, gearMeshFrequency, maxSpeed);
    }

    /// <summary>
    /// Weights the samples, derives the local average and rejection level, finds the highest
    /// qualifying local maximum, and then forms the peak-to-average ratio. The ratio is forced to 1
    /// when the amplitude is below half the speed-based threshold. Under PeakMatchHarm the
    /// amplitude is also zeroed when the peak sits on a spin harmonic.
    /// </summary>
    private static CdpRoiValueResult CalculatePeakInBounds(
        float[] samples,
        CdpBounds bounds,
        LegacyProcFlags flags,
        double spinFrequency,
        double gearMeshFrequency,
        double maxSpeed)
    {
        var prepared = PrepareAsvSamples(samples, bounds, flags);
        var average = CalculateLegacyAverage(prepared, bounds, flags, spinFrequency, gearMeshFrequency, out var averageLeft, out var averageRight, out var averageReject);
        var peak = FindPeak(prepared, bounds, averageReject);

        // A zero average yields a ratio of 0 instead of dividing by zero.
        var ratio = Math.Abs(average) <= double.Epsilon ? 0.0 : peak.Amplitude / average;
        if ((flags & LegacyProcFlags.RatioWide) != 0)
        {
            // The whole-spectrum mean is used only when the local and wide ratios fall on opposite
            // sides of 2, and then the smaller one is kept. Example: a local ratio of 3.1 and a
            // wide ratio of 1.6 become 1.6.
            var wideAverage = Average(prepared, 0, prepared.Length);
            var wideRatio = Math.Abs(wideAverage) <= double.Epsilon ? 0.0 : peak.Amplitude / wideAverage;
            if ((ratio > 2.0 && wideRatio < 2.0) || (ratio < 2.0 && wideRatio > 2.0))
                ratio = Math.Min(ratio, wideRatio);
        }

        var amplitude = peak.Amplitude;
        var traces = new List<string>();
        if (spinFrequency > 0 && gearMeshFrequency <= 0 && maxSpeed > 0 && (flags & LegacyProcFlags.NoAmplCheck) == 0)
        {
            // The ROI middle divided by F0 gives the harmonic order used to scale the threshold.
            var threshold = CalculateAmplitudeThreshold(maxSpeed, spinFrequency, bounds.MiddleFrequency / spinFrequency);
            if (threshold > 0 && amplitude < 0.5 * threshold)
            {
                ratio = 1.0;
                traces.Add($"ampl<threshold {0.5 * threshold:G6}");
            }
        }

        if ((flags & LegacyProcFlags.PeakMatchHarm) != 0)
        {
            // Checks the first 20 harmonics of F0 within ±2 bins of the peak.
            var matched = FindMatchingHarmonicFrequency(peak.Frequency, bounds.Step, spinFrequency, 20);
            if (matched > 0)
            {
                ratio = 1.0;
                amplitude = 0.0;
                traces.Add($"peak matches harmonic {matched:G6}Hz");
            }
        }

        var suffix = traces.Count == 0 ? string.Empty : ", " + string.Join(", ", traces);
        return new CdpRoiValueResult(
            amplitude,
            peak.Frequency,
            ratio,
            average,
            averageLeft,
            averageRight,
            peak.LeftIndex,
            peak.RightIndex,
            peak.FoundPeak
                ? $"CDP getAmplInROI: peak {amplitude.ToString("G6", System.Globalization.CultureInfo.InvariantCulture)} at {peak.Frequency.ToString("G6", System.Globalization.CultureInfo.InvariantCulture)}Hz, ratio {ratio.ToString("G6", System.Globalization.CultureInfo.InvariantCulture)}{suffix}"
                : "CDP getAmplInROI: пик не найден, avgReject=" + averageReject.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) + suffix);
    }

    /// <summary>
    /// Returns the average that the peak ratio is measured against, and sets avgReject, the minimum
    /// height a local maximum needs in FindPeak. With AvgWide and a gear-mesh frequency, the
    /// rejection level is twice the mean of the band gear mesh ± 4.5 × F0, and the average runs
    /// from bin 1 to the end of the spectrum.
    /// </summary>
    private static double CalculateLegacyAverage(
        float[] samples,
        CdpBounds bounds,
        LegacyProcFlags flags,
        double spinFrequency,
        double gearMeshFrequency,
        out double avgLeft,
        out double avgRight,
        out double avgReject)
    {
        if ((flags & LegacyProcFlags.AvgWide) != 0 && gearMeshFrequency > 0 && spinFrequency > 0)
        {
            var lowIndex = (int)Math.Floor((gearMeshFrequency - 4.5 * spinFrequency) / bounds.Step);
            var highIndex = (int)Math.Ceiling((gearMeshFrequency + 4.5 * spinFrequency) / bounds.Step) + 1;
            lowIndex = Math.Clamp(lowIndex, 0, bounds.SampleCount);
            highIndex = Math.Clamp(highIndex, 0, bounds.SampleCount);
            avgLeft = bounds.Step;
            // The out frequencies here describe the whole-spectrum average, not the rejection
            // band.
            avgRight = bounds.Step * bounds.SampleCount;
            avgReject = Average(samples, lowIndex, highIndex) * 2.0;
            return Average(samples, 1, bounds.SampleCount);
        }

        var averageLeftIndex = bounds.LeftIndex;
        var averageRightExclusive = bounds.RightExclusive;
        var middle = bounds.MiddleFrequency;
        // Above 0.45 × F0 the averaging span is centered on the ROI middle and spans ±0.25 F0
        // below 0.75 F0, otherwise ±0.5 F0. Example: F0 25 Hz, middle 15 Hz and a 0.5 Hz step give
        // ±6.25 Hz, which is indexes 17 to 44 exclusive.
        if (spinFrequency > 0 && middle > 0.45 * spinFrequency)
        {
            var half = middle < 0.75 * spinFrequency ? 0.25 : 0.5;
            averageLeftIndex = (int)Math.Floor((middle - half * spinFrequency) / bounds.Step);
            averageRightExclusive = (int)Math.Ceiling((middle + half * spinFrequency) / bounds.Step) + 1;
        }

        averageLeftIndex = Math.Clamp(averageLeftIndex, 0, samples.Length);
        averageRightExclusive = Math.Clamp(averageRightExclusive, 0, samples.Length);
        avgLeft = bounds.Step * averageLeftIndex;
        avgRight = bounds.Step * Math.Max(0, averageRightExclusive - 1);
        // Bin 0 is excluded from the rejection mean. Without a spin frequency the threshold is 0,
        // so every local maximum qualifies.
        avgReject = spinFrequency <= 0 ? 0.0 : Average(samples, 1, samples.Length);
        return Average(samples, averageLeftIndex, averageRightExclusive);
    }

    /// <summary>
    /// Defaults to the window's middle bin and middle frequency. A local maximum must be strictly
    /// above its left neighbour, at least its right neighbour, and at least avgReject. It replaces
    /// the current best only when it is no lower, and the best starts at the middle bin's own
    /// value. The loop limits keep both neighbours of i inside the array.
    /// </summary>
    private static CdpPeakSearchResult FindPeak(float[] samples, CdpBounds bounds, double avgReject = 0.0)
    {
        var peakFrequency = bounds.MiddleFrequency;
        var peakChannel = (bounds.LeftIndex + bounds.RightExclusive) / 2.0;
        var peakIndex = Math.Clamp((int)peakChannel, 0, samples.Length - 1);
        var peakAmplitude = samples[peakIndex];
        var peakAmplitudeResult = 0.0;
        var foundPeak = false;
        var startIndex = Math.Max(1, bounds.LeftIndex + 1);
        var endIndex = Math.Min(samples.Length - 1, bounds.RightExclusive - 1);

        for (var i = startIndex; i < endIndex; i++)
        {
            var candidate = samples[i];
            if (candidate > samples[i - 1] && candidate >= samples[i + 1] && candidate >= avgReject)
            {
                if (candidate >= peakAmplitude)
                {
                    peakAmplitude = candidate;
                    peakChannel = ApproximatePeakChannel(samples, i);
                }

                // When a qualifying maximum is lower than the middle bin, the reported amplitude
                // is the middle bin's value.
                peakAmplitudeResult = peakAmplitude;
                foundPeak = true;
            }
        }

        // The default channel can already be fractional, for example 12.5 when the window is
        // 10..15. Its computed frequency then equals the middle frequency, so the result is
        // unchanged.
        var isFractional = Math.Abs(peakChannel - Math.Truncate(peakChannel)) > double.Epsilon;
        var computedFrequency = peakChannel * bounds.Step;
        if (isFractional || Math.Abs(peakFrequency - computedFrequency) > bounds.Step)
            peakFrequency = computedFrequency;

        return new CdpPeakSearchResult(peakFrequency, foundPeak ? peakAmplitudeResult : 0.0, peakChannel, bounds.LeftIndex, Math.Min(samples.Length - 1, bounds.RightExclusive - 1), foundPeak);
    }

    /// <summary>
    /// Parabolic interpolation through three neighbouring bins; the expression reduces to index +
    /// 0.5 (a − c) / (a − 2b + c). Example: 1, 3, 2 around index i give i + 0.1667. A flat
    /// curvature falls back to the integer index.
    /// </summary>
    private static double ApproximatePeakChannel(float[] samples, int index)
    {
        var denominator = samples[index - 1] - 2.0 * samples[index] + samples[index + 1];
        if (Math.Abs(denominator) < double.Epsilon)
            return index;

        return (1.5 * samples[index - 1] - 2.0 * samples[index] + 0.5 * samples[index + 1]) / denominator + (index - 1);
    }

    /// <summary>
    /// The harmonic is rounded and clamped to 1..8. The base is π · F0 · 0.9 · maxSpeed / 500,
    /// scaled by 0.7 for the first harmonic and by 0.2 · n otherwise. Example: F0 25 and maxSpeed
    /// 10 give a base of 1.414, so 0.99 for H1 and 0.848 for H3.
    /// </summary>
    private static double CalculateAmplitudeThreshold(double maxSpeed, double spinFrequency, double harmonic)
    {
        if (maxSpeed <= 0 || spinFrequency <= 0 || harmonic <= 0)
            return 0.0;

        var clipped = Math.Clamp((int)(harmonic + 0.5), 1, 8);
        var threshold = Math.PI * spinFrequency * 0.9 * maxSpeed / 500.0;
        return clipped == 1 ? 0.7 * threshold : 0.2 * clipped * threshold;
    }

    /// <summary>
    /// Returns the lowest harmonic within ±2 bins of the peak, or 0 if none matches or any input is
    /// non-positive.
    /// </summary>
    private static double FindMatchingHarmonicFrequency(double frequency, double step, double spinFrequency, int numHarmonics)
    {
        if (frequency <= 0 || step <= 0 || spinFrequency <= 0 || numHarmonics <= 0)
            return 0.0;

        var accuracy = step * 2.0;
        for (var i = 1; i <= numHarmonics; i++)
        {
            var harmonicFrequency = i * spinFrequency;
            if (frequency >= harmonicFrequency - accuracy && frequency <= harmonicFrequency + accuracy)
                return harmonicFrequency;
        }

        return 0.0;
    }

    /// <summary>
    /// Without either weighting flag the input array itself is returned, so callers must not write
    /// to the result. Otherwise each copied bin is divided by 2π · f / 1000 for speed, or by its
    /// square for shift, and bin 0 is zeroed to avoid dividing by zero. SpeedSpectra wins if both
    /// flags are set.
    /// </summary>
    private static float[] PrepareAsvSamples(float[] samples, CdpBounds bounds, LegacyProcFlags flags)
    {
        if ((flags & LegacyProcFlags.SpeedSpectra) == 0 && (flags & LegacyProcFlags.ShiftSpectra) == 0)
            return samples;

        var prepared = new float[samples.Length];
        Array.Copy(samples, prepared, samples.Length);
        if (prepared.Length == 0 || bounds.Step <= 0)
            return prepared;

        prepared[0] = 0.0f;
        for (var i = 1; i < prepared.Length; i++)
        {
            var denominator = 2.0 * Math.PI * bounds.Step * i / 1000.0;
            if (denominator <= double.Epsilon)
            {
                prepared[i] = 0.0f;
                continue;
            }

            if ((flags & LegacyProcFlags.SpeedSpectra) != 0)
                prepared[i] = (float)(prepared[i] / denominator);
            else if ((flags & LegacyProcFlags.ShiftSpectra) != 0)
                prepared[i] = (float)(prepared[i] / (denominator * denominator));
        }

        return prepared;
    }

    /// <summary>
    /// Relative tolerance of 8 machine epsilons, scaled by the larger magnitude but never below an
    /// absolute scale of 1.
    /// </summary>
    private static bool AlmostEqual(double left, double right)
        => Math.Abs(left - right) <= double.Epsilon * Math.Max(1.0, Math.Max(Math.Abs(left), Math.Abs(right))) * 8.0;

    private static bool IsOrdinaryLikeSpectrum(MeasurementSamplesRecord record)
        => record.AcsType == AcsType.Spectrum && (record.AcsMode == AcsMode.Ordinary || record.AcsMode == AcsMode.Displacement || record.AcsMode == AcsMode.Normal);

    /// <summary>
    /// Width of one bin, with the upper frequency sitting on the last sample. Example: 3200 Hz over
    /// 1601 samples gives 2 Hz.
    /// </summary>
    private static double GetBinWidth(MeasurementSamplesRecord record)
        => record.Samples.Length > 1 && record.UpperFreq > 0
            ? record.UpperFreq / (double)(record.Samples.Length - 1)
            : 0.0;

    private static bool RoiRightBoundFits(MeasurementSamplesRecord record, double leftBound, double rightBound, LegacyProcFlags flags)
    {
        var bounds = CdpBounds.TryCreate(record.Samples.Length, record.UpperFreq, leftBound, rightBound, flags);
        return bounds is not null && record.UpperFreq >= bounds.RightFrequency;
    }

    /// <summary>
    /// Mean over a half-open range clamped to the array; an empty or inverted range gives 0.
    /// </summary>
    private static double Average(float[] samples, int startInclusive, int endExclusive)
    {
        if (samples.Length == 0)
            return 0.0;

        var left = Math.Clamp(startInclusive, 0, samples.Length);
        var right = Math.Clamp(endExclusive, 0, samples.Length);
        if (right <= left)
            return 0.0;

        var sum = 0.0;
        for (var i = left; i < right; i++)
            sum += samples[i];

        return sum / (right - left);
    }

    /// <summary>
    /// Clamps the half-open range, gives 0 when it is empty, and passes √2 as the factor for the
    /// shared spectrum RMS routine.
    /// </summary>
    private static double CalculateRms(float[] samples, int startInclusive, int endExclusive)
    {
        var left = Math.Clamp(startInclusive, 0, samples.Length);
        var right = Math.Clamp(endExclusive, 0, samples.Length);
        if (right <= left)
            return 0.0;

        return DiagnosticLegacyRmsCalculator.CalculateSpectrumRms(samples, left, right, Math.Sqrt(2.0));
    }

    /// <summary>
    /// Half-open window of sample indexes over a spectrum with a fixed frequency step.
    /// RightExclusive may reach SampleCount + 1, one past the array, so readers clamp indexes
    /// themselves. The adjusting methods return new instances and do not revalidate them, so
    /// callers check IsValid again.
    /// </summary>
    private sealed record CdpBounds(int SampleCount, double Step, int LeftIndex, int RightExclusive)
    {
        public bool IsValid
            => Step > 0 && LeftIndex >= 0 && LeftIndex < SampleCount && RightExclusive > 0 && RightExclusive <= SampleCount + 1 && LeftIndex <= RightExclusive;

        public double LeftFrequency => LeftIndex * Step;

        /// <summary>
        /// Frequency of the last included bin, which is one below the exclusive index.
        /// </summary>
        public double RightFrequency => (RightExclusive - 1) * Step;

        public double MiddleFrequency => ((RightExclusive + LeftIndex) / 2.0) * Step;

        /// <summary>
        /// Bounds are bin indexes unless LeftUseFreq or RightUseFreq marks them as hertz. With
        /// HalfZone they are a center and a radius, otherwise a left and a right edge. The right
        /// edge is then made exclusive and each edge is pushed out one bin, or pulled in under
        /// NoLeftExt or NoRightExt. Example: HalfZone with center 500 Hz, a radius of 10 bins and a
        /// 1.25 Hz step gives centerIndex 400 and the window 389..412.
        /// </summary>
        public static CdpBounds? TryCreate(int sampleCount, int upperFreq, double leftBound, double rightBound, LegacyProcFlags flags)
        {
            if (sampleCount <= 1 || upperFreq <= 0)
                return null;

            var step = upperFreq / (double)(sampleCount - 1);
            if (step <= 0)
                return null;

            int leftIndex;
            int rightExclusive;
            if ((flags & LegacyProcFlags.HalfZone) != 0)
            {
                var center = (flags & LegacyProcFlags.LeftUseFreq) != 0 ? leftBound : leftBound * step;
                var radius = (flags & LegacyProcFlags.RightUseFreq) != 0 ? rightBound : rightBound * step;
                var centerIndex = (int)(center / step + 0.5);
                var radiusIndex = (int)Math.Ceiling(radius / step);
                leftIndex = centerIndex - radiusIndex;
                rightExclusive = centerIndex + radiusIndex;
            }
            else
            {
                leftIndex = (flags & LegacyProcFlags.LeftUseFreq) != 0 ? (int)Math.Floor(leftBound / step) : (int)leftBound;
                rightExclusive = (flags & LegacyProcFlags.RightUseFreq) != 0 ? (int)Math.Ceiling(rightBound / step) : (int)rightBound;
            }

            rightExclusive++;
            if ((flags & LegacyProcFlags.NoLeftExt) != 0)
                leftIndex++;
            else
                leftIndex--;

            if ((flags & LegacyProcFlags.NoRightExt) != 0)
                rightExclusive--;
            else
                rightExclusive++;

            // Only one edge is repaired, and only while the other edge is in range; anything worse
            // fails IsValid and yields null.
            if (leftIndex < 0 && rightExclusive >= 0 && rightExclusive <= sampleCount)
                leftIndex = 0;
            else if (rightExclusive > sampleCount + 1 && leftIndex >= 0 && leftIndex < sampleCount)
                rightExclusive = sampleCount + 1;

            var bounds = new CdpBounds(sampleCount, step, leftIndex, rightExclusive);
            return bounds.IsValid ? bounds : null;
        }

        /// <summary>
        /// Middle of the ROI in hertz, which is the HalfZone center itself. Returns 0 unless both
        /// bounds are frequencies.
        /// </summary>
        public static double GetFrequencyMiddle(double leftBound, double rightBound, LegacyProcFlags flags)
        {
            if ((flags & LegacyProcFlags.LeftUseFreq) == 0 || (flags & LegacyProcFlags.RightUseFreq) == 0)
                return 0.0;

            return (flags & LegacyProcFlags.HalfZone) == 0
                ? (leftBound + rightBound) / 2.0
                : leftBound;
        }

        /// <summary>
        /// Applies only to a spin frequency strictly between 0 and 10 Hz. The right edge is kept
        /// and the left edge is set to the bin at 2 Hz.
        /// </summary>
        public CdpBounds CheckForRms(double spinFrequency)
        {
            if (!IsValid || spinFrequency <= 0 || spinFrequency >= MinRmsSpinFrequency)
                return this;

            var left = LeftIndex;
            var right = RightExclusive;
            left = (int)Math.Floor(LowSpeedRmsLowerFrequency / Step);
            return new CdpBounds(SampleCount, Step, left, right);
        }

        /// <summary>
        /// A window narrower than minWidth is rebuilt from one bin left of its start. An overrun at
        /// either end is then shifted by a single bin. Example: the window 10..11 with minimum 3
        /// becomes 9..12.
        /// </summary>
        public CdpBounds CheckExpand(int minWidth)
        {
            if (!IsValid || minWidth <= 0)
                return this;

            var left = LeftIndex;
            var right = RightExclusive;
            if (right - left < minWidth)
            {
                left--;
                right = left + minWidth;
            }

            if (right > SampleCount)
            {
                right--;
                left--;
            }
            else if (left < 0)
            {
                right++;
                left++;
            }

            return new CdpBounds(SampleCount, Step, left, right);
        }

        /// <summary>
        /// Slides the window, keeping its width, so that it starts at or after leftMargin, or else
        /// ends at or before rightMargin. Example: a window starting at 2 with margin 5 moves 3
        /// bins right.
        /// </summary>
        public CdpBounds CheckOffset(int leftMargin, int rightMargin)
        {
            if (!IsValid)
                return this;

            var left = LeftIndex;
            var right = RightExclusive;
            if (left < leftMargin)
            {
                var delta = leftMargin - left;
                left += delta;
                right += delta;
            }
            else if (right > rightMargin)
            {
                var delta = right - rightMargin;
                right -= delta;
                left -= delta;
            }

            return new CdpBounds(SampleCount, Step, left, right);
        }
    }
}
