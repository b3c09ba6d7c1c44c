/*
 * Saves settings through the page and checks the config that is sent back.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace TriWord.Tests
{
    /// <summary>The settings screen through the page bridge.</summary>
    [Collection("office")]
    public class PageTests
    {
        readonly Session _s;
        public PageTests(Session s) { _s = s; }

        [Fact]
        public void SettingsSaveTheChangedFieldAndBlankFieldsKeepTheMachineValue()
        {
            var page = new Bridge(_s.Start("Word"));
            // Only model is changed, and proxyUrl is sent blank.
            page.Post(new JObject { ["type"] = "save_config", ["config"] = new JObject { ["model"] = "deepseek-reasoner", ["proxyUrl"] = "" } });
            page.WaitFor("config_saved");
            var cfg = (JObject)page.WaitFor("config")["config"];
            Assert.Equal("deepseek-reasoner", (string)cfg["model"]);
            // The blank field falls back to the machine config that Session wrote, ApiRoot plus
            // /v1.
            Assert.Equal(_s.ApiRoot + "/v1", (string)cfg["proxyUrl"]);
        }
    }
}
