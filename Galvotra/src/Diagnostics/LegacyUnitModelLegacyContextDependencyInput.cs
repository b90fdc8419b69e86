/*
 * Immutable record for one dependency input, pairing an alias with a parameter's identity, block,
 * scheme name and nullable value.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Net.Sockets;
using System.Text.Json;

namespace Galvotra.Diagnostics;

public sealed record LegacyUnitModelLegacyContextDependencyInput(
    string Alias,
    int ParameterId,
    string ParameterName,
    int? ParameterPointNo,
    string ParameterBlockName,
    string ProcSchemeName,
    double? Value
);
