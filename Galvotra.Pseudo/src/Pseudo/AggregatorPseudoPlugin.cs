/*
 * Combines several unit-channel inputs into aggregated output tags for a pseudo driver. A profile
 * update, handled on a private event-loop thread, binds the named inputs to unit channels and
 * subscribes to one cache per channel. Each change in a cache is observed on that same thread: the
 * bound input tags are refreshed, then every output is recalculated. For an output, the AggrTag
 * subtag gives an operation and a list of input names. The inputs' enable, quality and value
 * become alarm-level samples, and a level, a value and a status are chosen and written. The prev
 * dictionary holds alarmed results through each limit's trigger delay.
 */
using DynamicData;
using Galvotra.Opc;
using Galvotra.Tags;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;

namespace Galvotra.Pseudo
{
	public sealed class AggregatorPseudoPlugin : IPseudoPlugin, IDisposable
	{
		private readonly IPseudoDriverHost driver;
		private IServerDataSource dataSource;
		/// <summary>
		/// A single background thread that runs profile updates and cache notifications one at a
		/// time.
		/// </summary>
		private readonly EventLoopScheduler workScheduler;

		private PseudoProfile profile;
		private readonly CompositeDisposable disposables = new();

		/// <summary>
		/// Maps an input rule name to its binding, ignoring case. AggrTag channel lists are
		/// resolved through it. If two rules share a name, the later rule wins.
		/// </summary>
		private readonly Dictionary<string, InBinding> inputsByName = new(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Holds one cache per distinct unit channel, so inputs that read the same channel share
		/// one subscription.
		/// </summary>
		private readonly Dictionary<UnitChannelKey, IObservableCache<Tag, TagKey>> interests = new();
		/// <summary>
		/// Holds the last stored result for each output tag key, which the trigger-delay hold reads
		/// back.
		/// </summary>
		private readonly Dictionary<TagKey, PrevOut> prev = new();

		public AggregatorPseudoPlugin(IPseudoDriverHost driver, IServerDataSource dataSource)
		{
			this.dataSource = dataSource;
			this.driver = driver;

			workScheduler = new EventLoopScheduler(ts => new Thread(ts) { IsBackground = true, Name = "AggregatorPseudoPlugin" });
		}

		/// <summary>
		/// TagAddr and Category name the pseudo input tag to write; SourceKey names the unit
		/// channel it is read from.
		/// </summary>
		private readonly record struct InBinding(string TagAddr, TagCategory Category, UnitChannelKey SourceKey);

		private enum AggrOp
		{
			Any,
			Any2,
			Any3,
			And,
			Single,
			AnyN,
		}

		/// <summary>
		/// AlarmLevel is signed: positive for high limits, negative for low, 0 for none. Limit is
		/// the crossed limit value, or 0. Bool inputs give Value 0 with level 2 for true and 0 for
		/// false.
		/// </summary>
		private readonly record struct Sample(float Value, int AlarmLevel, float Limit);

		private readonly record struct PrevOut(object Value, string Info, TagStatus Status, int AlarmLevel, DateTimeOffset TimeUtc);

		// Runs on the worker thread too, like every update, so the dictionaries are only touched from there.
		public void OnProfileUpdated(PseudoProfile profile) => workScheduler.Schedule(() =>
		{
			this.profile = profile;

			inputsByName.Clear();
			foreach (var rule in profile.Inputs)
			{
				var parsed = PseudoMapAddr.Parse(rule.DeviceAddr);
				// Only In-direction rules whose link yields a positive uid and channel become
				// bindings.
				if (parsed.Dir == PseudoDir.In && TryParseUnitLink(parsed.CleanDeviceAddr, out var srcKey))
					inputsByName[rule.Name] = new InBinding(rule.TagAddr, rule.Category, srcKey);
			}

			// Clearing prev stops results held under the old profile from being reused.
			prev.Clear();

			// Subscriptions must exist before RecalcAll, because recalculation reads inputs
			// through interests.
			BuildSubscriptions(profile);
			RecalcAll();
		});

		public void Dispose()
		{
			workScheduler.Dispose();
			disposables.Dispose();
			interests.Clear();
			inputsByName.Clear();
			prev.Clear();
		}


		private void BuildSubscriptions(PseudoProfile profile)
		{
			// Clearing the CompositeDisposable disposes the previous subscriptions before new ones
			// are made.
			disposables.Clear();
			interests.Clear();

			foreach (var rule in profile.Inputs)
			{
				var parsed = PseudoMapAddr.Parse(rule.DeviceAddr);
				if (parsed.Dir != PseudoDir.In) continue;
				if (!TryParseUnitLink(parsed.CleanDeviceAddr, out var key)) continue;

				// Later rules on an already-subscribed channel reuse that cache.
				if (interests.ContainsKey(key)) continue;

				var cache = dataSource.RecordUnitChannelInterest(this, key);
				interests[key] = cache;

				// Notifications are queued onto workScheduler, so they run after the current
				// profile work ends and never overlap it.
				var connection = cache.Connect()
					.ObserveOn(workScheduler)
					.Subscribe(_ => { UpdatePseudoInputsFor(key); RecalcAll(); });

				disposables.Add(connection);
			}

			// Pushes the current source values into the input tags once, without waiting for a
			// change.
			foreach (var key in interests.Keys)
				UpdatePseudoInputsFor(key);
		}

		/// <summary>
		/// Copies the main value, the Enable subtag (true if missing), DA quality and UA status
		/// from one channel cache into every input tag bound to that channel.
		/// </summary>
		private void UpdatePseudoInputsFor(UnitChannelKey key)
		{
			if (!interests.TryGetValue(key, out var srcCache))
				return;

			foreach (var binding in inputsByName.Values)
			{
				if (binding.SourceKey != key)
					continue;

				// значение
				var val = TryReadMainValue(srcCache, binding.Category);
				driver.TrySetTagValue(binding.TagAddr, binding.Category, val);

				// качество
				var enableSub = ReadEnable(srcCache, true);
				driver.TrySetSubtagValue(binding.TagAddr, binding.Category, TagCategory.Enable, enableSub);

				var statSub = ReadStatus(srcCache);
				driver.TrySetSubtagValue(binding.TagAddr, binding.Category, TagCategory.Quality, (int)statSub.DaStatus);
				driver.TrySetSubtagValue(binding.TagAddr, binding.Category, TagCategory.Status, (long)statSub.UaStatus);
			}
		}


		/// <summary>
		/// Parses a link such as "uid=3; channel=12" into key (3, 12) and returns true.
		/// "unitChannel" works as an alias for "channel". Parts with no '=' or a leading '=' are
		/// skipped. A later duplicate key overwrites an earlier one, and a value that fails to
		/// parse becomes 0, which makes the result false.
		/// </summary>
		private static bool TryParseUnitLink(string cleanDeviceAddr, out UnitChannelKey key)
		{
			//link="uid=N;channel=CH"
			var parts = cleanDeviceAddr.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

			int uid = 0, ch = 0;

			foreach (var p in parts)
			{
				var eq = p.IndexOf('=');
				if (eq <= 0) continue;

				var k = p[..eq].Trim();
				var v = p[(eq + 1)..].Trim();

				if (k.Equals("uid", StringComparison.OrdinalIgnoreCase))
					int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out uid);
				else if (k.Equals("unitChannel", StringComparison.OrdinalIgnoreCase) ||
						 k.Equals("channel", StringComparison.OrdinalIgnoreCase))
					int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out ch);
			}

			key = new UnitChannelKey(uid, ch);
			return uid > 0 && ch > 0;
		}


		/// <summary>
		/// Does nothing until the first profile arrives.
		/// </summary>
		private void RecalcAll()
		{
			if (profile == null)
				return;

			foreach (var r in profile.Outputs)
				RecalcOneOutput(r);
		}

		private void RecalcOneOutput(DeviceChannelMappingRule outRule)
		{
			if (profile == null)
				return;

			// An output is written only if the driver has its main tag and the tag has a non-blank
			// string AggrTag subtag.
			var outTag = driver.TryGetMainTag(outRule.TagAddr, outRule.Category);
			if (outTag == null)
				return;

			var aggrTagObj = outTag.Subtags.Items
				.FirstOrDefault(x => x.Category == TagCategory.AggrTag)?.Value;

			var aggrTagStr = aggrTagObj as string;
			if (string.IsNullOrWhiteSpace(aggrTagStr))
				return;

			var (op, nForGeN, chTags) = ParseAggrTag(aggrTagStr, outTag);

			// An AggrTag with no channel names writes 0 or false as OutOfService.
			if (chTags.Count == 0)
			{
				WriteOutput(outRule, outRule.ValueType == TagValueType.Bool ? false : (float)0, "Не заданы каналы", TagStatus.OutOfService, 0);
				return;
			}

			var samples = new List<Sample>(chTags.Count);

			// activeAny turns false when an analog output gets a Good bool input that is false,
			// which forces the output inactive.
			int bad = 0, uncertain = 0, disabled = 0;
			bool activeAny = true;

			// If the output's own limits define any alarms, analog inputs are checked against
			// them. Otherwise each input is checked against the limits of its source tag.
			var limits = outTag.Limits.Select(x => new ValueLimit(x)).ToList();
			bool checkLimits = limits.HasAnyAlarms();

			foreach (var chTag in chTags)
			{
				// Names with no binding, and bindings without a cache, are skipped and counted in
				// no tally.
				if (!inputsByName.TryGetValue(chTag, out var binding))
					continue;

				if (!interests.TryGetValue(binding.SourceKey, out var srcCache))
					continue;

				// enable
				var enable = ReadEnable(srcCache, true);
				if (!enable)
				{
					disabled++;
					continue;
				}

				// status
				var status = ReadStatus(srcCache);
				// Bad inputs give no sample. Uncertain inputs still give one but lower the
				// result's quality.
				if (status.Quality == TagQuality.Bad)
				{
					bad++;
					continue; // считаем отсутствует
				}

				if (status.Quality == TagQuality.Uncertain)
					uncertain++;

				// value
				var rawVal = TryReadMainValue(srcCache, binding.Category);
				// A missing main value counts as disabled.
				if (rawVal == null)
				{
					disabled++;
					continue;
				}

				// bool input
				if (rawVal is bool b)
				{
					// Bool samples count toward the alarm only when the output is Bool.
					if (outRule.ValueType == TagValueType.Bool)
					{
						var level = b ? 2 : 0; // в вашей логике 2 = высокий
						samples.Add(new Sample(Value: 0, level, 0));
					}
					else
					{
						if (status.Quality == TagQuality.Good && !b)
							activeAny = false;
					}
				}
				else
				{
					// analog input
					if (!TryToFloat(rawVal, out var v) || float.IsNaN(v))
					{
						disabled++;
						continue;
					}

					int alarmState;
					float ownLimit = 0;

					if (checkLimits)
					{
						// CheckValue returns a signed level. limits[|level| - 1] is that level's
						// limit: for level -2, ownLimit is limits[1].Low. With source-tag limits,
						// ownLimit stays 0.
						alarmState = limits.CheckValue(v, x => x != null ? (float)x : 0, out _);
						if (alarmState != 0)
						{
							var lim = limits[Math.Abs(alarmState) - 1];
							ownLimit = alarmState > 0 ? (float)(lim.High ?? 0f) : (float)(lim.Low ?? 0f);
						}
					}
					else
					{
						alarmState = CalcStateFromOwnLimits(binding, v);
					}

					samples.Add(new Sample(v, alarmState, ownLimit));
				}
			}

			// The inactive gate takes precedence over the no-sample case.
			if (!activeAny)
			{
				var outStatus = TagStatus.OutOfService with { Limit = OpcLimitState.None };
				WriteOutput(outRule, outRule.ValueType == TagValueType.Bool ? false : (float)0, "Неактивный", outStatus, 0);
				return;
			}

			// With no samples, Bad takes priority over Uncertain, which takes priority over
			// OutOfService.
			if (samples.Count == 0)
			{
				TagStatus outStatus;
				string reason;

				if (bad > 0)
				{
					outStatus = TagStatus.Bad;
					reason = "Ошибка: нет рабочих субканалов";
				}
				else if (uncertain > 0)
				{
					outStatus = TagStatus.Uncertain;
					reason = "Недостоверность: нет рабочих субканалов";
				}
				else
				{
					outStatus = TagStatus.OutOfService;
					reason = "Неактивный: субканалы отключены или нет измерений";
				}

				outStatus = outStatus with { Limit = OpcLimitState.None };

				WriteOutput(outRule, outRule.ValueType == TagValueType.Bool ? false : (float)0, reason, outStatus, 0);
				return;
			}

			// states
			var states = new int[TagCategory.MaxNumberOfLimitLevels + TagCategory.MaxNumberOfLimitLevels + 1];
			foreach (var s in samples)
				states[s.AlarmLevel + TagCategory.MaxNumberOfLimitLevels]++;

			// Any, Any2 and Any3 need 1, 2 or 3 samples at one exact level. AnyN takes its count
			// from the Maximum subtag, with a minimum of 1. And needs every sample; Single needs
			// exactly one.
			int alarm = op switch
			{
				AggrOp.Any => GetStateGt(1, states),
				AggrOp.AnyN => GetStateGt(Math.Max(1, nForGeN), states),
				AggrOp.Any2 => GetStateGt(2, states),
				AggrOp.Any3 => GetStateGt(3, states),
				AggrOp.And => GetStateEq(samples.Count, states),
				AggrOp.Single => GetStateEq(1, states),
				_ => 0,
			};

			string? info = null;
			float limitValue = 0;

			object outValue;

			// CalcBoolValue may rewrite alarm when inversion is on.
			if (outRule.ValueType == TagValueType.Bool)
				outValue = CalcBoolValue(outTag, ref alarm, out info);
			else
			{
				var (val, lim) = CalcAnalogValue(samples, alarm, op, nForGeN);
				outValue = val;
				limitValue = lim;

				// For an analog output the text has the form "Alarm 2 (85.30 | 80.00)", giving the
				// value and then the crossed limit.
				if (info == null && alarm != 0)
					info = $"Alarm {alarm} ({val:F2} | {limitValue:F2})";
			}

			// Quality is Uncertain if any Bad or Uncertain input was seen, even though Bad inputs
			// gave no sample.
			var resultStatus = TagStatus.FromQuality(bad > 0 || uncertain > 0 ? TagQuality.Uncertain : TagQuality.Good);

			var outLimit = alarm > 0 ? OpcLimitState.High :
						   alarm < 0 ? OpcLimitState.Low :
						   OpcLimitState.None;

			resultStatus = resultStatus with { Limit = outLimit };

			// A delay applies only to high alarms, taken from the output tag's limit at index
			// alarm - 1.
			var delay =
				alarm > 0 ? outTag.Limits[Math.Abs(alarm) - 1].TriggerDelay :
				TimeSpan.Zero;

			var key = new TagKey(driver.DeviceId, 0, outRule.TagAddr, outRule.Category);

			// With a 5 s delay, an alarm at t = 0 is stored. Recalculations at t = 2 and t = 4
			// rewrite the stored value, info, status and level, keeping the t = 0 time. At t = 6
			// the new result replaces it. No alarm, or a zero delay, always stores the current
			// result.
			if (alarm != 0 && delay.Ticks > 0)
			{
				var now = GalvotraTime.UtcNow;
				if (!prev.TryGetValue(key, out var prv) || now > prv.TimeUtc.Add(delay))
					prev[key] = new PrevOut(outValue, info, resultStatus, alarm, now);
				else
				{
					outValue = prv.Value;
					info = prv.Info;
					resultStatus = prv.Status;
					alarm = prv.AlarmLevel;
				}
			}
			else
			{
				prev[key] = new PrevOut(outValue, info, resultStatus, alarm, GalvotraTime.UtcNow);
			}

			WriteOutput(outRule, outValue, info, resultStatus, alarm);
		}

		/// <summary>
		/// Writes the value first, then Info (null clears it), Alarm, DA quality and UA status.
		/// </summary>
		private void WriteOutput(DeviceChannelMappingRule outRule, object outValue, string notes, TagStatus status, long alarmLevel)
		{
			driver.TrySetTagValue(outRule.TagAddr, outRule.Category, outValue);

			if (!string.IsNullOrWhiteSpace(notes))
				driver.TrySetSubtagValue(outRule.TagAddr, outRule.Category, TagCategory.Info, notes);
			else
				driver.TrySetSubtagValue(outRule.TagAddr, outRule.Category, TagCategory.Info, null);

			driver.TrySetSubtagValue(outRule.TagAddr, outRule.Category, TagCategory.Alarm, alarmLevel);
			driver.TrySetSubtagValue(outRule.TagAddr, outRule.Category, TagCategory.Quality, (int)status.DaStatus);
			driver.TrySetSubtagValue(outRule.TagAddr, outRule.Category, TagCategory.Status, (long)status.UaStatus);
		}


		/// <summary>
		/// Accepts the listed numeric types, and strings parsed with the invariant culture.
		/// Anything else returns false with 0.
		/// </summary>
		private static bool TryToFloat(object raw, out float f)
		{
			switch (raw)
			{
				case float v: f = v; return true;
				case double v: f = (float)v; return true;
				case int v: f = v; return true;
				case long v: f = v; return true;
				case decimal v: f = (float)v; return true;
				case string s when float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var fv):
					f = fv;
					return true;
				default:
					f = 0;
					return false;
			}
		}

		/// <summary>
		/// Negative values and longs above uint.MaxValue are rejected rather than wrapped.
		/// </summary>
		private static bool TryToUInt32(object raw, out uint u)
		{
			switch (raw)
			{
				case uint v: u = v; return true;
				case int v when v >= 0: u = (uint)v; return true;
				case long v when v >= 0 && v <= uint.MaxValue: u = (uint)v; return true;
				case ushort v: u = v; return true;
				case short v when v >= 0: u = (uint)v; return true;
				case string s when uint.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var uv):
					u = uv;
					return true;
				default:
					u = 0;
					return false;
			}
		}

		/// <summary>
		/// Values outside 0..65535 are rejected.
		/// </summary>
		private static bool TryToUInt16(object raw, out ushort u)
		{
			switch (raw)
			{
				case ushort v: u = v; return true;
				case short v when v >= 0: u = (ushort)v; return true;
				case int v when v >= 0 && v <= ushort.MaxValue: u = (ushort)v; return true;
				case long v when v >= 0 && v <= ushort.MaxValue: u = (ushort)v; return true;
				case string s when ushort.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var uv):
					u = uv;
					return true;
				default:
					u = 0;
					return false;
			}
		}

		/// <summary>
		/// Accepts bools, integers (non-zero is true), and strings that hold "true", "false" or an
		/// integer.
		/// </summary>
		private static bool TryToBool(object raw, out bool b)
		{
			switch (raw)
			{
				case bool v: b = v; return true;
				case int v: b = v != 0; return true;
				case long v: b = v != 0; return true;
				case string s:
					if (bool.TryParse(s, out var bv)) { b = bv; return true; }
					if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var iv)) { b = iv != 0; return true; }
					break;
			}

			b = false;
			return false;
		}

		/// <summary>
		/// Returns the first non-subtag item of the category from a channel cache, which holds the
		/// channel's main tag and its subtags. Returns null if there is none.
		/// </summary>
		private static object? TryReadMainValue(IObservableCache<Tag, TagKey> cache, TagCategory category)
		{
			foreach (var tag in cache.Items)
			{
				if (tag.Category != category)
					continue;

				if (!tag.Category.IsSubtag)
					return tag.Value;
			}
			return null;
		}

		/// <summary>
		/// Like TryReadMainValue, but matches only subtags.
		/// </summary>
		private static object? TryReadSubValue(IObservableCache<Tag, TagKey> cache, TagCategory subcat)
		{
			foreach (var tag in cache.Items)
			{
				if (tag.Category != subcat)
					continue;

				if (tag.Category.IsSubtag)
					return tag.Value;
			}
			return null;
		}

		private static bool ReadEnable(IObservableCache<Tag, TagKey> cache, bool defaultValue)
		{
			var raw = TryReadSubValue(cache, TagCategory.Enable);
			if (raw == null)
				return defaultValue;

			return TryToBool(raw, out var b) ? b : defaultValue;
		}

		private static TagStatus ReadStatus(IObservableCache<Tag, TagKey> cache)
		{
			// нормально: сначала UA Status (uint), иначе DA Quality (ushort)
			var rawUa = TryReadSubValue(cache, TagCategory.Status);
			if (rawUa != null && TryToUInt32(rawUa, out var ua))
				return TagStatus.FromUa(ua);

			var rawDa = TryReadSubValue(cache, TagCategory.Quality);
			if (rawDa != null && TryToUInt16(rawDa, out var da))
				return (TagStatus)da;

			// When neither subtag is present or convertible, the input is treated as Good.
			return TagStatus.Good;
		}

		/// <summary>
		/// The first matching subtag decides the result. A null or non-numeric value gives null,
		/// and later matches are not checked.
		/// </summary>
		private static float? TryReadSubFloat(IObservableCache<Tag, TagKey> cache, TagCategory subcat)
		{
			foreach (var tag in cache.Items)
			{
				if (tag.Category != subcat)
					continue;

				if (!tag.Category.IsSubtag)
					continue;

				if (tag.Value is null)
					return null;

				if (TryToFloat(tag.Value, out var f))
					return f;

				return null;
			}
			return null;
		}

		/// <summary>
		/// Returns the signed level of a value against the source main tag's own limits, or 0 if
		/// the cache or the tag is missing.
		/// </summary>
		private int CalcStateFromOwnLimits(InBinding binding, float value)
		{
			if (!interests.TryGetValue(binding.SourceKey, out var srcCache))
				return 0;

			// The source tag is keyed with device id 0, the source unit id and the unit channel's address.
			var srcTag = srcCache.Lookup(new TagKey(
				DeviceId: 0,
				Uid: binding.SourceKey.Uid,
				Addr: $"Ch {binding.SourceKey.No}",
				Category: binding.Category
			));

			if (!srcTag.HasValue || srcTag.Value is not MainTag mainTag)
				return 0;

			// use MainTag.Limits directly (already computed)
			return mainTag.Limits
				.Select(x => new ValueLimit(x))
				.CheckValue(value, x => x != null ? (float)x : 0, out _);
		}


		/// <summary>
		/// "Any2 in1, in2; in3" gives Any2 with [in1, in2, in3]. "GeN a b" gives AnyN with n read
		/// from Maximum. A first token that names no operation stays as a channel, and the op
		/// defaults to Any. Enum.TryParse also accepts numeric text, so a number in first place is
		/// taken as an op.
		/// </summary>
		private static (AggrOp op, int nForGeN, List<string> chTags) ParseAggrTag(string aggrTagStr, MainTag outTag)
		{
			var chTags = new List<string>(
				aggrTagStr.Split([' ', '\t', ',', ';'],
				StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

			var op = AggrOp.Any;
			int nForGeN = 0;

			if (chTags.Count > 0)
			{
				if (chTags[0].Equals("GeN", StringComparison.OrdinalIgnoreCase))
				{
					op = AggrOp.AnyN;
					nForGeN = ReadNFromMaximum(outTag);
					chTags.RemoveAt(0);
				}
				else if (Enum.TryParse<AggrOp>(chTags[0], true, out var p))
				{
					op = p;
					chTags.RemoveAt(0);
				}
			}

			return (op, nForGeN, chTags);
		}

		/// <summary>
		/// A Maximum of 2.6 rounds to 3. A missing or non-numeric value gives 0, which later
		/// becomes 1.
		/// </summary>
		private static int ReadNFromMaximum(MainTag outTag)
		{
			var maxSub = outTag.Subtags.Items.FirstOrDefault(x => x.Category == TagCategory.Maximum)?.Value;
			if (maxSub == null) return 0;

			if (TryToFloat(maxSub, out var v))
				return (int)MathF.Round(v);

			return 0;
		}

		/// <summary>
		/// Scans from the highest magnitude down, checking high before low at each level. It
		/// returns the first level whose exact-level count reaches nChannels. For n = 2 and levels
		/// [2, 1, 1], level 2 has 1 sample, then level 1 has 2, so the result is 1.
		/// </summary>
		private static int GetStateGt(int nChannels, IReadOnlyList<int> stateCounts)
		{
			for (int i = TagCategory.MaxNumberOfLimitLevels; i >= 1; i--)
			{
				if (stateCounts[TagCategory.MaxNumberOfLimitLevels + i] >= nChannels) return i;
				if (stateCounts[TagCategory.MaxNumberOfLimitLevels - i] >= nChannels) return -i;
			}
			return 0;
		}

		/// <summary>
		/// Sums counts from the highest positive level down to 0 and returns the first level where
		/// the running total equals nChannels exactly. The low side is then summed the same way.
		/// For And with levels [2, 1, 0], the totals are 1, 2, 3, so the result is 0.
		/// </summary>
		private static int GetStateEq(int nChannels, IReadOnlyList<int> stateCounts)
		{
			int cnt = 0;

			for (int i = TagCategory.MaxNumberOfLimitLevels; i >= 0; i--)
			{
				cnt += stateCounts[TagCategory.MaxNumberOfLimitLevels + i];
				if (cnt == nChannels) return i;
			}

			cnt = 0;
			for (int i = TagCategory.MaxNumberOfLimitLevels; i >= 0; i--)
			{
				cnt += stateCounts[TagCategory.MaxNumberOfLimitLevels - i];
				if (cnt == nChannels) return -i;
			}

			return 0;
		}

		/// <summary>
		/// Keeps samples at or beyond the alarm level in its direction and sorts them by value. And
		/// takes the lower median. Other ops take the n-th highest for a high alarm and the n-th
		/// lowest for a low one, with indexes clamped. Any2 on a high alarm with values [10, 20,
		/// 30] picks 20. With no alarm, the side is chosen by whether |min| exceeds max.
		/// </summary>
		private static (float value, float limit) CalcAnalogValue(List<Sample> samples, int alarmLevel, AggrOp op, int nForGeN)
		{
			var filtered =
				alarmLevel > 0 ? samples.Where(s => s.AlarmLevel >= alarmLevel).ToList() :
				alarmLevel < 0 ? samples.Where(s => s.AlarmLevel <= alarmLevel).ToList() :
				samples;

			if (filtered.Count == 0)
				return (0, 0);

			filtered.Sort((a, b) => a.Value.CompareTo(b.Value));

			var min = filtered.First();
			var max = filtered.Last();

			bool inverted = MathF.Abs(min.Value) > max.Value;

			int maxIdx = filtered.Count - 1;

			Sample choose;
			if (op == AggrOp.And)
			{
				choose = filtered[maxIdx / 2];
			}
			else
			{
				int n = op switch
				{
					AggrOp.Any3 => 3,
					AggrOp.Any2 => 2,
					AggrOp.AnyN => Math.Max(1, nForGeN),
					_ => 1,
				};

				int HighIdx(int n) => Math.Max(maxIdx - (n - 1), 0);
				int LowIdx(int n) => Math.Min((n - 1), maxIdx);

				if (alarmLevel > 0)
					choose = filtered[HighIdx(n)];
				else if (alarmLevel < 0)
					choose = filtered[LowIdx(n)];
				else
					choose = inverted ? filtered[LowIdx(n)] : filtered[HighIdx(n)];
			}

			return (choose.Value, choose.Limit);
		}

		/// <summary>
		/// The value is true at state 2 or above. A true AggrInvert subtag flips the value and
		/// resets state to 2 or 0 to match.
		/// </summary>
		private static bool CalcBoolValue(MainTag outTag, ref int state, out string info)
		{
			bool value = state >= 2;

			var invObj = outTag.Subtags.Items.FirstOrDefault(x => x.Category == TagCategory.AggrInvert)?.Value;
			if (invObj is bool b && b)
			{
				value = !value;
				state = value ? 2 : 0;
			}

			info = state == 1 ? null : GetBoolMsg(outTag, value);
			return value;
		}

		/// <summary>
		/// Uses the AggrMsg1 or AggrMsg0 text, or bool.ToString() when that text is empty.
		/// </summary>
		private static string GetBoolMsg(MainTag outTag, bool value)
		{
			if (value)
			{
				var msg1 = outTag.Subtags.Items.FirstOrDefault(x => x.Category == TagCategory.AggrMsg1)?.Value as string;
				return string.IsNullOrEmpty(msg1) ? true.ToString() : msg1;
			}
			else
			{
				var msg0 = outTag.Subtags.Items.FirstOrDefault(x => x.Category == TagCategory.AggrMsg0)?.Value as string;
				return string.IsNullOrEmpty(msg0) ? false.ToString() : msg0;
			}
		}

	}
}
