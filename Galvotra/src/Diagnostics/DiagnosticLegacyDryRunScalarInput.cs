/*
 * Immutable scalar value for a route item and channel; Quality defaults to 0.
 */
namespace Galvotra.Diagnostics;

public sealed record DiagnosticLegacyDryRunScalarInput(
    int RouteItemId,
    int ChannelNo,
    double Value,
    DateTimeOffset? Ts = null,
    int Quality = 0,
    string? TagAddr = null);
