/*
 * Builds a synthetic legacy diagnostic fixture, runs the dry run on it twice, analyzes each run
 * and compares the two, then returns all of it in one result record. The options flow into the
 * fixture builder, and the tolerance and trace settings go to the comparer. Both runs get the same
 * export and input, so the comparison checks whether repeated dry runs agree. The record also
 * lists artifact file names and follow-up commands, but nothing here writes files or runs
 * commands.
 */
using System;

namespace Galvotra.Diagnostics
{
    public static class DiagnosticLegacyOfflineSelfCheckRunner
    {
        public static DiagnosticLegacyOfflineSelfCheckResult Run(
            DiagnosticLegacyOfflineSelfCheckOptions? options = null)
        {
            // A null argument falls back to these defaults: 64 samples, upper frequency 100, all
            // three sections included, tolerance 1e-9 and tracing on. Options the caller passes
            // are used whole and are not merged with these defaults.
            options ??= new DiagnosticLegacyOfflineSelfCheckOptions(
                Uid: 9001,
                DiagnosticRouteId: 7001,
                Date: null,
                SampleCount: 64,
                UpperFreq: 100,
                IncludeScalar: true,
                IncludeSpectrum: true,
                IncludeSignal: true,
                Tolerance: 0.000000001d,
                IncludeTrace: true);

            // Taken before the fixture is built, so the span up to CompletedAt covers building,
            // both runs, both analyses and the comparison.
            var startedAtUtc = DateTimeOffset.UtcNow;

            // Tolerance and IncludeTrace are not copied into the fixture options because only the
            // comparer uses them.
            var fixture = DiagnosticLegacySyntheticFixtureBuilder.Build(
                new DiagnosticLegacySyntheticFixtureOptions(
                    Uid: options.Uid,
                    DiagnosticRouteId: options.DiagnosticRouteId,
                    Date: options.Date,
                    SampleCount: options.SampleCount,
                    UpperFreq: options.UpperFreq,
                    IncludeScalar: options.IncludeScalar,
                    IncludeSpectrum: options.IncludeSpectrum,
                    IncludeSignal: options.IncludeSignal));

            // The names "expected" and "actual" are labels only, because this call and the next
            // get the same fixture objects.
            var expected = DiagnosticLegacyDryRunRunner.Run(
                fixture.Export,
                fixture.Input);

            var actual = DiagnosticLegacyDryRunRunner.Run(
                fixture.Export,
                fixture.Input);

            var expectedAnalysis = DiagnosticLegacyDryRunAnalyzer.Analyze(expected);

            var actualAnalysis = DiagnosticLegacyDryRunAnalyzer.Analyze(actual);

            // LeftName and RightName label the two sides in the comparison output.
            var comparison = DiagnosticLegacyDryRunComparer.Compare(
                expected,
                actual,
                new DiagnosticLegacyDryRunComparisonOptions(
                    LeftName: "expected-synthetic-dry-run",
                    RightName: "actual-synthetic-dry-run",
                    Tolerance: options.Tolerance,
                    IncludeTrace: options.IncludeTrace));

            var completedAtUtc = DateTimeOffset.UtcNow;

            // These are file names only, carried in the result for a later writer to use.
            string[] plannedFiles =
            [
                "synthetic-legacy-export.json",
                "synthetic-diagnostic-inputs.json",
                "offline-self-check-result.json",
                "offline-self-check-expected-result.json",
                "offline-self-check-actual-result.json",
                "offline-self-check-expected-analysis.json",
                "offline-self-check-actual-analysis.json",
                "offline-self-check-expected-analysis.md",
                "offline-self-check-actual-analysis.md",
                "offline-self-check-comparison.json",
                "offline-self-check-comparison.md",
                "offline-self-check-comparison.csv"
            ];

            // The last command compares the self-check's expected result against an actual backend
            // result.
            string[] nextCommands =
            [
                "GalvotraDiesImport self-check-diagnose-offline --out-dir synthetic-self-check",
                "GalvotraDiesImport diagnose-file --file synthetic-legacy-export.json --input synthetic-diagnostic-inputs.json --out actual-backend-result.json",
                "GalvotraDiesImport analyze-diagnose-result --file actual-backend-result.json --markdown actual-analysis.md --csv actual-analysis.csv",
                "GalvotraDiesImport compare-diagnose-results --left offline-self-check-expected-result.json --right actual-backend-result.json --markdown diff.md --csv diff.csv"
            ];

            return new DiagnosticLegacyOfflineSelfCheckResult(
                StartedAt: startedAtUtc,
                CompletedAt: completedAtUtc,
                Fixture: fixture,
                ExpectedResult: expected,
                ExpectedAnalysis: expectedAnalysis,
                ActualResult: actual,
                ActualAnalysis: actualAnalysis,
                Comparison: comparison,
                GeneratedArtifactNames: plannedFiles,
                RecommendedCommands: nextCommands);
        }
    }
}
