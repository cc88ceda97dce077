/*
 * Runs the driver's shared plumbing: it sets up the debug switch and licensing, filters
 * configuration results, and schedules reconnect ("link") work either on a backing-off polling
 * timer or on a background queue. All scheduling state is guarded by refreshLock. refreshStamp is
 * a generation counter that stopTimer, and any key change in linkInBackground, increments, so
 * timer callbacks and queued items from an older generation quit without running. A derived class
 * calls linkAgain after a failed link or linkInBackground for queued work, and linkDone once
 * linked. Dispose stops scheduling for good.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Host
{
  public class CPLLCSDKExtension : CPLLCSDKExtensionBase
  {
    private LicenseKey _license;
    private SOLNOTECDebugSwitch _debugSwitch;
    private bool _isLicenseManager = false;
    private bool _useNativePools = false;
    private bool _firstTime = true;
    private bool _firstApply;
    private readonly object refreshLock = new object();

    private Thread refresher;
    /// <summary>
    /// Generation counter; a timer callback captures it when scheduled and runs only if it still
    /// matches.
    /// </summary>
    private int refreshStamp;

    private SOLNOTECPolling refreshTimer;
    private PCQueue<Tuple<string, Action>> refresherQueue;

    /// <summary>
    /// Generation under which the thread in refresher started its current link; compared with
    /// refreshStamp to spot a link that became stale while running.
    /// </summary>
    private int timerStamp;
    /// <summary>
    /// Set only by stopTimer(true); once true, linkAgain and linkInBackground schedule nothing.
    /// </summary>
    private volatile bool timerStop = false;

    /// <summary>
    /// Key of the latest background link; queued items with any other key are skipped.
    /// </summary>
    private volatile string queueKey;

    // constructor
    protected CPLLCSDKExtension(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, string module)
      : base(args, resources, SOLNOTECStrings.UNKNOWN)
    {
      // SOLNOTECPolling.ambient is set before anything else; Dispose hands it back through
      // SOLNOTECPolling.release(this).
      SOLNOTECPolling.ambient = this;
      try
      {
        Entity = this;
        Base = this;

        Device = device;
        Settings = settings;
        _module = module;

        // nativePools always returns false, so useNativePools stays false.
        setNativePools(nativePools(args));

        debuggingKind(new SOLNOTECDebugSwitch(Assembly.GetExecutingAssembly(), module, CPLLCIO.isTesting()));
        onConsole = this.toLog;
        isTesting = debugging().isOn;
        Settings.isTesting = isTesting;

        // Properties UI is removed when the settings declare no UI.
        if (!Settings.hasUi)
          removePropertiesUI();

        onConsole?.Invoke(string.Format(SOLNOTECStrings.TESTINGPATTERN, isTesting));

        establishLicense(); // license before debugger
        establishDebugging();
      }
      catch (Exception err)
      {
        // Construction errors are reported and not rethrown, so the object may be only partly set
        // up.
        onException(SOLNOTECStrings.CONSTRUCTOR, err);
      }
    }
    internal LicenseKey licenseKind() { return _license; }
    internal void licenseKind(LicenseKey value) { _license = value; }
    internal SOLNOTECDebugSwitch debugging() { return _debugSwitch; }
    internal void debuggingKind(SOLNOTECDebugSwitch value) { _debugSwitch = value; }
    internal SOLNOTECLogger logging() { return debugging().Logger; }
    public bool isLicenseManager
    {
      get { return _isLicenseManager; }
    }
    private void setLicenseManager(bool value) { _isLicenseManager = value; }
    public bool useNativePools
    {
      get { return _useNativePools; }
    }
    private void setNativePools(bool value) { _useNativePools = value; }


    /// <summary>
    /// stopTimer(true) sets timerStop, so no link can be scheduled after disposal, and also stops
    /// the background queue.
    /// </summary>
    public override void Dispose()
    {
      onConsole?.Invoke(SOLNOTECStrings.DISPOSING_EXTENSION);
      licenseKind()?.Dispose();
      debugging()?.Dispose();
      stopTimer(true);
      SOLNOTECPolling.release(this);
      base.Dispose();
    }

    /// <summary>
    /// Schedules link on the shared polling timer. The timer is created on the first call with
    /// backoffMaximum 900 and started with 60, and Failed is called on every request. The callback
    /// replaces any earlier one and captures the current stamp. For example, with stamp 3 captured,
    /// a linkDone that raises refreshStamp to 4 makes the callback return without calling link.
    /// </summary>
    protected void linkAgain(Action link)
    {
      onConsole?.Invoke(SOLNOTECStrings.LINKING_AGAIN);

      lock (refreshLock)
      {
        if (timerStop)
          return;

        // A link that is still running on the refresher thread but belongs to an old generation
        // cannot reschedule itself.
        if (refresher == Thread.CurrentThread)
          if (timerStamp != refreshStamp)
          {
            onConsole?.Invoke(SOLNOTECStrings.QUEUED_LINK_AGAIN);
            return;
          }

        var stamp = refreshStamp;
        var isTimerMissing = refreshTimer == null;
        if (isTimerMissing)
        {
          refreshTimer = new SOLNOTECPolling();
          refreshTimer.scope = this;
          refreshTimer.onException = this.onException;
          refreshTimer.backoffMaximum = 900;
        }

        refreshTimer.onTimedout = () =>
        {
          onConsole?.Invoke(string.Format(SOLNOTECStrings.INVOKING_REFRESHER, stamp));
          lock (refreshLock)
          {
            if (timerStop || stamp != refreshStamp)
              return;

            refresher = Thread.CurrentThread;
            timerStamp = stamp;
          }

          try
          {
            link?.Invoke();
          }
          finally
          {
            lock (refreshLock) // separate scope from above
              if (refresher == Thread.CurrentThread)
                refresher = null;
          }
        };
        if (isTimerMissing)
          refreshTimer.Start(60);

        refreshTimer.Failed();
      }
    }
    /// <summary>
    /// Drops the timer and advances the generation without setting timerStop, so a later linkAgain
    /// can build a fresh timer.
    /// </summary>
    protected void linkDone()
    {
      onConsole?.Invoke(SOLNOTECStrings.LINK_DONE);
      stopTimer(false);
    }
    /// <summary>
    /// The timer and queue are taken out under the lock but disposed after it is released. Passing
    /// false keeps the queue and leaves scheduling open.
    /// </summary>
    private void stopTimer(bool stopIt)
    {
      onConsole?.Invoke(string.Format(SOLNOTECStrings.STOPPING_TIMER, stopIt));
      SOLNOTECPolling timerToDispose = null;
      PCQueue<Tuple<string, Action>> queueToDispose = null;
      lock (refreshLock)
      {
        if (stopIt)
          timerStop = true;

        refreshStamp++;
        // When a running link calls this itself, its own stamp moves forward too. A linkAgain it
        // makes afterwards is therefore not treated as stale.
        if (refresher == Thread.CurrentThread)
          timerStamp = refreshStamp;

        timerToDispose = refreshTimer;
        refreshTimer = null;

        if (stopIt)
        {
          queueToDispose = refresherQueue;
          refresherQueue = null;
        }
      }
      timerToDispose?.Dispose();
      queueToDispose?.Stop(false);
    }

    protected string linkedKey
    {
      get { return queueKey; }
    }
    /// <summary>
    /// Queues link under key. A new key advances the generation and discards the polling timer, so
    /// only the newest key's work runs. The queue is created lazily, and an item the queue refuses
    /// is only logged.
    /// </summary>
    protected void linkInBackground(string key, Action link)
    {
      onConsole?.Invoke(SOLNOTECStrings.BACKGROUND_LINK_K + key);
      SOLNOTECPolling timerToDispose = null;
      lock (refreshLock)
      {
        if (timerStop)
          return;

        if (refresher == Thread.CurrentThread)
          if (timerStamp != refreshStamp)
          {
            onConsole?.Invoke(SOLNOTECStrings.BACKGROUND_LINK_K + key + SOLNOTECStrings.BACKGROUND_LINK_QUEUED);
            return;
          }

        if (key != queueKey)
        {
          refreshStamp++;
          if (refresher == Thread.CurrentThread)
            timerStamp = refreshStamp;

          timerToDispose = refreshTimer;
          refreshTimer = null;
        }
        queueKey = key;
        if (refresherQueue == null)
        {
          // ambient is pointed at this extension only while the queue is created, then restored.
          var savedAmbient = SOLNOTECPolling.ambient;
          try
          {
            SOLNOTECPolling.ambient = this;
            refresherQueue = new PCQueue<Tuple<string, Action>>(_module + SOLNOTECStrings.REFRESHER_QUEUE, ThreadPriority.Normal, 100);
            refresherQueue.onDequeued = signalRefresher;
            refresherQueue.onException = this.onException;
          }
          finally
          {
            SOLNOTECPolling.ambient = savedAmbient;
          }
        }
        if (!refresherQueue.TryEnqueue(Tuple.Create(key, link)))
          onConsole?.Invoke(SOLNOTECStrings.BACKGROUND_LINK_K + key + SOLNOTECStrings.BACKGROUND_LINK_REFUSED);
      }
      timerToDispose?.Dispose();
    }
    /// <summary>
    /// Runs on the queue thread. Suppose keys "a" then "b" are queued: when "a" is dequeued,
    /// queueKey is already "b", so "a" is skipped.
    /// </summary>
    private void signalRefresher(string key, Action link)
    {
      onConsole?.Invoke(SOLNOTECStrings.SIGNALLING_REFRESHER + key);
      lock (refreshLock)
      {
        if (timerStop || key != queueKey)
        {
          onConsole?.Invoke(SOLNOTECStrings.SIGNALLING_REFRESHER + key + SOLNOTECStrings.QUEUED_KEY + queueKey);
          return;
        }

        refresher = Thread.CurrentThread;
        timerStamp = refreshStamp;
      }

      try
      {
        link?.Invoke();
      }
      finally
      {
        lock (refreshLock)
        {
          // refresher is cleared only if this thread still owns it.
          if (refresher == Thread.CurrentThread)
            refresher = null;
        }
      }
    }

    protected void establishDebugging()
    {
      onConsole?.Invoke(SOLNOTECStrings.ESTABLISHING_DEBUGGING);
      debugging().onException = onException;
      debugging().onConsole = isTesting ? toConsole : null;
      debugging().onChanged = onDebuggingChanged;
      debugging().alsoOn = debuggingOn;
      debugging().Start();
    }
    /// <summary>
    /// The incoming value is ignored; the switch's own isOn is read instead and copied to isTesting
    /// and the settings.
    /// </summary>
    private void onDebuggingChanged(bool status)
    {
      status = debugging().isOn;
      isTesting = status;
      Settings.isTesting = status;
      debugging().onConsole = status ? toConsole : null;

      onConsole?.Invoke(string.Format(SOLNOTECStrings.DEBUGGER_CHANGED, status, nd != null));
      if (nd != null)
        nd.onConsole = status ? toConsole : null;

      debuggingChanged(status);

    }

    public virtual void debuggingChanged(bool on) { }

    /// <summary>
    /// The license-manager assembly counts as licensed without a key. Any other assembly builds a
    /// LicenseKey from the settings and listens for changes through licensed.
    /// </summary>
    protected void establishLicense()
    {
      var scope = Assembly.GetExecutingAssembly().GetName().Name;
      setLicenseManager(scope == SOLNOTECStrings.LICENSE_ASSEMBLY);

      onConsole?.Invoke(string.Format(SOLNOTECStrings.ESTABLISHING_LICENSE, scope, isLicenseManager));
      if (isLicenseManager)
      {
        isLicensed = true; // simulate valid license
        return;
      }

      licenseKind(new LicenseKey(Assembly.GetExecutingAssembly(), 7200));
      licenseKind().setID(Settings.licenseKey);
      licenseKind().setBundle(Settings.licenseBundle);
      isLicensed = licenseKind().isLicensed;
      licenseKind().onLicensed = licensed;
    }

    public override void onEnd(bool reset)
    {
      onConsole?.Invoke(string.Format(SOLNOTECStrings.ON_EXTENSION_END, reset, isLicensed));
      base.onEnd(reset);
      // Reports an expiry whenever configuration ends while unlicensed.
      if (!isLicensed)
        onLicenseExpired();
    }
    protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
    {
      onConsole?.Invoke(string.Format(SOLNOTECStrings.CIE_ACTION_STEPID, action, stepId));

      // _firstApply is true only on the first Apply. Any step other than Continue or screening
      // ends the "first" phase.
      _firstApply = _firstTime && action == DataDrivenConfigurationController.ApplyConfigurationAction.Apply;
      if (action != DataDrivenConfigurationController.ApplyConfigurationAction.Continue
        && stepId != UIJoinsHiding.STEPID_SCREENING)
        _firstTime = false;

      // The screening step applies nothing and reports no errors.
      if (stepId == UIJoinsHiding.STEPID_SCREENING)
        return null;

      _ = base.ApplyConfigurationItems(action, stepId, values);

      // The license key is applied only when the base step found no errors. It is re-read from the
      // node only when its attribute changed.
      if (eDict.Count == 0 && !isLicenseManager)
      {
        var hasLicenseKey = Attributes.ContainsKey(SCALAR.LICENSEKEY);
        var licenseKeyChanged = hasLicenseKey && Attributes[SCALAR.LICENSEKEY].Changed;
        if (licenseKeyChanged)
          _licenseKey = nd.getString(SCALAR.LICENSEKEY);
        licenseKind().applyKey(hasLicenseKey, licenseKeyChanged, _licenseKey);
      }

      onConsole?.Invoke(SOLNOTECStrings.CIE_DONE);
      return handleApplyConfigurationItemsReturn();
    }
    protected void establishConfiguration(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
    {
      onConsole?.Invoke(SOLNOTECStrings.ESTABLISHING_CONFIG);
      CPLLCIO.fillIn(nd.Args.Definition.Items);
      ConfigurationController = new DelegateDataDrivenConfigurationController(nd.Args, func);
      nd.ConfigurationController = ConfigurationController;
    }

    public static bool nativePools(DriverControllerCreationArgs args)
    {
      return false;
    }
    /// <summary>
    /// On the first Apply, while a reconnect timer exists, errors equal to KNOWNPATTERN are
    /// dropped. Their keys are gathered first because a dictionary cannot be changed while it is
    /// enumerated.
    /// </summary>
    public ConfigurationItemErrors handleApplyConfigurationItemsReturn()
    {
      onConsole?.Invoke(string.Format(SOLNOTECStrings.CIE_FIRST, _firstApply));
      if (_firstApply)
      {
        var hasTimer = false;
        lock (refreshLock)
        {
          hasTimer = refreshTimer != null;
        }
        if (hasTimer)
        {
          var keys = new List<string>();
          foreach (var item in eDict)
            if (item.Value == UIJoinsHiding.KNOWNPATTERN)
              keys.Add(item.Key);
          foreach (var key in keys)
            eDict.Remove(key);

          if (keys.Count > 0)
            onConsole?.Invoke(SOLNOTECStrings.CIE_SUPPRESSING);
        }
      }
      return base.handleApplyConfigurationItemsReturn();
    }
    /// <summary>
    /// The invalid* helpers log the complaint and let CPLLCIO record it in eDict for the node.
    /// </summary>
    protected void invalidIPAddress()
    {
      onConsole?.Invoke(SOLNOTECStrings.INVALID_IP);
      CPLLCIO.invalidIPAddress(eDict, nd);
    }
    protected void invalidUsernamePassword()
    {
      onConsole?.Invoke(SOLNOTECStrings.INVALID_U_P);
      CPLLCIO.invalidUsernamePassword(eDict, nd);
    }
    protected void invalidToken()
    {
      onConsole?.Invoke(SOLNOTECStrings.INVALID_TK);
      CPLLCIO.invalidToken(eDict, nd);
    }
    protected void invalidURL()
    {
      onConsole?.Invoke(SOLNOTECStrings.INVALID_URL);
      CPLLCIO.invalidURL(eDict, nd);
    }
    private void toLog(string text)
    {
      debugging().Log(text);
    }
    private void signalRefresher(Tuple<string, Action> item)
    {
      signalRefresher(item.Item1, item.Item2);
    }
    /// <summary>
    /// Returns false when Resources or its InitLogger is null.
    /// </summary>
    private bool debuggingOn()
    {
      return Resources?.InitLogger?.DebugEnabled ?? false;
    }
    /// <summary>
    /// Acts only when the key's state differs from isLicensed, then fires exactly one of the
    /// licensed or expired hooks before licenseStateChanged.
    /// </summary>
    private void licensed()
    {
      onConsole?.Invoke(string.Format(SOLNOTECStrings.LICENSED_CHANGED, licenseKind().isLicensed, isLicensed));
      if (isLicensed == licenseKind().isLicensed)
        return;
      isLicensed = licenseKind().isLicensed;
      if (isLicensed)
        onIsLicensed();
      else
        onLicenseExpired();
      licenseStateChanged(isLicensed);
    }
  }
}
