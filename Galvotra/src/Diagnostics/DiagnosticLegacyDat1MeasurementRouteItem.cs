/*
 * Holds one diagnostic route item immutably: identifiers, descriptive names, frequency, size,
 * record count, measurement time span and record indexes.
 */
using System.Collections.Generic;

namespace Galvotra.Diagnostics;

/// <summary>
/// Value equality compares RecordIndexes by list reference, not by contents.
/// </summary>
public sealed record DiagnosticLegacyDat1MeasurementRouteItem(
    string RouteKey,
    int RouteItemId,
    int ChannelNo,
    string? TagAddr,
    string? SpectrumVariant,
    string? UnitId,
    int PtNo,
    string? TypeName,
    string? ModeName,
    string? DirectionName,
    string? UnitsName,
    string? ScaleName,
    string? DevTypeName,
    string? LowHighName,
    int UpperFreq,
    int Size,
    int RecordCount,
    string? EarliestMeasurementTime,
    string? LatestMeasurementTime,
    int LatestRecordIndex,
    IReadOnlyList<int> RecordIndexes
);
