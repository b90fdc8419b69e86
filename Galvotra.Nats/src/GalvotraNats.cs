using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using DynamicData;
using Microsoft.Extensions.Logging;
using NATS.Client.Core;
using NATS.Client.Serializers.Json;
using Galvotra.Aspects;
using Galvotra.Diagnostics;
using Galvotra.Tags;

namespace Galvotra.Nats;

/// <summary>
/// Implementación por NATS de Diagnostics. Modelo "master-slave".
/// </summary>
public class GalvotraNats : IHubDataSource, IDiagnosticHistoryDataSource, IDiagnosticRunDataSource, IDiagnosticRunQueryDataSource,
    IDiagnosticRunCleanupDataSource, IDiagnosisParameterDataSource, IDiagnosisParameterImportDataSource, IAsyncDisposable
{
    private static readonly ILogger logger = AppConfig.GetLogger<GalvotraNats>();
    private readonly string ownTopic;
    private readonly ServerConnPolicy connPolicy;
    private readonly List<Uri> serverUris = new List<Uri>();
    private static readonly GalvotraNatsJsonCommandSerializer serializer = new();
    private readonly Thread workThread = new(NatsClientThreadProc) { IsBackground = true, Name = "NATS thread" };
    private readonly ManualResetEventSlim threadStartedEvent = new();
    private readonly CancellationTokenSource threadShutdownSource = new();

    /// <summary>
    /// Since NetsClient uses ValueTask instead of Task and asynchronous AwaitOnCompleted
    /// calls instead of AwaitUnsafeOnCompleted and passes a non-preexisting SynchronizationContext
    /// to the chain of those calls, we need future continuations (i.e., the rest of the "async"
    /// schedule) to preserve the exception state inside a thread. Hence the separate above thread proc
    /// with it's own channel to send commands from other parts of the program.
    /// </summary>
    private readonly ConcurrentQueue<ApiCommand> outgoingNotifications = new();
    private readonly ConcurrentQueue<ApiRequest> outgoingRequests = new();
    private readonly AutoResetEvent threadAwakeEvt = new(false);
    private volatile bool receivedApiResponse;

    private readonly ConcurrentDictionary<string, Action<NatsRequest>> requestHandlers = new();

    private TimeSpan requestTimeout = TimeSpan.FromSeconds(15);
    private readonly ManualResetEventSlim connectedEvt = new(false);
    private INatsSub<ApiCommand>? subIncoming;

    public event EventHandler? NeedSync;

    /// <summary>
    /// Initializes a new instance of GalvotraNats class.
    /// </summary>
    /// <param name="natsUris">Set of NATS instance URIs.</param>
    /// <param name="clusterOutConnPolicy">The server connection policy to use.</param>
    public GalvotraNats(IEnumerable<Uri> natsUris, ServerConnPolicy clusterOutConnPolicy)
    {
        ownTopic = $"galvotra.hub.{AppConfig.NodeGuid:D}";
        this.connPolicy = clusterOutConnPolicy;
        serverUris.AddRange(natsUris);

        if (serverUris.Count == 0)
            throw new ArgumentException("no server URIs provided", nameof(natsUris));
        if (serverUris.Any(x => x == null))
            throw new ArgumentException("at least one null server URI provided", nameof(natsUris));
    }

    public void Init()
    {
        this.workThread.Start(this);
        this.threadStartedEvent.Wait();
    }

    public async ValueTask DisposeAsync()
    {
        this.threadShutdownSource.Cancel();
        this.threadAwakeEvt.Set();
    }

    /// <summary>
    /// Timeout for requests-responses. If no response is received within this time,
    /// it is considered a failure.
    /// </summary>
    public TimeSpan RequestTimeout { get => requestTimeout;
        set
        {
            if (value.Ticks < 0) throw new ArgumentOutOfRangeException(nameof(value), "timeout cannot be negative");
            requestTimeout = value;
        }
    }
    /// <summary>
    /// Gets or sets the timestamp of the last announce.
    /// </summary>
    private DateTimeOffset LastAnnounceWasAt { get; set; }

    private static readonly TimeSpan pingInterval = TimeSpan.FromSeconds(10);


    
    /// <summary>
    /// The thread proc to work with NATS from inside.
    /// </summary>
    private async static void NatsClientThreadProc(object? arg)
    {
        var self = (arg as GalvotraNats) ?? throw new ArgumentNullException(nameof(arg));

        var firstError = false;
        int curServerIx = (self.connPolicy == ServerConnPolicy.RandomServerEveryConn)
            ? Random.Shared.Next(self.serverUris.Count)
            : -1;
        NatsConnection conn;
        while (true)
        {
            conn = null;
            try
            {
                curServerIx = (self.connPolicy == ServerConnPolicy.RandomServerEveryRetry)
                    ? Random.Shared.Next(self.serverUris.Count)
                    : ((curServerIx + 1) % self.serverUris.Count);
                conn = new NatsConnection(NatsOpts.Default with { 
                    Url = self.serverUris[curServerIx].ToString(),
                    Echo = false,
                    SerializerRegistry = NatsJsonSerializerRegistry.Default,
                    WaitUntilSent = false,
                });
                conn.ConnectionOpened += self.OnConnectionOpened;
                conn.ConnectionDisconnected += self.OnConnectionDisconnected;
                await conn.ConnectAsync();
                break;
            }
            catch (System.Exception ex)
            {
                if (!firstError) logger.LogCritical(ex, "could not start NATS");
                firstError = true;
                if (conn != null) await conn.DisposeAsync();
                Thread.Sleep(2000);
                conn = null;
            }
        }
        async Task connectedEvtWaiter()
        {
            try
            {
                while (true)
                {
                    self.connectedEvt.Wait(self.threadShutdownSource.Token);
                    var now = GalvotraTime.Now;
                    var delta = now - self.LastAnnounceWasAt;
                    if (delta < pingInterval)
                    {
                        await Task.Delay(pingInterval - delta, self.threadShutdownSource.Token);
                        continue;
                    }
                    var me = new Announce(AppConfig.NodeGuid.ToString("D"));
                    logger.LogDebug("sending ping to API server");
                    self.LastAnnounceWasAt = now;
                    try
                    {
                        await conn.PublishAsync("galvotra.hub.connected", me, cancellationToken: self.threadShutdownSource.Token);
                    }
                    catch (Exception e)
                    {
                        logger.LogError(e, "sending ping to API server failed");
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
        var connectedWaiter = Task.Run(connectedEvtWaiter);
        self.threadStartedEvent.Set();
        try
        {
            while (!self.threadShutdownSource.IsCancellationRequested)
            {
                try
                {
                    self.threadAwakeEvt.WaitOne();
                    if (self.threadShutdownSource.IsCancellationRequested)
                        break;
                    while (self.outgoingNotifications.TryDequeue(out ApiCommand? cmd))
                    {
                        self.connectedEvt.Wait(self.threadShutdownSource.Token);
                        await conn.PublishAsync(self.ownTopic, cmd, serializer: GalvotraNats.serializer,
                            cancellationToken: self.threadShutdownSource.Token);
                    }

                    // Execute RPC calls
                    while (self.outgoingRequests.TryDequeue(out ApiRequest? req))
                    {
                        self.connectedEvt.Wait(self.threadShutdownSource.Token);
                        NatsMsg<ApiCommand> wrappedReq = new()
                        {
                            Connection = conn,
                            Data = req.Request,
                            Subject = self.ownTopic,
                        };
                        try
                        {
                            using var secondsHaveExpiredCT = CancellationTokenSource.CreateLinkedTokenSource([self.threadShutdownSource.Token]);
                            secondsHaveExpiredCT.CancelAfter(self.RequestTimeout);
                            NatsSubOpts opts = new NatsSubOpts { IdleTimeout = self.RequestTimeout };
                            var result = await conn.RequestAsync(ref wrappedReq, GalvotraNats.serializer, (INatsDeserialize<ApiResponse>)GalvotraNats.serializer, replyOpts: opts, cancellationToken: secondsHaveExpiredCT.Token);
                            req.Response = result.Data;
                        }
                        catch (OperationCanceledException)
                        {
                            logger.LogError("NATS request timeout: iface={iface}, method={method} subject={subject}", req.Request.Iface, req.Request.Method, self.ownTopic);
                            req.Response = ApiResponse.Error("timeout");
                        }
                        catch (Exception e)
                        {
                            logger.LogError(e, "NATS request failed: iface={iface}, method={method} subject={subject}", req.Request.Iface, req.Request.Method, self.ownTopic);
                            req.Response = ApiResponse.Error(e.Message);
                        }
                        finally
                        {
                            req.ReadyEvent.Set();
                            self.threadAwakeEvt.Set();
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.LogError(e, "ignoring exception inside thread proc");
                }
            }
        }
        finally
        {
            await connectedWaiter;
            await conn.DisposeAsync();
        }
    }

    private async ValueTask OnConnectionOpened(object? sender, NatsEventArgs args)
    {
        var conn = (sender as NatsConnection) ?? throw new System.ArgumentNullException(nameof(sender));

        logger.LogWarning("NATS connected: {msg}", args.Message);

        receivedApiResponse = false;

        // NATS.Net renews the subscription of the last connection itself; it is dropped so commands are not handled twice.
        if (this.subIncoming != null) await this.subIncoming.DisposeAsync();
        var subIncoming = this.subIncoming = await conn.SubscribeCoreAsync<ApiCommand>(ownTopic, serializer: serializer, cancellationToken: threadShutdownSource.Token);
        var me = new Announce(AppConfig.NodeGuid.ToString("D"));
        try
        {
            logger.LogInformation("sending initial announce to API server");
            await conn.PublishAsync("galvotra.hub.connected", me, serializer: serializer, cancellationToken: threadShutdownSource.Token);
        }
        catch (Exception e)
        {
            logger.LogError(e, "error while sending initial announce after connect");
            return;
        }
        LastAnnounceWasAt = GalvotraTime.Now;
        
        try
        {
            while (!receivedApiResponse)
            {
                var msg = await subIncoming.Msgs.ReadAsync(threadShutdownSource.Token);
                HandleMsgFromApiServer(msg);
                if (!receivedApiResponse)
                {
                    logger.LogInformation("ignoring unexpected message from API server: {msg}", msg);
                }
            }
        }
        catch (OperationCanceledException)
        {
            logger.LogInformation("aborting OnConnectionOpened due to thread shutdown");
            await subIncoming.DisposeAsync();
            return;
        }
        logger.LogInformation("got initial response from API server, now we're fully connected");
        connectedEvt.Set();

        // From this time on - handle messages in the background
        NeedSync?.Invoke(this, EventArgs.Empty);
        Task.Run(async () =>
        {
            try
            {
                await foreach(var msg in subIncoming.Msgs.ReadAllAsync(threadShutdownSource.Token))
                {
                    HandleMsgFromApiServer(msg);
                }
            }
            catch (OperationCanceledException)
            {
                logger.LogInformation("NATS message reading ended");
            }
            catch (Exception e)
            {
                logger.LogError(e, "NATS message reading ended due to error");
            }
            finally
            {
                subIncoming?.DisposeAsync();
            }
        });
    }

    private async ValueTask OnConnectionDisconnected(object? sender, NatsEventArgs args)
    {
        connectedEvt.Reset();
        logger.LogWarning("NATS disconnected: {msg}", args.Message);
#pragma warning disable CS1998 // метод, добавленный в качестве метода обработчика событий, является асинхронным, но в методе отсутствуют операторы await.
    } // Так надо. Иначе .NET не равнозначный неасинхронному методу-обработчику, возвращающий void
#pragma warning restore CS1998 // метод, добавленный в качестве метода обработчика событий, является асинхронным, но в методе отсутствуют операторы await.

    /// <summary>
    /// Handles incoming message from the API server.
    /// </summary>
    [Log(false)]
    private void HandleMsgFromApiServer(NatsMsg<ApiCommand> msg)
    {
#if DEBUG
        var L = logger;
        const LogLevel LEVEL = LogLevel.Trace;
        bool LOGGING_ENABLED = L.IsEnabled(LEVEL);
        var PREFIX = $"{(this.GetType().Name)}.{(MethodBase.GetCurrentMethod()!.Name)}: ";
        if (LOGGING_ENABLED) // если в вызываемых методе или методах ниже будет записано в трассу, будет видно, где именно был входной вызов метода
            L.Log(LEVEL, $"{(PREFIX)} started.");
        try
        {
#endif
            var cmd = msg.Data;
            if (cmd == null)
            {
                logger.LogDebug("ignoring null ApiCommand");
            }
            else if (cmd.Data == null)
            {
                logger.LogInformation("ignoring {cmd} due to empty command's {dataName}", cmd, nameof(cmd.Data));
            }
            else
            {
                NatsBouncer? bouncer = null;
                if (msg.ReplyTo != null)
                    bouncer = new NatsBouncer(msg, threadAwakeEvt);

                Enum.TryParse(cmd.Iface, ignoreCase: true, out ApiIface iface);
                switch (iface)
                {
                    case ApiIface.Sys:
                        HandleSysCommand(cmd.Method, cmd.Data, bouncer);
                        break;
                    case ApiIface.Hub:
                        HandleHubCommand(cmd.Method, cmd.Data, bouncer);
                        break;
                    default:
                        logger.LogDebug("ignoring unknown command interface {iface}", cmd.Iface);
                        break;
                }
            }
#if DEBUG
            if (LOGGING_ENABLED)
                L.Log(LEVEL, $"{(PREFIX)} finished.");
        }
        catch (System.Exception ex)
        {
            if (L.IsEnabled(LogLevel.Warning))
            {
                var FAIL_MESSAGE = $"{PREFIX} failed";
                L.Log(LogLevel.Warning, ex, FAIL_MESSAGE);
            }
            throw;
        }
#endif
    }

    private void HandleHubCommand(string method, System.Text.Json.Nodes.JsonNode data, NatsBouncer? bouncer)
    {
        if (requestHandlers.TryGetValue(method, out var handler))
        {
            var req = new NatsRequest(data, bouncer);
            handler(req);
        }
        else
        {
            logger.LogWarning("no handler for {method}", method);
        }
    }
    private void HandleSysCommand(string method, System.Text.Json.Nodes.JsonNode data, NatsBouncer? bouncer)
    {
        if (method == "setApiServer")
        {
            logger.LogDebug("API server announced via sys:setApiServer: {data}", data);
            bouncer?.Reply(true);
            receivedApiResponse = true;
        }
        else
        {
            logger.LogWarning("ignoring unknown sys method {method}", method);
            bouncer?.ReplyError("unknown sys method: " + method);
        }
    }

    /// <summary>
    /// Queues a notification to be published to the API server by the NATS thread.
    /// </summary>
    /// <param name="cmd">The command to publish.</param>
    [Log(false)]
    private void Publish(ApiCommand cmd)
    {
#if DEBUG
        var L = logger;
        const LogLevel LEVEL = LogLevel.Trace;
        bool LOGGING_ENABLED = L.IsEnabled(LEVEL);
        var PREFIX = $"{(this.GetType().Name)}.{(MethodBase.GetCurrentMethod()!.Name)}: ";
        if (LOGGING_ENABLED) // если в вызываемых методе или методах ниже будет записано в трассу, будет видно, где именно был входной вызов метода
            L.Log(LEVEL, $"{(PREFIX)} started.");
        try
        {
#endif
            outgoingNotifications.Enqueue(cmd);
            threadAwakeEvt.Set();
#if DEBUG
            if (LOGGING_ENABLED)
                L.Log(LEVEL, $"{(PREFIX)} finished.");
        }
        catch (System.Exception ex)
        {
            if (L.IsEnabled(LogLevel.Warning))
            {
                var FAIL_MESSAGE = $"{PREFIX} failed";
                L.Log(LogLevel.Warning, ex, FAIL_MESSAGE);
            }
            throw;
        }
#endif
    }

    [Log(false)]
    private async Task<ApiResponse?> Request(ApiCommand req)
    {
#if DEBUG
        var L = logger;
        const LogLevel LEVEL = LogLevel.Trace;
        bool LOGGING_ENABLED = L.IsEnabled(LEVEL);
        var PREFIX = $"{(this.GetType().Name)}.{(MethodBase.GetCurrentMethod()!.Name)}: ";
        if (LOGGING_ENABLED) // если в вызываемых методе или методах ниже будет записано в трассу, будет видно, где именно был входной вызов метода
            L.Log(LEVEL, $"{(PREFIX)} started.");
        try
        {
#endif
            var reqObj = new ApiRequest(req);
            outgoingRequests.Enqueue(reqObj);
            threadAwakeEvt.Set();
            ApiResponse? result;
            if (!await Task.Run(() => reqObj.ReadyEvent.Wait(RequestTimeout)))
            {
                logger.LogError("NATS request wait timed out (no ReadyEvent): iface={iface}, method={method}", req.Iface, req.Method);
                result = ApiResponse.Error("timeout");
            }
            else
            {
                if (reqObj.Response == null)
                {
                    logger.LogWarning("null response for NATS request '{req}'", req);
                }
                else if (!reqObj.Response.Success)
                {
                    logger.LogWarning("NATS request (iface={iface}, method={method} subject={subject}) failed: {mesage}", req.Iface, req.Method, ownTopic, reqObj.Response.Message);
                }
                result = reqObj.Response;
            }
#if DEBUG
            if (LOGGING_ENABLED)
                L.Log(LEVEL, $"{(PREFIX)} finished.");
#endif
            return result;
#if DEBUG
        }
        catch (System.Exception ex)
        {
            if (L.IsEnabled(LogLevel.Warning))
            {
                var FAIL_MESSAGE = $"{PREFIX} failed";
                L.Log(LogLevel.Warning, ex, FAIL_MESSAGE);
            }
            throw;
        }
#endif
    }

    /// <inheritdoc/>
    public void ListenOn(string method, Action<NatsRequest> handler)
    {
        if (!requestHandlers.TryAdd(method.PascalToCamelCase(), handler))
            throw new InvalidOperationException($"duplicate listeners for '{method}' NATS method");
    }

    /// <inheritdoc/>
    public void ListenOn<RequestT>(Action<NatsRequest<RequestT>> handler, object? validationCtxObj = null)
    {
        ListenOn<RequestT>(typeof(RequestT).Name.PascalToCamelCase(), handler, validationCtxObj);
    }

    /// <inheritdoc/>
    public void ListenOn<RequestT>(string method, Action<NatsRequest<RequestT>> handler, object? validationCtxObj = null)
    {
        ListenOn(method, x =>
        {
            RequestT? request;
            try
            {
                request = x.RequestJson.Deserialize<RequestT>(Json.Options);
            }
            catch (JsonException e)
            {
                logger.LogWarning(e, "failed to parse '{method}' message", method);
                x.Bouncer?.ReplyError($"failed to parse '{method}' message: {e.Message}");
                return;
            }
            if (request == null)
            {
                logger.LogWarning("got null request upon deserialization of '{method}': {json}", method, x.RequestJson.ToJsonString());
                x.Bouncer?.ReplyError($"null request for '{method}'");
                return;
            }
            if (validationCtxObj != null && request is IValidatableObject validatable)
            {
                var validationContext = new ValidationContext(validationCtxObj);
                var result = validatable.Validate(validationContext);
                if (result.Any())
                {
                    List<object?> logArgs = [typeof(RequestT).FullName];
                    logArgs.AddRange(result);
                    logger.LogWarning("incoming {type} request failed validation: {errors}", logArgs.ToArray());
                    x.Bouncer?.ReplyError(string.Join("; ", result.Select(r => r.ErrorMessage)));
                    return;
                }
            }

            var req = new NatsRequest<RequestT>(request, x.Bouncer);
            handler(req);
        });
    }

    /// <inheritdoc/>
    public void Unlisten(string method)
    {
        requestHandlers.TryRemove(method, out _);
    }

    /// <inheritdoc/>
    public void UnlistenAll()
    {
        requestHandlers.Clear();
    }

    /// <inheritdoc/>
    public void AddOrUpdateTagConfig(params IEnumerable<Tag> newTags)
    {
        var tagRecs = newTags.Select(x => new TagRecord(x.Id, x.DeviceId, x.Addr, x.Uid,
            x.Category.Id, x.ValueType.Id, x.Category.IsWriteable,
            x.Label, x.ConfigLastUpdatedAt, new TagDataRecord(x.Id, x.GetStringValue(), x.DataLastUpdatedAt))).ToList();
        var tagDict = newTags.ToDictionary(x => x.Key);
        var payload = JsonSerializer.SerializeToNode(tagRecs, Json.Options);
        var cmd = new ApiCommand(ApiIface.Hub, "putTags", payload);
        var result = Request(cmd).GetAwaiter().GetResult();
        if (result == null) return;

        List<TagRecord> modifiedRecs = [];
        try
        {
            modifiedRecs = JsonSerializer.Deserialize<List<TagRecord>>(result.Data, Json.Options) ?? [];
        }
        catch (Exception e)
        {
            logger.LogError(e, "failed to deserialize returned tags as list, trying as map");
            modifiedRecs = JsonSerializer.Deserialize<Dictionary<int, TagRecord>>(result.Data, Json.Options)?.Values.ToList() ?? [];
        }

        foreach (var tagRec in modifiedRecs)
        {
            if (!tagDict.TryGetValue(tagRec.Key, out var tag))
                continue;
            tag.Id = tagRec.Id;
            tag.ConfigLastUpdatedAt = tagRec.LastUpdatedAt;
            if (tagRec.Data != null)
                tag.DataLastUpdatedAt = tagRec.Data.LastUpdatedAt;
        }
    }

    public (UnitRecord Unit, IEnumerable<UnitChannelRecord> Channels) CreateUnitWithChannels(UnitRecord unit, IEnumerable<UnitChannelRecord> channels)
    {
        return (unit, channels);
    }

    /// <inheritdoc/>
    public void DeleteSingleTag(TagKey tagKey)
    {
        DeleteTags([tagKey]);
    }
    
    /// <inheritdoc/>
    public void DeleteTags(IReadOnlyCollection<TagKey> tagKeys)
    {
        var payload = JsonSerializer.SerializeToNode(tagKeys, Json.Options);
        var cmd = new ApiCommand(ApiIface.Hub, "deleteTags", payload);
        Publish(cmd);
    }

    /// <inheritdoc/>
    public IEnumerable<DeviceRecord> GetActiveDevices()
    {
        var filter = new DeviceFilter(null, false);
        var payload = JsonSerializer.SerializeToNode(filter, Json.Options);
        var cmd = new ApiCommand(ApiIface.Hub, "getDevices", payload);
        var res = Request(cmd).GetAwaiter().GetResult();
        if (res == null)
        {
            return [];
        }
        if (!res.Success)
        {
            logger.LogError("API error for device.getAll: {msg}", res.Message);
        }
        return JsonSerializer.Deserialize<DeviceRecord[]>(res.Data, Json.Options) ?? [];
    }

    /// <inheritdoc/>
    public (IEnumerable<UnitRecord> Units, IEnumerable<UnitChannelRecord> Channels) GetActiveUnits()
    {
        var filter = new UnitFilter(null, false);
        var payload = JsonSerializer.SerializeToNode(filter, Json.Options);
        var cmd = new ApiCommand(ApiIface.Hub, "getUnits", payload);
        var res = Request(cmd).GetAwaiter().GetResult();
        if (res == null)
        {
            return ([], []);
        }
        var result = JsonSerializer.Deserialize<UnitRecord[]>(res.Data, Json.Options);
        if (result == null)
        {
            return ([], []);
        }
        var numChannels = result.Length * 100;
        var resChannels = new List<UnitChannelRecord>(numChannels);
        foreach (var unit in result)
        {
            if (unit.Channels == null)
                continue;
            resChannels.AddRange(unit.Channels);
        }
        return (result, resChannels);
    }

    /// <inheritdoc/>
    public Dictionary<TagKey, Tag> GetAllTags()
    {
        var filter = new TagFilter(IncludeData: true);
        var payload = JsonSerializer.SerializeToNode(filter, Json.Options);
        var cmd = new ApiCommand(ApiIface.Hub, "getTags", payload);
        var res = Request(cmd).GetAwaiter().GetResult();
        if (res == null)
        {
            return [];
        }
        var result = JsonSerializer.Deserialize<List<TagRecord>>(res.Data, Json.Options);
        if (result == null)
        {
            return [];
        }
        var unitDict = new Dictionary<MainTagKey, Dictionary<TagCategory, Tag>>();
        foreach (var tagRec in result)
        {
            var cat = TagCategory.LookupById(tagRec.TagCategoryId);
            if (cat == null)
            {
                logger.LogError("GetAllTags(): Ignoring tag {TagId} due to unknown tag group ID {GroupId}", tagRec.Id, tagRec.TagCategoryId);
                continue;
            }
            var valType = TagValueType.LookupById(tagRec.ValueTypeId);
            if (valType == null)
            {
                logger.LogError("GetAllTags(): Ignoring tag {TagId} due to unknown tag value type ID {ValTypeID}", tagRec.Id, tagRec.ValueTypeId);
                continue;
            }
            var tag = Tag.Create(tagRec.DeviceId, tagRec.Uid, tagRec.Addr, cat, tagRec.Label, valType);
            tag.Id = tagRec.Id;
            tag.ConfigLastUpdatedAt = tagRec.LastUpdatedAt;
            if (tagRec.Data != null)
            {
                tag.DataLastUpdatedAt = tagRec.Data.LastUpdatedAt;
                try { tag.Value = tagRec.Data.Value == null ? null : tag.ValueType.ConvertFromString(tagRec.Data.Value); }
                catch (ArgumentException e)
                {
                    tag.Value = null;
                    logger.LogError("Invalid value for tag '{key}' of '{type}' type: {msg}",
                        tag.Key, tag.ValueType.Code, e.Message);
                }
            }
            if (!unitDict.TryGetValue(tag.MainKey, out var forThisUnit))
            {
                forThisUnit = new() { { tag.Category, tag } };
                unitDict.Add(tag.MainKey, forThisUnit);
            }
            else
            {
                forThisUnit.Add(tag.Category, tag);
            }
        }

        var resDict = new Dictionary<TagKey, Tag>(result.Count);
        foreach (var pair in unitDict)
        {
            var tagDict = pair.Value;
            foreach (var tag in tagDict.Values)
                resDict.Add(tag.Key, tag);
            var mainTags = tagDict.Values.OfType<MainTag>();
            var mainTag = mainTags.FirstOrDefault();
            if (mainTag == null)
            {
                logger.LogWarning("No main tag for {key}, while having subtags", pair.Key);
                continue;
            }
            if (mainTags.Count() > 1)
                logger.LogWarning("More than one main tag for {key}, using the '{cat}' one",
                    pair.Key, mainTag.Category.Code);
            mainTag.Subtags.AddOrUpdate(tagDict.Values.OfType<Subtag>());
        }
        return resDict;
    }

    /// <inheritdoc/>
    public IReadOnlyList<DiagnosticHistoryPoint> GetDiagnosticHistory(int uid, int diagnosticRouteId, DateTimeOffset from, DateTimeOffset till)
    {
        var filter = new DiagnosticHistoryRequestFilter(uid, diagnosticRouteId, from, till);
        var payload = JsonSerializer.SerializeToNode(filter, Json.Options);
        var cmd = new ApiCommand(ApiIface.Hub, "getDiagnosticHistory", payload);
        var res = Request(cmd).GetAwaiter().GetResult();
        if (res == null || !res.Success || res.Data == null)
        {
            return [];
        }

        return JsonSerializer.Deserialize<List<DiagnosticHistoryPoint>>(res.Data, Json.Options)
            ?? [];
    }
    
    public List<ArchiveRecord> GetArchive(int uid, int unitChannelNo, DateTimeOffset from, DateTimeOffset to, int? quality = null, int? limit = null)
    {
        var filter = new ArchiveFilter(uid, [unitChannelNo], from, to, quality is null ? null : [TagStatus.FromUa((uint)quality)], limit);
        var payload = JsonSerializer.SerializeToNode(filter, Json.Options);
        var cmd = new ApiCommand(ApiIface.Hub, "getArchive", payload);
        var result = Request(cmd).GetAwaiter().GetResult();
        if (result == null)
        {
            return [];
        }
        return JsonSerializer.Deserialize<List<ArchiveRecord>>(result.Data, Json.Options)
                            ?? [];
    }

    /// <inheritdoc/>
    public List<MeasurementSamplesRecord> GetMeasurementSamples(int uid, int unitChannelNo,
        DateTimeOffset from, DateTimeOffset to, AcsType? acsType = null, int? limit = null)
    {
        var filter = new MeasurementSamplesFilter(uid, unitChannelNo, from, to, acsType, limit);
        var payload = JsonSerializer.SerializeToNode(filter, Json.Options);
        var cmd = new ApiCommand(ApiIface.Hub, "getMeasurementSamples", payload);
        var result = Request(cmd).GetAwaiter().GetResult();
        if (result == null || !result.Success || result.Data == null)
        {
            return [];
        }
        return JsonSerializer.Deserialize<List<MeasurementSamplesRecord>>(result.Data, Json.Options)
                            ?? [];
    }

    /// <inheritdoc/>
    public void SaveDiagnosticHistoryPoint(DiagnosticHistoryPoint point)
    {
        var payload = DiagnosticTransportJson.SerializeToNode(point);
        var cmd = new ApiCommand(ApiIface.Hub, "putDiagnosticHistory", payload);
        LogDiagnosticApiRequest(cmd);

        var result = Request(cmd).GetAwaiter().GetResult();
        LogDiagnosticApiResponse("putDiagnosticHistory", result);

        if (result == null)
        {
            throw new InvalidOperationException("NATS putDiagnosticHistory вернул null response.");
        }

        if (!result.Success)
        {
            throw new InvalidOperationException(
                $"NATS putDiagnosticHistory API error: {(result.Message ?? "unknown error")}");
        }
    }

    /// <inheritdoc/>
    public DiagnosticsResult RequestDiagnosis(DiagnosisRequest request)
    {
        return this.RequestDiagnosticsResult(
            nameof(DiagnosisRequest).PascalToCamelCase(),
            request,
            "NATS diagnosis request");
    }

    /// <inheritdoc/>
    public DiagnosticsResult RequestPrognosisForDate(PrognosisForDateRequest request)
    {
        return this.RequestDiagnosticsResult(
            nameof(PrognosisForDateRequest).PascalToCamelCase(),
            request,
            "NATS prognosis-by-date request");
    }

    /// <inheritdoc/>
    public DiagnosticsResult RequestPrognosisForState(PrognosisForStateRequest request)
    {
        return this.RequestDiagnosticsResult(
            nameof(PrognosisForStateRequest).PascalToCamelCase(),
            request,
            "NATS prognosis-by-state request");
    }

    private DiagnosticsResult RequestDiagnosticsResult<TRequest>(string method, TRequest request, string label)
    {
        var payload = DiagnosticTransportJson.SerializeToNode(request);
        var cmd = new ApiCommand(ApiIface.Hub, method, payload);
        LogDiagnosticApiRequest(cmd);

        var result = Request(cmd).GetAwaiter().GetResult();
        LogDiagnosticApiResponse(method, result);

        if (result == null)
        {
            throw new InvalidOperationException($"{label} returned no response.");
        }

        if (!result.Success)
        {
            throw new InvalidOperationException(result.Message ?? $"{label} failed.");
        }

        if (result.Data == null)
        {
            throw new InvalidOperationException($"{label} returned empty response data.");
        }

        return JsonSerializer.Deserialize<DiagnosticsResult>(result.Data, DiagnosticTransportJson.Options)
            ?? throw new InvalidOperationException($"{label} response is not a DiagnosticsResult.");
    }

    /// <inheritdoc/>
    public IReadOnlyList<DiagnosticRunRecord> GetDiagnosticRuns(int uid, int diagnosticRouteId, DateTimeOffset from, DateTimeOffset till)
    {
        var filter = new DiagnosticRunRequestFilter(uid, diagnosticRouteId, from, till);
        var payload = JsonSerializer.SerializeToNode(filter, Json.Options);
        var cmd = new ApiCommand(ApiIface.Hub, "getDiagnosticRuns", payload);
        var result = Request(cmd).GetAwaiter().GetResult();
        if (result == null || !result.Success || result.Data == null)
        {
            return [];
        }

        return JsonSerializer.Deserialize<List<DiagnosticRunRecord>>(result.Data, Json.Options)
            ?? [];
    }

    /// <inheritdoc/>
    public DiagnosticRunQueryResult QueryDiagnosticRuns(DiagnosticRunQuery query)
    {
        var normalized = query.Normalize();
        var payload = DiagnosticTransportJson.SerializeToNode(normalized);
        var cmd = new ApiCommand(ApiIface.Hub, "queryDiagnosticRuns", payload);
        LogDiagnosticApiRequest(cmd);
        var result = Request(cmd).GetAwaiter().GetResult();
        LogDiagnosticApiResponse("queryDiagnosticRuns", result);

        if (result == null)
        {
            throw new InvalidOperationException("NATS queryDiagnosticRuns вернул null response.");
        }

        if (!result.Success)
        {
            throw new InvalidOperationException(
                $"NATS queryDiagnosticRuns API error: {(result.Message ?? "unknown error")}");
        }

        if (result.Data == null)
        {
            throw new InvalidOperationException("NATS queryDiagnosticRuns вернул пустой response data.");
        }

        try
        {
            return DiagnosticTransportJson.ParseRunQueryResult(normalized, result.Data);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            var rawData = DiagnosticTransportJson.Serialize(result.Data);
            throw new InvalidOperationException(
                $"NATS queryDiagnosticRuns вернул несовместимый JSON: {ex.Message}. Сырые данные ответа: {rawData}",
                ex);
        }
    }

    /// <inheritdoc/>
    public DiagnosticRunCleanupResult CleanupDiagnosticRuns(DiagnosticRunCleanupQuery query)
    {
        var normalized = query.Normalize();
        var payload = DiagnosticTransportJson.SerializeToNode(normalized);
        var cmd = new ApiCommand(ApiIface.Hub, "cleanupDiagnosticRuns", payload);
        LogDiagnosticApiRequest(cmd);
        var result = Request(cmd).GetAwaiter().GetResult();
        LogDiagnosticApiResponse("cleanupDiagnosticRuns", result);

        if (result == null)
        {
            throw new InvalidOperationException("NATS cleanupDiagnosticRuns вернул null response.");
        }

        if (!result.Success)
        {
            throw new InvalidOperationException(
                $"NATS cleanupDiagnosticRuns API error: {(result.Message ?? "unknown error")}");
        }

        if (result.Data == null)
        {
            throw new InvalidOperationException("NATS cleanupDiagnosticRuns вернул пустой response data.");
        }

        try
        {
            return DiagnosticTransportJson.ParseRunCleanupResult(normalized, result.Data);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            var rawData = DiagnosticTransportJson.Serialize(result.Data);
            throw new InvalidOperationException(
                $"NATS cleanupDiagnosticRuns вернул несовместимый JSON: {ex.Message}. Сырые данные ответа: {rawData}",
                ex);
        }
    }

    /// <summary>
    /// Логировать ли тело отправляемых на конечный point диагностических запросов NATS.
    /// </summary>
    public bool LogRequestBody { get; set; }

    /// <summary>
    /// Логировать ли тело ответов, полученных с конечного point диагностических запросов NATS.
    /// </summary>    
    public bool LogResponseBody { get; set; }

    private void LogDiagnosticApiRequest(ApiCommand cmd)
    {
        string requestBody = JsonSerializer.Serialize(cmd, Json.Options);
        if (LogRequestBody)
        {
            logger.LogInformation("Исходящий NATS API-запрос: {body}", requestBody);
        }
    }

    private void LogDiagnosticApiResponse(string method, ApiResponse? response)
    {
        string responseBody = response == null
            ? "null"
            : JsonSerializer.Serialize(response, Json.Options);

        if (LogResponseBody)
        {
            logger.LogInformation("Входящий NATS API-ответ ({method}): {body}", method, responseBody);
        }
    }


    /// <inheritdoc/>
    public IReadOnlyList<DiagnosisParameterRecord> GetDiagnosisParameters(int uid, int diagnosticRouteId)
    {
        var filter = new DiagnosisParameterFilter(uid, diagnosticRouteId);
        var payload = JsonSerializer.SerializeToNode(filter, Json.Options);
        var cmd = new ApiCommand(ApiIface.Hub, "getDiagnosisParameters", payload);
        var result = Request(cmd).GetAwaiter().GetResult();
        if (result == null || !result.Success || result.Data == null)
        {
            return [];
        }

        return JsonSerializer.Deserialize<List<DiagnosisParameterRecord>>(result.Data, Json.Options)
            ?? [];
    }

    /// <inheritdoc/>
    public DiagnosisParameterImportResult SaveDiagnosisParameters(DiagnosisParameterImportBatch batch)
    {
        var payload = DiagnosticTransportJson.SerializeToNode(batch);
        var cmd = new ApiCommand(ApiIface.Hub, "putDiagnosisParameters", payload);
        LogDiagnosticApiRequest(cmd);
        var result = Request(cmd).GetAwaiter().GetResult();
        LogDiagnosticApiResponse("putDiagnosisParameters", result);
        if (result == null)
        {
            throw new System.ApplicationException("No response for putDiagnosisParameters");
        }

        if (!result.Success)
        {
            throw new System.ApplicationException(result.Message ?? "putDiagnosisParameters failed");
        }

        if (result.Data == null)
        {
            return new DiagnosisParameterImportResult(0, 0);
        }

        return JsonSerializer.Deserialize<DiagnosisParameterImportResult>(result.Data, DiagnosticTransportJson.Options)
            ?? new DiagnosisParameterImportResult(0, 0);
    }

    /// <inheritdoc/>
    public DiagnosticRouteFixtureImportResult SaveDiagnosticRouteFixture(DiagnosticRouteFixtureImportBatch batch, string method = "putDiagnosticRouteFixture")
    {
        var payload = DiagnosticTransportJson.SerializeToNode(batch);
        var cmd = new ApiCommand(ApiIface.Hub, method, payload);
        LogDiagnosticApiRequest(cmd);
        var result = Request(cmd).GetAwaiter().GetResult();
        LogDiagnosticApiResponse(method, result);

        if (result == null)
        {
            throw new System.ApplicationException($"No response for {method}");
        }

        if (!result.Success)
        {
            throw new System.ApplicationException(result.Message ?? method + " failed");
        }

        if (result.Data == null)
        {
            return new DiagnosticRouteFixtureImportResult(0, 0, 0, 0);
        }

        return JsonSerializer.Deserialize<DiagnosticRouteFixtureImportResult>(result.Data, DiagnosticTransportJson.Options)
            ?? new DiagnosticRouteFixtureImportResult(0, 0, 0, 0);
    }

    /// <inheritdoc/>
    public DiagnosticRouteRecord? GetDiagnosticRoute(int diagnosticRouteId)
    {
        var filter = new DiagnosticRouteFilter(new[] { diagnosticRouteId }, null);
        var payload = JsonSerializer.SerializeToNode(filter, Json.Options);
        var cmd = new ApiCommand(ApiIface.Hub, "getDiagnosticRoutes", payload);
        var result = Request(cmd).GetAwaiter().GetResult();
        if (result == null || result.Data == null)
        {
            return null;
        }

        if (!result.Success)
        {
            throw new InvalidOperationException(result.Message ?? "NATS getDiagnosticRoutes API error.");
        }

        var route = JsonSerializer.Deserialize<List<DiagnosticRouteRecord>>(result.Data, Json.Options)?.FirstOrDefault();
        if (route != null && route.MeasureRoute == null)
        {
            route = route with { MeasureRoute = GetMeasureRoute(route.MeasureRouteId) };
        }

        return route;
    }

    /// <inheritdoc/>
    public MeasureRouteRecord? GetMeasureRoute(int measureRouteId)
    {
        var filter = new MeasureRouteFilter(new[] { measureRouteId }, null);
        var payload = JsonSerializer.SerializeToNode(filter, Json.Options);
        var cmd = new ApiCommand(ApiIface.Hub, "getMeasureRoutes", payload);
        var result = Request(cmd).GetAwaiter().GetResult();
        if (result == null || !result.Success || result.Data == null)
        {
            return null;
        }

        var routes = JsonSerializer.Deserialize<List<MeasureRouteRecord>>(result.Data, Json.Options);
        return routes?.FirstOrDefault();
    }

    /// <inheritdoc/>
    public DeviceProfileRecord? GetCurrentDeviceProfile(int deviceId)
    {
        long? id = null;
        var filter = new DeviceProfileFilter(id, deviceId, true);
        var payload = JsonSerializer.SerializeToNode(filter, Json.Options);
        var cmd = new ApiCommand(ApiIface.Hub, "getDeviceProfile", payload);
        var res = Request(cmd).GetAwaiter().GetResult();
        if (res == null)
        {
            return null;
        }
        return JsonSerializer.Deserialize<DeviceProfileRecord>(res.Data, Json.Options);
    }

    /// <inheritdoc/>
    public DeviceProfileRecord? GetDeviceProfile(long id)
    {
        var filter = new DeviceProfileFilter(id);
        var payload = JsonSerializer.SerializeToNode(filter, Json.Options);
        var cmd = new ApiCommand(ApiIface.Hub, "getDeviceProfile", payload);
        var res = Request(cmd).GetAwaiter().GetResult();
        if (res == null)
        {
            return null;
        }
        return JsonSerializer.Deserialize<DeviceProfileRecord>(res.Data, Json.Options);
    }

    /// <inheritdoc/>
    public IDictionary<int, Tag> GetTagValues(params IEnumerable<Tag> tags)
    {
        return GetTagValuesSince(DateTimeOffset.MinValue, tags);
    }

    /// <inheritdoc/>
    public IDictionary<int, Tag> GetTagValuesSince(DateTimeOffset ts, params IEnumerable<Tag> tags)
    {
        var tagDict = tags.ToDictionary(x => x.Id);
        DateTimeOffset? since = (ts == default(DateTimeOffset)) ? null : ts;
        var tagKeys = tagDict.Keys;
        var payload = JsonSerializer.SerializeToNode(new TagFilter(null, null, null, null, null, tagKeys, since), Json.Options);
        var cmd = new ApiCommand(ApiIface.Hub, "getTagValues", payload);
        var res = Request(cmd).GetAwaiter().GetResult();
        if (res == null || res.Data == null)
        {
            return tagDict;
        }
        var result = JsonSerializer.Deserialize<List<TagDataRecord>>(res.Data, Json.Options)
            ?? [];
        foreach (var row in result)
        {
            if (tagDict.Remove(row.Id, out var tag))
            {
                tag.Value = row.Value == null ? null : tag.ValueType.ConvertFromString(row.Value);
                tag.DataLastUpdatedAt = row.LastUpdatedAt;
            }
        }
        return tagDict;
    }

    /// <inheritdoc/>
    public (UnitRecord? Unit, IList<UnitChannelRecord>? Channels) GetUnit(int unitId)
    {
        var filter = new UnitFilter([unitId], null);
        var payload = JsonSerializer.SerializeToNode(filter, Json.Options);
        var cmd = new ApiCommand(ApiIface.Hub, "getUnits", payload);
        var res = Request(cmd).GetAwaiter().GetResult();
        if (res == null || res.Data == null)
        {
            return (null, null);
        }
        var result = JsonSerializer.Deserialize<List<UnitRecord>>(res.Data, Json.Options);
        if (result == null || result.Count == 0)
        {
            return (null, null);
        }
        return (result[0], result[0].Channels);
    }

    /// <inheritdoc/>
    public List<ArchiveRecord> LoadFromArchive(DateTimeOffset start, TimeSpan duration, UnitChannelKey channelKey, params IEnumerable<TagStatus> statuses)
    {
        var filter = new ArchiveFilter(channelKey.Uid, [channelKey.No], start, start + duration, statuses);
        var payload = JsonSerializer.SerializeToNode(filter, Json.Options);
        var cmd = new ApiCommand(ApiIface.Hub, "getArchive", payload);
        var res = Request(cmd).GetAwaiter().GetResult();
        if (res == null)
        {
            return [];
        }
        return JsonSerializer.Deserialize<List<ArchiveRecord>>(res.Data, Json.Options)
                            ?? [];
    }

    /// <inheritdoc/>
    public void PostProcessedSamples(IEnumerable<ProcessedSamplesRecord> processedSamples)
    {
        var payload = JsonSerializer.SerializeToNode(processedSamples, Json.Options);
        var cmd = new ApiCommand(ApiIface.Hub, "putProcessedSamples", payload);
        Publish(cmd);
    }

    /// <inheritdoc/>
    public long? SendDeviceProfile(DeviceProfileRecord profileRecord)
    {
        var payload = JsonSerializer.SerializeToNode(profileRecord, Json.Options);
        var cmd = new ApiCommand(ApiIface.Hub, "putDeviceProfile", payload);
        var resp = Request(cmd).GetAwaiter().GetResult();
        if (resp == null) return null;
        if (!resp.Success) throw new ApplicationException(resp.Message);
        return ((DeviceProfileNotificationDetails?)JsonSerializer.Deserialize<DeviceProfileRecord>(resp.Data, Json.Options))?.Id;
    }

    /// <inheritdoc/>
    public long CreateMeasurement(MeasurementRecord measurementRec)
    {
        var payload = JsonSerializer.SerializeToNode(measurementRec, Json.Options);
        var cmd = new ApiCommand(ApiIface.Hub, "putMeasurement", payload);
        var resp = Request(cmd).GetAwaiter().GetResult();
        if (resp == null) return 0;
        if (!resp.Success)
        {
            throw new ApplicationException(resp.Message);
        }
        var result = JsonSerializer.Deserialize<long?>(resp.Data, Json.Options) ?? 0;
        logger.LogInformation("CreateMeasurement: returning {x}", result);
        return result;
    }

    /// <inheritdoc/>
    public long SendMeasurementSamples(MeasurementSamplesRecord samples)
    {
        var payload = JsonSerializer.SerializeToNode(samples, Json.Options);
        var cmd = new ApiCommand(ApiIface.Hub, "putMeasurementSamples", payload);
        var resp = Request(cmd).GetAwaiter().GetResult();
        if (resp == null || !resp.Success) return 0;
        var result = JsonSerializer.Deserialize<long>(resp.Data, Json.Options);
        logger.LogInformation("SendMeasurementSamples: returning {x}", result);
        return result;
    }

    /// <inheritdoc/>
    public void SendToArchive(IEnumerable<ArchiveRecord> arcRecords)
    {
        var payload = JsonSerializer.SerializeToNode(arcRecords, Json.Options);
        var cmd = new ApiCommand(ApiIface.Hub, "addToArchive", payload);
        Publish(cmd);
    }



    public void SendToThinnedArchive(IEnumerable<ThinnedArchiveRecord> rows)
    {
        var payload = JsonSerializer.SerializeToNode(rows, Json.Options);
        var cmd = new ApiCommand(ApiIface.Hub, "addToThinnedArchive", payload);
        Publish(cmd);
    }

    /// <inheritdoc/>
    public void UpdateTagData(params IEnumerable<Tag> tags)
    {
        var dataRecs = tags.Select(x => new TagDataRecord(x.Id, x.GetStringValue(), default)).ToList();
        var tagDict = tags.ToDictionary(x => x.Id);
        var payload = JsonSerializer.SerializeToNode(dataRecs, Json.Options);
        var cmd = new ApiCommand(ApiIface.Hub, "updateTags", payload);
        var r = Request(cmd).GetAwaiter().GetResult();
        if (r == null) return;
        var res = JsonSerializer.Deserialize<TagUpdateResult>(r.Data, Json.Options);
        if (res == null) return;
        foreach (var tag in tags)
        {
            tag.DataLastUpdatedAt = res.UpdateTimestamp;
        }
    }

    /// <inheritdoc/>
    public void PostDeviceError(DeviceErrorRecord err)
    {
        var payload = JsonSerializer.SerializeToNode(err, Json.Options);
        var cmd = new ApiCommand(ApiIface.Hub, "deviceError", payload);
        Publish(cmd);
    }
}
