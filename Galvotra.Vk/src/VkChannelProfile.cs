/*
 * Holds the settings of one channel of a vibration-monitoring controller and converts them to and
 * from a tab-separated field stream in protocol versions 1 to 3. Parse and ParseSpectrums read
 * fields from a shared array through one cursor passed by ref. Serialize and SerializeSpectrums
 * write the same fields in the same order, so both sides must change together. The stream links to
 * the record through two encodings: a byte that packs direction and sensor number, and negative
 * mount numbers that stand for tachometer and value channels. MakeTags picks a category set by
 * direction and builds each tag address and label from unit, mount, direction and sensor number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Galvotra;
using Galvotra.Tags;

namespace Galvotra.Vk;

/// <summary>Описывает конфигурацию канала контроллера виброконтроля на опоре.</summary>
public record VkChannelProfile(int ChannelNo, int UnitNo = 0, int MountNo = 0, Direction Direction = Direction.Vertical, bool NeedMountNoCorrection = false,
    int SensorNo = 1,
    RmsSource RmsSourceType = RmsSource.Acceleration, uint RmsAvgCount = 8,
    bool IsAlarmEnabled = false,
    short OutAddr = 0, short OutChannelNo = 0,
    float Gain = 1.0f, float Sensitivity = VkChannelProfile.DEFAULT_SENSITIVITY, float Offset = 0,
    float WarnSpeed = 0, float AlarmSpeed = 0, float WarnMove = 0, float AlarmMove = 0,
    uint RmsSpectreFreqIdx = 5, uint RmsSpectreLength = 1600,
    float RmsFreqLo = 10, float RmsFreqHi = 1000, float SpinFreqLo = 40, float SpinFreqHi = 60,
    bool VoltageControl = true, float VelocityScaleUpperLimit = 35,
    float FixedAcceleration = 1.0f, float FixedVelocity = 1.0f, float FixedVelocityLoFreq = 1.0f, float FixedRange = 1.0f
    )
{
    /// <summary>
    /// Shared by all instances; MakeTags uses it to report a direction that has no category set.
    /// </summary>
    static readonly ILogger logger = AppConfig.GetLogger<VkChannelProfile>();

    /// <summary>
    /// Applies only to profiles built through the constructor, because Parse always reads
    /// sensitivity from the stream.
    /// </summary>
    public const int DEFAULT_SENSITIVITY = 750;
    public const int MAX_DIRECT_SPECTRUMS = 5;
    public const int MAX_ENVELOPE_SPECTRUMS = 3;
    /// <summary>
    /// Upper bound for RmsAvgCount in Parse: a larger version 1 value is replaced by 8, and later
    /// versions throw.
    /// </summary>
    public const int MAX_AVGRMS = 32;
    /// <summary>
    /// Parse treats any unit number at or above this as out of range and resets both unit and mount
    /// number to 0.
    /// </summary>
    public const int MAX_AGGREGATES = 160;

    /// <summary>
    /// The sensor field packs two values into one byte: the low 5 bits hold the Direction code and
    /// the next 3 bits hold the zero-based sensor number.
    /// </summary>
    const int SENSOR_TYPE_NBITS = 5;
    /// <summary>
    /// Equals 31 (binary 11111) and selects the Direction bits.
    /// </summary>
    const int SENSOR_TYPE_MASK = (1 << SENSOR_TYPE_NBITS) - 1;
    /// <summary>
    /// Equals 7 shifted left by 5, that is 224, and selects bits 5 to 7. Example: field 37 gives
    /// direction 37 &amp; 31 = 5 and zero-based sensor (37 &amp; 224) &gt;&gt; 5 = 1, which is
    /// stored as SensorNo 2.
    /// </summary>
    const int SENSOR_NO_MASK = ((1 << (8 - SENSOR_TYPE_NBITS)) - 1) << SENSOR_TYPE_NBITS;

    /// <summary>
    /// The three collections start empty, so a profile built without them iterates, hashes and
    /// compares them as zero-length instead of failing on null; Parse never sets Signals.
    /// </summary>
    readonly DirectSpectrumProfile[] directSpectrums = Array.Empty<DirectSpectrumProfile>();
    readonly EnvelopeSpectrumProfile[] envelopeSpectrums = Array.Empty<EnvelopeSpectrumProfile>();
    readonly IReadOnlyList<SignalProfile> signals = Array.Empty<SignalProfile>();

    /// <summary>
    /// Categories that every channel kind gets; each of the four sets below spreads them first, so
    /// every tag list begins with these five.
    /// </summary>
    static readonly TagCategory[] commonCats = [
        TagCategory.Voltage, TagCategory.ErrCode,
        TagCategory.Gain, TagCategory.Sens, TagCategory.Offs
    ];
    /// <summary>
    /// MakeTags chooses among these sets by Direction: vibro has 10 categories, tacho 7, and value
    /// and rotor-bending 8 each.
    /// </summary>
    static readonly TagCategory[] vibroCats = [
        ..commonCats,
        TagCategory.Speed, TagCategory.SpeedLf, TagCategory.Shift, TagCategory.Accel, TagCategory.Range
    ];
    static readonly TagCategory[] tachoCats = [
        ..commonCats,
        TagCategory.Fo, TagCategory.Phase
    ];
    static readonly TagCategory[] valueCats = [
        ..commonCats,
        TagCategory.Val, TagCategory.Fo, TagCategory.Phase
    ];
    static readonly TagCategory[] rotorBendingCats = [
        ..commonCats,
        TagCategory.RotBend, TagCategory.Fo, TagCategory.Phase
    ];

    /// <summary>
    /// Left out of JSON and also out of the custom Equals and GetHashCode, so two profiles that
    /// differ only in channel number compare equal; Parse always leaves it 0.
    /// </summary>
    [JsonIgnore] public int ChannelNo { get; init; } = ChannelNo;
    public int UnitNo { get; init; } = UnitNo;
    public int MountNo { get; init; } = MountNo;
    public Direction Direction { get; init; } = Direction;
    /// <summary>
    /// True when the stream gave a mount number of -1 or -2. MountNo then holds 1 and Direction
    /// carries the real channel kind, and Serialize turns them back into the negative code.
    /// </summary>
    public bool NeedMountNoCorrection { get; init; } = NeedMountNoCorrection;
    /// <summary>
    /// One-based here but stored zero-based in bits 5 to 7 of the sensor field, so only values 1 to
    /// 8 come back unchanged from a round trip.
    /// </summary>
    public int SensorNo { get; init; } = SensorNo;
    public RmsSource RmsSourceType { get; init; } = RmsSourceType;
    public uint RmsAvgCount { get; init; } = RmsAvgCount;
    public bool IsAlarmEnabled { get; init; } = IsAlarmEnabled;
    public short OutAddr { get; init; } = OutAddr;
    public short OutChannelNo { get; init; } = OutChannelNo;
    public float Gain { get; init; } = Gain;
    public float Sensitivity { get; init; } = Sensitivity;
    public float Offset { get; init; } = Offset;
    public float WarnSpeed { get; init; } = WarnSpeed;
    public float AlarmSpeed { get; init; } = AlarmSpeed;
    public float WarnMove { get; init; } = WarnMove;
    public float AlarmMove { get; init; } = AlarmMove;
    public uint RmsSpectreFreqIdx { get; init; } = RmsSpectreFreqIdx;
    public uint RmsSpectreLength { get; init; } = RmsSpectreLength;
    public float RmsFreqLo { get; init; } = RmsFreqLo;
    public float RmsFreqHi { get; init; } = RmsFreqHi;
    /// <summary>
    /// Has no field in the stream: Parse always sets 40 and 60, and Serialize writes neither bound.
    /// </summary>
    public float SpinFreqLo { get; init; } = SpinFreqLo;
    public float SpinFreqHi { get; init; } = SpinFreqHi;
    /// <summary>
    /// Serialize writes 1 or 0; Parse reads the field as a number and treats any nonzero value as
    /// true.
    /// </summary>
    public bool VoltageControl { get; init; } = VoltageControl;
    public float VelocityScaleUpperLimit { get; init; } = VelocityScaleUpperLimit;
    public float FixedAcceleration { get; init; } = FixedAcceleration;
    public float FixedVelocity { get; init; } = FixedVelocity;
    public float FixedVelocityLoFreq { get; init; } = FixedVelocityLoFreq;
    public float FixedRange { get; init; } = FixedRange;
    /// <summary>
    /// The init accessors write the readonly backing fields, so these arrays can be set only in an
    /// object initializer, such as the one at the end of Parse.
    /// </summary>
    public DirectSpectrumProfile[] DirectSpectrums { get => directSpectrums; init => directSpectrums = value; }
    public EnvelopeSpectrumProfile[] EnvelopeSpectrums { get => envelopeSpectrums; init => envelopeSpectrums = value; }
    public IReadOnlyList<SignalProfile> Signals { get => signals; init => signals = value; }

    // для построения идентификаторов тэгов (адреса тэгов):
    string SensorNoSuffix => SensorNo == 1 ? "" : (' ' + SensorNo.ToString());
    /// <summary>
    /// A subtag category adds its code in brackets to the address, and SubtagLabel adds its display
    /// label the same way; other categories add nothing.
    /// </summary>
    static string SubtagSuffix(TagCategory subcat) => subcat.IsSubtag ? $" [{subcat.Code}]" : "";
    static string SubtagLabel(TagCategory subcat) => subcat.IsSubtag ? $" [{subcat.Label}]" : "";

    /// <summary>
    /// For the three vibro directions only, the direction code follows the mount. Example: unit 3,
    /// mount 2, Horizontal, SensorNo 2 and a non-subtag category with code C give "U3 2 h C 2"; a
    /// Tachometer channel with the same numbers gives "U3 2 C 2".
    /// </summary>
    internal string GetTagAddr(TagCategory tagCategory) => IsVibro
        ? $"U{UnitNo} {MountNo} {DirectionTagCode} {tagCategory.Code}{SensorNoSuffix}{SubtagSuffix(tagCategory)}"
        : $"U{UnitNo} {MountNo} {tagCategory.Code}{SensorNoSuffix}{SubtagSuffix(tagCategory)}"
        ;
    /// <summary>
    /// Same layout as GetTagAddr, with Cyrillic prefixes, the display direction code and the
    /// category label; unit 3, mount 2, Horizontal gives a label that starts "А3 Оп2 Г".
    /// </summary>
    internal string GetTagLabel(TagCategory tagCategory) => IsVibro
        ? $"А{UnitNo} Оп{MountNo} {DirectionTagDisplayCode} {tagCategory.Label}{SensorNoSuffix}{SubtagLabel(tagCategory)}"
        : $"А{UnitNo} Оп{MountNo} {tagCategory.Label}{SensorNoSuffix}{SubtagLabel(tagCategory)}"
        ;

#region Equality & HashCode

    /// <summary>
    /// Compares every scalar setting except ChannelNo, then the three collections, first by count
    /// and then element by element in order. The same spectrums in a different order therefore make
    /// two profiles unequal.
    /// </summary>
    public virtual bool Equals(VkChannelProfile? other)
    {
        if (other is null)
            return false;

        if (AlarmMove != other.AlarmMove)
            return false;
        if (AlarmSpeed != other.AlarmSpeed)
            return false;
        if (Direction != other.Direction)
            return false;
        if (FixedAcceleration != other.FixedAcceleration)
            return false;
        if (FixedRange != other.FixedRange)
            return false;
        if (FixedVelocity != other.FixedVelocity)
            return false;
        if (FixedVelocityLoFreq != other.FixedVelocityLoFreq)
            return false;
        if (Gain != other.Gain)
            return false;
        if (IsAlarmEnabled != other.IsAlarmEnabled)
            return false;
        if (MountNo != other.MountNo)
            return false;
        if (NeedMountNoCorrection != other.NeedMountNoCorrection)
            return false;
        if (Offset != other.Offset)
            return false;
        if (OutAddr != other.OutAddr)
            return false;
        if (OutChannelNo != other.OutChannelNo)
            return false;
        if (RmsAvgCount != other.RmsAvgCount)
            return false;
        if (RmsFreqHi != other.RmsFreqHi)
            return false;
        if (RmsFreqLo != other.RmsFreqLo)
            return false;
        if (RmsSourceType != other.RmsSourceType)
            return false;
        if (RmsSpectreFreqIdx != other.RmsSpectreFreqIdx)
            return false;
        if (RmsSpectreLength != other.RmsSpectreLength)
            return false;
        if (Sensitivity != other.Sensitivity)
            return false;
        if (SensorNo != other.SensorNo)
            return false;
        if (SpinFreqHi != other.SpinFreqHi)
            return false;
        if (SpinFreqLo != other.SpinFreqLo)
            return false;
        if (UnitNo != other.UnitNo)
            return false;
        if (VelocityScaleUpperLimit != other.VelocityScaleUpperLimit)
            return false;
        if (VoltageControl != other.VoltageControl)
            return false;
        if (WarnMove != other.WarnMove)
            return false;
        if (WarnSpeed != other.WarnSpeed)
            return false;
        if (Signals.Count != other.Signals.Count)
            return false;
        if (DirectSpectrums.Length != other.DirectSpectrums.Length)
            return false;
        if (EnvelopeSpectrums.Length != other.EnvelopeSpectrums.Length)
            return false;

        // An exception thrown by a signal's Equals counts as a mismatch and does not propagate.
        for (var i = 0; i < Signals.Count; i++)
        {
            try
            {
                if (!Signals[i].Equals(other.Signals[i]))
                    return false;
            }
            catch
            {
                return false;
            }
        }
        for (var i = 0; i < DirectSpectrums.Length; i++)
        {
            if (!DirectSpectrums[i].Equals(other.DirectSpectrums[i]))
                return false;
        }
        for (var i = 0; i < EnvelopeSpectrums.Length; i++)
        {
            if (!EnvelopeSpectrums[i].Equals(other.EnvelopeSpectrums[i]))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Hashes the same fields that Equals compares. Because HashCode.Combine takes at most eight
    /// values, each later call folds the previous result together with seven more. Collection items
    /// are folded in order, which matches the order-sensitive Equals.
    /// </summary>
    public override int GetHashCode()
    {
        var ret = HashCode.Combine(AlarmMove, AlarmSpeed, Direction, FixedAcceleration, FixedRange, FixedVelocity, FixedVelocityLoFreq, Gain);
        ret = HashCode.Combine(ret, IsAlarmEnabled, MountNo, NeedMountNoCorrection, Offset, OutAddr, OutChannelNo, RmsAvgCount);
        ret = HashCode.Combine(ret, RmsFreqHi, RmsFreqLo, RmsSourceType, RmsSpectreFreqIdx, RmsSpectreLength, Sensitivity, SensorNo);
        ret = HashCode.Combine(ret, SpinFreqHi, SpinFreqLo, UnitNo, VelocityScaleUpperLimit, VoltageControl, WarnMove, WarnSpeed);
        foreach (SignalProfile sig in Signals)
        {
            ret = HashCode.Combine(ret, sig);
        }
        foreach (DirectSpectrumProfile directSpectrum in DirectSpectrums)
        {
            ret = HashCode.Combine(ret, directSpectrum);
        }
        foreach (EnvelopeSpectrumProfile envelopeSpectrum in EnvelopeSpectrums)
        {
            ret = HashCode.Combine(ret, envelopeSpectrum);
        }
        return ret;
    }
#endregion

    /// <summary>
    /// Only the three axis directions count as vibration channels; this choice selects the address
    /// and label layout.
    /// </summary>
    public bool IsVibro => Direction switch
    {
        Direction.Vertical => true,
        Direction.Horizontal => true,
        Direction.Axial => true,
        _ => false,
    };

    /// <summary>
    /// GetTagAddr uses this only when IsVibro is true, so from there only v, h or a is reached.
    /// </summary>
    internal string DirectionTagCode => this.Direction switch
    {
        Direction.Vertical => "v",
        Direction.Horizontal => "h",
        Direction.Axial => "a",
        Direction.IndicatorRot => "as",
        Direction.Tachometer => "tax",
        _ => "_"
    };

    /// <summary>
    /// Display counterpart of DirectionTagCode, used by GetTagLabel under the same IsVibro
    /// condition.
    /// </summary>
    internal string DirectionTagDisplayCode => this.Direction switch
    {
        Direction.Vertical => "В",
        Direction.Horizontal => "Г",
        Direction.Axial => "О",
        Direction.IndicatorRot => "С",
        Direction.Tachometer => "Т",
        _ => "V"
    };

    /// <summary>
    /// Reads one channel starting at curFieldIdx and leaves the index just past the last field
    /// consumed, spectrums included, so the caller can read the next channel from the same array.
    /// The layout is unit, mount, sensor byte and RMS average count; then seven RMS fields from
    /// version 2; then nine fields ending with sensitivity; then offset from version 2 and four
    /// fixed values from version 3. That makes 13, 21 or 25 fields before the spectrums.
    /// </summary>
    internal static VkChannelProfile Parse(Span<string> fields, int version, int sampleRate, ref int curFieldIdx)
    {
        var formatProvider = VkProfile.ParseCulture;
        // Every field is parsed with VkProfile.ParseCulture. A field that is missing or fails to
        // parse throws and leaves curFieldIdx partly advanced.
        int unitNo = int.Parse(fields[curFieldIdx++], formatProvider);
        int mountNo = int.Parse(fields[curFieldIdx++], formatProvider);
        var tempSensorType = int.Parse(fields[curFieldIdx++], formatProvider);
        // Splits the packed byte with the masks above; sensorNo is zero-based here and gets 1
        // added when the record is built.
        var sensorType = (Direction)(tempSensorType & SENSOR_TYPE_MASK);
        var sensorNo = (tempSensorType & SENSOR_NO_MASK) >> SENSOR_TYPE_NBITS;
        uint rmsAvgCount = uint.Parse(fields[curFieldIdx++], formatProvider);

        // parse v2 extended:
        var rmsSourceType = (RmsSource)(version >= 2 ? int.Parse(fields[curFieldIdx++], formatProvider) : 0);
        var rmsFreqLo = version >= 2 ? float.Parse(fields[curFieldIdx++], formatProvider) : 10;
        var rmsFreqHi = version >= 2 ? float.Parse(fields[curFieldIdx++], formatProvider) : 1000;
        uint rmsSpectreFreqIdx = version >= 2 ? uint.Parse(fields[curFieldIdx++], formatProvider) : 5;
        uint rmsSpectreLength = version >= 2 ? uint.Parse(fields[curFieldIdx++], formatProvider) : 1600;
        // The voltage flag arrives as a number and becomes true for any nonzero value; without
        // version 2 it defaults to true.
        var voltageControl = (version >= 2 ? float.Parse(fields[curFieldIdx++], formatProvider) : 1) != 0;
        var velocityScaleUpperLimit = version >= 2 ? float.Parse(fields[curFieldIdx++], formatProvider) : 35;

        // parse v1:
        short inOutPort = short.Parse(fields[curFieldIdx++], formatProvider);
        short inOutCh = short.Parse(fields[curFieldIdx++], formatProvider);
        var warnLevel = float.Parse(fields[curFieldIdx++], formatProvider);
        var alarmLevel = float.Parse(fields[curFieldIdx++], formatProvider);
        var warnMove = float.Parse(fields[curFieldIdx++], formatProvider);
        var alarmMove = float.Parse(fields[curFieldIdx++], formatProvider);
        var isAlarmEnabled = int.Parse(fields[curFieldIdx++], formatProvider) != 0;
        var gain = float.Parse(fields[curFieldIdx++], formatProvider);
        var sensitivity = float.Parse(fields[curFieldIdx++], formatProvider); // PUZ always parses the Sens field otherwise we'll misalign the entire radio fields stream
        // Offset is read after sensitivity, so this is the one version 2 field that is not in the
        // block after the RMS average count.
        var offset = version >= 2 ? float.Parse(fields[curFieldIdx++], formatProvider) : 0;

        // parse v3:
        var fixedAcceleration = version >= 3 ? float.Parse(fields[curFieldIdx++], formatProvider) : 1;
        var fixedVelocity = version >= 3 ? float.Parse(fields[curFieldIdx++], formatProvider) : 1;
        var fixedVelocityLoFreq = version >= 3 ? float.Parse(fields[curFieldIdx++], formatProvider) : 1;
        var fixedRange = version >= 3 ? float.Parse(fields[curFieldIdx++], formatProvider) : 1;

        // Both unit and mount reset to 0, and mount 0 then takes the non-negative path below.
        if (unitNo >= MAX_AGGREGATES)
        {
            unitNo = 0;
            mountNo = 0;
        }

        // convert -1/-2 mountNo into -2/1 bool+mountNo pair:
        bool needMountNoCorrection;
        int resMountNo;
        // Negative mount numbers are channel-kind codes, not mounts. -2 makes a tachometer and -1
        // a value channel, both replacing the packed direction, setting mount 1 and setting the
        // flag; any other negative value throws. Example: mount -2 with sensor byte 0 yields
        // Direction Tachometer, MountNo 1 and NeedMountNoCorrection true.
        if (mountNo < 0)
        {
            if (mountNo == -2)
            {
                needMountNoCorrection = true;
                sensorType = Direction.Tachometer;
                resMountNo = 1; // to be corrected upon main API traffic readout
            }
            else if (mountNo == -1)
            {
                needMountNoCorrection = true;
                sensorType = Direction.Value;
                resMountNo = 1; // to be corrected upon main API traffic readout
            }
            else
                throw new ArgumentException($"Недопустимый тип канала (номер опоры): {mountNo}");
        }
        else
        {
            needMountNoCorrection = false;
            resMountNo = mountNo;
        }

        // A count of 40 becomes 8 under version 1 and throws under version 2 or 3.
        if (rmsAvgCount > MAX_AVGRMS)
        {
            if (version == 1)
                rmsAvgCount = 8;
            else
                throw new ArgumentException($"Количество усреднений СКЗ {rmsAvgCount} больше {MAX_AVGRMS}");
        }

        // The stream has no field for the spin band, so it always takes these values.
        var spinFreqLo = 40;
        var spinFreqHi = 60;

        // Spectrum fields follow the channel fields directly and advance the same cursor.
        var (directSpectrums, envelopeSpectrums) = ParseSpectrums(fields, sampleRate, ref curFieldIdx);

        // ChannelNo is passed as 0. The spectrum arrays are not constructor parameters, so the
        // initializer sets them.
        return new VkChannelProfile(0, unitNo, resMountNo, sensorType, needMountNoCorrection, sensorNo + 1,
            rmsSourceType, rmsAvgCount, isAlarmEnabled,
            inOutPort, inOutCh,
            gain, sensitivity, offset, warnLevel, alarmLevel, warnMove, alarmMove,
            rmsSpectreFreqIdx, rmsSpectreLength, rmsFreqLo, rmsFreqHi, spinFreqLo, spinFreqHi,
            voltageControl, velocityScaleUpperLimit,
            fixedAcceleration, fixedVelocity, fixedVelocityLoFreq, fixedRange
        )
        {
            DirectSpectrums = directSpectrums,
            EnvelopeSpectrums = envelopeSpectrums
        };
    }

    /// <summary>
    /// Reads two counts, then four fields for each direct spectrum (handle, frequency index,
    /// length, average count) and five for each envelope spectrum (the same plus filter frequency).
    /// Example: counts 2 and 1 consume 2 + 2×4 + 1×5 = 15 fields. The arrays are sized from the
    /// counts before any of their fields are read.
    /// </summary>
    internal static (DirectSpectrumProfile[], EnvelopeSpectrumProfile[]) ParseSpectrums(ReadOnlySpan<string> fields, int sampleRate, ref int curFieldIdx)
    {
        uint directSpectrumCount = uint.Parse(fields[curFieldIdx++], VkProfile.ParseCulture);
        uint envelopeSpectrumCount = uint.Parse(fields[curFieldIdx++], VkProfile.ParseCulture);

        var directSpectrums = new DirectSpectrumProfile[directSpectrumCount];
        for (uint spcIdx = 0; spcIdx < directSpectrumCount; spcIdx++)
        {
            var cs_id = int.Parse(fields[curFieldIdx++], VkProfile.ParseCulture);
            var freqIdx = int.Parse(fields[curFieldIdx++], VkProfile.ParseCulture);
            // The stream holds an index into the frequency table for sampleRate, turned here into
            // the frequency itself; SerializeSpectrums converts it back with GetFreqIdx for the
            // same rate.
            var frequency = AcousticProfile.FrequenciesFor[sampleRate][freqIdx];
            var spcLength = int.Parse(fields[curFieldIdx++], VkProfile.ParseCulture);
            var spcAvgCount = int.Parse(fields[curFieldIdx++], VkProfile.ParseCulture);
            directSpectrums[spcIdx] = new (cs_id, frequency, spcLength, spcAvgCount);
        }

        var envelopeSpectrums = new EnvelopeSpectrumProfile[envelopeSpectrumCount];
        for (uint spcIdx = 0; spcIdx < envelopeSpectrumCount; spcIdx++)
        {
            var cs_id = int.Parse(fields[curFieldIdx++], VkProfile.ParseCulture);
            var freqIdx = int.Parse(fields[curFieldIdx++], VkProfile.ParseCulture);
            var frequency = AcousticProfile.FrequenciesFor[sampleRate][freqIdx];
            var spcLength = int.Parse(fields[curFieldIdx++], VkProfile.ParseCulture);
            var spcAvgCount = int.Parse(fields[curFieldIdx++], VkProfile.ParseCulture);
            var filterFreq = int.Parse(fields[curFieldIdx++], VkProfile.ParseCulture);
            envelopeSpectrums[spcIdx] = new (cs_id, frequency, spcLength, spcAvgCount, filterFreq);
        }
        return (directSpectrums, envelopeSpectrums);
    }

    /// <summary>
    /// Writes the fields in the order Parse reads them, each preceded by a tab, so the output is
    /// appended to whatever the writer already holds and ends without a separator. A version
    /// outside 1 to 3 throws before anything is written.
    /// </summary>
    internal void Serialize(TextWriter writer, int version, int sampleRate)
    {
        if (version <= 0 || version > 3)
            throw new ArgumentOutOfRangeException(nameof(version), version, "unsupported serialization protocol version");
        const char sep = '\t';

        writer.Write(sep);
        writer.Write(UnitNo);

        int resMountNo;
        int sensorType;
        // Reverses the Parse mapping: a flagged Tachometer writes mount -2 and a flagged Value
        // writes -1. The packed direction is set to Vertical because Parse replaces it from the
        // mount code; other flagged directions write MountNo unchanged.
        if (NeedMountNoCorrection)
        {
            resMountNo = this.Direction switch
            {
                Direction.Value => -1,
                Direction.Tachometer => -2,
                _ => MountNo
            };
            sensorType = (int)Direction.Vertical;
        }
        else
        {
            resMountNo = MountNo;
            sensorType = (int)Direction;
        }

        // Puts the zero-based sensor number back into bits 5 to 7; SensorNo 2 adds 1 << 5 = 32 to
        // the direction code.
        sensorType |= (SensorNo - 1) << SENSOR_TYPE_NBITS;

        writer.Write(sep);
        writer.Write(resMountNo);
        writer.Write(sep);
        writer.Write(sensorType);
        writer.Write(sep);
        writer.Write(RmsAvgCount);

        // The version-gated blocks sit at the positions Parse expects; version 1 output leaves
        // them out, and Parse then fills in the defaults.
        if (version >= 2)
        {
            writer.Write(sep);
            writer.Write((int)RmsSourceType);
            writer.Write(sep);
            writer.Write(RmsFreqLo);
            writer.Write(sep);
            writer.Write(RmsFreqHi);
            writer.Write(sep);
            writer.Write(RmsSpectreFreqIdx);
            writer.Write(sep);
            writer.Write(RmsSpectreLength);
            writer.Write(sep);
            writer.Write(VoltageControl ? 1 : 0);
            writer.Write(sep);
            writer.Write(VelocityScaleUpperLimit);
        }

        writer.Write(sep);
        writer.Write(OutAddr);
        writer.Write(sep);
        writer.Write(OutChannelNo);
        writer.Write(sep);
        writer.Write(WarnSpeed);
        writer.Write(sep);
        writer.Write(AlarmSpeed);
        writer.Write(sep);
        writer.Write(WarnMove);
        writer.Write(sep);
        writer.Write(AlarmMove);
        writer.Write(sep);
        writer.Write(IsAlarmEnabled ? 1 : 0);
        writer.Write(sep);
        writer.Write(Gain);
        writer.Write(sep);
        writer.Write(Sensitivity);
        // As in Parse, offset comes right after sensitivity and not in the version 2 block above.
        if (version >= 2)
        {
            writer.Write(sep);
            writer.Write(Offset);
        }

        if (version >= 3)
        {
            writer.Write(sep);
            writer.Write(FixedAcceleration);
            writer.Write(sep);
            writer.Write(FixedVelocity);
            writer.Write(sep);
            writer.Write(FixedVelocityLoFreq);
            writer.Write(sep);
            writer.Write(FixedRange);
        }

        SerializeSpectrums(writer, version, sampleRate);
    }

    /// <summary>
    /// Writes the two counts and then each spectrum's fields in the layout ParseSpectrums reads.
    /// The version argument is not used, so the spectrum layout is the same in every version.
    /// </summary>
    internal void SerializeSpectrums(TextWriter writer, int version, int sampleRate)
    {
        // parse/serialize spectrums
        writer.Write('\t');
        writer.Write(DirectSpectrums.Length);
        writer.Write('\t');
        writer.Write(EnvelopeSpectrums.Length);
        foreach (var spectrum in DirectSpectrums)
        {
            writer.Write('\t');
            writer.Write(spectrum.Handle);
            writer.Write('\t');
            writer.Write(spectrum.GetFreqIdx(sampleRate));
            writer.Write('\t');
            writer.Write(spectrum.Length);
            writer.Write('\t');
            writer.Write(spectrum.AvgCount);
        }
        foreach (var spectrum in EnvelopeSpectrums)
        {
            writer.Write('\t');
            writer.Write(spectrum.Handle);
            writer.Write('\t');
            writer.Write(spectrum.GetFreqIdx(sampleRate));
            writer.Write('\t');
            writer.Write(spectrum.Length);
            writer.Write('\t');
            writer.Write(spectrum.AvgCount);
            writer.Write('\t');
            writer.Write(spectrum.FilterFreq);
        }
    }

    /// <summary>
    /// An unknown direction logs a warning and returns no tags; Signals takes no part in the tag
    /// set.
    /// </summary>
    public IEnumerable<MainTag> MakeTags(DeviceDriver dev)
    {
        IEnumerable<TagCategory> cats;
        switch (Direction)
        {
            case Direction.Vertical or Direction.Axial or Direction.Horizontal:
                cats = vibroCats;
                break;
            case Direction.Tachometer:
                cats = tachoCats;
                break;
            case Direction.Value:
                cats = valueCats;
                break;
            case Direction.IndicatorRot:
                cats = rotorBendingCats;
                break;
            default:
                logger.LogWarning("Unknown sensor type '{dir}', no tags generated for channel {chan}", Direction, ChannelNo);
                return Array.Empty<MainTag>();
        }

        // Select is lazy: GetOrCreateMainTag runs only when the result is enumerated, and it runs
        // again on each enumeration.
        return cats.Select(cat => dev.GetOrCreateMainTag(GetTagAddr(cat), cat, GetTagLabel(cat)));
    }

    /// <summary>
    /// Replaces the record-generated member printing used by ToString and adds the computed IsVibro
    /// after the stored properties. EnsureSufficientExecutionStack throws
    /// InsufficientExecutionStackException when the stack runs low during nested printing.
    /// </summary>
    protected virtual bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();

        builder.Append("ChannelNo = ");
        builder.Append(this.ChannelNo.ToString());
        builder.Append(", UnitNo = ");
        builder.Append(this.UnitNo.ToString());
        builder.Append(", MountNo = ");
        builder.Append(this.MountNo.ToString());
        builder.Append(", Direction = ");
        builder.Append(this.Direction.ToString());
        builder.Append(", NeedMountNoCorrection = ");
        builder.Append(this.NeedMountNoCorrection.ToString());
        builder.Append(", SensorNo = ");
        builder.Append(this.SensorNo.ToString());
        builder.Append(", RmsSourceType = ");
        builder.Append(this.RmsSourceType.ToString());
        builder.Append(", RmsAvgCount = ");
        builder.Append(this.RmsAvgCount.ToString());
        builder.Append(", IsAlarmEnabled = ");
        builder.Append(this.IsAlarmEnabled.ToString());
        builder.Append(", OutAddr = ");
        builder.Append(this.OutAddr.ToString());
        builder.Append(", OutChannelNo = ");
        builder.Append(this.OutChannelNo.ToString());
        builder.Append(", Gain = ");
        builder.Append(this.Gain.ToString());
        builder.Append(", Sensitivity = ");
        builder.Append(this.Sensitivity.ToString());
        builder.Append(", Offset = ");
        builder.Append(this.Offset.ToString());
        builder.Append(", WarnSpeed = ");
        builder.Append(this.WarnSpeed.ToString());
        builder.Append(", AlarmSpeed = ");
        builder.Append(this.AlarmSpeed.ToString());
        builder.Append(", WarnMove = ");
        builder.Append(this.WarnMove.ToString());
        builder.Append(", AlarmMove = ");
        builder.Append(this.AlarmMove.ToString());
        builder.Append(", RmsSpectreFreqIdx = ");
        builder.Append(this.RmsSpectreFreqIdx.ToString());
        builder.Append(", RmsSpectreLength = ");
        builder.Append(this.RmsSpectreLength.ToString());
        builder.Append(", RmsFreqLo = ");
        builder.Append(this.RmsFreqLo.ToString());
        builder.Append(", RmsFreqHi = ");
        builder.Append(this.RmsFreqHi.ToString());
        builder.Append(", SpinFreqLo = ");
        builder.Append(this.SpinFreqLo.ToString());
        builder.Append(", SpinFreqHi = ");
        builder.Append(this.SpinFreqHi.ToString());
        builder.Append(", VoltageControl = ");
        builder.Append(this.VoltageControl.ToString());
        builder.Append(", VelocityScaleUpperLimit = ");
        builder.Append(this.VelocityScaleUpperLimit.ToString());
        builder.Append(", FixedAcceleration = ");
        builder.Append(this.FixedAcceleration.ToString());
        builder.Append(", FixedVelocity = ");
        builder.Append(this.FixedVelocity.ToString());
        builder.Append(", FixedVelocityLoFreq = ");
        builder.Append(this.FixedVelocityLoFreq.ToString());
        builder.Append(", FixedRange = ");
        builder.Append(this.FixedRange.ToString());
        builder.Append(", DirectSpectrums = ");
        // The collections are appended as objects through their own ToString, not item by item.
        builder.Append(this.DirectSpectrums);
        builder.Append(", EnvelopeSpectrums = ");
        builder.Append(this.EnvelopeSpectrums);
        builder.Append(", Signals = ");
        builder.Append(this.Signals);
        builder.Append(", IsVibro = ");
        builder.Append(this.IsVibro.ToString());
        return true;
    }
#nullable restore
}
