namespace Galvotra.Modbus.Protocol
{
    /// <summary>
    /// WriteRangeBool
    /// </summary>
    public readonly record struct RangeWriteBool
    (
        uint Address,
        bool[] Values
    );

    /// <summary>
    /// ReadRangeBool
    /// </summary>
    public readonly record struct RangeReadBool
    (
        uint Address,
        ushort Count
    );

    /// <summary>
    /// WriteDataPayload
    /// </summary>
    public sealed record WriteDataPayload
    (
        RangeWriteBool[] Coils,
        RangeWriteBool[] DiscreteInputs,
        RangeWriteUShort[] HoldingRegisters,
        RangeWriteUShort[] InputRegisters
    );

    /// <summary>
    /// ReadRangeRegister 
    /// </summary>
    public sealed record ReadDataPayload
    (
        RangeReadBool[] Coils,
        RangeReadBool[] DiscreteInputs,
        RangeReadUShort[] HoldingRegisters,
        RangeReadUShort[] InputRegisters
    );
}
