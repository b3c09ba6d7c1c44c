/*
 * Runs the PowerPoint tools as JSON calls through ToolRegistry.ForHost on an OfficeHost PowerPoint
 * application and checks the presentation directly. The tests cover building slides and reading
 * the outline, each fault check_layout reports, placements that stay inside its limits, and HTML
 * export of slide texts and chart data.
 */
using System.IO;
using System.Linq;
using DeepSeekAgent.Tools;
using Newtonsoft.Json.Linq;
using OfficeHost;
using Xunit;

namespace TriWord.Tests
{
    /// <summary>The PowerPoint tools through ToolRegistry.ForHost, as the add-in joins them, on the PowerPoint stand-in.</summary>
    [Collection("office")]
    public class PowerPointToolTests
    {
        readonly Session _s;
        public PowerPointToolTests(Session s) { _s = s; }

        static JObject Run(ToolRegistry reg, string tool, object args) { return Session.Run(reg, tool, args); }


        [Fact]
        public void SlidesTextTablesNotesAndOutline()
        {
            var app = _s.NewApp<OfficeHost.PowerPoint.Application>("PowerPoint");
            var reg = ToolRegistry.ForHost("PowerPoint", app);
            // The first added slide gets index 1; slide indexes are one-based throughout.
            Assert.Equal(1, (int)Run(reg, "add_slide", new { title = "План", bullets = new[] { "Первый", "Второй" } })["result"]["slide_index"]);
            // title_only has no body, yet the bullets still appear as a second text shape, as the
            // outline shows later.
            Run(reg, "add_slide", new { title = "Пустой", layout = "title_only", bullets = new[] { "В рамке" } });
            Run(reg, "add_slide", new { layout = "blank" });
            Run(reg, "set_slide_text", new { slide_index = 1, target = "body", text = "Один\nДва" });
            // The table goes on slide 2, one of the slides that are kept.
            Run(reg, "add_table_to_slide", new { slide_index = 2, data = new[] { new[] { "Год", "Итог" }, new[] { "2025", "7" } } });
            Run(reg, "set_speaker_notes", new { slide_index = 1, text = "Сказать про план" });
            // Deleting slide 3 leaves two slides; index 9 does not exist and returns an error.
            Run(reg, "delete_slide", new { slide_index = 3 });
            Assert.NotNull(Run(reg, "delete_slide", new { slide_index = 9 })["error"]);

            var outline = Run(reg, "get_presentation_outline", new { })["result"];
            Assert.Equal(2, (int)outline["slide_count"]);
            // The body text's \n comes back as \r, the paragraph separator in slide text.
            Assert.Equal(new[] { "План", "Один\rДва" }, outline["slides"][0]["shapes"].Select(s => (string)s["text"]));
            Assert.Equal(new[] { "Пустой", "В рамке" }, outline["slides"][1]["shapes"].Select(s => (string)s["text"]));
            var pres = app.ActivePresentation;
            // The notes are the first shape on slide 1's notes page.
            Assert.Equal("Сказать про план", pres.Slides.Item(1).NotesPage.Shapes.List[0].TextFrame.TextRange.Text);
            // Describe renders table rows with pipe separators.
            Assert.Contains("| 2025 | 7 |", pres.Describe());
        }

        [Fact]
        public void LayoutCheckFindsEachFault()
        {
            var app = _s.NewApp<OfficeHost.PowerPoint.Application>("PowerPoint");
            var reg = ToolRegistry.ForHost("PowerPoint", app);
            // Forty long bullets overflow the body, which is the [text_fit] fault.
            Run(reg, "add_slide", new { title = "Заголовок", bullets = Enumerable.Repeat("Очень длинная строка текста, которая занимает место", 40).ToArray() });
            var shapes = app.ActivePresentation.Slides.Item(1).Shapes;
            // Moving the title down to 300 gives [slide_title].
            shapes.Title.Top = 300;
            // This box starts at left 900 and runs past the slide's edge, and its 10 pt text is
            // too small.
            var box = shapes.AddTextbox(1, 900, 100, 200, 40);
            box.TextFrame.TextRange.Text = "Сноска";
            box.TextFrame.TextRange.Font.Size = 10;
            // This box lies over the body placeholder, which gives [overlap].
            var over = shapes.AddTextbox(1, 66, 150, 400, 40);
            over.TextFrame.TextRange.Text = "Поверх текста";
            string problems = Run(reg, "check_layout", new { slide_index = 1 })["result"]["problems"].ToString();
            foreach (var code in new[] { "[out_of_slide]", "[slide_title]", "[text_fit]", "[font_size]", "[overlap]" }) Assert.Contains(code, problems);
            // Editing the title still reports the overflowing body under layout_warnings.
            Assert.Contains("[text_fit]", Run(reg, "set_slide_text", new { slide_index = 1, target = "title", text = "Выше" })["layout_warnings"].ToString());
        }

        [Fact]
        public void LayoutCheckThresholds()
        {
            var app = _s.NewApp<OfficeHost.PowerPoint.Application>("PowerPoint");
            var reg = ToolRegistry.ForHost("PowerPoint", app);
            // Each placement below sits near where the previous test's faults begin, and none of
            // them may be reported.
            Run(reg, "add_slide", new { title = "Почти середина", layout = "title_only" });
            var shapes = app.ActivePresentation.Slides.Item(1).Shapes;
            shapes.Title.Top = 180;
            // The shape's right edge is 760 + 200.5 = 960.5.
            shapes.AddShape(1, 760, 400, 200.5, 40);
            var small = shapes.AddTextbox(1, 600, 300, 200, 40);
            small.TextFrame.TextRange.Text = "Мелко";
            small.TextFrame.TextRange.Font.Size = 12;
            // It runs from 395 to 615, so it overlaps the box at 600 by 15 points at the same top;
            // the check must let that pass.
            var near = shapes.AddTextbox(1, 395, 300, 220, 40);
            near.TextFrame.TextRange.Text = "Рядом";
            Assert.Empty(Run(reg, "check_layout", new { })["result"]["problems"]);
        }

        [Fact]
        public void ExportsSlideTextsAndChartData()
        {
            var app = _s.Connected<OfficeHost.PowerPoint.Application>("PowerPoint");
            var reg = ToolRegistry.ForHost("PowerPoint", app);
            Run(reg, "add_slide", new { title = "Выручка", bullets = new[] { "Рост по кварталам" } });
            // The snippet adds a chart with AddChart2 and writes one category and one value into
            // its data sheet.
            var code = "var ch = app.ActivePresentation.Slides(1).Shapes.AddChart2(-1, 51, 60, 125, 600, 300).Chart;\n" +
                       "var ws = ch.ChartData.Workbook.Worksheets(1);\nws.Range(\"A2\").Value2 = \"Весна\";\nws.Range(\"B2\").Value2 = 9.5;";
            // A null error means the snippet ran.
            Assert.Null(Run(reg, "run_office_code", new { code })["error"]);
            string texts = Path.Combine(Session.Root, "texts.html"), data = Path.Combine(Session.Root, "chart.html");
            Run(reg, "ppt_export_text", new { file_path = texts });
            Run(reg, "ppt_export_chart_data", new { file_path = data, slide_index = 1 });
            Assert.Contains("Рост по кварталам", File.ReadAllText(texts));
            // The category and value must sit in adjacent cells of one row, and the td tags may
            // carry attributes.
            Assert.Matches("Весна</td><td[^>]*>9.5</td>", File.ReadAllText(data));
        }
    }
}
