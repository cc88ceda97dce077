/*
 * Check the Telegram client with its bot API out of reach: each failing call reports one error
 * through onError and never calls onInvalidToken. The static helpers for token and chat shapes,
 * clipping and composing, and the data classes' JSON and chat choice need no network.
 */
using SOLNOTEC.Devices;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace SOLNOTEC.Tests
{
  public class TelegramClientTests
  {
    [Fact]
    public void ClientReportsEachFailureWhereTheBotApiIsOutOfReach()
    {
      var errors = new List<string>();
      var invalid = 0;
      var tel = new SOLNOTECTelegram { onError = errors.Add, onInvalidToken = () => invalid++ };

      Assert.False(tel.checkLogin("12:ab"));
      // A well-shaped token that cannot be checked gives null, not false.
      Assert.Null(tel.checkLogin(" 123456:ABC-def_1 "));
      Assert.False(tel.Link("123456:ABC"));
      Assert.False(tel.isLinked);

      Assert.Null(tel.Send("-100", "text"));
      Assert.Single(errors);
      Assert.NotEmpty(tel.LastError.text);

      tel.Defer(" 123456:ABC ");
      Assert.Null(tel.Send("-100", "text"));
      Assert.Null(tel.FindChats());
      Assert.Equal(3, errors.Count);
      // Defer keeps the token, so the later Send and FindChats each try, fail and report, making
      // three errors, and none of them counts as an invalid token.
      Assert.Equal(0, invalid);
      tel.Dispose();
    }

    [Fact]
    public void TokenAndChatShapesAndClipping()
    {
      Assert.True(SOLNOTECTelegram.IsValidToken(" 123:ab-_Z "));
      // Two digits before the colon fail where three pass.
      Assert.False(SOLNOTECTelegram.IsValidToken("12:ab"));
      Assert.False(SOLNOTECTelegram.IsValidToken("123:a b"));
      Assert.False(SOLNOTECTelegram.IsValidToken(null));
      Assert.True(SOLNOTECTelegram.IsValidChat(" -100 "));
      Assert.False(SOLNOTECTelegram.IsValidChat("@chat"));

      var text = "abcd\ud83d\ude00";
      // Cutting at 5 would split the surrogate pair, so the whole emoji goes; at 6 the same
      // instance comes back.
      Assert.Equal("abcd", SOLNOTECTelegram.Clip(text, 5));
      Assert.Same(text, SOLNOTECTelegram.Clip(text, 6));

      var composed = SOLNOTECTelegram.Compose(new string('a', 10), new string('b', 5000));
      // The result is capped at 4096 characters: 10 title characters and one joining character
      // leave 4085 for the text.
      Assert.Equal(4085, composed.Count(c => c == 'b'));
      Assert.Equal(4096, SOLNOTECTelegram.Compose(" ", new string('b', 5000)).Length);
      // The title on its own is cut to 250 characters.
      Assert.Equal(250, SOLNOTECTelegram.Compose(new string('a', 300), null).Count(c => c == 'a'));
    }

    [Fact]
    public void DataClassesChooseWhatTheyCarry()
    {
      // Unset fields are left out, so only chat_id and text remain.
      Assert.Equal(new[] { "chat_id", "text" }, new TelegramSend { chat_id = "1" }.toJson().Keys);
      var full = new TelegramSend { chat_id = "1", text = "t", parse_mode = "HTML", disable_notification = true, message_thread_id = 5 }.toJson();
      Assert.Equal(5, full.Count);
      Assert.Equal(true, full["disable_notification"]);

      var group = new TelegramChat { id = -1, title = "Group" };
      var person = new TelegramChat { id = -2 };
      var update = new TelegramUpdate { channel_post = new TelegramMessage { chat = person }, my_chat_member = new TelegramMember { chat = group } };
      // The channel post's chat wins over the member update's chat.
      Assert.Same(person, update.chat);
      Assert.False(update.removed);

      // The joining space of first and last name is a hidden string, so only the order shows here.
      Assert.Equal("Group", group.name);
      person.username = "ann";
      person.last_name = "Lee";
      Assert.EndsWith("Lee", person.name);
      Assert.DoesNotContain("ann", person.name);

      Assert.Equal("text", new TelegramError { description = "text" }.text);
    }
  }
}
