/*
 * A measurement header with an identity id, start time, duration, comments and an optional
 * deletion timestamp.
 */
using LinqToDB.Mapping;
using System;

namespace Galvotra
{
    public record MeasurementRecord(
        [property: Identity] long Id,
        DateTimeOffset Started,
        TimeSpan Duration,
        string? Comments,
        DateTimeOffset? DeletedAt = null): IHaveLongId, IHaveDeleteTimestamp
    {
        /// <summary>
        /// Both short constructors pass id 0 and leave DeletedAt null; this one also stamps the
        /// start with GalvotraTime.Now.
        /// </summary>
        public MeasurementRecord(TimeSpan duration, string? comments = null) :
            this(0, GalvotraTime.Now, duration, comments) { }

        public MeasurementRecord(DateTimeOffset started, TimeSpan duration, string? comments = null) :
            this(0, started, duration, comments) { }
    }
}
