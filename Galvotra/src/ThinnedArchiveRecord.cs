using LinqToDB.Mapping;

namespace Galvotra;

/// <summary>
///   Represents a single thinned archive record in the time-varying ramp storage format
/// </summary>
public record ThinnedArchiveRecord
{
	/// <summary />
	public ThinnedArchiveRecord(
		long? Id, int Uid, int UnitChannelNo, DateTimeOffset Start, TimeSpan Duration,
		string Min, string Max, string Avg, string First, int Count)
	{
		// Id stays null for a record not yet stored; as an [Identity] primary key its value is
		// assigned by the database on insert.
		this.Id = Id;
		this.Uid = Uid;
		this.UnitChannelNo = UnitChannelNo;
		this.Start = Start;
		this.Duration = Duration;
		// Min, Max, Avg and First are strings so either raw format, double or int64, fits the same
		// column without int64 values being converted to double.
		this.Min = Min;
		this.Max = Max;
		this.Avg = Avg;
		this.First = First;
		this.Count = Count;
	}

	/// <summary>
	/// Database-surrogate ID
	/// </summary>
	[PrimaryKey] [Identity] public long? Id { get; init; }

	/// <summary>
	///   Unit ID
	/// </summary>
	public int Uid { get; init; }

	/// <summary>
	///   Unit channel number
	/// </summary>
	public int UnitChannelNo { get; init; }

	/// <summary>
	///   Bin start (inclusive, from this log time)
	/// </summary>
	public DateTimeOffset Start { get; init; }

	/// <summary>
	///   Total duration covered by this bin
	/// </summary>
	public TimeSpan Duration { get; init; }

	/// <summary>
	///   Minimum value observed in the bin (raw format: double for time-averaged, int64 for time-varying)
	/// </summary>
	public string Min { get; init; }

	/// <summary>
	///   Maximum value observed in the bin
	/// </summary>
	public string Max { get; init; }

	/// <summary>
	///   Average value (raw) -  time-weighted (average value = (level,value) * duration) for time-varying
	/// </summary>
	public string Avg { get; init; }

	/// <summary>
	///   First value after thinning in full precision
	/// </summary>
	public string First { get; init; }

	/// <summary>
	///   Number of input samples combined into this bin
	/// </summary>
	public int Count { get; init; }

	/// <summary />
	public void Deconstruct(
		out long? Id, out int Uid, out int UnitChannelNo, out DateTimeOffset Start, out TimeSpan Duration,
		out string Min, out string Max, out string Avg, out string First, out int Count)
	{
		// Outputs follow the constructor's parameter order, so positional deconstruction and
		// construction line up; keep both in step when adding a field.
		Id = this.Id;
		Uid = this.Uid;
		UnitChannelNo = this.UnitChannelNo;
		Start = this.Start;
		Duration = this.Duration;
		Min = this.Min;
		Max = this.Max;
		Avg = this.Avg;
		First = this.First;
		Count = this.Count;
	}
}
