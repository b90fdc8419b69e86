/*
 * Turns a diagnostic-run query response into a DiagnosticRunQueryResult. The response may be a
 * bare array of runs, an object holding the runs under one of several property names, or an object
 * shaped like the result type itself. Each run object is first deserialized directly. If it uses
 * snake_case or "ts" keys, or direct deserialization throws, it is rebuilt field by field with
 * lenient readers that accept numbers or numeric strings and alternate key spellings. Every run
 * then passes through Normalize, so its state list is never null and any calculation trace has a
 * non-null item list.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Galvotra.Diagnostics;

public static class DiagnosticRunQueryResultJson
{
    public static DiagnosticRunQueryResult Parse(
        JsonNode data,
        DiagnosticRunQuery query,
        JsonSerializerOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(data);

        options ??= JsonSerializerOptions.Default;
        // The normalized query is used for the array and wrapped-list shapes. The whole-object
        // fallback returns the query carried inside the response instead.
        var normalizedQuery = query.Normalize();

        if (data is JsonArray array)
        {
            return new DiagnosticRunQueryResult(normalizedQuery, ReadRunsArray(array, options));
        }

        if (data is JsonObject resultObject)
        {
            // Keys are tried in the order runs, items, data. A key whose value is not an array
            // does not stop the search. An empty array still counts as a match and yields a result
            // with no runs.
            if (TryReadRuns(resultObject, "runs", options, out var runs) ||
                TryReadRuns(resultObject, "items", options, out runs) ||
                TryReadRuns(resultObject, "data", options, out runs))
            {
                return new DiagnosticRunQueryResult(normalizedQuery, runs);
            }

            // Accepted only when both Runs and Query come back non-null, so a partly matching
            // object falls through to the exception.
            var deserialized = JsonSerializer.Deserialize<DiagnosticRunQueryResult>(resultObject, options);
            if (deserialized is not null && deserialized.Runs is not null && deserialized.Query is not null)
            {
                return deserialized;
            }
        }

        // Reached for scalars, for objects with no run list whose deserialization yields null or
        // lacks runs or query, and for JSON null in a recognized shape.
        throw new InvalidOperationException("NATS queryDiagnosticRuns response has unsupported JSON shape: " + data.GetType().Name + ".");
    }

    private static bool TryReadRuns(
        JsonObject obj,
        string propertyName,
        JsonSerializerOptions options,
        out IReadOnlyList<DiagnosticRunRecord> runs)
    {
        // Assigned first so the out value is an empty list, not null, when the method returns
        // false.
        runs = Array.Empty<DiagnosticRunRecord>();

        if (!obj.TryGetPropertyValue(propertyName, out var node) ||
            node is not JsonArray array)
        {
            return false;
        }

        runs = ReadRunsArray(array, options);
        return true;
    }

    private static IReadOnlyList<DiagnosticRunRecord> ReadRunsArray(
        JsonArray array,
        JsonSerializerOptions options)
    {
        // An empty input returns the shared empty array rather than allocating a list.
        if (array.Count == 0)
        {
            return Array.Empty<DiagnosticRunRecord>();
        }

        var runs = new List<DiagnosticRunRecord>(array.Count);

        // The output can be shorter than the input, because null elements and non-object elements
        // that deserialize to null are dropped.
        foreach (var node in array)
        {
            if (node is null)
            {
                continue;
            }

            if (node is JsonObject obj)
            {
                runs.Add(ReadRunObject(obj, options));
                continue;
            }

            // Non-object elements get no try/catch here, so a deserialization error on one of them
            // propagates out of Parse.
            var deserialized = JsonSerializer.Deserialize<DiagnosticRunRecord>(node!, options);
            if (deserialized is not null)
            {
                runs.Add(deserialized);
            }
        }

        return runs;
    }

    private static DiagnosticRunRecord ReadRunObject(JsonObject obj, JsonSerializerOptions options)
    {
        var direct = TryDeserializeDirect(obj, options);
        if (direct is not null)
        {
            return Normalize(direct);
        }

        // Missing or unreadable fields fall back to defaults (0 for ids, DateTimeOffset.MinValue
        // for the date) rather than failing. For example, {"diagnosis_route_id":"17"} gives
        // DiagnosticRouteId 17 by way of the string parse in ReadInt64.
        var id = ReadInt64(obj, "id") ?? 0;
        var uid = ReadInt32(obj, "uid") ?? 0;
        var diagnosticRouteId = ReadInt32(obj, "diagnosticRouteId")
                                ?? ReadInt32(obj, "diagnosis_route_id")
                                ?? ReadInt32(obj, "diagnostic_route_id")
                                ?? 0;
        var date = ReadDate(obj, "date") ?? ReadDate(obj, "ts") ?? DateTimeOffset.MinValue;
        // A missing or unrecognized state becomes FaultState.None.
        var state = ReadFaultState(obj, "state");
        var comment = ReadString(obj, "comment");
        var summary = ReadObject<DiagnosticRunSummary>(obj, options, "summary");
        var states = ReadArray<DiagnosticStateRecord>(obj, options, "states");
        var trace =
            ReadObject<DiagnosticCalculationTrace>(obj, options, "calculationTrace") ??
            ReadObject<DiagnosticCalculationTrace>(obj, options, "calculation_trace");

        return Normalize(new DiagnosticRunRecord(
            Id: id,
            Uid: uid,
            DiagnosticRouteId: diagnosticRouteId,
            Date: date,
            State: state,
            Comment: comment,
            Summary: summary,
            States: states,
            CalculationTrace: trace));
    }

    private static DiagnosticRunRecord Normalize(DiagnosticRunRecord run)
    {
        if (run.States is null)
        {
            // The record is replaced through a with-expression, and the returned instance is a
            // different object from the one passed in.
            run = run with { States = Array.Empty<DiagnosticStateRecord>() };
        }

        if (run.CalculationTrace is not null && run.CalculationTrace.Items is null)
        {
            run = run with
            {
                CalculationTrace = run.CalculationTrace with
                {
                    Items = Array.Empty<DiagnosticCalculationTraceItem>()
                }
            };
        }

        return run;
    }

    private static DiagnosticRunRecord? TryDeserializeDirect(JsonObject obj, JsonSerializerOptions options)
    {
        // Если сервер уже прислал в нашем C# shape, не ломаем его нормализацией.
        // Если shape неожиданный, управляемый разбор выше.
        if (TryGetProperty(obj, "diagnosis_route_id", out _) ||
            TryGetProperty(obj, "diagnostic_route_id", out _) ||
            TryGetProperty(obj, "calculation_trace", out _) ||
            TryGetProperty(obj, "ts", out _))
        {
            return null;
        }

        try
        {
            // Any exception here turns into null, which makes the caller fall back to the manual
            // reader.
            return obj.Deserialize<DiagnosticRunRecord>(options);
        }
        catch
        {
            return null;
        }
    }

    private static IReadOnlyList<T> ReadArray<T>(JsonObject obj, JsonSerializerOptions options, string propertyName)
    {
        if (!TryGetProperty(obj, propertyName, out var node) ||
            node is null ||
            node is not JsonArray)
        {
            // Missing, JSON null and non-array values all give an empty list.
            return Array.Empty<T>();
        }

        try
        {
            // A single bad element makes the whole list fail to deserialize, and the catch below
            // then returns an empty list, not a partial one.
            return node.Deserialize<List<T>>(options) ?? new List<T>();
        }
        catch
        {
            return Array.Empty<T>();
        }
    }

    private static T? ReadObject<T>(JsonObject obj, JsonSerializerOptions options, params string[] propertyNames)
        where T : class
    {
        // The first name that is present with a non-null value decides the outcome. If that value
        // fails to deserialize, null is returned and later names are not tried.
        foreach (var propertyName in propertyNames)
        {
            if (!TryGetProperty(obj, propertyName, out var node) || node is null)
            {
                continue;
            }

            try
            {
                // A string value is treated as embedded JSON text and parsed a second time. A
                // blank string means no object.
                if (node is JsonValue value &&
                    value.TryGetValue<string>(out var json))
                {
                    return string.IsNullOrWhiteSpace(json)
                        ? null
                        : JsonSerializer.Deserialize<T>(json, options);
                }

                return node.Deserialize<T>(options);
            }
            catch
            {
                return null;
            }
        }

        return null;
    }

    private static FaultState ReadFaultState(JsonObject obj, string propertyName)
    {
        if (!TryGetProperty(obj, propertyName, out var node) || node is null)
        {
            return FaultState.None;
        }

        if (node is JsonValue value)
        {
            // A JSON number that is not a defined enum value gives None, because reading it as a
            // string then fails.
            if (value.TryGetValue<int>(out var intValue) &&
                Enum.IsDefined(typeof(FaultState), intValue))
            {
                return (FaultState)intValue;
            }

            if (value.TryGetValue<string>(out var text))
            {
                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue) &&
                    Enum.IsDefined(typeof(FaultState), intValue))
                {
                    return (FaultState)intValue;
                }

                // Matches enum member names case-insensitively, so "warning" and "Warning" would
                // parse the same.
                if (Enum.TryParse<FaultState>(text, ignoreCase: true, out var parsed))
                {
                    return parsed;
                }
            }
        }

        return FaultState.None;
    }

    private static long? ReadInt64(JsonObject obj, string propertyName)
    {
        if (!TryGetProperty(obj, propertyName, out var node) ||
            node is not JsonValue value)
        {
            return null;
        }

        // Fractional numbers such as 1.5 fail every attempt below and give null.
        if (value.TryGetValue<long>(out var result))
        {
            return result;
        }

        // Covers values the long attempt did not accept.
        if (value.TryGetValue<int>(out var intResult))
        {
            return intResult;
        }

        // Numeric strings are parsed with invariant culture and integer style only, so " 42" with
        // a leading space is accepted but "4,2" is not.
        if (value.TryGetValue<string>(out var text) &&
            long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
        {
            return result;
        }

        return null;
    }

    private static int? ReadInt32(JsonObject obj, string propertyName)
    {
        var value = ReadInt64(obj, propertyName);
        if (value is null)
        {
            return null;
        }

        // Out-of-range values become null rather than being truncated. For example, 3000000000
        // gives null, so ReadRunObject moves on to the next alias or falls back to 0.
        if (value < int.MinValue || value > int.MaxValue)
        {
            return null;
        }

        return (int)value;
    }

    private static DateTimeOffset? ReadDate(JsonObject obj, string propertyName)
    {
        if (!TryGetProperty(obj, propertyName, out var node) ||
            node is not JsonValue value)
        {
            return null;
        }

        if (value.TryGetValue<DateTimeOffset>(out var offset))
        {
            return offset;
        }

        if (value.TryGetValue<DateTime>(out var dateTime))
        {
            return new DateTimeOffset(dateTime);
        }

        // AssumeUniversal means a string with no offset is read as offset zero, not local time.
        if (value.TryGetValue<string>(out var text) &&
            DateTimeOffset.TryParse(
                text,
                CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal,
                out offset))
        {
            return offset;
        }

        return null;
    }

    private static string? ReadString(JsonObject obj, string propertyName)
    {
        // Only JSON strings are returned, so a numeric comment gives null instead of its text.
        if (!TryGetProperty(obj, propertyName, out var node) ||
            node is not JsonValue value ||
            !value.TryGetValue<string>(out var text))
        {
            return null;
        }

        return text;
    }

    private static bool TryGetProperty(JsonObject obj, string propertyName, out JsonNode? value)
    {
        // The exact-name lookup runs first. If it fails, the first key that matches without regard
        // to case is used, in the object's enumeration order.
        if (obj.TryGetPropertyValue(propertyName, out value))
        {
            return true;
        }

        foreach (var item in obj)
        {
            if (string.Equals(item.Key, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                value = item.Value;
                return true;
            }
        }

        value = null;
        return false;
    }
}
