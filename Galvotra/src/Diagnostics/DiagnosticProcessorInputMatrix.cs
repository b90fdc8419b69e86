/*
 * Holds two immutable records: one describes a single processor input requirement, the other sums
 * up how many parameters had recognized, fallback or unsupported algorithms. The report's ToString
 * joins those counts and up to five fallback parameter names into one semicolon-separated line.
 */
namespace Galvotra.Diagnostics;

public sealed record ProcessorInputRequirement(
    ProcessorInputKind Kind,
    ProcessorValueKind ValueKind,
    ProcessorDirectionMask DirectionMask,
    ProcessorSpectrumMode SpectrumMode,
    bool IsRequired,
    string Comment);

public sealed record DiagnosticProcessorAlgorithmPlanReport(
    int ParameterCount,
    int RecognizedCount,
    int FallbackCount,
    int UnsupportedCount,
    IReadOnlyList<DiagnosticProcessorAlgorithmUsage> Usages)
{
    public static DiagnosticProcessorAlgorithmPlanReport Empty { get; } =
        new(0, 0, 0, 0, Array.Empty<DiagnosticProcessorAlgorithmUsage>());

    /// <summary>
    /// True when either count is positive, so unsupported parameters also count as fallbacks here.
    /// </summary>
    public bool HasFallbacks => FallbackCount > 0 || UnsupportedCount > 0;

    public override string ToString()
    {
        // A zero parameter count returns the fixed message even when other counts are nonzero.
        if (ParameterCount == 0)
            return "алгоритмы процессоров: параметров нет";

        var parts = new List<string>
        {
            $"алгоритмы процессоров: распознано {RecognizedCount}/{ParameterCount}",
        };

        if (FallbackCount > 0)
            parts.Add($"fallback {FallbackCount}");

        if (UnsupportedCount > 0)
            parts.Add($"не поддержано {UnsupportedCount}");

        // Names come from usages flagged IsFallback, not from FallbackCount; with eight such
        // usages, only the first five are listed, in order.
        var fallback = Usages
            .Where(x => x.IsFallback)
            .Take(5)
            .Select(x => x.ParameterName)
            .ToArray();

        if (fallback.Length > 0)
            parts.Add("fallback: " + string.Join(", ", fallback));

        return string.Join("; ", parts);
    }
}
