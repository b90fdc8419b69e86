/*
 * Filter keyed by a Uid and a DiagnosticRouteId, both required.
 */
namespace Galvotra.Nats;

internal record DiagnosisParameterFilter(int Uid, int DiagnosticRouteId);
