/*
 * A driver's list of buttons. It declares the owner's attributes and one parameters attribute per
 * button (key item + n, n from 1 to number), builds the UI list the user presses, and takes the
 * buttons' values from the configuration only when RetrieveAttributes is called after a good
 * apply. A press on the UI list reaches onButtonPressed; the UI shows each button's title.
 */
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using System;
using System.Linq;

namespace SOLNOTEC.SDK.Device
{
  public class CPLLCSDKDeviceButtonList : IDisposable
  {
    public Action<string> onConsole;
    public Action<string, Exception> onException;
    public Action addAttributes;
    public Action<int> onButtonPressed;
    /// <summary>
    /// The labels of each button's values.
    /// </summary>
    public string[] Parameters = new string[0];
    public string Example = string.Empty;

    protected CPLLCSDKExtensionUIButtonList _list;

    private readonly string item;
    private readonly int number;
    private string[][] values;

    public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
    {
      Owner = owner;
      Device = device;
      this.item = item;
      this.number = number;
      values = new string[number][];
    }

    public ICPLLCOwner Owner { get; }
    public SOLNOTECListButtonsDevice Device { get; }
    public string Name
    {
      get { return Device.Name; }
    }

    public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
    {
      onConsole?.Invoke($"{Name} :: Establishing attributes");
      addAttributes?.Invoke();
      for (var n = 1; n <= number; n++)
        Owner.nd.addParameters(item + n, $"{item} {n}", Parameters, Example, string.Empty, false);
      Owner.nd.ConfigurationController = new DelegateDataDrivenConfigurationController(Owner.nd.Args, func);
    }

    public void establishProperties()
    {
      _list = newList(item, number);
    }

    protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
    {
      onConsole?.Invoke($"{Name} :: Creating List '{item}' of {number} buttons");

      return new CPLLCSDKExtensionUIButtonList(Owner, Device.coverType, item, number);
    }

    /// <summary>
    /// Hands the UI list's presses on to onButtonPressed.
    /// </summary>
    public void Link()
    {
      _list.onPressed = pressed;
    }

    public void RetrieveAttributes()
    {
      onConsole?.Invoke($"{Name} :: Retrieving attributes");
      for (var n = 1; n <= number; n++)
        values[n - 1] = Owner.nd.getParameters(item + n, Parameters.Length);
    }

    public void establishActions()
    {
      onConsole?.Invoke($"{Name} :: Establishing actions");
    }

    public void establishEvents()
    {
      onConsole?.Invoke($"{Name} :: Establishing events");
    }

    public void handleInitialization()
    {
      onConsole?.Invoke($"{Name} :: Initializing");
      updateUIInitialize();
    }

    public void updateUIInitialize()
    {
      updateUI();
    }

    public void updateUI()
    {
      var titles = new string[number];
      for (var n = 1; n <= number; n++)
        titles[n - 1] = getValues(n)[0];
      _list?.update(titles);
    }

    /// <summary>
    /// One value per Parameters label as last retrieved, empty where unset or out of range.
    /// </summary>
    public string[] getValues(int button)
    {
      var found = button >= 1 && button <= number ? values[button - 1] : null;
      return found ?? Enumerable.Repeat(string.Empty, Parameters.Length).ToArray();
    }

    public void Dispose()
    {
      if (_list != null)
        _list.onPressed = null;
    }

    private void pressed(int button)
    {
      try
      {
        onButtonPressed?.Invoke(button);
      }
      catch (Exception err)
      {
        onException?.Invoke(Name, err);
      }
    }
  }
}
