/*
 * Public entry points for devices, units, device profiles, measurements and device errors. Each
 * marshals its SQL onto the main thread through Run, capturing the result in a local that the
 * lambda assigns and returning it after Run finishes. Reads and identity inserts wait and rethrow
 * failures. Processed samples and device errors are queued without waiting, so their failures are
 * only logged.
 */
using System.Data.Common;
using System.Text.Json;
using LinqToDB;
using LinqToDB.Data;

namespace Galvotra.Db;

public partial class Database
{
    public IEnumerable<DeviceRecord> GetActiveDevices()
    {
        List<DeviceRecord> devices = [];
        // The list is replaced inside the lambda; if the query throws, Run rethrows and the empty
        // initial list is never returned.
        Run(() => devices = MainConnection.Query<DeviceRecord>("""SELECT * FROM device WHERE "deletedAt" IS NULL""").ToList());
        return devices;
    }

    /// <summary>The units not deleted, each with its channels, and all those channels.</summary>
    public (IEnumerable<UnitRecord> Units, IEnumerable<UnitChannelRecord> Channels) GetActiveUnits()
    {
        List<UnitRecord> units = [];
        List<UnitChannelRecord> channels = [];
        // Both queries run in one task on the main thread, one after the other.
        Run(() =>
        {
            units = MainConnection.Query<UnitRecord>("""SELECT * FROM unit WHERE "deletedAt" IS NULL""").ToList();
            channels = MainConnection.Query<UnitChannelRecord>("""
                SELECT c.* FROM "unitChannel" c JOIN unit u ON u.id = c.uid WHERE u."deletedAt" IS NULL
                """).ToList();
        });
        // Groups channels by owning unit. For example, channels with Uid 1, 1 and 2 give unit 1
        // two channels and unit 2 one, and a unit with no channels gets an empty lookup entry.
        var byUnit = channels.ToLookup(c => c.Uid);
        // Returns copies of the units with Channels filled, plus the flat channel list.
        return (units.Select(u => u with { Channels = [.. byUnit[u.Id]] }).ToList(), channels);
    }

    /// <summary>The newest profile of the device.</summary>
    public DeviceProfileRecord? GetCurrentDeviceProfile(int deviceId)
        => QueryDeviceProfile("""WHERE "deviceId" = @deviceId ORDER BY "createdAt" DESC, id DESC LIMIT 1""", new { deviceId });

    /// <summary>
    /// Fetches a profile by its own id rather than the newest for a device.
    /// </summary>
    public DeviceProfileRecord? GetDeviceProfile(long id)
        => QueryDeviceProfile("WHERE id = @id", new { id });

    /// <summary>DeviceProfileRecord has two constructors, so rows are read by hand.</summary>
    private DeviceProfileRecord? QueryDeviceProfile(string condition, object parameters)
    {
        DeviceProfileRecord? profile = null;
        // Columns are read by position, so the SELECT order must match the constructor arguments.
        // contents is cast to text and parsed into a JsonElement, and SQL NULL stays null.
        Run(() => profile = MainConnection.Query(
            (DbDataReader r) => new DeviceProfileRecord(
                r.GetInt64(0), r.GetInt32(1), r.GetFieldValue<DateTimeOffset>(2),
                r.IsDBNull(3) ? null : JsonSerializer.Deserialize<JsonElement>(r.GetString(3)),
                r.IsDBNull(4) ? null : r.GetGuid(4)),
            $"""SELECT id, "deviceId", "createdAt", contents::text, "authoredByNodeGuid" FROM "deviceProfile" {condition}""",
            parameters).FirstOrDefault());
        return profile;
    }

    /// <summary>Stores the profile as a new row and returns its id.</summary>
    public long? SendDeviceProfile(DeviceProfileRecord profileRecord)
    {
        long? id = null;
        // The JSON text is cast to json in SQL, and RETURNING hands back the new id as the scalar
        // result.
        Run(() => id = MainConnection.Execute<long>("""
            INSERT INTO "deviceProfile" ("deviceId", "createdAt", contents, "authoredByNodeGuid")
            VALUES (@deviceId, @createdAt, CAST(@contents AS json), @authoredByNodeGuid)
            RETURNING id
            """, new
        {
            deviceId = profileRecord.DeviceId,
            createdAt = profileRecord.CreatedAt,
            contents = profileRecord.Contents?.GetRawText(),
            authoredByNodeGuid = profileRecord.AuthoredByNodeGuid,
        }));
        return id;
    }

    public long CreateMeasurement(MeasurementRecord measurementRec)
    {
        long id = 0;
        // The generated identity becomes the measurement's id; 0 is returned only if Run throws
        // first, and then it rethrows.
        Run(() => id = MainConnection.InsertWithInt64Identity(measurementRec));
        return id;
    }

    public long SendMeasurementSamples(MeasurementSamplesRecord samples)
    {
        long id = 0;
        Run(() => id = MainConnection.InsertWithInt64Identity(samples));
        return id;
    }

    public void PostProcessedSamples(IEnumerable<ProcessedSamplesRecord> processedSamples)
    {
        // Materialized on the caller's thread, so the queued task does not enumerate the caller's
        // sequence later on the main thread.
        var rows = processedSamples.ToList();
        // Rows are inserted one by one without a transaction; if one fails, ForEach stops and the
        // remaining rows are not inserted.
        Run(false, () => rows.ForEach(x => MainConnection.Insert(x)));
    }

    public void PostDeviceError(DeviceErrorRecord err)
        => Run(false, () => MainConnection.Insert(err));
}
