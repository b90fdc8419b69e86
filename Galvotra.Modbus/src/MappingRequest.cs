/*
 * Defines a plugin message that carries a sequence of node-to-address mapping entries.
 */
namespace Galvotra.Modbus;

public sealed record MappingRequest(IEnumerable<MbMapDef> Map) : PluginMessage;
