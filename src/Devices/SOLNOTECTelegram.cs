/*
 * Talks to the Telegram Bot API: checks a token, links the bot, sends messages and lists the chats
 * that have written to it. Link, Send and FindChats each take the sync lock, hand the work to
 * linkNow, sendNow or findChatsNow, and then, outside the lock, report exceptions to onException,
 * any failed result through reportFailure to onError, and a rejected token to onInvalidToken.
 * Defer stages a token so that ensureLinked can link on first use instead of right away. Every
 * request goes through call<T>, which clears LastError, sends a GET or a JSON POST, reads the {
 * ok, result } envelope and either returns the result or records a TelegramError. Static helpers
 * check token and chat shapes and escape and clip text before it is sent.
 */
using SOLNOTEC.Support;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SOLNOTEC.Devices
{
    //----------------------------------------------------------------------
    // Telegram Bot API transport — link, sendMessage and chat discovery.
    //----------------------------------------------------------------------
    public partial class SOLNOTECTelegram : IDisposable
    {
        //------------------------------------------------------------------
        // Telegram Bot API constants
        //------------------------------------------------------------------
        public const string apiServer = "https://api.telegram.org/";
        /// <summary>
        /// Compose uses this as the budget for title plus body.
        /// </summary>
        public const int maxText = 4096;             // Telegram hard limit per sendMessage
        /// <summary>
        /// Compose clips the trimmed title to this many characters before escaping it.
        /// </summary>
        public const int maxTitle = 250;
        public const int maxWait = 10;

        //------------------------------------------------------------------
        // Callbacks
        //------------------------------------------------------------------
        public Action<string, Exception> onException;
        /// <summary>
        /// Receives reportFailure's message built from LastError.text after a failed Link, Send or
        /// FindChats.
        /// </summary>
        public Action<string> onError;
        /// <summary>
        /// Raised only after the lock is released and only when the inner helper reported the token
        /// as invalid; an exception never raises it.
        /// </summary>
        public Action onInvalidToken;                 // token is wrong or revoked

        //------------------------------------------------------------------
        // State
        //------------------------------------------------------------------
        private readonly object sync = new object();

        /// <summary>
        /// Cleared by closeHttp. ensureLinked reuses a connection only when both this is true and a
        /// connection object exists.
        /// </summary>
        private bool linked;
        public bool isLinked
        {
            get => linked;
        }
        private void setLinked(bool b) { linked = b; }

        private TelegramUser bot;
        public TelegramUser Bot
        {
            get => bot;
        }
        private void setBot(TelegramUser b) { bot = b; }

        private TelegramError lastError;
        public TelegramError LastError
        {
            get => lastError;
        }
        private void setLastError(TelegramError b) { lastError = b; }

        private Action<string> console;
        public Action<string> onConsole
        {
            get => getConsole();
            // Also passes the callback to the current connection so its logging follows the
            // change; connect copies the callback into every connection made later.
            set
            {
                setConsole(value);
                SOLNOTECHttp connection = getHttp();
                if (connection != null) { connection.onConsole = value; }
            }
        }
        private Action<string> getConsole() { return console; }
        private void setConsole(Action<string> b) { console = b; }

        private SOLNOTECHttp http;
        private SOLNOTECHttp getHttp() { return http; }
        private void setHttp(SOLNOTECHttp b) { http = b; }

        /// <summary>
        /// Defer stores it already trimmed; it is kept across closeHttp and Dispose.
        /// </summary>
        private string stagedToken = string.Empty;
        private string getStagedToken() { return stagedToken; }
        private void setStagedToken(string b) { stagedToken = b; }

        //------------------------------------------------------------------
        // Deferred link — the token is staged and the real link happens
        // on demand.
        //------------------------------------------------------------------
        private bool tokenStaged;
        /// <summary>
        /// True only when the staged token passed IsValidToken, so ensureLinked never tries to link
        /// with a malformed token.
        /// </summary>
        private bool isTokenStaged() { return tokenStaged; }
        private void setTokenStaged(bool b) { tokenStaged = b; }

        //------------------------------------------------------------------
        // Token and chat id shapes.
        //------------------------------------------------------------------
        private static readonly Regex tokenPattern = new Regex(@"^\d{3,20}:[A-Za-z0-9_-]+$");
        private static readonly Regex chatPattern = new Regex(@"^-?\d+$");

        //------------------------------------------------------------------
        // Dispose
        //------------------------------------------------------------------
        public void Dispose()
        {
            // Logs before the lock so the message appears even while another call is holding the
            // connection. Bot and the staged token are kept; only the connection and linked flag
            // are reset.
            if (onConsole != null) { onConsole(whx(-2134)); }
            lock (sync)
            {
                closeHttp();
            }
        }

        //------------------------------------------------------------------
        // drop the connection
        //------------------------------------------------------------------
        private void closeHttp()
        {
            // Callers must hold sync. With no connection, the null-conditional dispose does
            // nothing and the call just logs and resets the flag.
            if (onConsole != null) { onConsole(whx(-2179)); }
            getHttp()?.Dispose();
            setHttp(null);
            setLinked(false);
        }

        //------------------------------------------------------------------
        // Link — links the bot with the given token.
        //------------------------------------------------------------------
        public bool Link(string token)
        {
            if (onConsole != null) { onConsole(whx(-2200)); }
            // Both flags start false, so an exception inside linkNow yields false with
            // reportFailure run and onInvalidToken not raised.
            bool invalid = false;
            bool ok = false;
            TelegramError failure = null;
            try
            {
                lock (sync)
                {
                    ok = linkNow(token, out invalid);
                    failure = LastError;
                }
            }
            catch (Exception e)
            {
                if (onException != null) { onException(whx(-2200), e); }
            }
            // Runs for any false outcome, including one caused by an exception; reportFailure
            // stays silent when no LastError is recorded.
            if (!ok) { reportFailure(failure); }
            if (invalid && onInvalidToken != null) { onInvalidToken(); }
            return ok;
        }

        public void Defer(string token)
        {
            // Drops the live connection and bot so the next Send or FindChats links again with the
            // new token. Null or whitespace becomes an empty string, which is then not staged; "
            // 123:ab " is stored as "123:ab" and staged.
            if (onConsole != null) { onConsole(whx(-2187)); }
            lock (sync)
            {
                closeHttp();
                setBot(null);
                setStagedToken((token ?? string.Empty).Trim());
                setTokenStaged(IsValidToken(getStagedToken()));
            }
        }

        //------------------------------------------------------------------
        // checkLogin — a getMe probe.
        //   true  – getMe answered successfully
        //   false – the token is malformed or was rejected (401/404)
        //   null  – no verdict: no connection, no answer or an exception
        //------------------------------------------------------------------
        public bool? checkLogin(string token)
        {
            // Leaves the shared state, LastError and the lock untouched, so it can check a
            // candidate token while another token is linked.
            if (onConsole != null) { onConsole(whx(-2131)); }
            if (!IsValidToken(token))
            {
                // A malformed token gets a definite false without any network call.
                return false;
            }
            SOLNOTECHttp connection = null;
            bool? decided = null;
            try
            {
                // Passes 8 as the wait to connect; a failed connection returns null and leaves the
                // verdict null.
                connection = connect(token.Trim(), 8);
                if (connection != null)
                {
                    // Only the outcome matters; the decoded body is discarded.
                    connection.getJSON<object>(whx(-2136), 1);
                    if (connection.Succeeded)
                    {
                        decided = true;
                    }
                    else if (connection.Answered && (connection.Status == 401 || connection.Status == 404))
                    {
                        // Any other answered status, such as 500, is not a verdict on the token
                        // and leaves null.
                        decided = false;
                    }
                }
            }
            catch (Exception e)
            {
                if (onException != null) { onException(whx(-2147), e); }
                // Overrides any verdict reached before the exception, so a throw always yields
                // null.
                decided = null;
            }
            finally { connection?.Dispose(); }
            return decided;
        }

        //------------------------------------------------------------------
        // Send — one sendMessage.
        //------------------------------------------------------------------
        public TelegramMessage Send(string chat, string text,
            bool html = false, bool silent = false, long thread = 0)
        {
            // The console line includes the whole message text as well as the routing options.
            if (onConsole != null) { onConsole(string.Format(whx(-2183), chat, html, silent, thread, text)); }
            TelegramMessage message = null;
            // TelegramSend.toJson leaves out message_thread_id when it is 0, so the default thread
            // sends to the chat itself.
            bool invalid = false;
            TelegramError failure = null;
            try
            {
                lock (sync)
                {
                    message = sendNow(chat, text, html, silent, thread, out invalid);
                    failure = LastError;
                }
            }
            catch (Exception e)
            {
                if (onException != null) { onException(whx(-2149), e); }
            }
            // A null message means failure whether it came from an exception or a failed call.
            if (message == null) { reportFailure(failure); }
            if (invalid && onInvalidToken != null) { onInvalidToken(); }
            return message;
        }

        //------------------------------------------------------------------
        // Discover — the chats that have talked to the bot.
        //------------------------------------------------------------------
        public List<TelegramChat> FindChats()
        {
            if (onConsole != null) { onConsole(whx(-2138)); }
            // Null signals failure and triggers reportFailure; a returned list, even an empty one,
            // does not.
            List<TelegramChat> found = null;
            bool invalid = false;
            TelegramError failure = null;
            try
            {
                lock (sync)
                {
                    found = findChatsNow(out invalid);
                    failure = LastError;
                }
            }
            catch (Exception e)
            {
                if (onException != null) { onException(whx(-2138), e); }
            }
            if (found == null) { reportFailure(failure); }
            if (invalid && onInvalidToken != null) { onInvalidToken(); }
            return found;
        }

        //------------------------------------------------------------------
        // Pure helpers — no object state.
        //------------------------------------------------------------------
        public static bool IsValidToken(string token)
        {
            // Trims before matching, so surrounding spaces are accepted; Defer and checkLogin send
            // the trimmed form.
            if (string.IsNullOrWhiteSpace(token)) { return false; }
            return tokenPattern.IsMatch(token.Trim());
        }

        public static bool IsValidChat(string chat)
        {
            if (string.IsNullOrWhiteSpace(chat)) { return false; }
            // Also trims first, so " -100 " is a valid chat id.
            return chatPattern.IsMatch(chat.Trim());
        }

        /// <summary>
        /// Escapes text for parse_mode=HTML.
        /// </summary>
        public static string Html(string text)
        {
            // Null or empty input gives an empty string, never null; the three Replace calls then
            // run in the order written.
            if (string.IsNullOrEmpty(text)) { return string.Empty; }
            return text.Replace(whx(-2153), whx(-2130))
                       .Replace(whx(-2246), whx(-2292))
                       .Replace(whx(-2277), whx(-2270));
        }

        /// <summary>
        /// Bold title above the message body, both HTML-escaped and clipped to
        /// Telegram's 4096-char sendMessage limit.
        /// </summary>
        public static string Compose(string title, string message)
        {
            // The title is clipped before escaping and the body budget is 4096 minus the title
            // length minus one. A 10-character title with a 5000-character body keeps 4085 body
            // characters. With no title, the body alone is clipped to 4096 and escaped; with no
            // body, only the wrapped title is returned; with neither, the result is empty.
            string head = Clip((title ?? string.Empty).Trim(), maxTitle);
            string body = (message ?? string.Empty).Trim();
            if (head.Length == 0) { return Html(Clip(body, maxText)); }
            if (body.Length == 0) { return whx(-2261) + Html(head) + whx(-2263); }
            return whx(-2261) + Html(head) + whx(-2224) + Html(Clip(body, maxText - head.Length - 1));
        }

        /// <summary>
        /// Whether a command's argument asks for a silent delivery; anything
        /// unrecognized means not silent.
        /// </summary>
        public static bool ParseSilent(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) { return false; }
            // Trims and lowercases with the invariant culture, then compares against seven fixed
            // words; null, whitespace or anything else gives false.
            string t = text.Trim().ToLowerInvariant();
            return t == whx(-2324) || t == whx(-2306) || t == whx(-2269)
                || t == whx(-2316) || t == whx(-2310) || t == whx(-2302) || t == whx(-2283);
        }

        /// <summary>
        /// Cut at a code-point boundary, so a clip can never orphan a UTF-16
        /// surrogate half.
        /// </summary>
        public static string Clip(string s, int max)
        {
            // Null, empty or short strings come back as the same instance. When s is longer than
            // max, max must be at least 1 because s[max - 1] is read.
            if (string.IsNullOrEmpty(s) || s.Length <= max) { return s; }
            // If the last kept character is a high surrogate, cutting one earlier keeps the pair
            // whole; with max 5 and a high surrogate at index 4, four characters are kept.
            int cut = char.IsHighSurrogate(s[max - 1]) ? max - 1 : max;
            return s.Substring(0, cut);
        }

        // a failed call — reports the error it recorded under the lock, which a later call may
        // already have replaced in LastError
        private void reportFailure(TelegramError e)
        {
            if (onConsole != null) { onConsole(whx(-2240)); }
            // onError is skipped when no error was recorded, so a failure without one is only
            // logged.
            if (e != null && onError != null) { onError(whx(-2216) + e.text); }
        }

        //------------------------------------------------------------------
        // connection helpers
        //------------------------------------------------------------------
        private bool isTokenRejected()
        {
            if (onConsole != null) { onConsole(string.Format(whx(-2251), LastError?.error_code)); }
            // Same 401/404 rule that checkLogin uses to decide a token was rejected.
            return LastError != null && (LastError.error_code == 401 || LastError.error_code == 404);
        }

        private SOLNOTECHttp connect(string token, int wait)
        {
            if (onConsole != null) { onConsole(string.Format(whx(-2095), wait)); }
            // The new connection inherits the current console and exception callbacks. On success
            // the caller owns it and must dispose it; on failure it is disposed here and null is
            // returned.
            SOLNOTECHttp made = new SOLNOTECHttp(false, true);
            made.onConsole = onConsole;
            made.onException = onException;
            if (made.Link(whx(-2225) + token + whx(-2226), wait, whx(-2130)))
            {
                return made;
            }
            made.Dispose();
            return null;
        }

        // connect on demand with the staged token
        private bool ensureLinked(out bool invalid)
        {
            // Reuses a live connection first, then tries the staged token, and fails only after
            // both.
            if (onConsole != null) { onConsole(string.Format(whx(-2098), isLinked, isTokenStaged())); }
            invalid = false;
            if (getHttp() != null && isLinked) { return true; }
            // invalid is set only by linkNow; with no staged token it stays false.
            if (isTokenStaged() && linkNow(getStagedToken(), out invalid))
            {
                return true;
            }
            // Keeps any error linkNow recorded and fills in a generic description only when none
            // exists, so reportFailure always has text to report.
            if (LastError == null) { setLastError(new TelegramError { description = whx(-2319) }); }
            return false;
        }

        //------------------------------------------------------------------
        // call — one method call, one fresh response object. GET without a
        // query, otherwise the query is posted as JSON.
        //------------------------------------------------------------------
        private T call<T>(SOLNOTECHttp connection, string method, Dictionary<string, object> query) where T : class
        {
            if (onConsole != null) { onConsole(whx(-2317) + method); }
            // Cleared first so LastError after the call describes only this method.
            setLastError(null);
            string text = (query == null)
                ? connection.getString(method, 1)
                : connection.postString(method, JsonConvert.SerializeObject(query), null, whx(-2130));
            TelegramReply<T> reply = null;
            try
            {
                // Parses only a body whose first non-space text matches whx(-2330); any other body
                // leaves reply null and falls through to the error path.
                if (!string.IsNullOrEmpty(text) && text.TrimStart().StartsWith(whx(-2330)))
                {
                    reply = JsonConvert.DeserializeObject<TelegramReply<T>>(text);
                }
            }
            catch (Exception e)
            {
                // A parse exception is reported and swallowed; reply stays null, so the call is
                // recorded as a failure.
                if (onException != null) { onException(whx(-2317) + method, e); }
            }
            // Success needs both the envelope's ok and a successful transport status; either alone
            // is treated as a failure.
            if (reply != null && reply.ok && connection.Succeeded)
            {
                return reply.result;
            }
            // The error code prefers the envelope's positive code, else the HTTP status. The
            // description prefers the envelope's text, else a status line if the server answered,
            // else the no-answer reason. A 429 carrying parameters retry_after 5 records code 429
            // and retry_after 5; missing parameters give 0.
            setLastError(new TelegramError
            {
                error_code = reply != null && reply.error_code > 0 ? reply.error_code : connection.Status,
                description = reply != null && !string.IsNullOrEmpty(reply.description)
                    ? reply.description
                    : (connection.Answered ? string.Format(whx(-2252), connection.Status) : connection.NoAnswerReason),
                retry_after = (reply != null) ? reply.parameters?.retry_after ?? 0 : 0,
                migrate_to_chat_id = (reply != null) ? reply.parameters?.migrate_to_chat_id ?? 0L : 0L
            });
            if (onConsole != null) { onConsole(whx(-2317) + method + whx(-2140) + LastError.text); }
            return null;
        }
    }

    //----------------------------------------------------------------------
    // sendMessage arguments; optional members are sent only when set.
    //----------------------------------------------------------------------
    public class TelegramSend
    {
        /// <summary>
        /// toJson always sends chat_id and text, even when null, and adds the optional members only
        /// when set.
        /// </summary>
        public string chat_id;
        public string text;
        public string parse_mode;
        public bool disable_notification;
        public long message_thread_id;

        public Dictionary<string, object> toJson()
        {
            Dictionary<string, object> json = new Dictionary<string, object>
            {
                {
                    "chat_id", chat_id
                },
                { "text", text }
            };
            if (!string.IsNullOrEmpty(parse_mode)) { json["parse_mode"] = parse_mode; }
            // A false value is left out rather than sent.
            if (disable_notification) { json["disable_notification"] = true; }
            if (message_thread_id != 0) { json["message_thread_id"] = message_thread_id; }
            return json;
        }
    }

    //----------------------------------------------------------------------
    // Response envelope — every method answers { ok, result, ... }
    //----------------------------------------------------------------------
    public class TelegramReply<T>
    {
        /// <summary>
        /// Failed replies leave result at its default; error_code is 0 when the envelope carries
        /// none.
        /// </summary>
        [JsonProperty("ok")]
        public bool ok;
        [JsonProperty("result")]
        public T result;
        [JsonProperty("error_code")]
        public int error_code;
        [JsonProperty("description")]
        public string description = string.Empty;
        [JsonProperty("parameters")]
        public TelegramParameters parameters;
    }

    public class TelegramParameters
    {
        [JsonProperty("retry_after")]
        public int retry_after;         // HTTP 429 — seconds to wait
        [JsonProperty("migrate_to_chat_id")]
        public long migrate_to_chat_id; // group upgraded to supergroup
    }

    //----------------------------------------------------------------------
    // Error of the last failed call
    //----------------------------------------------------------------------
    public class TelegramError
    {
        /// <summary>
        /// Built only by call&lt;T&gt; and ensureLinked; retry_after and migrate_to_chat_id are 0
        /// when the reply had no parameters.
        /// </summary>
        public int error_code;
        public int retry_after;
        public long migrate_to_chat_id;
        public string description = string.Empty;

        public string text
        {
            get
            {
                // A code of 0 or less gives the description alone, as with the generic error from
                // ensureLinked; otherwise code and description are combined with the whx(-2104)
                // format.
                if (error_code <= 0) { return description; }
                return string.Format(SOLNOTECTelegram.whx(-2104), error_code, description);
            }
        }
    }

    //----------------------------------------------------------------------
    // Bot surface — what getUpdates hands back
    //----------------------------------------------------------------------
    public class TelegramChat
    {
        /// <summary>
        /// Bound to the chat object inside updates and messages; missing text fields stay empty
        /// rather than null.
        /// </summary>
        [JsonProperty("id")]
        public long id;
        [JsonProperty("type")]
        public string type = string.Empty;
        [JsonProperty("title")]
        public string title = string.Empty;
        [JsonProperty("username")]
        public string username = string.Empty;
        [JsonProperty("first_name")]
        public string first_name = string.Empty;
        [JsonProperty("last_name")]
        public string last_name = string.Empty;

        /// <summary>Display name: the title, else the person's name, else the user name, else the id.</summary>
        public string name
        {
            get
            {
                // For example, a chat with no title, no first or last name and only a username
                // returns whx(-2103) followed by the username; with nothing set it returns the id
                // in decimal, such as "-100".
                if (!string.IsNullOrEmpty(title)) { return title; }
                // The joined name is trimmed and used only if anything is left.
                string full = (first_name + SOLNOTECTelegram.whx(-2102) + last_name).Trim();
                if (full.Length > 0) { return full; }
                if (!string.IsNullOrEmpty(username)) { return SOLNOTECTelegram.whx(-2103) + username; }
                return id.ToString();
            }
        }
    }

    public class TelegramUser
    {
        /// <summary>
        /// Bound to Telegram user objects, such as the Bot property and a message's sender.
        /// </summary>
        [JsonProperty("id")]
        public long id;
        [JsonProperty("is_bot")]
        public bool is_bot;
        [JsonProperty("first_name")]
        public string first_name = string.Empty;
        [JsonProperty("last_name")]
        public string last_name = string.Empty;
        [JsonProperty("username")]
        public string username = string.Empty;
    }

    public class TelegramMessage
    {
        [JsonProperty("message_id")]
        public long message_id;
        [JsonProperty("date")]
        public long date;
        [JsonProperty("chat")]
        public TelegramChat chat;
        [JsonProperty("from")]
        public TelegramUser from;
        [JsonProperty("text")]
        public string text = string.Empty;
    }

    public class TelegramStatus
    {
        /// <summary>
        /// Read by TelegramUpdate.removed to tell whether the bot was removed from or blocked in a
        /// chat.
        /// </summary>
        [JsonProperty("status")]
        public string status = string.Empty;
    }

    public class TelegramMember
    {
        [JsonProperty("chat")]
        public TelegramChat chat;
        [JsonProperty("date")]
        public long date;
        [JsonProperty("new_chat_member")]
        public TelegramStatus new_chat_member;
    }

    public class TelegramUpdate
    {
        /// <summary>
        /// Only one of the payload members is normally filled; the others stay null.
        /// </summary>
        [JsonProperty("update_id")]
        public long update_id;
        [JsonProperty("message")]
        public TelegramMessage message;
        [JsonProperty("edited_message")]
        public TelegramMessage edited_message;
        [JsonProperty("channel_post")]
        public TelegramMessage channel_post;
        [JsonProperty("edited_channel_post")]
        public TelegramMessage edited_channel_post;
        [JsonProperty("my_chat_member")]
        public TelegramMember my_chat_member;

        /// <summary>The conversation this update belongs to, whichever update type carries it.</summary>
        public TelegramChat chat
        {
            // Takes the first non-null chat in the order message, edited message, channel post,
            // edited channel post, membership change; null when none carries one.
            get => message?.chat
                ?? edited_message?.chat
                ?? channel_post?.chat
                ?? edited_channel_post?.chat
                ?? my_chat_member?.chat;
        }

        /// <summary>True when the bot was removed or blocked.</summary>
        public bool removed
        {
            get
            {
                // A missing membership payload becomes an empty string, so removed is false unless
                // the status equals one of the two fixed values.
                string s = my_chat_member?.new_chat_member?.status ?? string.Empty;
                return s == SOLNOTECTelegram.whx(-2322) || s == SOLNOTECTelegram.whx(-2320);
            }
        }
    }
}
