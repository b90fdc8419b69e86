/*
 * Immutable record tying a context variable to a parameter, its nullable value and high limit,
 * formula, readiness status, dependency lists and reason.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Net.Sockets;
using System.Text.Json;

namespace Galvotra.Diagnostics;

/// <summary>
/// Generated equality compares the three list properties by reference, not element by element.
/// </summary>
public sealed record LegacyUnitModelLegacyContextImpactItem(
    string ContextVariable,
    int ParameterId,
    string ParameterName,
    int? ParameterPointNo,
    string ParameterBlockName,
    double? ParameterValue,
    double? ParameterHiLimit,
    string FormulaText,
    string CalculationReadinessStatus,
    IReadOnlyList<string> CalculationDependencyInputs,
    IReadOnlyList<LegacyUnitModelLegacyContextDependencyInput> DependencyInputs,
    IReadOnlyList<string> Variables,
    string Reason
);
