/*
 * Immutable records that carry the settings for opening an endpoint: an open payload bundles a
 * mode and unit id with optional listen, connect, serial and initial-data sections, and two value
 * structs describe a block write or read of 16-bit values.
 */
using System.Text.Json;

namespace Galvotra.Modbus.Protocol;

public sealed record ListenConfig(string Host, int Port);
public sealed record ConnectConfig(string Host, int Port);

/// <summary>
/// Parity and StopBits are plain strings, so these records accept any text for them.
/// </summary>
public sealed record SerialConfig(
    string Port,
    int BaudRate,
    int DataBits,
    string Parity,
    string StopBits,
    int ReadTimeout,
    int WriteTimeout
);

public sealed record InitialData(
    bool[]? Coils,
    bool[]? DiscreteInputs,
    ushort[]? HoldingRegisters,
    ushort[]? InputRegisters
);

public sealed record OpenPayload(
    Mode Mode,
    byte UnitId,
    ListenConfig? Listen,
    SerialConfig? Serial,
    InitialData? Data,
    ConnectConfig? Connect
);

/// <summary>Запись блока регистров.</summary>
public readonly record struct RangeWriteUShort(uint Address, ushort[] Values);

/// <summary>Чтение блока регистров.</summary>
public readonly record struct RangeReadUShort(uint Address, ushort Count);
