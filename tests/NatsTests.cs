/*
 * Runs the hub end to end against a real NATS server and the API server program, each started as a
 * separate process. The constructor starts nats-server on a free loopback port, waits until that
 * port accepts TCP connections, writes the store JSON into a temporary directory, and starts the
 * API server on it, requiring its " serving " line. StartHub runs a Hub on its own task. Tests
 * give the hub commands by launching the API server again with --send, and they check results by
 * reading the store file back. Dispose stops the hub, kills the processes in reverse start order
 * and deletes the directory.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Galvotra.Diagnostics;
using Galvotra.Nats;
using Galvotra.Tags;
using Xunit;
using static Galvotra.Tests.TestWait;

namespace Galvotra.Tests;

/// <summary>
/// The hub on NATS: a nats-server of its own on a free port, the stand-in API server (stubs/Galvotra.ApiServer) on a
/// store with an internal-tags device (its input holds 3) and a unit whose channel 1 is twice that input.
/// </summary>
public sealed class NatsTests : IDisposable
{
    /// <summary>
    /// The hub's node identity: the store's device names it in handledBy, the constructor puts it
    /// in AppConfig.NodeGuid, and Send addresses the hub by it.
    /// </summary>
    static readonly Guid Node = Guid.Parse("5d0a9d3e-7c1b-4b7e-9f3a-2f6c1e8b4a10");
    const int DeviceId = 1, Uid = 5;
    const string InputAddr = "Cmd MapAddr \"u1\"";
    static readonly string Bin = AppContext.BaseDirectory;
    /// <summary>
    /// One device whose internal input u1 holds 3, unit 5 whose channel 1 is twice that input, and
    /// two archive rows for that channel, one with quality 0 and one with int.MinValue.
    /// </summary>
    static readonly string Store = $$$"""
        {"devices":[{"id":{{{DeviceId}}},"uri":"pseudo://internal","modelId":10,"handledBy":"{{{Node}}}"}],
         "deviceProfiles":[{"id":1,"deviceId":{{{DeviceId}}},"createdAt":"2024-01-01T00:00:00Z","contents":
           {"channelMapId":"m","channelMap":[{"name":"u1","deviceAddr":"u1","dataTypeName":"float","categoryName":"Cmd"}]}}],
         "units":[{"id":{{{Uid}}},"name":"U","channels":[{"uid":{{{Uid}}},"unitChannelNo":1,"name":"","description":"",
           "expr":"Dev {{{DeviceId}}} Cmd MapAddr \"u1\" * 2"}]}],
         "tags":[{"id":1,"deviceId":{{{DeviceId}}},"addr":"Cmd MapAddr \"u1\"","uid":0,"tagCategoryId":{{{TagCategory.Cmd.Id}}},
           "valueTypeId":{{{TagValueType.Float.Id}}},"isWriteable":true,"label":"u1","data":{"id":1,"value":"3"}}],
         "archive":[{"id":1,"uid":{{{Uid}}},"unitChannelNo":1,"ts":"2024-01-01T00:00:00Z","value":"42","quality":0},
           {"id":2,"uid":{{{Uid}}},"unitChannelNo":1,"ts":"2024-01-01T01:00:00Z","value":"13","quality":-2147483648}]}
        """;

    /// <summary>
    /// Each test instance has its own temporary directory, so store files are never shared between
    /// tests.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("galvotra-nats-").FullName;
    /// <summary>
    /// Processes are kept in start order: index 0 is nats-server and index 1 the API server, and
    /// tests kill them by these positions.
    /// </summary>
    readonly List<Process> processes = [];
    /// <summary>
    /// Passed to the Hub and set in Dispose before Dispose waits on run.
    /// </summary>
    readonly ManualResetEventSlim stopRequested = new();
    readonly string url;
    readonly ConcurrentQueue<string> apiLog;
    Task? run;
    GalvotraNats? nats;

    string StorePath => Path.Combine(dir, "store.json");

    public NatsTests()
    {
        AppConfig.NodeGuid = Node;
        int port = FreePort();
        url = $"nats://127.0.0.1:{port}";
        Start("nats-server", "-a", "127.0.0.1", "-p", port.ToString());
        // A successful TCP connect shows nats-server is listening before the API server starts;
        // after 10 seconds Eventually gives up without failing at this point.
        Eventually(() => { try { using var c = new TcpClient("127.0.0.1", port); return true; } catch (SocketException) { return false; } }, up => up);
        File.WriteAllText(StorePath, Store);
        apiLog = Start("dotnet", Path.Combine(Bin, "Galvotra.ApiServer.dll"), StorePath, "--nats", url);
        // Start returns on any first line or on exit, so this line requires the API server to have
        // reported that it is serving.
        Assert.Contains(apiLog, line => line.Contains(" serving "));
    }

    /// <summary>Starts a process of this test; its output lines are collected (the first awaited a few seconds).</summary>
    ConcurrentQueue<string> Start(string program, params string[] args)
    {
        var psi = new ProcessStartInfo(program, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        var lines = new ConcurrentQueue<string>();
        var process = Process.Start(psi)!;
        processes.Add(process);
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Enqueue(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lines.Enqueue(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Waits up to 10 seconds for a first output line or for the process to exit; the reader
        // threads keep filling the queue afterwards.
        Eventually(() => lines.Count, n => n > 0 || process.HasExited);
        return lines;
    }

    /// <summary>
    /// Polls every 50 ms until done accepts the value or 10 seconds pass, and returns the last
    /// value either way; callers assert on it, so a timeout appears as a failed assertion showing
    /// the last value seen.
    /// </summary>
    static T Eventually<T>(Func<T> probe, Func<T, bool> done)
    {
        for (var until = DateTime.UtcNow.AddSeconds(10); ; Thread.Sleep(50))
        {
            var value = probe();
            if (done(value) || DateTime.UtcNow > until)
                return value;
        }
    }

    Hub StartHub()
    {
        // The client is also kept in nats for tests that call it directly, and the task in run is
        // what Dispose waits on.
        var hub = new Hub(nats = new GalvotraNats([new Uri(url)], clusterOutConnPolicy: ServerConnPolicy.AsDefined), stopRequested);
        run = Task.Run(hub.Run);
        return hub;
    }

    JsonNode StoreJson() => JsonNode.Parse(File.ReadAllText(StorePath))!;

    /// <summary>The value the API server keeps for a tag, as the hub last wrote it.</summary>
    string? StoredValue(int deviceId, int uid, string addr, TagCategory cat) => StoreJson()["tags"]!.AsArray()
        .FirstOrDefault(t => (int)t!["deviceId"]! == deviceId && (int)t["uid"]! == uid && (string)t["addr"]! == addr
            && (int)t["tagCategoryId"]! == cat.Id)?["data"]?["value"]?.GetValue<string>();

    /// <summary>
    /// The unit's channel 1 is stored as a unit tag: deviceId 0, uid 5, address "Ch 1", category
    /// Cmd.
    /// </summary>
    string? Channel1() => StoredValue(0, Uid, "Ch 1", TagCategory.Cmd);

    /// <summary>A command of the API server to the hub, sent by the stand-in: its exit code and the replies.</summary>
    (int ExitCode, string Replies) Send(string method, string json)
    {
        // Runs the API server program once in send mode, addressed to this hub's node.
        var psi = new ProcessStartInfo("dotnet", [Path.Combine(Bin, "Galvotra.ApiServer.dll"), StorePath, "--nats", url,
            "--hub", Node.ToString(), "--send", method, json]) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(psi)!;
        // Both streams are read asynchronously before the wait, so a full pipe cannot keep the
        // process from exiting.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(10_000));
        return (process.ExitCode, stdout.Result + stderr.Result);
    }

    (int ExitCode, string Replies) WriteInput(string value)
        => Send("tagWriteRequest", $$"""{"tagAddr":"Dev {{DeviceId}} {{InputAddr.Replace("\"", "\\\"")}}","value":"{{value}}"}""");

    [Fact]
    public void TheHubLoadsTheStoreAndItsValuesReachIt()
    {
        var hub = StartHub();
        // GetDriver may return null until the hub has loaded the device, hence the
        // null-conditional in the probe.
        Assert.Equal(DriverState.Running, Eventually(() => hub.GetDriver(DeviceId)?.State, s => s == DriverState.Running));
        // The hub's node id must appear under hubs in the store the API server keeps.
        Assert.Contains(Node.ToString(), StoreJson()["hubs"]!.AsArray().Select(h => (string?)h));
        // The stored input is restored (a writeable tag), the channel follows it and both reach the store.
        Assert.Equal(3f, hub.LookupTag(new TagKey(DeviceId, 0, InputAddr, TagCategory.Cmd))?.Value);
        // 3 × 2 = 6.
        Assert.Equal("6", Eventually(Channel1, v => v == "6"));
        Assert.Equal("True", Eventually(() => StoredValue(DeviceId, 0, "Conn", TagCategory.Conn), v => v == "True"));
    }

    [Fact]
    public void CommandsOfTheApiServerAreAnswered()
    {
        var hub = StartHub();
        // Later assertions read Value on this same tag object, so a write has to change it in
        // place.
        var input = Eventually(() => hub.LookupTag(new TagKey(DeviceId, 0, InputAddr, TagCategory.Cmd)), t => t is not null)!;

        var (exitCode, replies) = WriteInput("4.5");
        Assert.True(exitCode == 0, replies);
        // There is no wait here: the write must already be applied when the send's reply has
        // arrived.
        Assert.Equal(4.5f, input.Value);
        // 4.5 × 2 = 9.
        Assert.Equal("9", Eventually(Channel1, v => v == "9"));

        (exitCode, replies) = Send("tagWriteRequest", $$"""{"tagAddr":"Dev {{DeviceId}} Conn","value":"true"}""");
        // Conn is read-only, so the write is refused and the send exits with 1.
        Assert.Equal(1, exitCode);
        Assert.Contains("read-only", replies);
        (exitCode, replies) = Send("tagWriteRequest", "[1]");
        // A JSON array is not a write request body, and the reply reports a parse failure.
        Assert.Equal(1, exitCode);
        Assert.Contains("failed to parse", replies);
    }

    [Fact]
    public void TheHubAnswersDiagnosticDataRequests()
    {
        var hub = StartHub();
        Eventually(() => hub.GetDriver(DeviceId)?.State, s => s == DriverState.Running);
        // The window covers both archive rows and no status filter is given, so the reply holds
        // the row with value 42.
        var (exitCode, replies) = Send("getArchive", $$"""
            {"uid":{{Uid}},"unitChannelNos":[1],"from":"2023-12-31T00:00:00Z","till":"2024-01-02T00:00:00Z"}
            """);
        Assert.True(exitCode == 0, replies);
        Assert.Contains("\"42\"", replies);
        (exitCode, replies) = Send("getArchive", $$"""
            {"uid":{{Uid}},"unitChannelNos":[1],"from":"2023-12-31T00:00:00Z","till":"2024-01-02T00:00:00Z","statuses":[0]}
            """);   // DA word 0: Bad
        Assert.True(exitCode == 0, replies);
        // With statuses [0], only the row holding 13 comes back, and 42 is left out.
        Assert.Equal((true, false), (replies.Contains("\"13\""), replies.Contains("\"42\"")));
        // The hub's own archive read asks the API server for Good rows alone.
        Assert.Equal("42", Assert.Single(nats!.GetArchive(Uid, 1, new(2023, 12, 31, 0, 0, 0, TimeSpan.Zero), new(2024, 1, 2, 0, 0, 0, TimeSpan.Zero), quality: 0)).Value);

        // A put sent to the hub is the hub's to answer ({"ok":true}); the API server keeps only the copy the hub passes on.
        (exitCode, replies) = Send("putDiagnosticHistory", $$"""
            {"uid":{{Uid}},"diagnosticRouteId":1,"date":"2024-01-01T00:00:00Z","state":"Low","states":[],"summary":{},"comment":""}
            """);
        Assert.True(exitCode == 0, replies);
        Assert.Contains("\"ok\":true", replies);
        // Exactly one diagnostic run is in the store: the copy the hub passed on.
        Assert.Single(StoreJson()["diagnosticRuns"]!.AsArray());
    }

    [Fact]
    public void TheHubComesBackAfterTheNatsServerRestarts()
    {
        var hub = StartHub();
        var input = Eventually(() => hub.LookupTag(new TagKey(DeviceId, 0, InputAddr, TagCategory.Cmd)), t => t is not null)!;
        // Counts the answered setApiServer lines before the restart, so the wait below can detect
        // a new one.
        int answered = apiLog.Count(l => l.Contains("answered setApiServer"));
        // Index 0 is nats-server, the first process the constructor started.
        var server = processes[0];
        server.Kill();
        server.WaitForExit();
        // Restarts the server with the same program and arguments, so it comes back on the same
        // port and URL that the hub and the API server use.
        Start(server.StartInfo.FileName, [.. server.StartInfo.ArgumentList]);

        // A new answered setApiServer line shows the hub has reached the API server again through
        // the restarted server.
        Eventually(() => apiLog.Count(l => l.Contains("answered setApiServer")), n => n > answered);
        var (exitCode, replies) = WriteInput("5");
        Assert.True(exitCode == 0, replies);
        Assert.Equal(5f, input.Value);
        // 5 × 2 = 10.
        Assert.Equal("10", Eventually(Channel1, v => v == "10"));
    }

    [Fact]
    public async Task ARequestNobodyAnswersTimesOut()
    {
        // With the API server gone, the request is reported as timed out, not hung on.
        await using var nats = new GalvotraNats([new Uri(url)], clusterOutConnPolicy: ServerConnPolicy.AsDefined) { RequestTimeout = TimeSpan.FromSeconds(1) };
        // Set on the first NeedSync event, which here marks that the client has connected.
        using var connected = new ManualResetEventSlim();
        nats.NeedSync += (_, _) => connected.Set();
        nats.Init();
        Assert.True(connected.Wait(10_000));
        // Index 1 is the API server; once it is gone, only the subscriber below takes requests
        // sent to the hub's subject.
        processes[1].Kill();
        processes[1].WaitForExit();
        // Someone takes the request and never answers.
        await using var silent = new NATS.Client.Core.NatsConnection(new NATS.Client.Core.NatsOpts { Url = url });
        await using var taker = await silent.SubscribeCoreAsync<byte[]>($"galvotra.hub.{Node}");
        // The ping round trip makes sure the subscription is registered before the request is
        // sent.
        await silent.PingAsync();
        var watch = Stopwatch.StartNew();
        // With RequestTimeout at one second, the call must throw InvalidOperationException with
        // the message "timeout", and the 5-second bound checks that it did not wait any longer.
        var error = Assert.Throws<InvalidOperationException>(() => nats.RequestDiagnosis(new DiagnosisRequest(Uid, DateTimeOffset.UtcNow, 1, 0, "")));
        Assert.Equal("timeout", error.Message);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5), $"took {watch.Elapsed}");
    }

    [Fact]
    public void TheHubProgramOnANatsIniFillsTheStore()
    {
        var ini = Path.Combine(dir, "galvotra.ini");
        // A minimal ini file with the node guid and a single NATS server URL.
        File.WriteAllText(ini, $"[local]\nnode_guid = {Node}\n[nats]\nserver1 = {url}\n");
        // Runs the hub program itself rather than an in-process Hub and expects it to fill the
        // store the same way.
        var log = Start(Path.Combine(Bin, "Galvotra"), "-f", ini);
        Assert.Equal("6", Eventually(Channel1, v => v == "6"));
        Assert.True(Eventually(() => log.Any(line => line.Contains("synced 1 devices, 1 units")), logged => logged));
    }

    public void Dispose()
    {
        // Stops the hub before its NATS server and API server are killed.
        stopRequested.Set();
        run?.Wait(TimeSpan.FromSeconds(10));
        // Reverse order ends the API server before nats-server; entireProcessTree also ends any
        // children of the dotnet host.
        foreach (var process in Enumerable.Reverse(processes))
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
            process.WaitForExit(5000);
            process.Dispose();
        }
        Directory.Delete(dir, recursive: true);
    }
}
