/*
 * Parses a semicolon-separated key=value device address into a uid, a unit channel and the full
 * key map, reporting failure through an error message rather than an exception; TargetKv then
 * returns the map without the two identifying keys.
 */
using System.Globalization;

namespace Galvotra.Servers;

public readonly record struct ServerMapAddr(int Uid, int UnitChannel, IReadOnlyDictionary<string, string> Kv, string Orig)
{
    public static bool TryParse(string deviceAddr, out ServerMapAddr parsed, out string error)
    {
        parsed = default;
        error = null;

        if (string.IsNullOrWhiteSpace(deviceAddr))
        {
            error = "DeviceAddr пустой";
            return false;
        }

        // Empty segments are dropped, so "uid=1;;unitChannel=2" yields two parts.
        var parts = deviceAddr.Trim().Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var part in parts)
        {
            // Splitting into at most two pieces keeps any further '=' inside the value; segments
            // without '=' or with a blank key are skipped, and a repeated key keeps its last
            // value.
            var kvParts = part.Split('=', 2, StringSplitOptions.TrimEntries);

            if (kvParts.Length is not 2 || string.IsNullOrWhiteSpace(kvParts[0]))
                continue;

            kv[kvParts[0]] = kvParts[1];
        }

        if (!kv.TryGetValue("uid", out var uidS) || !int.TryParse(uidS, NumberStyles.Integer, CultureInfo.InvariantCulture, out var uid))
        {
            error = "DeviceAddr должен содержать целочисленный uid=...";
            return false;
        }

        if (!kv.TryGetValue("unitChannel", out var chS) || !int.TryParse(chS, NumberStyles.Integer, CultureInfo.InvariantCulture, out var unitChannel))
        {
            error = "DeviceAddr должен содержать целочисленный unitChannel=...";
            return false;
        }

        // The map still holds uid and unitChannel, so it needs more than two entries, e.g.
        // "uid=1;unitChannel=2;host=a" passes with three.
        if (kv.Count <= 2)
        {
            error = "DeviceAddr не содержит параметров назначения (кроме uid/unitChannel)";
            return false;
        }

        parsed = new ServerMapAddr(uid, unitChannel, kv, deviceAddr);
        return true;
    }

    public IReadOnlyDictionary<string, string> TargetKv
    {
        get
        {
            if (Kv.Count == 0)
                return Kv;

            // Copying leaves the stored Kv untouched while keeping case-insensitive lookup.
            var dict = new Dictionary<string, string>(Kv, StringComparer.OrdinalIgnoreCase);
            dict.Remove("uid");
            dict.Remove("unitChannel");
            return dict;
        }
    }
}
