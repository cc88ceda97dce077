/*
 * Does the host's part for the drivers under test with the stand-in runtime in stubs/, and keeps
 * what they print. Tests run one at a time, since the drivers print to the one console.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Extension;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLNOTEC.Tests
{
  internal class Host
  {
    public readonly DriverImplementationResources Resources = new DriverImplementationResources();
    public readonly DriverControllerCreationArgs Args = new DriverControllerCreationArgs();
    /// <summary>
    /// Collects everything the drivers print.
    /// </summary>
    private readonly StringWriter text = new StringWriter();
    private readonly TextWriter output;

    public Host(bool debug)
    {
      Resources.InitLogger.DebugEnabled = debug;
      // Drivers may write from their own threads, so console output goes through a synchronized
      // wrapper. Printed and Clear lock that same wrapper, which its write methods lock on, so a
      // read never meets half a write.
      output = TextWriter.Synchronized(text);
      Console.SetOut(output);
    }

    public string Printed
    {
      get { lock (output) return text.ToString(); }
    }

    public void Clear()
    {
      lock (output) text.GetStringBuilder().Clear();
    }

    public bool WaitFor(string line)
    {
      return WaitFor(() => Printed.Contains(line));
    }

    public static bool WaitFor(Func<bool> condition)
    {
      // Polls every 20 ms for up to ten seconds and returns false on timeout, so the caller's
      // Assert.True reports the failure instead of the wait throwing.
      var until = DateTime.UtcNow.AddSeconds(10);
      while (!condition())
      {
        if (DateTime.UtcNow > until)
          return false;
        Thread.Sleep(20);
      }
      return true;
    }

    public static ConfigurationItemErrors Apply(CPLLCSDKExtensionBase driver, string stepId, params (string key, object value)[] values)
    {
      // Always uses the Apply action and wraps every value, so a null value becomes a wrapped
      // null; a key given twice makes ToDictionary throw.
      return driver.ConfigurationController.ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, stepId,
        values.ToDictionary(v => v.key, v => (DriverEntityValue?)new DriverEntityValue(v.value)));
    }
  }
}
