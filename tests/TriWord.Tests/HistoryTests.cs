/*
 * Checks History.Trim and History.Repair directly on message lists built with two small helpers,
 * without a host or a session.
 */
using System.Linq;
using DeepSeekAgent;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TriWord.Tests
{
    public class HistoryTests
    {
        /// <summary>
        /// Builds a chat message; tool_calls and tool_call_id are added only when given.
        /// </summary>
        static JObject M(string role, string content = "x", JArray calls = null, string id = null)
        {
            var m = new JObject { ["role"] = role, ["content"] = content };
            if (calls != null) m["tool_calls"] = calls;
            if (id != null) m["tool_call_id"] = id;
            return m;
        }
        /// <summary>
        /// One call object per id, typed function, with no function details.
        /// </summary>
        static JArray Calls(params string[] ids) { return new JArray(ids.Select(i => new JObject { ["id"] = i, ["type"] = "function" })); }

        [Fact]
        public void TrimDropsWholeOldTurnsAndKeepsSystemAndLastTurn()
        {
            // Two turns follow the system prompt, and the first user text alone is 500 characters
            // long.
            var h = new JArray(M("system", "s"), M("user", new string('a', 500)), M("assistant", "", Calls("1")), M("tool", "r", null, "1"),
                M("assistant", "ok"), M("user", "b"), M("assistant", "", Calls("2")), M("tool", "r2", null, "2"));
            // A budget of 300 cannot hold the first turn, so that whole turn goes, its call and
            // result included, while the system message and the last turn stay.
            History.Trim(h, 300);
            Assert.Equal(new[] { "system", "user", "assistant", "tool" }, h.Select(m => (string)m["role"]));
            Assert.Equal("2", (string)h[3]["tool_call_id"]);
        }

        [Fact]
        public void RepairAnswersInterruptedCallsDropsOrphansKeepsReasoning()
        {
            var a = M("assistant", "", Calls("1", "2"));
            a["reasoning_content"] = "думаю";
            // A tool message with no matching call comes first, and call 2 of the assistant
            // message never got an answer.
            var h = new JArray(M("system"), M("tool", "orphan", null, "0"), M("user"), a, M("tool", "r1", null, "1"), M("user", "дальше"));
            History.Repair(h);
            // The orphan is gone, and a reply for call 2 is inserted before the next user message.
            Assert.Equal(new[] { "system", "user", "assistant", "tool", "tool", "user" }, h.Select(m => (string)m["role"]));
            Assert.Equal("думаю", (string)h[2]["reasoning_content"]);
            Assert.Equal("2", (string)h[4]["tool_call_id"]);
            // The inserted reply's content reports an error.
            Assert.Contains("error", (string)h[4]["content"]);
        }
    }
}
