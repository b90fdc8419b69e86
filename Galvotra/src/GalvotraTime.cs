/*
 * Routes every current-time read through a replaceable TimeProvider, so TestTimeProvider can
 * freeze the clock and move it only through Adjust.
 */
namespace Galvotra;

public static class GalvotraTime
{
  public static DateTimeOffset Now => TimeProvider.GetLocalNow();
  
  public static DateTimeOffset UtcNow => TimeProvider.GetUtcNow();
  
  public static TimeProvider TimeProvider { get; set; } = TimeProvider.System;
}

public class TestTimeProvider : TimeProvider
{
  DateTimeOffset ts;
  
  public TestTimeProvider(DateTimeOffset initial) => ts = initial;
  
  public override DateTimeOffset GetUtcNow() => ts;
  /// <summary>
  /// Timestamps are the frozen value's ticks at ticks-per-second frequency, so elapsed-time
  /// measurements follow Adjust exactly.
  /// </summary>
  public override long GetTimestamp() => ts.Ticks;
  public override long TimestampFrequency => TimeSpan.TicksPerSecond;

  public void Adjust(TimeSpan adj) => ts += adj;
}
