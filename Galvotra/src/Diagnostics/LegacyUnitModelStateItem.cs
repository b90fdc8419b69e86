/*
 * Immutable diagnostic row for one legacy unit model state; an absent block number, probability or
 * strength is null.
 */
namespace Galvotra.Diagnostics;

public sealed record LegacyUnitModelStateItem(
    int StateId,
    string Name,
    int? BlockNo,
    string BlockName,
    string TargetDescription,
    double? Probability,
    double? Strength,
    string InclusionReason);
