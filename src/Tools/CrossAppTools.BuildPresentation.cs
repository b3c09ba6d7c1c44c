/*
 * Builds a PowerPoint presentation from a JSON array of slide objects. The input is parsed and
 * checked for emptiness before any COM work, then the automation runs inside RunSta. Slide one
 * uses the title layout and is styled by StyleTitleSlide. Each later slide gets a styled title
 * with an accent bar and at most one body: a native chart, a table, or bullets. Counts of embedded
 * charts and tables make up the returned summary.
 */
using System;
using System.Drawing;
using System.IO.Compression;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent.Tools
{
    /// <summary>
    /// Cross-Office pipelines. The AI produces a single structured document outline, and the tool turns it
    /// into Office artifacts. PowerPoint is driven through COM late binding.
    /// </summary>
    public static partial class CrossAppTools
    {
        private static string BuildPresentation(string slidesJson)
        {
            // Null or blank input becomes an empty array, so the next check rejects it with its
            // own message instead of a parse error; JSON that is not an array makes Parse throw.
            JArray slides = JArray.Parse(string.IsNullOrWhiteSpace(slidesJson) ? "[]" : slidesJson);
            if (slides.Count == 0) throw new Exception("Пустой список слайдов.");
            Style st = LoadStyle();
            return RunSta("PowerPoint", delegate
            {
                Type tPpt = Type.GetTypeFromProgID("PowerPoint.Application");
                if (tPpt == null) throw new Exception("PowerPoint не установлен на этом компьютере.");
                dynamic app = Activator.CreateInstance(tPpt);
                app.Visible = -1;
                // -1 is msoTrue, so the new presentation opens in a window and the application
                // stays visible.
                dynamic pres = app.Presentations.Add(-1);
                int chartsEmbedded = 0, tablesEmbedded = 0, chartsAsTable = 0;
                for (int i = 0; i < slides.Count; i++)
                {
                    // The cast throws if any array element is not a JSON object.
                    JObject s = (JObject)slides[i];
                    string title = (string)s["title"] ?? "";
                    // PowerPoint slide indexes are 1-based, so position i goes to i + 1.
                    dynamic slide = pres.Slides.Add(i + 1, i == 0 ? 1 : 11); // 1=ppLayoutTitle, 11=ppLayoutTitleOnly
                    if (i == 0)
                    {
                        StyleTitleSlide(slide, s, st);
                        continue;
                    }
                    try
                    {
                        dynamic tr = slide.Shapes.Title.TextFrame.TextRange;
                        tr.Text = title;
                        tr.Font.Name = st.HeadFont;
                        tr.Font.Size = 28;
                        tr.Font.Color.RGB = st.Dark;
                        dynamic underline = slide.Shapes.AddShape(1, 60, 105, 120, 4); // accent underline below the title
                        underline.Fill.ForeColor.RGB = st.Accent;
                        underline.Line.Visible = 0;
                    }
                    catch { }
                    JObject table = s["table"] as JObject;
                    JObject chart = s["chart"] as JObject;
                    JArray bullets = s["bullets"] as JArray;
                    // A chart takes priority over a table, and a table over bullets; a table
                    // without a "rows" array falls through to bullets.
                    if (chart != null)
                    {
                        // Native chart when possible; otherwise the chart data goes on the same slide as a table.
                        if (AddChart(slide, chart)) chartsEmbedded++;
                        else
                        {
                            // A failed chart counts in chartsAsTable only if its table shape is
                            // added, so it also raises tablesEmbedded.
                            if (AddTableShape(slide, ChartAsTable(chart), st)) { tablesEmbedded++; chartsAsTable++; }
                        }
                    }
                    else if (table != null && table["rows"] is JArray)
                    {
                        if (AddTableShape(slide, (JArray)table["rows"], st)) tablesEmbedded++;
                    }
                    else if (bullets != null && bullets.Count > 0)
                    {
                        AddBullets(slide, bullets, st);
                    }
                }
                try { app.Activate(); } catch { }
                // For 3 slides with one native chart, the summary reads "…3 слайдов, диаграмм: 1.
                // …"; a failed Activate is ignored.
                return "Создана презентация: " + slides.Count + " слайдов" + (tablesEmbedded > 0 ? ", таблиц: " + tablesEmbedded : "") + (chartsEmbedded > 0 ? ", диаграмм: " + chartsEmbedded : "") + (chartsAsTable > 0 ? " (часть диаграмм заменена таблицами)" : "") + ". Открыта в PowerPoint; доработать оформление можно панелью TriWord прямо там.";
            });
        }
    }
}
