/*
 * Positional record of optional Ids and Uid, both null by default, compared by value.
 */
namespace Galvotra.Nats;

internal record DiagnosticRouteFilter(IEnumerable<int>? Ids = null,
    int? Uid = null);
