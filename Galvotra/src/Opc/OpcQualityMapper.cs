namespace Galvotra.Opc;

/// <summary>
/// Converts OPC UA status codes (32-bit, on the wire) to OPC DA quality values
/// (legacy COM layer above the OPC Foundation .NET stack).
///
/// UA StatusCode layout (as used here):
///   bit 31 - bit 30 : Severity (00 = Good, 01 = Uncertain, 10 = Bad)
///   bit 29 - bit 16 : SubCode (14 bits)
///   bit 15 - bit 0  : Info type, info bits, limit bits, structure/semantics changed flags
///
/// DA quality word layout (as produced here, and as TagStatus and TagQuality read it):
///   bits 15 – 14 : quality (00 = Bad, 01 = Uncertain, 11 = Good)
///   bits 13 – 10 : sub-status (bits 15 – 8 are the DA quality byte without its limit)
///   bits  1 – 0  : limit bits (01 = low, 10 = high, 11 = constant), as in OpcLimitState
///
/// The mapping is one-way and lossy by design: DA has a small fixed set of
/// sub-status values, while UA exposes many more named conditions. Common,
/// well-recognised codes are mapped individually; all other codes fall back
/// to the coarse Good / Uncertain / Bad severity with no sub-status.
/// </summary>
public static class OpcQualityMapper
{
    // DA quality nibble values
    private const ushort DA_QUALITY_BAD       = 0x0000;
    private const ushort DA_QUALITY_UNCERTAIN = 0x4000;
    private const ushort DA_QUALITY_GOOD      = 0xC000;

    // DA sub-status values (subset)
    private const ushort DA_SUB_CONFIG_ERROR     = 0x0400;
    private const ushort DA_SUB_NOT_CONNECTED    = 0x0800;
    private const ushort DA_SUB_DEVICE_FAILURE   = 0x0C00;
    private const ushort DA_SUB_SENSOR_FAILURE   = 0x1000;
    private const ushort DA_SUB_LAST_KNOWN       = 0x1400;
    private const ushort DA_SUB_COMM_FAILURE     = 0x1800;
    private const ushort DA_SUB_OUT_OF_SERVICE   = 0x1C00;
    private const ushort DA_SUB_WAITING_INITIAL  = 0x2000;
    /// <summary>
    /// These Uncertain and Good sub-status values reuse the numbers of Bad ones and are told apart
    /// only by the quality bits OR-ed with them.
    /// </summary>
    private const ushort DA_SUB_LAST_USABLE      = 0x0400;  // Uncertain - lastUsableValue
    private const ushort DA_SUB_SENSOR_NOT_ACCURATE = 0x1000; // Uncertain - sensorNotAccurate
    private const ushort DA_SUB_EGU_EXCEEDED     = 0x1400;    // Uncertain - eu_Exceeded
    private const ushort DA_SUB_SUB_NORMAL       = 0x1800;    // Uncertain - subNormal
    private const ushort DA_SUB_LOCAL_OVERRIDE   = 0x1800;    // Good - localOverride

    // DA limit-bit values (the low two bits)
    private const ushort DA_LIMIT_LOW            = 0x0001;
    private const ushort DA_LIMIT_HIGH           = 0x0002;
    private const ushort DA_LIMIT_CONSTANT       = 0x0003;

    /// <summary>
    /// Only read for GoodClamped (0x00300000); every other branch ignores it.
    /// </summary>
    public enum ClampDirection
    {
        Low,
        High
    }

    /// <summary>
    /// Convert a UA StatusCode to a full 16-bit DA quality word.
    /// </summary>
    public static ushort UaStatusToDaQualityWord(uint uaStatusCode, ClampDirection? clamp = null)
    {
        // Severity is the top 2 bits of the "severity word" (the high 16 bits
        // of the full StatusCode); the remaining 14 bits are the sub-code.
        ushort severityWord = (ushort)(uaStatusCode >> 16);
        // For example, 0x808A0000 (BadNotConnected) gives severity word 0x808A, severity 0x8000
        // and sub-code 0x008A, which maps to 0x0800.
        int severity       = severityWord & 0xC000; // 0x0000 = 00 Good, 0x4000 = 01, 0x8000 = 10
        int subCode        = severityWord & 0x3FFF; // 14-bit subcode within severity

        // Exact, well-known UA codes (severity and sub-code) map to specific DA sub-status values.
        switch (severityWord)
        {
            case 0x0000: return (ushort)(DA_QUALITY_GOOD | 0);
            // GoodClamped: a null clamp gives constant, so 0xC000 | 0x0003 = 0xC003.
            case 0x0030: return (ushort)(DA_QUALITY_GOOD | (clamp == ClampDirection.Low
                            ? DA_LIMIT_LOW
                            : clamp == ClampDirection.High ? DA_LIMIT_HIGH : DA_LIMIT_CONSTANT));
            case 0x0096: return (ushort)(DA_QUALITY_GOOD | DA_SUB_LOCAL_OVERRIDE);

            // Uncertain sub-codes - locked specific DA sub-status to a recognised value.
            // Uncertain/lastUsableValue.
            case 0x4090: return (ushort)(DA_QUALITY_UNCERTAIN | DA_SUB_LAST_USABLE);
            // Uncertain/sensorNotAccurate.
            case 0x4093: return (ushort)(DA_QUALITY_UNCERTAIN | DA_SUB_SENSOR_NOT_ACCURATE);
            // Uncertain/eu_Exceeded.
            case 0x4094: return (ushort)(DA_QUALITY_UNCERTAIN | DA_SUB_EGU_EXCEEDED);
            // Uncertain/subNormal.
            case 0x4095: return (ushort)(DA_QUALITY_UNCERTAIN | DA_SUB_SUB_NORMAL);

            // Bad sub-codes - mapped to the closest DA equivalent.
            case 0x808A: return (ushort)(DA_QUALITY_BAD | DA_SUB_NOT_CONNECTED);      // notConnected
            case 0x808B: return (ushort)(DA_QUALITY_BAD | DA_SUB_DEVICE_FAILURE);     // deviceFailure
            case 0x808C: return (ushort)(DA_QUALITY_BAD | DA_SUB_SENSOR_FAILURE);     // sensorFailure
            case 0x808D: return (ushort)(DA_QUALITY_BAD | DA_SUB_OUT_OF_SERVICE);     // outOfService
            case 0x8005: return (ushort)(DA_QUALITY_BAD | DA_SUB_COMM_FAILURE);       // communicationError
            case 0x8089: return (ushort)(DA_QUALITY_BAD | DA_SUB_CONFIG_ERROR);       // configurationError
            case 0x8032: return (ushort)(DA_QUALITY_BAD | DA_SUB_WAITING_INITIAL);    // waitingForInitialData
        }

        // Fall back to the coarse severity mapping. Every UA code
        // still shows up in the right Good/Uncertain/Bad bucket, even when we
        // don't have a finer DA sub-status for it.
        return (severity, subCode) switch
        {
            (0x0000, _) => DA_QUALITY_GOOD,
            (0x4000, _) => DA_QUALITY_UNCERTAIN,
            (0x8000, _) => DA_QUALITY_BAD,
            _           => DA_QUALITY_UNCERTAIN
        };
    }

    /// <summary>
    /// Convert a UA StatusCode to the 8-bit DA quality byte (what OPC DA `byte` carries).
    /// </summary>
    public static byte UaStatusToDaQualityByte(uint uaStatusCode, ClampDirection? clamp = null)
    {
        // The quality byte is the high byte with the limit in its low two bits: 0xC001 gives 0xC1.
        var word = UaStatusToDaQualityWord(uaStatusCode, clamp);
        return (byte)((word >> 8) | (word & 0x03));
    }

    /// <summary>
    /// Convert a raw 16-bit UA severity word (the high 16 bits of the StatusCode)
    /// to the equivalent 8-bit DA quality byte.
    /// Useful when only the severity is wanted.
    /// </summary>
    public static byte UaStatusToDaQuality(ushort uaStatusWord)
    {
        // This tests only the severity bits and ignores the sub-code, so it never yields a
        // sub-status or limit bits; the reserved severity 11 counts as Uncertain.
        int severity = uaStatusWord & 0xC000;
        return (byte)((severity switch
        {
            0x0000 => DA_QUALITY_GOOD,
            0x4000 => DA_QUALITY_UNCERTAIN,
            0x8000 => DA_QUALITY_BAD,
            _      => DA_QUALITY_UNCERTAIN
        }) >> 8);
    }
}
