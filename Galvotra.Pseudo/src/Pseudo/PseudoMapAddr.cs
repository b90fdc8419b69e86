/*
 * Splits a semicolon-separated device address into a direction and the rest of the address text.
 * Parse removes every dir=... segment and keeps the value of the last one. It joins the other
 * segments back with ';', so callers get the address without the direction marker.
 */
using System;
using System.Collections.Generic;

namespace Galvotra.Pseudo
{
    public readonly record struct PseudoMapAddr(
        PseudoDir Dir,
        string CleanDeviceAddr
    )
    {
        public static PseudoMapAddr Parse(string deviceAddr)
        {
            // Null or blank input is not parsed. It comes back unchanged with the default Out
            // direction.
            if (string.IsNullOrWhiteSpace(deviceAddr))
                return new PseudoMapAddr(PseudoDir.Out, deviceAddr);

            var parts = deviceAddr.Split(
                ';',
                StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries
            );

            // Reached for input made only of separators and spaces, such as ";;".
            if (parts.Length == 0)
                return new PseudoMapAddr(PseudoDir.Out, deviceAddr);

            var dir = PseudoDir.Out;
            var clean = new List<string>(parts.Length);

            foreach (var p in parts)
            {
                var idx = p.IndexOf('=');

                // idx > 0 requires a non-empty key. A segment such as "=in", or one with no '=',
                // is kept as plain address text.
                if (idx > 0)
                {
                    var key = p[..idx].Trim();
                    var val = p[(idx + 1)..].Trim();

                    if (key.Equals("dir", StringComparison.OrdinalIgnoreCase))
                    {
                        // Values are matched case-insensitively. Any other value throws, and
                        // PseudoProfile.Validate turns that into a validation error.
                        if (val.Equals("in", StringComparison.OrdinalIgnoreCase) ||
                            val.Equals("input", StringComparison.OrdinalIgnoreCase))
                            dir = PseudoDir.In;
                        else if (val.Equals("out", StringComparison.OrdinalIgnoreCase) ||
                                 val.Equals("output", StringComparison.OrdinalIgnoreCase))
                            dir = PseudoDir.Out;
                        else
                            throw new FormatException($"Unknown pseudo dir='{val}'. Expected in/out.");

                        continue;
                    }
                }

                clean.Add(p);
            }

            var cleanAddr = clean.Count == 0 ? string.Empty : string.Join(';', clean);

            // If the input held only dir segments, such as "dir=in", the original string is
            // returned as the address while Dir is In. By contrast, "a=1; dir=in ;b" gives In and
            // "a=1;b".
            return new PseudoMapAddr(
                dir,
                string.IsNullOrWhiteSpace(cleanAddr) ? deviceAddr : cleanAddr
            );
        }
    }
}
