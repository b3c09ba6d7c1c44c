/*
 * Builds a native chart on a PowerPoint slide from a JSON chart spec by filling the chart's
 * embedded Excel workbook through late-bound COM calls. AddChart validates the spec, creates the
 * chart shape, writes categories and series into the sheet as one block, and then points the chart
 * at that range. ColName turns the column count into the letter used in that range address. On
 * failure AddChart returns false and tries to delete any half-built shape.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Type = System.Type;

namespace DeepSeekAgent.Tools
{
    /// <summary>
    /// Межприложенная графика: Excel и PowerPoint управляются через COM (не VSTO).
    /// </summary>
    public static partial class CrossAppTools
    {
        // === диаграмма на слайде из графика Excel ===
        static bool AddChart(dynamic sl, JObject chart)
        {
            dynamic wb = null, shp = null;
            try
            {
                string chartType = ((string)chart["type"] ?? "column").ToLowerInvariant();
                // Any type other than line, pie or bar, including a missing one, falls back to the
                // column code 51.
                int xlType = chartType == "line" ? 4 : chartType == "pie" ? 5 : chartType == "bar" ? 57 : 51;
                string[] cats = (chart["categories"] as JArray)?.ToObject<string[]>() ?? new string[0];
                JArray series = chart["series"] as JArray ?? new JArray();
                // Without categories or series there is nothing to plot, so no shape is created
                // and the workbook is never opened.
                if (cats.Length == 0 || series.Count == 0)
                {
                    return false;
                }

                shp = sl.Shapes.AddChart2(-1, xlType, 60, 125, 840, 380);
                dynamic chObj = shp.Chart;
                dynamic data = chObj.ChartData;
                data.Activate();
                wb = data.Workbook;
                dynamic ws = wb.Worksheets(1);

                // Row 0 holds series names and column 0 holds category labels; for example, 3
                // categories and 2 series give a 4 by 3 grid written to A1:C4.
                int rows = cats.Length + 1, cols = series.Count + 1;
                object[,] grid = new object[rows, cols];
                grid[0, 0] = "";
                for (int c = 0; c < series.Count; c++)
                {
                    JObject ser = (JObject)series[c];
                    grid[0, c + 1] = (string)ser["name"] ?? ("Ряд " + (c + 1));
                    JArray vals = ser["values"] as JArray ?? new JArray();
                    for (int r2 = 0; r2 < cats.Length; r2++)
                    {
                        // Missing values are padded with 0, while a value that cannot convert to
                        // double throws and lands in the catch below.
                        grid[r2 + 1, c + 1] = r2 < vals.Count ? (double)vals[r2] : 0d;
                    }
                }
                for (int r = 0; r < cats.Length; r++)
                {
                    grid[r + 1, 0] = cats[r];
                }
                // записать блок одним присваиванием, затем растянуть таблицу ChartData
                ws.Range(ws.Cells(1, 1), ws.Cells(rows, cols)).Value2 = grid;
                try // старые Excel могут бросить — это ок, таблица и так заполнена
                {
                    ws.ListObjects(1).Resize(ws.Range(ws.Cells(1, 1), ws.Cells(rows, cols)));
                }
                catch { }
                // The address assumes the data sheet is named Sheet1, and a failure here is
                // ignored.
                try { chObj.SetSourceData("Sheet1!$A$1:$" + ColName(cols) + "$" + rows); }
                catch { }
                chObj.HasTitle = 0;
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("build_presentation: диаграмма не построилась (" + ex.Message + ") — заменяю таблицей");
                // The half-made chart goes, so only the table takes its place on the slide.
                try { if (shp != null) shp.Delete(); } catch { }
                return false;
            }
            finally
            {
                // Once the embedded workbook is opened, it is closed on both the success and the
                // failure path.
                try { if (wb != null) wb.Close(); } catch { }
            }
        }

        static string ColName(int n)
        {
            string s = "";
            // Letters are computed as bijective base 26, so 28 gives (27 % 26) = 1, which is "B",
            // then n becomes 1, which gives "A", for "AB"; zero or a negative number yields an
            // empty string.
            while (n > 0)
            {
                s = (char)('A' + (n - 1) % 26) + s;
                n = (n - 1) / 26;
            }
            return s;
        }
    }
}
