/*
 * Positional record holding a required Uid and optional criteria; the rest default to null, with
 * From's default also being null.
 */
using Galvotra.Tags;

namespace Galvotra.Nats;

internal record ArchiveFilter(int Uid,
    int[]? UnitChannelNos = null,
    DateTimeOffset? From = default,
    DateTimeOffset? Till = null,
    IEnumerable<TagStatus>? Statuses = null,
    int? Limit = null);
