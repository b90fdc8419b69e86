/*
 * Measure route item that passes an optional device id and device path.
 */
using Galvotra.Tags;

namespace Galvotra.Diagnostics;

public record MeasureRouteItemRecord: RouteItem
{
    public MeasureRouteItemRecord(int id, string tagAddr, int? deviceId = null, string? devicePath = null)
        : base(id, tagAddr, deviceId, devicePath)
    {
    }
}
