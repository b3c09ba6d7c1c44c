/*
 * Drives the licence jobs through the page bridge against a Portal server that turns every request
 * down. The tests check what the page is sent, the registration failure Licensing keeps, the log
 * file and the chat history.
 */
using System.Collections.Generic;
using System.Linq;
using DeepSeekAgent;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TriWord.Tests
{
    /// <summary>The licence jobs through the page: the licence server stand-in refuses everything.</summary>
    [Collection("office")]
    public class LicenceTests
    {
        readonly Session _s;
        public LicenceTests(Session s) { _s = s; }

        [Fact]
        public void TokenCodeUnbindAndConsent()
        {
            var host = _s.Start("Word");
            var page = new Bridge(host);
            // The refused registration at start is kept. Its screen may be posted before the page is
            // ready and then dropped (TaskPaneControl.PostToUi), and "recheck" asks nothing without a
            // token, so the kept failure is read, not the screen.
            for (int i = 0; i < 200 && Licensing.LastRegisterFailure == null; i++) System.Threading.Thread.Sleep(100);
            // The loop above allows about 20 seconds, and the kept failure must record the
            // server's HTTP 409.
            Assert.NotNull(Licensing.LastRegisterFailure);
            Assert.Equal(409, (int)Licensing.LastRegisterFailure["status"]);
            // A token that is too short gets an error message on the page.
            page.Post(new JObject { ["type"] = "set_token", ["token"] = "short" });
            Assert.Equal("Токен слишком короткий.", (string)page.WaitFor("error")["message"]);
            // A long enough token is taken, and the refusing server leaves the subscription
            // expired.
            page.Post(new JObject { ["type"] = "set_token", ["token"] = "personal-token-123" });
            Assert.Equal("expired", (string)page.WaitFor(m => (string)m["type"] == "subscription_state" && (string)m["state"] == "expired")["state"]);
            page.Post(new JObject { ["type"] = "activate_code", ["code"] = "ABCD-1234" });
            Assert.Equal("Код не найден.", (string)page.WaitFor("error")["message"]);
            // Unbinding another device fails with 403; the page still gets a fresh
            // subscription_state, and the failure is written to the log file.
            page.Post(new JObject { ["type"] = "unbind_device", ["id"] = "other" });
            page.WaitFor("subscription_state");
            Assert.Contains("Отвязка устройства other: HTTP 403", System.IO.File.ReadAllText(Log.LogPath));
            // Accepting the legal terms clears the consent flag in the config sent back.
            page.Post(new JObject { ["type"] = "legal_accept" });
            Assert.False((bool)page.WaitFor("config")["legalConsentRequired"]);
        }

        [Fact]
        public void ChatWithoutLicenceGetsTheExpiredScreen_EachTime()
        {
            var host = _s.Start("Word");
            var page = new Bridge(host);
            page.Post(new JObject { ["type"] = "ready" });
            // Two rounds show that the expired screen comes with every message, not only the
            // first.
            for (int i = 0; i < 2; i++)
            {
                var seen = new List<JObject>();
                page.Post(new JObject { ["type"] = "user_message", ["text"] = "Привет " + i });
                // Collects every message until the host reports it is no longer busy.
                page.WaitFor(m => (string)m["type"] == "state" && !(bool)m["busy"], 20, seen);
                Assert.Contains(seen, m => (string)m["type"] == "subscription_state" && (string)m["state"] == "expired");
                // A missing licence brings the subscription screen, not an error message.
                Assert.DoesNotContain(seen, m => (string)m["type"] == "error");
            }
            // Both texts stay in the history the pane's ChatController keeps, which is read by
            // reflection.
            Assert.Equal(new[] { "Привет 0", "Привет 1" }, Session.History(host).Where(m => (string)m["role"] == "user").Select(m => (string)m["content"]));
        }
    }
}
