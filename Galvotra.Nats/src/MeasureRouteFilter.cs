/*
 * Same shape as DiagnosticRouteFilter but a distinct record type, so instances of the two never
 * compare equal.
 */
namespace Galvotra.Nats;

internal record MeasureRouteFilter(IEnumerable<int>? Ids = null,
    int? Uid = null);
