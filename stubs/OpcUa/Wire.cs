// Stand-in for the OPC UA SDK (see Core.cs): the loopback exchange between Opc.Ua.Client.Session and
// Opc.Ua.Server.LoopbackServer. One JSON line per message each way; a reply repeats the request's Id, a
// data change notification of a monitored node has Id 0.
//   read    Nodes, Attrs           -> Values
//   write   Nodes, Attrs, Values   -> Codes
//   browse  Node, Dir, Mask        -> Refs
//   monitor Nodes (the whole set)  -> {} ; then {Id 0, Node, Values [value]} on every change
using System.Text.Json;

namespace Opc.Ua;

internal sealed record WireMessage(int Id, string? Op = null, string? Node = null, string[]? Nodes = null, uint[]? Attrs = null,
    WireValue[]? Values = null, uint[]? Codes = null, WireRef[]? Refs = null, BrowseDirection Dir = 0, uint Mask = 0);

internal sealed record WireValue(BuiltInType Type, JsonElement Value, uint Status, DateTime? Time)
{
    public static WireValue From(DataValue dv) => new(dv.WrappedValue.Type,
        JsonSerializer.SerializeToElement(dv.Value is NodeId id ? id.ToString() : dv.Value), dv.StatusCode.Code,
        dv.SourceTimestamp == DateTime.MinValue ? null : dv.SourceTimestamp);

    public DataValue ToDataValue() => new(new Variant(Type switch
    {
        BuiltInType.Null => null,
        BuiltInType.NodeId => NodeId.Parse(Value.GetString()!),
        _ => Value.Deserialize(TypeInfo.SystemTypes[Type]),
    })) { StatusCode = Status, SourceTimestamp = Time ?? DateTime.MinValue };
}

internal sealed record WireRef(string Node, string Name, NodeClass Class, string ReferenceType);

internal static class Wire
{
    public static byte[] Line(WireMessage message) => [.. JsonSerializer.SerializeToUtf8Bytes(message), (byte)'\n'];
    public static WireMessage Parse(string line) => JsonSerializer.Deserialize<WireMessage>(line)!;
}
