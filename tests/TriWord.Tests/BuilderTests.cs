/*
 * Each test starts a builder tool from one host application and checks the document it opens in a
 * second application. Build subscribes to the static OfficeApp.WindowOpened event, runs the tool
 * with its JSON list passed as a string argument, and unsubscribes in finally. It returns the
 * content of the single new window that belongs to another application. The tests then inspect
 * that presentation, document or workbook directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeepSeekAgent.Tools;
using Newtonsoft.Json.Linq;
using OfficeHost;
using Xunit;

namespace TriWord.Tests
{
    /// <summary>build_presentation, build_document and build_workbook open a second stand-in application.</summary>
    [Collection("office")]
    public class BuilderTests
    {
        readonly Session _s;
        public BuilderTests(Session s) { _s = s; }

        /// <summary>Runs the builder from the given host and returns what the new window shows.</summary>
        object Build(string fromHost, string tool, string argName, object json)
        {
            var app = _s.NewApp<OfficeApp>(fromHost);
            var opened = new List<HostWindow>();
            // The event is static, so the handler is removed in finally; otherwise it would keep
            // collecting windows for later tests even after a failed assert.
            Action<HostWindow> seen = opened.Add;
            OfficeApp.WindowOpened += seen;
            try
            {
                var reg = ToolRegistry.ForHost(fromHost, app);
                // The list is serialized twice. The tool receives JSON text inside JSON, e.g.
                // {"slides_json":"[{\"title\":...}]"}.
                var res = JObject.Parse(reg.Execute(tool, new JObject { [argName] = JArray.FromObject(json).ToString() }.ToString()));
                // A missing error field means success; otherwise the error text becomes the
                // failure message.
                Assert.True(res["error"] == null, (string)res["error"]);
            }
            finally { OfficeApp.WindowOpened -= seen; }
            // Single fails if the tool opened no window in another application, or more than one.
            return opened.Single(w => w.App != app).Content;
        }

        [Fact]
        public void PresentationFromWord()
        {
            // The six slides cover a title slide, bullets, a table, a line chart, a pie with no
            // categories and a column chart whose only value is text.
            var pres = (OfficeHost.PowerPoint.Presentation)Build("Word", "build_presentation", "slides_json", new object[]
            {
                new { title = "Итоги года", subtitle = "Отдел продаж" },
                new { title = "Главное", bullets = new[] { "Рост", "Новые клиенты" } },
                new { title = "Таблица", table = new { rows = new[] { new[] { "Квартал", "Сумма" }, new[] { "I", "10" } } } },
                new { title = "Диаграмма", chart = new { type = "line", categories = new[] { "I", "II" }, series = new[] { new { name = "Выручка", values = new[] { 10, 12 } } } } },
                new { title = "Без данных", chart = new { type = "pie", categories = new string[0], series = new[] { new { name = "Доля", values = new[] { 1 } } } } },
                new { title = "Текст в ряду", chart = new { type = "column", categories = new[] { "I" }, series = new[] { new { name = "Доля", values = new[] { "много" } } } } }
            });
            Assert.Equal(6, pres.Slides.Count);
            Assert.Equal("Итоги года", pres.Slides.Item(1).Shapes.Title.TextFrame.TextRange.Text);
            Assert.Contains("Новые клиенты", pres.Describe());
            Assert.Contains("| I | 10 |", pres.Describe());
            var chart = pres.Slides.Item(4).Shapes.List.Single(s => s.Chart != null).Chart;
            // Integer values 10 and 12 come back as doubles from the chart series.
            Assert.Equal(new object[] { 10.0, 12.0 }, (object[])((Series)chart.SeriesCollection(1)).Values);
            Assert.Equal("Выручка", ((Series)chart.SeriesCollection(1)).Name);
            Assert.Contains(pres.Slides.Item(5).Shapes.List, s => s.Table != null);
            // The pie with no categories keeps its data as a table but gets no chart.
            Assert.DoesNotContain(pres.Slides.Item(5).Shapes.List, s => s.Chart != null);
            // A chart that fails once inserted leaves only its table.
            Assert.Contains(pres.Slides.Item(6).Shapes.List, s => s.Table != null);
            Assert.DoesNotContain(pres.Slides.Item(6).Shapes.List, s => s.Chart != null);
        }

        [Fact]
        public void DocumentFromExcel()
        {
            var doc = (OfficeHost.Word.Document)Build("Excel", "build_document", "blocks_json", new object[]
            {
                new { heading = "Отчёт", level = 1 }, new { text = "Вступление." }, new { bullets = new[] { "один", "два" } },
                new { table = new { rows = new[] { new[] { "Имя", "Итог" }, new[] { "Анна", "5" } } } }
            });
            // Paragraph texts end in \r, which is trimmed before comparison.
            var paragraphs = doc.Body.Paragraphs().Select(p => p.Text.TrimEnd('\r')).ToList();
            // Each bullet item becomes its own paragraph prefixed by a bullet and a tab.
            Assert.Equal(new[] { "Отчёт", "Вступление.", "•\tодин", "•\tдва" }, paragraphs.Take(4));
            // Range(0, 5) covers exactly the five letters of the heading. In Office, -1 is True,
            // so the heading is bold.
            Assert.Equal(-1, doc.Range(0, 5).Font.Bold);
            Assert.Contains("| Имя | Итог |", doc.Describe());
        }

        [Fact]
        public void WorkbookFromPowerPoint()
        {
            var wb = (OfficeHost.Excel.Workbook)Build("PowerPoint", "build_workbook", "sheets_json", new object[]
            {
                new { name = "Продажи", rows = new object[] { new object[] { "Месяц", "Сумма" }, new object[] { "Май", 7.5 } } },
                new { name = "Пусто", rows = new object[0] }
            });
            // A sheet with no rows is still created, in the given order.
            Assert.Equal(new[] { "Продажи", "Пусто" }, wb.Worksheets.List.Select(w => w.Name));
            var ws = wb.Worksheets.Item(1);
            Assert.Equal(7.5, ws.Range("B2").Value2);
            Assert.True(ws.Range("A1:B1").Font.Bold);
            // 16777215 is 0xFFFFFF, white text on the bold header row.
            Assert.Equal(16777215, ws.Range("B1").Font.Color);
        }
    }
}
