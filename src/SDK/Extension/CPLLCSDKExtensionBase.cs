/*
 * The base every extension driver stands on: it holds the device, settings and node, the
 * configuration attributes and the complaints of the current apply, the UI lists the user sees,
 * and the hooks the host and the licence check call. ApplyConfigurationItems stores the applied
 * values and marks which changed; complaints reach the host as ConfigurationItemErrors.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using System;
using System.Collections;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Extension
{
  /// <summary>
  /// What the button lists need of their owner.
  /// </summary>
  public interface ICPLLCOwner
  {
    CPLLCSDKExtensionNode nd { get; }
    List<CPLLCSDKExtensionUIButtonList> UI { get; }
  }

  public class CPLLCSDKExtensionBase : DriverEntity, ICPLLCOwner, IDisposable
  {
    public DriverEntity Entity { get; protected set; }
    public CPLLCSDKExtensionBase Base { get; protected set; }
    public SOLNOTECBaseDevice Device { get; protected set; }
    public CPLLCSDKDeviceSettings Settings { get; protected set; }
    public DriverImplementationResources Resources { get; }
    public CPLLCSDKExtensionNode nd { get; }
    /// <summary>
    /// The lists the user sees; null once removePropertiesUI took the UI away.
    /// </summary>
    public List<CPLLCSDKExtensionUIButtonList> UI { get; private set; } = new List<CPLLCSDKExtensionUIButtonList>();

    public Action<string> onConsole;
    public bool isTesting;
    public bool isLicensed;

    protected string _module;
    protected string _licenseKey = string.Empty;
    /// <summary>
    /// Field key → complaint of the current apply.
    /// </summary>
    protected readonly Dictionary<string, string> eDict = new Dictionary<string, string>();
    public readonly Dictionary<string, CPLLCSDKExtensionAttribute> Attributes = new Dictionary<string, CPLLCSDKExtensionAttribute>();

    public CPLLCSDKExtensionBase(DriverControllerCreationArgs args, DriverImplementationResources resources, string name)
    {
      Resources = resources;
      _module = name;
      nd = new CPLLCSDKExtensionNode(args, Attributes);
    }

    public DataDrivenConfigurationController ConfigurationController
    {
      get { return nd.ConfigurationController; }
      set { nd.ConfigurationController = value; }
    }

    public void onException(string where, Exception err)
    {
      onConsole?.Invoke($"{_module} :: {where} :: {err.Message}");
    }
    public void toConsole(string text)
    {
      Console.WriteLine(text);
    }
    protected void removePropertiesUI()
    {
      UI = null;
    }

    /// <summary>
    /// Values the host left out keep what they had; a present entry with no value clears it.
    /// </summary>
    protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
    {
      eDict.Clear();
      foreach (var attribute in Attributes)
      {
        if (values == null || !values.TryGetValue(attribute.Key, out var value))
        {
          attribute.Value.Changed = false;
          continue;
        }
        attribute.Value.Changed = !StructuralComparisons.StructuralEqualityComparer.Equals(attribute.Value.Value, value?.Value);
        attribute.Value.Value = value?.Value;
      }
      return handleApplyConfigurationItemsReturn();
    }
    public virtual ConfigurationItemErrors handleApplyConfigurationItemsReturn()
    {
      return new ConfigurationItemErrors(eDict);
    }

    public void onEnd()
    {
      onEnd(false);
    }
    public virtual void onEnd(bool reset) { }

    public virtual void onIsLicensed()
    {
      toConsole($"{_module} :: Licensed");
    }
    public virtual void onLicenseExpired()
    {
      toConsole($"{_module} :: Not licensed");
    }
    public virtual void licenseStateChanged(bool licensed) { }

    public virtual void onInitialize() { }
    public virtual void onUpdate() { }

    public virtual void Dispose() { }
  }
}
