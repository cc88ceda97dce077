/*
 * Does the host's part for the Telegram driver with the stand-in runtime in stubs/: creates it
 * with the host's debug setting on, applies the configuration given on the command line through
 * its configuration controller, presses the buttons given after --press, waits for the queue and
 * disposes it. Usage:
 *   TOKEN CHAT ["title;identifier;message;quiet;chat" ...] [--press N ...]
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Telegram;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

if (args.Length < 2)
{
  Console.WriteLine("usage: TOKEN CHAT [\"title;identifier;message;quiet;chat\" ...] [--press N ...]");
  return 2;
}
var split = Array.IndexOf(args, "--press");
var buttons = args.Skip(2).Take((split < 0 ? args.Length : split) - 2).ToArray();
var presses = split < 0 ? new int[0] : args.Skip(split + 1).Select(int.Parse).ToArray();

var resources = new DriverImplementationResources();
resources.InitLogger.DebugEnabled = true;
var driver = new Extension(new DriverControllerCreationArgs(), resources);

var values = new Dictionary<string, DriverEntityValue?>
{
  [SCALAR.ACCESSTOKEN] = new DriverEntityValue(args[0]),
  [SCALAR.DEFAULTCHAT] = new DriverEntityValue(args[1]),
};
for (var i = 0; i < buttons.Length; i++)
{
  // The button's values stand at 0 title, 2 identifier, 3 message, 4 quiet and 5 chat.
  var fields = buttons[i].Split(';');
  values[SOLNOTECStrings.BUTTONS + (i + 1)] = new DriverEntityValue(new[] { fields[0], string.Empty }.Concat(fields.Skip(1)).ToArray());
}
var errors = driver.ConfigurationController.ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, string.Empty, values);
Console.WriteLine(errors.Count == 0 ? "== configuration accepted" : "== configuration refused: " + string.Join("; ", errors.Select(e => e.Key + ": " + e.Value)));

driver.onUpdate();
Console.WriteLine("== buttons: " + string.Join(", ", driver.UI[0].Titles.Where(t => t.Length > 0)));
foreach (var n in presses)
{
  Console.WriteLine("== pressing button " + n);
  driver.UI[0].press(n);
}
Thread.Sleep(2000);
driver.Dispose();
return errors.Count == 0 ? 0 : 1;
