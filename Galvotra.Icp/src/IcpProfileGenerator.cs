/*
 * Builds an IcpProfile of channel mapping rules for a named module model and device address.
 * Generate checks the model and adrDev against a fixed table of module specs, then calls
 * BuildNodeId once per channel. Each profile therefore has exactly the spec's channel count, with
 * every rule sharing its data type and category. An unknown model throws, and the message lists
 * the sorted names from KnownModels.
 */
using System.Globalization;

namespace Galvotra.Icp;

public static class IcpProfileGenerator
{
    /// <summary>
    /// Channels sets how many rules are generated. DefaultSwap applies only when the caller passes
    /// no forceSwap, and SupportsTbl decides whether a tbl name can reach node ids.
    /// </summary>
    private sealed record ModuleSpec(string Model, IcpPointKind Kind, int Channels, string DataTypeName, string CategoryName, bool DefaultSwap = false, bool SupportsTbl = false);

    /// <summary>
    /// Keys are matched ignoring case, so "i7017" finds the I7017 spec. The Model field keeps the
    /// table's casing for default ids.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ModuleSpec> Specs = new Dictionary<string, ModuleSpec>(StringComparer.OrdinalIgnoreCase)
    {
        ["I7015"] = new("I7015", IcpPointKind.Ai, 6, "float", "Val", SupportsTbl: true),
        ["I7017"] = new("I7017", IcpPointKind.Ai, 8, "float", "Val", SupportsTbl: true),
        ["I7024"] = new("I7024", IcpPointKind.Ao, 4, "float", "Cmd"),
        ["I7028"] = new("I7028", IcpPointKind.Ao, 8, "float", "Cmd"),
        ["I7041"] = new("I7041", IcpPointKind.Di, 14, "bool", "Val"),
        ["I7044"] = new("I7044", IcpPointKind.Di, 4, "bool", "Val"),
        ["I7052"] = new("I7052", IcpPointKind.Di, 8, "bool", "Val", DefaultSwap: true),
        ["I7053"] = new("I7053", IcpPointKind.Di, 16, "bool", "Val"),
        ["I7065_I"] = new("I7065_I", IcpPointKind.Di, 4, "bool", "Val"),
        ["I7042"] = new("I7042", IcpPointKind.Do, 13, "bool", "Cmd"),
        ["I7043"] = new("I7043", IcpPointKind.Do, 16, "bool", "Cmd"),
        ["I7044_O"] = new("I7044_O", IcpPointKind.Do, 8, "bool", "Cmd"),
        ["I7061"] = new("I7061", IcpPointKind.Do, 12, "bool", "Cmd"),
        ["I7065"] = new("I7065", IcpPointKind.Do, 5, "bool", "Cmd"),
        ["I7042_C"] = new("I7042_C", IcpPointKind.Di, 13, "bool", "Val"),
        ["I7043_C"] = new("I7043_C", IcpPointKind.Di, 16, "bool", "Val"),
        ["I7044_C"] = new("I7044_C", IcpPointKind.Di, 8, "bool", "Val"),
        ["I7061_C"] = new("I7061_C", IcpPointKind.Di, 12, "bool", "Val"),
        ["I7065_C"] = new("I7065_C", IcpPointKind.Di, 5, "bool", "Val")
    };

    /// <summary>
    /// Sorting ignoring case gives a stable list for the unknown-model error message.
    /// </summary>
    public static IReadOnlyList<string> KnownModels() =>
        Specs.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();

    public static IcpProfile Generate(string model, int adrDev, string? channelMapId = null, string? tblName = null, bool? forceSwap = null)
    {
        if (string.IsNullOrWhiteSpace(model))
        {
            throw new ArgumentException("Empty model", nameof(model));
        }

        // The model is trimmed before lookup, but the error message quotes it as given.
        if (!Specs.TryGetValue(model.Trim(), out var spec))
        {
            throw new ArgumentException($"Unknown ICP model '{model}'. Known: {string.Join(", ", KnownModels())}", nameof(model));
        }

        if (adrDev <= 0)
        {
            throw new ArgumentException("adrDev must be > 0", nameof(adrDev));
        }

        // A tbl name is dropped unless the spec supports it; in this table only I7015 and I7017
        // do.
        var useTbl = spec.SupportsTbl && !string.IsNullOrWhiteSpace(tblName);
        // A null forceSwap falls back to the spec default, while true or false overrides it;
        // false, for example, turns swap off for I7052.
        var swap = forceSwap ?? spec.DefaultSwap;
        var channels = new List<DeviceChannelMappingRule>(spec.Channels);
        for (var ch = 0; ch < spec.Channels; ch++)
        {
            var nodeId = BuildNodeId(adrDev, spec.Kind, ch, spec.Channels, swap, useTbl ? tblName!.Trim() : null);
            // Names are zero-based: I7017 gets "Канал 0" through "Канал 7".
            var name = $"Канал {ch}";
            channels.Add(new DeviceChannelMappingRule(name, nodeId, spec.DataTypeName, spec.CategoryName, null));
        }

        // Example: model " i7017 " with adrDev 3 and no channelMapId gives "I7017_adrdev3", using
        // spec.Model casing.
        var id = channelMapId;
        if (string.IsNullOrWhiteSpace(id))
        {
            id = spec.Model + "_adrdev" + adrDev.ToString(CultureInfo.InvariantCulture);
        }

        return new IcpProfile(id, channels);
    }

    /// <summary>
    /// Example: adrDev 3, Ai, ch 2, maxch 8, no swap and tbl "t1" give
    /// "adrdev=3;ai=2;maxch=8;tbl=t1".
    /// </summary>
    private static string BuildNodeId(int adrDev, IcpPointKind kind, int ch, int maxch, bool swap, string? tblName)
    {
        string prefix;
        switch (kind)
        {
            case IcpPointKind.Ai:
                prefix = "ai";
                break;
            case IcpPointKind.Ao:
                prefix = "ao";
                break;
            case IcpPointKind.Di:
                prefix = "di";
                break;
            case IcpPointKind.Do:
                prefix = "do";
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(kind));
        }

        // Invariant culture keeps the numbers in plain digits whatever the current culture is.
        var s = $"adrdev={adrDev.ToString(CultureInfo.InvariantCulture)};{prefix}={ch.ToString(CultureInfo.InvariantCulture)}";
        s += ";maxch=" + maxch.ToString(CultureInfo.InvariantCulture);
        if (swap)
        {
            s += ";swap=1";
        }

        // Even when a name is passed, tbl is appended only for Ai points.
        if (!string.IsNullOrWhiteSpace(tblName) && kind == IcpPointKind.Ai)
        {
            s += ";tbl=" + tblName;
        }

        return s;
    }
}
