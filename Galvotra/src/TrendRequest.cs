/*
 * Asks for trend data of listed channels over a time range.
 */
using System.Collections.Generic;

namespace Galvotra;

public record TrendRequest(
    int Uid,
    IReadOnlyList<int> UnitChannelNo,
    TimeRange Ts,
    int Count = 1700);
