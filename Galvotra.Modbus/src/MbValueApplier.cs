/*
 * Spreads a read result over per-node updates through the callback given at construction, which
 * receives a node id, a raw value and a quality. It handles three shapes: a JSON object mapping
 * addresses to values, a read-only dictionary of the same, and a single value for one node id.
 */
using Microsoft.Extensions.Logging;
using Galvotra.Tags;
using System.Text.Json;

namespace Galvotra.Modbus
{
    internal sealed class MbValueApplier
    {
        private readonly ILogger _logger;
        private readonly Action<string, object?, TagQuality?> _updateTagValue;

        public MbValueApplier(ILogger logger, Action<string, object?, TagQuality?> updateTagValue)
        {
            _logger = logger;
            _updateTagValue = updateTagValue;
        }

        /// <summary>
        /// Batch entries use the given quality, or defaultBatchQualityIfNull when it is null; a
        /// single value passes quality on unchanged, even null. Batches ignore nodeId, and a single
        /// value with a blank nodeId is dropped.
        /// </summary>
        public void Apply(string nodeId, object? value, TagQuality? quality, TagQuality defaultBatchQualityIfNull)
        {
            // Batch read: map of addr -> stored JsonElement (or other)
            if (value is JsonElement je && je.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in je.EnumerateObject())
                {
                    var addr = prop.Name;
                    var node = prop.Value;

                    // An entry such as {"error": "timeout"} is logged and reported as null with
                    // Bad quality, while its sibling entries still pass their elements on.
                    if (node.ValueKind == JsonValueKind.Object && node.TryGetProperty("error", out var err))
                    {
                        _logger.LogWarning("ReadTag failed for {nodeId}: {err}", addr, err.ToString());
                        _updateTagValue(addr, null, TagQuality.Bad);
                        continue;
                    }

                    _updateTagValue(addr, node, quality ?? defaultBatchQualityIfNull);
                }
                return;
            }

            // Or a dictionary result
            if (value is IReadOnlyDictionary<string, object?> map)
            {
                // Dictionary values are passed on as they are, without the error check.
                foreach (var kv in map)
                {
                    _updateTagValue(kv.Key, kv.Value, quality ?? defaultBatchQualityIfNull);
                }
                return;
            }

            // Single tag value
            if (!string.IsNullOrWhiteSpace(nodeId))
                _updateTagValue(nodeId, value, quality);
        }
    }
}
