/*
 * Mirrors unit-channel caches from a data source onto pseudo input tags, and turns groups of those
 * inputs into boolean output tags by checking them against limits held on each output tag. A
 * profile update rebuilds the input bindings and the cache subscriptions, then recalculates every
 * output. Any change in a cache mirrors that channel's inputs again and recalculates all outputs.
 * A one-second timer turns each output's running state into start counts, running hours, per-month
 * figures and a single capture of base input values once the run-up time has passed.
 * RecalcOneOutput creates the StatState that Tick reads, so the timer does nothing for an output
 * until that output has been recalculated once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text.Json;
using System.Threading;

using DynamicData;

using Galvotra.Tags;

namespace Galvotra.Pseudo
{
    /// <summary>
    /// Nothing is subscribed or computed until OnProfileUpdated has run. Until then profile is
    /// null, so RecalcAll and Tick return at once.
    /// </summary>
    public sealed class UnitStatPseudoPlugin : IPseudoPlugin, IDisposable
    {
        /// <summary>
        /// Holds one subscription for each distinct unit/channel key plus the one-second timer.
        /// BuildSubscriptions clears it on each rebuild, which disposes the old subscriptions so
        /// that only one timer is ever active.
        /// </summary>
        private readonly CompositeDisposable disposables = new CompositeDisposable();

        private readonly IServerDataSource dataSource;
        private readonly IPseudoDriverHost driver;

        /// <summary>
        /// Maps each input rule name, ignoring case, to its binding. The names listed in an
        /// output's AggrTag string are looked up here. When two rules share a name, the later rule
        /// overwrites the earlier one.
        /// </summary>
        private readonly Dictionary<string, InBinding> inputsByName =
            new Dictionary<string, InBinding>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds one cache for each distinct unit/channel key. Input rules that point at the same
        /// key share that cache and its single subscription.
        /// </summary>
        private readonly Dictionary<UnitChannelKey, IObservableCache<Tag, TagKey>> interests =
            new Dictionary<UnitChannelKey, IObservableCache<Tag, TagKey>>();

        /// <summary>
        /// Holds the per-output counters, keyed the same way in RecalcOneOutput and Tick. The
        /// dictionary is not cleared on a profile update, so an output whose key stays the same
        /// keeps its starts and hours.
        /// </summary>
        private readonly Dictionary<TagKey, StatState> states = new Dictionary<TagKey, StatState>();

        // The profile update, the channel changes, the timer and Dispose all run on this one
        // thread, so the dictionaries above and their StatState objects are never changed from two
        // threads at once.
        private readonly EventLoopScheduler workScheduler =
            new EventLoopScheduler(ts => new Thread(ts) { IsBackground = true, Name = "UnitStatPseudoPlugin" });

        public UnitStatPseudoPlugin(IPseudoDriverHost driver, IServerDataSource dataSource)
        {
            this.driver     = driver;
            this.dataSource = dataSource;
        }

        private PseudoProfile profile;

        /// <summary>
        /// Returns immediately and queues the work on the work thread. The bindings must be filled
        /// before BuildSubscriptions runs, because its initial push of values walks inputsByName.
        /// </summary>
        public void OnProfileUpdated(PseudoProfile profile) => workScheduler.Schedule(() =>
        {
            this.profile = profile;

            inputsByName.Clear();

            foreach (var rule in profile.Inputs)
            {
                var addr = PseudoMapAddr.Parse(rule.DeviceAddr);
                // Only rules whose address has the In direction and a link with a positive uid and
                // channel become bindings. All other rules are skipped silently.
                if (addr.Dir != PseudoDir.In)
                {
                    continue;
                }

                if (TryParseUnitLink(addr.CleanDeviceAddr, out var key) == false)
                {
                    continue;
                }

                inputsByName[rule.Name] = new InBinding(rule.TagAddr, rule.Category, key);
            }

            BuildSubscriptions(profile);
            RecalcAll();
        });

        /// <summary>
        /// Only queues the teardown, so any work already queued runs first and Dispose returns
        /// before anything is released. The scheduler is stopped last, after the subscriptions and
        /// the dictionaries have been cleared.
        /// </summary>
        public void Dispose() => workScheduler.Schedule(() =>
        {
            disposables.Dispose();

            interests.Clear();
            inputsByName.Clear();
            states.Clear();

            workScheduler.Dispose();
        });

        // ------------------- Подписки / состояние --------------------

        private void BuildSubscriptions(PseudoProfile profile)
        {
            // Disposing the old subscriptions here keeps a second timer or a duplicate cache
            // handler from running after a profile update. Interest is then recorded again for
            // each key.
            disposables.Clear();
            interests.Clear();

            foreach (var rule in profile.Inputs)
            {
                var addr = PseudoMapAddr.Parse(rule.DeviceAddr);
                if (addr.Dir != PseudoDir.In)
                {
                    continue;
                }

                if (TryParseUnitLink(addr.CleanDeviceAddr, out var key) == false)
                {
                    continue;
                }

                // A second rule on the same key reuses the first one's cache, so
                // RecordUnitChannelInterest is called once per key.
                if (interests.ContainsKey(key) == true)
                {
                    continue;
                }

                var cache = dataSource.RecordUnitChannelInterest(this, key);
                interests[key] = cache;

                // Each change set is moved onto the work thread. There it rewrites every input
                // bound to this key and then recalculates every output, not only the outputs that
                // use this input.
                var d = cache.Connect()
                    .ObserveOn(workScheduler)
                    .Subscribe(_ =>
                    {
                        UpdatePseudoInputsFor(key);
                        RecalcAll();
                    });

                disposables.Add(d);
            }

            // тик раз в секунду
            var timer = Observable.Interval(TimeSpan.FromSeconds(1), workScheduler)
                .Subscribe(_ => Tick());

            disposables.Add(timer);

            // начальные значения
            foreach (var key in interests.Keys)
            {
                UpdatePseudoInputsFor(key);
            }
        }

        /// <summary>
        /// Copies four things from the key's cache onto each bound input tag: the main value,
        /// Enable, Quality and Status. A missing main value is written as null, a missing Enable as
        /// true, and a missing status as Good.
        /// </summary>
        private void UpdatePseudoInputsFor(UnitChannelKey key)
        {
            if (interests.TryGetValue(key, out var cache) == false)
            {
                return;
            }

            foreach (var binding in inputsByName.Values)
            {
                if (binding.SourceKey != key)
                {
                    continue;
                }

                var v = TryReadMainValue(cache, binding.Category);
                driver.TrySetTagValue(binding.TagAddr, binding.Category, v);

                var enable = ReadEnable(cache, defaultValue: true);
                driver.TrySetSubtagValue(binding.TagAddr, binding.Category, TagCategory.Enable, enable);

                var s = ReadStatus(cache);
                driver.TrySetSubtagValue(binding.TagAddr, binding.Category, TagCategory.Quality, (int)s.DaStatus);
                driver.TrySetSubtagValue(binding.TagAddr, binding.Category, TagCategory.Status, (long)s.UaStatus);
            }
        }

        // ------------------- Расчет выхода -------------------

        private void RecalcAll()
        {
            // Before the first profile update there are no outputs to compute.
            if (profile == null)
            {
                return;
            }

            foreach (var outRule in profile.Outputs)
            {
                RecalcOneOutput(outRule);
            }
        }

        /// <summary>
        /// Builds one output from its AggrTag subtag. Inputs are filtered by Enable and quality,
        /// each usable one becomes a Sample, the samples are counted per limit band, the operation
        /// picks a band, and the band gives the boolean value. The same pass refreshes the output's
        /// StatState for Tick.
        /// </summary>
        private void RecalcOneOutput(DeviceChannelMappingRule outRule)
        {
            var outTag = driver.TryGetMainTag(outRule.TagAddr, outRule.Category);
            if (outTag == null)
            {
                return;
            }

            // If the AggrTag subtag is missing, not a string or blank, the output is left
            // untouched and receives no write at all.
            var aggrTagStr = outTag.Subtags.Items.FirstOrDefault(x => x.Category == TagCategory.AggrTag)?.Value as string;
            if (string.IsNullOrWhiteSpace(aggrTagStr) == true)
            {
                return;
            }

            // For example, "Any2 a, b; c" gives op Any2 with inputs a, b, c, and "GeN a b" gives
            // AnyN with N read from the Maximum subtag. If the first token is not an operation
            // name, op stays Any and every token is treated as an input name.
            var (op, nFromMax, inputNames) = ParseAggrTag(aggrTagStr, outTag);

            if (inputNames.Count == 0)
            {
                // An AggrTag string that holds only an operation name, or nothing usable, leaves
                // no inputs. The output is then forced false and marked OutOfService.
                WriteRunOutput(outRule, outValue: false, notes: "Не заданы каналы", status: TagStatus.OutOfService);
                return;
            }

            var samples = new List<Sample>(inputNames.Count);

            int badCount = 0, uncertainCount = 0, offCount = 0;

            // The limits come from the output tag, not from the inputs, so every input in the
            // group is checked against the same thresholds.
            var limits = ReadLimits(outTag);
            var hasLimits = limits.HasAny;

            foreach (var inName in inputNames)
            {
                // Names that have no binding, or whose key has no cache, are skipped and are not
                // added to any counter.
                if (inputsByName.TryGetValue(inName, out var b) == false)
                {
                    continue;
                }

                if (interests.TryGetValue(b.SourceKey, out var cache) == false)
                {
                    continue;
                }

                var inEnable = ReadEnable(cache, defaultValue: true);
                if (inEnable == false)
                {
                    offCount++;
                    continue;
                }

                var st = ReadStatus(cache);
                // Bad inputs are left out of the samples but still mark the output Bad further
                // down. Uncertain inputs stay in the samples and mark the output Uncertain.
                if (st.Quality == TagQuality.Bad)
                {
                    badCount++;
                    continue;
                }
                else if (st.Quality == TagQuality.Uncertain)
                {
                    uncertainCount++;
                }

                var raw = TryReadMainValue(cache, b.Category);
                if (raw == null)
                {
                    offCount++;
                    continue;
                }

                // Boolean inputs skip the limits entirely: true counts as LimitH2 and false as
                // Normal.
                if (raw is bool bb)
                {
                    samples.Add(new Sample(Value: 0f, State: bb ? AggrState.LimitH2 : AggrState.Normal, Limit: 0f));
                    continue;
                }

                if (TryToFloat(raw, out var v) == false)
                {
                    offCount++;
                    continue;
                }

                AggrState sampleState;
                float limit;

                // Without any limits, every numeric input is Normal. In that case only boolean
                // inputs can move the output away from Normal.
                if (hasLimits == true)
                {
                    sampleState = CalcStateFromLimits(v, limits);
                    limit = limits.GetLimit(sampleState);
                }
                else
                {
                    sampleState = AggrState.Normal;
                    limit = 0f;
                }

                samples.Add(new Sample(Value: v, State: sampleState, Limit: limit));
            }

            // The count is of usable samples, not of listed names. For example, with 4 names where
            // 1 is disabled, And needs all 3 remaining samples in one band.
            var channelsCount = samples.Count;

            if (channelsCount == 0)
            {
                // With no usable samples, the output is false. It is Bad if any input was Bad, and
                // otherwise Uncertain, which includes the case where every input is disabled or
                // has no value.
                var qs = badCount > 0 ? TagStatus.Bad : TagStatus.Uncertain;
                WriteRunOutput(outRule, outValue: false, notes: "Нет данных", status: qs);
                return;
            }

            int l1Count = samples.Count(s => s.State == AggrState.LimitL1);
            int l2Count = samples.Count(s => s.State == AggrState.LimitL2);
            int h1Count = samples.Count(s => s.State == AggrState.LimitH1);
            int h2Count = samples.Count(s => s.State == AggrState.LimitH2);

            // And needs every sample in a band, and Single needs exactly one. Any2, Any3 and AnyN
            // need at least 2, 3 or N samples, with N raised to at least 1, and Any needs at least
            // 1. For example, Single with two samples in H2 gives h2 = 2, which is not 1, so the
            // result is Normal.
            AggrState state = op switch
            {
                AggrOp.And    => GetStateEq(channelsCount, l1Count, h1Count, l2Count, h2Count),
                AggrOp.Single => GetStateEq(1, l1Count, h1Count, l2Count, h2Count),
                AggrOp.Any2   => GetStateGt(2, l1Count, h1Count, l2Count, h2Count),
                AggrOp.Any3   => GetStateGt(3, l1Count, h1Count, l2Count, h2Count),
                AggrOp.AnyN   => GetStateGt(Math.Max(1, nFromMax), l1Count, h1Count, l2Count, h2Count),
                _             => GetStateGt(1, l1Count, h1Count, l2Count, h2Count),
            };

            var outValue = CalcBoolValue(outTag, ref state, out var info);

            // A single Bad input marks the output Bad even when the other samples produced a
            // result. Bad takes priority over Uncertain.
            var status = TagStatus.Good;
            if (badCount > 0)
            {
                status = TagStatus.Bad;
            }
            else if (uncertainCount > 0)
            {
                status = TagStatus.Uncertain;
            }

            WriteRunOutput(outRule, outValue, info, status);

            var outKey = new TagKey(driver.DeviceId, 0, outRule.TagAddr, outRule.Category);
            // The existing StatState object is reused so that the counters survive each
            // recalculation. Only IsRunning, InputNames and RunUpSeconds are refreshed here, and
            // IsRunning is the flag that Tick compares against WasRunning to find edges.
            if (states.TryGetValue(outKey, out var stObj) == false)
            {
                stObj = new StatState();
            }

            stObj.IsRunning    = outValue;
            stObj.InputNames   = inputNames;
            stObj.RunUpSeconds = ReadRunUpSeconds(outTag);

            states[outKey] = stObj;
        }

        /// <summary>
        /// Runs once a second on the work thread for every output that already has a StatState. It
        /// finds start and stop edges, adds running time, captures base values after the run-up,
        /// and republishes hours, starts and the monthly JSON on every tick, whether or not the
        /// output is running.
        /// </summary>
        private void Tick()
        {
            if (profile == null)
            {
                return;
            }

            var nowUtc = GalvotraTime.UtcNow;

            foreach (var outRule in profile.Outputs)
            {
                var outKey = new TagKey(driver.DeviceId, 0, outRule.TagAddr, outRule.Category);
                if (states.TryGetValue(outKey, out var stObj) == false)
                {
                    continue;
                }

                // A rising edge counts one start, in the current local month, and resets
                // the baseline so it is taken again after this start's run-up.
                if (stObj.IsRunning == true && stObj.WasRunning == false)
                {
                    stObj.WasRunning = true;
                    stObj.LastStartUtc = nowUtc;
                    stObj.StartsTotal++;
                    // The month index runs from 0 to 11 and comes from local time, while
                    // LastStartUtc and the run-up check use UTC.
                    stObj.StartsByMonth[GalvotraTime.Now.Month - 1]++;

                    stObj.BaseCaptured = false;
                    stObj.BaseValuesJson = null;

                    driver.TrySetSubtagValue(
                        outRule.TagAddr,
                        outRule.Category,
                        TagCategory.WorkLastStart,
                        GalvotraTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                }
                else if (stObj.IsRunning == false && stObj.WasRunning == true)
                {
                    // On a falling edge the captured base values are dropped and the subtag is set
                    // to null, so the next run captures its own values.
                    stObj.WasRunning = false;

                    stObj.BaseCaptured   = false;
                    stObj.BaseValuesJson = null;

                    driver.TrySetSubtagValue(outRule.TagAddr, outRule.Category, TagCategory.WorkBaseValues, null);
                }

                if (stObj.IsRunning == true)
                {
                    // Each tick adds exactly one second, whatever time has actually passed between
                    // ticks.
                    stObj.TotalSeconds += 1;
                    stObj.SecondsByMonth[GalvotraTime.Now.Month - 1] += 1;
                    // Base values are captured once per run. For example, with a run-up of 30
                    // seconds, capture happens on the first tick at least 30 seconds after the
                    // start. With a run-up of 0, it happens on the start tick itself.
                    if (stObj.BaseCaptured == false && stObj.LastStartUtc.HasValue == true)
                    {
                        var elapsed = (nowUtc - stObj.LastStartUtc.Value).TotalSeconds;
                        if (elapsed >= stObj.RunUpSeconds)
                        {
                            stObj.BaseCaptured   = true;
                            stObj.BaseValuesJson = CaptureBaseValuesJson(stObj.InputNames);

                            driver.TrySetSubtagValue(
                                outRule.TagAddr,
                                outRule.Category,
                                TagCategory.WorkBaseValues,
                                stObj.BaseValuesJson);
                        }
                    }
                }

                // The division is done in double before the cast, so fractional hours are kept.
                // For example, 5400 seconds gives 1.5.
                float hours = (float)(stObj.TotalSeconds / 3600);

                driver.TrySetSubtagValue(outRule.TagAddr, outRule.Category, TagCategory.WorkHours, hours);
                driver.TrySetSubtagValue(outRule.TagAddr, outRule.Category, TagCategory.WorkStarts, stObj.StartsTotal);

                driver.TrySetSubtagValue(
                    outRule.TagAddr,
                    outRule.Category,
                    TagCategory.WorkMonthStats,
                    stObj.GetMonthStatsJson());
            }
        }

        /// <summary>
        /// Builds a JSON object mapping each input name to its current main value, with null when
        /// the cache has no main tag. Names without a binding or cache are left out. Because the
        /// keys ignore case, names that differ only in case collapse into one entry.
        /// </summary>
        private string CaptureBaseValuesJson(List<string> inputNames)
        {
            var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            foreach (var name in inputNames)
            {
                if (inputsByName.TryGetValue(name, out var b) == false)
                {
                    continue;
                }

                if (interests.TryGetValue(b.SourceKey, out var cache) == false)
                {
                    continue;
                }

                var v = TryReadMainValue(cache, b.Category);
                dict[name] = v;
            }

            return JsonSerializer.Serialize(dict);
        }

        /// <summary>
        /// Accepts a TimeSpan, a number string in invariant format, an int or a long. A missing
        /// subtag or any other type gives 0, which means capture happens on the start tick.
        /// </summary>
        private static double ReadRunUpSeconds(MainTag outTag)
        {
            var raw = outTag.Subtags.Items.FirstOrDefault(x => x.Category == TagCategory.RunUp)?.Value;
            if (raw == null)
            {
                return 0;
            }

            if (raw is TimeSpan ts)
            {
                return ts.TotalSeconds;
            }

            if (raw is string ss && double.TryParse(ss, NumberStyles.Float, CultureInfo.InvariantCulture, out var dd))
            {
                return dd;
            }

            if (raw is int i32)
            {
                return i32;
            }

            if (raw is long i64)
            {
                return i64;
            }

            return 0;
        }

        // ------------------- Запись в выход -------------------

        private void WriteRunOutput(DeviceChannelMappingRule outRule, bool outValue, string notes, TagStatus status)
        {
            // Limit1 is always written false, and Limit2 carries the same value as the output.
            // Blank notes are written as null.
            driver.TrySetTagValue(outRule.TagAddr, outRule.Category, outValue);

            driver.TrySetSubtagValue(outRule.TagAddr, outRule.Category, TagCategory.Info,
                string.IsNullOrWhiteSpace(notes) == true ? null : notes);

            driver.TrySetSubtagValue(outRule.TagAddr, outRule.Category, TagCategory.Limit1, false);
            driver.TrySetSubtagValue(outRule.TagAddr, outRule.Category, TagCategory.Limit2, outValue);

            driver.TrySetSubtagValue(outRule.TagAddr, outRule.Category, TagCategory.Quality, (int)status.DaStatus);
            driver.TrySetSubtagValue(outRule.TagAddr, outRule.Category, TagCategory.Status, (long)status.UaStatus);
        }

        // ------------------- Парсинг вспомогательных сущностей -------------------

        /// <summary>
        /// Парсит DeviceLink из PseudoProfile ("uid=123;unitChannel=5" или "uid=123;channel=5").
        /// </summary>
        private static bool TryParseUnitLink(string cleanDeviceAddr, out UnitChannelKey key)
        {
            // Values that are missing, or that fail to parse, leave the uid or channel at 0, and
            // any 0 makes the result false. A later uid= or channel= part overrides an earlier
            // one, and a failed parse resets that value to 0. For example, "uid=12; channel=3"
            // gives (12, 3) and true. The key is assigned even when the result is false.
            int uid = 0, ch = 0;

            var parts = cleanDeviceAddr.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var p in parts)
            {
                var eq = p.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }

                var key0 = p[..eq].Trim();
                var val  = p[(eq + 1)..].Trim();

                if (key0.Equals("uid", StringComparison.OrdinalIgnoreCase) == true)
                {
                    _ = int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out uid);
                }
                else if (key0.Equals("unitChannel", StringComparison.OrdinalIgnoreCase) == true ||
                         key0.Equals("channel", StringComparison.OrdinalIgnoreCase) == true)
                {
                    _ = int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out ch);
                }
            }

            key = new UnitChannelKey(uid, ch);
            return uid > 0 && ch > 0;
        }

        /// <summary>
        /// Accepts float, double, int, long and decimal, plus strings in invariant format, so "1.5"
        /// parses but "1,5" does not. Any other type, including bool, returns false with 0.
        /// </summary>
        private static bool TryToFloat(object raw, out float f)
        {
            switch (raw)
            {
                case float ff: f   = ff; return true;
                case double dd: f  = (float)dd; return true;
                case int i: f      = i; return true;
                case long l: f     = l; return true;
                case decimal m: f  = (float)m; return true;

                default:
                    if (raw is string s && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var ff2))
                    {
                        f = ff2;
                        return true;
                    }

                    break;
            }

            f = 0f;
            return false;
        }

        /// <summary>
        /// Rejects negative values and longs above uint.MaxValue. For example, a long of 5000000000
        /// returns false.
        /// </summary>
        private static bool TryToUInt32(object raw, out uint u)
        {
            switch (raw)
            {
                case uint uu: u  = uu; return true;
                case int i:
                    if (i < 0)
                    {
                        break;
                    }

                    u = (uint)i;
                    return true;

                case long l:
                    if (l < 0 || l > uint.MaxValue)
                    {
                        break;
                    }

                    u = (uint)l;
                    return true;

                case ushort us: u = us; return true;
                case short s:
                    if (s < 0)
                    {
                        break;
                    }

                    u = (uint)s;
                    return true;

                default:
                    if (raw is string su && uint.TryParse(su, NumberStyles.Integer, CultureInfo.InvariantCulture,
                            out var u2))
                    {
                        u = u2;
                        return true;
                    }

                    break;
            }

            u = 0;
            return false;
        }

        /// <summary>
        /// Rejects negative values and anything above 65535. For example, an int of 70000 returns
        /// false.
        /// </summary>
        private static bool TryToUInt16(object raw, out ushort u)
        {
            switch (raw)
            {
                case ushort us: u = us; return true;
                case short s:
                    if (s < 0)
                    {
                        break;
                    }

                    u = (ushort)s;
                    return true;

                case int i:
                    if (i < 0 || i > ushort.MaxValue)
                    {
                        break;
                    }

                    u = (ushort)i;
                    return true;

                case long l:
                    if (l < 0 || l > ushort.MaxValue)
                    {
                        break;
                    }

                    u = (ushort)l;
                    return true;

                default:
                    if (raw is string su && ushort.TryParse(su, NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out var u2))
                    {
                        u = u2;
                        return true;
                    }

                    break;
            }

            u = 0;
            return false;
        }

        /// <summary>
        /// String input is tried first as "true" or "false", ignoring case, and then as an integer
        /// where any non-zero value means true. Strings that pass neither test, such as "yes",
        /// return false, so callers fall back to their default.
        /// </summary>
        private static bool TryToBool(object raw, out bool b)
        {
            switch (raw)
            {
                case bool bb: b = bb; return true;
                case int i: b   = i != 0; return true;
                case long l: b  = l != 0; return true;
                default:
                {
                    if (raw is string s)
                    {
                        if (bool.TryParse(s, out var bb2))
                        {
                            b = bb2;
                            return true;
                        }

                        if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i2))
                        {
                            b = i2 != 0;
                            return true;
                        }
                    }

                    break;
                }
            }

            b = false;
            return false;
        }

        /// <summary>
        /// Returns the value of the first non-subtag entry of this category in the cache's
        /// enumeration order, or null when there is none.
        /// </summary>
        private static object TryReadMainValue(IObservableCache<Tag, TagKey> cache, TagCategory category)
        {
            foreach (var tag in cache.Items)
            {
                if (tag.Category == category && tag.Category.IsSubtag == false)
                {
                    return tag.Value;
                }
            }

            return null;
        }

        private static object TryReadSubValue(IObservableCache<Tag, TagKey> cache, TagCategory subcat)
        {
            foreach (var tag in cache.Items)
            {
                if (tag.Category == subcat && tag.Category.IsSubtag == true)
                {
                    return tag.Value;
                }
            }

            return null;
        }

        private static bool ReadEnable(IObservableCache<Tag, TagKey> cache, bool defaultValue)
        {
            var raw = TryReadSubValue(cache, TagCategory.Enable);
            if (raw == null)
            {
                return defaultValue;
            }

            if (TryToBool(raw, out var b) == false)
            {
                return defaultValue;
            }

            return b;
        }

        /// <summary>
        /// The Status subtag is tried first, as a uint. The Quality subtag, as a ushort, is used
        /// only when Status is missing or does not convert. If neither gives a value, the status is
        /// Good.
        /// </summary>
        private static TagStatus ReadStatus(IObservableCache<Tag, TagKey> cache)
        {
            var sRaw = TryReadSubValue(cache, TagCategory.Status);
            if (sRaw != null && TryToUInt32(sRaw, out var ua))
            {
                return TagStatus.FromUa(ua);
            }

            var qRaw = TryReadSubValue(cache, TagCategory.Quality);
            if (qRaw != null && TryToUInt16(qRaw, out var da))
            {
                return (TagStatus)da;
            }

            return TagStatus.Good;
        }

        /// <summary>
        /// Zero stands for "not set", so a real threshold of exactly 0 cannot be expressed. An
        /// unset emergency limit takes the warning value. For example, with WarnHi 80 and EmgHi
        /// unset, EmgHi becomes 80 and a reading of 85 is LimitH2, never LimitH1.
        /// </summary>
        private static Limits ReadLimits(MainTag outTag)
        {
            float GetFloat(TagCategory cat)
            {
                var raw = outTag.Subtags.Items.FirstOrDefault(x => x.Category == cat)?.Value;
                if (raw == null) return 0f;

                return TryToFloat(raw, out var f) ? f : 0f;
            }

            var warnHi = GetFloat(TagCategory.Limit1Hi);
            var emgHi  = GetFloat(TagCategory.Limit2Hi);

            var warnLo = GetFloat(TagCategory.Limit1Lo);
            var emgLo  = GetFloat(TagCategory.Limit2Lo);

            if (emgHi  == 0f && warnHi != 0f) emgHi  = warnHi;
            if (emgLo  == 0f && warnLo != 0f) emgLo  = warnLo;

            return new Limits(WarnHi: warnHi, EmgHi: emgHi, WarnLo: warnLo, EmgLo: emgLo);
        }

        /// <summary>
        /// Space, tab, comma and semicolon all separate tokens. "GeN" is checked first because it
        /// is not an AggrOp name, and N stays 0 for every other operation.
        /// </summary>
        private static (AggrOp Op, int N, List<string> Inputs) ParseAggrTag(string aggrTagStr, MainTag outTag)
        {
            var parts = aggrTagStr.Split(new[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var inputs = new List<string>(parts);

            var op = AggrOp.Any;
            var n  = 0;

            if (inputs.Count > 0)
            {
                if (inputs[0].Equals("GeN", StringComparison.OrdinalIgnoreCase) == true)
                {
                    op = AggrOp.AnyN;
                    n  = ReadNFromMaximum(outTag);
                    inputs.RemoveAt(0);
                }
                else if (Enum.TryParse(inputs[0], ignoreCase: true, out AggrOp op2))
                {
                    op = op2;
                    inputs.RemoveAt(0);
                }
            }

            return (op, n, inputs);
        }

        /// <summary>
        /// MathF.Round rounds halves to even, so a Maximum of 2.5 gives 2 and 3.5 gives 4. A
        /// missing or non-numeric value gives 0, which AnyN raises to 1.
        /// </summary>
        private static int ReadNFromMaximum(MainTag outTag)
        {
            var raw = outTag.Subtags.Items.FirstOrDefault(x => x.Category == TagCategory.Maximum)?.Value;
            if (raw == null)
            {
                return 0;
            }

            if (TryToFloat(raw, out var f))
            {
                return (int)MathF.Round(f);
            }

            return 0;
        }

        /// <summary>
        /// The high bands are checked before the low ones, and emergency before warning. At least
        /// nChannels samples must fall in a band for it to win. For example, with nChannels 3 where 2
        /// are H2 and 1 is H1, H2 (2) &lt; 3 but H1+H2 (3) &gt;= 3, so the result is LimitH1.
        /// </summary>
        private static AggrState GetStateGt(int nChannels, int l1Count, int h1Count, int l2Count, int h2Count)
        {
            var state = AggrState.Normal;

            if (h2Count >= nChannels)
            {
                state = AggrState.LimitH2;
            }
            else if (h1Count + h2Count >= nChannels)
            {
                state = AggrState.LimitH1;
            }
            else if (l2Count >= nChannels)
            {
                state = AggrState.LimitL2;
            }
            else if (l1Count + l2Count >= nChannels)
            {
                state = AggrState.LimitL1;
            }

            return state;
        }

        /// <summary>
        /// Requires an exact match rather than "at least". With nChannels 3, two H2 samples and one
        /// L1 sample give h2 = 2 and h1 + h2 = 2, neither of which equals 3, and l1 + l2 = 1, so
        /// the result is Normal. A mix of high and low bands therefore never passes And.
        /// </summary>
        private static AggrState GetStateEq(int nChannels, int l1Count, int h1Count, int l2Count, int h2Count)
        {
            var state = AggrState.Normal;

            if (nChannels == 0)
            {
                return state;
            }

            if (h2Count == nChannels)
            {
                state = AggrState.LimitH2;
            }
            else if (h1Count + h2Count == nChannels)
            {
                state = AggrState.LimitH1;
            }
            else if (l2Count == nChannels)
            {
                state = AggrState.LimitL2;
            }
            else if (l1Count + l2Count == nChannels)
            {
                state = AggrState.LimitL1;
            }

            return state;
        }

        /// <summary>
        /// Checks run in this order: high emergency, high warning, low emergency, low warning, and
        /// any limit of 0 is skipped. With WarnHi 80 and EmgHi 90, a reading of 85 is LimitH1 and
        /// 95 is LimitH2. With WarnLo 20 and EmgLo 10, a reading of 15 is LimitL1 and 5 is LimitL2.
        /// </summary>
        private static AggrState CalcStateFromLimits(float value, Limits limits)
        {
            if (limits.EmgHi != 0f && value >= limits.EmgHi)
            {
                return AggrState.LimitH2;
            }

            if (limits.WarnHi != 0f && value >= limits.WarnHi)
            {
                return AggrState.LimitH1;
            }

            if (limits.EmgLo != 0f && value <= limits.EmgLo)
            {
                return AggrState.LimitL2;
            }

            if (limits.WarnLo != 0f && value <= limits.WarnLo)
            {
                return AggrState.LimitL1;
            }

            return AggrState.Normal;
        }

        /// <summary>
        /// Only LimitL2 and LimitH2 make the output true. LimitL1 and LimitH1 give false with null
        /// info. Normal gives false with the AggrMsg0 text. The state passed by reference is read
        /// but not changed.
        /// </summary>
        private static bool CalcBoolValue(MainTag outTag, ref AggrState state, out string info)
        {
            bool v2 = state is AggrState.LimitL2 or AggrState.LimitH2;
            bool v1 = state is AggrState.LimitL1 or AggrState.LimitH1;

            info = v1 == true ? null : GetBoolMsg(outTag, v2);

            return v2;
        }

        /// <summary>
        /// When the message subtag for this value is missing or empty, the text falls back to
        /// bool.ToString(), which gives "True" or "False".
        /// </summary>
        private static string GetBoolMsg(MainTag outTag, bool value)
        {
            if (value == true)
            {
                var m1 = outTag.Subtags.Items.FirstOrDefault(x => x.Category == TagCategory.AggrMsg1)?.Value as string;
                if (string.IsNullOrEmpty(m1) == false)
                {
                    return m1;
                }

                return true.ToString();
            }

            var m0 = outTag.Subtags.Items.FirstOrDefault(x => x.Category == TagCategory.AggrMsg0)?.Value as string;
            if (string.IsNullOrEmpty(m0) == false)
            {
                return m0;
            }

            return false.ToString();
        }

        // ------------------- Внутренние типы -------------------

        private readonly record struct InBinding(string TagAddr, TagCategory Category, UnitChannelKey SourceKey);

        /// <summary>
        /// The first AggrTag token is matched against these names, ignoring case. Naming AnyN
        /// directly leaves N at 0, which the calculation raises to 1.
        /// </summary>
        private enum AggrOp
        {
            Any = 0,
            Any2,
            Any3,
            And,
            Single,
            AnyN
        }

        /// <summary>
        /// Only LimitL2 and LimitH2 make an output true. LimitL1 and LimitH1 only suppress the info
        /// text.
        /// </summary>
        private enum AggrState
        {
            Normal = 0,
            LimitL1,
            LimitL2,
            LimitH1,
            LimitH2
        }

        private readonly record struct Sample(float Value, AggrState State, float Limit);

        /// <summary>
        /// All four values at zero means no limits at all, so every numeric sample is Normal.
        /// </summary>
        private readonly record struct Limits(float WarnHi, float EmgHi, float WarnLo, float EmgLo)
        {
            public bool HasAny => WarnHi != 0f || EmgHi != 0f || WarnLo != 0f || EmgLo != 0f;

            public float GetLimit(AggrState state) => state switch
            {
                AggrState.LimitH1 => WarnHi,
                AggrState.LimitH2 => EmgHi,
                AggrState.LimitL1 => WarnLo,
                AggrState.LimitL2 => EmgLo,
                _ => 0f
            };
        }

        /// <summary>
        /// Holds the counters for one output, which are changed only on the work thread. IsRunning
        /// is written by RecalcOneOutput, and the other fields are written by Tick.
        /// </summary>
        private sealed class StatState
        {
            public bool IsRunning;
            public bool WasRunning;

            public DateTimeOffset? LastStartUtc;

            public double TotalSeconds;
            public int StartsTotal;

            public double RunUpSeconds;

            public bool BaseCaptured;
            public string BaseValuesJson;

            /// <summary>
            /// Always produces twelve entries, for months 1 to 12, with fractional hours and start
            /// counts. For example, 5400 seconds in January gives hours 1.5. Entries are indexed by
            /// calendar month only, so time and starts from the same month in different years add
            /// together.
            /// </summary>
            public string GetMonthStatsJson()
            {
                var list = new List<object>(12);

                for (var i = 0; i < 12; i++)
                {
                    list.Add(new
                    {
                        month   = i + 1,
                        hours   = SecondsByMonth[i] / 3600,
                        starts  = StartsByMonth[i]
                    });
                }

                return JsonSerializer.Serialize(list);
            }
            /// <summary>
            /// Indexed by local month minus one, from 0 to 11.
            /// </summary>
            public readonly int[] StartsByMonth   = new int[12];
            public readonly double[] SecondsByMonth = new double[12];

            /// <summary>
            /// Replaced on each recalculation by the names parsed from AggrTag.
            /// CaptureBaseValuesJson reads these names when the run-up ends.
            /// </summary>
            public List<string> InputNames = new List<string>();
        }
    }
}
