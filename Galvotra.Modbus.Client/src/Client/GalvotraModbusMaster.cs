/*
 * Wraps one Modbus master connection and turns request payloads into Modbus reads and writes.
 * OpenAsync must run first: it records the unit id and mode, opens a TCP socket or serial port,
 * and builds the master that every later call shares. ReadDataAsync and WriteDataAsync pass each
 * requested address through the Normalize helpers before calling the master, and both throw
 * InvalidOperationException while no master exists. Results come back as anonymous objects for the
 * caller to serialize. DisposeAsync closes the transport and clears the master, after which
 * GetState reports isOpen as false.
 */
using System.IO.Ports;
using System.Net.Sockets;
using Modbus.Device;
using Modbus.IO;
using Galvotra.Modbus.Protocol;

namespace Galvotra.Modbus.Client;
public sealed class GalvotraModbusMaster : IAsyncDisposable
{
    /// <summary>
    /// _tcp is set in both TCP modes and _serial only in rtu mode, while a non-null _master is what
    /// GetState treats as open.
    /// </summary>
    TcpClient? _tcp;
    SerialPort? _serial;
    IModbusMaster? _master;
    byte _unitId;
    Mode _mode;

    public async Task<object> OpenAsync(OpenPayload open, CancellationToken token)
    {          
        // Unit id and mode are stored before connecting, so if the connect throws, GetState still
        // reports the new mode with isOpen false.
        _unitId = open.UnitId;
        _mode = open.Mode;

        switch (_mode)
        {
            case Mode.tcp:
                {
                    var c = open.Connect ?? throw new Exception("connect required");
                    _tcp = new TcpClient();
                    await _tcp.ConnectAsync(c.Host, c.Port, token).ConfigureAwait(false);
                    // In plain tcp mode the IP master works directly on the connected socket.
                    _master = ModbusIpMaster.CreateIp(_tcp, true);
                    break;
                }
            case Mode.rtu_over_tcp:
                {
                    var c = open.Connect ?? throw new Exception("connect required");
                    _tcp = new TcpClient();
                    await _tcp.ConnectAsync(c.Host, c.Port, token).ConfigureAwait(false);
                    // In rtu_over_tcp mode RTU frames travel over the TCP stream, so the serial
                    // master is built on the socket wrapped as its transport.
                    var adapter = new TcpClientAdapter(_tcp, true);
                    _master = ModbusSerialMaster.CreateRtu(adapter);
                    break;
                }
            case Mode.rtu:
                {
                    var s = open.Serial ?? throw new Exception("serial required");
                    // Parity and stop bits arrive as strings and fall back to None and One when
                    // they don't parse, and the timeouts are copied from the payload.
                    _serial = new SerialPort(s.Port, s.BaudRate, ParseParity(s.Parity), s.DataBits, ParseStopBits(s.StopBits))
                    {
                        ReadTimeout = s.ReadTimeout,
                        WriteTimeout = s.WriteTimeout
                    };
                    // The port is opened before the adapter and master are built over it.
                    _serial.Open();
                    var stream = new SerialPortAdapter(_serial, true);
                    _master = ModbusSerialMaster.CreateRtu(stream);
                    break;
                }
            default:
                throw new ArgumentOutOfRangeException();
        }

        var summary = _mode switch {
            Mode.tcp => $"modbus://tcp?host={open.Connect?.Host}&port={open.Connect?.Port}&unitId={_unitId}",
            Mode.rtu_over_tcp => $"modbus://rtu-over-tcp?host={open.Connect?.Host}&port={open.Connect?.Port}&unitId={_unitId}",
            Mode.rtu => $"modbus://rtu?port={open.Serial?.Port}&baud={open.Serial?.BaudRate}&unitId={_unitId}",
            _ => ""
        };
        return new { mode = _mode.ToString(), unitId = _unitId, summary };
    }

    public object GetState() => new { mode = _mode.ToString(), unitId = _unitId, isOpen = _master is not null };

    public async Task<object> ReadDataAsync(ReadDataPayload r, CancellationToken ct)
    {
        var m = _master ?? throw new InvalidOperationException("Not open");

        // Each list entry becomes one read. Task.WhenAll starts all entries of one kind together
        // and returns their results in input order. A null list yields null in the result rather
        // than an empty array, and the four kinds are awaited one after another.
        var coils   = r.Coils is null            ? null : await Task.WhenAll(r.Coils.Select(async x =>
        {
            // The address echoed back is the normalized 0-based one, not the one the caller sent.
            var norm = NormalizeCoil(x.Address);
            var bits = await m.ReadCoilsAsync(_unitId, norm, x.Count).ConfigureAwait(false);
            return new { address = norm, values = bits };
        }));

        var discs   = r.DiscreteInputs is null   ? null : await Task.WhenAll(r.DiscreteInputs.Select(async x =>
        {
            var norm = NormalizeDiscrete(x.Address);
            var bits = await m.ReadInputsAsync(_unitId, norm, x.Count).ConfigureAwait(false);
            return new { address = norm, values = bits };
        }));

        var holds   = r.HoldingRegisters is null ? null : await Task.WhenAll(r.HoldingRegisters.Select(async x =>
        {
            var norm = NormalizeHolding(x.Address);
            var words = await m.ReadHoldingRegistersAsync(_unitId, norm, x.Count).ConfigureAwait(false);
            return new { address = norm, values = words };
        }));

        var inputsRegs = r.InputRegisters is null? null : await Task.WhenAll(r.InputRegisters.Select(async x =>
        {
            var norm = NormalizeInputReg(x.Address);
            var words = await m.ReadInputRegistersAsync(_unitId, norm, x.Count).ConfigureAwait(false);
            return new { address = norm, values = words };
        }));

        return new { coils, discreteInputs = discs, holdingRegisters = holds, inputRegisters = inputsRegs };
    }

    public async Task<object> WriteDataAsync(WriteDataPayload w, CancellationToken ct)
    {
        var m = _master ?? throw new InvalidOperationException("Not open");

        // Coils
        if (w.Coils is not null)
        {
            foreach (var item in w.Coils)
            {
                var addr = NormalizeCoil(item.Address);
                // One value uses the single-write call, and any other count, zero included, uses
                // the multiple-write call.
                if (item.Values.Length == 1)
                    await m.WriteSingleCoilAsync(_unitId, addr, item.Values[0]).ConfigureAwait(false);
                else
                    await m.WriteMultipleCoilsAsync(_unitId, addr, item.Values).ConfigureAwait(false);
            }
        }

        // Discrete inputs = read-only
        if (w.DiscreteInputs is not null)
            throw new NotSupportedException("DiscreteInputs are read-only in Modbus");

        // Holding
        if (w.HoldingRegisters is not null)
        {
            // The discrete-input check above runs after the coil loop, so coils in the same
            // payload have already been written when it throws, and holding registers are likewise
            // written before the input-register check.
            foreach (var item in w.HoldingRegisters)
            {
                var addr = NormalizeHolding(item.Address);
                if (item.Values.Length == 1)
                    await m.WriteSingleRegisterAsync(_unitId, addr, item.Values[0]).ConfigureAwait(false);
                else
                    await m.WriteMultipleRegistersAsync(_unitId, addr, item.Values).ConfigureAwait(false);
            }
        }

        // Input registers = read-only
        if (w.InputRegisters is not null)
            throw new NotSupportedException("InputRegisters are read-only in Modbus");

        return new { ok = true };
    }

    /// <summary>
    /// Close errors are swallowed and the handles are nulled in any case, so a second call only
    /// clears fields that are already null.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try { _tcp?.Close(); } catch { }
        try { _serial?.Close(); } catch { }
        _tcp = null;
        _serial = null;
        _master = null;
        await Task.CompletedTask;
    }

    /// <summary>
    /// This is a case-insensitive enum parse: "even" gives Parity.Even, and an unknown name gives
    /// Parity.None.
    /// </summary>
    static Parity ParseParity(string p) => Enum.TryParse<Parity>(p, true, out var v) ? v : Parity.None;
    /// <summary>
    /// Same pattern: "two" gives StopBits.Two, and unknown text gives StopBits.One.
    /// </summary>
    static StopBits ParseStopBits(string s) => Enum.TryParse<StopBits>(s, true, out var v) ? v : StopBits.One;

    // Address normalization (1-based legacy → 0-based PDU); lower numbers are PDU addresses already
    // Coils:            no legacy prefix tells them apart, so always PDU addresses
    // Discrete Inputs:  10001..    -> 0..
    // Input Registers:  30001..    -> 0..
    // Holding Regs:     40001..    -> 0..
    static ushort NormalizeCoil(uint a) => (ushort)a;
    /// <summary>
    /// Five-digit 1xxxx and six-digit 1xxxxx forms are rebased, so 10_001 becomes 0 and 100_101
    /// becomes 100. Anything else, such as 25, is taken as already 0-based and only cast to ushort.
    /// </summary>
    static ushort NormalizeDiscrete(uint a) => (a is >= 10_001 and < 100_000)
        ? (ushort)(a - 10_001)
        : (a is >= 100_001 and < 1_000_000 ? (ushort)(a - 100_001) : (ushort)a);
    /// <summary>
    /// Same scheme for the 3 prefix: 30_010 becomes 9 and 300_001 becomes 0.
    /// </summary>
    static ushort NormalizeInputReg(uint a) => (a is >= 30_001 and < 100_000)
        ? (ushort)(a - 30_001)
        : (a is >= 300_001 and < 1_000_000 ? (ushort)(a - 300_001) : (ushort)a);
    /// <summary>
    /// Same scheme for the 4 prefix: 40_001 becomes 0 and 400_101 becomes 100. Nothing ties the
    /// prefix to the kind, so 40_001 sent as a discrete input becomes 30_000.
    /// </summary>
    static ushort NormalizeHolding(uint a) => (a is >= 40_001 and < 100_000)
        ? (ushort)(a - 40_001)
        : (a is >= 400_001 and < 1_000_000 ? (ushort)(a - 400_001) : (ushort)a);
}
