/*
 * Sends chat-bot messages: each button press turns into a value array that goes through the tasker
 * queue to asyncSend, which delivers it via sendOrSubscribe. Applying configuration checks the
 * access token and default chat in validate, links the bot, picks a default chat, and only then
 * builds the button actions and may queue a startup ("subscribe") message. That startup message
 * travels through the same queue. It is retried on a timer up to 60 times and is also queued again
 * after any successful button send. The saved MULTI value keeps a suggested chat tied to the bot
 * that found it.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SOLNOTEC.SDK.Telegram
{
  public class Extension : CPLLCSDKExtension
  {
    private CPLLCSDKDeviceButtonList buttons;
    private SOLNOTECTelegram tel;
    private PCQueue<string[]> tasker;

    private string accessToken = string.Empty;
    private string defaultChat = string.Empty;
    /// <summary>
    /// Token and chat of the last full link; validate skips relinking while this matches and the
    /// bot is still linked.
    /// </summary>
    private string linkedDetails = string.Empty;
    private readonly object subscribeLock = new object();
    /// <summary>
    /// Pending startup message, recognised in asyncSend by reference; set to null once delivered.
    /// </summary>
    private string[] subscribeRequest;
    /// <summary>
    /// True while the startup message sits in tasker or is being sent, so it is never queued twice.
    /// </summary>
    private bool subscribeInFlight;
    /// <summary>
    /// Set on the first successful apply, so the startup message is prepared at most once per
    /// instance.
    /// </summary>
    private bool subscribeOn;
    private SOLNOTECTimer subscribeRetry;
    private int subscribeRetries;

    // constructor

    public Extension(DriverControllerCreationArgs args, DriverImplementationResources resources)
      : base(args, resources, makedev(), makesettings(), SOLNOTECStrings.DEVICENAME)
    {
      try
      {
        onConsole?.Invoke(string.Format(SOLNOTECStrings.EXT_STARTUP_MDT, SOLNOTECStrings.DEVICENAME, isTesting));

        tel = new SOLNOTECTelegram();
        tel.onConsole = isTesting ? toConsole : null;
        tel.onException = this.onException;
        tel.onError = this.toLowLevel;

        tasker = new PCQueue<string[]>(SOLNOTECStrings.DEVICENAME, ThreadPriority.Normal, 100);
        tasker.onDequeued = this.asyncSend;
        tasker.onException = onException;

        buttons = new CPLLCSDKDeviceButtonList(this, (SOLNOTECListButtonsDevice)Device, SOLNOTECStrings.BUTTONS, 10);
        buttons.onConsole = toConsole;
        buttons.onException = onException;
        buttons.Parameters = SOLNOTECStrings.BUTTON_PARAMETERS;
        buttons.Example = SOLNOTECStrings.BUTTON_EXAMPLE;
        buttons.addAttributes = addAttributes;
        buttons.onButtonPressed = buttonPressed;

        // Buttons define their attributes and apply configuration through this class's
        // ApplyConfigurationItems.
        buttons.establishAttributes(this.ApplyConfigurationItems);
        buttons.establishProperties();
        buttons.Link();
      }
      catch (Exception err)
      {
        onException(SOLNOTECStrings.CONSTRUCTOR, err);
      }
    }
    public override void Dispose()
    {
      onConsole?.Invoke(SOLNOTECStrings.DISPOSING);
      // The retry timer is disposed before the queue it enqueues into. The startup message is
      // dropped with it, so a failed send that finishes now schedules no new timer.
      lock (subscribeLock)
      {
        subscribeRequest = null;
        subscribeRetry?.Dispose();
      }
      tasker?.Dispose();
      tel?.Dispose();
      buttons?.Dispose();
      base.Dispose();
    }
    public override void debuggingChanged(bool on)
    {
      onConsole?.Invoke(string.Format(SOLNOTECStrings.DEBUGGING_CHANGED, SOLNOTECStrings.DEVICENAME, on));
      if (tel != null)
        tel.onConsole = on ? toConsole : null;
    }
    private static SOLNOTECListButtonsDevice makedev()
    {
      return new SOLNOTECListButtonsDevice() { Name = SOLNOTECStrings.DEVICENAME, URL = SOLNOTECStrings.TELEGRAM_URL };
    }
    private static CPLLCSDKDeviceSettings makesettings()
    {
      return new CPLLCSDKDeviceSettings()
      {
        isExtension = true,
        licenseKey = "",
        licenseBundle = "",
        isDevice = false,
        useSaveState = false,
        coverType = "eyelash",
        uiTitle = "Telegram Message",
        iconClose = "\u2709",
        promptScreen = true,
        promptClick = false,
        promptFields = false,
        promptPin = true,
        promptAuto = false,
        promptFeedback = false,
        promptTileOnly = false,
        promptPolling = false,
        promptIcons = true,
        defClick = false,
        defFeedback = false,
        defHome = false,
        defRoom = true,
        defTileOnly = false,
      };
    }

    private void addAttributes()
    {
      onConsole?.Invoke(SOLNOTECStrings.ADDING_ATTRIBUTES);
      nd.addString(SCALAR.ACCESSTOKEN, SOLNOTECStrings.SCALAR.ACCESSTOKEN.LABEL, SOLNOTECStrings.SCALAR.ACCESSTOKEN.PROMPT, string.Empty, true, false);
      nd.addString(SCALAR.DEFAULTCHAT, SOLNOTECStrings.SCALAR.DEFAULTCHAT.LABEL, SOLNOTECStrings.SCALAR.DEFAULTCHAT.PROMPT, string.Empty, false, false);
      nd.addBoolean(BOOLEAN.SUBSCRIBE, SOLNOTECStrings.BOOLEAN.SUBSCRIBE.LABEL, SOLNOTECStrings.BOOLEAN.SUBSCRIBE.PROMPT, false, false, false);
      // The three startup-message fields are labelled with button parameters 2 to 4.
      // subscribeUpdates places them at the identifier, message and quiet positions that
      // sendOrSubscribe reads.
      nd.addParameters(PARAMETERS.SUBSCRIBE, SOLNOTECStrings.PARAMETERS.SUBSCRIBE.LABEL, new string[] { SOLNOTECStrings.BUTTON_PARAMETERS[2], SOLNOTECStrings.BUTTON_PARAMETERS[3], SOLNOTECStrings.BUTTON_PARAMETERS[4] }, SOLNOTECStrings.PARAMETERS.SUBSCRIBE.PROMPT, string.Empty, false);
      // Holds the remembered chat suggestion that suggested parses as owner, colon, chat.
      nd.addSaved<string>(SOLNOTECStrings.SAVED.MULTI, string.Empty);
    }
    private void buttonPressed(int button)
    {
      onConsole?.Invoke(string.Format(SOLNOTECStrings.BUTTON_PRESSED, SOLNOTECStrings.DEVICENAME, button));
      // When the queue refuses the values, the press is only logged and the message is dropped.
      if (!tasker.TryEnqueue(buttons.getValues(button)))
        onConsole?.Invoke(string.Format(SOLNOTECStrings.DEQUEUE_FAILED, SOLNOTECStrings.DEVICENAME, button));
    }

    /// <summary>
    /// Runs on the tasker thread. The in-flight flag is cleared only after sending, and a delivered
    /// startup message is forgotten under the same lock, so a retry meanwhile can't queue a second
    /// copy. A failed one schedules a retry. A successful ordinary send re-queues any startup
    /// message still pending.
    /// </summary>
    private void asyncSend(string[] values)
    {
      onConsole?.Invoke(SOLNOTECStrings.ASYNC_SEND + values[0]);
      var isSubscribeRequest = values == subscribeRequest;
      var result = sendOrSubscribe(values);

      if (isSubscribeRequest)
      {
        lock (subscribeLock)
        {
          subscribeInFlight = false;
          if (result)
            subscribeRequest = null;
        }
      }
      if (isSubscribeRequest && result)
        return;
      if (isSubscribeRequest)
        retrySubscribe();
      else if (result && subscribeRequest != null)
        sendSubscribe();
    }

    /// <summary>
    /// Array layout: 0 title, 2 identifier, 3 message (title when empty), 4 quiet flag, 5 chat
    /// (default chat when empty); missing entries read as empty. For example,
    /// {"Door","","","","",""} with defaultChat "123" composes text from "" and "Door" and sends it
    /// to "123". With no chat at all it returns false and sends nothing.
    /// </summary>
    private bool sendOrSubscribe(string[] values)
    {
      onConsole?.Invoke(SOLNOTECStrings.ASYNC_SEND + string.Join(SOLNOTECStrings.COMMA_S, values));
      var title = valueAt(values, 0);
      var identifier = valueAt(values, 2);
      var message = valueAt(values, 3);
      var chat = valueAt(values, 5);
      if (chat.Length == 0)
        chat = defaultChat;

      if (chat.Length == 0)
      {
        onConsole?.Invoke(SOLNOTECStrings.ASYNC_SEND + title + SOLNOTECStrings.ASYNC_SEND_DESTINATION);
        return false;
      }
      var text = SOLNOTECTelegram.Compose(identifier, message.Length > 0 ? message : title);
      var quiet = SOLNOTECTelegram.ParseSilent(valueAt(values, 4));
      var sent = tel.Send(chat, text, true, quiet, 0);

      // the chat was migrated: send again to the new chat id
      var migrated = sent != null ? 0 : tel.LastError?.migrate_to_chat_id ?? 0;
      // migrated is 0 when the send succeeded or the error carried no new chat id; otherwise the
      // message is sent once more to that id.
      if (migrated != 0)
      {
        var id = migrated.ToString();
        onConsole?.Invoke(SOLNOTECStrings.ASYNC_SEND + title + SOLNOTECStrings.ASYNC_SEND_MIGRATED + chat + SOLNOTECStrings.ASYNC_SEND_TOID + id);
        // The default chat follows the move only when the failed chat was the default. The saved
        // suggestion is rewritten only when no chat is configured.
        if (chat == defaultChat)
        {
          defaultChat = id;
          if ((nd.getString(SCALAR.DEFAULTCHAT) ?? string.Empty).Trim().Length == 0)
            suggest(tel.Bot?.id ?? 0, id);
        }
        sent = tel.Send(id, text, true, quiet, 0);
      }
      onConsole?.Invoke(SOLNOTECStrings.ASYNC_SEND + title + SOLNOTECStrings.ASYNC_SEND_RESULT + (sent != null ? string.Format(SOLNOTECStrings.ASYNC_SEND_ID, sent.message_id) : SOLNOTECStrings.ASYNC_SEND_ERROR + tel.LastError?.text));
      return sent != null;
    }
    /// <summary>
    /// Any call after the first returns at once, even if the first found the option off.
    /// </summary>
    private void subscribeUpdates()
    {
      onConsole?.Invoke(string.Format(SOLNOTECStrings.SUBSCRIBE, SOLNOTECStrings.DEVICENAME, subscribeOn));
      if (subscribeOn)
        return;

      subscribeOn = true;

      var enabled = nd.getBool(BOOLEAN.SUBSCRIBE);
      if (!enabled)
        return;

      var parameters = nd.getParameters(PARAMETERS.SUBSCRIBE, 3);
      var title = parameters[0].Length > 0 ? parameters[0] : SOLNOTECStrings.SUBSCRIBE_TITLE;
      var message = parameters[1].Length > 0 ? parameters[1] : SOLNOTECStrings.SUBSCRIBE_MESSAGE;
      // Index 0 marks a heartbeat for logging, and index 5 is empty so the default chat is used.
      subscribeRequest = new string[] { SOLNOTECStrings.BUTTON_HEARTBEAT, string.Empty, title, message, parameters[2], string.Empty };
      sendSubscribe();
    }
    private void sendSubscribe()
    {
      onConsole?.Invoke(SOLNOTECStrings.SEND_SUBSCRIBE);
      lock (subscribeLock)
      {
        if (subscribeRequest == null || subscribeInFlight)
          return;

        // In-flight is set only if the queue accepted the request.
        subscribeInFlight = tasker.TryEnqueue(subscribeRequest);
      }
    }

    /// <summary>
    /// Each failure replaces the timer with one that calls sendSubscribe. The count is never reset,
    /// so after 60 failures no more retries are scheduled; none is after Dispose drops the request.
    /// </summary>
    private void retrySubscribe()
    {
      onConsole?.Invoke(string.Format(SOLNOTECStrings.RETRY_SUBSCRIBE, SOLNOTECStrings.DEVICENAME, subscribeRetries));

      subscribeRetry?.Dispose();
      if (++subscribeRetries > 60)
        return;

      lock (subscribeLock)
        if (subscribeRequest != null)
          subscribeRetry = new SOLNOTECTimer(sendSubscribe, 60, false, false);
    }

    /// <summary>
    /// Returns an empty string for an index past the end or a null entry, and trims the rest.
    /// </summary>
    private static string valueAt(string[] values, int i)
    {
      if (i >= values.Length)
        return string.Empty;
      return (values[i] ?? string.Empty).Trim();
    }
    /// <summary>
    /// validate runs only when the base step found no errors. Buttons, events, initialization and
    /// the startup message follow only if validate added none. Exceptions are reported, and the
    /// errors collected so far are still returned.
    /// </summary>
    protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
    {
      try
      {
        onConsole?.Invoke(string.Format(SOLNOTECStrings.ACI_STARTUP_MDSL, SOLNOTECStrings.DEVICENAME, action, stepId));

        if (stepId == UIJoinsHiding.STEPID_SCREENING)
          return null;

        _ = base.ApplyConfigurationItems(action, stepId, values);

        if (eDict.Count == 0)
          validate();

        if (eDict.Count == 0)
        {
          buttons.RetrieveAttributes();
          buttons.establishActions();
          buttons.establishEvents();
          buttons.handleInitialization();

          RaiseDefinitionChangedEvent();
          onEnd();

          subscribeUpdates();

          onConsole?.Invoke(SOLNOTECStrings.EXT_SUCCESSFUL_MDSL);
        }
      }
      catch (Exception err)
      {
        onException(SOLNOTECStrings.CONFIGURATION_MDSL, err);
      }
      return handleApplyConfigurationItemsReturn();
    }
    /// <summary>
    /// Validates the token, then any configured chat. checkLogin false marks the token invalid.
    /// null defers the token and falls back to the saved suggestion of any bot, which also happens
    /// when Link fails. After a successful link the configured chat is used, or findChats supplies
    /// one. linkedDetails is recorded only once a chat is known, so the next apply tries again
    /// otherwise.
    /// </summary>
    private void validate()
    {
      onConsole?.Invoke(SOLNOTECStrings.VALIDATING);

      accessToken = (nd.getString(SCALAR.ACCESSTOKEN) ?? string.Empty).Trim();
      var chat = (nd.getString(SCALAR.DEFAULTCHAT) ?? string.Empty).Trim();

      if (!SOLNOTECTelegram.IsValidToken(accessToken))
      {
        invalidToken();
        return;
      }

      if (chat.Length > 0 && !SOLNOTECTelegram.IsValidChat(chat))
      {
        complain(SCALAR.DEFAULTCHAT, SOLNOTECStrings.ERR_DEFAULTCHAT);
        return;
      }

      var details = accessToken + SOLNOTECStrings.KEYDELIMITER + chat;

      if (details == linkedDetails && tel.isLinked)
        return;

      var probe = tel.checkLogin(accessToken);
      if (probe == false)
      {
        invalidToken();
        return;
      }

      if (probe == null || !tel.Link(accessToken))
      {
        if (probe == null)
          tel.Defer(accessToken);
        onConsole?.Invoke(SOLNOTECStrings.SUBSCRIBING);
        // suggested(0) accepts a saved chat whatever bot saved it.
        defaultChat = chat.Length > 0 ? chat : suggested(0);
        return;
      }

      defaultChat = chat.Length > 0 ? chat : findChats();
      if (defaultChat.Length == 0)
        return;
      linkedDetails = details; // fully linked
    }
    /// <summary>
    /// Resolves the chat id used when none is configured.  A previously suggested id is reused
    /// for the bot; otherwise the bot's chats are consulted, and only a single one is adopted.
    /// </summary>
    private string findChats()
    {
      onConsole?.Invoke(SOLNOTECStrings.FIND_CHATS);

      var key = tel.Bot?.id ?? 0;
      var remembered = suggested(key);
      if (remembered.Length > 0)
        return remembered;

      var chats = tel.FindChats();
      if (chats == null)
      {
        complain(SCALAR.DEFAULTCHAT, SOLNOTECStrings.ERR_FAILED + tel.LastError?.text + SOLNOTECStrings.ERR_FIND_CHATS);
        return string.Empty;
      }
      // Exactly one chat is adopted and remembered for this bot.
      if (chats.Count == 1)
      {
        var id = chats[0].id.ToString();
        onConsole?.Invoke(SOLNOTECStrings.FOLLOWING_CHATS + id + SOLNOTECStrings.POINT + chats[0].name);
        suggest(key, id);
        return id;
      }
      if (chats.Count == 0)
      {
        complain(SCALAR.DEFAULTCHAT, SOLNOTECStrings.ERR_FIND_NONE + tel.Bot?.username + SOLNOTECStrings.ERR_FIND_NONE_TEXT);
        return string.Empty;
      }
      // a default chat can not be decided
      var list = string.Join(SOLNOTECStrings.COMMA_S, chats.Take(5).Select(found => found.id + SOLNOTECStrings.COLON + found.name));
      complain(SCALAR.DEFAULTCHAT, SOLNOTECStrings.ERR_FIND_MANY + list);
      return string.Empty;
    }
    // a default chat id suggested by a previous probe, keyed by the bot that issued it
    private string suggested(long key)
    {
      onConsole?.Invoke(string.Format(SOLNOTECStrings.SUGGESTED_D, SOLNOTECStrings.DEVICENAME, key));

      var details = nd.getSaved<string>(SOLNOTECStrings.SAVED.MULTI, string.Empty) ?? string.Empty;
      // mark <= 0 covers both a missing colon and an empty owner, giving "". For example, saved
      // "555:-100" with key 555 gives "-100"; key 777 gives "".
      var mark = details.IndexOf(':');
      if (mark <= 0)
        return string.Empty;

      var owner = details.Substring(0, mark);
      var isOwner = key == 0 || (owner == "0") || (owner == key.ToString());
      if (!isOwner)
        return string.Empty;

      return details.Substring(mark + 1);
    }
    // records the chat id together with the own bot it is valid for
    private void suggest(long key, string value)
    {
      onConsole?.Invoke(string.Format(SOLNOTECStrings.SUGGEST, SOLNOTECStrings.DEVICENAME, key, value));
      nd.storeSaved<string>(SOLNOTECStrings.SAVED.MULTI, string.Format(SOLNOTECStrings.SAVED.MULTIPATTERN, key, value), null);
    }
    /// <summary>
    /// Only the first complaint per field is kept.
    /// </summary>
    private void complain(string tag, string text)
    {
      onConsole?.Invoke(SOLNOTECStrings.COMPLAINT + tag + SOLNOTECStrings.COMPLAINT_VALUE + text);
      if (eDict.ContainsKey(tag))
        return;

      eDict.Add(tag, text);
    }
    public override void onInitialize()
    {
      onConsole?.Invoke(SOLNOTECStrings.INITIALIZING);
      buttons.updateUIInitialize();
    }
    public override void onUpdate()
    {
      onConsole?.Invoke(SOLNOTECStrings.UPDATING);
      buttons.updateUI();
    }
    /// <summary>
    /// Receives the bot client's low-level error text.
    /// </summary>
    private void toLowLevel(string text)
    {
      onConsole?.Invoke(SOLNOTECStrings.EXT_LOW_LEVEL + text);
    }
  }
}
