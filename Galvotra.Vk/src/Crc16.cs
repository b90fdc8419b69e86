/*
 * Computes the CRC bit by bit: each byte is XORed into the low byte, then eight shift-and-XOR
 * steps follow. Empty input returns 0xFFFF.
 */
namespace Galvotra.Vk;

/// <summary>CRC-16/MODBUS (reflected polynomial 0xA001, initial value 0xFFFF).</summary>
public static class Crc16
{
    public static ushort Calc(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            for (var i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }
}
