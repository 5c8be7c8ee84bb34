/*
 * Timers built on Stopwatch ticks. Timer adds scaled time while it is enabled and brings its total
 * up to date when Elapsed is read or the timer is disabled. DeltaTimer returns how much that total
 * changed between calls. TimeStepper stores added time and pays it out in fixed steps. Clock adds
 * scaled time driven by Time values that the caller supplies instead of the system clock.
 */
using System;
using System.Diagnostics;

namespace Cobalt.Base
{
  public class Timer
  {
    long lastTickCount;
    long elapsedTicks;
    bool isEnabled;

    /// <summary>
    /// The ratio of TimeSpan ticks to Stopwatch ticks, reduced once in the static constructor;
    /// TimeStamp uses it as well.
    /// </summary>
    internal static readonly long freqNum;
    internal static readonly long freqDenom;

    float timeScale = 1.0f;

    public Timer() { }

    public static Timer StartNew()
    {
      return new Timer { Enabled = true };
    }

    public bool Enabled
    {
      get { return isEnabled; }
      // Setting the same value does nothing, so enabling twice does not move the start point.
      // Disabling first adds in the running span so that it is not lost.
      set
      {
        if (isEnabled == value)
        {
          return;
        }
        if (value)
        {
          lastTickCount = Stopwatch.GetTimestamp();
        }
        else
        {
          UpdateElapsed();
        }
        isEnabled = value;
      }
    }

    /// <summary>
    /// The scale is applied to the whole span since the last update, so a new scale also covers the
    /// time since Elapsed was last read or the timer was enabled.
    /// </summary>
    public float TimeScale
    {
      get { return timeScale; }
      set
      {
        if (value < 0f)
        {
          throw new ArgumentOutOfRangeException("TimeScale");
        }
        timeScale = value;
      }
    }

    public TimeSpan Elapsed
    {
      get
      {
        if (isEnabled)
        {
          UpdateElapsed();
        }
        return new TimeSpan(elapsedTicks);
      }
    }

    /// <summary>
    /// Leaves Enabled unchanged and restarts measurement from now.
    /// </summary>
    public void Reset()
    {
      lastTickCount = Stopwatch.GetTimestamp();
      elapsedTicks = 0;
    }

    void UpdateElapsed()
    {
      long  currentTickCount = Stopwatch.GetTimestamp();
      long  t = (currentTickCount - lastTickCount);
      // With freqNum/freqDenom = 10/3, 300 Stopwatch ticks become 1,000 TimeSpan ticks.
      long  ticks = t * freqNum / freqDenom;

      if (this.timeScale != 1.0f)
      {
        // Scaling truncates toward zero, and a scale of 0 stops time from adding up.
        ticks = (long)(ticks * this.timeScale);
      }

      elapsedTicks  += ticks;
      lastTickCount = currentTickCount;
    }

    static Timer()
    {
      long  num = TimeSpan.TicksPerSecond;
      long  denom = Stopwatch.Frequency;
      MathHelper.Reduce(ref num, ref denom);
      freqNum = num;
      freqDenom = denom;
    }
  }

  public class DeltaTimer : Timer
  {
    TimeSpan  lastElapsed;

    public static new DeltaTimer StartNew()
    {
      return new DeltaTimer { Enabled = true };
    }

    /// <summary>
    /// Declared with new, so a call through a Timer reference runs only base.Reset and leaves
    /// lastElapsed unchanged.
    /// </summary>
    public new void Reset()
    {
      base.Reset();
      lastElapsed = this.Elapsed;
    }

    /// <summary>
    /// If Elapsed is 1.5 s and the previous reading was 1.2 s, this returns 0.3 s and stores 1.5 s.
    /// </summary>
    public TimeSpan GetDelta()
    {
      TimeSpan  e = this.Elapsed;
      TimeSpan  delta = e - lastElapsed;
      lastElapsed = e;

      return delta;
    }
  }

  public class TimeStepper
  {
    TimeSpan    stepSize;
    TimeSpan    rolloverTime = TimeSpan.Zero;

    public TimeStepper(TimeSpan stepSize)
    {
      if (stepSize <= TimeSpan.Zero)
      {
        throw new ArgumentOutOfRangeException("stepSize");
      }

      this.stepSize = stepSize;
    }

    public TimeSpan StepSize
    {
      get { return stepSize; }
      set
      {
        if (value <= TimeSpan.Zero)
        {
          throw new ArgumentOutOfRangeException("StepSize");
        }
        stepSize = value;
      }
    }

    public void AddTime(TimeSpan time)
    {
      if (time < TimeSpan.Zero)
      {
        throw new ArgumentOutOfRangeException("time");
      }
      this.rolloverTime += time;
    }

    /// <summary>
    /// Takes one step only if at least stepSize is stored; call it in a loop to run each due step.
    /// </summary>
    public Boolean TryConsumeStep()
    {
      if (this.rolloverTime < stepSize)
      {
        return false;
      }

      this.rolloverTime -= stepSize;
      return true;
    }

    public int ConsumeSteps()
    {
      // With 35 ms stored and 10 ms steps, this returns 3 and leaves 5 ms. The checked cast throws
      // OverflowException above Int32.MaxValue.
      long  steps = (this.rolloverTime.Ticks / stepSize.Ticks);

      this.rolloverTime -= new TimeSpan(steps * stepSize.Ticks);

      return checked((int)steps);
    }

    public void Reset()
    {
      this.rolloverTime = TimeSpan.Zero;
    }
  }

  /// <summary>
  /// Created through Start. A default Clock is disabled and has scale 0. Being a struct, each copy
  /// keeps its own elapsed total.
  /// </summary>
  public struct Clock
  {
    public static Clock Start(Time initialDrivingTime)
    {
      return new Clock {
        lastUpdateTime = initialDrivingTime,
        timeScale      = 1.0f,
        isEnabled = true
      };
    }

    Time      lastUpdateTime;
    TimeSpan  currentElapsed;
    float     timeScale;
    bool      isEnabled;

    public Boolean Enabled { get { return isEnabled; } }
    public void Pause()    { isEnabled = false; }
    /// <summary>
    /// Resume resets lastUpdateTime so that the span spent paused is not counted.
    /// </summary>
    public void Resume(Time drivingTime) { this.lastUpdateTime = drivingTime; isEnabled = true; }

    public float TimeScale
    {
      get { return timeScale; }
      set
      {
        if (value < 0)
        {
          throw new ArgumentOutOfRangeException("TimeScale");
        }
        timeScale = value;
      }
    }

    public TimeSpan Elapsed { get { return currentElapsed; } }

    public void Reset()                 { currentElapsed = new TimeSpan(); }

    public void Update(Time drivingTime)
    {
      // A driving time earlier than the last one is ignored and does not move lastUpdateTime.
      if (!isEnabled || drivingTime < lastUpdateTime)
      {
        return;
      }

      TimeSpan delta = drivingTime - lastUpdateTime;
      if (timeScale != 1.0f)
      {
        delta = new TimeSpan((long)(delta.Ticks * timeScale));
      }

      currentElapsed     += delta;
      lastUpdateTime = drivingTime;
    }
  }
}
