/*
 * Defines event payloads carrying a device profile, a new driver state, an error, or tag lists
 * split into added, updated and removed. It also holds containers for one measurement's
 * per-channel results, the fixed catalog of device models, and the base class for device requests.
 * A DeviceRequest pairs its bytes, timeout and retry counts with a Task that blocks until Finish
 * stores the response, so whoever awaits the Task gets exactly the response passed to Finish.
 */
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using Galvotra.Tags;

namespace Galvotra;

public class DeviceProfileEventArgs : EventArgs
{
	public DeviceProfileEventArgs(IDeviceProfile profile)
	{
		Profile = profile;
	}

	public IDeviceProfile Profile { get; }
}
	
public class DeviceStateChangedEventArgs : EventArgs
{
	public DeviceStateChangedEventArgs(DriverState newState)
	{
		NewState = newState;
	}

	public DriverState NewState { get; }
}

public class DeviceErrorEventArgs : EventArgs
{
	public DeviceErrorEventArgs(DeviceError error) {
		Error = error;
	}

	public DeviceError Error { get; }
}

public class DeviceMeasurementResult
{
	public DeviceMeasurementRequest Request { get; }
	public IDeviceProfile DeviceProfile { get; set; }

	public long DeviceProfileId { get; set; }

	/// <summary>
	/// One entry per samples request of the incoming request, filled by the constructor; later code
	/// writes results into these pre-created entries.
	/// </summary>
	public Dictionary<MeasurementKey, ChannelMeasurementResult> SamplesResults { get; } = new();

	public DeviceMeasurementResult(DeviceMeasurementRequest request, IDeviceProfile deviceProfile, long deviceProfileId)
	{
		this.Request = request;
		this.DeviceProfile = deviceProfile;
		this.DeviceProfileId = deviceProfileId;
		// Dictionary.Add throws ArgumentException if two channel requests produce equal
		// MeasurementKeys, so the request list must not contain duplicates.
		foreach (var channelRequest in request.IncomingRequest.SamplesRequests)
		{
			this.SamplesResults.Add(new MeasurementKey(channelRequest), new ChannelMeasurementResult(channelRequest));
		}
	}
}

public class ChannelMeasurementResult
{
	public SamplesMeasurementRequest SampleRequest { get; }

	public float[] Samples { get; set; }

	public AcsMode AcsMode { get; set; }

	public int Frequency { get; set; }

	public int FilterFreq { get; set; }

	public int AvgCount { get; set; }

	public ChannelMeasurementResult(SamplesMeasurementRequest channelRequest)
	{
		SampleRequest = channelRequest;
		// Starts as an empty array rather than null, so readers can take Length or iterate before
		// samples arrive.
		Samples	= [];
	}
}

public class TagsEventArgs : EventArgs
{
	public TagsEventArgs(IReadOnlyList<Tag> added, IReadOnlyList<Tag> updated, IReadOnlyList<Tag> removed)
	{
		Added = added;
		Updated = updated;
		Removed = removed;
	}

	public IReadOnlyList<Tag> Added { get; }
	public IReadOnlyList<Tag> Updated { get; }
	public IReadOnlyList<Tag> Removed { get; }
}

/// <summary>
/// The constructor is private, so the static fields below are the only instances; their ids run 1
/// to 10 without repeats.
/// </summary>
public class DeviceModel : EnumLikeBase<DeviceModel>
{
	private DeviceModel(int id, string code, string name, bool isServer = false) : base(id, code, name)
	{
		IsServer = isServer;
	}

	public bool IsServer { get; }

	/// <summary>
	/// IsServer is true only for ModbusSrv and OpcUaSrv; every other model passes false.
	/// </summary>
	public static readonly DeviceModel Vk = new DeviceModel(1, nameof(Vk), "Виброконтроллер", isServer: false);
	public static readonly DeviceModel I7017 = new DeviceModel(2, nameof(I7017), nameof(I7017), isServer: false);
	public static readonly DeviceModel OpcUa = new DeviceModel(3, nameof(OpcUa), "OPC UA клиент", isServer: false);
	public static readonly DeviceModel Modbus = new DeviceModel(4, nameof(Modbus), "Modbus-мастер", isServer: false);
	public static readonly DeviceModel ModbusSrv = new DeviceModel(5, nameof(ModbusSrv), "Modbus-сервер", isServer: true);
	public static readonly DeviceModel OpcUaSrv = new DeviceModel(6, nameof(OpcUaSrv), "OPC UA сервер", isServer: true);
	public static readonly DeviceModel Aggregator = new DeviceModel(7, nameof(Aggregator), "Агрегатор", isServer: false);
	public static readonly DeviceModel UnitStat = new DeviceModel(8, nameof(UnitStat), "Наработка", isServer: false);
	public static readonly DeviceModel Trend = new DeviceModel(9, nameof(Trend), "Тренд", isServer: false);
	public static readonly DeviceModel InternalTags = new DeviceModel(10, nameof(InternalTags), "Внутренние теги", isServer: false);
}

public abstract class DeviceRequest
{
	public abstract byte[] Bytes { get; }

	public TimeSpan Timeout { get; }
	public int SendRetryCount { get; }
	public int ReadRetryCount { get; }

	public Task<DeviceResponse> Task { get; }

	public int SentCount { get; private set; } = 0;
	public DeviceRequestDisconnectPolicy DisconnectPolicy { get; }

	/// <summary>
	/// Uses one retry count for both sending and reading, e.g. retryCount 3 gives SendRetryCount 3
	/// and ReadRetryCount 3.
	/// </summary>
	protected DeviceRequest(TimeSpan timeout, int retryCount, DeviceRequestDisconnectPolicy disconnectPolicy = DeviceRequestDisconnectPolicy.Default)
		: this(timeout, retryCount, retryCount, disconnectPolicy) { }

	public DateTimeOffset LastSent { get; private set; }

	/// <summary>
	/// The event releases the waiting Task body, and the lock makes the check-and-set in Finish
	/// atomic across threads.
	/// </summary>
	private readonly ManualResetEventSlim finishEvent = new ManualResetEventSlim();
	private readonly Lock finishLock = new Lock();
	protected DeviceRequest(TimeSpan timeout, int sendRetryCount, int readRetryCount, DeviceRequestDisconnectPolicy disconnectPolicy = DeviceRequestDisconnectPolicy.Default)
	{
		Timeout = timeout;
		SendRetryCount = sendRetryCount;
		ReadRetryCount = readRetryCount;
		DisconnectPolicy = disconnectPolicy;

		// Initialized to construction time, so LastSent has a value even before anything is sent.
		LastSent = GalvotraTime.Now;

		// The Task is constructed but not started, so its body runs only after something calls
		// Start; it then blocks a thread on finishEvent until Finish runs.
		Task = new System.Threading.Tasks.Task<DeviceResponse>(() =>
		{
			finishEvent.Wait();
			return Response ?? throw new InvalidOperationException("Device Response was not set");
		});

	}
	public DeviceResponse Response { get; private set; }

	/// <summary>
	/// The first call wins: a second call throws InvalidOperationException. A null response throws
	/// ArgumentNullException before assignment, leaving Response null and the event unset. Response
	/// is assigned before the event is signaled, so the released Task always reads a non-null
	/// value.
	/// </summary>
	protected void Finish(DeviceResponse response)
	{
		using (finishLock.EnterScope())
		{
			if (Response != null) throw new InvalidOperationException("Already finished");
			Response = response ?? throw new ArgumentNullException(nameof(response));
			finishEvent.Set();
		}
	}
}
