using System.Text.Json.Serialization;
using Galvotra.Tags;

namespace Galvotra;

/// <summary>
///   RMS of a channel's dynamic signal
/// </summary>
public record ChannelRms
{
	/// <summary />
	public ChannelRms(
		TagStatus State, float? Shift = null, float Range = 0f, float Speed = 0f, float Accel = 0f,
		float? SpeedLf = null, float? Voltage = null, float? Fo = null, float? Phase = null,
		int? ErrCode = null)
	{
		this.State = State;
		// Shift and the other nullable fields default to null; WhenWritingDefault on a float? or
		// int? omits only null, so an explicit 0 is still written to JSON.
		this.Shift = Shift;
		this.Range = Range;
		// Range, Speed and Accel have no ignore attribute and default to 0f, so they are always
		// serialized, 0 included.
		this.Speed = Speed;
		this.Accel = Accel;
		this.SpeedLf = SpeedLf;
		this.Voltage = Voltage;
		this.Fo = Fo;
		this.Phase = Phase;
		// ErrCode is stored whatever State is; nothing here checks one against the other.
		this.ErrCode = ErrCode;
	}

	/// <summary>
	///   Channel tag state
	/// </summary>
	public TagStatus State { get; init; }

	/// <summary>
	///   Bias (or shift from a mean position) RMS in LOW format
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public float? Shift { get; init; }

	/// <summary>
	///   Range RMS in LOW format
	/// </summary>
	public float Range { get; init; }

	/// <summary>
	///   Speed RMS in LOW format
	/// </summary>
	public float Speed { get; init; }

	/// <summary>
	///   Acceleration RMS in LOW format
	/// </summary>
	public float Accel { get; init; }

	/// <summary>
	///   Speed RMS in seismic units (i.e. units of acceleration) in LOW format
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public float? SpeedLf { get; init; }

	/// <summary>
	///   Feedback/velocity sensor voltage RMS in LOW format
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public float? Voltage { get; init; }

	/// <summary>
	///   Ground position \ proof-mass angular frequency RMS in rad \ s, LOW format
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public float? Fo { get; init; }

	/// <summary>
	///   Phase difference (of <see cref="Shift" /> and <see cref="Voltage" />) RMS in LOW format
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public float? Phase { get; init; }

	/// <summary>
	///   Error counter change between samples, if <see cref="State" /> is <see cref="ChannelStatus.Err" />
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public int? ErrCode { get; init; }

	/// <summary />
	public void Deconstruct(
		out TagStatus State, out float? Shift, out float Range, out float Speed, out float Accel,
		out float? SpeedLf, out float? Voltage, out float? Fo, out float? Phase, out int? ErrCode)
	{
		// Order matches the constructor's parameters, so positional deconstruction mirrors
		// construction.
		State = this.State;
		Shift = this.Shift;
		Range = this.Range;
		Speed = this.Speed;
		Accel = this.Accel;
		SpeedLf = this.SpeedLf;
		Voltage = this.Voltage;
		Fo = this.Fo;
		Phase = this.Phase;
		ErrCode = this.ErrCode;
	}
}
