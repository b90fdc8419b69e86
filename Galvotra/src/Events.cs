using LinqToDB.Mapping;

namespace Galvotra;

/// <summary>
/// Unit log event
/// </summary>
public record UnitLogRecord : IHaveCreateTimestamp
{
	/// <summary />
	public UnitLogRecord(
		long Id, DateTimeOffset CreatedAt, int Uid, int? UnitChannelNo, int Code, long AckId,
		string? Source, string? Value, string? Info)
	{
		// Id is an [Identity] column, so linq2db leaves it out of a plain insert and the database
		// assigns it; the value passed here matters only once read back.
		this.Id = Id;
		// Stored in the "ts" column, so renaming the property does not change the schema.
		this.CreatedAt = CreatedAt;
		this.Uid = Uid;
		this.UnitChannelNo = UnitChannelNo;
		this.Code = Code;
		this.AckId = AckId;
		this.Source = Source;
		this.Value = Value;
		this.Info = Info;
	}

	/// <summary>
	/// Database-surrogate event ID number
	/// </summary>
	[Identity] public long Id { get; init; }

	/// <summary>
	/// Event creation time
	/// </summary>
	[Column("ts")] public DateTimeOffset CreatedAt { get; init; }

	/// <summary>
	/// Unit ID
	/// </summary>
	public int Uid { get; init; }

	/// <summary>
	/// Unit channel number
	/// </summary>
	public int? UnitChannelNo { get; init; }

	/// <summary>
	/// <see cref="LogCodes"/> code value
	/// </summary>
	public int Code { get; init; }

	/// <summary>
	/// ID of the archived command which produced the event, if any
	/// </summary>
	public long AckId { get; init; }

	/// <summary>
	/// Client source, if any
	/// </summary>
	public string? Source { get; init; }

	/// <summary>
	/// Optional main numeric value
	/// </summary>
	public string? Value { get; init; }

	/// <summary>
	/// Optional main other information
	/// </summary>
	public string? Info { get; init; }

	/// <summary />
	public void Deconstruct(
		out long Id, out DateTimeOffset CreatedAt, out int Uid, out int? UnitChannelNo, out int Code, out long AckId,
		out string? Source, out string? Value, out string? Info)
	{
		Id = this.Id;
		CreatedAt = this.CreatedAt;
		Uid = this.Uid;
		UnitChannelNo = this.UnitChannelNo;
		Code = this.Code;
		AckId = this.AckId;
		Source = this.Source;
		Value = this.Value;
		Info = this.Info;
	}
}

/// <summary>
///   Event arguments for database notification
/// </summary>
public class ChannelListenEventArgs : EventArgs
{
	/// <summary />
	public ChannelListenEventArgs(string channel, string payload)
	{
		// Null and empty are checked apart so callers get ArgumentNullException or
		// ArgumentException; a name of only whitespace passes both checks.
		if (channel is null)
		{
			throw new ArgumentNullException(nameof(channel));
		}

		if (channel.Length == 0)
		{
			throw new ArgumentException(@"Notification channel name cannot be empty", nameof(channel));
		}

		Channel = channel;
		// Payload is not checked and is kept as given, null included, hence the nullable property.
		Payload = payload;
	}

	/// <summary>
	///   Notification channel
	/// </summary>
	public string Channel { get; }

	/// <summary>
	///   Notification payload
	/// </summary>
	public string? Payload { get; }
}
