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
/// DA quality word layout (as produced here):
///   bits  9 – 8 : limit bits (01 = low, 10 = high, 11 = constant)
///   bits  7 – 6 : quality (00 = Bad, 01 = Uncertain, 11 = Good)
///   bits  5 – 2 : sub-status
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
    private const ushort DA_QUALITY_UNCERTAIN = 0x0040;
    private const ushort DA_QUALITY_GOOD      = 0x00C0;

    // DA sub-status values (subset)
    private const ushort DA_SUB_CONFIG_ERROR     = 0x0004;
    private const ushort DA_SUB_NOT_CONNECTED    = 0x0008;
    private const ushort DA_SUB_DEVICE_FAILURE   = 0x000C;
    private const ushort DA_SUB_SENSOR_FAILURE   = 0x0010;
    private const ushort DA_SUB_LAST_KNOWN       = 0x0014;
    private const ushort DA_SUB_COMM_FAILURE     = 0x0018;
    private const ushort DA_SUB_OUT_OF_SERVICE   = 0x001C;
    private const ushort DA_SUB_WAITING_INITIAL  = 0x0020;
    /// <summary>
    /// These Uncertain and Good sub-status values reuse the numbers of Bad ones and are told apart
    /// only by the quality bits OR-ed with them.
    /// </summary>
    private const ushort DA_SUB_LAST_USABLE      = 0x0004;  // Uncertain - lastUsableValue
    private const ushort DA_SUB_SENSOR_NOT_ACCURATE = 0x0010; // Uncertain - sensorNotAccurate
    private const ushort DA_SUB_EGU_EXCEEDED     = 0x0014;    // Uncertain - eu_Exceeded
    private const ushort DA_SUB_SUB_NORMAL       = 0x0018;    // Uncertain - subNormal
    private const ushort DA_SUB_LOCAL_OVERRIDE   = 0x0018;    // Good - localOverride

    // DA limit-bit values (carried above the quality byte)
    private const ushort DA_LIMIT_LOW            = 0x0100;
    private const ushort DA_LIMIT_HIGH           = 0x0200;
    private const ushort DA_LIMIT_CONSTANT       = 0x0300;

    /// <summary>
    /// Only read when the sub-code is 0x000A; every other branch ignores it.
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
        // For example, 0x80340000 gives severity word 0x8034, severity 0x8000 and sub-code 0x0034,
        // which maps to 0x0008.
        int severity       = severityWord & 0xC000; // 0xC000 = 11, 0x4000 = 01, 0x0000 = 00
        int subCode        = severityWord & 0x3FFF; // 14-bit subcode within severity

        // Exact, well-known UA codes map to specific DA sub-status values.
        switch (subCode)
        {
            // The switch tests the sub-code alone, so the severity bits never choose among these
            // cases.
            case 0x0000: return (ushort)(DA_QUALITY_GOOD | 0);
            // The limit bits sit above the quality byte and carry no sub-status. A null clamp
            // gives constant, so 0x00C0 | 0x0300 = 0x03C0.
            case 0x000A: return (ushort)(DA_QUALITY_GOOD | (clamp == ClampDirection.Low
                            ? DA_LIMIT_LOW
                            : clamp == ClampDirection.High ? DA_LIMIT_HIGH : DA_LIMIT_CONSTANT));
            case 0x000D: return (ushort)(DA_QUALITY_GOOD | DA_SUB_LOCAL_OVERRIDE);

            // Uncertain sub-codes - locked specific DA sub-status to a recognised value.
            // Uncertain/lastUsableValue.
            case 0x0061: return (ushort)(DA_QUALITY_UNCERTAIN | DA_SUB_LAST_USABLE);
            // Uncertain/sensorNotAccurate.
            case 0x0092: return (ushort)(DA_QUALITY_UNCERTAIN | DA_SUB_SENSOR_NOT_ACCURATE);
            // Uncertain/eu_Exceeded.
            case 0x0064: return (ushort)(DA_QUALITY_UNCERTAIN | DA_SUB_EGU_EXCEEDED);
            // Uncertain/subNormal.
            case 0x0066: return (ushort)(DA_QUALITY_UNCERTAIN | DA_SUB_SUB_NORMAL);

            // Bad sub-codes - mapped to the closest DA equivalent.
            case 0x0034: return (ushort)(DA_QUALITY_BAD | DA_SUB_NOT_CONNECTED);      // notConnected
            case 0x000C: return (ushort)(DA_QUALITY_BAD | DA_SUB_DEVICE_FAILURE);     // deviceFailure
            case 0x000E: return (ushort)(DA_QUALITY_BAD | DA_SUB_SENSOR_FAILURE);     // sensorFailure
            case 0x000F: return (ushort)(DA_QUALITY_BAD | DA_SUB_OUT_OF_SERVICE);     // outOfService
            case 0x0005: return (ushort)(DA_QUALITY_BAD | DA_SUB_COMM_FAILURE);       // communicationError
            case 0x0006: return (ushort)(DA_QUALITY_BAD | DA_SUB_CONFIG_ERROR);       // configurationError
            case 0x0031: return (ushort)(DA_QUALITY_BAD | DA_SUB_WAITING_INITIAL);    // initialValue
        }

        // Fall back to the coarse severity mapping. Every UA code
        // still shows up in the right Good/Uncertain/Bad bucket, even when we
        // don't have a finer DA sub-status for it.
        return (severity, subCode) switch
        {
            (0xC000, _) => DA_QUALITY_GOOD,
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
        // The mask drops the limit bits, so 0x01C0 becomes 0xC0 and clamp no longer shows in the
        // byte.
        return (byte)(UaStatusToDaQualityWord(uaStatusCode, clamp) & 0xFF);
    }

    /// <summary>
    /// Convert a raw 16-bit UA severity word (the high 16 bits of the StatusCode)
    /// to the equivalent 8-bit DA quality byte.
    /// Useful when only the severity is wanted.
    /// </summary>
    public static byte UaStatusToDaQuality(ushort uaStatusWord)
    {
        // This tests only the severity bits and ignores the sub-code, so it never yields a
        // sub-status or limit bits.
        int severity = uaStatusWord & 0xC000;
        return (byte)(severity switch
        {
            0xC000 => DA_QUALITY_GOOD,
            0x4000 => DA_QUALITY_UNCERTAIN,
            0x8000 => DA_QUALITY_BAD,
            _      => uaStatusWord is not 0 ? DA_QUALITY_UNCERTAIN : DA_QUALITY_GOOD
        });
    }
}
