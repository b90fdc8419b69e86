/*
 * Value-equal record pairing a Uid and route id with a From–Till window.
 */
namespace Galvotra.Nats;

internal record DiagnosticHistoryRequestFilter(int Uid, int DiagnosticRouteId, DateTimeOffset From, DateTimeOffset Till);
