/*
 * Immutable records describing a node's data type and access, or its address.
 */
namespace Galvotra.Modbus;

public sealed record MbNodeDef(string NodeId, string DataType, string Access);

public sealed record MbMapDef(string NodeId, string Address);
