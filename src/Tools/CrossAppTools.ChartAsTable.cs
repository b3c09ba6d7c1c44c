/*
 * Flattens a chart object into a grid of strings. The first row holds an empty corner cell and the
 * series names, then each category gets a row with its label and each series' value at that index.
 * With no categories, only the header row is returned.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Net.Http; using System.Text; using System.Text.RegularExpressions; using System.Threading.Tasks; using System.Windows.Forms; using Newtonsoft.Json; using Newtonsoft.Json.Linq;

namespace DeepSeekAgent.Tools
{
    public static partial class CrossAppTools
    {
        // ── Converters ────────────────────────────────────────────────────────
        private static JArray ChartAsTable(JObject chart)
        {
            var tbl = new JArray();
            var cats   = chart["categories"] as JArray;
            var series = chart["series"]     as JArray ?? new JArray();

            // Header row: "" + series names
            var headerRow = new JArray { "" };
            foreach (JObject s in series)
                headerRow.Add((string)s["name"] ?? "Ряд");
            tbl.Add(headerRow);

            // Data rows: category label + values
            for (int i = 0; i < (cats?.Count ?? 0); i++)
            {
                var row = new JArray { cats[i].ToString() };
                foreach (var s in series)
                {
                    var vals = (s as JObject)?["values"] as JArray;
                    // A missing or shorter values array gives an empty cell, so rows stay aligned
                    // with the header. For example, with 3 categories and a 2-value series, row
                    // 3's cell is "".
                    row.Add(vals != null && i < vals.Count ? vals[i].ToString() : "");
                }
                tbl.Add(row);
            }
            return tbl;
        }
    }
}
