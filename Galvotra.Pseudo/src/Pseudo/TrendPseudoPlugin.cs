/*
 * Computes trend values for pseudo output tags from live unit-channel data, and separately serves
 * thinned archive trends on request. A profile update binds each input rule to a unit-channel
 * cache and opens one subscription per channel plus a periodic timer. Each cache change copies the
 * channel's value, enable, quality and status into the bound pseudo input tags, and each change or
 * timer tick recomputes every output rule. An output reads its own subtags for mode, reset,
 * source, gates, stationarity, periods and latch limits, buffers source samples under its tag key,
 * and writes a difference or ratio with notes and status. The buffers, bases and latches live in
 * dictionaries that only the single work-scheduler thread touches, and each profile update clears
 * them. ExecuteThinningAsync does not use that thread: it picks one time step for the whole
 * request and yields one decimated response per requested channel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using DynamicData;
using Galvotra.Tags;
using Galvotra.Trends;

namespace Galvotra.Pseudo;

public sealed class TrendPseudoPlugin : IPseudoPlugin, IDisposable
{
    /// <summary>
    /// Selects how a trend compares the current value with its reference: Dif gives current minus
    /// reference, Rel gives current divided by reference, and Rel gives 1 when the reference is
    /// within 1e-12 of zero.
    /// </summary>
    public enum TrendOp
    {
        Dif,
        Rel
    }

    public enum LatchKind
    {
        None,
        High,
        Low
    }

    /// <summary>
    /// Holds what an output showed when its latch engaged, stored in latches under the output's tag
    /// key until ApplyLatch releases it or a TrendReset clears it.
    /// </summary>
    public sealed class LatchState
    {
        public LatchKind Kind;
        public double Value;
        public TagStatus Status;
        public string? Notes;
        public DateTimeOffset CapturedAt;
    }

    /// <summary>
    /// Holds the reference value for the fixed-base trend mode, together with the source name and
    /// op it was captured for, so a change of either forces a new capture.
    /// </summary>
    public sealed class BaseState
    {
        public double Value;
        public TrendOp Op;
        public string SrcName = "";
        public DateTimeOffset CapturedAt;
    }

    /// <summary>
    /// Ties a profile input name to the pseudo tag that mirrors it and to the unit channel whose
    /// cache supplies its data.
    /// </summary>
    public readonly record struct InBinding(string TagAddr, TagCategory Category, UnitChannelKey SourceKey);

    /// <summary>
    /// Holds time-ordered (time, value) samples and keeps only those within span of the newest
    /// sample, capped at maxPoints by dropping the oldest first.
    /// </summary>
    public sealed class TimeSeriesBuffer
    {
        private TimeSpan span;
        private readonly int maxPoints;
        private readonly List<(DateTimeOffset T, double V)> points = new();

        public TimeSeriesBuffer(TimeSpan span, int maxPoints)
        {
            // A zero or negative span falls back to one minute, and the point cap is raised to at
            // least 10, so a cap of 5 becomes 10.
            this.span = span <= TimeSpan.Zero ? TimeSpan.FromMinutes(1) : span;
            this.maxPoints = Math.Max(10, maxPoints);
        }

        /// <summary>
        /// Builds a new array on each read, so callers work on a snapshot and each read allocates.
        /// </summary>
        public IReadOnlyList<double> Values => points.Select(p => p.V).ToArray();

        /// <summary>
        /// Measures how much time the buffered samples cover, from oldest to newest; it stays zero
        /// until there are two samples.
        /// </summary>
        public TimeSpan Span => points.Count < 2 ? TimeSpan.Zero : points[^1].T - points[0].T;

        /// <summary>
        /// A non-positive span is ignored; a new span only trims the buffer at the next Add, when
        /// Prune runs.
        /// </summary>
        public void SetSpan(TimeSpan newSpan)
        {
            if (newSpan <= TimeSpan.Zero) return;
            span = newSpan;
        }

        public void Add(DateTimeOffset t, double v)
        {
            // A default time is replaced by the current UTC time, so a sample with no time counts
            // as received now.
            if (t == default) t = GalvotraTime.UtcNow;
            // A sample already buffered is not added again on the next recompute pass: neither under
            // the same time, nor as the same value stamped again when the hub stores it (a tag takes
            // a new time only with a new value, so an unchanged value is no new sample).
            if (points.Count > 0 && (points[^1].T == t || points[^1].V == v)) return;
            // Stored as UTC; DateTimeOffset comparisons in this class compare instants, so the
            // offset does not change the ordering.
            points.Add((t.ToUniversalTime(), v));

            // Only a sample older than the one before it triggers a full sort; samples that arrive
            // in order just append.
            if (points.Count > 1 && points[^2].T > points[^1].T)
                points.Sort((a, b) => a.T.CompareTo(b.T));

            Prune();
        }

        /// <summary>
        /// Takes the values in the first window of the buffer, counted from the oldest sample; a
        /// non-positive window counts as one second. With samples at 0, 4, 8 and 12 s and a 5 s
        /// window, the values at 0 and 4 s are returned.
        /// </summary>
        public IEnumerable<double> TakeFirst(TimeSpan window)
        {
            if (points.Count == 0) return Array.Empty<double>();
            var w = window <= TimeSpan.Zero ? TimeSpan.FromSeconds(1) : window;
            var t0 = points[0].T;
            var limit = t0 + w;
            // The query is lazy, so it reads the buffer only when Avg enumerates it.
            return points.Where(p => p.T <= limit).Select(p => p.V);
        }

        /// <summary>
        /// Mirrors TakeFirst from the newest sample: with samples at 0, 4, 8 and 12 s and a 5 s
        /// window the limit is 7 s, so the values at 8 and 12 s are returned.
        /// </summary>
        public IEnumerable<double> TakeLast(TimeSpan window)
        {
            if (points.Count == 0) return Array.Empty<double>();
            var w = window <= TimeSpan.Zero ? TimeSpan.FromSeconds(1) : window;
            var t1 = points[^1].T;
            var limit = t1 - w;
            return points.Where(p => p.T >= limit).Select(p => p.V);
        }

        /// <summary>
        /// Averages the samples within window of the newest by walking back from the end and
        /// stopping at the first older sample, which relies on the buffer being sorted by time. The
        /// newest sample always qualifies, so a non-empty buffer always yields an average.
        /// </summary>
        public bool TryGetAverageLast(TimeSpan window, out double avg)
        {
            if (points.Count == 0) { avg = 0; return false; }
            var w = window <= TimeSpan.Zero ? TimeSpan.FromSeconds(1) : window;
            var t1 = points[^1].T;
            var lower = t1 - w;
            var s = 0.0;
            var n = 0;
            for (int i = points.Count - 1; i >= 0; i--)
            {
                var p = points[i];
                if (p.T < lower) break;
                s += p.V;
                n++;
            }
            if (n == 0) { avg = 0; return false; }
            avg = s / n;
            return true;
        }

        /// <summary>
        /// Reads the sample nBack places before the newest, so 1 is the previous sample. With 3
        /// samples, nBack 2 gives index 0 and nBack 3 fails, because the buffer must hold more than
        /// nBack samples.
        /// </summary>
        public bool TryGetBack(int nBack, out double v)
        {
            if (nBack <= 0 || points.Count == 0) { v = 0; return false; }
            if (nBack >= points.Count) { v = 0; return false; }
            var idx = points.Count - 1 - nBack;
            v = points[idx].V;
            return true;
        }

        /// <summary>
        /// Drops samples older than the newest minus span, then trims to maxPoints. With a 60 s
        /// span and the newest sample at 100 s the cutoff is 40 s. The newest sample always passes
        /// the cutoff, so FindIndex never returns -1.
        /// </summary>
        private void Prune()
        {
            var cutoff = points[^1].T - span;
            var first = points.FindIndex(p => p.T >= cutoff);
            if (first > 0) points.RemoveRange(0, first);
            if (points.Count > maxPoints)
                points.RemoveRange(0, points.Count - maxPoints);
        }
    }

    /// <summary>
    /// Supplies the per-channel interest caches and is also handed to the decimation service for
    /// archive reads.
    /// </summary>
    private IServerDataSource dataSource;
    private readonly IPseudoDriverHost driver;
    /// <summary>
    /// Stays null until the first profile update, and until then RecalcAll does nothing.
    /// </summary>
    private PseudoProfile? profile;
    private IDisposable? timerSub;
    private readonly CompositeDisposable disposables = new();
    /// <summary>
    /// Names match case-insensitively, so "SRC" and "src" are one input; a later rule with the same
    /// name replaces an earlier one.
    /// </summary>
    private readonly Dictionary<string, InBinding> inputsByName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds one cache per distinct unit channel, even when several inputs read the same channel;
    /// TryGetInput reads input data through it.
    /// </summary>
    private readonly Dictionary<UnitChannelKey, IObservableCache<Tag, TagKey>> interests = new();
    /// <summary>
    /// Keyed by the output tag key for source samples, and by a key built from the output address
    /// and the stab input name for stationarity samples.
    /// </summary>
    private readonly Dictionary<TagKey, TimeSeriesBuffer> bufs = new();
    private readonly Dictionary<TagKey, BaseState> bases = new();
    private readonly Dictionary<TagKey, LatchState> latches = new();
    // The profile update, the cache changes, the timer and Dispose all run on this one thread, so
    // the dictionaries above are never changed from two threads at once.
    private readonly EventLoopScheduler workScheduler = new(ts => new Thread(ts) { IsBackground = true, Name = "TrendPseudoPlugin" });

    /// <summary>
    /// Opens no subscriptions; nothing is read or written until OnProfileUpdated runs.
    /// </summary>
    public TrendPseudoPlugin(IPseudoDriverHost driver, IServerDataSource dataSource)
    {
        this.driver = driver;
        this.dataSource = dataSource;
    }

    /// <summary>
    /// Queues the work on the scheduler and returns at once. All buffers, bases and latches are
    /// dropped first, so every trend restarts from empty data under the new profile.
    /// </summary>
    public void OnProfileUpdated(PseudoProfile profile) => workScheduler.Schedule(() =>
    {
        this.profile = profile;
        inputsByName.Clear();
        bufs.Clear();
        bases.Clear();
        latches.Clear();

        foreach (var rule in profile.Inputs)
        {
            var addr = PseudoMapAddr.Parse(rule.DeviceAddr);
            // Only rules with no direction that carry both a positive uid and a positive channel
            // become inputs; other rules are ignored here and in BuildSubscriptions.
            if (addr.Dir == default && TryParseUnitLink(addr.CleanDeviceAddr, out var key))
            {
                var tagAddr = GetRuleAddr(rule);
                inputsByName[rule.Name] = new InBinding(tagAddr, rule.Category, key);
            }
        }

        // Must run after inputsByName is filled, because it pushes the current channel data into
        // the pseudo inputs listed there.
        BuildSubscriptions(profile);
        RecalcAll();
    });

    /// <summary>
    /// Validates the range and point count, fixes one time step, then fetches and yields the
    /// channels one by one in request order, checking for cancellation before each channel.
    /// </summary>
    public async IAsyncEnumerable<TrendResponse> ExecuteThinningAsync(
        TrendRequest req,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var tsStart   = req.Ts.Start;
        var tsEnd     = req.Ts.End;
        if (tsEnd <= tsStart) throw new ArgumentException("Ts.End must be greater than Ts.Start");

        var maxPoints = req.Count;
        // A count of 0 asks for the default of 2000 points.
        if (maxPoints == 0) maxPoints = 2000;
        else if (maxPoints < 0) throw new ArgumentOutOfRangeException(nameof(req), "number of points must be non-negative");

        var decimationMode = DecimationMode.Avg;   // либо последнее значение либо среднее
        var minCoverageInStep     = TimeSpan.FromMinutes(5); // сколько данных в шаге попросили бы для уверенного решения

        // One step is chosen for the whole request and passed to every channel, so all responses
        // share the same time grid and report the same step. ChooseStep gives at least maxPoints
        // buckets, so coarser steps are taken until the grid fits into maxPoints.
        var step = TrendStepChooser.ChooseStep(tsStart, tsEnd, maxPoints);
        while (tsEnd.UtcTicks / step.Ticks - tsStart.UtcTicks / step.Ticks + 1 > maxPoints) step *= 10;
        var svc = new TrendDecimationService(dataSource);

        // Each response is yielded as soon as its channel is fetched, so the consumer can handle
        // one channel while the next is still unread.
        foreach (var unitChannelInx in req.UnitChannelNo)
        {
            ct.ThrowIfCancellationRequested();

            var thinnedArchiveRecords = new List<ThinnedArchiveRecord>(8192);

            var inx = unitChannelInx;
            var raw = await svc.GetTrendSeriesAsync(
                uid: req.Uid,
                unitChannelNo: inx,
                from: tsStart,  
                to: tsEnd,
                targetPointsCnt: maxPoints,
                step: step,
                mode: decimationMode,
                chunkSize: step,   // the archive is read a step at a time: a query per interval, whatever the range
                ct: ct);

            foreach (var r in raw)
            {
                var vs = r.Value; // string
                // Each thinned value is written into all four value slots, so open, min, max and
                // close are equal in every record; an empty bucket counts no sample.
                thinnedArchiveRecords.Add(new ThinnedArchiveRecord(0,r.Uid, r.UnitChannelNo, r.Ts, step, vs, vs, vs, vs, vs is null ? 0 : 1));
            }

            // From and To are sent in UTC whatever offset the request used.
            var resp = new TrendResponse
            {
                Error = null,
                Uid = req.Uid,
                UnitChannelNo = inx,
                From = tsStart.ToUniversalTime(),
                To = tsEnd.ToUniversalTime(),
                Step = step,
                Data = thinnedArchiveRecords
            };

            yield return resp;

            // The yielded response keeps its own reference to the list; only the local variable is
            // released here.
            thinnedArchiveRecords = null;
        }
    }

    /// <summary>
    /// Runs on the scheduler after any work already queued, so a recompute in progress finishes
    /// first; the call returns before the disposal has happened.
    /// </summary>
    public void Dispose() => workScheduler.Schedule(() =>
    {
        timerSub?.Dispose();
        timerSub = null;
        disposables.Dispose();
        interests.Clear();
        inputsByName.Clear();
        bufs.Clear();
        bases.Clear();
        latches.Clear();
        workScheduler.Dispose();
    });

    /// <summary>
    /// Disposes the previous subscriptions and timer before building new ones, so a profile update
    /// never leaves two sets of handlers running.
    /// </summary>
    private void BuildSubscriptions(PseudoProfile profile)
    {
        disposables.Clear();
        interests.Clear();
        timerSub?.Dispose();
        timerSub = null;

        foreach (var rule in profile.Inputs)
        {
            var addr = PseudoMapAddr.Parse(rule.DeviceAddr);
            if (addr.Dir == default && TryParseUnitLink(addr.CleanDeviceAddr, out var key) && !interests.ContainsKey(key))
            {
                // Registers this plugin's interest in the channel and gets back the cache of that
                // channel's tags.
                var cache = dataSource.RecordUnitChannelInterest(this, key);
                interests[key] = cache;
                // ObserveOn moves each change notification onto the work thread, which keeps every
                // dictionary access on that one thread.
                var sub = cache.Connect().ObserveOn(workScheduler).Subscribe(_ =>
                {
                    UpdatePseudoInputsFor(key);
                    RecalcAll();
                });
                disposables.Add(sub);
            }
        }

        // Fills the pseudo inputs with the data each cache already holds, without waiting for a
        // change.
        foreach (var key in interests.Keys)
            UpdatePseudoInputsFor(key);

        // The recompute period starts at one second and drops to the shortest positive Interval
        // subtag among the outputs. Outputs set to 0.5 s and 0.2 s give 0.2 s; a 2 s setting
        // leaves one second.
        var interval = TimeSpan.FromSeconds(1);
        foreach (var rule in profile.Outputs)
        {
            var outAddr = GetRuleAddr(rule);
            var outTag = driver.TryGetMainTag(outAddr, rule.Category);
            if (outTag is null) continue;
            var own = ReadOwnTime(outTag, TagCategory.Interval);
            if (own.HasValue && own.Value > TimeSpan.Zero && own.Value < interval)
                interval = own.Value;
        }

        timerSub = Observable.Interval(interval, workScheduler).Subscribe(_ => RecalcAll());
        disposables.Add(timerSub);
    }

    /// <summary>
    /// Mirrors the channel's state into every pseudo input bound to it. The value may be null when
    /// the cache has no main tag of the input's category; enable defaults to true, and status falls
    /// back as in ReadStatus.
    /// </summary>
    private void UpdatePseudoInputsFor(UnitChannelKey key)
    {
        if (!interests.TryGetValue(key, out var cache)) return;

        foreach (var binding in inputsByName.Values)
        {
            if (binding.SourceKey != key) continue;

            var value = TryReadMainValue(cache, binding.Category);
            driver.TrySetTagValue(binding.TagAddr, binding.Category, value);
            var enabled = ReadEnable(cache, true);
            driver.TrySetSubtagValue(binding.TagAddr, binding.Category, TagCategory.Enable, enabled);
            var status = ReadStatus(cache);
            driver.TrySetSubtagValue(binding.TagAddr, binding.Category, TagCategory.Quality, (int)status.DaStatus);
            driver.TrySetSubtagValue(binding.TagAddr, binding.Category, TagCategory.Status, (long)status.UaStatus);
        }
    }

    private void RecalcAll()
    {
        if (profile is null) return;
        foreach (var rule in profile.Outputs)
            RecalcOneOutput(rule);
    }

    /// <summary>
    /// Works through a fixed order: mode, reset, source and gate names, source data, gates,
    /// stationarity, source type, buffering, trend computation, status and latch. Each check that
    /// fails writes 0 with a note and a status and stops, so the output always reflects the first
    /// reason that blocked it.
    /// </summary>
    private void RecalcOneOutput(DeviceChannelMappingRule outRule)
    {
        var outAddr = GetRuleAddr(outRule);
        var outTag = driver.TryGetMainTag(outAddr, outRule.Category);
        if (outTag is null) return;

        // With no mode text the op defaults to Dif. Text that does not parse still counts as a set
        // mode, so it keeps Dif and overrides the op given in the trend tag.
        var modeText = outTag.Subtags.Items.FirstOrDefault(x => x.Category == TagCategory.TrendMode)?.Value as string;
        var modeSet = !string.IsNullOrWhiteSpace(modeText);
        var op = TrendOp.Dif;
        if (modeSet && Enum.TryParse<TrendOp>(modeText, true, out var parsedOp))
            op = parsedOp;

        // Only a boolean true triggers a reset, so a string "true" does not. The reset clears the
        // latch but not the base or the buffer, writes the neutral value (1 for Rel, 0 for Dif),
        // and clears the flag so the reset happens once.
        var resetRaw = outTag.Subtags.Items.FirstOrDefault(x => x.Category == TagCategory.TrendReset)?.Value;
        if (resetRaw is bool reset && reset)
        {
            latches.Remove(outTag.Key);
            var resetValue = op == TrendOp.Rel ? 1f : 0f;
            WriteOutput(outAddr, outRule, resetValue, "Сброс защёлки", TagStatus.Uncertain);
            driver.TrySetSubtagValue(outAddr, outRule.Category, TagCategory.TrendReset, false);
            return;
        }

        // A trend tag supplies op, source, stab and gates. Without one, the source is the input
        // named "src", stab is used only if an input named "stab" exists, and gates are the inputs
        // whose names start with "gate".
        var trendTag = outTag.Subtags.Items.FirstOrDefault(x => x.Category == TagCategory.TrendTag)?.Value as string;
        string srcName;
        string? stabName;
        List<string> gateNames;
        if (!string.IsNullOrWhiteSpace(trendTag))
        {
            var (tagOp, tagSrc, tagStab, tagGates) = ParseTrendTag(trendTag);
            if (!modeSet) op = tagOp;
            srcName = tagSrc;
            stabName = tagStab;
            gateNames = tagGates;
        }
        else
        {
            srcName = "src";
            stabName = inputsByName.ContainsKey("stab") ? "stab" : null;
            gateNames = GetGateNamesFromProfile();
        }

        // Only a trend tag can give an empty source here, for example one holding just an op.
        if (string.IsNullOrWhiteSpace(srcName))
        {
            WriteOutput(outAddr, outRule, 0f, "Не задан источник (ожидается вход src)", TagStatus.OutOfService);
            return;
        }

        // The source needs a non-null value to pass; whether it is enabled only affects the final
        // status.
        if (!TryGetInput(srcName, out _, out _, out var srcValue, out var srcTime, out var srcStatus, out var srcEnabled))
        {
            WriteOutput(outAddr, outRule, 0f, "Нет данных источника: " + srcName, TagStatus.Bad);
            return;
        }

        // Gates are checked in order and the first one that fails decides the note. A missing or
        // disabled gate gives Uncertain, a closed or non-boolean gate gives OutOfService, and a
        // gate whose quality is not Good passes its own status through.
        foreach (var gate in gateNames)
        {
            if (string.IsNullOrWhiteSpace(gate)) continue;

            if (!TryGetInput(gate, out _, out _, out var gateValue, out _, out var gateStatus, out var gateEnabled) || !gateEnabled)
            {
                WriteOutput(outAddr, outRule, 0f, "Привратник недоступен: " + gate, TagStatus.Uncertain);
                return;
            }
            if (!TryToBool(gateValue ?? false, out var gateOpen) || !gateOpen)
            {
                WriteOutput(outAddr, outRule, 0f, "Привратники выключены", TagStatus.OutOfService);
                return;
            }
            // Only the quality is compared, so two statuses that differ in other respects still
            // count as Good here.
            if (gateStatus.Quality != TagQuality.Good)
            {
                WriteOutput(outAddr, outRule, 0f, $"Привратник {gate}: {gateStatus}", gateStatus);
                return;
            }
        }

        // When the aperture is zero or absent, the stab input only has to be present, enabled and
        // numeric; no buffer is kept.
        if (!string.IsNullOrWhiteSpace(stabName))
        {
            if (!TryGetInput(stabName, out _, out _, out var stabValue, out var stabTime, out _, out var stabEnabled) || !stabEnabled)
            {
                WriteOutput(outAddr, outRule, 0f, "Нет данных стационарности: " + stabName, TagStatus.Uncertain);
                return;
            }
            if (!TryToDouble(stabValue ?? 0, out var stabDouble))
            {
                WriteOutput(outAddr, outRule, 0f, "Стационарность: неверный тип " + stabName, TagStatus.Uncertain);
                return;
            }

            // With no TrendStabPeriod subtag the stationarity window is 60 seconds.
            var stabPeriod = ReadOwnTime(outTag, TagCategory.TrendStabPeriod) ?? TimeSpan.FromSeconds(60);
            var aperture = ReadOwnFloat(outTag, TagCategory.TrendAperture).GetValueOrDefault();
            if (aperture > 0f)
            {
                // A buffer per output and stab input pair, capped at 5000 samples. Its span is set
                // only when it is created, so a later TrendStabPeriod change reaches it only after
                // a profile update clears bufs.
                var stabKey = new TagKey(outTag.DeviceId, outTag.Uid, outTag.Addr + "::stab::" + stabName, outTag.Category);
                if (!bufs.TryGetValue(stabKey, out var stabBuf))
                    bufs[stabKey] = stabBuf = new TimeSeriesBuffer(stabPeriod, 5000);
                stabBuf.Add(stabTime, stabDouble);

                // The stab samples must cover half the period before a verdict is given, for
                // example 30 s of data for a 60 s period.
                if (stabBuf.Span < stabPeriod / 2)
                {
                    WriteOutput(outAddr, outRule, 0f, "Ожидание заполнения буфера стабилизации", TagStatus.Uncertain);
                    return;
                }

                // Uses the population standard deviation of every buffered stab sample; a sigma
                // equal to or above the aperture counts as not stationary.
                var sigma = StdDev(stabBuf.Values);
                if (sigma >= aperture)
                {
                    WriteOutput(outAddr, outRule, 0f, $"Не стационарно (σ={sigma:0.###})", TagStatus.OutOfService);
                    return;
                }
            }
        }

        if (!TryToDouble(srcValue ?? 0, out var srcDouble))
        {
            WriteOutput(outAddr, outRule, 0f, "Источник " + srcName + ": неверный тип", TagStatus.Uncertain);
            return;
        }

        // The averaging window defaults to 10 s and a non-positive value is also replaced by 10 s.
        // A positive TrendPeriod takes priority, then a positive TrendSamplBack, and otherwise the
        // fixed-base mode is used.
        var avgPer = ReadOwnTime(outTag, TagCategory.TrendAvgPer) ?? TimeSpan.FromSeconds(10);
        if (avgPer <= TimeSpan.Zero) avgPer = TimeSpan.FromSeconds(10);
        var trendPrd = ReadOwnTime(outTag, TagCategory.TrendPeriod);
        var nBack = ReadOwnInt(outTag, TagCategory.TrendSamplBack);

        // The buffer span is worked out again on every pass, so a changed period or mode resizes
        // the buffer at its next Add.
        if (!bufs.TryGetValue(outTag.Key, out var buf))
            bufs[outTag.Key] = buf = new TimeSeriesBuffer(GetBufSpan(trendPrd, nBack, avgPer), 20000);
        else
            buf.SetSpan(GetBufSpan(trendPrd, nBack, avgPer));
        // srcTime is the newest update time found in the source channel's cache, so an unchanged
        // value stamped again is not added, per the rule in Add.
        buf.Add(srcTime, srcDouble);

        double result;
        string? notes;
        // Compares the average of the oldest avgPer of the buffer with the average of the newest
        // avgPer. With avgPer 10 s and samples from 0 to 60 s, the averages cover 0 to 10 s and 50
        // to 60 s; if they are 4 and 6, Dif gives 2 and Rel gives 1.5.
        if (trendPrd.HasValue && trendPrd.Value > TimeSpan.Zero)
        {
            if (buf.Values.Count < 2)
            {
                WriteOutput(outAddr, outRule, 0f, "Недостаточно данных", TagStatus.Uncertain);
                return;
            }
            var first = Avg(buf.TakeFirst(avgPer));
            var last = Avg(buf.TakeLast(avgPer));
            result = op == TrendOp.Rel ? (Math.Abs(first) < 1e-12 ? 1d : last / first) : last - first;
            notes = op == TrendOp.Rel ? $"{srcName}: {last:0.###}/{first:0.###}" : $"{srcName}: {last:0.###}-{first:0.###}";
        }
        else if (nBack.HasValue && nBack.Value > 0)
        {
            // Compares the current value with the sample TrendSamplBack places earlier. With
            // buffered values 5, 6, 7, 8 and a setting of 3, prev is 5, so Dif gives 3 and Rel
            // gives 1.6. Repeated values are stored once, so the count is of changes, not of
            // passes.
            var back = nBack.Value;
            // The upper bound keeps the cast to int below in range.
            if (back <= 0 || back > int.MaxValue)
            {
                WriteOutput(outAddr, outRule, 0f, "Некорректный TrendSamplBack", TagStatus.Uncertain);
                return;
            }
            if (!buf.TryGetBack((int)back, out var prev))
            {
                WriteOutput(outAddr, outRule, 0f, "Недостаточно отсчётов", TagStatus.Uncertain);
                return;
            }
            result = op == TrendOp.Rel ? (Math.Abs(prev) < 1e-12 ? 1d : srcDouble / prev) : srcDouble - prev;
            notes = op == TrendOp.Rel ? $"{srcName}: {srcDouble:0.###}/{prev:0.###}" : $"{srcName}: {srcDouble:0.###}-{prev:0.###}";
        }
        else
        {
            // Uses the recent average as the current value; the raw source value is only used if
            // the buffer has nothing to average. The first pass, or a change of source or op,
            // captures the base and writes the neutral value instead of a trend. With a base of 20
            // and a current value of 25, Dif gives 5 and Rel gives 1.25.
            var current = buf.TryGetAverageLast(avgPer, out var avg) ? avg : srcDouble;
            if (!bases.TryGetValue(outTag.Key, out var baseState) || baseState.SrcName != srcName || baseState.Op != op)
            {
                bases[outTag.Key] = new BaseState { Value = current, SrcName = srcName, Op = op, CapturedAt = srcTime };
                var baseValue = op == TrendOp.Rel ? 1d : 0d;
                WriteOutput(outAddr, outRule, (float)baseValue, "База зафиксирована", TagStatus.Uncertain);
                return;
            }
            result = op == TrendOp.Rel ? (Math.Abs(baseState.Value) < 1e-12 ? 1d : current / baseState.Value) : current - baseState.Value;
            notes = op == TrendOp.Rel ? $"{srcName}: {current:0.###}/{baseState.Value:0.###}" : $"{srcName}: {current:0.###}-{baseState.Value:0.###}";
        }

        // The output takes the source's status, forced to OutOfService when the source is
        // disabled.
        var status = srcStatus;
        if (!srcEnabled) status = TagStatus.OutOfService;

        // A missing limit reads as 0, which turns that latch off, because only a positive maximum
        // and a negative minimum are checked.
        var maxLatch = ReadOwnFloat(outTag, TagCategory.TrendMaximum).GetValueOrDefault();
        var minLatch = ReadOwnFloat(outTag, TagCategory.TrendMinimum).GetValueOrDefault();
        var hyst = ReadOwnFloat(outTag, TagCategory.TrendHyster).GetValueOrDefault();
        ApplyLatch(outTag.Key, ref result, ref notes, ref status, maxLatch, minLatch, hyst);
        // The trend is computed as a double but written as a float.
        WriteOutput(outAddr, outRule, (float)result, notes, status);
    }

    /// <summary>
    /// Writes the value, notes, quality and status of one output; every exit of RecalcOneOutput
    /// goes through here.
    /// </summary>
    private void WriteOutput(string outAddr, DeviceChannelMappingRule outRule, object outValue, string? notes, TagStatus status)
    {
        driver.TrySetTagValue(outAddr, outRule.Category, outValue);
        driver.TrySetSubtagValue(outAddr, outRule.Category, TagCategory.Info, notes);
        driver.TrySetSubtagValue(outAddr, outRule.Category, TagCategory.Quality, (int)status.DaStatus);
        driver.TrySetSubtagValue(outAddr, outRule.Category, TagCategory.Status, (long)status.UaStatus);
    }

    /// <summary>
    /// Starts from Bad, disabled, no value and the current time, so callers that only check the
    /// return value still get sane out values. Returns false when the name is unknown, when its
    /// channel has no cache, or when the cache has no main value.
    /// </summary>
    private bool TryGetInput(string inputName, out InBinding binding, out IObservableCache<Tag, TagKey>? cache,
        out object? value, out DateTimeOffset time, out TagStatus status, out bool enabled)
    {
        binding = default;
        cache = null;
        value = null;
        time = GalvotraTime.UtcNow;
        status = TagStatus.Bad;
        enabled = false;

        if (!inputsByName.TryGetValue(inputName, out binding)) return false;
        if (!interests.TryGetValue(binding.SourceKey, out cache)) return false;

        value = TryReadMainValue(cache, binding.Category);
        enabled = ReadEnable(cache, true);
        status = ReadStatus(cache);
        // Takes the newest update time among all tags in the channel, subtags included, and uses
        // the current time when no tag has one.
        time = ReadAnyDataTime(cache) ?? GalvotraTime.UtcNow;
        return value != null;
    }

    /// <summary>
    /// Skips tags with no update time and keeps the latest of the rest; returns null when none have
    /// one.
    /// </summary>
    private static DateTimeOffset? ReadAnyDataTime(IObservableCache<Tag, TagKey> cache)
    {
        DateTimeOffset? latest = null;
        foreach (var tag in cache.Items)
        {
            if (tag.DataLastUpdatedAt == default) continue;
            if (latest.HasValue && !(tag.DataLastUpdatedAt > latest.Value)) continue;
            latest = tag.DataLastUpdatedAt;
        }
        return latest;
    }

    /// <summary>
    /// A positive period sets the span directly. Samples-back mode keeps 24 hours of samples.
    /// Otherwise the span is the larger of 60 s and avgPer, so 10 s gives 60 s and 90 s gives 90 s.
    /// </summary>
    private static TimeSpan GetBufSpan(TimeSpan? trendPrd, long? nBack, TimeSpan avgPer)
    {
        if (trendPrd.HasValue && trendPrd.Value > TimeSpan.Zero) return trendPrd.Value;
        if (nBack.HasValue && nBack.Value > 0) return TimeSpan.FromHours(24);
        return TimeSpan.FromSeconds(Math.Max(60d, avgPer.TotalSeconds));
    }

    /// <summary>
    /// Orders the gate inputs by the number after "gate"; names without a number go last in name
    /// order. Inputs named gate2, gateA, gate10 and gate1 come out as gate1, gate2, gate10, gateA.
    /// </summary>
    private List<string> GetGateNamesFromProfile()
    {
        var gates = new List<(string Name, int Order)>();
        foreach (var name in inputsByName.Keys)
        {
            if (!name.StartsWith("gate", StringComparison.OrdinalIgnoreCase)) continue;
            if (int.TryParse(name.Substring(4), out var order))
                gates.Add((name, order));
            else
                gates.Add((name, int.MaxValue));
        }

        return gates
            .OrderBy(x => x.Order)
            .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.Name)
            .ToList();
    }

    /// <summary>
    /// Reads "op:src:stab:gates", where the op is optional and recognised only if it parses as
    /// TrendOp. "Rel:flow:s1:g1,g2" gives Rel, flow, s1 and the gates g1 and g2. "flow::g1" gives
    /// Dif, flow, no stab and the gate g1, because the first part is not an op.
    /// </summary>
    private static (TrendOp Op, string Src, string? Stab, List<string> Gates) ParseTrendTag(string s)
    {
        var op = TrendOp.Dif;
        var src = string.Empty;
        string? stab = null;
        var gates = new List<string>();

        var parts = s.Split(':', StringSplitOptions.TrimEntries);
        if (parts.Length == 0) return (op, src, stab, gates);

        var i = 0;
        if (Enum.TryParse<TrendOp>(parts[0], true, out var parsedOp))
        {
            op = parsedOp;
            i++;
        }
        if (i < parts.Length) src = parts[i++];
        // The stab part is read without advancing i, so everything after index i + 1 is the gate
        // segment.
        if (i < parts.Length) stab = string.IsNullOrWhiteSpace(parts[i]) ? null : parts[i];

        if (i + 1 < parts.Length)
        {
            var rest = string.Join(':', parts.Skip(i + 1));
            // Rebuilds the array so the gate segment sits at index 3 whether or not an op prefix
            // was present, and any colons inside it are kept.
            parts = new[] { parts[0], src, stab ?? string.Empty, rest };
        }

        if (parts.Length >= 4)
        {
            // Gates may be separated by spaces, commas or semicolons.
            var gateParts = parts[3].Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            gates.AddRange(gateParts);
        }

        return (op, src, stab, gates);
    }

    /// <summary>
    /// Reads semicolon-separated key=value pairs, taking uid and unitChannel (or channel)
    /// case-insensitively. "uid=5; channel=3" gives (5, 3) and true. A value that does not parse
    /// sets that field to 0, even after an earlier valid pair, and any zero field makes the result
    /// false.
    /// </summary>
    private static bool TryParseUnitLink(string cleanDeviceAddr, out UnitChannelKey key)
    {
        var uid = 0;
        var channel = 0;
        foreach (var part in cleanDeviceAddr.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var eq = part.IndexOf('=');
            if (eq <= 0) continue;
            var k = part.Substring(0, eq).Trim();
            var v = part[(eq + 1)..].Trim();
            if (k.Equals("uid", StringComparison.OrdinalIgnoreCase))
                int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out uid);
            else if (k.Equals("unitChannel", StringComparison.OrdinalIgnoreCase) || k.Equals("channel", StringComparison.OrdinalIgnoreCase))
                int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out channel);
        }

        key = new UnitChannelKey(uid, channel);
        return uid > 0 && channel > 0;
    }

    /// <summary>
    /// Returns the first main tag of the category in cache order; a cache holding several gives
    /// whichever one it lists first.
    /// </summary>
    private static object? TryReadMainValue(IObservableCache<Tag, TagKey> cache, TagCategory category)
    {
        foreach (var tag in cache.Items)
        {
            if (tag.Category == category && !tag.Category.IsSubtag)
                return tag.Value;
        }
        return null;
    }

    /// <summary>
    /// Returns the first subtag of the category in the channel's cache.
    /// </summary>
    private static object? TryReadSubValue(IObservableCache<Tag, TagKey> cache, TagCategory subcat)
    {
        foreach (var tag in cache.Items)
        {
            if (tag.Category == subcat && tag.Category.IsSubtag)
                return tag.Value;
        }
        return null;
    }

    /// <summary>
    /// A missing or unconvertible Enable subtag gives the default, so an input with no Enable
    /// subtag counts as enabled.
    /// </summary>
    private static bool ReadEnable(IObservableCache<Tag, TagKey> cache, bool defaultValue)
    {
        var raw = TryReadSubValue(cache, TagCategory.Enable);
        if (raw == null) return defaultValue;
        if (!TryToBool(raw, out var enabled)) return defaultValue;
        return enabled;
    }

    /// <summary>
    /// Prefers the Status subtag, then the Quality subtag; a channel with neither reads as Good.
    /// </summary>
    private static TagStatus ReadStatus(IObservableCache<Tag, TagKey> cache)
    {
        var statusRaw = TryReadSubValue(cache, TagCategory.Status);
        if (statusRaw != null && TryToUInt32(statusRaw, out var ua))
            return TagStatus.FromUa(ua);

        var qualityRaw = TryReadSubValue(cache, TagCategory.Quality);
        if (qualityRaw != null && TryToUInt16(qualityRaw, out var da))
            return (TagStatus)da;

        return TagStatus.Good;
    }

    /// <summary>
    /// Reads a setting from the output tag's own subtags and returns null when it is missing or not
    /// convertible, so callers can apply their defaults.
    /// </summary>
    private static float? ReadOwnFloat(MainTag outTag, TagCategory subcat)
    {
        var raw = outTag.Subtags.Items.FirstOrDefault(x => x.Category == subcat)?.Value;
        if (raw == null) return null;
        if (!TryToFloat(raw, out var f)) return null;
        return f;
    }

    private static long? ReadOwnInt(MainTag outTag, TagCategory subcat)
    {
        var raw = outTag.Subtags.Items.FirstOrDefault(x => x.Category == subcat)?.Value;
        if (raw == null) return null;
        if (!TryToInt64(raw, out var l)) return null;
        return l;
    }

    /// <summary>
    /// Accepts only what TryToTimeSpan accepts; an int subtag value counts as missing.
    /// </summary>
    private static TimeSpan? ReadOwnTime(MainTag outTag, TagCategory subcat)
    {
        var raw = outTag.Subtags.Items.FirstOrDefault(x => x.Category == subcat)?.Value;
        if (raw == null) return null;
        if (!TryToTimeSpan(raw, out var t)) return null;
        return t;
    }

    /// <summary>
    /// A High latch holds the larger of its stored value and the current value, and a Low latch the
    /// smaller, and while held it also keeps its stored status and notes. It releases only with a
    /// positive hysteresis, when the value crosses to the other side of zero by more than that
    /// hysteresis; with hyst 1, a High latch releases at -1.5. Without hysteresis only a TrendReset
    /// clears it.
    /// </summary>
    private void ApplyLatch(TagKey key, ref double value, ref string? notes, ref TagStatus status, float maxLatch, float minLatch, float hyst)
    {
        if (!latches.TryGetValue(key, out var latch))
            latch = null;

        if (latch != null && latch.Kind != LatchKind.None)
        {
            bool release = latch.Kind switch
            {
                LatchKind.High => hyst > 0f && value < -hyst,
                LatchKind.Low => hyst > 0f && value > hyst,
                _ => true
            };

            if (!release)
            {
                // The stored value is not updated, so with a High latch at 6 a result of 7 is
                // shown as 7, and a later 5 is shown as 6.
                value = latch.Kind == LatchKind.High ? Math.Max(latch.Value, value) : Math.Min(latch.Value, value);
                status = latch.Status;
                notes = latch.Notes;
                return;
            }

            // A released latch falls through to the limit checks on the same pass, so the current
            // value can latch again at once.
            latches.Remove(key);
            latch = null;
        }

        // On engaging, the value of this pass is output unchanged; holding starts on the next
        // pass. With maxLatch 5, a result of 6 latches at 6.
        if (maxLatch > 0f && value >= maxLatch)
        {
            latches[key] = new LatchState
            {
                Kind = LatchKind.High,
                Value = value,
                Status = status,
                Notes = notes ?? "Верхняя защёлка",
                CapturedAt = GalvotraTime.UtcNow
            };
            return;
        }

        if (minLatch < 0f && value <= minLatch)
        {
            latches[key] = new LatchState
            {
                Kind = LatchKind.Low,
                Value = value,
                Status = status,
                Notes = notes ?? "Нижняя защёлка",
                CapturedAt = GalvotraTime.UtcNow
            };
        }
    }

    /// <summary>
    /// Converts the common numeric types and invariant-culture text, so "3.5" parses and "3,5" does
    /// not; any other type, bool included, fails.
    /// </summary>
    private static bool TryToDouble(object raw, out double d)
    {
        switch (raw)
        {
            case double dv: d = dv; return true;
            case float fv: d = fv; return true;
            case int iv: d = iv; return true;
            case long lv: d = lv; return true;
            case decimal mv: d = (double)mv; return true;
            case string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed):
                d = parsed;
                return true;
        }
        d = 0d;
        return false;
    }

    private static bool TryToFloat(object raw, out float f)
    {
        switch (raw)
        {
            case float fv: f = fv; return true;
            case double dv: f = (float)dv; return true;
            case int iv: f = iv; return true;
            case long lv: f = lv; return true;
            case decimal mv: f = (float)mv; return true;
            case string s when float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed):
                f = parsed;
                return true;
        }
        f = 0f;
        return false;
    }

    /// <summary>
    /// Only integer types and integer text convert; a double or text such as "2.0" fails.
    /// </summary>
    private static bool TryToInt64(object raw, out long l)
    {
        switch (raw)
        {
            case long lv: l = lv; return true;
            case int iv: l = iv; return true;
            case short sv: l = sv; return true;
            case byte bv: l = bv; return true;
            case string s when long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed):
                l = parsed;
                return true;
        }
        l = 0L;
        return false;
    }

    /// <summary>
    /// Accepts bools, ints, longs and text that is "true"/"false" or an integer, so "1" is true and
    /// "0" is false; any other text fails.
    /// </summary>
    private static bool TryToBool(object raw, out bool b)
    {
        switch (raw)
        {
            case bool bv: b = bv; return true;
            case int iv: b = iv != 0; return true;
            case long lv: b = lv != 0L; return true;
            case string s:
                if (bool.TryParse(s, out var parsedBool)) { b = parsedBool; return true; }
                if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedInt)) { b = parsedInt != 0; return true; }
                break;
        }
        b = false;
        return false;
    }

    /// <summary>
    /// Negative values and longs above uint.MaxValue are rejected rather than wrapped.
    /// </summary>
    private static bool TryToUInt32(object raw, out uint u)
    {
        switch (raw)
        {
            case uint uv: u = uv; return true;
            case int iv when iv >= 0: u = (uint)iv; return true;
            case long lv when lv >= 0L && lv <= uint.MaxValue: u = (uint)lv; return true;
            case ushort usv: u = usv; return true;
            case short sv when sv >= 0: u = (uint)sv; return true;
            case string s when uint.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed):
                u = parsed;
                return true;
        }
        u = 0u;
        return false;
    }

    /// <summary>
    /// Values outside 0 to ushort.MaxValue are rejected rather than wrapped.
    /// </summary>
    private static bool TryToUInt16(object raw, out ushort u)
    {
        switch (raw)
        {
            case ushort usv: u = usv; return true;
            case short sv when sv >= 0: u = (ushort)sv; return true;
            case int iv when iv >= 0 && iv <= ushort.MaxValue: u = (ushort)iv; return true;
            case long lv when lv >= 0L && lv <= ushort.MaxValue: u = (ushort)lv; return true;
            case string s when ushort.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed):
                u = parsed;
                return true;
        }
        u = 0;
        return false;
    }

    /// <summary>
    /// Text is first parsed as a TimeSpan, which reads a bare whole number as days, so "30" means
    /// 30 days; only text that TimeSpan.TryParse rejects is read as seconds. A long is taken as
    /// seconds.
    /// </summary>
    private static bool TryToTimeSpan(object raw, out TimeSpan t)
    {
        switch (raw)
        {
            case TimeSpan tv:
                t = tv;
                return true;
            case string s:
                if (TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out var parsedSpan)) { t = parsedSpan; return true; }
                if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)) { t = TimeSpan.FromSeconds(seconds); return true; }
                break;
            case long lv:
                t = TimeSpan.FromSeconds(lv);
                return true;
        }
        t = default;
        return false;
    }

    /// <summary>
    /// Returns 0 for an empty sequence, which is how a trend reads when no sample falls in a
    /// window.
    /// </summary>
    private static double Avg(IEnumerable<double> xs)
    {
        var sum = 0d;
        var n = 0;
        foreach (var x in xs)
        {
            sum += x;
            n++;
        }
        return n != 0 ? sum / n : 0d;
    }

    /// <summary>
    /// Population standard deviation, dividing by the count: values 1 and 3 have mean 2 and sigma
    /// 1. An empty list gives 0.
    /// </summary>
    private static double StdDev(IReadOnlyList<double> xs)
    {
        if (xs.Count == 0) return 0d;
        var mean = xs.Average();
        var acc = 0d;
        for (int i = 0; i < xs.Count; i++)
        {
            var dev = xs[i] - mean;
            acc += dev * dev;
        }
        return Math.Sqrt(acc / xs.Count);
    }

    /// <summary>
    /// Returns the first pair whose key matches case-insensitively; a blank value counts as absent.
    /// </summary>
    private static string? TryGetKv(string cleanDeviceAddr, string key)
    {
        if (string.IsNullOrWhiteSpace(cleanDeviceAddr)) return null;

        foreach (var part in cleanDeviceAddr.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var eq = part.IndexOf('=');
            if (eq <= 0) continue;
            var k = part.Substring(0, eq).Trim();
            var v = part[(eq + 1)..].Trim();
            if (k.Equals(key, StringComparison.OrdinalIgnoreCase))
                return string.IsNullOrWhiteSpace(v) ? null : v;
        }
        return null;
    }

    /// <summary>
    /// The output or input address is the name pair in the device address if present, otherwise the
    /// rule's TagAddr, otherwise the rule's name.
    /// </summary>
    private static string GetRuleAddr(DeviceChannelMappingRule rule)
    {
        var addr = PseudoMapAddr.Parse(rule.DeviceAddr);
        var name = TryGetKv(addr.CleanDeviceAddr, "name");
        if (!string.IsNullOrWhiteSpace(name)) return name;
        if (!string.IsNullOrWhiteSpace(rule.TagAddr)) return rule.TagAddr;
        return rule.Name;
    }
}
