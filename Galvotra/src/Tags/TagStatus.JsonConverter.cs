using System;
using System.Text.Json;
using System.Text.Json.Serialization;

using Galvotra.Opc;

namespace Galvotra.Tags;

/// <summary>
/// Serializes the status as a single number holding the DA word. UaStatus is not written; it reads
/// back as the base UA code of the DA quality (Good, Uncertain or Bad).
/// </summary>
public class TagStatusJsonConverter : JsonConverter<TagStatus>
{

    /// <summary>
    /// Non-numeric tokens and values outside the ushort range make GetUInt16 throw.
    /// </summary>
    public override TagStatus Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => (TagStatus)reader.GetUInt16();
    public override void Write(Utf8JsonWriter writer, TagStatus o, JsonSerializerOptions options)
        => writer.WriteNumberValue(o.DaStatus);
}
