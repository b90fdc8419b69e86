/*
 * Records for running one diagnostic route on a date. The request can turn off storing, which is
 * on by default, and can carry limit overrides. The result bundles the outcome with its route,
 * plan, inputs, report, trace and a Stored flag.
 */
using System;

namespace Galvotra.Diagnostics;

public sealed record DiagnosticDataSourceRunRequest(
    int Uid,
    int DiagnosticRouteId,
    DateTimeOffset Date,
    bool StoreResult = true,
    DiagnosticLimitOverrideSet? LimitOverrides = null);

public sealed record DiagnosticDataSourceRunResult(
    DiagnosticsResult Result,
    DiagnosticRouteRecord Route,
    DiagnosisParameterPlan ParameterPlan,
    DiagnosticInputSet InputSet,
    DiagnosticProcessorAlgorithmPlanReport AlgorithmReport,
    DiagnosticCalculationTrace CalculationTrace,
    bool Stored);
