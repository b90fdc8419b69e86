/*
 * Immutable record linking an alias to a parameter, with the match kind, confidence label, integer
 * score and a count of hidden candidates.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Net.Sockets;
using System.Text.Json;

namespace Galvotra.Diagnostics;

public sealed record LegacyUnitModelUserDependencyVariableReference(
    string Alias,
    int ParameterId,
    string ParameterName,
    int? ParameterPointNo,
    string ParameterBlockName,
    string ProcSchemeName,
    string MatchKind,
    string Confidence,
    int Score,
    int HiddenCandidateCount
);
