/*
 * Drive the Telegram extension the way a host would: build it from the host's args and resources,
 * apply configuration through its controller, press its UI buttons and read the console the host
 * captures. Sends are expected to end in an error, so the tests check the lines the driver logs,
 * and they wait for those lines. Each test disposes its driver at the end, and the last test
 * checks what still runs after Dispose.
 */
using SOLNOTEC.SDK.Telegram;
using SOLNOTEC.Support;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace SOLNOTEC.Tests
{
  public class ExtensionTests
  {
    private const string Token = "123456:ABC-DEF";
    private const string Button1 = SOLNOTECStrings.BUTTONS + "1";
    /// <summary>
    /// Title, icon, identifier, message and quiet, with no chat, so a press has to use the default
    /// chat.
    /// </summary>
    private static readonly string[] Door = { "Door", "", "Front", "Someone is there", "yes" };

    [Fact]
    public void StartDeclaresTheConfigurationAndKeepsTheUi()
    {
      var host = new Host(false);
      var driver = new Extension(host.Args, host.Resources);

      foreach (var key in new[] { SCALAR.ACCESSTOKEN, SCALAR.DEFAULTCHAT, BOOLEAN.SUBSCRIBE })
        Assert.True(driver.Attributes.ContainsKey(key), key);
      // These are the button fields from identifier to quiet; the startup message takes its title
      // from BUTTON_HEARTBEAT and its chat from the default.
      Assert.Equal(new[] { "Identifier", "Message", "Quiet" }, driver.Attributes[PARAMETERS.SUBSCRIBE].Labels);
      for (var n = 1; n <= 10; n++)
        Assert.Equal(SOLNOTECStrings.BUTTON_PARAMETERS, driver.Attributes[SOLNOTECStrings.BUTTONS + n].Labels);
      Assert.Single(driver.UI);
      driver.Dispose();
    }

    [Fact]
    public void ConfigureComplainsPerFieldAndStartsEachApplyClean()
    {
      var host = new Host(false);
      var driver = new Extension(host.Args, host.Resources);
      var changed = 0;
      driver.DefinitionChanged += () => changed++;

      // The screening step returns null, not an empty set, even for a bad token.
      Assert.Null(Host.Apply(driver, UIJoinsHiding.STEPID_SCREENING, (SCALAR.ACCESSTOKEN, "bad")));
      Assert.Equal(SOLNOTECStrings.INVALID_TK, Host.Apply(driver, "", (SCALAR.ACCESSTOKEN, "bad"))[SCALAR.ACCESSTOKEN]);
      Assert.Equal(SOLNOTECStrings.ERR_DEFAULTCHAT, Host.Apply(driver, "", (SCALAR.ACCESSTOKEN, Token), (SCALAR.DEFAULTCHAT, "@chat"))[SCALAR.DEFAULTCHAT]);
      // Neither failed apply raised DefinitionChanged, and the titles stay unset until an apply
      // succeeds.
      Assert.Equal(0, changed);
      Assert.Null(driver.UI[0].Titles[0]);

      // Empty although no token is given here: the bad token's complaint from the earlier apply
      // does not carry into this one.
      Assert.Empty(Host.Apply(driver, "", (SCALAR.DEFAULTCHAT, "-100"), (Button1, Door)));
      Assert.Equal(1, changed);
      Assert.Equal("Door", driver.UI[0].Titles[0]);
      driver.Dispose();
    }

    [Fact]
    public void PressQueuesTheButtonsMessageToSend()
    {
      var host = new Host(true);
      var driver = new Extension(host.Args, host.Resources);
      Host.Apply(driver, "", (SCALAR.ACCESSTOKEN, Token), (SCALAR.DEFAULTCHAT, "-100"), (Button1, Door));

      // Buttons are counted from 1, so this presses Button1.
      driver.UI[0].press(1);
      // The five configured fields follow, joined with commas, and then the empty chat slot.
      Assert.True(host.WaitFor(SOLNOTECStrings.ASYNC_SEND + "Door, , Front, Someone is there, yes, "));
      Assert.True(host.WaitFor(SOLNOTECStrings.ASYNC_SEND + "Door" + SOLNOTECStrings.ASYNC_SEND_RESULT + SOLNOTECStrings.ASYNC_SEND_ERROR));
      Assert.Contains(SOLNOTECStrings.EXT_LOW_LEVEL, host.Printed);
      driver.Dispose();
    }

    [Fact]
    public void DefaultChatIsTheConfiguredElseTheRememberedOne()
    {
      var host = new Host(true);
      var driver = new Extension(host.Args, host.Resources);
      // There is no default chat and none remembered yet, so the send has no destination.
      Host.Apply(driver, "", (SCALAR.ACCESSTOKEN, Token), (Button1, Door));
      driver.UI[0].press(1);
      Assert.True(host.WaitFor(SOLNOTECStrings.ASYNC_SEND + "Door" + SOLNOTECStrings.ASYNC_SEND_DESTINATION));

      // Remembering a chat is enough: after the next apply the press sends without the destination
      // complaint.
      driver.nd.storeSaved(SOLNOTECStrings.SAVED.MULTI, "555:-100", null);
      Host.Apply(driver, "", (SCALAR.ACCESSTOKEN, Token));
      host.Clear();
      driver.UI[0].press(1);
      Assert.True(host.WaitFor(SOLNOTECStrings.ASYNC_SEND + "Door" + SOLNOTECStrings.ASYNC_SEND_RESULT));
      Assert.DoesNotContain(SOLNOTECStrings.ASYNC_SEND_DESTINATION, host.Printed);
      driver.Dispose();
    }

    [Fact]
    public void StartupMessageIsQueuedOnceAfterTheFirstGoodApplyAndRetried()
    {
      var host = new Host(true);
      var driver = new Extension(host.Args, host.Resources);
      Host.Apply(driver, "", (SCALAR.ACCESSTOKEN, Token), (SCALAR.DEFAULTCHAT, "-100"), (BOOLEAN.SUBSCRIBE, true), (PARAMETERS.SUBSCRIBE, new[] { "Boot", "", "" }));
      // Retry 0 shows that the startup message was queued, and the next assertion checks its
      // logged fields.
      Assert.True(host.WaitFor(string.Format(SOLNOTECStrings.RETRY_SUBSCRIBE, SOLNOTECStrings.DEVICENAME, 0)));
      Assert.Contains(SOLNOTECStrings.ASYNC_SEND + SOLNOTECStrings.BUTTON_HEARTBEAT + ", , Boot, " + SOLNOTECStrings.SUBSCRIBE_MESSAGE + ", , ", host.Printed);

      Host.Apply(driver, "", (SCALAR.ACCESSTOKEN, Token));
      // Gives a second startup message time to be logged, in case the later good apply queued one.
      // Exactly one must appear.
      Thread.Sleep(200);
      Assert.Single(Regex.Matches(host.Printed, SOLNOTECStrings.ASYNC_SEND + SOLNOTECStrings.BUTTON_HEARTBEAT + ","));
      driver.Dispose();
    }

    [Fact]
    public void HostDebugSettingTurnsTheConsoleOnAndOff()
    {
      var host = new Host(false);
      var driver = new Extension(host.Args, host.Resources);
      var pressed = string.Format(SOLNOTECStrings.BUTTON_PRESSED, SOLNOTECStrings.DEVICENAME, 1);
      driver.UI[0].press(1);
      Assert.DoesNotContain(pressed, host.Printed);

      host.Resources.InitLogger.DebugEnabled = true;
      // The driver reads the host's setting on its own schedule, so the test waits for isTesting
      // to follow it.
      Assert.True(Host.WaitFor(() => driver.isTesting));
      driver.UI[0].press(1);
      Assert.Contains(pressed, host.Printed);

      host.Resources.InitLogger.DebugEnabled = false;
      Assert.True(Host.WaitFor(() => !driver.isTesting));
      host.Clear();
      driver.UI[0].press(1);
      Assert.DoesNotContain(pressed, host.Printed);
      driver.Dispose();
    }

    [Fact]
    public void EveryEndOfConfigurationReportsTheMissingLicence()
    {
      var host = new Host(false);
      var driver = new Extension(host.Args, host.Resources);
      Host.Apply(driver, "", (SCALAR.ACCESSTOKEN, Token), (SCALAR.DEFAULTCHAT, "-100"));
      Host.Apply(driver, "", (SCALAR.ACCESSTOKEN, "bad"));
      Host.Apply(driver, "", (SCALAR.ACCESSTOKEN, Token));
      // Three applies give two lines: the test expects one for each apply with a good token and
      // none for the bad one.
      Assert.Equal(2, Regex.Matches(host.Printed, SOLNOTECStrings.DEVICENAME + " :: Not licensed").Count);
      Assert.False(driver.isLicensed);
      driver.Dispose();
    }

    [Fact]
    public void UpdateRefreshesTheTitles()
    {
      var host = new Host(false);
      var driver = new Extension(host.Args, host.Resources);
      Host.Apply(driver, "", (SCALAR.ACCESSTOKEN, Token), (SCALAR.DEFAULTCHAT, "-100"), (Button1, Door));
      // Blanks all ten titles, so onUpdate has to rebuild them: button 1 from its configuration,
      // and button 2 as empty.
      driver.UI[0].update(new string[10]);
      driver.onUpdate();
      Assert.Equal("Door", driver.UI[0].Titles[0]);
      Assert.Equal("", driver.UI[0].Titles[1]);
      driver.Dispose();
    }

    [Fact]
    public void DisposeStopsPressesAndTheDebugSwitch()
    {
      var host = new Host(true);
      var driver = new Extension(host.Args, host.Resources);
      Host.Apply(driver, "", (SCALAR.ACCESSTOKEN, Token), (SCALAR.DEFAULTCHAT, "-100"), (Button1, Door));
      driver.Dispose();
      host.Clear();
      driver.UI[0].press(1);
      // The switch reads the host's setting every second while it runs.
      host.Resources.InitLogger.DebugEnabled = false;
      Thread.Sleep(1500);
      // isTesting stays true although the setting was turned off, so the switch no longer reads
      // it, and the press prints nothing.
      Assert.True(driver.isTesting);
      Assert.Equal("", host.Printed);
    }
  }
}
