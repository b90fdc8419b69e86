/*
 * Positional record of optional Uids and IsDeleted criteria, both null by default.
 */
namespace Galvotra.Nats;

internal record UnitFilter (IEnumerable<int>? Uids = null,
    bool? IsDeleted = null);
