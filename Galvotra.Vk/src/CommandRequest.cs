using System.Buffers.Binary;

namespace Galvotra.Vk;

/// <summary>
/// Command to the controller. Wire layout (little-endian, 24 bytes, no end marker):
/// [0] CommandCode, [1..4] RequestId, [5..6] Mode, [7] ChannelNo, [8..11] F1, [12..15] F2,
/// [16..19] F3, [20..23] F4.
/// </summary>
public record CommandRequest(ushort Mode, byte ChannelNo, CommandCode CommandCode, uint RequestId = 0,
    int F1 = 0, uint F2 = 0, uint F3 = 0, int F4 = 0)
{
    public const int Size = 24;

    public uint RequestId { get; set; } = RequestId;

    /// <summary>What the command was sent for: a samples request, or the profile text to upload.</summary>
    public object? Context { get; init; }

    public CommandRequest(object? context, ushort mode, byte channelNo, CommandCode code, uint requestId,
        int F1, uint F2, uint F3, int F4 = 0) : this(mode, channelNo, code, requestId, F1, F2, F3, F4)
    {
        Context = context;
    }

    public byte[] GetBytes()
    {
        var bytes = new byte[Size];
        bytes[0] = (byte)CommandCode;
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(1), RequestId);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(5), Mode);
        bytes[7] = ChannelNo;
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(8), F1);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(12), F2);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(16), F3);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(20), F4);
        return bytes;
    }

    public override string ToString() =>
        $"{CommandCode} #{RequestId} (mode {Mode}, channel {ChannelNo}, F1={F1} F2={F2} F3={F3} F4={F4})";
}
