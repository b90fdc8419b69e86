/*
 * Declares what the hub reads from and writes to its data source: active devices and units, device
 * profiles, tag configuration and current values, archive and thinned archive rows, measurements
 * and their samples, device errors, and diagnostic and measure routes.
 */
using Galvotra.Tags;

namespace Galvotra;

/// <summary>
/// What the hub needs from its data source: PostgreSQL (Database) or the API server over NATS (GalvotraNats).
/// </summary>
public interface IHubDataSource
{
    /// <summary>Raised on the first connection and on every reconnection: the hub loads its configuration again.</summary>
    event EventHandler? NeedSync;
    /// <summary>Starts connecting; NeedSync handlers must be attached before.</summary>
    void Init();
    IEnumerable<DeviceRecord> GetActiveDevices();
    (IEnumerable<UnitRecord> Units, IEnumerable<UnitChannelRecord> Channels) GetActiveUnits();
    (UnitRecord? Unit, IList<UnitChannelRecord>? Channels) GetUnit(int unitId);
    (UnitRecord Unit, IEnumerable<UnitChannelRecord> Channels) CreateUnitWithChannels(UnitRecord unit, IEnumerable<UnitChannelRecord> channels);
    DeviceProfileRecord? GetCurrentDeviceProfile(int deviceId);
    DeviceProfileRecord? GetDeviceProfile(long id);
    long? SendDeviceProfile(DeviceProfileRecord profileRecord);
    Dictionary<TagKey, Tag> GetAllTags();
    /// <summary>
    /// These params IEnumerable&lt;Tag&gt; parameters accept tags passed one by one as arguments or
    /// as a ready sequence.
    /// </summary>
    void AddOrUpdateTagConfig(params IEnumerable<Tag> newTags);
    void DeleteSingleTag(TagKey tagKey);
    void DeleteTags(IReadOnlyCollection<TagKey> tagKeys);
    void UpdateTagData(params IEnumerable<Tag> tags);
    IDictionary<int, Tag> GetTagValues(params IEnumerable<Tag> tags);
    IDictionary<int, Tag> GetTagValuesSince(DateTimeOffset ts, params IEnumerable<Tag> tags);
    void SendToArchive(IEnumerable<ArchiveRecord> arcRecords);
    void SendToThinnedArchive(IEnumerable<ThinnedArchiveRecord> rows);
    /// <summary>
    /// GetArchive selects rows by a from/to range with an optional quality and row limit.
    /// LoadFromArchive takes a start and a duration for one unit channel and a set of tag statuses.
    /// </summary>
    List<ArchiveRecord> GetArchive(int uid, int unitChannelNo, DateTimeOffset from, DateTimeOffset to, int? quality = null, int? limit = null);
    List<ArchiveRecord> LoadFromArchive(DateTimeOffset start, TimeSpan duration, UnitChannelKey channelKey, params IEnumerable<TagStatus> statuses);
    long CreateMeasurement(MeasurementRecord measurementRec);
    long SendMeasurementSamples(MeasurementSamplesRecord samples);
    void PostProcessedSamples(IEnumerable<ProcessedSamplesRecord> processedSamples);
    /// <summary>
    /// acsType and limit are optional filters that default to null.
    /// </summary>
    List<MeasurementSamplesRecord> GetMeasurementSamples(int uid, int unitChannelNo, DateTimeOffset from, DateTimeOffset to, AcsType? acsType = null, int? limit = null);
    void PostDeviceError(DeviceErrorRecord err);
    /// <summary>
    /// The route types are named through the Diagnostics namespace, which this file does not
    /// import.
    /// </summary>
    Diagnostics.DiagnosticRouteRecord? GetDiagnosticRoute(int diagnosticRouteId);
    Diagnostics.MeasureRouteRecord? GetMeasureRoute(int measureRouteId);
}
