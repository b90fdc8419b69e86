/*
 * Declares one asynchronous query for archive records by uid, channel number and a from–to time
 * span.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Galvotra.Trends;

public interface IArchiveRepository
{
    Task<List<ArchiveRecord>> GetArchiveAsync(
        int uid, int unitChannelNo, DateTimeOffset from, DateTimeOffset to,
        int? quality = null, int? limit = null, CancellationToken ct = default);
}
