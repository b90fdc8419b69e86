/*
 * Holds one parameter's id, name, optional point number, block name, optional value, service kind,
 * state candidates and reason as a sealed record. The constructor and Deconstruct take the eight
 * values in the same order, and each property can be changed only by an object initializer or a
 * with-expression.
 */
using System.Collections.Generic;

namespace Galvotra.Diagnostics;

public sealed record LegacyUnitModelServiceFrequencyParameterItem
{
    /// <summary>
    /// Stores each argument exactly as passed, with no null checks; since the parameters share the
    /// property names, `this.` is needed to reach the properties.
    /// </summary>
    public LegacyUnitModelServiceFrequencyParameterItem(
        int ParameterId,
        string ParameterName,
        int? ParameterPointNo,
        string ParameterBlockName,
        double? Value,
        string ServiceKind,
        IReadOnlyList<LegacyUnitModelBindingGapStateCandidate> StateCandidates,
        string Reason)
    {
        this.ParameterId = ParameterId;
        this.ParameterName = ParameterName;
        this.ParameterPointNo = ParameterPointNo;
        this.ParameterBlockName = ParameterBlockName;
        this.Value = Value;
        this.ServiceKind = ServiceKind;
        this.StateCandidates = StateCandidates;
        this.Reason = Reason;
    }

    public int ParameterId { get; init; }

    public string ParameterName { get; init; }

    /// <summary>
    /// Null is allowed here and for Value, so readers must handle their absence.
    /// </summary>
    public int? ParameterPointNo { get; init; }

    public string ParameterBlockName { get; init; }

    public double? Value { get; init; }

    public string ServiceKind { get; init; }

    /// <summary>
    /// Record equality compares this list by reference, so two items whose lists have equal
    /// contents but are separate instances are not equal.
    /// </summary>
    public IReadOnlyList<LegacyUnitModelBindingGapStateCandidate> StateCandidates { get; init; }

    public string Reason { get; init; }

    /// <summary>
    /// Yields the values in the constructor's order, so positional deconstruction matches
    /// positional construction.
    /// </summary>
    public void Deconstruct(
        out int ParameterId,
        out string ParameterName,
        out int? ParameterPointNo,
        out string ParameterBlockName,
        out double? Value,
        out string ServiceKind,
        out IReadOnlyList<LegacyUnitModelBindingGapStateCandidate> StateCandidates,
        out string Reason)
    {
        ParameterId = this.ParameterId;
        ParameterName = this.ParameterName;
        ParameterPointNo = this.ParameterPointNo;
        ParameterBlockName = this.ParameterBlockName;
        Value = this.Value;
        ServiceKind = this.ServiceKind;
        StateCandidates = this.StateCandidates;
        Reason = this.Reason;
    }
}
