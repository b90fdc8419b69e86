/*
 * A time interval as two instants, compared by value like any record struct.
 */
namespace Galvotra;

public readonly record struct TimeRange(DateTimeOffset Start, DateTimeOffset End);
