/*
 * Two tick counters. Time counts in TimeSpan's 100-ns ticks, so subtracting two Times gives a
 * TimeSpan directly. TimeStamp holds raw Stopwatch ticks and converts them through Timer's reduced
 * ratio freqNum/freqDenom whenever it is combined with a TimeSpan.
 */
using System;
using System.Diagnostics;

namespace Cobalt.Base
{
  public struct Time
  {
    public const  long   TicksPerSecond = 10000000L;
    public const  long   TicksPerMillisecond = 10000L;

    long   ticks;

    public Time(long ticks) { this.ticks = ticks; }
    public long Ticks { get { return ticks; } }

    public static readonly Time Zero = new Time(0);

    public static TimeSpan operator-(Time a, Time b) { return new TimeSpan(a.ticks - b.ticks); }
    public static Time     operator+(Time t, TimeSpan s) { return new Time(t.ticks + s.Ticks); }

    public static bool   operator==(Time a, Time b) { return a.ticks == b.ticks; }
    public static bool   operator!=(Time a, Time b) { return a.ticks != b.ticks; }
    public static bool   operator>(Time a, Time b) { return a.ticks > b.ticks; }
    public static bool   operator>=(Time a, Time b) { return a.ticks >= b.ticks; }
    public static bool   operator<(Time a, Time b) { return a.ticks < b.ticks; }
    public static bool   operator<=(Time a, Time b) { return a.ticks <= b.ticks; }

    public bool   Equals(Time other) { return ticks == other.ticks; }
    public override bool Equals(object obj) { return obj is Time && ((Time)obj).ticks == ticks; }
    public override int GetHashCode() { return ticks.GetHashCode(); }
    public override string ToString() { return new TimeSpan (ticks).ToString(); }
  }

  public struct TimeStamp
  {
    public TimeStamp(long ticks) { this.ticks = ticks; }
    public static TimeStamp   Now() { return new TimeStamp(Stopwatch.GetTimestamp()); }
    public long               Ticks { get { return ticks; } }

    public static TimeStamp operator-(TimeStamp a) { return new TimeStamp(-a.ticks); }
    public static TimeSpan operator-(TimeStamp a, TimeStamp b) {
      long  t = a.ticks - b.ticks;
      // Multiplies before dividing to keep precision. With a Stopwatch frequency of 10,000,000 the
      // ratio is 1/1, and ticks pass through unchanged.
      long  ticks = t * Timer.freqNum / Timer.freqDenom;
      return new TimeSpan(ticks);
    }

    public static TimeStamp operator+(TimeStamp a, TimeSpan b) {
      // The inverse conversion, which truncates toward zero.
      long  t = (b.Ticks * Timer.freqDenom / Timer.freqNum);
      return new TimeStamp(a.ticks + t);
    }

    long ticks;
  }
}
