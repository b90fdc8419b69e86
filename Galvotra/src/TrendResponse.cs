/*
 * Carries one channel's thinned archive records between From and To at a fixed Step, or an Error
 * message.
 */
using System;
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace Galvotra;

public sealed record TrendResponse : ResponseBase {
    public string Error { get; init; }
    public int Uid { get; init; }
    public int UnitChannelNo { get; init; }
    public DateTimeOffset From { get; init; }
    public DateTimeOffset To { get; init; }
    public TimeSpan Step { get; init; }
    public List<ThinnedArchiveRecord> Data { get; init; }
}
