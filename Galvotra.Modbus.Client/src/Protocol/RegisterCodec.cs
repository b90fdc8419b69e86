using System.Buffers.Binary;
using System.Globalization;
using System.Text.Json;

namespace Galvotra.Modbus.Protocol;

/// <summary>
/// Turns the registers of a node into the value its type names and back (client and server alike).
/// Words are big-endian with the most significant word first; wordSwap reverses the word order.
/// Without a type one register is an unsigned number and several are the array of words.
/// </summary>
public static class RegisterCodec
{
    public static object Decode(ushort[] words, string? type, bool wordSwap)
    {
        var bytes = new byte[words.Length * 2];
        var ordered = wordSwap ? words.Reverse().ToArray() : words;
        for (var i = 0; i < ordered.Length; i++)
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(2 * i), ordered[i]);
        return type?.Trim().ToLowerInvariant() switch
        {
            "int16" => BinaryPrimitives.ReadInt16BigEndian(bytes),
            "uint16" => BinaryPrimitives.ReadUInt16BigEndian(bytes),
            "int32" => BinaryPrimitives.ReadInt32BigEndian(bytes),
            "uint32" => BinaryPrimitives.ReadUInt32BigEndian(bytes),
            "float" => BinaryPrimitives.ReadSingleBigEndian(bytes),
            "int64" => BinaryPrimitives.ReadInt64BigEndian(bytes),
            "uint64" => BinaryPrimitives.ReadUInt64BigEndian(bytes),
            "double" => BinaryPrimitives.ReadDoubleBigEndian(bytes),
            _ => words.Length == 1 ? words[0] : words,
        };
    }

    /// <summary>The value (a JSON number, numeric text or bool; an array of words when there is no type) as the registers of its type.</summary>
    public static ushort[] Encode(JsonElement value, string? type, bool wordSwap)
    {
        var t = type?.Trim().ToLowerInvariant();
        if (t is null && value.ValueKind == JsonValueKind.Array)
            return [.. value.EnumerateArray().Select(x => Convert.ToUInt16(Number(x)))];
        var bytes = new byte[(t is "uint64" or "int64" or "double" ? 4 : t is "uint32" or "int32" or "float" ? 2 : 1) * 2];
        var n = Number(value);
        switch (t)
        {
            case "int16": BinaryPrimitives.WriteInt16BigEndian(bytes, Convert.ToInt16(n)); break;
            case "int32": BinaryPrimitives.WriteInt32BigEndian(bytes, Convert.ToInt32(n)); break;
            case "uint32": BinaryPrimitives.WriteUInt32BigEndian(bytes, Convert.ToUInt32(n)); break;
            case "float": BinaryPrimitives.WriteSingleBigEndian(bytes, (float)n); break;
            case "int64": BinaryPrimitives.WriteInt64BigEndian(bytes, Convert.ToInt64(n)); break;
            case "uint64": BinaryPrimitives.WriteUInt64BigEndian(bytes, Convert.ToUInt64(n)); break;
            case "double": BinaryPrimitives.WriteDoubleBigEndian(bytes, n); break;
            default: BinaryPrimitives.WriteUInt16BigEndian(bytes, Convert.ToUInt16(n)); break;
        }
        var words = new ushort[bytes.Length / 2];
        for (var i = 0; i < words.Length; i++)
            words[i] = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(2 * i));
        return wordSwap ? [.. words.Reverse()] : words;
    }

    /// <summary>A bool, a number (non-zero is true) or an array of them as bits.</summary>
    public static bool[] EncodeBits(JsonElement value)
        => value.ValueKind == JsonValueKind.Array ? [.. value.EnumerateArray().Select(x => Number(x) != 0)] : [Number(value) != 0];

    private static double Number(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.True => 1,
        JsonValueKind.False => 0,
        JsonValueKind.String when bool.TryParse(v.GetString(), out var b) => b ? 1 : 0,
        JsonValueKind.String => double.Parse(v.GetString()!, CultureInfo.InvariantCulture),
        _ => v.GetDouble(),
    };
}
