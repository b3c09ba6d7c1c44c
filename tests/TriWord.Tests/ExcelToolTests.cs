/*
 * Runs the Excel tools as JSON calls through the registry that ToolRegistry.ForHost builds, on an
 * OfficeHost Excel application, and checks each answer against the sheet itself. The tests cover
 * writing, reading values and formulas, sorting, formatting, tables, charts, sheets, layout
 * warnings and HTML export. Each call goes through Session.Run, which serializes the anonymous
 * arguments to JSON and parses the answer. Results come back under result, and the bad addresses
 * and names tried here come back under error.
 */
using System.IO;
using System.Linq;
using DeepSeekAgent.Tools;
using Newtonsoft.Json.Linq;
using OfficeHost;
using Xunit;

namespace TriWord.Tests
{
    /// <summary>The Excel tools through ToolRegistry.ForHost, as the add-in joins them, on the Excel stand-in.</summary>
    [Collection("office")]
    public class ExcelToolTests
    {
        readonly Session _s;
        public ExcelToolTests(Session s) { _s = s; }

        /// <summary>
        /// Shorthand for Session.Run, so each call reads as a tool name plus anonymous arguments.
        /// </summary>
        static JObject Run(ToolRegistry reg, string tool, object args) { return Session.Run(reg, tool, args); }


        [Fact]
        public void WriteReadFormatSortTableChart()
        {
            var app = _s.NewApp<OfficeHost.Excel.Application>("Excel");
            var reg = ToolRegistry.ForHost("Excel", app);
            // The rows are ragged: the third has only one cell and the last holds a formula, and
            // the widest row sets the width of the range.
            var rows = new object[] { new object[] { "Товар", "Сумма" }, new object[] { "Б", 30 }, new object[] { "А" }, new object[] { "В", 20.5 }, new object[] { "Итого", "=SUM(B2:B4)" } };
            // Five rows two columns wide, starting at A1, give A1:B5.
            Assert.Equal("A1:B5", (string)Run(reg, "write_range", new { start_cell = "A1", values = rows })["result"]["written_range"]);
            var read = Run(reg, "read_range", new { range = "A1:B5" })["result"];
            // The formula is evaluated: 30 + 20.5 = 50.5, with the missing B3 adding nothing.
            Assert.Equal(50.5, (double)read["values"][4][1]);
            // The cell left out of the short row reads back as JSON null, not as an empty string.
            Assert.Equal(JTokenType.Null, read["values"][2][1].Type);
            // formulas gives the formula text where values gives its result.
            Assert.Equal("=SUM(B2:B4)", (string)read["formulas"][4][1]);
            // A single-cell range still comes back as a one-by-one array.
            Assert.Equal(30.0, (double)Run(reg, "read_range", new { range = "B2" })["result"]["values"][0][0]);

            // C2:C4 double column B, giving 60, 0 and 41 before sorting.
            Run(reg, "write_range", new { start_cell = "C2", values = new[] { new[] { "=B2*2" }, new[] { "=B3*2" }, new[] { "=B4*2" } } });
            // Descending on B with a header row gives 30, then 20.5, then the empty cell last,
            // while the header row stays in place.
            Run(reg, "sort_range", new { range = "A1:C4", key_column = "B", ascending = false });
            Assert.Equal(new[] { "Сумма", "30", "20.5", "" }, ((JArray)Run(reg, "read_range", new { range = "B1:B4" })["result"]["formulas"]).Select(r => (string)r[0]));
            // The formulas move with their rows, so column C follows the new order: 60, 41, 0.
            Assert.Equal(new[] { 60.0, 41.0, 0.0 }, ((JArray)Run(reg, "read_range", new { range = "C2:C4" })["result"]["values"]).Select(r => (double)r[0]));
            // Without headers, row 2 is sorted as well; ascending was not passed and the result is
            // ascending, А Б В.
            Run(reg, "sort_range", new { range = "A2:C4", key_column = "A", has_headers = false });
            Assert.Equal("А Б В", string.Join(" ", ((JArray)Run(reg, "read_range", new { range = "A2:A4" })["result"]["values"]).Select(r => (string)r[0])));

            Run(reg, "format_range", new { range = "A1:B1", bold = true, bg_color = "#FF8000", borders = true, autofit = true });
            Assert.True(app.ActiveSheet.Range("A1").Font.Bold);
            // Interior.Color packs a colour as red + green*256 + blue*65536, so #FF8000 is 255 +
            // 128*256 = 33023.
            Assert.Equal(33023, app.ActiveSheet.Range("B1").Interior.Color);
            Run(reg, "create_table", new { range = "A1:B5", table_name = "Продажи" });
            // run_office_code runs the snippet against app and returns its value under output;
            // here it reads the table's name and address.
            Assert.Equal("Продажи A1:B5", (string)Run(reg, "run_office_code", new { code = "var t = app.ActiveSheet.ListObjects(1);\nreturn t.Name + \" \" + t.Range.Address(false, false);" })["result"]["output"]);
            Run(reg, "create_chart", new { data_range = "A1:B4", chart_type = "pie", title = "Доли" });
            // Single asserts the chart is the only shape on the sheet.
            var chart = app.ActiveSheet.Shapes.List.Single().Chart;
            Assert.Equal("Доли", chart.ChartTitle.Text);
            // Row 1 supplies the header, and the series takes B2:B4 of the re-sorted rows: null
            // for А, 30 for Б and 20.5 for В.
            Assert.Equal(new object[] { null, 30.0, 20.5 }, (object[])((OfficeHost.Series)chart.SeriesCollection(1)).Values);

            Run(reg, "create_sheet", new { name = "Итоги" });
            // The new sheet becomes active, while the first sheet's used range still covers
            // columns A to C of the five written rows.
            var state = Run(reg, "get_workbook_state", new { })["result"];
            Assert.Equal("Итоги", (string)state["active_sheet"]);
            Assert.Equal("A1:C5", (string)state["sheets"][0]["used_range"]);
            // Sheet names clash regardless of case, and the error names the rejected sheet.
            Assert.Contains("итоги", (string)Run(reg, "create_sheet", new { name = "итоги" })["error"]);
            // An unparsable address and an unknown sheet name both come back as errors.
            Assert.NotNull(Run(reg, "read_range", new { range = "не адрес" })["error"]);
            Assert.NotNull(Run(reg, "read_range", new { sheet = "Нет", range = "A1" })["error"]);
        }

        [Fact]
        public void LayoutCheckAndWarnings()
        {
            var app = _s.NewApp<OfficeHost.Excel.Application>("Excel");
            var reg = ToolRegistry.ForHost("Excel", app);
            // Fourteen long headers, columns A to N, are written in two rows to provoke the
            // truncation warning.
            var wide = Enumerable.Range(0, 14).Select(i => (object)("Длинный заголовок " + i)).ToArray();
            // write_range reports layout warnings next to its result.
            var warned = Run(reg, "write_range", new { start_cell = "A1", values = new[] { wide, wide } });
            Assert.Contains("[truncated]", warned["layout_warnings"].ToString());
            // Font size 8 and a narrow left margin add the remaining faults, so check_layout must
            // report all four codes.
            Run(reg, "format_range", new { range = "A1:N2", font_size = 8 });
            app.ActiveSheet.PageSetup.LeftMargin = 20;
            string problems = Run(reg, "check_layout", new { })["result"]["problems"].ToString();
            foreach (var code in new[] { "[font_size]", "[truncated]", "[print_width]", "[margins]" }) Assert.Contains(code, problems);
        }

        [Fact]
        public void ExportsTheSheetAsHtml()
        {
            // Here the add-in is connected through Connect.OnConnection before the tools run.
            var app = _s.Connected<OfficeHost.Excel.Application>("Excel");
            var reg = ToolRegistry.ForHost("Excel", app);
            string file = Path.Combine(Session.Root, "sheet.html");
            // An empty sheet has nothing to export; a single filled cell is a table of one cell.
            Assert.Equal("当前工作表没有数据。", (string)Run(reg, "xls_export", new { file_path = file })["result"]);
            Run(reg, "write_range", new { start_cell = "A1", values = new[] { new object[] { "Один" } } });
            // The same file is overwritten on each export, and each check reads it afresh.
            Run(reg, "xls_export", new { file_path = file });
            Assert.Contains("Один", File.ReadAllText(file));
            // Rewriting from A1 replaces the lone cell with a two-by-two table.
            Run(reg, "write_range", new { start_cell = "A1", values = new[] { new object[] { "Месяц", "Выручка" }, new object[] { "Январь", 120 } } });
            Run(reg, "xls_export", new { file_path = file });
            string html = File.ReadAllText(file);
            Assert.Contains("Январь", html);
            Assert.Contains("Выручка", html);
        }
    }
}
