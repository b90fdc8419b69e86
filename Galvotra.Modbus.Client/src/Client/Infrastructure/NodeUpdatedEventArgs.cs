/*
 * Carries one tag change from the device adapter to the plugin: the parsed Modbus address, its
 * quality and the new value, which may be null, all fixed at construction.
 */
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using Modbus.Device;
using Galvotra.Modbus.Client;
using Galvotra.Modbus.Client.Infrastructure;
using Galvotra.Modbus.Protocol;
using Galvotra.Tags;

namespace Galvotra.Modbus.Client.Infrastructure;
internal class NodeUpdatedEventArgs: EventArgs
{
    public NodeUpdatedEventArgs(MbAddr addr, TagQuality quality, object? value)
    {
        Addr = addr;
        Quality = quality;
        Value = value;
    }

    public MbAddr Addr { get; }
    public TagQuality Quality { get; }
    public object? Value { get; }
}
