/*
 * Decides whether a driver logs. The switch is on while testing, or while alsoOn says so; Start
 * reads alsoOn at once and then every second, raising onChanged whenever isOn flips. Log passes a
 * line on to onConsole while one is set.
 */
using System;
using System.Reflection;
using System.Threading;

namespace SOLNOTEC.Support
{
  public class SOLNOTECDebugSwitch : IDisposable
  {
    public Action<string, Exception> onException;
    public Action<string> onConsole;
    public Action<bool> onChanged;
    public Func<bool> alsoOn;

    private readonly bool testing;
    private volatile bool on;
    private Timer follower;

    public SOLNOTECDebugSwitch(Assembly assembly, string module, bool testing)
    {
      this.testing = testing;
      on = testing;
    }

    public bool isOn
    {
      get { return on; }
    }

    public SOLNOTECLogger Logger { get; } = new SOLNOTECLogger();

    public void Start()
    {
      follow(null);
      follower = new Timer(follow, null, 1000, 1000);
    }

    public void Log(string text)
    {
      onConsole?.Invoke(text);
    }

    public void Dispose()
    {
      follower?.Dispose();
    }

    private void follow(object state)
    {
      try
      {
        var now = testing || (alsoOn?.Invoke() ?? false);
        if (now == on)
          return;
        on = now;
        onChanged?.Invoke(now);
      }
      catch (Exception err)
      {
        onException?.Invoke(nameof(SOLNOTECDebugSwitch), err);
      }
    }
  }

  public class SOLNOTECLogger
  {
  }
}
