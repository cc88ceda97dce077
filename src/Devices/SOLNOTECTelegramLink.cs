/*
 * The rest of SOLNOTECTelegram: linking with a token, one sendMessage, and the chats found in
 * getUpdates. Each runs under the sync lock taken by Link, Send or FindChats, and sets invalid
 * when the server rejected the token.
 */
using SOLNOTEC.Support;
using System.Collections.Generic;

namespace SOLNOTEC.Devices
{
    public partial class SOLNOTECTelegram
    {
        //------------------------------------------------------------------
        // Stand-in for the hidden-string table, which is not decoded here:
        // a marker carrying the number, never the text.
        //------------------------------------------------------------------
        internal static string whx(int n)
        {
            return "<whx " + n + ">";
        }

        //------------------------------------------------------------------
        // linkNow — getMe with the token; the connection is kept on success.
        //------------------------------------------------------------------
        private bool linkNow(string token, out bool invalid)
        {
            invalid = false;
            SOLNOTECHttp connection = connect((token ?? string.Empty).Trim(), maxWait);
            TelegramUser me = connection != null ? call<TelegramUser>(connection, "getMe", null) : null;
            if (me == null)
            {
                invalid = isTokenRejected();
                connection?.Dispose();
                return false;
            }
            closeHttp();
            setHttp(connection);
            setBot(me);
            setLinked(true);
            return true;
        }

        //------------------------------------------------------------------
        // sendNow — one sendMessage on the linked connection.
        //------------------------------------------------------------------
        private TelegramMessage sendNow(string chat, string text, bool html, bool silent, long thread, out bool invalid)
        {
            if (!ensureLinked(out invalid)) { return null; }
            TelegramSend send = new TelegramSend
            {
                chat_id = chat,
                text = text,
                parse_mode = html ? "HTML" : null,
                disable_notification = silent,
                message_thread_id = thread
            };
            TelegramMessage message = call<TelegramMessage>(getHttp(), "sendMessage", send.toJson());
            if (message == null) { invalid = isTokenRejected(); }
            return message;
        }

        //------------------------------------------------------------------
        // findChatsNow — the distinct chats in getUpdates, in order of first
        // appearance, less those whose latest update says removed.
        //------------------------------------------------------------------
        private List<TelegramChat> findChatsNow(out bool invalid)
        {
            if (!ensureLinked(out invalid)) { return null; }
            List<TelegramUpdate> updates = call<List<TelegramUpdate>>(getHttp(), "getUpdates", null);
            if (updates == null)
            {
                invalid = isTokenRejected();
                return null;
            }
            List<TelegramChat> found = new List<TelegramChat>();
            Dictionary<long, bool> removed = new Dictionary<long, bool>();
            foreach (TelegramUpdate update in updates)
            {
                TelegramChat chat = update.chat;
                if (chat == null) { continue; }
                if (!removed.ContainsKey(chat.id)) { found.Add(chat); }
                removed[chat.id] = update.removed;
            }
            found.RemoveAll(chat => removed[chat.id]);
            return found;
        }
    }
}
