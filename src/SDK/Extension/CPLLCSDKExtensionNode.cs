/*
 * The extension's configuration node: it declares the attributes the host asks for, reads their
 * applied values, and keeps the saved values a driver remembers between applies.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Extension
{
  /// <summary>
  /// One configuration item; add sets Value to its default, and the owner's apply later replaces
  /// Value and sets Changed.
  /// </summary>
  public class CPLLCSDKExtensionAttribute
  {
    public string Label;
    public string Prompt;
    /// <summary>
    /// One label per value of a parameters attribute; null for the others.
    /// </summary>
    public string[] Labels;
    public object Value;
    public bool Changed;
  }

  public class CPLLCSDKExtensionNode
  {
    public Action<string> onConsole;
    public DataDrivenConfigurationController ConfigurationController;

    /// <summary>
    /// The same dictionary the owner passes in, so attributes added here and values applied there
    /// are shared.
    /// </summary>
    private readonly Dictionary<string, CPLLCSDKExtensionAttribute> attributes;
    private readonly Dictionary<string, object> saved = new Dictionary<string, object>();

    public CPLLCSDKExtensionNode(DriverControllerCreationArgs args, Dictionary<string, CPLLCSDKExtensionAttribute> attributes)
    {
      Args = args;
      this.attributes = attributes;
    }

    public DriverControllerCreationArgs Args { get; }

    public void addString(string key, string label, string prompt, string value, bool required, bool secret)
    {
      add(key, label, prompt, null, value);
    }
    public void addBoolean(string key, string label, string prompt, bool value, bool required, bool secret)
    {
      add(key, label, prompt, null, value);
    }
    public void addParameters(string key, string label, string[] labels, string prompt, string value, bool required)
    {
      add(key, label, prompt, labels, null);
    }
    public void addSaved<T>(string key, T value)
    {
      // TryAdd keeps the first value for a key; only storeSaved overwrites it.
      saved.TryAdd(key, value);
    }

    public T getSaved<T>(string key, T value)
    {
      // Gives the fallback when the key is missing or holds another type: a stored int read as
      // string returns value.
      return saved.TryGetValue(key, out var found) && found is T typed ? typed : value;
    }
    public void storeSaved<T>(string key, T value, Action stored)
    {
      onConsole?.Invoke($"Node :: Saving '{key}'");
      saved[key] = value;
      stored?.Invoke();
    }

    public string getString(string key)
    {
      return get(key) as string;
    }
    public bool getBool(string key)
    {
      // False for an unset key, a null value or any non-bool value.
      return get(key) is bool value && value;
    }
    /// <summary>
    /// Always count entries; those not given are empty.
    /// </summary>
    public string[] getParameters(string key, int count)
    {
      // A value that is not a string array counts as none. Count 3 with given {"a", null} yields
      // {"a", "", ""}.
      var given = get(key) as string[] ?? new string[0];
      var values = new string[count];
      for (var i = 0; i < count; i++)
        values[i] = i < given.Length ? given[i] ?? string.Empty : string.Empty;
      return values;
    }

    private void add(string key, string label, string prompt, string[] labels, object value)
    {
      onConsole?.Invoke($"Node :: Adding '{key}'");
      // Adding a key twice replaces the whole attribute, dropping its applied Value and Changed
      // flag.
      attributes[key] = new CPLLCSDKExtensionAttribute { Label = label, Prompt = prompt, Labels = labels, Value = value };
    }
    private object get(string key)
    {
      // An undeclared key reads as null, like a declared one with no value.
      return attributes.TryGetValue(key, out var attribute) ? attribute.Value : null;
    }
  }
}
