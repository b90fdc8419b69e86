/*
 * Maps a processor's Algorithm text to the value profile the rule executor computes. Checks run in
 * a fixed order and the first hit wins: blank text, the User scheme, the harmonic-ratio pattern,
 * the single-harmonic pattern, then a scheme name. Any other text keeps the processor's own scheme
 * value and is marked as a fallback after an unrecognized hint.
 */
using System.Text.RegularExpressions;

namespace Galvotra.Diagnostics;

/// <summary>
/// Resolves the Algorithm text of a processor to a built-in value profile: a scheme value ("Rms",
/// "SignalPeak"), a harmonic ("h2", "harmonic3Amp") or a harmonic ratio ("h2overh1"). Without text the
/// scheme's own value is taken (DefaultActualProcessor1, or DefaultActualProcessor2 for signal
/// input); text naming nothing known falls back to the same value.
/// </summary>
public static partial class DiagnosticProcessorAlgorithmProfiles
{
    public static DiagnosticProcessorAlgorithmProfile Resolve(ProcessorRecord processor, ProcessorInputRequirement requirement)
    {
        ArgumentNullException.ThrowIfNull(processor);
        var text = processor.Algorithm?.Trim() ?? string.Empty;
        // The input kind only chooses the resolution reported for blank text; the value name stays
        // the processor's scheme either way.
        var fallback = requirement.Kind == ProcessorInputKind.Signal
            ? DiagnosticProcessorAlgorithmResolution.DefaultActualProcessor2
            : DiagnosticProcessorAlgorithmResolution.DefaultActualProcessor1;
        var schemeName = processor.ProcScheme.ToString();
        if (text.Length == 0)
            return new(DiagnosticProcessorAlgorithmKind.SchemeValue, schemeName, $"значение схемы {schemeName}", Resolution: fallback);
        // With non-blank text, a User-scheme processor always becomes a user function, whatever
        // the text says, so none of the patterns below is tried.
        if (processor.ProcScheme == LegacyProcScheme.User)
            return new(DiagnosticProcessorAlgorithmKind.UserFunction, null, "пользовательский алгоритм", Resolution: DiagnosticProcessorAlgorithmResolution.MatchedHint, MatchedText: text);

        var ratio = HarmonicRatioRegex().Match(text);
        if (ratio.Success)
        {
            // Both patterns match case-insensitively, so 'Harm2OverH1' and 'h2over1' both give
            // h2overh1 with harmonic numbers 2 and 1.
            var first = int.Parse(ratio.Groups[1].Value);
            var second = int.Parse(ratio.Groups[2].Value);
            return new(DiagnosticProcessorAlgorithmKind.HarmonicRatio, $"h{first}overh{second}", $"отношение гармоник {first}/{second}", first, second,
                DiagnosticProcessorAlgorithmResolution.MatchedHint, text);
        }

        var harmonic = HarmonicRegex().Match(text);
        if (harmonic.Success)
        {
            // 'harmonic3Amp' gives h3; the optional amp suffix changes nothing in the profile.
            var no = int.Parse(harmonic.Groups[1].Value);
            return new(DiagnosticProcessorAlgorithmKind.Harmonic, $"h{no}", $"гармоника {no}", no, null,
                DiagnosticProcessorAlgorithmResolution.MatchedHint, text);
        }

        var name = text.Equals("SpectrumRms", StringComparison.OrdinalIgnoreCase) ? nameof(LegacyProcScheme.Rms) : text;
        // The numeric check keeps text such as '5' out of Enum.TryParse, which would otherwise
        // accept it as an underlying value. A matched name is reported in the enum's own casing,
        // so 'rms' gives 'Rms'.
        if (!int.TryParse(name, out _) && Enum.TryParse<LegacyProcScheme>(name, true, out var scheme))
            return new(DiagnosticProcessorAlgorithmKind.SchemeValue, scheme.ToString(), $"значение схемы {scheme}", Resolution: DiagnosticProcessorAlgorithmResolution.MatchedHint, MatchedText: text);

        return new(DiagnosticProcessorAlgorithmKind.SchemeValue, schemeName, $"'{text}' не распознан; значение схемы {schemeName}", Resolution: DiagnosticProcessorAlgorithmResolution.FallbackAfterUnrecognizedHint, MatchedText: text);
    }

    [GeneratedRegex(@"^(?:h|harm|harmonic)(\d+)over(?:h|harm|harmonic)?(\d+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HarmonicRatioRegex();

    [GeneratedRegex(@"^(?:h|harm|harmonic)(\d+)(?:amp)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HarmonicRegex();
}
