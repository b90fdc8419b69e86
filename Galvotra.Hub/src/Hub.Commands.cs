using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Galvotra.Db;
using Galvotra.Nats;
using Galvotra.Pseudo;
using Galvotra.Tags;

namespace Galvotra;

/// <summary>
/// Commands of other applications (tag write, RMS, measurement, trend), from the data source's request table or its
/// NATS methods, routed to the tags and drivers and answered through the request's bouncer.
/// </summary>
public sealed partial class Hub
{
    private readonly ConcurrentDictionary<long, (MeasurementRecord Record, ICmdBouncer Bouncer, int Total, int Done)> measurements = new();

    /// <summary>New rows of the request table are announced on its NOTIFY channel.</summary>
    private IDisposable ListenOnDatabase(Database db) => db.Listen("cmdRequest").Subscribe(_ => PickUpRequests(db));

    /// <summary>Claims the pending requests for this node (or any node) and answers them.</summary>
    private void PickUpRequests(Database db)
    {
        foreach (var request in db.GetPendingCmdRequests())
        {
            try
            {
                // Claimed by another node (or by a concurrent claim of this one) is not ours.
                if (db.CreateResponse(request, out _))
                    HandleRequest(request.Request, request.Expires, new DbBouncer(db, request.Id));
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "request {id} not claimed", request.Id);
            }
        }
    }

    private void ListenOnNats(GalvotraNats nats)
    {
        nats.ListenOn<TagWriteRequest>(r => HandleRequest(r.Request, r.Bouncer));
        nats.ListenOn<RmsRequest>(r => HandleRequest(r.Request, r.Bouncer));
        nats.ListenOn<MeasurementRequest>(r => HandleRequest(r.Request, r.Bouncer));
        nats.ListenOn<TrendRequest>(r => HandleRequest(r.Request, r.Bouncer));
    }

    /// <summary>Answers the one request an <see cref="AnyRequest"/> carries, or an error when it has expired.</summary>
    private void HandleRequest(AnyRequest request, DateTimeOffset expires, ICmdBouncer bouncer)
    {
        if (expires < GalvotraTime.Now)
            bouncer.ReplyError("request expired");
        else
            HandleRequest((object?)request.TagWriteRequest ?? (object?)request.RmsRequest ?? (object?)request.MeasurementRequest
                ?? request.TrendRequest, bouncer);
    }

    private void HandleRequest(object? request, ICmdBouncer bouncer)
    {
        logger.LogInformation("request {req}: {body}", bouncer.RequestDesc, request);
        try
        {
            switch (request)
            {
                case TagWriteRequest write:
                    WriteTag(write, bouncer);
                    break;
                case RmsRequest rms when GetDriver(rms.DeviceId) is { } driver:
                    if (driver.LastRms is { } lastRms)
                        bouncer.Reply(lastRms);
                    else
                        bouncer.ReplyError($"device {rms.DeviceId} has no RMS values yet");
                    break;
                case RmsRequest rms:
                    bouncer.ReplyError($"unknown device {rms.DeviceId}");
                    break;
                case MeasurementRequest measurement:
                    StartMeasurement(measurement, bouncer);
                    break;
                case TrendRequest trend:
                    RunTrend(trend, bouncer);
                    break;
                default:
                    bouncer.ReplyError("empty request");
                    break;
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "request {req} failed", bouncer.RequestDesc);
            bouncer.ReplyError(ex.Message);
        }
    }

    private void WriteTag(TagWriteRequest request, ICmdBouncer bouncer)
    {
        if (!TagKey.TryParseFullAddr(request.TagAddr, out var key, out var error))
            bouncer.ReplyError($"{request.TagAddr}: {error}");
        else if (LookupTag(key) is not { } tag)
            bouncer.ReplyError($"unknown tag {request.TagAddr}");
        else if (!tag.Category.IsWriteable)
            bouncer.ReplyError($"tag {request.TagAddr} is read-only");
        else
        {
            tag.SetValueFromUser(tag.ValueType.ConvertFromString(request.Value));
            bouncer.Reply(new ResponseBase());
        }
    }

    /// <summary>Asks each device for its part of the measurement; answered as the samples come in.</summary>
    private void StartMeasurement(MeasurementRequest request, ICmdBouncer bouncer)
    {
        var byDevice = request.SamplesRequests.GroupBy(r => r.DeviceId).ToArray();
        if (byDevice.FirstOrDefault(g => GetDriver(g.Key) is null) is { } unknown)
        {
            bouncer.ReplyError($"unknown device {unknown.Key}");
            return;
        }
        var record = new MeasurementRecord(TimeSpan.Zero);
        record = record with { Id = dataSource.CreateMeasurement(record) };
        measurements[record.Id] = (record, bouncer, request.SamplesRequests.Count, 0);
        bouncer.Reply(record, 0);
        try
        {
            foreach (var group in byDevice)
                GetDriver(group.Key)!.AddMeasurementRequest(new DeviceMeasurementRequest(new MeasurementRequest([.. group]), record.Id));
        }
        catch
        {
            // The error answered for a part a device refuses is final: samples of the other parts don't overwrite it.
            measurements.TryRemove(record.Id, out _);
            throw;
        }
    }

    private void OnMeasurementAnswered(MeasurementEventArgs e)
    {
        long id = e.Result.Request.MeasurementId;
        if (!measurements.TryGetValue(id, out var m))
            return;
        m.Done++;
        if (m.Done >= m.Total)
            measurements.TryRemove(id, out _);
        else
            measurements[id] = m;
        m.Bouncer.Reply(m.Record, (short)(100 * m.Done / m.Total));
    }

    /// <summary>One trend response per channel asked for, from a trend device of this node; the last has progress 100.</summary>
    private async void RunTrend(TrendRequest request, ICmdBouncer bouncer)
    {
        if (drivers.Values.Select(d => d.Driver).OfType<TrendDriver>().FirstOrDefault() is not { } trend)
        {
            bouncer.ReplyError("no trend device on this node");
            return;
        }
        try
        {
            int done = 0;
            await foreach (var response in trend.ExecuteCommandAsync(request))
                bouncer.Reply(response, (short)(100 * ++done / Math.Max(1, request.UnitChannelNo.Count)));
        }
        catch (Exception ex)
        {
            bouncer.ReplyError(ex.Message);
        }
    }
}
