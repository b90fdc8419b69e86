// Stands in for the NATS API server, which is outside this repo, that the hub's GalvotraNats talks to.
// Serve: Galvotra.ApiServer store.json [--nats nats://127.0.0.1:4222]
//   answers each hub announce with sys.setApiServer and the hub's requests from store.json, and keeps there what the hub puts.
//   diagnosisRequest runs the project's diagnosis on the store's routes, parameters, archive and samples (and keeps the run);
//   prognosisForDateRequest / prognosisForStateRequest forecast from the stored runs.
// Send: Galvotra.ApiServer store.json --send <method> '<json>' [--hub <guid>] [--nats …]
//   sends one command to the hub (or to each hub the store knows) and prints its replies.
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using NATS.Client.Core;
using Galvotra.Diagnostics;
using Galvotra.Nats;
using Galvotra.Tags;

namespace Galvotra.ApiServer;

internal sealed class Store
{
    public List<Guid> Hubs { get; set; } = [];
    public List<DeviceRecord> Devices { get; set; } = [];
    public List<UnitRecord> Units { get; set; } = [];
    public List<TagRecord> Tags { get; set; } = [];
    public List<ArchiveRecord> Archive { get; set; } = [];
    public List<ThinnedArchiveRecord> ThinnedArchive { get; set; } = [];
    public List<DeviceProfileRecord> DeviceProfiles { get; set; } = [];
    public List<JsonObject> DeviceErrors { get; set; } = [];
    public List<JsonObject> Measurements { get; set; } = [];
    public List<MeasurementSamplesRecord> MeasurementSamples { get; set; } = [];
    public List<ProcessedSamplesRecord> ProcessedSamples { get; set; } = [];
    public List<DiagnosticRouteRecord> DiagnosticRoutes { get; set; } = [];
    public List<MeasureRouteRecord> MeasureRoutes { get; set; } = [];
    public List<DiagnosisParameterImportBatch> DiagnosisParameters { get; set; } = [];
    public List<DiagnosticRunRecord> DiagnosticRuns { get; set; } = [];
}

internal static class Program
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
    private static readonly JsonSerializerOptions storeOptions = new(Json.Options) { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly Dictionary<string, Func<JsonNode?, JsonNode?>> handlers = [];
    private static Store store = new();
    private static string storePath = "";
    private static readonly Guid me = Guid.NewGuid();
    // The hub's requests and the commands sent to it (--send) share its subject: this header marks the latter.
    private const string ToHub = "Galvotra-To-Hub";

    private static async Task<int> Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: Galvotra.ApiServer store.json [--nats url] [--send method json [--hub guid]]");
            return 2;
        }
        string? Opt(string name) => Array.IndexOf(args, name) is var i and > 0 && i + 1 < args.Length ? args[i + 1] : null;
        storePath = args[0];
        if (File.Exists(storePath))
            store = JsonSerializer.Deserialize<Store>(File.ReadAllText(storePath), Json.Options)!;
        await using var conn = new NatsConnection(NatsOpts.Default with { Url = Opt("--nats") ?? "nats://127.0.0.1:4222", Echo = false });
        var method = Opt("--send");
        if (method != null)
            return await Send(conn, method, args[Array.IndexOf(args, "--send") + 2], Opt("--hub"));
        RegisterHandlers();
        // A hub that (re)connected while this server was away announced to nobody: it is told again on every (re)connect.
        conn.ConnectionOpened += async (_, _) =>
        {
            foreach (var hub in store.Hubs.ToArray())
                _ = SetApiServer(conn, hub);
        };
        await conn.ConnectAsync();
        return await Serve(conn);
    }

    private static void Log(string text) => Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {text}");

    private static byte[] ToJson<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Json.Options);

    private static void Save()
    {
        File.WriteAllText(storePath + ".tmp", JsonSerializer.Serialize(store, storeOptions));
        File.Move(storePath + ".tmp", storePath, true);
    }

    private static async Task<int> Serve(NatsConnection conn)
    {
        await using var sub = await conn.SubscribeCoreAsync<byte[]>("galvotra.hub.*");
        Log($"API server {me} serving {storePath} on {conn.Opts.Url}");
        await foreach (var msg in sub.Msgs.ReadAllAsync())
        {
            try
            {
                if (msg.Subject == "galvotra.hub.connected")
                {
                    var hub = Guid.Parse(JsonSerializer.Deserialize<Announce>(msg.Data, Json.Options)!.Guid);
                    if (!store.Hubs.Contains(hub))
                    {
                        store.Hubs.Add(hub);
                        Save();
                    }
                    _ = SetApiServer(conn, hub);
                    continue;
                }
                var cmd = JsonSerializer.Deserialize<ApiCommand>(msg.Data, Json.Options)!;
                // Commands for the hub (e.g. from --send) come on the same subject; only the hub's requests are answered.
                if (msg.Headers?.ContainsKey(ToHub) == true || cmd.Iface != "hub" || !handlers.TryGetValue(cmd.Method, out var handler))
                {
                    Log($"not answering {cmd.Iface}.{cmd.Method} on {msg.Subject}");
                    continue;
                }
                ApiResponse response;
                try
                {
                    response = ApiResponse.Finish(handler(cmd.Data));
                    if (!cmd.Method.StartsWith("get"))
                        Save();
                }
                catch (Exception e)
                {
                    response = ApiResponse.Error(e.Message);
                }
                Log($"{cmd.Method} from {msg.Subject}: {(response.Success ? "ok" : response.Message)}");
                if (msg.ReplyTo != null)
                    await conn.PublishAsync(msg.ReplyTo, ToJson(response));
            }
            catch (Exception e)
            {
                Log($"bad message on {msg.Subject}: {e.Message}");
            }
        }
        return 0;
    }

    private static async Task SetApiServer(NatsConnection conn, Guid hub)
    {
        var cmd = new ApiCommand(ApiIface.Sys, "setApiServer", JsonSerializer.SerializeToNode(new Announce(me.ToString("D")), Json.Options));
        try
        {
            using var cts = new CancellationTokenSource(Timeout);
            var reply = await conn.RequestAsync<byte[], byte[]>($"galvotra.hub.{hub:D}", ToJson(cmd), cancellationToken: cts.Token);
            Log($"hub {hub} answered setApiServer: {Encoding.UTF8.GetString(reply.Data ?? [])}");
        }
        catch (Exception e)
        {
            Log($"hub {hub} did not answer setApiServer: {e.Message}");
        }
    }

    private static async Task<int> Send(NatsConnection conn, string method, string json, string? hubArg)
    {
        List<Guid> hubs = hubArg != null ? [Guid.Parse(hubArg)] : store.Hubs;
        if (hubs.Count == 0)
        {
            Log($"no hub in {storePath}; give --hub");
            return 2;
        }
        var ok = true;
        foreach (var hub in hubs)
        {
            var inbox = conn.NewInbox();
            await using var sub = await conn.SubscribeCoreAsync<byte[]>(inbox);
            await conn.PublishAsync($"galvotra.hub.{hub:D}", ToJson(new ApiCommand(ApiIface.Hub, method, JsonNode.Parse(json))),
                new NatsHeaders { [ToHub] = "1" }, replyTo: inbox);
            using var cts = new CancellationTokenSource(Timeout);
            try
            {
                ApiResponse response;
                do
                {
                    var msg = await sub.Msgs.ReadAsync(cts.Token);
                    Console.WriteLine(Encoding.UTF8.GetString(msg.Data ?? []));
                    response = JsonSerializer.Deserialize<ApiResponse>(msg.Data, Json.Options)!;
                } while (response.Progress < 100);
                ok &= response.Success;
            }
            catch (OperationCanceledException)
            {
                Log($"hub {hub} gave no final reply to {method} within {Timeout.TotalSeconds} s");
                ok = false;
            }
        }
        return ok ? 0 : 1;
    }

    private static void On<T>(string method, Func<T, object?> handle, JsonSerializerOptions? options = null)
        => handlers[method] = data => JsonSerializer.SerializeToNode(handle(data.Deserialize<T>(options ?? Json.Options)!), options ?? Json.Options);

    private static long NextId<T>(List<T> rows, Func<T, long> id) => rows.Count == 0 ? 1 : rows.Max(id) + 1;

    private static bool Matches(TagFilter f, TagRecord t)
        => (f.DeviceId == null || f.DeviceId == t.DeviceId) && (f.Uid == null || f.Uid == t.Uid) && (f.Addr == null || f.Addr == t.Addr)
            && (f.CategoryId == null || f.CategoryId == t.TagCategoryId) && (f.Keys == null || f.Keys.Contains(t.Key))
            && (f.Ids == null || f.Ids.Contains(t.Id));

    private static IEnumerable<DiagnosticRunRecord> Runs(int? uid, int? routeId, DateTimeOffset? from, DateTimeOffset? till, bool tillInclusive)
        => store.DiagnosticRuns.Where(r => (uid == null || r.Uid == uid) && (routeId == null || r.DiagnosticRouteId == routeId)
            && (from == null || r.Date >= from) && (till == null || r.Date < till || tillInclusive && r.Date == till)).OrderBy(r => r.Date);

    private static void RegisterHandlers()
    {
        On<DeviceFilter>("getDevices", f => store.Devices.Where(d => (f.Ids == null || f.Ids.Contains(d.Id))
            && (f.IsDeleted == null || f.IsDeleted == (d.DeletedAt != null))));
        On<UnitFilter>("getUnits", f => store.Units.Where(u => (f.Uids == null || f.Uids.Contains(u.Id))
            && (f.IsDeleted == null || f.IsDeleted == (u.DeletedAt != null))));

        On<TagFilter>("getTags", f => store.Tags.Where(t => Matches(f, t)).Select(t => f.IncludeData ? t : t with { Data = null }));
        On<TagFilter>("getTagValues", f => store.Tags.Where(t => t.Data != null && Matches(f, t) && (f.Since == null || t.Data.LastUpdatedAt > f.Since))
            .Select(t => t.Data));
        On<List<TagRecord>>("putTags", recs => recs.Select(r =>
        {
            var i = store.Tags.FindIndex(t => t.DeviceId == r.DeviceId && t.Uid == r.Uid && t.Addr == r.Addr && t.TagCategoryId == r.TagCategoryId);
            var id = i >= 0 ? store.Tags[i].Id : (int)NextId(store.Tags, t => t.Id);
            var now = GalvotraTime.Now;
            var stored = r with { Id = id, LastUpdatedAt = now, Data = new TagDataRecord(id, r.Data?.Value, now) };
            if (i >= 0) store.Tags[i] = stored; else store.Tags.Add(stored);
            return stored;
        }).ToList());
        On<List<TagKey>>("deleteTags", keys => store.Tags.RemoveAll(t => keys.Contains(t.Key)));
        On<List<TagDataRecord>>("updateTags", recs =>
        {
            var now = GalvotraTime.Now;
            List<int> missing = [];
            foreach (var r in recs)
            {
                var i = store.Tags.FindIndex(t => t.Id == r.Id);
                if (i < 0) missing.Add(r.Id); else store.Tags[i] = store.Tags[i] with { Data = r with { LastUpdatedAt = now } };
            }
            return new TagUpdateResult(now, missing);
        });

        On<List<ArchiveRecord>>("addToArchive", rows =>
        {
            var id = NextId(store.Archive, a => a.Id);
            store.Archive.AddRange(rows.Select((r, i) => r with { Id = id + i }));
            return rows.Count;
        });
        On<ArchiveFilter>("getArchive", f =>
        {
            // A status comes over JSON as its DA word only (TagStatusJsonConverter); a row keeps the UA code: compared by quality.
            var qualities = f.Statuses?.Select(s => TagQuality.FromDa(s.DaStatus)).ToHashSet();
            var rows = store.Archive.Where(a => a.Uid == f.Uid && (f.UnitChannelNos == null || f.UnitChannelNos.Contains(a.UnitChannelNo))
                && (f.From == null || a.Ts >= f.From) && (f.Till == null || a.Ts <= f.Till)
                && (qualities == null || qualities.Contains(TagQuality.FromUa((uint)a.Quality)))).OrderBy(a => a.Ts);
            return rows.Take(f.Limit ?? int.MaxValue);
        });
        On<List<ThinnedArchiveRecord>>("addToThinnedArchive", rows =>
        {
            var id = NextId(store.ThinnedArchive, a => a.Id ?? 0);
            store.ThinnedArchive.AddRange(rows.Select((r, i) => r with { Id = id + i }));
            return rows.Count;
        });
        On<List<ProcessedSamplesRecord>>("putProcessedSamples", rows =>
        {
            store.ProcessedSamples.AddRange(rows);
            return rows.Count;
        });
        On<JsonObject>("deviceError", err =>
        {
            store.DeviceErrors.Add(err);
            return true;
        });

        On<DeviceProfileFilter>("getDeviceProfile", f => f.Id != null
            ? store.DeviceProfiles.Find(p => p.Id == f.Id)
            : store.DeviceProfiles.Where(p => p.DeviceId == f.DeviceId).MaxBy(p => p.CreatedAt));
        On<DeviceProfileRecord>("putDeviceProfile", p =>
        {
            var stored = p with { Id = NextId(store.DeviceProfiles, x => x.Id), CreatedAt = p.CreatedAt == default ? GalvotraTime.Now : p.CreatedAt };
            store.DeviceProfiles.Add(stored);
            return stored;
        });
        On<JsonObject>("putMeasurement", m =>
        {
            var id = NextId(store.Measurements, x => (long)x["id"]!);
            m["id"] = id;
            store.Measurements.Add(m);
            return id;
        });
        On<MeasurementSamplesRecord>("putMeasurementSamples", s =>
        {
            var id = NextId(store.MeasurementSamples, x => x.Id);
            store.MeasurementSamples.Add(s with { Id = id });
            return id;
        });
        On<MeasurementSamplesFilter>("getMeasurementSamples", f => store.MeasurementSamples
            .Where(s => s.UnitId == f.Uid && s.UnitChannelNo == f.UnitChannelNo && s.Ts >= f.From && s.Ts <= f.Till
                && (f.AcsType == null || s.AcsType == f.AcsType))
            .OrderByDescending(s => s.Ts).Take(f.Limit ?? int.MaxValue));

        On<DiagnosticRouteFilter>("getDiagnosticRoutes", f => store.DiagnosticRoutes
            .Where(r => (f.Ids == null || f.Ids.Contains(r.Id)) && (f.Uid == null || r.Uid == f.Uid)));
        On<MeasureRouteFilter>("getMeasureRoutes", f => store.MeasureRoutes
            .Where(r => (f.Ids == null || f.Ids.Contains(r.Id)) && (f.Uid == null || r.Uid == f.Uid)));
        On<DiagnosticRouteFixtureImportBatch>("putDiagnosticRouteFixture", b =>
        {
            store.DiagnosticRoutes.RemoveAll(r => r.Id == b.DiagnosticRoute.Id);
            store.DiagnosticRoutes.Add(b.DiagnosticRoute with { MeasureRoute = null });
            store.MeasureRoutes.RemoveAll(r => r.Id == b.MeasureRoute.Id);
            store.MeasureRoutes.Add(b.MeasureRoute);
            return new DiagnosticRouteFixtureImportResult(1, b.DiagnosticRoute.Items.Count, 1, b.MeasureRoute.Items.Count);
        }, DiagnosticTransportJson.Options);
        On<DiagnosisParameterFilter>("getDiagnosisParameters", f => store.DiagnosisParameters.Where(b => b.Uid == f.Uid)
            .SelectMany(b => b.Bindings.Where(x => x.DiagnosticRouteId == f.DiagnosticRouteId).OrderBy(x => x.SortOrder)
                .Join(b.Parameters, x => x.DiagnosisParameterId, p => p.Id,
                    (x, p) => p with { DiagnosticRouteId = x.DiagnosticRouteId, RouteItemId = x.RouteItemId, SourceTagAddr = x.SourceTagAddr })));
        On<DiagnosisParameterImportBatch>("putDiagnosisParameters", b =>
        {
            var old = store.DiagnosisParameters.Find(x => x.Uid == b.Uid);
            store.DiagnosisParameters.Remove(old!);
            store.DiagnosisParameters.Add(old == null ? b : b with
            {
                Parameters = [.. b.Parameters, .. old.Parameters.Where(p => b.Parameters.All(n => n.Id != p.Id))],
                Bindings = [.. b.Bindings.Union(old.Bindings)],
            });
            return new DiagnosisParameterImportResult(b.Parameters.Count, b.Bindings.Count);
        }, DiagnosticTransportJson.Options);

        On<DiagnosticHistoryPoint>("putDiagnosticHistory", p =>
        {
            var run = DiagnosticRunRecord.FromHistoryPoint(NextId(store.DiagnosticRuns, r => r.Id), p);
            store.DiagnosticRuns.Add(run);
            return run.Id;
        }, DiagnosticTransportJson.Options);
        On<DiagnosticHistoryRequestFilter>("getDiagnosticHistory", f => Runs(f.Uid, f.DiagnosticRouteId, f.From, f.Till, true).Select(r => r.ToHistoryPoint()));
        On<DiagnosticRunRequestFilter>("getDiagnosticRuns", f => Runs(f.Uid, f.DiagnosticRouteId, f.From, f.Till, true));
        On<DiagnosticRunQuery>("queryDiagnosticRuns", q =>
        {
            q = q.Normalize();
            var runs = Runs(q.Uid, q.DiagnosticRouteId, q.From, q.Till, false);
            return new DiagnosticRunQueryResult(q, (q.LatestFirst ? runs.Reverse() : runs).Take(q.Limit)
                .Select(r => r with { States = q.IncludeStates ? r.States : [], CalculationTrace = q.IncludeCalculationTrace ? r.CalculationTrace : null })
                .ToList());
        }, DiagnosticTransportJson.Options);
        On<DiagnosticRunCleanupQuery>("cleanupDiagnosticRuns", q =>
        {
            q = q.Normalize();
            var runs = Runs(q.Uid, q.DiagnosticRouteId, q.From, q.Till, false).Where(r => q.OlderThan == null || r.Date < q.OlderThan).Take(q.Limit).ToList();
            long states = runs.Sum(r => r.States.Count), items = runs.Sum(r => r.CalculationTrace?.Items.Count ?? 0);
            if (q.DryRun)
                return new DiagnosticRunCleanupResult(q, runs.Count, states, items, 0, 0, 0, 0, 0);
            store.DiagnosticRuns.RemoveAll(runs.Contains);
            return new DiagnosticRunCleanupResult(q, runs.Count, states, items, 0, runs.Count, states, items, 0);
        }, DiagnosticTransportJson.Options);

        On<DiagnosisRequest>("diagnosisRequest", r => DiagnosticDataSourceRunner.Run(DispatchProxy.Create<IStoreSource, StoreSource>(),
            new DiagnosticDataSourceRunRequest(r.Uid, r.DiagnosticRouteId, r.Date)).Result, DiagnosticTransportJson.Options);
        On<PrognosisForDateRequest>("prognosisForDateRequest",
            r => Prognosis(DiagnosticPrognosisBuilder.ForDate(History(r), r.PrognosisDate)), DiagnosticTransportJson.Options);
        On<PrognosisForStateRequest>("prognosisForStateRequest",
            r => Prognosis(DiagnosticPrognosisBuilder.ForState(History(r), r.PrognosisState)), DiagnosticTransportJson.Options);
    }

    private static List<DiagnosticHistoryPoint> History(DiagnosticsBase r)
        => Runs(r.Uid, r.DiagnosticRouteId, null, null, true).Select(x => x.ToHistoryPoint()).ToList();

    private static DiagnosticsResult Prognosis(DiagnosticPrognosisResult p) => new(p.State, p.Date, p.Comment, Prognosis: p);

    /// <summary>A handler of this server called in-process.</summary>
    internal static T Call<T>(string method, object data, JsonSerializerOptions? options = null)
        => handlers[method](JsonSerializer.SerializeToNode(data, data.GetType(), options ?? Json.Options)).Deserialize<T>(options ?? Json.Options)!;

    internal static DiagnosticRouteRecord? Route(int id) => store.DiagnosticRoutes.Find(r => r.Id == id) is { } route
        ? route with { MeasureRoute = store.MeasureRoutes.Find(m => m.Id == route.MeasureRouteId) }
        : null;
}

/// <summary>The store as the data source of the diagnosis: what the diagnosis reads goes through the handlers above.</summary>
public interface IStoreSource : IHubDataSource, IDiagnosisParameterDataSource, IDiagnosticHistoryDataSource;

public class StoreSource : DispatchProxy
{
    protected override object? Invoke(MethodInfo? method, object?[]? a) => method!.Name switch
    {
        nameof(IHubDataSource.GetDiagnosticRoute) => Program.Route((int)a![0]!),
        nameof(IDiagnosisParameterDataSource.GetDiagnosisParameters) =>
            Program.Call<List<DiagnosisParameterRecord>>("getDiagnosisParameters", new DiagnosisParameterFilter((int)a![0]!, (int)a[1]!)),
        nameof(IHubDataSource.GetArchive) => Program.Call<List<ArchiveRecord>>("getArchive",
            new ArchiveFilter((int)a![0]!, [(int)a[1]!], (DateTimeOffset)a[2]!, (DateTimeOffset)a[3]!, null, (int?)a[5])),
        nameof(IHubDataSource.GetMeasurementSamples) => Program.Call<List<MeasurementSamplesRecord>>("getMeasurementSamples",
            new MeasurementSamplesFilter((int)a![0]!, (int)a[1]!, (DateTimeOffset)a[2]!, (DateTimeOffset)a[3]!, (AcsType?)a[4], (int?)a[5])),
        nameof(IDiagnosticHistoryDataSource.SaveDiagnosticHistoryPoint) =>
            Program.Call<long>("putDiagnosticHistory", a![0]!, DiagnosticTransportJson.Options),
        _ => throw new NotSupportedException($"the diagnosis of the API server stand-in reads no {method.Name}"),
    };
}
