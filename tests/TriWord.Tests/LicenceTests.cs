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
            Assert.NotNull(Licensing.LastRegisterFailure);
            Assert.Equal(409, (int)Licensing.LastRegisterFailure["status"]);
            page.Post(new JObject { ["type"] = "set_token", ["token"] = "short" });
            Assert.Equal("Токен слишком короткий.", (string)page.WaitFor("error")["message"]);
            page.Post(new JObject { ["type"] = "set_token", ["token"] = "personal-token-123" });
            Assert.Equal("expired", (string)page.WaitFor(m => (string)m["type"] == "subscription_state" && (string)m["state"] == "expired")["state"]);
            page.Post(new JObject { ["type"] = "activate_code", ["code"] = "ABCD-1234" });
            Assert.Equal("Код не найден.", (string)page.WaitFor("error")["message"]);
            page.Post(new JObject { ["type"] = "unbind_device", ["id"] = "other" });
            page.WaitFor("subscription_state");
            page.Post(new JObject { ["type"] = "legal_accept" });
            Assert.False((bool)page.WaitFor("config")["legalConsentRequired"]);
        }
    }
}
