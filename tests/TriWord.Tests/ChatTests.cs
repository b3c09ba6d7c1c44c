/*
 * Drives the chat loop through the pane's message bridge while the Portal serves the model. The
 * constructor turns ServeModel on and Dispose turns it off, so other tests in the collection run
 * without it. Each test starts a Word host, posts page messages built by Msg, and waits for host
 * messages until a state message reports not busy. The messages collected on the way are then
 * checked for answers, tool calls, errors and the saved history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TriWord.Tests
{
    /// <summary>The chat loop through the pane, as Connect joins it, against the Portal stand-in behind the licence check.</summary>
    [Collection("office")]
    public class ChatTests : IDisposable
    {
        readonly Session _s;
        public ChatTests(Session s) { _s = s; _s.Portal.ServeModel = true; }
        public void Dispose() { _s.Portal.ServeModel = false; }

        /// <summary>
        /// Builds {"type": type} and adds one string field when a key is given, e.g.
        /// {"type":"user_message","text":"ещё"}.
        /// </summary>
        static JObject Msg(string type, string key = null, string value = null)
        {
            var m = new JObject { ["type"] = type };
            if (key != null) m[key] = value;
            return m;
        }

        [Fact]
        public void MessageGetsStreamedAnswerWithReasoning_EmptyIgnored_SecondWhileBusyRefused()
        {
            var host = _s.Start("Word");
            var page = new Bridge(host);
            page.Post(Msg("user_message", "text", "   "));
            page.Post(Msg("user_message", "text", "Как дела?"));
            // Waiting until the host reports busy makes sure the next message arrives while the
            // first answer is still running.
            page.WaitFor(m => (string)m["type"] == "state" && (bool)m["busy"]);
            page.Post(Msg("user_message", "text", "ещё"));
            var seen = new List<JObject>();
            page.WaitFor(m => (string)m["type"] == "state" && !(bool)m["busy"], 20, seen);
            // The message sent while busy is refused with an error rather than queued.
            Assert.Contains(seen, m => (string)m["type"] == "error" && ((string)m["message"]).StartsWith("Дождитесь"));
            // The answer streams in pieces, so the deltas are joined before searching for the
            // user's text.
            Assert.Contains("Как дела?", string.Concat(seen.Where(m => (string)m["type"] == "assistant_delta").Select(m => (string)m["text"])));
            Assert.Contains(seen, m => (string)m["type"] == "assistant_reasoning");
        }

        [Fact]
        public void ToolRoundChangesTheDocument_AndBadArgumentsGoBackToTheModel()
        {
            var host = _s.Start("Word");
            var page = new Bridge(host);
            // Each line is a slash command naming a tool and its JSON arguments; the third line's
            // arguments are not valid JSON.
            page.Post(Msg("user_message", "text", "/insert_text {\"text\":\"Привет\"}\n/get_document_outline {}\n/apply_style not json"));
            var seen = new List<JObject>();
            page.WaitFor(m => (string)m["type"] == "state" && !(bool)m["busy"], 20, seen);
            var tools = seen.Where(m => (string)m["type"] == "tool").ToList();
            Assert.Equal(new[] { "insert_text", "get_document_outline", "apply_style" }, tools.Select(m => (string)m["name"]));
            // The outline, read after insert_text, already contains the inserted text.
            Assert.Contains("Привет", (string)tools[1]["result"]);
            Assert.Contains("некорректный JSON", (string)tools[2]["result"]);
            // The error about invalid JSON is returned to the model as the tool result, and the
            // model's reply repeats it.
            Assert.Contains("некорректный JSON", string.Concat(seen.Where(m => (string)m["type"] == "assistant_delta").Select(m => (string)m["text"])));
        }

        [Fact]
        public void StopKeepsWhatWasStreamed_ContinueResumes_NewChatClears()
        {
            var host = _s.Start("Word");
            var page = new Bridge(host);
            // A 600 character message gives a long stream, so stop arrives in the middle of the
            // answer.
            page.Post(Msg("user_message", "text", new string('я', 600)));
            page.WaitFor("assistant_delta");
            page.Post(Msg("stop"));
            page.WaitFor(m => (string)m["type"] == "state" && !(bool)m["busy"]);
            // A local function, so each call reads the history afresh.
            JArray history() => Session.History(host);
            var last = history().Last();
            Assert.Equal("assistant", (string)last["role"]);
            Assert.StartsWith("Вы", (string)last["content"]);
            // The assistant message kept after stop holds only the part streamed before stopping,
            // which is shorter than the full answer.
            Assert.True(((string)last["content"]).Length < 600);
            page.Post(Msg("continue"));
            page.WaitFor(m => (string)m["type"] == "state" && !(bool)m["busy"]);
            // Continue adds further messages to the history after the stopped answer.
            Assert.True(history().Count > 3);
            page.Post(Msg("new_chat"));
            page.WaitFor("chat_reset");
            // After chat_reset the history is empty.
            Assert.Empty(history());
        }
    }
}
