/*
 * Takes a JSON array of sheet objects, each with an optional name and rows, and writes them into a
 * new workbook in a visible Excel instance through late-bound COM calls. The input is parsed and
 * the style loaded before the delegate handed to RunSta runs. Inside it, each sheet's rows are
 * packed into one rectangular array and written in a single assignment, and then the first row is
 * styled as a header.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent.Tools
{
    public static partial class CrossAppTools
    {
        // ------------------------------------------------------------------
        //  EXCEL — создание книги через Excel.Application (COM-автоматизация).
        //  Книга создаётся в видимом окне Excel и остаётся открытой на экране.
        // ------------------------------------------------------------------
        private static string BuildWorkbook(string sheetsJson)
        {
            var sheets = JArray.Parse(string.IsNullOrWhiteSpace(sheetsJson) ? "[]" : sheetsJson);
            // Null or blank input becomes "[]" and then fails here, so an empty list throws rather
            // than producing an empty workbook.
            if (sheets.Count == 0) throw new Exception("Пустой список листов.");
            var st = LoadStyle();

            return RunSta("Excel", delegate
            {
                var xlType = Type.GetTypeFromProgID("Excel.Application");
                if (xlType == null) throw new Exception("Excel не установлен на этом компьютере.");
                dynamic xl = Activator.CreateInstance(xlType);
                xl.Visible = true; // пользователь видит, как создаётся книга
                dynamic wb = xl.Workbooks.Add();

                for (int s = 0; s < sheets.Count; s++)
                {
                    var sheetObj = (JObject)sheets[s];
                    var rows = sheetObj["rows"] as JArray ?? new JArray();
                    // первый лист создаётся вместе с книгой, остальные добавляются после последнего
                    dynamic ws;
                    if (s > 0)
                    {
                        // Passing Type.Missing for Before and the current last sheet for After
                        // appends at the end. For example, at s=2 with two sheets, the new sheet
                        // becomes the third.
                        ws = wb.Worksheets.Add(Type.Missing, wb.Worksheets[wb.Worksheets.Count]);
                    }
                    else
                    {
                        // Excel collections are 1-based. The sheet that comes with the new
                        // workbook is reused for the first entry.
                        ws = wb.Worksheets[1];
                    }
                    string name = (string)sheetObj["name"] ?? "Лист" + (s + 1);
                    // недопустимые в имени листа Excel-символы чистим
                    foreach (char bad in "\\/?*[]:") name = name.Replace(bad.ToString(), " ");
                    // Names are cut to 31 characters. Any rename error, such as a duplicate name,
                    // is swallowed, so the sheet keeps its default name.
                    try { ws.Name = name.Length > 31 ? name.Substring(0, 31) : name; } catch { }

                    int rowsCount = rows.Count;
                    int cols = 0;
                    // The block width is the widest row, so shorter rows leave null cells on the
                    // right.
                    foreach (var rr in rows) cols = Math.Max(cols, ((JArray)rr).Count);
                    // An empty sheet keeps its name but gets no data and no header styling.
                    if (rowsCount == 0 || cols == 0) continue;

                    var data = new object[rowsCount, cols];
                    for (int r = 0; r < rowsCount; r++)
                    {
                        var rowArr = (JArray)rows[r];
                        for (int c = 0; c < rowArr.Count; c++)
                        {
                            var t = rowArr[c];
                            // Integer and float tokens stay numeric, so Excel stores them as
                            // numbers. Every other token is written as its text.
                            data[r, c] = t.Type == JTokenType.Integer ? (object)(long)t
                                       : t.Type == JTokenType.Float   ? (object)(double)t
                                       : t.ToString();
                        }
                    }
                    // For 3 rows whose widest row has 4 cells, this fills A1:D3 in one call.
                    ws.Range[ws.Cells[1, 1], ws.Cells[rowsCount, cols]].Value2 = data;

                    // оформление заголовка (первой строки) на листе
                    try
                    {
                        // Styling failures are ignored so that the remaining sheets are still
                        // filled.
                        dynamic head = ws.Range[ws.Cells[1, 1], ws.Cells[1, cols]];
                        head.Font.Bold = true;
                        head.Font.Color = 16777215;        // белый текст
                        head.Interior.Color = st.Accent;   // фон по акцентному цвету темы
                        ws.Columns.AutoFit();
                    }
                    catch { }
                }

                try { xl.WindowState = -4137; } catch { } // окно Excel – на весь экран (xlMaximized)
                // The count includes sheets skipped as empty.
                return "Создана книга Excel: " + sheets.Count + " лист(а), открыта на экране. " +
                       "Формулы и оформление можно доработать панелью TriWord в самом Excel.";
            });
        }
    }
}
