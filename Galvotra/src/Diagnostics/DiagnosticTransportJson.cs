/*
 * Converts diagnostic transport payloads between .NET objects and JSON, using one shared set of
 * serializer options for both writing and reading. Query responses arrive in several shapes, and
 * the parse methods turn each shape into a typed result. Property lookups ignore the case of
 * names. Missing counters default to zero, and a query echoed in the response replaces the
 * caller's query.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Galvotra.Diagnostics;

/// <summary>
/// Общие настройки JSON-сериализации для диагностического транспорта.
/// </summary>
public static class DiagnosticTransportJson
{
    /// <summary>
    /// Built once on first use of the class and reused by every method here, so all writes and
    /// reads share the same naming, number and enum rules.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    public static JsonNode SerializeToNode<T>(T value)
        => JsonSerializer.SerializeToNode(value, Options)!;

    public static string Serialize<T>(T value)
        => JsonSerializer.Serialize(value, Options);

    /// <summary>
    /// Shapes are checked in a fixed order: a bare array, then "runs", then a "data" wrapper, then
    /// "items". When an object has several of these keys, the first match in that order decides.
    /// </summary>
    public static DiagnosticRunQueryResult ParseRunQueryResult(DiagnosticRunQuery query, JsonNode data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var normalizedQuery = query.Normalize();

        // Поддерживаем формы ответа: массив запусков, объект { runs, query }, { data: ... } и { items }.
        if (data is JsonArray)
            return DiagnosticRunQueryResultJson.Parse(data, normalizedQuery, Options);

        if (data is JsonObject obj)
        {
            if (TryGetPropertyIgnoreCase(obj, "runs", out var runsNode))
            {
                // A query echoed by the server overrides the caller's. If it is absent, null or
                // deserializes to null, the already normalized caller query is used.
                var responseQuery = TryGetPropertyIgnoreCase(obj, "query", out var queryNode)
                    ? DeserializeOrDefault(queryNode, normalizedQuery)
                    : normalizedQuery;
                return DiagnosticRunQueryResultJson.Parse(runsNode!, responseQuery.Normalize(), Options);
            }

            // Unwraps one level and re-enters with the normalized query, so nested "data" wrappers
            // are peeled until a supported shape or the exception is reached.
            if (TryGetPropertyIgnoreCase(obj, "data", out var wrappedDataNode) && wrappedDataNode is not null)
                return ParseRunQueryResult(normalizedQuery, wrappedDataNode);

            if (TryGetPropertyIgnoreCase(obj, "items", out var itemsNode) && itemsNode is not null)
                return DiagnosticRunQueryResultJson.Parse(itemsNode, normalizedQuery, Options);
        }

        throw new JsonException("Ответ queryDiagnosticRuns должен быть объектом с runs или массивом запусков диагностики.");
    }

    public static DiagnosticRunCleanupResult ParseRunCleanupResult(DiagnosticRunCleanupQuery query, JsonNode data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var normalizedQuery = query.Normalize();

        if (data is JsonObject obj)
        {
            // As with run queries, an echoed query takes precedence and is normalized again before
            // use.
            var responseQuery = TryGetPropertyIgnoreCase(obj, "query", out var queryNode)
                ? DeserializeOrDefault(queryNode, normalizedQuery)
                : normalizedQuery;

            // Each counter is read independently. For example, {"deletedRuns":"3"} yields 3
            // deleted runs because strings are accepted as numbers, and every absent counter is 0.
            return new DiagnosticRunCleanupResult(
                responseQuery.Normalize(),
                ReadLong(obj, "matchedRuns"),
                ReadLong(obj, "matchedStates"),
                ReadLong(obj, "matchedTraceItems"),
                ReadLong(obj, "matchedCompatibleHistoryRows"),
                ReadLong(obj, "deletedRuns"),
                ReadLong(obj, "deletedStates"),
                ReadLong(obj, "deletedTraceItems"),
                ReadLong(obj, "deletedCompatibleHistoryRows"));
        }

        // Any non-object node goes to the serializer for the whole record. A null result becomes a
        // JsonException rather than a null return.
        return data.Deserialize<DiagnosticRunCleanupResult>(Options)
            ?? throw new JsonException("Ответ cleanupDiagnosticRuns не является DiagnosticRunCleanupResult.");
    }

    /// <summary>
    /// Web defaults supply camelCase names. The four enums are written and read as their names
    /// rather than as integers.
    /// </summary>
    private static JsonSerializerOptions CreateOptions()
        => new(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            Converters =
            {
                new JsonStringEnumConverter<FaultState>(),
                new JsonStringEnumConverter<DiagnosticStateStatus>(),
                new JsonStringEnumConverter<DiagnosticInputStatus>(),
                new JsonStringEnumConverter<ProcessorInputKind>()
            }
        };

    private static IReadOnlyList<DiagnosticRunRecord> DeserializeRuns(JsonNode? node)
    {
        if (node is null)
            return Array.Empty<DiagnosticRunRecord>();

        if (node is JsonArray)
            return node.Deserialize<List<DiagnosticRunRecord>>(Options) ?? new List<DiagnosticRunRecord>();

        throw new JsonException("Поле runs в ответе queryDiagnosticRuns должно быть массивом.");
    }

    /// <summary>
    /// Falls back both when the node is missing and when it deserializes to null.
    /// </summary>
    private static T DeserializeOrDefault<T>(JsonNode? node, T fallback)
    {
        if (node is null)
            return fallback;

        return node.Deserialize<T>(Options) ?? fallback;
    }

    /// <summary>
    /// A linear scan, so the first key that matches without regard to case wins when keys differ
    /// only in case.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonObject obj, string name, out JsonNode? value)
    {
        foreach (var pair in obj)
        {
            if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
            {
                value = pair.Value;
                return true;
            }
        }

        value = null;
        return false;
    }

    /// <summary>
    /// A missing key and an explicit JSON null both give 0. A value that cannot be read as a long
    /// throws.
    /// </summary>
    private static long ReadLong(JsonObject obj, string name)
    {
        if (!TryGetPropertyIgnoreCase(obj, name, out var node) || node is null)
            return 0;

        return node.Deserialize<long>(Options);
    }
}
