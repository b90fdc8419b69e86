/*
 * Filter with required unit, channel and time span; AcsType, Limit optional.
 */
namespace Galvotra.Nats;

internal record MeasurementSamplesFilter(int Uid, int UnitChannelNo, DateTimeOffset From, DateTimeOffset Till,
    AcsType? AcsType = null, int? Limit = null);
