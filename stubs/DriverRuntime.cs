/*
 * Stand-in for the controller's driver runtime, which no registry serves: only what the driver
 * calls. The host creates the extension with DriverControllerCreationArgs and
 * DriverImplementationResources, applies configuration through the extension's
 * DataDrivenConfigurationController, and hears DefinitionChanged when the driver raises it.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using System;
using System.Collections.Generic;

namespace Crestron.DeviceDrivers.EntityModel
{
  public class DriverControllerCreationArgs
  {
    public DriverDefinition Definition { get; } = new DriverDefinition();
  }

  public class DriverDefinition
  {
    /// <summary>
    /// Keys of the configuration items the driver's definition declares.
    /// </summary>
    public List<string> Items { get; } = new List<string>();
  }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
  /// <summary>
  /// One configuration value as the host hands it in: a string, a bool or a string array.
  /// </summary>
  public struct DriverEntityValue
  {
    public DriverEntityValue(object value) { Value = value; }
    public object Value { get; }
  }
}

namespace Crestron.DeviceDrivers.SDK
{
  public class DriverImplementationResources
  {
    public DriverLogger InitLogger { get; set; } = new DriverLogger();
  }

  public class DriverLogger
  {
    /// <summary>
    /// The host's own debug-logging setting.
    /// </summary>
    public bool DebugEnabled { get; set; }
  }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
  /// <summary>
  /// The entity the host holds for a driver.
  /// </summary>
  public abstract class DriverEntity
  {
    public event Action DefinitionChanged;
    protected void RaiseDefinitionChangedEvent() { DefinitionChanged?.Invoke(); }
  }

  /// <summary>
  /// Field key → complaint, as an apply returns them.
  /// </summary>
  public class ConfigurationItemErrors : Dictionary<string, string>
  {
    public ConfigurationItemErrors(IDictionary<string, string> errors) : base(errors) { }
  }

  public abstract class DataDrivenConfigurationController
  {
    public enum ApplyConfigurationAction { Apply, Continue }

    public abstract ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
  }

  public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
  {
    public delegate ConfigurationItemErrors ApplyConfigurationItemValuesFunc(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

    private readonly ApplyConfigurationItemValuesFunc func;

    public DelegateDataDrivenConfigurationController(global::Crestron.DeviceDrivers.EntityModel.DriverControllerCreationArgs args, ApplyConfigurationItemValuesFunc func)
    {
      this.func = func;
    }

    public override ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
    {
      return func(action, stepId, values);
    }
  }
}
