/*
 * Holds the outcome of a harmonic analysis (whether it succeeded, an optional fundamental
 * frequency, its peaks, named numeric variables and a note) and builds the failed case.
 */
namespace Galvotra.Diagnostics;

public sealed record DiagnosticHarmonicAnalysis(
    bool IsAvailable,
    double? FundamentalFrequency,
    IReadOnlyList<DiagnosticHarmonicPeak> Peaks,
    IReadOnlyDictionary<string, double> Variables,
    string? Comment)
{
    private static readonly IReadOnlyDictionary<string, double> EmptyVariables =
        new Dictionary<string, double>( StringComparer.OrdinalIgnoreCase );

    private static readonly IReadOnlyList<DiagnosticHarmonicPeak> EmptyPeaks =
        Array.Empty<DiagnosticHarmonicPeak>();

    /// <summary>
    /// Gives empty, non-null peaks and variables, so callers need no null checks; the variables map
    /// ignores case under ordinal comparison.
    /// </summary>
    public static DiagnosticHarmonicAnalysis Unavailable( string comment )
        => new(
            IsAvailable: false,
            FundamentalFrequency: null,
            Peaks: EmptyPeaks,
            Variables: EmptyVariables,
            Comment: comment );
}
