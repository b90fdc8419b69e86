/*
 * Positional record pairing an update timestamp with a mutable list of missing tag ids.
 */
using Galvotra.Tags;

namespace Galvotra.Nats;

internal record TagUpdateResult(DateTimeOffset UpdateTimestamp,
    List<int> MissingTagIds);
