/*
 * Checks two ways the chat loop stops and offers to continue: the tool round limit and a model
 * stream that stalls. The Portal serves model answers only while these tests run.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DeepSeekAgent;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TriWord.Tests
{
    /// <summary>The branches the chat loop rests on: the round limit and a stalled stream (behind the licence check).</summary>
    [Collection("office")]
    public class LoopTests : System.IDisposable
    {
        readonly Session _s;
        /// <summary>
        /// xUnit builds the class anew for each test, so the constructor turns model serving on and
        /// Dispose turns it off again for the other tests.
        /// </summary>
        public LoopTests(Session s) { _s = s; _s.Portal.ServeModel = true; }
        public void Dispose() { _s.Portal.ServeModel = false; }

        [Fact]
        public void RoundLimitAndStalledStreamOfferContinue()
        {
            var host = _s.Start("Word");
            var page = new Bridge(host);
            Config.PatchUser("maxToolRounds", "1");
            try
            {
                // With the limit at 1, the needs_continue message quotes that limit.
                page.Post(new JObject { ["type"] = "user_message", ["text"] = "/get_document_outline {}" });
                Assert.Contains("(1)", (string)page.WaitFor("needs_continue")["message"]);
                page.WaitFor(m => (string)m["type"] == "state" && !(bool)m["busy"]);
            }
            finally { Config.PatchUser("maxToolRounds", "60"); }

            // The static idle timeout is saved so that finally can restore it.
            int idle = DeepSeekClient.IdleTimeoutSeconds;
            DeepSeekClient.IdleTimeoutSeconds = 1;
            // Chunks 2.5 s apart against a 1 s idle timeout make the stream count as stalled.
            _s.Portal.ChunkDelayMs = 2500;
            try
            {
                page.Post(new JObject { ["type"] = "user_message", ["text"] = "ответь" });
                Assert.Contains("Продолжить", (string)page.WaitFor("needs_continue", 30)["message"]);
            }
            finally { DeepSeekClient.IdleTimeoutSeconds = idle; _s.Portal.ChunkDelayMs = 30; }
        }
    }
}
