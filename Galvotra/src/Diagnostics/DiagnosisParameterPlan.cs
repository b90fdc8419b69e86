/*
 * Summarizes the parameters loaded for one diagnostic route and renders them as a short status
 * line. The computed properties count enabled parameters, manual-input parameters and parameters
 * per processor input kind, and ToString joins the non-zero counts. Empty produces a plan that
 * ToString reports as not loaded.
 */
namespace Galvotra.Diagnostics;

public sealed record DiagnosisParameterPlan(
    int Uid,
    int DiagnosticRouteId,
    IReadOnlyList<DiagnosisParameterRecord> Parameters,
    string Source)
{
    public int TotalCount => Parameters.Count;

    public int EnabledCount => Parameters.Count(x => x.Enabled);

    /// <summary>
    /// Processor is dereferenced without a check, so every parameter must carry one or this count
    /// and the kind counts below throw NullReferenceException; each access recomputes the count.
    /// </summary>
    public int ManualCount => Parameters.Count(x => x.Processor!.ManualInput);

    /// <summary>
    /// A parameter is counted under every input kind its processor requires, so the Scalar,
    /// Spectrum, Signal and Unknown counts can add up to more than TotalCount.
    /// </summary>
    public int ScalarCount => Parameters.Count(x => x.Processor!.GetInputRequirements().Any(r => r.Kind == ProcessorInputKind.Scalar));

    public int SpectrumCount => Parameters.Count(x => x.Processor!.GetInputRequirements().Any(r => r.Kind == ProcessorInputKind.Spectrum));

    public int SignalCount => Parameters.Count(x => x.Processor!.GetInputRequirements().Any(r => r.Kind == ProcessorInputKind.Signal));

    public int UnknownCount => Parameters.Count(x => x.Processor!.GetInputRequirements().Any(r => r.Kind == ProcessorInputKind.Unknown));

    public static DiagnosisParameterPlan Empty(
        int uid,
        int diagnosticRouteId,
        string source)
    {
        return new DiagnosisParameterPlan(
            uid,
            diagnosticRouteId,
            Array.Empty<DiagnosisParameterRecord>(),
            source);
    }

    /// <summary>
    /// Example: three parameters, two of them enabled, two needing scalar input, none manual, and
    /// Source "db" give "параметров 2/3, скалярные 2, db"; categories with a zero count are left
    /// out.
    /// </summary>
    public override string ToString()
    {
        if (TotalCount == 0)
        {
            return $"параметры не загружены ({Source})";
        }

        var parts = new List<string>
        {
            $"параметров {EnabledCount}/{TotalCount}",
        };

        if (ScalarCount > 0)
        {
            parts.Add($"скалярные {ScalarCount}");
        }

        if (SpectrumCount > 0)
        {
            parts.Add($"спектральные {SpectrumCount}");
        }

        if (SignalCount > 0)
        {
            parts.Add($"сигнальные {SignalCount}");
        }

        if (ManualCount > 0)
        {
            parts.Add($"ручной ввод {ManualCount}");
        }

        if (UnknownCount > 0)
        {
            parts.Add($"не разобраны {UnknownCount}");
        }

        parts.Add(Source);

        return string.Join(", ", parts);
    }
}
