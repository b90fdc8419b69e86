/*
 * Immutable settings with value equality; identifiers and date left out stay null, while each
 * numeric default applies unless a value is supplied.
 */
namespace Galvotra.Diagnostics;

public sealed record DiagnosticLegacyDryRunTemplateOptions (
    int? Uid = null,
    int? DiagnosticRouteId = null,
    DateTimeOffset? Date = null,
    int DefaultSampleCount = 16,
    int DefaultUpperFreq = 100,
    double DefaultScalarValue = 0);
