// Stand-in for the NModbus4 package (not served on NuGet): a small Modbus master with only the
// members Galvotra.Modbus.Client calls - Modbus TCP (MBAP) and RTU (CRC-16) framing over a TCP or
// serial stream, function codes 1-6, 15 and 16, one request at a time, 3 s to answer.
using System.Buffers.Binary;
using System.Net.Sockets;
using Modbus.IO;

namespace Modbus
{
    /// <summary>The device answered with a Modbus exception (1 illegal function, 2 illegal address, 3 illegal value...).</summary>
    public class SlaveException(byte functionCode, byte exceptionCode)
        : Exception($"Modbus exception {exceptionCode} to function {functionCode}")
    {
        public byte SlaveExceptionCode { get; } = exceptionCode;
    }
}

namespace Modbus.Device
{
    public interface IModbusMaster : IDisposable
    {
        Task<bool[]> ReadCoilsAsync(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        Task<bool[]> ReadInputsAsync(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        Task<ushort[]> ReadHoldingRegistersAsync(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        Task<ushort[]> ReadInputRegistersAsync(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        Task WriteSingleCoilAsync(byte slaveAddress, ushort coilAddress, bool value);
        Task WriteMultipleCoilsAsync(byte slaveAddress, ushort startAddress, bool[] data);
        Task WriteSingleRegisterAsync(byte slaveAddress, ushort registerAddress, ushort value);
        Task WriteMultipleRegistersAsync(byte slaveAddress, ushort startAddress, ushort[] data);
    }

    public abstract class ModbusMaster(IStreamResource transport) : IModbusMaster
    {
        private readonly SemaphoreSlim oneAtATime = new(1, 1);

        /// <summary>Sends a request PDU to the unit and returns the reply PDU (function code first).</summary>
        protected abstract Task<byte[]> Exchange(Stream stream, byte unit, byte[] pdu, CancellationToken ct);

        private async Task<byte[]> Transact(byte unit, byte[] pdu)
        {
            await oneAtATime.WaitAsync();
            try
            {
                // The 3 s limit is fixed here, whereas NModbus4 takes its limits from the
                // ReadTimeout and WriteTimeout properties of its transport. Each request is also
                // sent once, where NModbus4 retries a failed request (Retries, 3 by default).
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                byte[] reply;
                try
                {
                    reply = await Exchange(transport.Stream, unit, pdu, timeout.Token);
                }
                catch (OperationCanceledException)
                {
                    throw new TimeoutException("Modbus device did not answer in time");
                }
                // Only an exception reply is recognised. A reply with another function code, or
                // over RTU from another unit, is returned as it is, whereas NModbus4 rejects such
                // a reply with an IOException.
                if (reply[0] == (pdu[0] | 0x80))
                    throw new SlaveException(pdu[0], reply[1]);
                return reply;
            }
            finally
            {
                oneAtATime.Release();
            }
        }

        private static byte[] Pdu(byte function, ushort address, ushort countOrValue, params byte[] data)
        {
            var pdu = new byte[5 + data.Length];
            pdu[0] = function;
            BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(1), address);
            BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(3), countOrValue);
            data.CopyTo(pdu, 5);
            return pdu;
        }

        private async Task<bool[]> ReadBits(byte function, byte unit, ushort start, ushort count)
        {
            // numberOfPoints is not checked here or in ReadWords, so a zero count or one too large
            // for a frame is sent unchanged. NModbus4 throws ArgumentException below 1 and above
            // 2000 bits or 125 registers.
            var reply = await Transact(unit, Pdu(function, start, count));
            return [.. Enumerable.Range(0, count).Select(i => (reply[2 + i / 8] >> (i % 8) & 1) != 0)];
        }

        private async Task<ushort[]> ReadWords(byte function, byte unit, ushort start, ushort count)
        {
            var reply = await Transact(unit, Pdu(function, start, count));
            return [.. Enumerable.Range(0, count).Select(i => BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(2 + 2 * i)))];
        }

        public Task<bool[]> ReadCoilsAsync(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
            => ReadBits(1, slaveAddress, startAddress, numberOfPoints);

        public Task<bool[]> ReadInputsAsync(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
            => ReadBits(2, slaveAddress, startAddress, numberOfPoints);

        public Task<ushort[]> ReadHoldingRegistersAsync(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
            => ReadWords(3, slaveAddress, startAddress, numberOfPoints);

        public Task<ushort[]> ReadInputRegistersAsync(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
            => ReadWords(4, slaveAddress, startAddress, numberOfPoints);

        public Task WriteSingleCoilAsync(byte slaveAddress, ushort coilAddress, bool value)
            => Transact(slaveAddress, Pdu(5, coilAddress, value ? (ushort)0xFF00 : (ushort)0));

        public Task WriteMultipleCoilsAsync(byte slaveAddress, ushort startAddress, bool[] data)
        {
            var packed = new byte[(data.Length + 7) / 8];
            for (var i = 0; i < data.Length; i++)
                if (data[i])
                    packed[i / 8] |= (byte)(1 << (i % 8));
            return Transact(slaveAddress, Pdu(15, startAddress, (ushort)data.Length, [(byte)packed.Length, .. packed]));
        }

        public Task WriteSingleRegisterAsync(byte slaveAddress, ushort registerAddress, ushort value)
            => Transact(slaveAddress, Pdu(6, registerAddress, value));

        public Task WriteMultipleRegistersAsync(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            var words = new byte[data.Length * 2];
            for (var i = 0; i < data.Length; i++)
                BinaryPrimitives.WriteUInt16BigEndian(words.AsSpan(2 * i), data[i]);
            return Transact(slaveAddress, Pdu(16, startAddress, (ushort)data.Length, [(byte)words.Length, .. words]));
        }

        public void Dispose() => transport.Dispose();
    }

    /// <summary>Modbus TCP: MBAP header (transaction id, protocol 0, length, unit) before the PDU.</summary>
    public sealed class ModbusIpMaster : ModbusMaster
    {
        private ushort transactionId;

        private ModbusIpMaster(IStreamResource transport) : base(transport) { }

        public static ModbusIpMaster CreateIp(TcpClient tcpClient, bool ownsClient = true)
            => new(new TcpClientAdapter(tcpClient, ownsClient));

        protected override async Task<byte[]> Exchange(Stream stream, byte unit, byte[] pdu, CancellationToken ct)
        {
            var id = ++transactionId;
            var frame = new byte[7 + pdu.Length];
            BinaryPrimitives.WriteUInt16BigEndian(frame, id);
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), (ushort)(pdu.Length + 1));
            frame[6] = unit;
            pdu.CopyTo(frame, 7);
            await stream.WriteAsync(frame, ct);
            var header = new byte[7];
            while (true)
            {
                await stream.ReadExactlyAsync(header, ct);
                var reply = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4)) - 1];
                await stream.ReadExactlyAsync(reply, ct);
                // A late reply to a request that timed out is skipped.
                if (BinaryPrimitives.ReadUInt16BigEndian(header) == id)
                    return reply;
            }
        }
    }

    /// <summary>Modbus RTU: unit, PDU and CRC-16 (low byte first).</summary>
    public sealed class ModbusSerialMaster : ModbusMaster
    {
        private ModbusSerialMaster(IStreamResource transport) : base(transport) { }

        public static ModbusSerialMaster CreateRtu(IStreamResource streamResource) => new(streamResource);

        protected override async Task<byte[]> Exchange(Stream stream, byte unit, byte[] pdu, CancellationToken ct)
        {
            byte[] frame = [unit, .. pdu, 0, 0];
            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(^2), Crc(frame.AsSpan(..^2)));
            await stream.WriteAsync(frame, ct);
            // Unit, function and the byte count of a read (or the exception code), then the rest:
            // the data and CRC of a read, 2 CRC bytes of an exception, 5 more bytes of a write echo.
            var head = new byte[3];
            await stream.ReadExactlyAsync(head, ct);
            var rest = new byte[(head[1] & 0x80) != 0 ? 2 : head[1] <= 4 ? head[2] + 2 : 5];
            await stream.ReadExactlyAsync(rest, ct);
            byte[] reply = [.. head, .. rest];
            if (Crc(reply.AsSpan(..^2)) != BinaryPrimitives.ReadUInt16LittleEndian(reply.AsSpan(^2)))
                throw new IOException("Modbus RTU reply has a wrong CRC");
            return reply[1..^2];
        }

        private static ushort Crc(ReadOnlySpan<byte> data)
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
}
