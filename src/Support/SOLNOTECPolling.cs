/*
 * Timers for the drivers. SOLNOTECPolling calls onTimedout every interval; each Failed doubles the
 * interval up to backoffMaximum. ambient names the extension that owns the timers being made, and
 * a new polling timer takes it as its scope. SOLNOTECTimer calls its action after the given
 * seconds, once unless it repeats.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
  public class SOLNOTECPolling : IDisposable
  {
    private static object _ambient;
    public static object ambient
    {
      get { return Volatile.Read(ref _ambient); }
      set { Volatile.Write(ref _ambient, value); }
    }
    /// <summary>
    /// Clears ambient only while it still names owner.
    /// </summary>
    public static void release(object owner)
    {
      Interlocked.CompareExchange(ref _ambient, null, owner);
    }

    public object scope = ambient;
    public Action<string, Exception> onException;
    public Action onTimedout;
    public int backoffMaximum;

    private readonly object sync = new object();
    private Timer timer;
    private int interval;

    public void Start(int seconds)
    {
      lock (sync)
      {
        interval = seconds;
        timer = new Timer(timedout, null, interval * 1000, Timeout.Infinite);
      }
    }

    public void Failed()
    {
      lock (sync)
        interval = Math.Min(interval * 2, backoffMaximum);
    }

    public void Dispose()
    {
      lock (sync)
      {
        timer?.Dispose();
        timer = null;
      }
    }

    private void timedout(object state)
    {
      try
      {
        onTimedout?.Invoke();
      }
      catch (Exception err)
      {
        onException?.Invoke(nameof(SOLNOTECPolling), err);
      }
      lock (sync)
        timer?.Change(interval * 1000, Timeout.Infinite);
    }
  }

  public class SOLNOTECTimer : IDisposable
  {
    private readonly Timer timer;

    public SOLNOTECTimer(Action action, int seconds, bool repeat, bool now)
    {
      timer = new Timer(_ => action(), null, now ? 0 : seconds * 1000, repeat ? seconds * 1000 : Timeout.Infinite);
    }

    public void Dispose()
    {
      timer.Dispose();
    }
  }
}
