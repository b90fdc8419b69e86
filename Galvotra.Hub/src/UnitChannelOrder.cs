using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvotra;

internal static class UnitChannelOrder
{
    /// <summary>
    /// Returns the evaluation order of channels outside any cycle, each after every channel it
    /// feeds from, plus the set of channels caught in a cycle. Duplicate edges and duplicate nodes
    /// collapse into sets.
    /// </summary>
    public static (Queue<T> Order, HashSet<T> CycledChannels) BuildEvaluationQueue<T>(
        IEnumerable<(T Source, T Destination)> deps,
        IEnumerable<T> nodes)
    {
        var uniqueNodes = nodes.ToHashSet();
        var adj = uniqueNodes.ToDictionary(n => n, _ => new HashSet<T>());
        foreach (var (src, dst) in deps)
        {
            // A source missing from nodes still gets an adjacency entry, so adj[v] lookups below
            // never throw for it, but it is left out of both results.
            if (!adj.TryGetValue(src, out var selfLinked))
            {
                adj[src] = selfLinked = [];
            }
            selfLinked.Add(dst);
        }

        // Cyclic (zero-delay) channels first.
        var cycledChannels = FindCycleNodesTarjan(uniqueNodes, adj);

        // Kahn's topological sort of the acyclic remainder.
        var nonCycled = new HashSet<T>(uniqueNodes);
        nonCycled.ExceptWith(cycledChannels);

        // Counts incoming edges per channel, only from non-cycled sources. Edges from cycled
        // channels are ignored, so a channel fed by a loop can still start the order.
        var tokenDepth = nonCycled.ToDictionary(n => n, _ => 0);
        foreach (var node in nonCycled)
        {
            foreach (var dep in adj[node])
            {
                if (nonCycled.Contains(dep))
                {
                    tokenDepth[dep]++;
                }
            }
        }

        var sourceChannels = new Queue<T>(
            tokenDepth.Where(kv => kv.Value == 0).Select(kv => kv.Key));

        var order = new Queue<T>(nonCycled.Count);
        
        // Retrieve sources and infer sources of dependencies. All this approach is a BFS.
        while (sourceChannels.Count > 0)
        {
            var node = sourceChannels.Dequeue();
            order.Enqueue(node);
            foreach (var dep in adj[node])
            {
                // A destination is queued only when its last non-cycled predecessor has been
                // emitted, e.g. a channel fed by two sources is queued after the second.
                if (nonCycled.Contains(dep) && --tokenDepth[dep] == 0)
                {
                    sourceChannels.Enqueue(dep);
                }
            }
        }

        // Backstop: any non-cycled channel Kahn could not reach is moved to the cycled set rather
        // than dropped.
        if (order.Count != nonCycled.Count)
        {
            var polledChannels = new HashSet<T>(order);
            foreach (var node in nonCycled)
            {
                if (!polledChannels.Contains(node))
                {
                    cycledChannels.Add(node);
                }
            }
        }

        return (order, cycledChannels);
    }

    // Tarjan's algorithm for the strongly-connected components:
    // https://en.wikipedia.org/wiki/Tarjan%27s_strongly_connected_components_algorithm
    // Only the components that are either containing more than 1 element, or are a
    // self-looping channel are retrieved and returned as the output HashSet.
    private static HashSet<T> FindCycleNodesTarjan<T>(
        IReadOnlySet<T> nodes,
        Dictionary<T, HashSet<T>> adj)
    {
        var index = 0;
        var stack = new Stack<T>();
        var onStack = new HashSet<T>();
        var idx = new Dictionary<T, int>();
        var low = new Dictionary<T, int>();
        var cycleNodes = new HashSet<T>();

        foreach (var node in nodes)
        {
            if (!idx.ContainsKey(node))
            {
                StrongConnect(node);
            }
        }

        return cycleNodes;

        void StrongConnect(T v)
        {
            // idx is the DFS discovery number and low the smallest discovery number reachable
            // while still on the stack; they start equal.
            idx[v] = low[v] = index++;
            stack.Push(v);
            onStack.Add(v);

            foreach (var w in adj[v])
            {
                // Destinations absent from nodes are skipped; they have no idx entry and no place
                // in the result.
                if (!nodes.Contains(w))
                {
                    continue;
                }

                if (!idx.ContainsKey(w))
                {
                    // Recursive, so a very long dependency chain adds one stack frame per channel.
                    StrongConnect(w);
                    low[v] = Math.Min(low[v], low[w]);
                }
                else if (onStack.Contains(w))
                {
                    low[v] = Math.Min(low[v], idx[w]);
                }
            }

            // root of SCC contains all members on the top of the stack
            if (low[v] == idx[v])
            {
                var component = new List<T>();
                T popped;
                do
                {
                    popped = stack.Pop();
                    onStack.Remove(popped);
                    component.Add(popped);
                } while (!EqualityComparer<T>.Default.Equals(popped, v));

                if (component.Count > 1)
                {
                    // Mutual cycle: all members break it together.
                    foreach (var x in component)
                    {
                        cycleNodes.Add(x);
                    }
                }
                else
                {
                    // Single node SCC; cycled placement only applies to a
                    // self-loop (d_src == d_dst — a genuine zero-delay cycle
                    // confined to that one unit).
                    var sole = component[0];
                    // A single node is cycled only with an edge to itself; a lone acyclic node
                    // stays for the topological sort.
                    if (adj[sole].Contains(sole))
                    {
                        cycleNodes.Add(sole);
                    }
                }
            }
        }
    }
}
