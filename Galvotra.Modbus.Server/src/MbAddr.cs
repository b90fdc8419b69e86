/*
 * Turns a textual node identifier into a Modbus location: register area, numeric address, register
 * count, optional data type and word-swap flag. Parse trims the input, drops an optional namespace
 * prefix, splits the rest into semicolon segments and collects key=value pairs from them. If an
 * area key (c, di, d, i or h) is present, the address comes from that key. Otherwise the first
 * segment is read as "[area:]addr[:count]", and InferArea picks the area from the number's range
 * when no known area token is given. Both paths then apply the len override and a type-based
 * minimum count before building the record, which keeps the caller's untrimmed string.
 */
using System.Globalization;

namespace Galvotra.Modbus.Server;

// Node addressing formats:
//   "<area>:<addr>"          e.g. "hr:40001", "ir:30003", "40001"
//   "<area>:<addr>:<count>"  explicit register count, e.g. "hr:40001:4"
//   "<area>:<addr>;wordSwap=true"  area token with trailing params, e.g. "hr:40004;wordSwap=true"
//   "h=<addr>;type=<type>;len=<n>;count=<n>;wordSwap=<bool>"  key=value form
internal record MbAddr(
	MbArea Area,
	uint Address,
	ushort Count,
	string? Type,
	bool WordSwap,
	string OrigNodeId)		// original nodeId string as provided by caller
{
    // --------------------------------------------------------------------------
    // Parser
    // --------------------------------------------------------------------------
    public static MbAddr Parse(string nodeId)
    {
        var s = nodeId.Trim();

        // Strip optional "modbus:" / "mb:" namespace prefix
        if (s.StartsWith("modbus:", StringComparison.OrdinalIgnoreCase))
            s = s["modbus:".Length..];
        // This runs after the "modbus:" check, so "modbus:mb:40001" loses both prefixes.
        if (s.StartsWith("mb:", StringComparison.OrdinalIgnoreCase))
            s = s["mb:".Length..];

        // --- extended key=value format ---
        // type=float;len=2;c=769;wordSwap=true
        // h=40004;wordSwap=true
        // hr:40004;wordSwap=true   (area token + trailing params)
        // addrValue may be in "area:addr[:count]" or plain "[area:]addr[:count]" notation.
        var segments = s.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Parse key=value pairs
        var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var seg in segments)
        {
            // Splitting stops at the first '=', so a value may itself contain '='. Segments
            // without '=', such as "hr:40004", add no pair and are left for the plain path. A
            // repeated key overwrites the earlier one.
            var eq = seg.Split('=', 2, StringSplitOptions.TrimEntries);
            if (eq.Length == 2 && !string.IsNullOrWhiteSpace(eq[0]))
                kv[eq[0]] = eq[1];
        }

        string? type     = null;
        int?    lenParam = null;
        var     wordSwap = false;

        if (kv.TryGetValue("type",     out var tv))             type     = tv;
        if (kv.TryGetValue("len",      out var lv) &&
            int.TryParse(lv, NumberStyles.Integer,
                         CultureInfo.InvariantCulture, out var li)) lenParam = li;
        // bool.TryParse accepts only "true" or "false" in any case, so values like "1" or "yes"
        // leave wordSwap false.
        if (kv.TryGetValue("wordSwap", out var wv) &&
            bool.TryParse(wv, out var wb))                  wordSwap = wb;

        // Determine address-area and address token
        MbArea  area;
        string  addrValue;
        ushort  count = 1;

        // Keys match case-insensitively through the dictionary comparer. When several area keys
        // are present, the first match in the order c, di, d, i, h wins; for example "h=5;c=7"
        // yields Coil at address 7.
        if (kv.ContainsKey("h") || kv.ContainsKey("i") || kv.ContainsKey("c") || kv.ContainsKey("di") || kv.ContainsKey("d"))
        {
            // area:value form
            if      (kv.TryGetValue("c",  out var cv))  { area = MbArea.Coil;             addrValue = cv; }
            else if (kv.TryGetValue("di", out var div)) { area = MbArea.DiscreteInput;    addrValue = div; }
            else if (kv.TryGetValue("d",  out var dv))  { area = MbArea.DiscreteInput;    addrValue = dv; }
            else if (kv.TryGetValue("i",  out var iv))  { area = MbArea.InputRegister;    addrValue = iv; }
            else if (kv.TryGetValue("h",  out var hv))  { area = MbArea.HoldingRegister;  addrValue = hv; }
            else throw new FormatException($"Invalid modbus address: '{nodeId}'");

            // The count key is honoured only in this form, and an unparsable or out-of-range value
            // keeps the default of 1.
            if (kv.TryGetValue("count", out var cntV) &&
                ushort.TryParse(cntV, NumberStyles.Integer, CultureInfo.InvariantCulture, out var cnt))
                count = cnt;

            // No range inference happens here: "h=40004" gives HoldingRegister with address 40004
            // exactly as written.
            if (!uint.TryParse(addrValue, NumberStyles.Integer,
                               CultureInfo.InvariantCulture, out var simpleAddr))
                throw new FormatException($"Invalid modbus address: '{nodeId}'");

            // A positive len wins over count and is clamped, so len=70000 becomes 65535. A zero or
            // negative len is ignored.
            if (lenParam.HasValue && lenParam.Value > 0)
                count = (ushort)Math.Clamp(lenParam.Value, 1, ushort.MaxValue);

            if (!string.IsNullOrWhiteSpace(type))
            {
                var tn = type.Trim().ToLowerInvariant();
                // Types only raise count to a minimum: "type=float" with count 1 gives 2, while
                // count=6 stays 6. Other type names leave count unchanged.
                if (tn is "uint32" or "int32" or "float")          count = System.Math.Max(count, (ushort)2);
                else if (tn is "uint64" or "int64" or "double")    count = System.Math.Max(count, (ushort)4);
            }

            return new MbAddr(area, simpleAddr, count, type, wordSwap, nodeId);
        }

        // Plain address path (may have explicit area prefix or DAQ-style digit encoding)
        // Strip trailing kv params to get just the address token
        var plainSeg = segments.Length > 0 ? segments[0] : s;
        // Only the first segment is used as the address token, so "hr:40004;wordSwap=true" works,
        // but an address placed after a key=value segment fails to parse below.
        var rawParts = plainSeg.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (rawParts.Length == 1)
        {
            // Just an address number — infer area from DAQ convention
            area       = InferArea(rawParts[0]);
            // The number is kept as written with no offset subtracted, so "30003" yields
            // InputRegister with address 30003.
            addrValue  = rawParts[0];
        }
        else
        {
            // area:addr or area:addr:count
            var areaTok = rawParts[0].ToLowerInvariant();
            // An unknown area token does not fail; the area falls back to range inference on the
            // address, so "x:30003" gives InputRegister.
            area = areaTok switch
            {
                "c" or "coil"            => MbArea.Coil,
                "di" or "discrete"       => MbArea.DiscreteInput,
                "ir" or "input"          => MbArea.InputRegister,
                "hr" or "holding"        => MbArea.HoldingRegister,
                _                        => InferArea(rawParts[1]),
            };
            addrValue = rawParts[1];
            // A third part that does not parse as ushort is ignored, and count stays 1.
            if (rawParts.Length >= 3 &&
                ushort.TryParse(rawParts[2], NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out var parsedCount))
                count = parsedCount;
        }

        if (!uint.TryParse(addrValue, NumberStyles.Integer,
                           CultureInfo.InvariantCulture, out var addr))
            throw new FormatException($"Invalid modbus address: '{nodeId}'");

        // len= param overrides the explicit count
        if (lenParam.HasValue && lenParam.Value > 0)
            count = (ushort)Math.Clamp(lenParam.Value, 1, ushort.MaxValue);

        if (!string.IsNullOrWhiteSpace(type))
        {
            var tn = type.Trim().ToLowerInvariant();
            if (tn is "uint32" or "int32" or "float")          count = System.Math.Max(count, (ushort)2);
            else if (tn is "uint64" or "int64" or "double")    count = System.Math.Max(count, (ushort)4);
        }

        return new MbAddr(area, addr, count, type, wordSwap, nodeId);
    }

    // Infer area from DAQ address ranges:
    //   10001–30000 → DiscreteInput
    //   30001–40000 → InputRegister
    //   40001 and up → HoldingRegister
    //   anything else → HoldingRegister
    private static MbArea InferArea(string addrTok)
    {
        // Non-numeric tokens fall back to HoldingRegister here; Parse then rejects them when it
        // parses the same token as uint.
        if (!uint.TryParse(addrTok, NumberStyles.Integer,
                           CultureInfo.InvariantCulture, out var v))
            return MbArea.HoldingRegister;   // fallback: treat unknown as HR

        // Checks run from the highest threshold down, so each value takes the first range it
        // reaches. For example, 30003 fails 40001 but passes 30001, giving InputRegister, while 5
        // passes none and ends as HoldingRegister.
        if (v >= 40001) return MbArea.HoldingRegister;
        if (v >= 30001) return MbArea.InputRegister;
        if (v >= 10001) return MbArea.DiscreteInput;
        return MbArea.HoldingRegister;
    }
}
