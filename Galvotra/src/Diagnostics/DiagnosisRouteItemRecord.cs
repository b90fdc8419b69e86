/*
 * Diagnosis route item that sets no device id, only the optional device path.
 */
using Galvotra.Tags;

namespace Galvotra.Diagnostics;

public record DiagnosisRouteItemRecord: RouteItem
{
    public DiagnosisRouteItemRecord(int id, string tagAddr, string? devicePath = null)
        : base(id, tagAddr, default, devicePath)
    {
    }
}
