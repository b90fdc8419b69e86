using System.Globalization;
using System.Linq;

namespace Galvotra.Trends;

public sealed class ThinnedRow
{
   public int Uid { get; init; }
   public int UnitChannelNo { get; init; }
   public DateTimeOffset Start { get; init; }
   public TimeSpan Duration { get; init; }
   public int Count { get; init; }
   public string Min { get; init; } = "0";
   public string Max { get; init; } = "0";
   public string Avg { get; init; } = "0";
   public string First { get; init; } = "0";
   public int StepMs { get; init; }
}

public sealed class TrendDecimationService(Galvotra.Tags.IServerDataSource dataSource)
{
   /// <summary>
   /// Collects statistics for one step bucket. "First" means the earliest timestamp seen, not the
   /// first record added, so record order within a fetch does not matter.
   /// </summary>
   private sealed class BucketAcc
   {
      public int Count { get; private set; }

      public double Min { get; private set; }

      public double Max { get; private set; }

      public double Sum { get; private set; }

      public DateTimeOffset Start { get; private set; }

      public double FirstValue { get; private set; }

      public int FirstQuality { get; private set; }

      /// <summary>
      /// An empty accumulator reports 0 instead of dividing by zero.
      /// </summary>
      public double Avg => Count <= 0 ? 0 : Sum / Count;

      public void Add(DateTimeOffset ms, double v, int q)
      {
         if (Count == 0)
         {
            Count = 1;
            Min = Max = Sum = v;
            Start = ms;
            FirstValue = v;
            FirstQuality = q;

            return;
         }

         if (v < Min) Min = v;
         if (v > Max) Max = v;
         Sum += v;
         Count++;

         // On equal timestamps, the record added earlier stays first.
         if (ms < Start)
         {
            Start = ms;
            FirstValue = v;
            FirstQuality = q;
         }
      }
   }

   public async Task<List<ArchiveRecord>> GetTrendSeriesAsync(
      int uid, 
      int unitChannelNo,
      DateTimeOffset from, 
      DateTimeOffset to,
      int targetPointsCnt, 
      TimeSpan step,
      DecimationMode mode,
      TimeSpan chunkSize,
      bool fillEmptyBuckets = true,
      int? quality = null,
      CancellationToken ct = default)
   {
      // A non-positive chunk would make every archive query empty or inverted.
      ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(chunkSize, TimeSpan.Zero);

      from = from.ToUniversalTime();
      to = to.ToUniversalTime();
      var range = to - from;
      // An empty or inverted range yields no rows at all, not even gap rows.
      if (range.Ticks <= 0) return [];

      // IMPORTANT: in GAP mode we MUST have the full grid regardless of MaxPoints,
      // otherwise the terminal will receive a "sparse" set of buckets and no longer
      // follow the fixed step. Here, effectively, step is already chosen to be
      // suitable for maxPoint, so there is no need to cap the grid size.
      fillEmptyBuckets = true; // GAP mode: grid must be complete

      // Capacity is only a hint. A negative point count makes the Dictionary constructor throw.
      var buckets = new Dictionary<DateTimeOffset, BucketAcc>(capacity: targetPointsCnt * 2);

      for (var start = from; start <= to;)
      {
         ct.ThrowIfCancellationRequested();

         var curTo = start + chunkSize;
         if (curTo > to) curTo = to;

         var archive = await dataSource.GetArchiveAsync(uid, unitChannelNo, start, curTo, quality, null, ct).ConfigureAwait(false);

         foreach (var r in archive)
         {
            // Values that are not numeric are skipped and do not count toward Count.
            if (!TryParseDouble(r.Value, out var v)) continue;

            var ts = r.Ts;
            // Floors to the step grid in UTC. A zero step throws DivideByZeroException. Example:
            // step 10 s, sample at 12:00:17.3 goes into bucket 12:00:10.
            var baseTs = new DateTimeOffset(ts.UtcTicks / step.Ticks * step.Ticks, TimeSpan.Zero);
            if (!buckets.TryGetValue(baseTs, out var acc))
            {
               buckets[baseTs] = acc = new BucketAcc();
            }

            // The raw timestamp is passed, not the bucket key, so First and its quality come from
            // the earliest real sample.
            acc.Add(r.Ts, v, r.Quality);
         }

         if (curTo == to) break;
         start = curTo.AddTicks(10); // чтобы не зациклиться на равных границах
      }
      
      // GAP mode: build a complete grid, filling empty buckets
      return fillEmptyBuckets
         ? BuildWithGaps(uid, unitChannelNo, from, to, targetPointsCnt, step, buckets, mode)
         : BuildOnlyNonEmpty(uid, unitChannelNo, buckets, mode);
   }
   
   private static List<ArchiveRecord> BuildOnlyNonEmpty(int uid, int unitChannelNo, Dictionary<DateTimeOffset, BucketAcc> buckets, DecimationMode mode)
   {
      var list = new List<ArchiveRecord>(buckets.Count);
      // Dictionary order is unspecified, so rows are sorted by bucket start.
      foreach (var (dt, acc) in buckets.OrderBy(x => x.Key))
      {
         if (acc.Count == 0) continue;
         
         var value = Pick(acc, mode);
         list.Add(new ArchiveRecord(0, uid, unitChannelNo, dt, value.ToString("G17", CultureInfo.InvariantCulture), acc.FirstQuality));
      }
      
      return list;
   }

   private static List<ArchiveRecord> BuildWithGaps(
      int uid, 
      int unitChannelNo, 
      
      DateTimeOffset from, 
      DateTimeOffset to,
      
      int targetPointsCnt, 
      TimeSpan step,
      
      Dictionary<DateTimeOffset, BucketAcc> buckets,
      
      DecimationMode mode)
   {
      // Round start and end time to the global bucket grid (UTC)
      var startTicks = (from.Ticks / step.Ticks) * step.Ticks;
      // from and to were converted to UTC by the caller, so Ticks here are UTC ticks, on the same
      // grid as the bucket keys.
      var endTicks   = (to.Ticks   / step.Ticks) * step.Ticks;

      var start = new DateTimeOffset(startTicks, TimeSpan.Zero);
      var end   = new DateTimeOffset(endTicks,   TimeSpan.Zero);

      // Estimate the approximate number of buckets (just in case, for capacity)
      var approxBuckets = (int)Math.Max(0, (end - start) / step + 1);

      // If for some reason there are too many of them (MaxPoints is set higher than required),
      // you can cut the tail along end, but to be honest we assume that step
      // was selected correctly, and the number of buckets will be normal.
      // Just in case, let's estimate it's capacity:
      var list = new List<ArchiveRecord>(Math.Min(approxBuckets, 1_000_000));

      // The end is inclusive, so the bucket holding `to` is emitted. Example: 12:00:05 to 12:00:35
      // with step 10 s gives four rows, 12:00:00 through 12:00:30.
      for (var cur = start; cur <= end; cur += step)
      {
         // DateTimeOffset equality compares UTC instants, so grid points match the zero-offset
         // keys.
         var hasData = buckets.TryGetValue(cur, out var acc) && acc.Count > 0;

         if (hasData)
         {
            var value = Pick(acc!, mode);
            // Id 0: "synthetic" line
            list.Add(new ArchiveRecord(0, uid, unitChannelNo, cur, value.ToString("G17", CultureInfo.InvariantCulture), acc.FirstQuality));
         }
         else
         {
            // GAP-бакет: Quality = -1, Value = null
            list.Add(new ArchiveRecord(0, uid, unitChannelNo, cur, null, -1));
         }
      }

      return list;
   }


   /// <summary>
   /// Any mode not listed falls back to the average.
   /// </summary>
   private static double Pick(BucketAcc acc, DecimationMode mode) => mode switch
   {
      DecimationMode.First => acc.FirstValue,
      DecimationMode.Min => acc.Min,
      DecimationMode.Max => acc.Max,
      DecimationMode.Avg => acc.Avg,
      _ => acc.Avg
   };

   /// <summary>
   /// Разбирает число из строки value независимо от текущей культуры.
   /// </summary>
   private static bool TryParseDouble(string s, out double v)
   {
      v = 0d;
      if (string.IsNullOrWhiteSpace(s)) return false;

      s = s.Trim();
      // Boolean channels map to 1 and 0 so they can be trended.
      if (s.Equals("true", StringComparison.OrdinalIgnoreCase)) { v = 1d; return true; }
      if (s.Equals("false", StringComparison.OrdinalIgnoreCase)) { v = 0d; return true; }

      // Plain and non-breaking spaces are treated as group separators and removed.
      s = s.Replace('\u00A0', ' ').Replace(" ", string.Empty);

      // Whichever of '.' and ',' comes last is taken as the decimal point. "1.234,5" and "1,234.5"
      // both become "1234.5".
      int lastDot = s.LastIndexOf('.');
      int lastComma = s.LastIndexOf(',');
      if (lastDot >= 0 && lastComma >= 0)
      {
         if (lastDot > lastComma) s = s.Replace(",", string.Empty);
         else s = s.Replace(".", string.Empty).Replace(',', '.');
      }
      else if (lastComma >= 0 && lastDot < 0)
      {
         // A lone comma is always decimal, so "1,234" parses as 1.234.
         s = s.Replace(',', '.');
      }

      const NumberStyles style =
         NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign |
         NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent;

      if (double.TryParse(s, style, CultureInfo.InvariantCulture, out v)) return true;
      // The current culture is tried only after the invariant parse fails.
      return double.TryParse(s, style, CultureInfo.CurrentCulture, out v);
   }
   
   /// <summary>
   /// Returns the chosen step and rows for non-empty buckets only. Unlike the gap series, no grid
   /// filling is done.
   /// </summary>
   public async Task<(TimeSpan, List<ThinnedRow>)> BuildThinnedWindowsAsync(
      /* Tag id */ int uid,
      int unitChannelNo,
      DateTimeOffset from, 
      DateTimeOffset to,
      int targetPointsCount,
      TimeSpan? chunkDuration = null,
      int? quality = null,
      CancellationToken ct = default)
   {
      // For an empty or inverted range, the step is returned as TimeSpan.Zero.
      if (to <= from) return (default, []);

      // chunkDuration — это максимум, но сама тренд-функция сама
      // построит беспробельные бакеты глобальной сеткой.
      var actualChunkDuration = chunkDuration ?? TimeSpan.FromMinutes(5);

      // Шаг бакета - аналогично StepEnding в БД
      var step = TrendStepChooser.ChooseStep(from, to, targetPointsCount);
      
      var buckets = new Dictionary<DateTimeOffset, BucketAcc>(capacity: targetPointsCount * 2);

      for (var start = from; start <= to;)
      {
         ct.ThrowIfCancellationRequested();

         var curTo = start + actualChunkDuration;
         if (curTo > to)
         {
            curTo = to;
            actualChunkDuration = curTo - start;
         }

         var archive = await dataSource.GetArchiveAsync(uid, unitChannelNo, start, curTo, quality, null, ct).ConfigureAwait(false);

         foreach (var r in archive)
         {
            if (!TryParseDouble(r.Value, out var v)) continue;

            var ts = r.Ts;
            var baseTs = new DateTimeOffset(ts.UtcTicks / step.Ticks * step.Ticks, TimeSpan.Zero);

            if (!buckets.TryGetValue(baseTs, out var acc))
            {
               buckets[baseTs] = acc = new BucketAcc();
            }

            acc.Add(r.Ts, v, r.Quality);
         }

         if (curTo == to) break;
         // The next chunk starts one tick past the previous end, so a boundary sample is not
         // fetched twice.
         start = curTo.AddTicks(1);
      }

      // ▼ ВАЖНО: мы НЕ показываем "голое" First-окно.
      //  first value теперь участвует в статистиках бакета,
      //  но в финальный ряд попадают только бакеты, где есть данные.

      var list = new List<ThinnedRow>(buckets.Count);
      foreach (var (bucketStart, acc) in buckets.OrderBy(x => x.Key))
      {
         if (acc.Count == 0) continue;

         list.Add(new ThinnedRow
         {
            Uid           = uid,
            UnitChannelNo = unitChannelNo,
            Start         = bucketStart,
            Duration      = step,
            Min           = acc.Min.ToString("G17", CultureInfo.InvariantCulture),
            Max           = acc.Max.ToString("G17", CultureInfo.InvariantCulture),
            Avg           = acc.Avg.ToString("G17", CultureInfo.InvariantCulture),
            First         = acc.FirstValue.ToString("G17", CultureInfo.InvariantCulture),
            Count         = acc.Count,
            StepMs        = (int)step.TotalMilliseconds
         });
      }
      
      return (step, list);
   }
}
