/*
 * Turns a node id string into a Modbus area, start address, register or bit count, data type and
 * word-swap flag. Parse first strips optional "modbus:" and "mb:" prefixes, then collects
 * key=value pairs from the ';'-separated parts. If any of the keys h, i, c, di or d is present,
 * the profile form is used. Otherwise the first segment is read as area:address[:count], and
 * InferArea picks the area from the number when no area keyword is given.
 */
using Galvotra.Common.Opc.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvotra.Modbus.Client
{
    /// <param name="Area">зона</param>
    /// <param name="Address">адрес</param>
    /// <param name="Count">кол во регистров или битов</param>
    /// <param name="Type">тип переменной</param>
    /// <param name="WordSwap">поменять местами регистры</param>
    /// <param name="OrigNodeId">оригинальный idNode</param>
    internal record MbAddr
    (
        MbArea Area,
        uint Address,
        ushort Count,
        string Type,
        bool WordSwap,
        string OrigNodeId
    )
    {
        /// <summary>
        /// Throws FormatException when the address token is not an unsigned integer, and nodeId
        /// must not be null because Trim is called on it directly. The returned Address is the
        /// parsed number as written, so "40001" stays 40001 rather than becoming an offset.
        /// </summary>
        public static MbAddr Parse(string nodeId)
        {
            var raw = nodeId.Trim();

            // Strip protocol prefixes
            // e.g., "modbus:hr:40001:1" → raw stays "hr:40001:1"
            // e.g., "40001"         → raw stays "40001"
            if (raw.StartsWith("modbus:", StringComparison.OrdinalIgnoreCase))
                raw = raw["modbus:".Length..];
            // This runs after the "modbus:" check, so "modbus:mb:hr:5" loses both prefixes.
            if (raw.StartsWith("mb:", StringComparison.OrdinalIgnoreCase))
                raw = raw["mb:".Length..];

            // Parse profile key=value pairs separated by ';'
            var profileParts = raw.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Keys match regardless of case, and a repeated key keeps its last value. Parts
            // without '=', such as "hr:100", stay out of kv and later serve as the legacy address
            // block.
            var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in profileParts)
            {
                var kvParts = part.Split('=', 2, StringSplitOptions.TrimEntries);
                if (kvParts.Length == 2 && !string.IsNullOrWhiteSpace(kvParts[0]))
                    kv[kvParts[0]] = kvParts[1];
            }

            // The type, len and wordSwap keys are shared by both address styles. A wordSwap value
            // other than true or false (in any case) leaves it false, and an unparsable len is
            // ignored.
            string? explicitType = null;
            int? explicitLen = null;
            bool wordSwap = false;

            if (kv.TryGetValue("type", out var tSigned)) explicitType = tSigned;
            if (kv.TryGetValue("len", out var tLen) &&
                int.TryParse(tLen, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsedLen))
                explicitLen = parsedLen;
            if (kv.TryGetValue("wordSwap", out var tSwap) &&
                bool.TryParse(tSwap, out var parsedSwap)) wordSwap = parsedSwap;

            // Profile style: key=value pairs: "h=40001;type=uint32", "i=40002;len=2"
            {
                if (kv.ContainsKey("h") || kv.ContainsKey("i") || kv.ContainsKey("c") || kv.ContainsKey("di") || kv.ContainsKey("d"))
                {
                    ushort PCount = 1;

                    MbArea PArea;
                    string PAddrTok;

                    // When several area keys are given, the first match in the order c, di, d, i,
                    // h wins, and d is a second spelling for discrete inputs.
                    if (kv.TryGetValue("c", out var cVal)) { PArea = MbArea.Coil; PAddrTok = cVal; }
                    else if (kv.TryGetValue("di", out var diVal)) { PArea = MbArea.DiscreteInput; PAddrTok = diVal; }
                    else if (kv.TryGetValue("d", out var dVal)) { PArea = MbArea.DiscreteInput; PAddrTok = dVal; }
                    else if (kv.TryGetValue("i", out var iVal)) { PArea = MbArea.InputRegister; PAddrTok = iVal; }
                    else if (kv.TryGetValue("h", out var hVal)) { PArea = MbArea.HoldingRegister; PAddrTok = hVal; }
                    else throw new FormatException($"Invalid modbus address: '{nodeId}'");

                    // Explicit count (fallback)
                    if (kv.TryGetValue("count", out var countVal)
                        && ushort.TryParse(countVal, System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out var explicitCount))
                        PCount = explicitCount;

                    if (!uint.TryParse(PAddrTok, System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out var pAddr))
                        throw new FormatException($"Invalid modbus address: '{nodeId}'");

                    // Count is settled in three steps: count sets it, a positive len replaces it
                    // clamped to 1..65535, and a 32- or 64-bit type then raises it to at least 2
                    // or 4. For "h=40001;count=1;type=float" the result is 2.
                    if (explicitLen.HasValue && explicitLen.Value > 0)
                        PCount = (ushort)Math.Clamp(explicitLen.Value, 1, ushort.MaxValue);

                    if (!string.IsNullOrWhiteSpace(explicitType))
                    {
                        var tnorm = explicitType.Trim().ToLowerInvariant();

                        if (tnorm is "uint32" or "int32" or "float")
                            PCount = Math.Max(PCount, (ushort)2);
                        else if (tnorm is "uint64" or "int64" or "double")
                            PCount = Math.Max(PCount, (ushort)4);
                    }

                    // Type keeps the text as given, untrimmed, and only the count logic uses the
                    // normalized form.
                    return new MbAddr(PArea, pAddr, PCount, explicitType, wordSwap, nodeId);
                }
            }

            // First ';' segment is the address block: "area:address;key=val;key=val"
            var profileTokens = profileParts;
            // Because empty parts are removed, this is the first non-empty segment, for example
            // "hr:1000:2" from "hr:1000:2;type=int32".
            var legacyRaw = profileTokens.Length > 0 ? profileTokens[0] : raw;

            // Legacy style: area:address[:count]  e.g. "hr:1000:2"
            var tokens = legacyRaw.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            ushort legacyCount = 1;
            MbArea area;
            string addrTok;

            if (tokens.Length is 1)
            {
                // Just an address → standard Modbus table detection
                area = InferArea(tokens[0]);
                addrTok = tokens[0];
            }
            else
            {
                // First token may be a profile keyword or a standard address
                var prefix = tokens[0].ToLowerInvariant();
                // With an unknown first token, the area comes from the second token, which is also
                // the address, so "x:30005" yields an input register at 30005.
                area = prefix switch
                {
                    "c" or "coil" => MbArea.Coil,
                    "di" or "discrete" => MbArea.DiscreteInput,
                    "ir" or "input" => MbArea.InputRegister,
                    "hr" or "holding" => MbArea.HoldingRegister,
                    _ => InferArea(tokens[1])
                };
                addrTok = tokens[1];

                // Third token = explicit count override
                if (tokens.Length >= 3 && ushort.TryParse(tokens[2],
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var cnt))
                    legacyCount = cnt;
            }

            if (!uint.TryParse(addrTok, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var addr))
                throw new FormatException($"Invalid modbus address: '{nodeId}'");

            // Explicit type wins for register length
            if (explicitLen.HasValue && explicitLen.Value > 0)
                legacyCount = (ushort)Math.Clamp(explicitLen.Value, 1, ushort.MaxValue);

            // This is the same widening as in the profile path, so "hr:1000:1;type=double" ends
            // with a count of 4.
            if (!string.IsNullOrWhiteSpace(explicitType))
            {
                var tnorm = explicitType.Trim().ToLowerInvariant();

                if (tnorm is "uint32" or "int32" or "float")
                    legacyCount = Math.Max(legacyCount, (ushort)2);
                else if (tnorm is "uint64" or "int64" or "double")
                    legacyCount = Math.Max(legacyCount, (ushort)4);
            }

            return new MbAddr(area, addr, legacyCount, explicitType, wordSwap, nodeId);
        }

        /// <summary>
        /// Non-numeric input falls back to holding registers. Parse then rejects the same token in
        /// its own uint parse and throws FormatException.
        /// </summary>
        private static MbArea InferArea(string addrTok)
        {
            // standard prefix ranges:
            // 0-10000    → HoldingRegister
            // 10001+     → DiscreteInput
            // 30001+     → InputRegister
            // 40001+     → HoldingRegister
            if (!uint.TryParse(addrTok, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var addrValue))
                return MbArea.HoldingRegister;

            if (addrValue >= 40001u) return MbArea.HoldingRegister;
            if (addrValue >= 30001u) return MbArea.InputRegister;
            // Checks run from the highest threshold down, so every value from 10001 to 30000 maps
            // to discrete inputs (for example 20001), and values up to 10000 fall through to
            // holding registers.
            if (addrValue >= 10001u) return MbArea.DiscreteInput;
            
            return MbArea.HoldingRegister;
        }
    }
}
