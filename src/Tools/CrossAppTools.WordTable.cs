/*
 * Inserts a jagged JSON array as a Word table at the selection through late-bound COM calls, fills
 * and styles every cell, makes the first row a header, then moves the selection past the table and
 * restores body formatting.
 */
using System;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent.Tools
{
    public static partial class CrossAppTools
    {
        private static void AddWordTable(dynamic app, dynamic doc, dynamic sel,
                                         JArray rows, Style st)
        {
            int rowsCount = rows.Count;
            int cols = 0;
            // Columns follow the widest row, so rows of lengths 2, 4 and 3 give 4 columns, and
            // shorter rows leave their trailing cells blank.
            foreach (JToken rAny in rows) cols = Math.Max(cols, ((JArray)rAny).Count);
            if (rowsCount == 0 || cols == 0) return;

            dynamic tbl = doc.Tables.Add(sel.Range, rowsCount, cols);
            try
            {
                tbl.Borders.InsideLineStyle = 1;
                tbl.Borders.OutsideLineStyle = 1;
            }
            catch { }

            for (int r = 0; r < rowsCount; r++)
            {
                JArray row = (JArray)rows[r];
                for (int c = 0; c < row.Count; c++)
                {
                    // Word cell indices start at 1.
                    dynamic cell = tbl.Cell(r + 1, c + 1);
                    cell.Range.Text = row[c].ToString();
                    cell.Range.Font.Name = st.BodyFont;
                    // Tables with more than 12 rows use size 10.
                    cell.Range.Font.Size = rowsCount > 12 ? 10 : 11;
                }
            }

            // If header styling throws, the error is ignored and the filled table stays in place.
            try
            {
                dynamic header = tbl.Rows(1).Range;
                header.Font.Bold = -1;
                header.Font.Color = 0xFFFFFF;
                header.Shading.BackgroundPatternColor = st.Accent;
            }
            catch { }
            try { tbl.AutoFitBehavior(1); } catch { }

            sel.EndKey(6);
            ResetBodyFont(sel, st);
            sel.TypeParagraph();
        }
    }
}
