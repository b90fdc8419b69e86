using System.Buffers.Binary;

namespace Galvotra.Vk;

/// <summary>
/// Reply of the controller without its end marker. Header (little-endian, 9 bytes):
/// [0] CommandCode, [1..4] RequestId, [5..6] CommandErrorCode, [7..8] CRC16 of the profile
/// (ConfigRead only); the payload follows. Payload is a slice of the caller's buffer.
/// </summary>
public class CommandResponse
{
    public const int HeaderSize = 9;

    public CommandResponse(ReadOnlyMemory<byte> reply)
    {
        var header = reply.Span;
        CommandCode = (CommandCode)header[0];
        RequestId = BinaryPrimitives.ReadUInt32LittleEndian(header[1..]);
        CommandErrorCode = (CommandErrorCode)BinaryPrimitives.ReadUInt16LittleEndian(header[5..]);
        Crc = BinaryPrimitives.ReadUInt16LittleEndian(header[7..]);
        Payload = reply[HeaderSize..];
    }

    public CommandCode CommandCode { get; }
    public uint RequestId { get; }
    public CommandErrorCode CommandErrorCode { get; }
    public ushort Crc { get; }
    public ReadOnlyMemory<byte> Payload { get; }

    public bool IsError => CommandErrorCode != CommandErrorCode.NoError;
    public string ErrorText => CommandErrorCode.GetDescription();

    public override string ToString() =>
        $"{CommandCode} #{RequestId}{(IsError ? $" error {CommandErrorCode}" : "")}, {Payload.Length} bytes";
}
