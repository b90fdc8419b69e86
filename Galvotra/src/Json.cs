using System.Text.Json;
using System.Text.Json.Serialization;
using Galvotra.Tags;

namespace Galvotra;

/// <summary>
/// The JSON settings of every message, profile and stored document: camelCase names, enums as names,
/// durations in either form the peers write.
/// </summary>
public static class Json
{
    /// <summary>Chosen with the data source before it is built: PostgreSQL (true) or the API server over NATS (false).</summary>
    public static bool TargetIsPostgres { get; set; }

    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(), new DurationConverter(), new TagQualityJsonConverter() },
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    sealed class TagQualityJsonConverter : JsonConverter<TagQuality>
    {
        public override TagQuality Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => TagQuality.FromUa(reader.GetUInt32());

        public override void Write(Utf8JsonWriter writer, TagQuality value, JsonSerializerOptions options)
            => writer.WriteNumberValue(value.Ua);
    }
}
