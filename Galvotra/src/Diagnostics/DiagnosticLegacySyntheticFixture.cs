/*
 * Declares two immutable records: one bundles a legacy diagnosis export with its dry-run input,
 * description and recommended commands, and one holds defaulted option values for such a fixture.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Galvotra.Diagnostics;

public sealed record DiagnosticLegacySyntheticFixture(string Description, LegacyDiesDiagnosisParameterExport Export, DiagnosticLegacyDryRunInput Input, IReadOnlyList<string> RecommendedCommands);

/// <summary>
/// Every parameter has a default, so callers name only what they change; Date defaults to null and
/// all three Include flags default to true.
/// </summary>
[SuppressMessage("SonarAnalyzer.CSharp", "S107", Justification = "LegacyDiesDiagnosisParameterExport is the public record shape and the fixture named arguments are kept explicit.")]
public sealed record DiagnosticLegacySyntheticFixtureOptions(int Uid = 9001, int DiagnosticRouteId = 7001, DateTimeOffset? Date = null, int SampleCount = 64, int UpperFreq = 100, bool IncludeScalar = true, bool IncludeSpectrum = true, bool IncludeSignal = true);
