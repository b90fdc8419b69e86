using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvotra;

/// <summary>
/// Base of the closed catalogues (tag categories, value types, device models, channel functions): a fixed set of
/// static instances of T, each with a numeric id and a text code.
/// </summary>
public abstract class EnumLikeBase<T> : IHaveId where T : EnumLikeBase<T>
{
    private static readonly Lazy<T[]> all = new(() => EnumExtensions.GetAllEnumLikeFieldsOf<T, T>());

    protected EnumLikeBase(int id, string code, string name)
    {
        Id = id;
        Code = code;
        Name = name;
    }

    public int Id { get; }
    public string Code { get; }
    public string Name { get; }

    public static IReadOnlyList<T> All => all.Value;

    public static T? LookupById(int id) => all.Value.FirstOrDefault(x => x.Id == id);

    public static T? LookupByCode(string code) => all.Value.FirstOrDefault(x => x.Code == code);

    public override string ToString() => Code;
}

/// <summary>
/// Writes a catalogue instance as its code and reads it back by code.
/// </summary>
public sealed class EnumLikeJsonConverterViaCode<T> : JsonConverter<T> where T : EnumLikeBase<T>
{
    public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        string code = reader.GetString() ?? throw new JsonException($"{typeof(T).Name} code expected");
        return EnumLikeBase<T>.LookupByCode(code) ?? throw new JsonException($"Unknown {typeof(T).Name} code '{code}'");
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.Code);
}
