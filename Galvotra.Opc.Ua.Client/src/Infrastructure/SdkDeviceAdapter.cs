/*
 * Connects to an OPC UA server through the OPC UA .NET SDK and offers reads, writes, change
 * subscriptions and paged tag browsing over one session. ConnectAsync must run first: it builds
 * the client configuration and certificate stores, picks an endpoint by whether the URI carries
 * credentials, and opens the session that the other members use; they throw
 * InvalidOperationException while it is null. Subscribe keeps the default subscription's monitored
 * items in step with the node list it is given, and each notification value is passed on through
 * NodeUpdated. DesiredUpdateInterval feeds the sampling and publishing intervals, and DisposeAsync
 * closes and drops the session.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Opc.Ua;
using Opc.Ua.Client;
using Microsoft.Extensions.Logging;
using Galvotra.Tags;
using Opc.Ua.Configuration;

namespace Galvotra.Opc.Ua.Client.Infrastructure;

internal sealed class SdkDeviceAdapter : IDeviceAdapter, IAsyncDisposable, ISdkBrowsing
{
    /// <summary>
    /// Raised from HandleTagValue once per dequeued value; the node id text comes from
    /// StartNodeId.ToString(), so it is the SDK's form without any "opcua:" prefix the caller
    /// passed in.
    /// </summary>
    public event EventHandler<NodeUpdatedEventArgs>? NodeUpdated;

    /// <summary>
    /// Null until ConnectAsync completes and again after DisposeAsync.
    /// </summary>
    ISession? session;
    ApplicationConfiguration? clientConfig;

    readonly ILogger logger = AppConfig.GetLogger<SdkDeviceAdapter>();

    public TimeSpan DesiredUpdateInterval
    {
        get => desiredUpdateInterval;
        // An unchanged value returns early and costs no server call. With no session only the
        // field changes and the next Subscribe uses it. With a session only the existing items'
        // sampling interval is updated here, applied by blocking on ModifyItemsAsync; the
        // publishing interval is set in Subscribe.
        set
        {
            if (desiredUpdateInterval == value)
                return;

            desiredUpdateInterval = value;

            if (session is null)
                return;

            // Rounds to whole milliseconds, e.g. 250.4 ms gives 250.
            var publishingIntervalMs = (int) Math.Round(DesiredUpdateInterval.TotalMilliseconds);
            foreach (var mi in session.DefaultSubscription.MonitoredItems)
                mi.SamplingInterval = publishingIntervalMs;
            session.DefaultSubscription.ModifyItemsAsync().GetAwaiter().GetResult();
        }
    }
    TimeSpan desiredUpdateInterval = TimeSpan.FromMilliseconds(500);

    public async Task ConnectAsync(Uri uri, CancellationToken ct = default)
    {
        // Each query pair is split at its first '='; a key with no '=' gets an empty value, and a
        // repeated key keeps its last value. For "?timeout=2000&x", timeout is "2000" and x is "".
        var qs = new System.Collections.Specialized.NameValueCollection();
        if (!string.IsNullOrEmpty(uri.Query))
        {
            foreach (var kv in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = kv.Split('=', 2);
                var key = Uri.UnescapeDataString(parts[0]);
                var val = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : string.Empty;
                qs[key] = val;
            }
        }

        // A missing or non-numeric timeout gives 5000; the operation timeout below is floored at
        // 5000, so "timeout=2000" still yields 5000 ms while "timeout=8000" yields 8000.
        var timeoutMs = int.TryParse(qs["timeout"], out var t) ? t : 5000;

        string user = string.Empty, pass = string.Empty;
        // Any user info in the URI asks for a secured endpoint, even ":pw@", which leaves the user
        // empty so the identity below stays anonymous.
        var useSecurity = !string.IsNullOrEmpty(uri.UserInfo);
        if (useSecurity)
        {
            var parts = uri.UserInfo.Split(':', 2);
            if (parts.Length > 1 || (parts.Length == 1 && !string.IsNullOrEmpty(parts[0])))
            { user = Uri.UnescapeDataString(parts[0]); pass = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : string.Empty; }
        }

        // Ensure PKI directories exist
        Directory.CreateDirectory("pki/own");
        // These relative paths resolve against the process working directory and must exist before
        // the configuration below points its stores at them.
        Directory.CreateDirectory("pki/trusted");
        Directory.CreateDirectory("pki/issuer");
        Directory.CreateDirectory("pki/rejected");

        // Client application configuration
        clientConfig = new ApplicationConfiguration
        {
            ApplicationName = "Galvotra.Opc.Ua.Client",
            ApplicationUri = "urn:galvotra:opcua:client",
            ApplicationType = ApplicationType.Client,
            SecurityConfiguration = new SecurityConfiguration
            {
                ApplicationCertificate = new CertificateIdentifier
                {
                    StoreType = "Directory",
                    StorePath = "pki/own",
                    SubjectName = "CN=Galvotra.Opc.Ua.Client"
                },
                TrustedPeerCertificates = new CertificateTrustList
                {
                    StoreType = "Directory",
                    StorePath = "pki/trusted"
                },
                TrustedIssuerCertificates = new CertificateTrustList
                {
                    StoreType = "Directory",
                    StorePath = "pki/issuer"
                },
                RejectedCertificateStore = new CertificateTrustList
                {
                    StoreType = "Directory",
                    StorePath = "pki/rejected"
                },
                AutoAcceptUntrustedCertificates = false
            },
            TransportQuotas = new TransportQuotas
            {
                OperationTimeout = Math.Max(timeoutMs, 5000)
            },
            ClientConfiguration = new ClientConfiguration
            {
                DefaultSessionTimeout = 60000
            }
        };

        // Validation runs before the certificate check and endpoint selection, both of which read
        // this configuration.
        await clientConfig.ValidateAsync(ApplicationType.Client, ct).ConfigureAwait(false);

        // Certificates
        var applicationInstance = new ApplicationInstance(clientConfig)
        {
            ApplicationName = "Galvotra.Opc.Ua.Client"
        };
        // Runs silently, so a missing client certificate in pki/own is handled without any
        // interactive prompt.
        await applicationInstance.CheckApplicationInstanceCertificatesAsync(silent: true, (ushort)(60), ct).ConfigureAwait(false);

        // Select endpoint via DiscoveryClient (compat across SDK versions)
        var epDesc = await SelectEndpointCompatAsync(clientConfig, uri, useSecurity, ct).ConfigureAwait(false);

        var epCfg = EndpointConfiguration.Create(clientConfig);
        // No endpoint collection is attached; with updateBeforeConnect false below, the
        // description found by discovery is used as is.
        var endpoint = new ConfiguredEndpoint(null, epDesc, epCfg);

        // A non-empty user name gives a user-name identity with the password as UTF-8 bytes;
        // otherwise the session is anonymous.
        var identity = !string.IsNullOrEmpty(user)
            ? new UserIdentity(user, System.Text.Encoding.UTF8.GetBytes(pass ?? string.Empty))
            : new UserIdentity(new AnonymousIdentityToken());

        // The process id in the session name tells this client's sessions apart on the server; the
        // 60000 ms session timeout matches DefaultSessionTimeout above.
        session = await DefaultSessionFactory.Instance.CreateAsync(
            clientConfig,
            endpoint,
            updateBeforeConnect: false,
            sessionName: $"Galvotra.Opc.Ua.Client:{Environment.ProcessId}",
            sessionTimeout: 60000,
            identity: identity,
            preferredLocales: new List<string>(),
            ct);

        logger.LogInformation("OPC UA client connected to {Endpoint}", uri);
    }

    /// <summary>
    /// Errors from closing are swallowed so that Dispose and clearing the field still happen; a
    /// second call finds the session null and does nothing.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            if (session is not null)
                await session.CloseAsync(ct: default).ConfigureAwait(false);
        }
        catch
        {
            // ignored
        }
        session?.Dispose();
        session = null;
    }

    /// <summary>
    /// The prefix test ignores case, so "OPCUA:ns=2;s=A.B" becomes "ns=2;s=A.B"; NodeId.Parse
    /// failures reach the callers of Read, Write and Subscribe.
    /// </summary>
    static NodeId ParseNodeId(string nodeIdOrAddr)
    {
        // Accept forms: "opcua:ns=2;s=Dev.Channel1....Tag.Node" or "ns=2;s=..."
        var core = nodeIdOrAddr.StartsWith("opcua:", StringComparison.OrdinalIgnoreCase)
            ? nodeIdOrAddr[6..]
            : nodeIdOrAddr;
        return NodeId.Parse(core);
    }

    public async Task<object?> ReadAsync(string nodeId, CancellationToken ct)
    {
        if (session is null)
            throw new InvalidOperationException("UA client not connected");

        var nid = ParseNodeId(nodeId);
        var dv = await session.ReadValueAsync(nid, ct).ConfigureAwait(false);
        return dv?.Value;
    }

    public async Task WriteAsync(string nodeId, object? value, CancellationToken ct)
    {
        if (session is null)
            throw new InvalidOperationException("UA client not connected");

        var nid = ParseNodeId(nodeId);
        // A value from the hub arrives as JSON, which a Variant cannot hold: it is taken as a plain
        // number, bool or text and converted to the node's data type.
        if (value is JsonElement json)
        {
            // One extra read of the node's DataType attribute; a result that is not a NodeId
            // leaves the target as BuiltInType.Null. For a JSON 42 on an Int32 node, 42.0 is cast
            // to Int32 42, while objects, arrays and null go in as their text.
            var dataType = (await session.ReadAsync(null, 0, TimestampsToReturn.Neither,
                [new ReadValueId { NodeId = nid, AttributeId = Attributes.DataType }], ct).ConfigureAwait(false)).Results[0].Value as NodeId;
            value = TypeInfo.Cast(json.ValueKind switch
            {
                JsonValueKind.Number => json.GetDouble(),
                JsonValueKind.True or JsonValueKind.False => json.GetBoolean(),
                _ => json.ToString(),
            }, dataType is null ? BuiltInType.Null : TypeInfo.GetBuiltInType(dataType));
        }
        var writes = new WriteValueCollection
        {
            new() { NodeId = nid, AttributeId = Attributes.Value, Value = new DataValue(new Variant(value)) }
        };

        // ValidateResponse checks that the result count matches the single request; a Bad status
        // on that one write is then raised as ServiceResultException.
        var resp = await session.WriteAsync(null, writes, ct).ConfigureAwait(false);
        ClientBase.ValidateResponse(resp.Results, writes);
        if (StatusCode.IsBad(resp.Results[0]))
            throw new ServiceResultException(resp.Results[0]);
    }

    void HandleTagValue(MonitoredItem monitoredItem, MonitoredItemNotificationEventArgs e)
    {
        // DequeueValues drains every value cached since the last notification, so each one is
        // reported in order rather than only the latest.
        foreach (var value in monitoredItem.DequeueValues())
        {
            var quality = TagQuality.FromUa(value.StatusCode.Code);
            NodeUpdated?.Invoke(this, new NodeUpdatedEventArgs(monitoredItem.StartNodeId.ToString(), quality, value.WrappedValue.Value));
        }
    }

    /// <summary>
    /// The list is the full wanted set: nodes missing from it are dropped, new ones are added, kept
    /// ones get the current interval. Blank entries are skipped and entries differing only in case
    /// count once, but two spellings of one node such as "ns=2;s=A" and "opcua:ns=2;s=A" make
    /// Dictionary.Add throw.
    /// </summary>
    public void Subscribe(IEnumerable<string> nodeIds)
    {
        if (session is null)
            throw new InvalidOperationException("UA client not connected");

        var publishingIntervalMs = (int) Math.Round(DesiredUpdateInterval.TotalMilliseconds);
        session.DefaultSubscription.PublishingInterval = publishingIntervalMs;

        // A snapshot keyed by StartNodeId, taken before any change, which the comparisons below
        // run against.
        var existingItems = session.DefaultSubscription.MonitoredItems.Select(x => new KeyValuePair<NodeId, MonitoredItem>(x.StartNodeId, x)).ToDictionary();

        // Sized from the input count when it is a collection, otherwise 200.
        var newItems = new Dictionary<NodeId, MonitoredItem>(capacity: (nodeIds as ICollection<string>)?.Count ?? 200);
        foreach (var item in nodeIds.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var nodeId = ParseNodeId(item);
            
            // A new item is built for every node, copying the default item's settings; those for
            // nodes already monitored are discarded below, since only keys absent from the
            // snapshot get added.
            var mi = new MonitoredItem(session.DefaultSubscription.DefaultItem)
            {
                StartNodeId = nodeId,
                DisplayName = item,
                SamplingInterval = publishingIntervalMs,
            };
            newItems.Add(nodeId, mi);
        }

        // These queries are deferred and run again when RemoveItems and AddItems enumerate them;
        // they stay stable because they filter the two local dictionaries, not the live item list.
        var newMonitoredItems = newItems.Where(kv => !existingItems.ContainsKey(kv.Key)).Select(kv => kv.Value);
        foreach (var item in newMonitoredItems)
            item.Notification += HandleTagValue;

        var itemsRemoved = existingItems.Where(kv => !newItems.ContainsKey(kv.Key)).Select(kv => kv.Value);
        foreach (var item in itemsRemoved)
            item.Notification -= HandleTagValue;

        // Kept items keep their handler and only take the new sampling interval.
        var itemsChanged = existingItems.Where(kv => newItems.ContainsKey(kv.Key)).Select(kv => kv.Value);
        foreach (var item in itemsChanged)
            item.SamplingInterval = publishingIntervalMs;

        // The default subscription reaches the server only once added to the session and created;
        // later item changes are applied to it.
        session.DefaultSubscription.RemoveItems(itemsRemoved);
        session.DefaultSubscription.AddItems(newMonitoredItems);
        session.AddSubscription(session.DefaultSubscription);
        // Blocking on the async calls makes Subscribe wait for the server round trip.
        if (!session.DefaultSubscription.Created)
            session.DefaultSubscription.CreateAsync().GetAwaiter().GetResult();
        else
            session.DefaultSubscription.ApplyChangesAsync().GetAwaiter().GetResult();
    }

    static async Task<EndpointDescription> SelectEndpointCompatAsync(ApplicationConfiguration appConfig, Uri discoveryUrl, bool useSecurity, CancellationToken ct)
    {
        var epCfg = EndpointConfiguration.Create(appConfig);

        EndpointDescriptionCollection endpoints;
        try
        {
            endpoints = await Discover(discoveryUrl).ConfigureAwait(false);
        }
        catch
        {
            if (!discoveryUrl.AbsolutePath.EndsWith('/'))
            {
                discoveryUrl = new UriBuilder(discoveryUrl) { Path = discoveryUrl.AbsolutePath + "/" }.Uri;
                endpoints = await Discover(discoveryUrl).ConfigureAwait(false);
            }
            else throw;
        }

        async Task<EndpointDescriptionCollection> Discover(Uri uri)
        {
            // Each attempt creates its own discovery client and disposes it afterwards, whether or
            // not the call succeeded.
            var disco = DiscoveryClient.Create(uri, epCfg);
            try
            {
                return await disco.GetEndpointsAsync(null, ct).ConfigureAwait(false);
            }
            finally
            {
                disco?.Dispose();
            }
        }

        // Prefer match by security, else first unless security is wanted
        EndpointDescription? selected = null;
        foreach (var ep in endpoints)
        {
            // An endpoint counts as unsecured when either its mode or its policy is None; the
            // first match in the server's order wins, with no ranking by security level.
            var hasSec = !(ep.SecurityMode == MessageSecurityMode.None || string.Equals(ep.SecurityPolicyUri, SecurityPolicies.None, StringComparison.OrdinalIgnoreCase));
            if (useSecurity == hasSec)
            {
                selected = ep;
                break;
            }
        }
        // With no endpoint matching the wanted security the first one is used only when no security
        // is wanted, while credentials with no secured endpoint fail the connect rather than go out
        // in clear; an empty list throws here.
        return selected ?? (useSecurity ? throw new InvalidOperationException("The server offers no secured endpoint for the credentials") : endpoints[0]);
    }

    /// <summary>
    /// Shared guard used by the browsing members.
    /// </summary>
    ISession GetSessionOrThrow() => session ?? throw new InvalidOperationException("UA client not connected");

    /// <summary>
    /// Browses variable nodes below <paramref name="startNodeId"/> and returns one page of results with a continuation token.
    /// </summary>
    public async Task<(IReadOnlyList<UaListServerTagsItem> Tags, string? NextContinuationToken)> ListTagsAsync(
        string startNodeId,
        bool includeValues,
        int pageSize,
        string? continuationToken,
        int maxDepth,
        int[]? namespaceFilter,
        int readBatchSize,
        bool includeReferences,
        string referencesMode,
        int referencesLimit,
        CancellationToken ct)
    {
        var session = GetSessionOrThrow();

        // A null namespace filter is passed on as an empty array.
        var (items, token) = await UaBrowsing.BrowseVariablesPagedAsync(
            session: session,
            startNodeId: startNodeId,
            includeValues: includeValues,
            pageSize: pageSize,
            continuationToken: continuationToken,
            maxDepth: maxDepth,
            namespaceFilter: namespaceFilter ?? Array.Empty<int>(),
            readBatchSize: readBatchSize,
            includeReferences: includeReferences,
            referencesMode: referencesMode,
            referencesLimit: referencesLimit,
            ct: ct);

        return (items, token);
    }

    /// <summary>
    /// Convenience: enumerate all tags by following ContinuationToken until exhaustion.
    /// </summary>
    public async Task<IReadOnlyList<UaListServerTagsItem>> ListTagsAsync(
        string startNodeId,
        bool includeValues,
        int maxDepth,
        int[]? namespaceFilter,
        int readBatchSize,
        bool includeReferences,
        string referencesMode,
        int referencesLimit,
        CancellationToken ct)
    {
        // Walks every page 200 at a time; the loop ends on an empty or null token, and a
        // cancellation seen after a completed page returns the tags gathered so far instead of
        // throwing.
        var acc = new List<UaListServerTagsItem>(capacity: 1024);
        string? cont = null;
        do
        {
            var page = await ListTagsAsync(startNodeId, includeValues, pageSize: 200, continuationToken: cont,
                maxDepth, namespaceFilter, readBatchSize, includeReferences, referencesMode, referencesLimit, ct);
            // Item1 and Item2 are the page's tags and its next continuation token.
            acc.AddRange(page.Item1);
            cont = page.Item2;
        } while (!string.IsNullOrEmpty(cont) && !ct.IsCancellationRequested);

        return acc;
    }
}
