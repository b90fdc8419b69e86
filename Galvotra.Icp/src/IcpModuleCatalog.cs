/*
 * Classifies scheme strings: DCON schemes must name a module in a fixed case-insensitive set,
 * optionally with a "+tcp" suffix, while Modbus schemes are recognised by suffix alone.
 */
using System;
using System.Collections.Immutable;

namespace Galvotra.Icp;

public static class IcpModuleCatalog
{
    private static readonly ImmutableHashSet<string> _known = ImmutableHashSet.Create(
        StringComparer.OrdinalIgnoreCase,
        "i7015", "i7017",
        "i7024", "i7028",
        "i7041",
        "i7042", "i7042.o", "i7042.c",
        "i7043", "i7043.o", "i7043.c",
        "i7044", "i7044.o", "i7044.c",
        "i7052", "i7053",
        "i7061", "i7061.o", "i7061.c",
        "i7065", "i7065.i", "i7065.o", "i7065.c");

    public static bool IsKnownDconScheme(string scheme)
    {
        if (string.IsNullOrWhiteSpace(scheme)) return false;
        // The four-character "+tcp" suffix is cut off before lookup, so "I7017+TCP" matches
        // "i7017".
        if (scheme.EndsWith("+tcp", StringComparison.OrdinalIgnoreCase))
            return _known.Contains(scheme[..^4]);
        return _known.Contains(scheme);
    }

    public static bool IsModbusScheme(string scheme)
    {
        if (string.IsNullOrWhiteSpace(scheme)) return false;
        // No set lookup here: any name ending ".rtu" or ".rtu+tcp" counts, e.g. "x.rtu".
        return scheme.EndsWith(".rtu", StringComparison.OrdinalIgnoreCase) ||
               scheme.EndsWith(".rtu+tcp", StringComparison.OrdinalIgnoreCase);
    }
}
