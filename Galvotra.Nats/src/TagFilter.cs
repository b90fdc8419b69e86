/*
 * Positional record of optional tag criteria, all nullable and null by default except IncludeData,
 * which defaults to false.
 */
using Galvotra.Tags;

namespace Galvotra.Nats;

internal record TagFilter(int? DeviceId = null,
    int? Uid = null,
    string? Addr = null,
    int? CategoryId = null,
    IEnumerable<TagKey>? Keys = null,
    IEnumerable<int>? Ids = null,
    DateTimeOffset? Since = null,
    bool IncludeData = false);
