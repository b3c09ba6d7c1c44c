using Newtonsoft.Json.Linq;
using System;

namespace DeepSeekAgent.Tools
{
    /// <summary>跨应用工具</summary>
    public static partial class CrossAppTools
    {
        /// <summary>
        /// Builds a table sized to the widest row; shorter rows leave their trailing cells empty.
        /// Every row must be a JArray or the cast fails. Returns whether the table was made.
        /// </summary>
        private static bool AddTableShape(object sl, JArray rows, Style st)
        {
            // Any failure, including a bad cast or an interop error, is swallowed and reported as
            // false, so the slide may be left with no table or a partly filled one.
            try
            {
                int rowCount = rows.Count;
                int colCount = 0;
                foreach (JToken r in rows) colCount = Math.Max(colCount, ((JArray)r).Count);
                if (rowCount == 0 || colCount == 0) return false;

                // Height grows 30 per row from 34 and is capped at 370, e.g. 5 rows give 154 and
                // 13 or more give 370.
                float h = Math.Min(370, 34 + (rowCount - 1) * 30);
                dynamic ts = ((dynamic)sl).Shapes.AddTable(rowCount, colCount, 60, 130, 840, h);
                dynamic tbl = ts.Table;
                for (int i = 0; i < rowCount; i++)
                {
                    JArray row = (JArray)rows[i];
                    for (int j = 0; j < row.Count; j++)
                    {
                        // Office table cells are 1-based.
                        dynamic cell = tbl.Cell(i + 1, j + 1);
                        dynamic tr = cell.Shape.TextFrame.TextRange;
                        tr.Text = row[j].ToString();
                        tr.Font.Name = st.BodyFont;
                        tr.Font.Size = rowCount > 8 ? 12 : 14;
                        // 16777215 is white; -1 is the interop true value for Bold.
                        if (i == 0) { tr.Font.Bold = -1; tr.Font.Color.RGB = 16777215; cell.Shape.Fill.ForeColor.RGB = st.Accent; }
                        else { tr.Font.Color.RGB = st.Dark; }
                    }
                }
                return true;
            }
            catch { return false; }
        }
    }
}
