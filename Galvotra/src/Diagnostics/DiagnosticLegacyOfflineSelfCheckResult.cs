/*
 * Holds the outcome of comparing expected and actual dry-run results and analyses for a synthetic
 * fixture, and derives success, duration and error and warning totals from those stored parts.
 */
using System;
using System.Collections.Generic;

namespace Galvotra.Diagnostics
{
    public sealed record DiagnosticLegacyOfflineSelfCheckResult(
        DateTimeOffset StartedAt,
        DateTimeOffset CompletedAt,
        DiagnosticLegacySyntheticFixture Fixture,
        DiagnosticLegacyDryRunResult ExpectedResult,
        DiagnosticLegacyDryRunAnalysis ExpectedAnalysis,
        DiagnosticLegacyDryRunResult ActualResult,
        DiagnosticLegacyDryRunAnalysis ActualAnalysis,
        DiagnosticLegacyDryRunComparison Comparison,
        IReadOnlyList<string> GeneratedArtifactNames,
        IReadOnlyList<string> RecommendedCommands)
    {
        /// <summary>
        /// Success needs an equivalent comparison, zero errors in all three parts and both
        /// preflights ready; an inequivalent comparison alone fails it even when ErrorCount is
        /// zero.
        /// </summary>
        public bool IsSuccess => Comparison.IsEquivalent
                                  && Comparison.ErrorCount == 0
                                  && ExpectedAnalysis.ErrorCount == 0
                                  && ActualAnalysis.ErrorCount == 0
                                  && ExpectedAnalysis.Preflight.IsReadyForLiveDiagnosis
                                  && ActualAnalysis.Preflight.IsReadyForLiveDiagnosis;

        /// <summary>
        /// Not clamped, so this is negative if CompletedAt precedes StartedAt.
        /// </summary>
        public TimeSpan Duration => CompletedAt - StartedAt;

        /// <summary>
        /// Each preflight that is not ready adds one error; for example, 2 comparison errors, clean
        /// analyses and one unready preflight give 3.
        /// </summary>
        public int ErrorCount => Comparison.ErrorCount
                                  + ExpectedAnalysis.ErrorCount
                                  + ActualAnalysis.ErrorCount
                                  + (ExpectedAnalysis.Preflight.IsReadyForLiveDiagnosis ? 0 : 1)
                                  + (ActualAnalysis.Preflight.IsReadyForLiveDiagnosis ? 0 : 1);

        /// <summary>
        /// Warnings never affect IsSuccess, and preflight readiness adds none.
        /// </summary>
        public int WarningCount => Comparison.WarningCount + ExpectedAnalysis.WarningCount + ActualAnalysis.WarningCount;

        public override string ToString()
        {
            // G6 keeps six significant digits, so 1234.5678 ms prints as 1234.57.
            return
                $"offline self-check: success={IsSuccess}; comparison={Comparison.IsEquivalent}; " +
                $"expectedPreflight={ExpectedAnalysis.Preflight.IsReadyForLiveDiagnosis}; " +
                $"actualPreflight={ActualAnalysis.Preflight.IsReadyForLiveDiagnosis}; " +
                $"differences={Comparison.DifferenceCount}; duration={Duration.TotalMilliseconds:G6} ms";
        }
    }
}
