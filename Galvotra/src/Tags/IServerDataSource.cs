using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Galvotra.Tags;

public interface IServerDataSource
{
	// They use DynamicData cache interface, so long lasting clients will receive incremental updates
	DynamicData.IObservableCache<Tag, TagKey> RecordUnitChannelInterest(object subscriber, UnitChannelKey unitChannelKey);
	
	/// <summary>
	/// Call with the same subscriber and key that were passed to RecordUnitChannelInterest, so the
	/// interest recorded earlier is the one released.
	/// </summary>
	void ForgetUnitChannelInterest(object subscriber, UnitChannelKey unitChannelKey);
	
	Tag LookupTag(TagKey tagKey);
	
	/// <summary>
	/// Quality and limit are optional and default to null.
	/// </summary>
	Task<List<ArchiveRecord>> GetArchiveAsync(int uid, int unitChannelNo, DateTimeOffset from, DateTimeOffset to, 
		int? quality = null, int? limit = null, CancellationToken ct = default);
	
	void SendTrend(IEnumerable<ThinnedArchiveRecord> rows);
}
