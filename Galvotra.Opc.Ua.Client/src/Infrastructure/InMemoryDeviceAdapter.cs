/*
 * Simulates a device in memory: a case-insensitive dictionary holds seeded node values, and writes
 * replace them. Subscribing starts a background thread that varies the subscribed values on a
 * timer and raises NodeUpdated for each one. Subscribe, the worker and WriteAsync share the store
 * and the subscription set under locks, always taking the store first when both are needed. A
 * ManualResetEventSlim passed to the worker is its stop signal. Removing the last subscription or
 * disposing sets it and clears the field, so a later Subscribe starts a new thread.
 */
using Microsoft.Extensions.Logging;
using Galvotra.Tags;
using System.Collections.Concurrent;
using System.Text.Json;

namespace Galvotra.Opc.Ua.Client.Infrastructure;

internal class NodeUpdatedEventArgs : EventArgs
{
    public NodeUpdatedEventArgs(string nodeId, TagQuality quality, object? value)
    {
        this.NodeId = nodeId;
        this.Quality = quality;
        this.Value = value;
    }

    public string NodeId { get; }
    public TagQuality Quality { get; }
    public object? Value { get; }
}

internal sealed class InMemoryDeviceAdapter : IDeviceAdapter, IAsyncDisposable
{
    public TimeSpan DesiredUpdateInterval { get; set; } = TimeSpan.FromMilliseconds(500);

    private static readonly ILogger logger = AppConfig.GetLogger<InMemoryDeviceAdapter>();

    /// <summary>
    /// Only keys already in the store can be subscribed, and each value's runtime type decides how
    /// the worker varies it.
    /// </summary>
    readonly Dictionary<string, object?> store = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ns=2;s=Pump1.Speed"] = 1200,
        ["ns=2;s=Pump1.Start"] = false,
        ["ns=2;s=Sensor1.Temp"] = 42.3
    };

    readonly HashSet<string> subscriptions = new (StringComparer.OrdinalIgnoreCase);
    readonly Lock workThreadLock = new();
    ManualResetEventSlim? workThreadExitEvent;
    Uri uri = new("urn:empty");

    public Task ConnectAsync(Uri uri, CancellationToken ct = default)
    {
        this.uri = uri;
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        if (workThreadExitEvent is not null)
        {
            workThreadExitEvent.Set();
            workThreadExitEvent = null;
        }

        return ValueTask.CompletedTask;
    }

    public Task<object?> ReadAsync(string nodeId, CancellationToken ct = default)
        => Task.FromResult(store.TryGetValue(nodeId, out var v) ? v : null);

    public event EventHandler<NodeUpdatedEventArgs>? NodeUpdated;

    /// <summary>
    /// Adds or replaces a value; writing, say, a string makes the worker report that node
    /// unchanged.
    /// </summary>
    public Task WriteAsync(string nodeId, object? value, CancellationToken ct = default)
    {
        lock (store)
            store[nodeId] = value;
        return Task.CompletedTask;
    }

    public void Subscribe(IEnumerable<string> nodeIds)
    {
        lock (store)
        {
            lock (subscriptions)
            {
                // If a node is missing, the ids before it stay subscribed, and the finally block
                // still starts the worker before the exception propagates.
                try
                {
                    foreach (var nodeId in nodeIds)
                    {
                        if (!store.ContainsKey(nodeId))
                            throw new KeyNotFoundException($"Node \"{nodeId}\" doesn't exist");

                        subscriptions.Add(nodeId);
                    }
                }
                finally
                {
                    using (this.workThreadLock.EnterScope())
                    {
                        if (subscriptions.Count > 0 && workThreadExitEvent is null)
                        {
                            this.workThreadExitEvent = new ManualResetEventSlim(false);
                            var thread = new Thread(new ParameterizedThreadStart(Worker));
                            thread.Start(this.workThreadExitEvent);
                        }
                    }
                }
            }
        }
    }

    public Task UnsubscribeAsync(IEnumerable<string> nodeIds, CancellationToken ct)
    {
        lock (subscriptions)
        {
            if (subscriptions.Count == 0)
                return Task.CompletedTask;

            foreach (var nodeId in nodeIds)
                subscriptions.Remove(nodeId);

            // Signalling stops the running worker at its next check; nulling the field lets a
            // later Subscribe start another.
            if (subscriptions.Count == 0)
            {
                workThreadExitEvent!.Set();
                workThreadExitEvent = null;
            }
        }

        return Task.CompletedTask;
    }

    private void Worker(object? o)
    {
        logger.LogTrace("{Who} for {Uri} started",
            nameof(InMemoryDeviceAdapter) + "." + nameof(Worker),
            this.uri);

        // The worker owns the event and disposes it on exit, including on the early return below.
        using var exitEvent = (ManualResetEventSlim)o!;
        var rnd = new Random();
        var updates = new List<NodeUpdatedEventArgs>();
        DateTimeOffset current = GalvotraTime.Now, next = current + this.DesiredUpdateInterval;
        while (!exitEvent.IsSet)
        {
            updates.Clear();
            lock (store)
            {
                lock (subscriptions)
                {
                    foreach (var nodeId in subscriptions)
                    {
                        if (store.TryGetValue(nodeId, out var current_value))
                        {
                            // Ints move by -5 to +5 inclusive, doubles by [-0.5, 0.5), and bools
                            // flip with 1-in-100 odds; other types are reported unchanged.
                            var new_value = current_value switch
                            {
                                int int_value => int_value + rnd.Next(-5, 6),
                                double double_value => double_value + (rnd.NextDouble() - 0.5),
                                bool bool_value => rnd.Next(0, 100) == 0 ? !bool_value : bool_value,
                                _ => current_value
                            };

                            store[nodeId] = new_value;
                            updates.Add(new NodeUpdatedEventArgs(nodeId, TagQuality.Good, new_value));
                        }
                    }
                }
            }

            logger.LogTrace("{Who} for {Uri}: sending {Count} updates",
                nameof(InMemoryDeviceAdapter) + "." + nameof(Worker),
                this.uri,
                updates.Count);

            // Handlers run outside both locks, so writers and subscribers aren't held up by them;
            // a stop signal drops the rest of this tick's updates.
            foreach (var update in updates)
            {
                if (exitEvent.IsSet)
                    return;

                NodeUpdated?.Invoke(this, update);
            }

            // schedule among multiple updates
            do
            {
                // Advances by whole intervals until next is more than a tenth of an interval
                // ahead, keeping a fixed grid and skipping missed ticks. For example, with a 500
                // ms interval, next at 1000 and now at 1480, 1500 is still within 1530, so next
                // becomes 2000 and the sleep is 520 ms.
                next += this.DesiredUpdateInterval;
                current = GalvotraTime.Now;
            } while (next <= current + this.DesiredUpdateInterval / 10.0);   // if not too much left

            Thread.Sleep(next - current);
        }
    }
}
