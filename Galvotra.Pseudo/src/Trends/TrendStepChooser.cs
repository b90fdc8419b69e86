namespace Galvotra.Trends;

public static class TrendStepChooser
{
   /// <summary>
   /// Powers of ten from 100 ms: 100 ms, 1 s, 10 s, 100 s, 1000 s, 10000 s, 100000 s. The next
   /// value, 1,000,000 s, exceeds 2 days. The array is ascending, which BinarySearch needs.
   /// </summary>
   public static readonly TimeSpan[] StandardStepsMs =
   [
      ..BuildStandardStepsMs(TimeSpan.FromMilliseconds(100), TimeSpan.FromDays(2))
   ];

   private static IEnumerable<TimeSpan> BuildStandardStepsMs(TimeSpan min, TimeSpan max)
   {
      for (var ts = min; ts <= max; ts = ts * 10) yield return ts;
   }
   
   /// <summary>
   /// Возвращает <b>самый крупный</b> из стандартных шагов (100 мс, 1 с, 10 с …),
   /// не превышающий интервал, при котором число точек равно <paramref name="minPoints"/>;
   /// если такого нет — самый мелкий шаг.
   /// </summary>
   public static TimeSpan ChooseStep(DateTimeOffset from, DateTimeOffset to, int minPoints)
   {
      // A non-positive target falls back to 2000 points.
      if (minPoints <= 0) minPoints = 2000;

      var span     = to - from;
      // Example: 1 h / 2000 = 1.8 s. That lies between 1 s and 10 s, so 1 s is chosen, giving 3600
      // points.
      var tickStep = span / minPoints;                       // минимально-подходящий интервал

      // A zero or inverted span gets the finest step.
      if (tickStep.Ticks <= 0) return StandardStepsMs[0];

      // бинарный поиск в отсортированном массиве
      var idx = Array.BinarySearch(StandardStepsMs, tickStep);

      // если точного совпадения нет, idx < 0 → получаем «вставочную» точку
      if (idx < 0)
      {
         idx = ~idx;            // индекс первого элемента >= tickStep
         // Below 100 ms, index 0 is kept. Above every step, the insertion point equals the length
         // and is stepped back to the largest step.
         if (idx > 0) idx--;    // …или шаг-предшественник
      }

      return StandardStepsMs[idx];
   }
}
