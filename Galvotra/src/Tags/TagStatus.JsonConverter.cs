using System;
using System.Text.Json;
using System.Text.Json.Serialization;

using Galvotra.Opc;

namespace Galvotra.Tags;

/// <summary>
/// Serializes the status as a single number holding the DA word. UaStatus is not written, so after
/// a round trip it reads back as 0.
/// </summary>
public class TagStatusJsonConverter : JsonConverter<TagStatus>
{

    /// <summary>
    /// Non-numeric tokens and values outside the ushort range make GetUInt16 throw.
    /// </summary>
    public override TagStatus Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => new()
        {
            DaStatus = reader.GetUInt16()
        };
    public override void Write(Utf8JsonWriter writer, TagStatus o, JsonSerializerOptions options)
        => writer.WriteNumberValue(o.DaStatus);
}
