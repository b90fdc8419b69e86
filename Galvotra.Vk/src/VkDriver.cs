/*
 * Runs a TCP driver for a vibration-monitoring device that speaks a binary request/reply protocol.
 * OnReceive reassembles the incoming byte stream into replies split by runs of 0x55 bytes, pairs
 * each reply with its sent command by request ID, and dispatches it to the RMS, profile, signal or
 * spectrum handlers. Outgoing commands go through SendOrQueueCommand and SendCommand; WaitForReply
 * resends or expires each one. They are held in pendingCommands while the driver is not Started or
 * while a profile upload awaits the device's ConfigChange acknowledgement. A regular RMS poll with
 * the fixed request ID 1 updates tag values, and WatchRms restarts the connection when those
 * replies stop.
 */
using DynamicData;
using Microsoft.Extensions.Logging;
using Galvotra.Aspects;
using Galvotra.Streams;
using Galvotra.Tags;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Galvotra.Vk;

/// <summary>
/// Only ConfigRead replies are acted on until Profile is set; all other replies are dropped before
/// that.
/// </summary>
public class VkDriver : TcpDeviceDriver
{
    protected override ushort DefaultPort => 1234;
    protected override TimeSpan DefaultDataRequestInterval => TimeSpan.FromSeconds(0.3);

    /// <summary>
    /// A reply ends with at least EOD_MARKER_SIZE consecutive bytes of this value; a shorter run is
    /// treated as ordinary data.
    /// </summary>
    private const byte EOD_MARKER_CODE = 0x55;
    private const int EOD_MARKER_SIZE = 8;
    /// <summary>
    /// Reserved for the regular RMS poll. SendCommand never gives this ID (or 0) to another
    /// command, so a reply carrying it always maps to the poll.
    /// </summary>
    private const uint RMS_REQUEST_ID = 1;

    /// <summary>
    /// Commands awaiting a reply, keyed by request ID. An entry is removed when its reply arrives
    /// or when WaitForReply gives up, so a later timer tick finds nothing.
    /// </summary>
    private readonly ConcurrentDictionary<uint, CommandRequest> sentCommands = [];
    private readonly Lock sentCommandsLock = new();
    /// <summary>
    /// Count of valid bytes at the start of readBuffer; bytes after the last complete reply are
    /// kept here between reads.
    /// </summary>
    private int totalRead = 0;
    /// <summary>
    /// Grows in 65536-byte steps when unparsed data plus a new read would not fit, and never
    /// shrinks.
    /// </summary>
    private byte[] readBuffer = new byte[65536];
    private MainTag TemprTag { get; }
    private MainTag ReadRateASVTag { get; }
    private MainTag RqTimeoutTag { get; }
    private MainTag MinChannelsTag { get; }
    private MainTag MaxDevTag { get; }
    private MainTag UBreakTag { get; }
    private MainTag UNormTag { get; }
    private MainTag UInvCircTag { get; }
    private readonly Queue<CommandRequest> pendingCommands = new();
    private readonly Lock pendingCommandsLock = new();
    /// <summary>
    /// Profile bytes waiting for the device to acknowledge the ConfigChange command; while set,
    /// SendCommand throws and SendOrQueueCommand queues.
    /// </summary>
    private byte[]? profileToUpload = null;
    /// <summary>
    /// The last assigned request ID; the next one starts from its successor and wraps through zero.
    /// </summary>
    private uint lastRequestId = 0;
    public new VkProfile? Profile { get => (VkProfile?)base.Profile; protected set => base.Profile = value; }
    /// <summary>
    /// A profile loaded from JSON before any device profile was known; HandleDeviceProfile merges
    /// it into the first profile read back and then clears it.
    /// </summary>
    IDeviceProfile? initialProfile;
    /// <summary>
    /// The configuration tags are created once here with address 0 and stay registered; only their
    /// values change later.
    /// </summary>
    public VkDriver(int deviceId, Uri uri, StreamsProcessor ?streams = null) : base(deviceId, uri, streams ?? StreamsProcessor.Instance)
    {
        Started += VkDriver_Started;
        DeviceStateChanged += VkDriver_DeviceStateChanged;
        tags.AddOrUpdate(TemprTag = new MainTag(deviceId, 0, TagCategory.Tempr, true));
        tags.AddOrUpdate(ReadRateASVTag = DataRequestIntervalTag);
        tags.AddOrUpdate(RqTimeoutTag = new MainTag(deviceId, 0, TagCategory.RqTimeout));
        tags.AddOrUpdate(MinChannelsTag = new MainTag(deviceId, 0, TagCategory.MinChannels));
        tags.AddOrUpdate(MaxDevTag = new MainTag(deviceId, 0, TagCategory.MaxDev));
        tags.AddOrUpdate(UBreakTag = new MainTag(deviceId, 0, TagCategory.UBreak));
        tags.AddOrUpdate(UNormTag = new MainTag(deviceId, 0, TagCategory.UNorm));
        tags.AddOrUpdate(UInvCircTag = new MainTag(deviceId, 0, TagCategory.UInvCirc));
    }

    /// <summary>
    /// Leaving Started drops any unacknowledged profile upload, so the next session does not start
    /// with commands blocked.
    /// </summary>
    private void VkDriver_DeviceStateChanged(object? sender, DeviceStateChangedEventArgs e)
    {
        if (e.NewState != DriverState.Started)
        {
            profileToUpload = null;
        }
    }

    private void VkDriver_Started(object? sender, EventArgs e)
    {
        // Commands queued while the driver was not Started are sent in their original order, up to
        // a profile upload; the rest wait behind it.
        _ = WatchRms(GalvotraStream!);
        // Holding the lock keeps SendOrQueueCommand from adding a command mid-drain. If
        // SendCommand starts an upload, profileToUpload is set and the loop stops.
        lock (pendingCommandsLock)
        {
            while (profileToUpload is null && pendingCommands.TryDequeue(out var cmd))
            {
                SendCommand(cmd);
            }
        }
    }

    /// <summary>
    /// Sets up the RMS poll as the stream's regular request with the fixed RMS ID and a 3 s
    /// timeout, repeated at DataRequestInterval.
    /// </summary>
    [LogDebug()]
    protected override void SetupGalvotraStream(IGalvotraStream ss)
    {
        base.SetupGalvotraStream(ss);
        var cmd = new CommandRequest(0, 0, CommandCode.Rms, RMS_REQUEST_ID);
        ss.RegularRequest = new VkRequest(cmd, timeout: TimeSpan.FromSeconds(3));
        ss.RegularRequestInterval = DataRequestInterval;
    }

    /// <summary>
    /// Deserializes a profile, gives its spectrum profiles device-wide handles, sends it to the
    /// device as a ConfigChange, and merges it with the current profile or keeps it for later.
    /// </summary>
    [Log(false)]
    public override IDeviceProfile LoadProfileFromJson(JsonElement json)
    {
        var VkProfile = JsonSerializer.Deserialize<VkProfile>(json, Json.Options) ??
            throw new JsonException();
        // Handles run consecutively from 1 across all channels, direct spectra first, then
        // envelope spectra. For example, channel 1 with two direct and one envelope spectrum gets
        // 1, 2, 3, and channel 2's first direct spectrum gets 4. AddMeasurementRequest and
        // HandleDeviceSpectrum find spectra by these handles.
        int id = 1;
        foreach (var channel in VkProfile.Channels)
        {
            for(var i = 0; i < channel.DirectSpectrums.Length; i++)
            {
                channel.DirectSpectrums[i] = channel.DirectSpectrums[i] with { Handle = id++};
            }
            for (var i = 0; i < channel.EnvelopeSpectrums.Length; i++)
            {
                channel.EnvelopeSpectrums[i] = channel.EnvelopeSpectrums[i] with { Handle = id++ };
            }
        }

        var s = new System.IO.MemoryStream();
        VkProfile.Serialize(s, VkProfile.Version);
        var p = s.ToArray();
        // The CRC covers exactly the serialized bytes that are later uploaded.
        var crc = Crc16.Calc(p);
        uint wireLength, wireCrc;
        // On a big-endian host each value is byte-swapped, so its in-memory bytes are in
        // little-endian order as on a little-endian host.
        if (BitConverter.IsLittleEndian)
        {
            wireLength = (uint)s.Length;
            wireCrc = crc;
        }
        else
        {
            Span<byte> bytes = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(bytes, (uint)s.Length);
            wireLength = BinaryPrimitives.ReadUInt32LittleEndian(bytes);
            BinaryPrimitives.WriteUInt32BigEndian(bytes, crc);
            wireCrc = BinaryPrimitives.ReadUInt32LittleEndian(bytes);
        }
        // The command carries the profile bytes; SendCommand sets profileToUpload when it sends it,
        // and later commands then wait in pendingCommands.
        var cmd = new CommandRequest(p, 0, 0, CommandCode.ConfigChange, 0, 0, wireLength, wireCrc);
        // The length goes out as F2 and the CRC as F3; F1 and the other numeric fields are 0.
        SendOrQueueCommand(cmd);

        // The returned value is always the JSON profile with handles assigned; only Profile or
        // initialProfile receives the merged or stored copy.
        if(Profile is not null)
        {
            Profile = MergeProfiles(Profile, VkProfile);
        }
        else
        {
            initialProfile = VkProfile;
        }

        return VkProfile;
    }

    /// <summary>
    /// Appends a read to readBuffer, cuts every complete reply at its end marker, handles each in
    /// arrival order, then moves the unparsed tail to the buffer start.
    /// </summary>
    [Log(false)]
    protected override void OnReceive(object? sender, GalvotraStreamReadEventArgs e)
    {
        int receivedLength = e.BytesRead.Length, unparsedOffs, i;
        // Для простоты немного отступим от границ массива, чтобы
        // удобнее было проверять наличие всего EOD-маркера
        int limit = totalRead + receivedLength - EOD_MARKER_SIZE + 1;
        // Worked growth: 60000 bytes held plus 10000 received gives 70000, so the new size is
        // (70000 + 65535) / 65536 * 65536 = 131072.
        if (totalRead + receivedLength > readBuffer.Length)
        {
            // Округлим размер выделяемого массива до целого числа пакетов и
            // скопируем в него старые данные
            byte[] tmp = new byte[(totalRead + receivedLength + 65535) / 65536 * 65536];
            Array.Copy(readBuffer, tmp, readBuffer.Length);
            readBuffer = tmp;
        }
        // Скопируем новые данные в наш общий буфер
        e.BytesRead.CopyTo(readBuffer.AsMemory(totalRead, receivedLength));
        totalRead += receivedLength;
        // Below one marker plus one byte no reply can be complete, so the data just waits in the
        // buffer.
        if (totalRead >= EOD_MARKER_SIZE + /* минимальный заголовок ответа */ 1)
        {
            unparsedOffs = 0;
            // Ищем вхождения EOD-маркера с целью разделить на ответы
            // поступающий от ВК поток данных
            for (i = Math.Max(0, totalRead - receivedLength - EOD_MARKER_SIZE + 1);
                i < limit; i++)
            {
                // Есть ли здесь EOD-маркер длиной не менее EOD_MARKER_SIZE в конце?
                int eodMarkerSize = 0;
                // Counts the run of 0x55 bytes starting at i, stopping at the end of valid data.
                for (; i + eodMarkerSize < totalRead && readBuffer[i + eodMarkerSize] == EOD_MARKER_CODE;
                    eodMarkerSize++) ;
                // Пропускаем это место, если его длина недостаточна
                if (eodMarkerSize < EOD_MARKER_SIZE)
                {
                    // Jumps past a short run; together with the loop's i++ the scan resumes after
                    // it.
                    i += eodMarkerSize;
                    continue;
                }
                // Перепрыгиваем сразу на начало самого левого маркера,
                // чтобы не пропустить границу пакета в том случае, когда
                // ВК вдруг начнёт использовать более 8-ми байтов для маркера
                i += eodMarkerSize - EOD_MARKER_SIZE;
                int remainderStart = unparsedOffs;
                // The HeaderSize (9) subtracted here is the fixed reply header that CommandResponse is
                // built over. It makes replyDataLength the payload length between the header and the
                // marker. For example, a reply starting at 0 with its marker at 20 has 11 payload
                // bytes.
                int replyDataLength = i - unparsedOffs - CommandResponse.HeaderSize;
                // Пропускаем маркер, чтобы он не был воспринят
                // как начало следующего ответа в следующей итерации цикла
                unparsedOffs = i + EOD_MARKER_SIZE;
                // With the loop's i++, the scan resumes right after the marker. A 10-byte run at
                // 18..27 after a reply starting at 0 sets i to 20, so the reply holds 11 payload
                // bytes and unparsedOffs becomes 28.
                i += EOD_MARKER_SIZE - 1;
                // Есть ли в буфере что-то, кроме маркера? Если нет - пропускаем
                if (replyDataLength < 0)
                {
                    // unparsedOffs has already moved past this marker, so the short fragment is
                    // discarded with it.
                    logger.LogWarning("Got EOD marker inside expected response header," +
                        " ignoring such partial response");
                    continue;
                }
                // The response wraps a slice of readBuffer, so it is only valid until the
                // compaction or growth of a later read changes those bytes.
                CommandResponse response = new(readBuffer.AsMemory(remainderStart, CommandResponse.HeaderSize + replyDataLength));
                CommandRequest? request;
                // Removing the entry also stops WaitForReply for this command. RMS replies never
                // match an entry, since ID 1 is never stored.
                lock (sentCommandsLock)
                {
                    sentCommands.TryRemove(response.RequestId, out request);
                }
                if (request is not null)
                {
                    if (response.IsError)
                        logger.LogError("Error handling {request}: {text}", request, response.ErrorText);
                    else if (request.CommandCode != CommandCode.Rms)
                        logger.LogDebug("Got non-RMS response {response}", response);
                    else
                        logger.LogTrace("Got RMS response {response}", response);
                }
                else if (response.IsError)
                {
                    logger.LogError("Error from VK: {text}", response.ErrorText);
                }
                // Replies other than ConfigRead are dropped, error or not, until the device
                // profile has been parsed.
                if(Profile is null && response.CommandCode != CommandCode.ConfigRead)
                {
                    logger.LogWarning($"Ignoring {{{nameof(response)}.{nameof(response.CommandCode)}}} from device until we got profile",
                        response.CommandCode);
                    continue;
                }
                try
                {
                    HandleCommandResponse(response, request);
                }
                catch (Exception ex)
                {
                    // A bad reply must not stop the buffer compaction below.
                    logger.LogError(ex, "Failed to handle {response}", response);
                    NotifyDeviceError(new DeviceError($"Ошибка обработки ответа {response}: {ex.Message}"));
                }
                if (response.IsError)
                {
                    logger.LogWarning("Got error response {response}", response);
                    NotifyDeviceError(new VkError(response.CommandErrorCode, request));
                }
            }

            // Keeps only the bytes after the last handled marker. If no marker was found,
            // unparsedOffs is 0 and nothing moves.
            Buffer.BlockCopy(readBuffer, unparsedOffs, readBuffer, 0, totalRead - unparsedOffs);
            totalRead -= unparsedOffs;
        }
    }

    /// <summary>
    /// RMS and ConfigRead replies are handled whether or not a request matched. Others need their
    /// request, except ConfigChange replies with none, which are ignored quietly.
    /// </summary>
    [Log(true)]
    private void HandleCommandResponse(CommandResponse response, CommandRequest? request)
    {
        if (response.CommandCode == CommandCode.Rms)
            HandleDeviceRms(response);
        else if (response.CommandCode == CommandCode.ConfigRead)
            HandleDeviceProfile(response, request);
        else if (request is null )
        {
            if (response.CommandCode != CommandCode.ConfigChange)
                logger.LogWarning("Ignoring response to unknown request with ID {RequestId}, code {CommandCode}, with {Length} bytes of payload",
                    response.RequestId, response.CommandCode, response.Payload.Length);
        }
        else switch (response.CommandCode)
        {
            // The device has acknowledged the ConfigChange command; only now are the profile bytes
            // themselves written, as a separate raw request.
            case CommandCode.ConfigChange:
                if (profileToUpload is null)
                {
                    logger.LogError("profileToUpload is null for ConfigChange");
                    break;
                }
                // Commands queued in pendingCommands meanwhile stay there; this path does not send
                // them.
                GalvotraStream?.QueueOutput(new VkRequest(profileToUpload, timeout: TimeSpan.FromSeconds(3)));
                profileToUpload = null;
                break;
            case CommandCode.Signal:
                HandleDeviceSignal(response, request);
                break;
            case CommandCode.Spectrum:
                HandleDeviceSpectrum(response, request);
                break;
            default:
                logger.LogError("No handler for response {response}", response);
                break;
        }
    }

    /// <summary>
    /// Stores the parsed RMS snapshot and copies its values into the temperature tag and each
    /// mounted channel's tags, according to channel direction and profile version.
    /// </summary>
    [Log(true)]
    private void HandleDeviceRms(CommandResponse response)
    {
        // Refreshed before any parsing, so WatchRms counts even a reply that then fails as a live
        // device.
        lastRmsReply = GalvotraTime.Now;
        if (Profile is null)
            throw new InvalidOperationException("Профиль должен быть получен до остального общения с ВК");
        // The payload layout depends on the profile version, so the parser needs it.
        RmsResponse rms = VkRmsParser.Parse(response.Payload.Span, Profile.Version);
        LastRms = rms;
        // Temperature exists only from version 2; for version 1 the tag is marked out of service
        // and cleared.
        if (Profile.Version >= 2)
        {
            TemprTag.Value = rms.DeviceTagValues.Tempr;
            TemprTag.SetStatus(TagStatus.Good);
        }
        else
        {
            TemprTag.Value = null;
            TemprTag.SetStatus(TagStatus.OutOfService);
        }
        
        // ChannelRms is indexed in the same order as Profile.Channels.
        for (var i = 0; i < Profile.Channels.Length; i++)
        {
            var channel = Profile.Channels[i];
            // MountNo 0 marks a channel that is skipped, so its tags are never updated here.
            if (channel.MountNo == 0)
                continue;
            var channelRms = rms.ChannelRms[i];
            switch (channel.Direction)
            {
                case Direction.Vert:
                case Direction.Hor:
                case Direction.LongDir:
                    if(Profile.Version == 1)
                    {
                        UpdateChannelTag(channel, TagCategory.Shift, TagStatus.Good, channelRms.Shift);
                        UpdateChannelTag(channel, TagCategory.Speed, TagStatus.Good, channelRms.Speed);
                        UpdateChannelTag(channel, TagCategory.Accel, TagStatus.Good, channelRms.Accel);
                        UpdateChannelTag(channel, TagCategory.Range, TagStatus.Good, channelRms.Range);
                    }
                    else
                    {
                        UpdateChannelTag(channel, TagCategory.Shift, TagStatus.Good, channelRms.Shift);
                        UpdateChannelTag(channel, TagCategory.Speed, TagStatus.Good, channelRms.Speed);
                        UpdateChannelTag(channel, TagCategory.SpeedLf, TagStatus.Good, channelRms.SpeedLf);
                        UpdateChannelTag(channel, TagCategory.Accel, TagStatus.Good, channelRms.Accel);
                        UpdateChannelTag(channel, TagCategory.Range, TagStatus.Good, channelRms.Range);
                    }
                    break;
                case Direction.Angle:
                    UpdateChannelTag(channel, TagCategory.Fo, TagStatus.Good, channelRms.Fo);
                    UpdateChannelTag(channel, TagCategory.Phase, TagStatus.Good, channelRms.Phase);
                    break;
                // RPM and acoustic channels report their main value in the Speed field, which is
                // stored under RotBend or Val.
                case Direction.RPM:
                    UpdateChannelTag(channel, TagCategory.RotBend, TagStatus.Good, channelRms.Speed);
                    UpdateChannelTag(channel, TagCategory.Fo, TagStatus.Good, channelRms.Fo);
                    UpdateChannelTag(channel, TagCategory.Phase, TagStatus.Good, channelRms.Phase);
                    break;
                case Direction.Acoust:
                    UpdateChannelTag(channel, TagCategory.Val, TagStatus.Good, channelRms.Speed);
                    UpdateChannelTag(channel, TagCategory.Fo, TagStatus.Good, channelRms.Fo);
                    UpdateChannelTag(channel, TagCategory.Phase, TagStatus.Good, channelRms.Phase);
                    break;
                case Direction.VertEnv:
                    break;
                case Direction.HorEnv:
                    break;
                case Direction.LongDirEnv:
                    break;
            }

            // Version 2 and up also carry supply voltage and an error code per channel; a null
            // voltage marks the tag NotConnected.
            if (Profile.Version > 1)
            {
                UpdateChannelTag(channel, TagCategory.Voltage,
                    channelRms.Voltage is not null ? TagStatus.Good : TagStatus.NotConnected,
                    channelRms.Voltage);
                UpdateChannelTag(channel, TagCategory.ErrCode, TagStatus.Good, channelRms.ErrCode);
            }
        }
    }

    /// <summary>
    /// Updates the channel's tag for this category only if it already exists; a missing tag is
    /// ignored without error.
    /// </summary>
    private void UpdateChannelTag<T>(VkChannelProfile channel, TagCategory cat, TagStatus newStatus, T newValue = default)
    {
        var tagAddress = channel.GetTagAddr(cat);
        var tag = new TagKey(DeviceId, 0, tagAddress, cat);
        var curTag = tags.Lookup(tag);
        if (curTag.HasValue)
        {
            curTag.Value.Value = newValue;
            curTag.Value.SetStatus(newStatus);
        }
    }

    /// <summary>
    /// Parses a device profile, merges in external settings, reconciles the tag set with the
    /// profile, and sets Profile. A payload that fails to parse or to match its CRC is ignored.
    /// </summary>
    [LogDebug()]
    private void HandleDeviceProfile(CommandResponse response, CommandRequest? request)
    {
        if (VkProfile.TryParse(response.Payload.Span, response.Crc, out VkProfile? profile))
        {
            // initialVkProfile теперь играет роль буфера, пока мы не получим только что запрошенный профиль
            if (initialProfile is not null and VkProfile initialVkProfile)
            {
                // The pending JSON profile may only be merged during the first read in Connected
                // state. Otherwise this throws, and the throw is caught and reported by OnReceive.
                if (State != DriverState.Connected)
                    throw new InvalidOperationException($"Свойство {nameof(initialVkProfile)} не должно быть повторно установлено после первоначальной настройки.");
                profile = MergeProfiles(profile, initialVkProfile);
                initialProfile = null;
            }
            else if (Profile != null)
            {
                profile = MergeProfiles(profile, Profile);
            }
            // Tags absent from the new profile are removed; new ones are added as
            // WaitingForInitialData.
            var newTags = profile.BuildAvailableTags(this);
            var tagsToRemove = tags.Keys.Except(newTags.Select(t => t.Key)).ToHashSet();
            tags.RemoveKeys(tagsToRemove);
            foreach (var tag in newTags)
            {
                // Existing tags, whether their configuration matches or not, are left as they are
                // with their current values and status.
                var existingTag = tags.Lookup(tag.Key);
                // Если в списке уже есть такой тег, но с разной конфигурацией, то значит
                // профиль ВК поменялся, и мы должны вылететь в окно, чтобы заново инициализировать канал
                if (existingTag.HasValue && !existingTag.Value.SameConfigWith(tag))
                {
                    continue;
                }
                else if(!existingTag.HasValue)
                {
                    tag.SetStatus(TagStatus.WaitingForInitialData);
                    tags.AddOrUpdate(tag);
                }
            }
            Profile = profile;
        }
    }

    /// <summary>
    /// Finds the pending measurement expecting this signal and checks that its frequency index (F1)
    /// and sample count (F2) match the request before storing the samples.
    /// </summary>
    [LogDebug()]
    private void HandleDeviceSignal(CommandResponse response, CommandRequest request)
    {
        SamplesMeasurementRequest samplesReq = (SamplesMeasurementRequest)request.Context!;
        foreach(var meas in PendingMeasurements)
        {
            if(meas.SamplesResults.TryGetValue(new (samplesReq), out var samplesRes)
                && samplesRes.SampleRequest.AcsType == AcsType.Signal)
            {
                VkProfile devProfile = (VkProfile)meas.DeviceProfile;
                var sp = devProfile.Channels[samplesRes.SampleRequest.DeviceChannelNo - 1]
                    .Signals[samplesRes.SampleRequest.AcsId];
                uint sampleCount;
                // Sample count is frequency times duration, truncated; for example 25600 Hz for
                // 0.5 s gives 12800.
                double samples = sp.Frequency * sp.Duration.TotalSeconds;
                sampleCount = (uint)samples;
                int freqIdx = sp.GetFreqIdx(devProfile.SampleRate);
                if(request.F1 == freqIdx && request.F2 == sampleCount)
                {
                    // The payload is read as floats in host byte order; trailing bytes that do not
                    // fill a float are dropped.
                    ReadOnlySpan<float> samplesSpan = MemoryMarshal.Cast<byte, float>(response.Payload.Span);
                    samplesRes.Samples = samplesSpan.ToArray();
                    samplesRes.AcsMode = AcsMode.Signal;
                    samplesRes.Frequency = sp.Frequency;
                    NotifyMeasurementUpdated(meas, samplesRes, sp);
                    return;
                }
            }
        }
        logger.LogError("Unexpected channel signal response: F1={request.F1} F2={request.F2} F3={request.F3} F4={request.F4}", request.F1, request.F2, request.F3, request.F4);
    }

    /// <summary>
    /// Stores spectrum samples for the pending measurement whose spectrum handle equals the
    /// request's F3, taking settings from the direct or envelope spectrum with that handle.
    /// </summary>
    [LogDebug()]
    private void HandleDeviceSpectrum(CommandResponse response, CommandRequest request)
    {
        SamplesMeasurementRequest samplesReq = (SamplesMeasurementRequest)request.Context!;
        foreach (var meas in PendingMeasurements)
        {
            if (meas.SamplesResults.TryGetValue(new(samplesReq), out var samplesRes)
                && samplesRes.SampleRequest.AcsType == AcsType.Spectrum
                && request.F3 == samplesRes.SampleRequest.AcsId)
            {
                // Settings come from the profile stored with the measurement, not the current
                // Profile.
                var devChannel = ((VkProfile)meas.DeviceProfile).Channels[samplesRes.SampleRequest.DeviceChannelNo - 1];
                ReadOnlySpan<float> samplesSpan = MemoryMarshal.Cast<byte, float>(response.Payload.Span);
                samplesRes.Samples = samplesSpan.ToArray();
                var prof = devChannel.DirectSpectrums.FirstOrDefault(ds => ds.Handle == samplesRes.SampleRequest.AcsId);
                AcousticProfile? ap;
                if (prof is not null)
                {
                    samplesRes.AcsMode = AcsMode.DirectSpectrum;
                    samplesRes.Frequency = prof.Frequency;
                    samplesRes.AvgCount = prof.AvgCount;
                    ap = prof;
                }
                else
                {
                    // First throws when neither list has the handle; OnReceive catches and reports
                    // that.
                    var envProf = devChannel.EnvelopeSpectrums.First(es => es.Handle == samplesRes.SampleRequest.AcsId);
                    ap = envProf;
                    samplesRes.AcsMode = AcsMode.Envelope;
                    samplesRes.Frequency = envProf.Frequency;
                    samplesRes.AvgCount = envProf.AvgCount;
                    samplesRes.FilterFreq = envProf.FilterFreq;
                }
                NotifyMeasurementUpdated(meas, samplesRes, ap);
                return;
            }
        }
        logger.LogError("Unexpected channel spectrum response: F1={request.F1} F2={request.F2} F3={request.F3} F4={request.F4}", request.F1, request.F2, request.F3, request.F4);
    }

    /// <summary>
    /// Keeps the device's channels and spectra but takes Parameters and each channel's Signals from
    /// the external profile. Device channels beyond the external count get no signals.
    /// </summary>
    [LogDebug()]
    private VkProfile MergeProfiles(VkProfile deviceProfile, VkProfile externalProfile)
    {
        if (deviceProfile.Channels.Length != externalProfile.Channels.Length)
            logger.LogWarning("Количество каналов в профиле от устройства ({deviceProfile.Channels.Length})" +
                " отличается от внешнего ({externalProfile.Channels.Length});" +
                " будут ипользованы данные только по общему подмножеству каналов.",
                deviceProfile.Channels.Length, externalProfile.Channels.Length);
        // The with-copy shares its Channels array with the incoming device profile, so the
        // replacements below also show in that object.
        deviceProfile = deviceProfile with { Parameters = externalProfile.Parameters };
        for (int i = 0; i < deviceProfile.Channels.Length && i < externalProfile.Channels.Length; i++)
        {
            // Спектральные и сигнальные профили берём из внешней конфигурации
            deviceProfile.Channels[i] = deviceProfile.Channels[i] with { Signals = externalProfile.Channels[i].Signals };
        }
        for (int i = externalProfile.Channels.Length; i < deviceProfile.Channels.Length; i++)
            deviceProfile.Channels[i] = deviceProfile.Channels[i] with { Signals = [] };
        return deviceProfile;
    }



    /// <summary>
    /// Queues a command when the driver is not Started or a profile upload is pending; otherwise
    /// sends it at once.
    /// </summary>
    protected void SendOrQueueCommand(CommandRequest cmd)
    {
        lock (pendingCommandsLock)
        {
            // The lock orders this check against the drain in VkDriver_Started; the send itself
            // runs outside it.
            if (State != DriverState.Started || profileToUpload != null)
            {
                pendingCommands.Enqueue(cmd);
                return;
            }
        }
        SendCommand(cmd);
    }

    /// <summary>
    /// Assigns a free request ID, records the command in sentCommands, queues it on the stream with
    /// a 10 s timeout and starts its reply timer.
    /// </summary>
    [Log()]
    private void SendCommand(CommandRequest cmd)
    {
        if (profileToUpload != null)
        {
            throw new InvalidOperationException("Sending commands is prohibited while waiting for VK profile update readiness confirmation");
        }

        // Example: with lastRequestId at uint.MaxValue this wraps to 0, which is skipped, as is 1,
        // so the command gets 2.
        uint rqId = unchecked(lastRequestId + 1);
        // Зашибимся тут на случай, если к счётчику приблизились переполнения и rqId вдруг соотвтетствует
        // каким-то из уже отправленных и так же ожидающих ответа запросов.
        cmd = cmd with { RequestId = rqId };
        while (rqId == 0 || rqId == RMS_REQUEST_ID || !sentCommands.TryAdd(rqId, cmd))
        {
            rqId++;
            cmd = cmd with { RequestId = rqId };
        }
        lastRequestId = rqId;
        if (AppConfig.Verbose)
            logger.LogInformation("Sending {cmd}", cmd);
        var req = new VkRequest(cmd, timeout: TimeSpan.FromSeconds(10));
        // A byte-array context marks a profile upload; from here on other commands are queued
        // until the device acknowledges it.
        if (cmd.Context is byte[] upload)
            profileToUpload = upload;
        GalvotraStream!.QueueOutput(req);
        _ = WaitForReply(cmd, req, GalvotraStream);
    }

    // Resends an unanswered command up to its retry count, then drops and reports it; the Breaking
    // policy also restarts the connection.
    private async Task WaitForReply(CommandRequest cmd, VkRequest req, IGalvotraStream stream)
    {
        // Worked case: with a 10 s timeout and a SendRetryCount of 2, the request is resent at 10
        // s and 20 s and given up at 30 s.
        for (var sent = 0; ; sent++)
        {
            await Task.Delay(req.Timeout);
            // A missing or different entry means a reply arrived and removed it, or the ID was
            // reused, so nothing more is done.
            if (!sentCommands.TryGetValue(cmd.RequestId, out var c) || !ReferenceEquals(c, cmd))
                return;
            // A replaced stream ends the retries as well; its command is dropped without reporting
            // an error.
            if (stream != GalvotraStream || sent >= req.SendRetryCount)
                break;
            stream.QueueOutput(req);
        }
        sentCommands.TryRemove(cmd.RequestId, out _);
        if (stream != GalvotraStream)
            return;
        NotifyDeviceError(new VkError(CommandErrorCode.CommandTimeout, cmd));
        if (req.DisconnectPolicy == DeviceRequestDisconnectPolicy.Breaking)
            Kick();
    }

    /// <summary>
    /// Time of the latest RMS reply; set by HandleDeviceRms and read by WatchRms.
    /// </summary>
    private DateTimeOffset lastRmsReply;

    // The RMS poll's timeout: a session whose polls stay unanswered longer is restarted.
    private async Task WatchRms(IGalvotraStream stream)
    {
        // Reset at start so time spent before this session does not count as a missed reply.
        lastRmsReply = GalvotraTime.Now;
        while (stream == GalvotraStream)
        {
            // With the 3 s poll timeout and a 0.3 s interval, a silence of more than 3.3 s after a
            // check period triggers a restart.
            var timeout = stream.RegularRequest.Timeout + stream.RegularRequestInterval;
            await Task.Delay(timeout);
            // The stream check keeps a watcher from an old session from restarting a newer one.
            if (stream == GalvotraStream && GalvotraTime.Now - lastRmsReply > timeout)
            {
                NotifyDeviceError(new VkError(CommandErrorCode.CommandTimeout, new CommandRequest(0, 0, CommandCode.Rms, RMS_REQUEST_ID)));
                Kick();
                return;
            }
        }
    }

    /// <summary>
    /// Asks the device for its profile. In Connected state it is sent directly, bypassing the
    /// queue, since non-ConfigRead replies are dropped until a profile exists.
    /// </summary>
    protected override void RequestProfile()
    {
        var cmd = new CommandRequest(0, 0, CommandCode.ConfigRead);
        if (State == DriverState.Connected)
            SendCommand(cmd);
        else
            SendOrQueueCommand(cmd);
    }

    /// <summary>
    /// Records the measurement and, only when Started, sends one Signal or Spectrum command per
    /// samples request. Otherwise the result is only stored.
    /// </summary>
    [LogDebug()]
    public override void AddMeasurementRequest(DeviceMeasurementRequest devRequest)
    {
        // Added before validation, so a request rejected below stays in PendingMeasurements.
        DeviceMeasurementResult result = new (devRequest, Profile, ProfileId);
        PendingMeasurements.Add(result);
        if (State == DriverState.Started)
        {
            foreach (var samplesReq in devRequest.IncomingRequest.SamplesRequests)
            {
                // Channel numbers are 1-based; the command carries the 0-based index.
                if (samplesReq.DeviceChannelNo <= 0 || samplesReq.DeviceChannelNo > Profile!.Channels.Length)
                    throw new ArgumentException($"Запрошен недопустимый номер канала {samplesReq.DeviceChannelNo}");
                var channel = Profile.Channels[samplesReq.DeviceChannelNo - 1];
                CommandRequest queryParams;
                switch (samplesReq.AcsType)
                {
                    case AcsType.Spectrum:
                        // AcsId is a spectrum handle assigned in LoadProfileFromJson, searched in
                        // direct spectra first, then envelope spectra.
                        var prof = channel.DirectSpectrums.FirstOrDefault(sp => sp.Handle == samplesReq.AcsId);
                        int avgCount = 0;
                        if (prof is null)
                        {
                            prof = channel.EnvelopeSpectrums.FirstOrDefault(sp => sp.Handle == samplesReq.AcsId);
                        }
                        if (prof is null)
                            throw new ArgumentException($"Запрошен неизвестный профиль спектра {samplesReq.AcsId} для канала {samplesReq.DeviceChannelNo}");
                        avgCount = 0;
                        int f1 = 1;
                        // F1 is fixed at 1, F2 is the spectrum length, F3 the handle that
                        // HandleDeviceSpectrum matches on, and F4 is 0.
                        queryParams = new (samplesReq,
                            (ushort)samplesReq.SpectrumVariant, (byte)(samplesReq.DeviceChannelNo - 1), CommandCode.Spectrum,
                            0, F1: f1,
                            F2: (uint)prof.Length, F3: (uint)samplesReq.AcsId, F4: avgCount);
                        break;
                    case AcsType.Signal:
                        // For signals AcsId is an index into the channel's Signals list, not a
                        // handle.
                        if (samplesReq.AcsId < 0 || samplesReq.AcsId >= channel.Signals.Count)
                            throw new ArgumentException($"Запрошен недопустимый номер профиля сигнала {samplesReq.AcsId} для канала {samplesReq.DeviceChannelNo}");
                        var sp = channel.Signals[samplesReq.AcsId];
                        uint sampleCount;
                        double samples = sp.Frequency * sp.Duration.TotalSeconds;
                        sampleCount = (uint)samples;
                        int freqIdx = sp.GetFreqIdx(Profile.SampleRate);
                        var useFilter = sp.UseFilter;
                        // Version 1 profiles always request decimation.
                        var useDecimation = Profile.Version >= 2 ? sp.UseDecimation : true;
                        // F1 frequency index and F2 sample count are what HandleDeviceSignal later
                        // matches; F3 is 1 for decimation, and F4 is 0 when filtering is used, 1
                        // otherwise.
                        queryParams = new (samplesReq,
                            0, (byte)(samplesReq.DeviceChannelNo - 1), CommandCode.Signal,
                            0, freqIdx, sampleCount, (uint)(useDecimation ? 1 : 0), useFilter ? 0 : 1);
                        break;
                    default:
                        throw new ArgumentException($"Запрошен не поддерживаемый тип акустических данных {samplesReq.AcsType} для канала {samplesReq.DeviceChannelNo}");
                }
                // Each samples request becomes its own command with its own request ID.
                SendOrQueueCommand(queryParams);
            }
        }
    }
}
