/*
 * Turns the active Excel sheet, the text of the active PowerPoint deck, the first chart on one
 * slide, or the active Word document into a standalone styled HTML page, and also appends
 * tag-stripped HTML text to the end of the active Word document. Each export reads its data
 * through Office interop, then gets a target path from ResolveOutputPath, which returns null when
 * the save dialog is cancelled. It then builds the body with a StringBuilder of inline-styled
 * markup, with every inserted value passed through Esc. The body is wrapped by HtmlDoc, written to
 * disk and opened with the shell. Style holds the colour ints that Lighten and the X6 format
 * specifier turn into CSS hex colours.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using DrawingFont = System.Drawing.Font;
using DrawingColor = System.Drawing.Color;
using Color = System.Drawing.Color;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent.Tools
{
    /// <summary>
    /// 跨应用协作工具集:Word / Excel / PPT 内容导出与导入
    /// </summary>
    public static partial class CrossAppTools
    {
        // ==================== Excel → 导出 ====================

        /// <summary>
        /// 导出当前工作表为 Office 风格 HTML → 打开到 WPS/Word
        /// 带样式: 标题栏配色、表头色带、斑马纹边框、数字右对齐、底部来源备注
        /// </summary>
        public static async Task<string> XlsExport(JObject args)
        {
            // Reads whatever sheet is active at call time, so a different sheet selected in Excel
            // gives a different export.
            var excel = Globals.Instances.Excel.Application;
            var sheet = (Microsoft.Office.Interop.Excel.Worksheet)excel.ActiveSheet;
            var name = args["name"]?.ToString() ?? "数据表";
            var desc = args["description"]?.ToString() ?? "";
            var filePath = args["file_path"]?.ToString();

            // 读取数据
            var used = sheet.UsedRange;
            // Counts come from UsedRange, so they cover the block from the first to the last used
            // cell, including blank cells inside it.
            int rows = used.Rows.Count;
            int cols = used.Columns.Count;
            if (rows == 0 || cols == 0) return "当前工作表没有数据。";

            // One cell gives a bare value, not an array, and an empty sheet's one cell is null.
            object cell = used.Value2;
            if (cell == null) return "当前工作表没有数据。";
            // A 1-based 1×1 array is built so the single-cell case can use the same values[r, c]
            // indexing as the array Value2 returns for larger ranges.
            if (!(cell is object[,] values)) { values = (object[,])Array.CreateInstance(typeof(object), new[] { 1, 1 }, new[] { 1, 1 }); values[1, 1] = cell; }

            // The path is resolved only after the data checks pass, so an empty sheet never opens
            // a save dialog.
            var path = await ResolveOutputPath(args, filePath, ".html", "表格");
            if (path == null) return "已取消。";

            // 样式配色 (WPS 友好，可换样式)
            var style = new Style
            {
                Accent = 0x0078D4, Dark = 0x005A9E, Muted = 0xEDF4FB,
                HeadFont = "微软雅黑,黑体,Helvetica Neue,Arial,sans-serif",
                BodyFont = "微软雅黑,Segoe UI,Tahoma,sans-serif"
            };

            // 分析数据
            var isNum = new bool[cols]; var isPct = new bool[cols];
            // Starts at column 2, so the first column keeps isNum and isPct false and is always
            // left-aligned. Row 1 is skipped because it is the header.
            for (int c = 2; c <= cols; c++)
            {
                // A column is numeric only when every non-empty cell parses as a double, and
                // percent only when every non-empty cell's text ends in %. For example, values 3,
                // "", 4.5 give n = 2 and numeric = true.
                var ok = true; var allP = true; int n = 0;
                for (int r = 2; r <= rows; r++)
                {
                    var v = values[r, c];
                    if (v == null) continue;
                    n++;
                    // Value2 holds unformatted values, so a cell formatted as a percentage arrives
                    // as a plain number. Only text cells ending in % make allP stay true.
                    if (!double.TryParse(v.ToString(), out _)) ok = false;
                    var t = v.ToString().Trim();
                    if (!t.EndsWith("%")) allP = false;
                }
                // The n > 0 guard keeps an all-blank column from counting as numeric or percent
                // just because no cell failed.
                isNum[c - 1] = ok && n > 0; isPct[c - 1] = allP && n > 0;
            }

            // 表格
            var sb = new StringBuilder();
            // The X6 format writes the int as six uppercase hex digits, so 0x005A9E becomes 005A9E
            // after the # sign.
            sb.AppendLine($"<div style='font-size:18px;font-weight:bold;color:#{style.Dark:X6};font-family:{style.HeadFont};padding:0 0 12px 0'>📊 {Esc(name)}</div>");
            if (!string.IsNullOrEmpty(desc))
                sb.AppendLine($"<p style='color:#999;font-size:11px;font-family:{style.BodyFont};margin:0 0 12px 0'>{Esc(desc)}</p>");

            sb.AppendLine($"<table style='border-collapse:collapse;width:100%;font-family:{style.BodyFont};font-size:12px;border:2px solid #{style.Dark:X6}'>");
            // 表头
            sb.AppendLine("<tr>");
            for (int c = 1; c <= cols; c++)
            {
                var v = values[1, c]?.ToString() ?? "";
                bool right = isNum[c - 1];
                // Header cells are right-aligned only for numeric columns, so they line up with
                // the numbers under them. Their border is Dark lightened by 15%, which gives
                // 2672AC.
                sb.AppendLine($"<td style='background:#{style.Dark:X6};color:#fff;border:1px solid #{Lighten(style.Dark,15):X6};padding:8px;font-weight:bold;text-align:{(right?"right":"left")};font-family:{style.HeadFont}'>{Esc(v)}</td>");
            }
            sb.AppendLine("</tr>");
            // 数据行
            for (int r = 2; r <= rows; r++)
            {
                sb.AppendLine("<tr>");
                // Even rows are shaded, and data starts at row 2, so the first data row is shaded
                // and the rows alternate from there.
                var bg = (r % 2 == 0) ? $"background:#{style.Muted:X6}" : "";
                for (int c = 1; c <= cols; c++)
                {
                    var raw = values[r, c]; var v = FmtVal(raw);
                    // For parsable, finite numbers this replaces FmtVal's text with at most two
                    // decimals. For example, 2.456 becomes 2.46 and 3.0 becomes 3. NaN and
                    // Infinity keep FmtVal's output.
                    if (raw != null && double.TryParse(raw.ToString(), out var num) && !IsNaNOrInfinity(num))
                        v = num.ToString("0.##");
                    // Percent columns are also right-aligned and bolded, even though their text
                    // never parses as a number.
                    bool right = isNum[c - 1] || isPct[c - 1];
                    var textAlign = right ? "right" : "left";
                    var fontWeight = isPct[c-1] ? "bold" : "normal";
                    sb.AppendLine($"<td style='border:1px solid #ccc;padding:8px;{bg};text-align:{textAlign};font-family:{style.BodyFont};font-weight:{fontWeight}'>{Esc(v)}</td>");
                }
                sb.AppendLine("</tr>");
            }
            sb.AppendLine("</table>");
            // rows-1 leaves the header row out of the count.
            sb.AppendLine($"<p style='color:#aaa;font-size:10px;font-family:{style.BodyFont};margin:10px 0'>{rows-1} 行 × {cols} 列 • 来源: Excel 当前工作表</p>");

            var html = HtmlDoc(name, 800, sb.ToString());
            File.WriteAllText(path, html, Encoding.UTF8);
            // Passing a file path hands it to the shell, so the program associated with .html
            // opens the export.
            Process.Start(path);
            return $"✅ 已导出为 Office 风格 HTML → {path}（{rows-1}行×{cols}列）";
        }

        // ==================== PPT → 导出文案 ====================

        /// <summary>
        /// 提取 PPT 全部文字 → 导出为 Office 风格 HTML
        /// 保留每页的标题和正文层级
        /// </summary>
        public static async Task<string> PptExportText(JObject args)
        {
            var ppt = Globals.Instances.PowerPoint.Application;
            var pres = ppt.ActivePresentation;
            var name = args["name"]?.ToString() ?? "演示文稿";

            // Each tuple is one slide, holding its heading text and the remaining text blocks in
            // shape order.
            var slides = new List<Tuple<string, List<string>>>();
            for (int i = 1; i <= pres.Slides.Count; i++)
            {
                var slide = pres.Slides[i];
                string title = "";
                var bodies = new List<string>();
                foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in slide.Shapes)
                {
                    // Shapes without a text frame, such as pictures, or with an empty frame, are
                    // skipped before TextRange is read.
                    if (shape.HasTextFrame != Microsoft.Office.Core.MsoTriState.msoTrue) continue;
                    if (shape.TextFrame.HasText != Microsoft.Office.Core.MsoTriState.msoTrue) continue;
                    var text = shape.TextFrame.TextRange.Text.Trim();
                    if (string.IsNullOrEmpty(text)) continue;
                    // The first trimmed text under 100 characters becomes the slide title. Later
                    // short texts and all longer texts go to the body list, in shape order.
                    if (text.Length < 100) // 短文本视为标题或小标题
                    {
                        if (string.IsNullOrEmpty(title)) title = text;
                        else bodies.Add(text);
                    }
                    else
                    {
                        bodies.Add(text);
                    }
                }
                // Slides with no short text get the fallback heading "幻灯片 n", using the 1-based
                // slide number.
                slides.Add(Tuple.Create(
                    string.IsNullOrEmpty(title) ? $"幻灯片 {i}" : title,
                    bodies
                ));
            }

            // Every slide adds an entry, even one with no text, so this message appears only for a
            // presentation with no slides.
            if (slides.Count == 0) return "PPT 中没有找到文字内容。";

            var path = await ResolveOutputPath(args, args["file_path"]?.ToString(), ".html", "文案");
            if (path == null) return "已取消。";

            // 用 HtmlDoc 包装
            var contentSb = new StringBuilder();
            contentSb.AppendLine($"<div style='font-size:18px;font-weight:bold;color:#2D2D2A;font-family:微软雅黑;padding:0 0 12px 0'>📑 {Esc(name)}</div>");
            contentSb.AppendLine($"<p style='color:#718096;font-size:12px;font-family:微软雅黑;padding:0 0 16px 0'>共 {slides.Count} 页幻灯片文字内容</p>");
            for (int i = 0; i < slides.Count; i++)
            {
                var s = slides[i];
                contentSb.AppendLine("<div style='margin:0 0 16px 0;padding:16px;border:1px solid #dde0e8;border-radius:4px;border-left:3px solid #0078D4'>");
                contentSb.AppendLine($"<div style='font-size:14px;font-weight:bold;color:#005A9E;font-family:微软雅黑;padding:0 0 8px 0'>第 {i+1} 页：{Esc(s.Item1)}</div>");
                foreach (var b in s.Item2)
                    contentSb.AppendLine($"<p style='font-size:12px;color:#4A4A46;font-family:微软雅黑;margin:0 0 8px 0'>- {Esc(b)}</p>");
                contentSb.AppendLine("</div>");
            }

            var html = HtmlDoc(name, 800, contentSb.ToString());
            File.WriteAllText(path, html, Encoding.UTF8);
            Process.Start(path);
            return $"✅ 已导出为 Office 风格 HTML → {path}（{slides.Count}页）";
        }

        // ==================== PPT → 导出图表数据 ====================

        /// <summary>
        /// 从 PPT 图表中提取数据 → 导出为 Office 风格 HTML 表格
        /// </summary>
        public static async Task<string> PptExportChartData(JObject args)
        {
            var ppt = Globals.Instances.PowerPoint.Application;
            var pres = ppt.ActivePresentation;
            var name = args["name"]?.ToString() ?? "图表数据";
            // slide_index is 1-based like the interop Slides collection and defaults to the first
            // slide.
            var slideIndex = args["slide_index"]?.ToObject<int>() ?? 1;

            // The loop returns on the first shape that has a chart, so only that chart is exported
            // even when the slide holds several.
            foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in pres.Slides[slideIndex].Shapes)
            {
                if (shape.HasChart != Microsoft.Office.Core.MsoTriState.msoTrue) continue;

                var chart = shape.Chart;
                // Only series 1 is read. Category labels come from XValues and amounts from
                // Values, each flattened into an object array.
                var xValues = (((Microsoft.Office.Interop.PowerPoint.Series)chart.SeriesCollection(1)).XValues as Array)?.Cast<object>().ToArray();
                var yValues = (((Microsoft.Office.Interop.PowerPoint.Series)chart.SeriesCollection(1)).Values as Array)?.Cast<object>().ToArray();

                // The dialog is not shown when the chart has no points, so an empty chart never
                // asks for a path.
                if (xValues == null || yValues == null || xValues.Length == 0)
                    return "图表无数据。";

                var path = await ResolveOutputPath(args, args["file_path"]?.ToString(), ".html", "图表");
                if (path == null) return "已取消。";

                // 构建 Office 风格 HTML
                var style = new Style
                {
                    Accent = 0x0078D4, Dark = 0x005A9E, Muted = 0xEDF4FB,
                    HeadFont = "微软雅黑,黑体,Helvetica Neue,Arial,sans-serif",
                    BodyFont = "微软雅黑,Segoe UI,Tahoma,sans-serif"
                };

                var sb = new StringBuilder();
                sb.AppendLine($"<div style='font-size:18px;font-weight:bold;color:#{style.Dark:X6};font-family:{style.HeadFont};padding:0 0 12px 0'>📈 {Esc(name)}</div>");
                sb.AppendLine($"<table style='border-collapse:collapse;width:100%;font-family:{style.BodyFont};font-size:12px;border:2px solid #{style.Dark:X6}'>");
                // 表头
                sb.AppendLine($"<tr><td style='background:#{style.Dark:X6};color:#fff;border:1px solid #{Lighten(style.Dark,15):X6};padding:8px;font-weight:bold;text-align:center;font-family:{style.HeadFont}' colspan='2'>{Esc(name)} （数据系列）</td></tr>");
                // 数据
                for (int i = 0; i < xValues.Length; i++)
                {
                    // Here i starts at 0, so the first data row is shaded, as in the sheet export.
                    var bg = (i % 2 == 0) ? $"background:#{style.Muted:X6}" : "";
                    sb.AppendLine($"<tr><td style='border:1px solid #ccc;padding:8px;{bg}'>{Esc(xValues[i]?.ToString())}</td><td style='border:1px solid #ccc;padding:8px;{bg};text-align:right;font-weight:bold;color:#{style.Dark:X6}'>{Esc(yValues[i]?.ToString())}</td></tr>");
                }
                // The total treats any value that does not parse as a double (or a null) as 0, and
                // formats the sum with at most two decimals.
                sb.AppendLine($"<tr><td style='background:#{style.Dark:X6};color:#fff;border:1px solid #{Lighten(style.Dark,15):X6};padding:8px;font-weight:bold'>合计</td><td style='background:#{style.Dark:X6};color:#fff;border:1px solid #{Lighten(style.Dark,15):X6};padding:8px;font-weight:bold;text-align:right'>{yValues.Sum(v => double.TryParse(v?.ToString(), out var d) ? d : 0):0.##}</td></tr>");
                sb.AppendLine("</table>");
                sb.AppendLine($"<p style='color:#aaa;font-size:10px;font-family:{style.BodyFont};margin:10px 0'>{xValues.Length} 个数据点 • 来源: PowerPoint 图表</p>");

                // The narrower 500px page width suits the two-column layout.
                var html = HtmlDoc(name, 500, sb.ToString());
                File.WriteAllText(path, html);
                Process.Start(path);
                return $"✅ 已导出为 Office 风格 HTML → {path}";
            }
            return "未找到图表数据。";
        }

        // ==================== Word → 导出 ====================

        /// <summary>
        /// Word 文档导出为 Office 风格 HTML
        /// </summary>
        public static async Task<string> WordExport(JObject args)
        {
            var doc = Globals.Instances.Word.Application.ActiveDocument;
            var name = doc.Name;
            var filePath = args["file_path"]?.ToString();

            // Content.Text gives the whole body as plain text, with paragraphs separated by
            // carriage returns. Formatting, tables and images are lost.
            var text = doc.Content.Text;
            if (string.IsNullOrWhiteSpace(text)) return "文档为空。";

            var path = await ResolveOutputPath(args, filePath, ".html", "文档");
            if (path == null) return "已取消。";

            var contentSb = new StringBuilder();
            contentSb.AppendLine($"<div style='font-size:18px;font-weight:bold;color:#2D2D2A;font-family:微软雅黑;padding:0 0 12px 0'>📝 {Esc(name)}</div>");

            // Splitting on both \r and \n with RemoveEmptyEntries drops blank lines. Lines holding
            // only spaces still count in paragraphs.Length, although the loop does not render
            // them.
            var paragraphs = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var para in paragraphs)
            {
                var trimmed = para.Trim();
                if (string.IsNullOrEmpty(trimmed)) continue;
                // A line beginning with eight equals signs becomes a blue heading, with all
                // leading and trailing = and spaces removed. For example, "==== 结论 ====" renders
                // as "结论".
                if (trimmed.StartsWith("========"))
                {
                    contentSb.AppendLine($"<p style='font-size:14px;font-weight:bold;color:#0078D4;font-family:微软雅黑;padding:8px 0 4px 0;margin:0'>{Esc(trimmed.Trim('=', ' ')) }</p>");
                }
                else
                {
                    contentSb.AppendLine($"<p style='font-size:13px;color:#4A4A46;font-family:微软雅黑;margin:0 0 8px 0'>{Esc(trimmed)}</p>");
                }
            }
            contentSb.AppendLine($"<p style='color:#aaa;font-size:10px;font-family:微软雅黑;margin:24px 0 0 0'>共 {paragraphs.Length} 段 • 来源: Word 当前文档</p>");

            var html = HtmlDoc(name, 800, contentSb.ToString());
            File.WriteAllText(path, html, Encoding.UTF8);
            Process.Start(path);
            return $"✅ 已导出为 Office 风格 HTML → {path}（{paragraphs.Length}段）";
        }

        // ==================== Word → 导入 ====================

        /// <summary>
        /// HTML 表格 → Word 表格
        /// </summary>
        public static async Task<string> WordImportTable(JObject args)
        {
            var app = Globals.Instances.Word.Application;
            var doc = app.ActiveDocument;
            var html = args["html"]?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(html)) return "HTML 内容为空。";

            // 提取纯文本
            var plain = Regex.Replace(html, @"<[^>]+>", " ");
            // This turns every run of whitespace, line breaks included, into one space. The split
            // below therefore returns a single entry for any non-blank input.
            plain = Regex.Replace(plain, @"\s+", " ").Trim();

            // 简单分行
            var lines = plain.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

            var range = doc.Content;
            // Collapsing to the end makes the range an insertion point after the existing content,
            // so imported text is appended and nothing is overwritten.
            range.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);

            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (string.IsNullOrEmpty(trimmed)) continue;
                // Each non-empty line is added with a trailing \r, which Word treats as a
                // paragraph mark.
                range.Text += trimmed + "\r";
            }

            // The count uses lines.Length, including any entries that trimmed to empty and were
            // skipped.
            return $"✅ 已从 HTML 导入文档内容（{lines.Length} 行）。";
        }

        // ==================== HTML 样式生成 ====================

        class Style
        {
            /// <summary>
            /// Colours are stored as 0xRRGGBB ints, so they can be shifted in Lighten and written
            /// with the X6 format.
            /// </summary>
            public int Accent; public int Dark; public int Muted;
            public string HeadFont; public string BodyFont; public string LogoPath;
        }

        /// <summary>
        /// Wraps the body content in a full page with a UTF-8 meta tag and shared CSS. The page
        /// width caps the body's max-width in pixels.
        /// </summary>
        static string HtmlDoc(string name, int width, string content)
        {
            // The existence check is made against the process's current directory.
            var logo = File.Exists("TriWord_Logo.svg") ? "TriWord_Logo.svg" : "";
            // Inside this interpolated verbatim string, doubled braces emit the literal CSS braces
            // and doubled quotes emit single quote marks.
            return $@"<!DOCTYPE html>
<html><head><meta charset=""utf-8""><title>{Esc(name)}</title>
<style type=""text/css"">
body{{font-family:微软雅黑,Segoe UI,Tahoma,Arial,sans-serif;color:#333;max-width:{width}px;margin:24px auto;padding:0 24px;font-size:13px}}
h1,h2{{font-family:微软雅黑,黑体,Helvetica Neue,Arial,sans-serif}}
table{{border-collapse:collapse;width:100%;margin:12px 0}}
th{{background:#005A9E;color:#fff;border:1px solid #10A0E6;padding:8px;font-family:微软雅黑,黑体,Helvetica Neue,Arial,sans-serif}}
td{{border:1px solid #ccc;padding:8px}}
</style></head>
<body>
<div align=""center"" style=""padding:30px 0 20px 0"">
{(string.IsNullOrEmpty(logo) ? "" : "<img src=\"TriWord_Logo.svg\" width=\"100\" height=\"100\" />")}
<div style=""font-family:微软雅黑,黑体;font-size:18px;font-weight:bold;color:#1F1F1D"">mibevex.文档</div>
<div style=""font-family:Segoe UI;font-size:10px;color:#718096"">TriWord Office Studio</div>
</div>
{content}
<hr style=""border:none;border-top:1px solid #dde0e8;margin:24px 0"">
<div align=""center"" style=""font-size:11px;color:#aaa;font-family:Segoe UI"">Powered by <b>mibevex.文档</b> · TriWord Office Studio</div>
</body></html>";
        }

        /// <summary>
        /// &amp; is replaced first, so the ampersands in entities added by the later replacements
        /// are not escaped again. A null input gives an empty string, so callers can pass nullable
        /// values directly.
        /// </summary>
        static string Esc(string s) => s?.Replace("&","&amp;").Replace("<","&lt;").Replace(">","&gt;").Replace("\"","&quot;") ?? "";
        static bool IsNaNOrInfinity(double d) => double.IsNaN(d) || double.IsInfinity(d);
        static string FmtVal(object o)
        {
            if (o == null) return "";
            var s = o.ToString();
            // Whole numbers print without a decimal point through a long cast, so 5.0 becomes "5".
            // Other values get at most two decimals, so 1.234 becomes "1.23". Text that does not
            // parse is returned unchanged.
            if (double.TryParse(s, out var n)) return n == Math.Floor(n) ? ((long)n).ToString() : n.ToString("0.##");
            return s;
        }

        static async Task<string> ResolveOutputPath(JObject args, string filePath, string ext, string fileType)
        {
            // A file_path argument skips the dialog entirely, and it is used as given, without
            // checking its extension.
            if (!string.IsNullOrEmpty(filePath)) return filePath;
            var dlg = new SaveFileDialog
            {
                Title = $"保存{fileType}",
                Filter = ext == ".md" ? "Markdown 文件|*.md" : "HTML 文件|*.html|文本文件|*.txt",
                DefaultExt = ext.TrimStart('.'),
                FileName = args["name"]?.ToString() ?? fileType
            };
            // A cancelled dialog returns null, which each caller turns into the "已取消" reply before
            // writing anything.
            return dlg.ShowDialog() == DialogResult.OK ? dlg.FileName : null;
        }

        /// <summary>
        /// Moves each RGB channel p percent of the way toward 255, using integer division. For
        /// example, 0x005A9E at 15% gives 0+255*15/100 = 38, 90+165*15/100 = 114 and 158+97*15/100
        /// = 172, which is 0x2672AC.
        /// </summary>
        static int Lighten(int c, int p)
        {
            // Math.Min keeps a channel from passing 255 when p exceeds 100.
            int r = Math.Min(255, ((c >> 16) & 0xFF) + (255 - ((c >> 16) & 0xFF)) * p / 100);
            int g = Math.Min(255, ((c >> 8) & 0xFF) + (255 - ((c >> 8) & 0xFF)) * p / 100);
            int b = Math.Min(255, (c & 0xFF) + (255 - (c & 0xFF)) * p / 100);
            return (r << 16) | (g << 8) | b;
        }
    }
}
