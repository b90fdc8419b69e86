/*
 * Computes harmonic amplitudes from a spectrum record. Analyze first rejects input that is not a
 * spectrum, has fewer than two samples or has no upper frequency. It then builds script variables
 * from the record and resolves a fundamental frequency from a script, the gear-mesh or spin
 * frequency, or the strongest spectral bin. For each multiple of that fundamental up to the upper
 * frequency, it takes the largest absolute sample in a window around the matching bin. The peaks
 * feed a second variable set (per-harmonic values, sum, RMS, maximum, ratios) and a summary
 * comment, and TryGetTargetHarmonicAmplitude later picks one amplitude out of that result.
 */
using System.Globalization;

namespace Galvotra.Diagnostics;

/// <summary>
/// Расчёт гармоник по спектральному массиву.
/// </summary>
public static class DiagnosticHarmonicAnalyzer
{
    /// <summary>
    /// GetHarmonicCount uses this as a floor for the requested count before range limits apply.
    /// </summary>
    private const int DefaultHarmonicCount = 10;
    /// <summary>
    /// Hard cap on peaks per analysis, whatever the target entry or spectrum range allows.
    /// </summary>
    private const int MaxHarmonicCount = 32;

    /// <summary>
    /// Each rejected input returns an Unavailable result carrying a reason, so callers always get
    /// an analysis object. Variables are copied in a fixed order: measurement fields, then
    /// frequency-context variables, then dependency variables.
    /// </summary>
    public static DiagnosticHarmonicAnalysis Analyze(
        DiagnosisParameterRecord parameter,
        MeasurementSamplesRecord record,
        double baseValue,
        IReadOnlyDictionary<string, double>? dependencyVariables = null,
        DiagnosticFrequencyContext? frequencyContext = null)
    {
        if (record.AcsType != AcsType.Spectrum)
        {
            return DiagnosticHarmonicAnalysis.Unavailable("гармоники не рассчитывались: вход не спектр");
        }

        if (record.Samples.Length < 2)
        {
            return DiagnosticHarmonicAnalysis.Unavailable("гармоники не рассчитывались: в спектре меньше двух отсчётов");
        }

        if (record.UpperFreq <= 0)
        {
            return DiagnosticHarmonicAnalysis.Unavailable("гармоники не рассчитывались: upperFreq не задан");
        }

        var variables = BuildMeasurementVariables(record, baseValue);
        if (frequencyContext is not null)
        {
            DiagnosticParameterDependencyVariables.CopyTo(variables, frequencyContext.Variables);
        }

        DiagnosticParameterDependencyVariables.CopyTo(variables, dependencyVariables);
        // The script context carries these variables, so GearMeshFrequencyScript can refer to
        // values such as upperFreq or binWidth.
        var scriptContext = ProcessorScriptContext.ForValue(baseValue, parameter, record.Samples.Length, variables);
        // Collects notes from each resolution step; they become the Unavailable reason or the
        // prefix of the final comment.
        var comments = new List<string>();
        if (frequencyContext is not null &&
            !string.IsNullOrEmpty(frequencyContext.Comment))
        {
            comments.Add(frequencyContext.Comment);
        }

        var fundamental = ResolveFundamentalFrequency(parameter, record, scriptContext, comments, frequencyContext);
        // The pattern rejects both a null result and a zero or negative frequency.
        if (fundamental is not > 0)
        {
            // DefaultIfEmpty supplies the fallback message only when no note was gathered.
            return DiagnosticHarmonicAnalysis.Unavailable(string.Join("; ", comments.DefaultIfEmpty("гармоники не рассчитаны: базовая частота не найдена")));
        }

        // Example: upperFreq 1000 and f0 30 give byRange 33; with no target entry the count is
        // min(max(10, 10), 33) = 10, and with TargetEntryNo 20 it is 20.
        var harmonicCount = GetHarmonicCount(parameter.Processor, record.UpperFreq, fundamental.Value);
        var peaks = new List<DiagnosticHarmonicPeak>(harmonicCount);
        for (var harmonicNo = 1; harmonicNo <= harmonicCount; harmonicNo++)
        {
            var harmonicTargetFrequency = fundamental.Value * harmonicNo;
            // Later multiples are only higher, so the loop stops at the first harmonic past the
            // spectrum range.
            if (harmonicTargetFrequency > record.UpperFreq)
            {
                break;
            }

            var analysisFrequency = harmonicTargetFrequency;
            // With a frequency context, the harmonic may be moved to a mapped frequency. Only a
            // positive mapping is used, and a note is kept only when it differs from the plain
            // multiple.
            if (frequencyContext is not null)
            {
                var mappedFrequency = DiagnosticCdpProcessorCompatibility.ResolveHarmonicFrequency(
                    record,
                    harmonicNo,
                    fundamental.Value,
                    record.AcsMode,
                    out var frequencyComment);
                if (mappedFrequency > 0)
                {
                    analysisFrequency = mappedFrequency;
                    if (Math.Abs(analysisFrequency - harmonicTargetFrequency) > double.Epsilon)
                    {
                        comments.Add(frequencyComment);
                    }
                }
            }

            // The amplitude is the largest absolute sample within the flag-dependent window around
            // the harmonic's bin.
            var amplitude = GetAmplitudeNearFrequency(record.Samples, record.UpperFreq, analysisFrequency, parameter.Processor.ProcFlags);
            peaks.Add(new DiagnosticHarmonicPeak(
                harmonicNo,
                analysisFrequency,
                amplitude.Amplitude,
                amplitude.Index,
                amplitude.WindowLeft,
                amplitude.WindowRight));
        }

        // The count is at least 1, so an empty list means the first harmonic, f0 itself, is
        // already above upperFreq.
        if (peaks.Count == 0)
        {
            return DiagnosticHarmonicAnalysis.Unavailable(
                $"гармоники не рассчитаны: f0={fundamental.Value.ToString("G6", CultureInfo.InvariantCulture)} выше диапазона спектра");
        }

        // A fresh dictionary is built; measurement variables are not carried over, only the
        // frequency-context variables copied in next.
        var variablesWithHarmonics = BuildHarmonicVariables(
            fundamental.Value,
            peaks,
            record);
        if (frequencyContext is not null)
        {
            // The cast works because BuildHarmonicVariables returns a Dictionary behind its
            // read-only interface.
            DiagnosticParameterDependencyVariables.CopyTo((IDictionary<string, double>)variablesWithHarmonics, frequencyContext.Variables);
        }

        var comment = BuildComment(fundamental.Value, peaks, comments);
        return new DiagnosticHarmonicAnalysis(
            true,
            fundamental,
            peaks,
            variablesWithHarmonics,
            comment);
    }

    /// <summary>
    /// Prefers the peak numbered TargetEntryNo. If there is no such peak, for example because the
    /// target lies beyond the computed harmonics, it falls back to the largest peak, but only when
    /// PeakMatchHarm is set. Otherwise it returns null and the comment stays empty.
    /// </summary>
    public static double? TryGetTargetHarmonicAmplitude(DiagnosticHarmonicAnalysis analysis, ProcessorRecord processor, out string comment)
    {
        comment = string.Empty;
        if (!analysis.IsAvailable || analysis.Peaks.Count == 0)
        {
            return null;
        }

        if (processor.TargetEntryNo > 0)
        {
            var target = analysis.Peaks.FirstOrDefault(x => x.No == processor.TargetEntryNo);
            if (target is not null)
            {
                comment = $"H{target.No}@{target.Frequency.ToString("G6", CultureInfo.InvariantCulture)}Hz";
                return target.Amplitude;
            }
        }

        if ((processor.ProcFlags & LegacyProcFlags.PeakMatchHarm) != 0)
        {
            // OrderByDescending is a stable sort and peaks are stored in ascending order, so a tie
            // picks the lower-numbered harmonic.
            var maxHarmonic = analysis.Peaks.OrderByDescending(x => Math.Abs(x.Amplitude)).First();
            comment = $"maxHarmonic H{maxHarmonic.No}@{maxHarmonic.Frequency.ToString("G6", CultureInfo.InvariantCulture)}Hz";
            return maxHarmonic.Amplitude;
        }

        return null;
    }

    /// <summary>
    /// Index is the chosen bin; WindowLeft and WindowRight are the inclusive bounds that were
    /// searched.
    /// </summary>
    private sealed record HarmonicAmplitude(double Amplitude, int Index, int WindowLeft, int WindowRight);

    /// <summary>
    /// Keys are case-insensitive and several aliases hold the same value, so scripts can use any of
    /// those names. lastIndex is clamped to 0 for an empty sample array.
    /// </summary>
    internal static Dictionary<string, double> BuildMeasurementVariables(MeasurementSamplesRecord record, double baseValue)
    {
        var variables = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["value"] = baseValue,
            ["x"] = baseValue,
            ["main"] = baseValue,
            ["base"] = baseValue,
            ["upperFreq"] = record.UpperFreq,
            ["upperFrequency"] = record.UpperFreq,
            ["filterFreq"] = record.FilterFreq,
            ["filterFrequency"] = record.FilterFreq,
            ["avgCount"] = record.AvgCount,
            ["acsId"] = record.AcsId,
            ["sampleCount"] = record.Samples.Length,
            ["n"] = record.Samples.Length,
            ["lastIndex"] = Math.Max(0, record.Samples.Length - 1),
            ["binWidth"] = GetBinWidth(record.Samples.Length, record.UpperFreq),
        };

        // Duration keys exist only for a positive duration; otherwise a lookup finds no entry
        // rather than zero.
        if (record.Duration > TimeSpan.Zero)
        {
            variables["duration"] = record.Duration.TotalSeconds;
            variables["durationSec"] = record.Duration.TotalSeconds;
        }

        return variables;
    }

    /// <summary>
    /// Tries sources in priority order: a successful positive script result, gear-mesh frequency
    /// when preferred, spin frequency, gear-mesh frequency, then the dominant bin. Each accepted or
    /// failed source adds a note.
    /// </summary>
    private static double? ResolveFundamentalFrequency(
        DiagnosisParameterRecord parameter,
        MeasurementSamplesRecord record,
        ProcessorScriptContext context,
        ICollection<string> comments,
        DiagnosticFrequencyContext? frequencyContext)
    {
        var scriptResult = DiagnosticProcessorScriptEvaluator.TryEvaluate(parameter.Processor.GearMeshFrequencyScript, context);
        if (scriptResult.Status == ProcessorScriptStatus.Success &&
            scriptResult.Value is > 0)
        {
            comments.Add("GearMeshFrequencyScript=" + scriptResult.Value.Value.ToString("G6", CultureInfo.InvariantCulture) + "Hz");
            return scriptResult.Value.Value;
        }

        // Only the Unsupported status adds a note; other failed or non-positive script results
        // fall through silently.
        if (scriptResult.Status == ProcessorScriptStatus.Unsupported)
        {
            comments.Add("GearMeshFrequencyScript не применен: " + scriptResult.Comment);
        }

        // Gear mesh comes before spin only when PreferGearMeshAsFundamental holds; otherwise it is
        // used only when spin is absent.
        if (frequencyContext?.GearMeshFrequency is > 0 && PreferGearMeshAsFundamental(parameter))
        {
            comments.Add("f0 взята из gearMeshFreq: " + frequencyContext.GearMeshFrequency.Value.ToString("G6", CultureInfo.InvariantCulture) + "Hz");
            return frequencyContext.GearMeshFrequency.Value;
        }

        if (frequencyContext?.SpinFrequency is > 0)
        {
            comments.Add("f0 взята из spinFreq: " + frequencyContext.SpinFrequency.Value.ToString("G6", CultureInfo.InvariantCulture) + "Hz");
            return frequencyContext.SpinFrequency.Value;
        }

        if (frequencyContext?.GearMeshFrequency is > 0)
        {
            comments.Add("f0 взята из gearMeshFreq: " + frequencyContext.GearMeshFrequency.Value.ToString("G6", CultureInfo.InvariantCulture) + "Hz");
            return frequencyContext.GearMeshFrequency.Value;
        }

        var dominant = DetectDominantFrequency(record.Samples, record.UpperFreq);
        if (dominant is > 0)
        {
            comments.Add("f0 определена по доминирующему пику: " + dominant.Value.ToString("G6", CultureInfo.InvariantCulture) + "Hz");
            return dominant;
        }

        comments.Add("f0 не найдена");
        return null;
    }

    private static bool PreferGearMeshAsFundamental(DiagnosisParameterRecord parameter)
    {
        // Requires no target entry or target entry 1, plus any one of: a gear-mesh script,
        // processing scheme M, or parameter kind M.
        return parameter.Processor.TargetEntryNo <= 1 &&
               (!string.IsNullOrWhiteSpace(parameter.Processor.GearMeshFrequencyScript) ||
                parameter.Processor.ProcScheme == LegacyProcScheme.M ||
                parameter.Kind == DiagnosisParameterKind.M);
    }

    private static double? DetectDominantFrequency(float[] samples, int upperFreq)
    {
        if (samples.Length < 2 || upperFreq <= 0)
        {
            return null;
        }

        var index = -1;
        double value = 0;
        // Starts at index 1, so bin 0 (0 Hz) never becomes the fundamental. The strict comparison
        // keeps the earliest bin on ties. Example: 401 samples at 400 Hz with the maximum at index
        // 50 gives 50 Hz.
        for (var i = 1; i < samples.Length; i++)
        {
            var amplitude = Math.Abs(samples[i]);
            if (amplitude > value)
            {
                value = amplitude;
                index = i;
            }
        }

        return index > 0 && value > 0 ? IndexToFrequency(index, samples.Length, upperFreq) : null;
    }

    /// <summary>
    /// The window is clamped to the array bounds. Because the comparison is &gt;=, a tie resolves
    /// to the highest index, and an all-zero window reports its right edge.
    /// </summary>
    private static HarmonicAmplitude GetAmplitudeNearFrequency(float[] samples, int upperFreq, double frequency, LegacyProcFlags flags)
    {
        var center = FrequencyToIndex(frequency, samples.Length, upperFreq);
        var radius = GetWindowRadius(flags);
        var left = Math.Max(0, center - radius);
        var right = Math.Min(samples.Length - 1, center + radius);

        double value = 0;
        var index = center;
        for (var i = left; i <= right; i++)
        {
            var amplitude = Math.Abs(samples[i]);
            if (amplitude >= value)
            {
                value = amplitude;
                index = i;
            }
        }

        return new HarmonicAmplitude(value, index, left, right);
    }

    private static int GetWindowRadius(LegacyProcFlags flags)
    {
        // Checked from widest to narrowest, so AvgWide (radius 3, seven bins) overrides the
        // others. With none of the flags set, radius 0 reads the single nearest bin.
        if ((flags & LegacyProcFlags.AvgWide) != 0)
        {
            return 3;
        }

        if ((flags & LegacyProcFlags.RatioWide) != 0)
        {
            return 2;
        }

        return (flags & LegacyProcFlags.PeakMatchHarm) != 0 ? 1 : 0;
    }

    private static int GetHarmonicCount(ProcessorRecord processor, int upperFreq, double fundamental)
    {
        // Math.Max keeps byRange at least 1 even when the fundamental exceeds upperFreq.
        var byRange = fundamental > 0 ? Math.Max(1, (int)Math.Floor(upperFreq / fundamental)) : DefaultHarmonicCount;
        var target = processor.TargetEntryNo > 0 ? processor.TargetEntryNo : DefaultHarmonicCount;
        // The requested count is raised to at least 10, limited to what fits below upperFreq, then
        // capped at 32.
        return Math.Clamp(Math.Min(Math.Max(DefaultHarmonicCount, target), byRange), 1, MaxHarmonicCount);
    }

    private static IReadOnlyDictionary<string, double> BuildHarmonicVariables(
        double fundamental,
        IReadOnlyList<DiagnosticHarmonicPeak> peaks,
        MeasurementSamplesRecord record)
    {
        var variables = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["f0"] = fundamental,
            ["fundamental"] = fundamental,
            ["fundamentalFreq"] = fundamental,
            ["fundamentalFrequency"] = fundamental,
            ["spinFreq"] = fundamental,
            ["spinFrequency"] = fundamental,
            ["harmonicCount"] = peaks.Count,
            ["upperFreq"] = record.UpperFreq,
            ["upperFrequency"] = record.UpperFreq,
            ["binWidth"] = GetBinWidth(record.Samples.Length, record.UpperFreq),
        };

        double sum = 0;
        double energy = 0;
        // Analyze passes only non-empty lists, so peaks[0] is always present.
        var maxPeak = peaks[0];
        foreach (var peak in peaks)
        {
            var amp = peak.Amplitude;
            variables[$"h{peak.No}"] = amp;
            variables[$"harm{peak.No}"] = amp;
            variables[$"harmonic{peak.No}"] = amp;
            variables[$"h{peak.No}Amp"] = amp;
            variables[$"harmonic{peak.No}Amp"] = amp;
            variables[$"h{peak.No}Freq"] = peak.Frequency;
            variables[$"harmonic{peak.No}Freq"] = peak.Frequency;
            variables[$"freq{peak.No}"] = peak.Frequency;
            variables[$"h{peak.No}Index"] = peak.Index;
            sum += amp;
            energy += amp * amp;
            // The strict comparison keeps the lower-numbered harmonic when absolute amplitudes
            // tie.
            if (Math.Abs(amp) > Math.Abs(maxPeak.Amplitude))
            {
                maxPeak = peak;
            }
        }

        variables["harmonicSum"] = sum;
        // RMS is the square root of the mean squared amplitude over the found peaks only. For
        // amplitudes 3 and 4 it gives sqrt(25 / 2) ≈ 3.54.
        variables["harmonicRms"] = Math.Sqrt(energy / peaks.Count);
        variables["maxHarmonic"] = maxPeak.Amplitude;
        variables["maxHarmonicAmp"] = maxPeak.Amplitude;
        variables["maxHarmonicNo"] = maxPeak.No;
        variables["maxHarmonicFreq"] = maxPeak.Frequency;
        // Adds h2/h1, h3/h1, h4/h1 and h1/h2 under keys such as "h2overh1" and "harmonic2over1".
        AddRatio(variables, peaks, 2, 1);
        AddRatio(variables, peaks, 3, 1);
        AddRatio(variables, peaks, 4, 1);
        AddRatio(variables, peaks, 1, 2);
        return variables;
    }

    private static void AddRatio(
        IDictionary<string, double> variables,
        IReadOnlyList<DiagnosticHarmonicPeak> peaks,
        int numerator,
        int denominator)
    {
        var n = peaks.FirstOrDefault(x => x.No == numerator);
        var d = peaks.FirstOrDefault(x => x.No == denominator);
        // A ratio is left out when either harmonic was not found or the denominator amplitude is
        // effectively zero, so scripts must not assume these keys exist.
        if (n is null || d is null || Math.Abs(d.Amplitude) < double.Epsilon)
        {
            return;
        }

        variables[$"h{numerator}overh{denominator}"] = n.Amplitude / d.Amplitude;
        variables[$"harmonic{numerator}over{denominator}"] = n.Amplitude / d.Amplitude;
    }

    private static string BuildComment(double fundamental, IReadOnlyList<DiagnosticHarmonicPeak> peaks, IReadOnlyList<string> details)
    {
        // Only the first three peaks are shown, each as H<no>=<amplitude>@<frequency>Hz in
        // invariant culture.
        var preview = peaks.Take(3)
            .Select(x => $"H{x.No}={x.Amplitude.ToString("G6", CultureInfo.InvariantCulture)}@{x.Frequency.ToString("G6", CultureInfo.InvariantCulture)}Hz");

        var prefix = details.Count > 0 ? string.Join("; ", details) + "; " : string.Empty;

        return prefix + $"гармоники f0={fundamental.ToString("G6", CultureInfo.InvariantCulture)}Hz: {string.Join(", ", preview)}";
    }

    private static double GetBinWidth(int sampleCount, int upperFreq)
    {
        // The first bin is 0 Hz and the last is upperFreq, hence the division by n − 1. For
        // example, 401 samples at 400 Hz give 1 Hz per bin.
        return sampleCount > 1 && upperFreq > 0 ? (double)upperFreq / (sampleCount - 1) : 0;
    }

    private static int FrequencyToIndex(double frequency, int sampleCount, int upperFreq)
    {
        if (sampleCount <= 1 || upperFreq <= 0)
        {
            return 0;
        }

        // Rounds to the nearest bin and clamps it into the array. Example: 50.4 Hz with 401
        // samples at 400 Hz gives 50.4, which rounds to index 50.
        return Math.Clamp((int)Math.Round(frequency / upperFreq * (sampleCount - 1)), 0, sampleCount - 1);
    }

    private static double IndexToFrequency(int index, int sampleCount, int upperFreq)
    {
        // The inverse of FrequencyToIndex, without rounding; it returns 0 for degenerate input.
        return sampleCount > 1 && upperFreq > 0
            ? (double)index * upperFreq / (sampleCount - 1)
            : 0;
    }
}
