namespace Galvotra.Diagnostics;

/// <summary>Resolved diagnostic processor algorithm profile.</summary>
public sealed record DiagnosticProcessorAlgorithmProfile(
    DiagnosticProcessorAlgorithmKind Kind,
    string? ValueName,
    string Comment,
    int? FirstHarmonicNo = null,
    int? SecondHarmonicNo = null,
    DiagnosticProcessorAlgorithmResolution Resolution = DiagnosticProcessorAlgorithmResolution.Unknown,
    string? MatchedText = null)
{
    /// <summary>Gets whether fallback is active or used.</summary>
    public bool IsFallback => Resolution is DiagnosticProcessorAlgorithmResolution.DefaultActualProcessor1 or DiagnosticProcessorAlgorithmResolution.DefaultActualProcessor2
        or DiagnosticProcessorAlgorithmResolution.FallbackAfterUnrecognizedHint;
}

/// <summary>Numeric diagnostic processor algorithm result.</summary>
public sealed record ProcessorAlgorithmValueResult(bool IsSupported, double Value, string ValueName, string Comment)
{
    /// <summary>Creates a successful value result.</summary>
    public static ProcessorAlgorithmValueResult Success(double value, string valueName, string comment) => new(true, value, valueName, comment);

    /// <summary>Creates an unsupported value result.</summary>
    public static ProcessorAlgorithmValueResult Unsupported(string comment) => new(false, 0, "Algorithm", comment);
}

/// <summary>Polynomial-backed diagnostic processor result.</summary>
public sealed record DiagnosticProcessorModelResult(bool IsSupported, double Value, string ModelName, int Power, IReadOnlyList<double> Coefficients, string Comment)
{
    /// <summary>Creates a successful model result.</summary>
    public static DiagnosticProcessorModelResult Success(double value, string modelName, int power, IReadOnlyList<double> coefficients, string comment)
        => new(true, value, modelName, power, coefficients, comment);

    /// <summary>Creates an unsupported model result.</summary>
    public static DiagnosticProcessorModelResult Unsupported(string comment)
        => new(false, 0, "Unknown", 0, Array.Empty<double>(), comment);
}
