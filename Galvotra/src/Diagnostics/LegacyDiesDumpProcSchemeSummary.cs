/*
 * Immutable record pairing an optional ProcScheme code with its name and a count.
 */
namespace Galvotra.Diagnostics;

public sealed record LegacyDiesDumpProcSchemeSummary
(
    int? ProcScheme,
    string ProcSchemeName,
    int Count
);
