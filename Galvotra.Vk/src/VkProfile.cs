/*
 * Holds a device channel configuration and converts it to and from a tab-separated text form that
 * is prefixed by a two-byte little-endian size. HasWholeProfile tells a receiver when enough bytes
 * have arrived. TryParse then checks the CRC16, reads the header and hands each channel's fields
 * to VkChannelProfile.Parse. Serialize writes the same layout back for a chosen version, and
 * BuildAvailableTags turns the channels plus fixed device values into tags.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Galvotra.Vk;

public record class VkProfile(
    VkParameters Parameters,
    int Version = 1,
    bool IsInDiagMode = false,
    int SkipPoints = 0,
    short Rs485ModuleIndex = 0,
    int SampleRate = VkProfile.DEFAULT_SAMPLE_RATE
) : IDeviceProfile
{
    public const int MAX_CHANNELS = 160;
    public const int DEFAULT_SAMPLE_RATE = 25600;
    private const byte EOD_MARKER_CODE = 0x55;
    private const int EOD_MARKER_SIZE = 8;
    private static readonly ILogger logger = AppConfig.GetLogger<VkProfile>();

    public required VkChannelProfile[] Channels { get; init; }

    int IDeviceProfile.ChannelsCount => Channels.Length;
    string IDeviceProfile.ShortInfo => $"v{Version}: {SampleRate}Hz, {Channels.Length} channels";

    /// <summary>
    /// Callers must still set Channels, which is required; every other value takes the constructor
    /// defaults and VkParameters.Default.
    /// </summary>
    public VkProfile() : this(VkParameters.Default)
    {
    }

    /// <summary>
    /// Needs at least 15 bytes, and either a nonzero size no larger than the length minus 4 (size
    /// 100 needs 104 bytes) or, when the size is 0, eight consecutive 0x55 bytes from index 15 on.
    /// Any other byte resets that run.
    /// </summary>
    public static bool HasWholeProfile(ReadOnlySpan<byte> buffer)
    {
        if (buffer.Length < 15)
            return false;

        int receivedProfileSize = BinaryPrimitives.ReadUInt16LittleEndian(buffer[0..]);
        if (receivedProfileSize > (buffer.Length - 4))
            return false;

        if (receivedProfileSize == 0)
        {
            int count = 0;
            for (int i = 15; count < EOD_MARKER_SIZE && i < buffer.Length; ++i)
                if (buffer[i] == EOD_MARKER_CODE)
                    ++count;
                else
                    count = 0;

            return count == EOD_MARKER_SIZE;
        }

        return true;
    }

    /// <summary>
    /// Parameters is not compared, and channels are compared element by element in order, because
    /// the record's generated equality would compare the array references.
    /// </summary>
    public virtual bool Equals(VkProfile? other)
    {
        if (ReferenceEquals(other, null))
            return false;
        if (Version != other.Version)
            return false;
        if (Rs485ModuleIndex != other.Rs485ModuleIndex)
            return false;
        if (SkipPoints != other.SkipPoints)
            return false;
        if (IsInDiagMode != other.IsInDiagMode)
            return false;
        if (SampleRate != other.SampleRate)
            return false;
        if (Channels.Length != other.Channels.Length)
            return false;
        for (int i = 0; i < Channels.Length; i++)
            if (!Channels[i].Equals(other.Channels[i]))
                return false;
        return true;
    }

    /// <summary>
    /// Uses the same fields Equals checks and XORs in each channel hash, so profiles that Equals
    /// treats as equal hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        int hash = HashCode.Combine(Version, Rs485ModuleIndex, SkipPoints, IsInDiagMode, SampleRate);
        foreach (var ch in Channels)
            hash ^= ch.GetHashCode();
        return hash;
    }

    internal static readonly CultureInfo ParseCulture = CultureInfo.InvariantCulture;
    internal const byte Tab = (byte)'\t';

    /// <summary>
    /// Reads the bytes after the two-byte size prefix. Each problem it detects is logged and
    /// returns false, leaving newProfile null.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> buffer, ushort expectedChecksum,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out VkProfile? newProfile)
    {
        newProfile = null;

        const int TO_PROF = sizeof(short); // start of profile

        if (buffer.Length < (TO_PROF + 11))
        {
            logger.LogError("Профиль слишком короткий: {len} байт", buffer.Length);
            return false;
        }

        int profileSize = BinaryPrimitives.ReadUInt16LittleEndian(buffer);
        if (profileSize > (buffer.Length - TO_PROF))
        {
            logger.LogError("Указанный размер профиля ({profileSize} байт) превышает фактический {actual}",
                profileSize, buffer.Length - TO_PROF);
            return false;
        }

        // A zero size means the profile runs to the end of the buffer.
        if (profileSize == 0)
            profileSize = buffer.Length - TO_PROF;

        var profile = buffer.Slice(TO_PROF, profileSize);
        var checksum = Crc16.Calc(profile);
        // The expected checksum is accepted in either byte order, so for 0x1234 a computed CRC of
        // 0x1234 or 0x3412 passes.
        var swappedExpectedChecksum = BinaryPrimitives.ReverseEndianness(expectedChecksum);
        if (checksum != expectedChecksum && checksum != swappedExpectedChecksum)
        {
            logger.LogError("Не сошлась контрольная сумма профиля: ожидалось {expectedChecksum} или {expectedChecksum2}, получено {actualChecksum}",
                expectedChecksum, swappedExpectedChecksum, checksum);
            return false;
        }

        // Empty entries are dropped, so consecutive or trailing tabs never produce empty fields.
        var fields = Encoding.Latin1.GetString(profile)
            .Split('\t', StringSplitOptions.RemoveEmptyEntries);

        if (fields.Length == 0)
        {
            logger.LogError("Профиль не содержит полей");
            return false;
        }

        int offset = 0;
        int version = 1;
        // A leading field such as v2 sets the version and is consumed; without it the version is
        // 1.
        if (fields[offset].StartsWith('v'))
        {
            var s = fields[offset++];
            version = int.Parse(s.Substring(1, s.Length - 1));
        }
        if (version < 1 || version > 3)
        {
            logger.LogError("Не поддерживаемая версия профиля: {version}", version);
            return false;
        }

        // The header is type, skip points, RS485 index and channel count, plus the sample rate
        // from version 2 on, after the optional version field. So v2 input needs 6 fields and
        // unversioned input needs 4.
        int headerFields = offset + ((version > 1) ? 5 : 4);
        if (fields.Length < headerFields)
        {
            logger.LogError("Профиль содержит слишком мало полей: {count}", fields.Length);
            return false;
        }

        int typeProfile = int.Parse(fields[offset++], ParseCulture);
        // A type value of 48 is accepted as 0. Only 0 and 1 remain valid, and 1 sets diagnostic
        // mode.
        if (typeProfile == 48)
            typeProfile = 0;
        if (typeProfile != 0 && typeProfile != 1)
        {
            logger.LogError("Не поддерживаемый тип профиля: {typeProfile}", typeProfile);
            return false;
        }

        float skipPoints = int.Parse(fields[offset++], ParseCulture);
        short rs485ModuleIndex = short.Parse(fields[offset++], ParseCulture);
        int channelCount = int.Parse(fields[offset++], ParseCulture);
        if (channelCount < 0)
        {
            logger.LogError("Недопустимое число каналов: {channelCount}", channelCount);
            return false;
        }
        // Counts above 160 are clamped rather than rejected, and channel fields beyond the first
        // 160 are left unread.
        if (channelCount > MAX_CHANNELS)
            channelCount = MAX_CHANNELS;

        // Version 1 carries no sample rate field and uses 25600.
        int sampleRate = (version > 1) ? int.Parse(fields[offset++], ParseCulture) : DEFAULT_SAMPLE_RATE;

        var channels = new VkChannelProfile[channelCount];
        int channelIndex = 0;
        // Each VkChannelProfile.Parse call advances offset past the fields it consumes. ChannelNo
        // is assigned from 1 in parse order.
        while (offset < fields.Length && channelIndex < channelCount)
            channels[channelIndex] = VkChannelProfile.Parse(fields, version, sampleRate, ref offset) with { ChannelNo = ++channelIndex };

        if (channelIndex != channelCount)
        {
            logger.LogError("Не хватило данных для {left} профилей", channelCount - channelIndex);
            return false;
        }

        newProfile = new VkProfile(
            Version: version,
            IsInDiagMode: typeProfile != 0,
            SkipPoints: (int)skipPoints,
            Rs485ModuleIndex: rs485ModuleIndex,
            SampleRate: sampleRate,
            Parameters: VkParameters.Default
        )
        {
            Channels = channels
        };
        return true;
    }

    public void Serialize(Stream stream, int version)
    {
        using var writer = new InvariantStreamWriter(stream, StringExtensions.Utf8WithoutBom, -1, leaveOpen: true);
        Serialize(writer, version);
    }

    /// <summary>
    /// Writes the layout TryParse reads, using the version argument rather than the Version
    /// property. The diagnostic flag is written as 1 or 0.
    /// </summary>
    private void Serialize(TextWriter writer, int version)
    {
        if (version <= 0 || version > 3)
            throw new ArgumentOutOfRangeException(nameof(version), version, "unsupported serialization protocol version");

        if (version > 1)
        {
            writer.Write('v');
            writer.Write(version);
            writer.Write('\t');
        }

        writer.Write(IsInDiagMode ? 1 : 0);
        writer.Write('\t');
        writer.Write(SkipPoints);
        writer.Write('\t');
        writer.Write(Rs485ModuleIndex);
        writer.Write('\t');
        writer.Write(Channels.Length);
        if (version > 1)
        {
            writer.Write('\t');
            writer.Write(SampleRate);
        }

        foreach (var channel in Channels)
        {
            channel.Serialize(writer, version, SampleRate);
        }

        // The trailing tab adds no field when read back, since TryParse removes empty entries.
        writer.Write('\t');
    }

    /// <summary>
    /// Channels with MountNo 0 contribute no tags. The temperature tag is added only for version 2
    /// and later, and the seven device-level tags after it are added for every profile.
    /// </summary>
    public List<Galvotra.Tags.MainTag> BuildAvailableTags(DeviceDriver dev)
    {
        var tags = new List<Galvotra.Tags.MainTag>();

        foreach (var ch in Channels)
            if (ch.MountNo != 0)
                tags.AddRange(ch.MakeTags(dev));

        if (Version >= 2)
            tags.Add(dev.GetOrCreateMainTag(Galvotra.Tags.TagCategory.Tempr));
        tags.Add(dev.GetOrCreateMainTag(Galvotra.Tags.TagCategory.ReadRateASV));
        tags.Add(dev.GetOrCreateMainTag(Galvotra.Tags.TagCategory.RqTimeout));
        tags.Add(dev.GetOrCreateMainTag(Galvotra.Tags.TagCategory.MinChannels));
        tags.Add(dev.GetOrCreateMainTag(Galvotra.Tags.TagCategory.MaxDev));
        tags.Add(dev.GetOrCreateMainTag(Galvotra.Tags.TagCategory.UBreak));
        tags.Add(dev.GetOrCreateMainTag(Galvotra.Tags.TagCategory.UNorm));
        tags.Add(dev.GetOrCreateMainTag(Galvotra.Tags.TagCategory.UInvCirc));

        return tags;
    }
}
