/*
 * Positional record holding a route's identifiers and its indexed list of item records.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;

namespace Galvotra.Diagnostics;

/// <summary>
/// Generated equality compares Items by reference, not element by element.
/// </summary>
public record MeasureRouteRecord(int Id, int Uid, int RouteTypeId, IReadOnlyList<MeasureRouteItemRecord> Items);
