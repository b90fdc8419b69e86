/*
 * Small contracts for records that carry an int or long id, a creation time, a last-update time
 * and a nullable deletion time.
 */
namespace Galvotra;

public interface IHaveId
{
    int Id { get; }
}

public interface IHaveLongId
{
    long Id { get; }
}

public interface IHaveCreateTimestamp
{
    DateTimeOffset CreatedAt { get; }
}

public interface IHaveUpdateTimestamp
{
    DateTimeOffset LastUpdatedAt { get; }
}

public interface IHaveDeleteTimestamp
{
    DateTimeOffset? DeletedAt { get; }
}

public interface IHaveTimestamps : IHaveCreateTimestamp, IHaveUpdateTimestamp, IHaveDeleteTimestamp;
