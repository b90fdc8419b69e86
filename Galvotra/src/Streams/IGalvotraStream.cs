using System.Collections.Concurrent;

namespace Galvotra.Streams;
public interface IGalvotraStream
{
	/// <summary>
	/// Timeouts are keyed by timestamp, so two entries with the same DateTimeOffset share one slot;
	/// the concurrent dictionary allows access from several threads.
	/// </summary>
	ConcurrentDictionary<DateTimeOffset, object> Timeouts { get; }

	DateTimeOffset Created { get; }

	event EventHandler<GalvotraStreamReadEventArgs> StreamDataRead;
	
	event EventHandler<GalvotraStreamEventArgs> StreamReady;
	
	event EventHandler<GalvotraStreamEventArgs> StreamClosed;
	
	event EventHandler<TimeoutEventArgs> Timeout;
	
	/// <summary>
	/// Raised without data; handlers decide whether the regular poll must restart.
	/// </summary>
	event EventHandler MayNeedToRestartPoll;
	
	void QueueOutput(DeviceRequest request);

	/// <summary>
	/// Technically UDevice might manage Start/Stop itself.
	/// RegularRequest is here for backcompatibility.
	/// </summary>
	TimeSpan RegularRequestInterval { get; set; }

	/// <summary>
	/// Technically UDevice might manage Start/Stop itself.
	/// RegularRequest is here for backcompatibility.
	/// </summary>
	DeviceRequest RegularRequest { get; set; }
}
