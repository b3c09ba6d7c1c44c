/*
 * Tests that call the Word tools by name through a registry built by ToolRegistry.ForHost for a
 * Word application from the shared Session fixture. Each test checks the JSON reply and the
 * document's own state. Each test makes its own application and registry, so no document is shared
 * between tests. Session supplies the application, the Run helper and the paths and URLs the tests
 * read and write.
 */
using System.Linq;
using System.IO;
using DeepSeekAgent.Tools;
using Newtonsoft.Json.Linq;
using OfficeHost;
using Xunit;

namespace TriWord.Tests
{
    /// <summary>The Word tools through ToolRegistry.ForHost, as the add-in joins them, on the Word stand-in.</summary>
    [Collection("office")]
    public class WordToolTests
    {
        readonly Session _s;
        public WordToolTests(Session s) { _s = s; }

        /// <summary>
        /// Forwards to Session.Run. The reply is read through its "result", "error" and
        /// "layout_warnings" keys.
        /// </summary>
        static JObject Run(ToolRegistry reg, string tool, object args) { return Session.Run(reg, tool, args); }

        [Fact]
        public void InsertReplaceTableStyleAndOutline()
        {
            var app = _s.NewApp<OfficeHost.Word.Application>("Word");
            var reg = ToolRegistry.ForHost("Word", app);
            Run(reg, "insert_text", new { text = "Отчёт", style = "h1" });
            Run(reg, "insert_text", new { text = "Текст отчёта", style = "normal" });
            Run(reg, "insert_text", new { text = "Начало", location = "start", style = "title" });
            // "Начало" was inserted at the start, so paragraph 2 is now "Отчёт" and this text
            // lands between it and "Текст отчёта".
            Run(reg, "insert_text", new { text = "После заголовка", location = "after_paragraph", paragraph_index = 2 });
            Run(reg, "insert_text", new { text = "Итоги", style = "h2" });
            Run(reg, "insert_text", new { text = "Пункт", style = "bullet" });
            // The match is inside "Текст отчёта", which becomes "Текст доклада". A find with no
            // match reports found = false rather than an error.
            Assert.True((bool)Run(reg, "replace_text", new { find = "отчёта", replace = "доклада" })["result"]["found"]);
            Assert.False((bool)Run(reg, "replace_text", new { find = "нет такого", replace = "x" })["result"]["found"]);
            // The table goes after "Начало". In the outline, each row appears as its cells
            // followed by an empty paragraph, which gives entries 1 to 6.
            Run(reg, "insert_table", new { data = new[] { new[] { "А", "Б" }, new[] { "1", "2" } }, location = "after_paragraph", paragraph_index = 1 });
            // An out-of-range paragraph index comes back under "error" instead of throwing.
            Assert.NotNull(Run(reg, "apply_style", new { paragraph_index = 99, style = "h2" })["error"]);
            var outline = ((JArray)Run(reg, "get_document_outline", new { })["result"]["paragraphs"]).ToObject<JObject[]>();
            Assert.Equal(new[] { "Начало", "А", "Б", "", "1", "2", "", "Отчёт", "После заголовка", "Текст доклада", "Итоги", "Пункт" }, outline.Select(p => (string)p["text"]));
            // The filter skips the six table entries, leaving the six body paragraphs. Text
            // inserted without a style reads back as "Обычный", like "normal".
            Assert.Equal(new[] { "Название", "Заголовок 1", "Обычный", "Обычный", "Заголовок 2", "Маркированный список" }, outline.Where((p, i) => i == 0 || i > 6).Select(p => (string)p["style"]));
            // Describe renders table rows between pipes.
            Assert.Contains("| А | Б |", app.ActiveDocument.Describe());
        }

        [Fact]
        public void LayoutRulesCodeAndDownload()
        {
            var app = _s.NewApp<OfficeHost.Word.Application>("Word");
            var reg = ToolRegistry.ForHost("Word", app);
            app.ActiveDocument.PageSetup.LeftMargin = 20;
            // insert_text also returns layout_warnings, so the margins rule is reported after an
            // edit as well as by check_layout.
            Assert.Contains("[margins]", Run(reg, "insert_text", new { text = "Служебная записка" })["layout_warnings"].ToString());
            Assert.Contains("[margins]", Run(reg, "check_layout", new { })["result"]["problems"].ToString());
            Run(reg, "set_format_rules", new { disable = new[] { "margins" } });
            Assert.DoesNotContain("[margins]", Run(reg, "check_layout", new { })["result"]["problems"].ToString());
            // Restoring "all" brings the disabled margins rule back.
            Run(reg, "set_format_rules", new { restore = new[] { "all" } });
            Assert.Contains("[margins]", Run(reg, "check_layout", new { })["result"]["problems"].ToString());

            Run(reg, "insert_text", new { text = new string('т', 2000) });
            // After the 2000-character paragraph, the page_numbers rule reports until page numbers
            // are added through run_office_code.
            Assert.Contains("[page_numbers]", Run(reg, "check_layout", new { })["result"]["problems"].ToString());
            Run(reg, "run_office_code", new { code = "app.ActiveDocument.Sections(1).Headers(1).PageNumbers.Add(1, 0);" });
            Assert.DoesNotContain("[page_numbers]", Run(reg, "check_layout", new { })["result"]["problems"].ToString());
            Assert.Contains("[align]", Run(reg, "check_layout", new { })["result"]["problems"].ToString());
            // The snippet sees the application as app. Its return value comes back as
            // result.output, here the two paragraphs written so far. The values set on every
            // paragraph clear both the align and the indent rules.
            var code = Run(reg, "run_office_code", new { code = "var d = app.ActiveDocument;\nforeach (var p in d.Paragraphs) { p.Alignment = 3; p.FirstLineIndent = 35.43; }\nreturn d.Paragraphs.Count.ToString();" });
            Assert.Equal("2", (string)code["result"]["output"]);
            var problems = Run(reg, "check_layout", new { })["result"]["problems"].ToString();
            Assert.DoesNotContain("[align]", problems);
            Assert.DoesNotContain("[indent]", problems);
            // An error in the snippet is reported with its line within the snippet, here its
            // second line.
            Assert.Contains("строка 2", (string)Run(reg, "run_office_code", new { code = "var d = 1;\nd.Nope();" })["error"]);

            Directory.CreateDirectory(Path.Combine(_s.PortalData, "update"));
            File.WriteAllText(Path.Combine(_s.PortalData, "update", "pic.txt"), "картинка");
            // The file is written under PortalData/update and fetched from ApiRoot/update. The
            // returned path must hold the same text.
            string path = (string)Run(reg, "download_file", new { url = _s.ApiRoot + "/update/pic.txt" })["result"]["path"];
            Assert.Equal("картинка", File.ReadAllText(path));
        }

        [Fact]
        public void HtmlExportAndImport()
        {
            var app = _s.Connected<OfficeHost.Word.Application>("Word");
            var reg = ToolRegistry.ForHost("Word", app);
            Run(reg, "word_import_table", new { html = "<table><tr><td>Выручка</td><td>100</td></tr></table>" });
            // Describe shows the imported table's cells joined by a space.
            Assert.Contains("Выручка 100", app.ActiveDocument.Describe());
            string file = Path.Combine(Session.Root, "doc.html");
            Run(reg, "word_export", new { file_path = file });
            Assert.Contains("Выручка 100", File.ReadAllText(file));
        }
    }
}
