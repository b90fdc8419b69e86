/*
 * Holds optional spin, gear-mesh and transmission frequencies with named variables and a comment,
 * plus a shared Empty instance whose frequencies are all null.
 */
using System;
using System.Collections.Generic;

namespace Galvotra.Diagnostics;

public sealed record DiagnosticFrequencyContext(
    double? SpinFrequency,
    double? GearMeshFrequency,
    double? TransmissionFrequency,
    IReadOnlyDictionary<string, double> Variables,
    string Comment)
{
    /// <summary>
    /// Keys compare case-insensitively, and nothing here adds entries, so Empty carries no
    /// variables.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, double> EmptyVariables =
        new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

    public static DiagnosticFrequencyContext Empty { get; } = new(
        SpinFrequency: null,
        GearMeshFrequency: null,
        TransmissionFrequency: null,
        Variables: EmptyVariables,
        Comment: "частоты не определялись");
}
