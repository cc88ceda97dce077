/*
 * Exercise the configuration, licensing and scheduling that drivers on CPLLCSDKExtension share,
 * through a small driver that exposes the protected members. Each test builds its own Host and
 * driver, applies values through the host, and checks the complaints returned, the licence state
 * or the order in which background links run. The last test checks an interlocked list built on
 * the driver's device.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.Support;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace SOLNOTEC.Tests
{
  public class HostTests
  {
    /// <summary>
    /// A driver on CPLLCSDKExtension, to call its protected scheduling and complaints. Its apply
    /// complains KNOWNPATTERN while no IP address is configured.
    /// </summary>
    private class Driver : CPLLCSDKExtension
    {
      public Driver(Host host) : base(host.Args, host.Resources, new SOLNOTECListButtonsDevice { Name = "Test" }, new CPLLCSDKDeviceSettings { uiTitle = "Test" }, "Test")
      {
        nd.addString(SCALAR.LICENSEKEY, "", "", string.Empty, false, false);
        nd.addString(SCALAR.IPADDRESS, "", "", string.Empty, false, false);
        establishConfiguration(ApplyConfigurationItems);
      }
      /// <summary>
      /// Runs after the IP check in each apply, so a test can add complaints before the result is
      /// built.
      /// </summary>
      public Action<Driver> complain = _ => { };
      public string licenseKey => _licenseKey;
      public void again(Action link) { linkAgain(link); }
      public void done() { linkDone(); }
      public void background(string key, Action link) { linkInBackground(key, link); }
      /// <summary>
      /// Reports the IP address twice, after the apply has already set KNOWNPATTERN for it. The
      /// test expects KNOWNPATTERN to survive, so only a field's first complaint is kept.
      /// </summary>
      public void invalidAll() { invalidURL(); invalidIPAddress(); invalidUsernamePassword(); invalidToken(); invalidIPAddress(); }
      public Dictionary<string, string> complaints => eDict;

      protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
      {
        // The base result is thrown away, but the base call still stores the licence key, as the
        // licence test shows; handleApplyConfigurationItemsReturn builds the result from eDict.
        _ = base.ApplyConfigurationItems(action, stepId, values);
        if (nd.getString(SCALAR.IPADDRESS) == string.Empty)
          eDict[SCALAR.IPADDRESS] = UIJoinsHiding.KNOWNPATTERN;
        complain(this);
        return handleApplyConfigurationItemsReturn();
      }
    }

    [Fact]
    public void KnownComplaintsAreDroppedOnlyOnTheFirstApplyWhileAReconnectWaits()
    {
      var host = new Host(false);
      var waiting = new Driver(host);
      // linkAgain leaves a reconnect pending, which is what lets the first apply drop the known
      // complaint.
      waiting.again(() => { });
      // The screening step does not end the first apply.
      Host.Apply(waiting, UIJoinsHiding.STEPID_SCREENING);
      // An empty step ends the first apply, so KNOWNPATTERN is dropped; on the second apply it
      // comes back.
      Assert.Empty(Host.Apply(waiting, ""));
      Assert.Single(Host.Apply(waiting, ""));

      var linked = new Driver(host);
      linked.again(() => { });
      // linkDone clears the pending reconnect, so even the first apply keeps the complaint.
      linked.done();
      Assert.Single(Host.Apply(linked, ""));
      waiting.Dispose();
      linked.Dispose();
    }

    [Fact]
    public void ChangedLicenceKeyIsHandedToTheRefusingCheck()
    {
      var host = new Host(false);
      var driver = new Driver(host);
      Host.Apply(driver, "", (SCALAR.LICENSEKEY, "key"), (SCALAR.IPADDRESS, "10.0.0.1"));
      Assert.Equal("key", driver.licenseKey);
      // The key is stored, but the LicenseKey in use refuses every key, so isLicensed stays false.
      Assert.False(driver.isLicensed);
      driver.Dispose();
    }

    [Fact]
    public void InvalidHelpersKeepTheFirstComplaintPerField()
    {
      var host = new Host(false);
      // A null definition item, which the test expects construction to turn into an empty string.
      host.Args.Definition.Items.Add(null);
      var driver = new Driver(host) { complain = d => d.invalidAll() };
      Assert.Equal("", host.Args.Definition.Items[0]);

      var errors = Host.Apply(driver, "");
      Assert.Equal(UIJoinsHiding.KNOWNPATTERN, errors[SCALAR.IPADDRESS]);
      Assert.Equal(SOLNOTECStrings.INVALID_URL, errors[SCALAR.URL]);
      Assert.Equal(SOLNOTECStrings.INVALID_U_P, errors[SCALAR.USERNAME]);
      Assert.Equal(SOLNOTECStrings.INVALID_TK, errors[SCALAR.ACCESSTOKEN]);
      driver.Dispose();
    }

    [Fact]
    public void BackgroundLinksRunInOrderAndSkipStaleKeys()
    {
      var host = new Host(true);
      var driver = new Driver(host);
      var ran = new ConcurrentQueue<string>();
      var started = new ManualResetEventSlim();
      var gate = new ManualResetEventSlim();
      // Link a holds the worker on gate while the others queue behind it, so the test controls
      // what is waiting.
      driver.background("a", () => { started.Set(); gate.Wait(); ran.Enqueue("a"); });
      Assert.True(started.Wait(10000));
      driver.background("b", () => ran.Enqueue("b"));
      driver.background("c", () => throw new InvalidOperationException("boom"));
      driver.background("c", () => ran.Enqueue("c"));
      for (var i = 0; i < 100; i++)
        driver.background("c", () => { });
      Assert.Contains(SOLNOTECStrings.BACKGROUND_LINK_REFUSED, host.Printed);
      gate.Set();

      Assert.True(Host.WaitFor(() => ran.Count == 2));
      // b never records and only the second c does; the throwing c's message is logged, and the
      // worker goes on.
      Assert.Equal(new[] { "a", "c" }, ran);
      Assert.Contains("boom", host.Printed);

      driver.Dispose();
      // After Dispose, a new request runs nothing.
      driver.background("d", () => ran.Enqueue("d"));
      Thread.Sleep(100);
      Assert.Equal(2, ran.Count);
    }

    [Fact]
    public void InterlockedListLightsOneMode()
    {
      var host = new Host(false);
      var driver = new Driver(host);
      var list = new CPLLCSDKDeviceListInterlock(driver, (SOLNOTECListButtonsDevice)driver.Device, "Mode", 3);
      list.setMode("Away");
      // Before establishProperties a mode change is ignored; after it, the last mode set is the
      // current one.
      Assert.Equal("", list.Current);

      list.establishProperties();
      list.setMode("Away");
      list.setMode("Home");
      Assert.Equal("Home", list.Current);
      Assert.Single(driver.UI);
      driver.Dispose();
    }
  }
}
