using System.Collections.Immutable;
using Galvotra.Tags;

namespace Galvotra;

/// <summary>
/// Represents a dependency edge from a producer tag to a unit channel.
/// </summary>
internal readonly record struct DependencyEdge(UnitChannelKey UnitChannelKey, TagKey ProducerTagKey);
