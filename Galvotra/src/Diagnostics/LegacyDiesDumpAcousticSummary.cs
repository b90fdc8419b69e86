/*
 * Immutable record for one acoustic summary: nullable codes paired with name strings, two counts
 * and an optional From/Till range.
 */
using System;

namespace Galvotra.Diagnostics;

public sealed record LegacyDiesDumpAcousticSummary
(
    string UnitId,
    int? Type,
    string TypeName,
    int? Mode,
    string ModeName,
    int? Direction,
    string DirectionName,
    int? Units,
    string UnitsName,
    int? LowHigh,
    string LowHighName,
    int? UpperFrequency,
    int Count,
    int PackedCount,
    DateTime? From,
    DateTime? Till
);
