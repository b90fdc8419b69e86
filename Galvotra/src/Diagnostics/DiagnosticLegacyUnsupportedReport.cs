/*
 * Summarizes legacy unsupported findings as severity counts plus items; counts are stored as
 * passed, not computed from Items.
 */
using Galvotra.Diagnostics;

namespace Galvotra.Diagnostics;

public sealed record DiagnosticLegacyUnsupportedReport(
    int TotalCount,
    int ErrorCount,
    int WarningCount,
    int InfoCount,
    IReadOnlyList<DiagnosticLegacyUnsupportedItem> Items)
{
    /// <summary>
    /// Zero counts and no items, so IsClean holds.
    /// </summary>
    public static DiagnosticLegacyUnsupportedReport Empty { get; } =
        new(
            TotalCount: 0,
            ErrorCount: 0,
            WarningCount: 0,
            InfoCount: 0,
            Items: Array.Empty<DiagnosticLegacyUnsupportedItem>());

    /// <summary>
    /// Info findings are ignored here.
    /// </summary>
    public bool IsClean =>
        ErrorCount == 0 &&
        WarningCount == 0;
}
