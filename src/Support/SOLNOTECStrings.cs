/*
 * The texts the drivers log and show, and the keys of their configuration attributes. Each format
 * string has as many placeholders as its caller passes.
 */
namespace SOLNOTEC.Support
{
  /// <summary>
  /// Holds only constants, so nothing here runs. Callers format the patterns with string.Format and
  /// join the fragments by concatenation, the same way the tests rebuild them, for example
  /// ASYNC_SEND, then a title, then ASYNC_SEND_RESULT, then ASYNC_SEND_ERROR.
  /// </summary>
  public static class SOLNOTECStrings
  {
    public const string UNKNOWN = "Unknown";
    public const string DEVICENAME = "Telegram";
    public const string TELEGRAM_URL = "https://telegram.org/";
    public const string LICENSE_ASSEMBLY = "SOLNOTEC.LicenseManager";
    public const string CONSTRUCTOR = "Constructor";
    public const string CONFIGURATION_MDSL = "Configuration";
    public const string COMMA_S = ", ";
    public const string COLON = ":";
    public const string POINT = ". ";
    public const string KEYDELIMITER = "|";

    // CPLLCSDKExtension
    public const string TESTINGPATTERN = "Testing {0}";
    public const string DISPOSING_EXTENSION = "Disposing extension";
    public const string LINKING_AGAIN = "Linking again";
    public const string QUEUED_LINK_AGAIN = "Stale link, not scheduled again";
    public const string INVOKING_REFRESHER = "Invoking refresher {0}";
    public const string LINK_DONE = "Link done";
    public const string STOPPING_TIMER = "Stopping timer {0}";
    /// <summary>
    /// These are fragments with their spaces at the joining ends, so a log line reads
    /// BACKGROUND_LINK_K, then what the caller puts between, then one of the two endings. The tests
    /// find the refused ending once a hundred requests for one key are queued at once.
    /// </summary>
    public const string BACKGROUND_LINK_K = "Background link ";
    public const string BACKGROUND_LINK_QUEUED = " is stale, not queued";
    public const string BACKGROUND_LINK_REFUSED = " refused by the queue";
    public const string REFRESHER_QUEUE = " Refresher";
    public const string SIGNALLING_REFRESHER = "Signalling refresher ";
    public const string QUEUED_KEY = " skipped, queued key ";
    public const string ESTABLISHING_DEBUGGING = "Establishing debugging";
    public const string DEBUGGER_CHANGED = "Debugger changed {0}, node {1}";
    public const string ESTABLISHING_LICENSE = "Establishing license {0}, manager {1}";
    public const string LICENSED_CHANGED = "Licensed changed {0}, was {1}";
    public const string ON_EXTENSION_END = "Extension end, reset {0}, licensed {1}";
    public const string CIE_ACTION_STEPID = "Apply configuration {0} step '{1}'";
    public const string CIE_DONE = "Apply configuration done";
    public const string CIE_FIRST = "Configuration result, first apply {0}";
    /// <summary>
    /// Refers to complaints such as UIJoinsHiding.KNOWNPATTERN, which the tests show are dropped on
    /// the first apply only while a reconnect is still pending.
    /// </summary>
    public const string CIE_SUPPRESSING = "Suppressing known complaints on the first apply";
    public const string ESTABLISHING_CONFIG = "Establishing configuration";
    public const string INVALID_IP = "The IP address is not valid";
    public const string INVALID_U_P = "The username or password is not valid";
    public const string INVALID_TK = "The access token is not valid";
    public const string INVALID_URL = "The URL is not valid";

    // Telegram extension
    public const string EXT_STARTUP_MDT = "{0} starting, testing {1}";
    public const string DISPOSING = "Disposing";
    public const string DEBUGGING_CHANGED = "{0} debugging {1}";
    public const string ADDING_ATTRIBUTES = "Adding attributes";
    public const string BUTTONS = "Button";
    /// <summary>
    /// The order of the six comma-separated fields of each attribute from Button1 to Button10. The
    /// tests expect these as the labels of all ten, and BUTTON_EXAMPLE fills them in this order
    /// with the icon left empty.
    /// </summary>
    public static readonly string[] BUTTON_PARAMETERS = { "Title", "Icon", "Identifier", "Message", "Quiet", "Chat" };
    public const string BUTTON_EXAMPLE = "Door bell, , Front door, Someone is at the door, no, -100123";
    /// <summary>
    /// Used as the title of the startup message, so its send is logged as ASYNC_SEND, then this
    /// title, then the startup parameters.
    /// </summary>
    public const string BUTTON_HEARTBEAT = "Heartbeat";
    public const string BUTTON_PRESSED = "{0} button {1} pressed";
    public const string DEQUEUE_FAILED = "{0} button {1} refused by the queue";
    /// <summary>
    /// The fragments from here to ASYNC_SEND_ERROR make up a send's log line. For the title Door,
    /// the tests find ASYNC_SEND, Door and ASYNC_SEND_DESTINATION when no chat is known, or
    /// ASYNC_SEND, Door, ASYNC_SEND_RESULT and ASYNC_SEND_ERROR when the send fails.
    /// </summary>
    public const string ASYNC_SEND = "Send ";
    public const string ASYNC_SEND_DESTINATION = " has no chat to send to";
    public const string ASYNC_SEND_MIGRATED = " chat migrated from ";
    public const string ASYNC_SEND_TOID = " to ";
    public const string ASYNC_SEND_RESULT = " result ";
    public const string ASYNC_SEND_ID = "message {0}";
    public const string ASYNC_SEND_ERROR = "error ";
    public const string SUBSCRIBE = "{0} startup message, prepared {1}";
    public const string SUBSCRIBE_TITLE = "Startup";
    public const string SUBSCRIBE_MESSAGE = "The controller has started";
    public const string SEND_SUBSCRIBE = "Queueing the startup message";
    /// <summary>
    /// {1} is a retry count; the tests wait for the line with 0 after the first good apply that
    /// turns the startup message on.
    /// </summary>
    public const string RETRY_SUBSCRIBE = "{0} startup message retry {1}";
    public const string ACI_STARTUP_MDSL = "{0} apply configuration {1} step '{2}'";
    public const string EXT_SUCCESSFUL_MDSL = "Configuration accepted";
    public const string VALIDATING = "Checking token and chat";
    public const string COMPLAINT = "Complaint ";
    public const string COMPLAINT_VALUE = ": ";
    public const string SUBSCRIBING = "Not linked, the token is kept for the first send";
    public const string ERR_DEFAULTCHAT = "The default chat must be a chat id, such as -100123";
    public const string ERR_FAILED = "Failed: ";
    public const string ERR_FIND_CHATS = ". Enter the default chat.";
    public const string ERR_FIND_NONE = "No chat has written to @";
    public const string ERR_FIND_NONE_TEXT = " yet. Write to the bot, then apply again.";
    public const string ERR_FIND_MANY = "Several chats found, enter one as the default chat: ";
    public const string FIND_CHATS = "Finding chats";
    public const string FOLLOWING_CHATS = "Following chat ";
    public const string SUGGESTED_D = "{0} suggested chat for bot {1}";
    public const string SUGGEST = "{0} suggesting chat for bot {1}: {2}";
    public const string INITIALIZING = "Initializing";
    public const string UPDATING = "Updating";
    public const string EXT_LOW_LEVEL = "Telegram: ";

    /// <summary>
    /// Holds the label and prompt texts under the same names as the key classes below. Inside
    /// SOLNOTECStrings, SCALAR, BOOLEAN and PARAMETERS resolve to these nested classes, so
    /// SCALAR.ACCESSTOKEN written there yields this class rather than the key string.
    /// </summary>
    public static class SCALAR
    {
      public static class ACCESSTOKEN
      {
        public const string LABEL = "Access token";
        public const string PROMPT = "The bot's access token, such as 123456:ABC-DEF";
      }
      public static class DEFAULTCHAT
      {
        public const string LABEL = "Default chat";
        public const string PROMPT = "Chat id the buttons send to; empty to find it";
      }
    }
    public static class BOOLEAN
    {
      public static class SUBSCRIBE
      {
        public const string LABEL = "Startup message";
        public const string PROMPT = "Send a message when the controller starts";
      }
    }
    public static class PARAMETERS
    {
      public static class SUBSCRIBE
      {
        public const string LABEL = "Startup message text";
        public const string PROMPT = "Identifier, message, quiet";
      }
    }
    public static class SAVED
    {
      public const string MULTI = "multi";
      /// <summary>
      /// Two parts joined by a colon. The tests store 555:-100 under MULTI, and a later send then
      /// finds a chat without a configured default.
      /// </summary>
      public const string MULTIPATTERN = "{0}:{1}";
    }
  }

  /// <summary>
  /// Attribute keys, used both in the values an apply receives and in the complaints it returns.
  /// </summary>
  public static class SCALAR
  {
    public const string ACCESSTOKEN = "accessToken";
    public const string DEFAULTCHAT = "defaultChat";
    public const string LICENSEKEY = "licenseKey";
    public const string IPADDRESS = "ipAddress";
    public const string USERNAME = "username";
    public const string URL = "url";
  }

  public static class BOOLEAN
  {
    public const string SUBSCRIBE = "subscribe";
  }

  public static class PARAMETERS
  {
    public const string SUBSCRIBE = "subscribeParameters";
  }

  /// <summary>
  /// The tests show that the screening step returns no complaints and does not end the first apply.
  /// KNOWNPATTERN is dropped on the first apply while a reconnect waits, and kept otherwise.
  /// </summary>
  public static class UIJoinsHiding
  {
    public const string STEPID_SCREENING = "screening";
    public const string KNOWNPATTERN = "The device did not answer yet";
  }
}
