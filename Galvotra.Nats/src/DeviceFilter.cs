/*
 * Positional record of two optional criteria, both null by default.
 */
namespace Galvotra.Nats;

internal record DeviceFilter(IEnumerable<int>? Ids = null,
    bool? IsDeleted = null);
