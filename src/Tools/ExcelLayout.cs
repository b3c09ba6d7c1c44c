using System;
using System.Collections.Generic;
using System.Globalization;

namespace DeepSeekAgent.Tools
{
    // Проверки верстки активного листа открытой книги Excel.
    //
    // Мелкий шрифт и обрезанный текст проверяются всегда. С deep дополнительно
    // проверяются параметры страницы: ширина таблицы против печатного поля,
    // повтор шапки длинной таблицы и поля печати.
    // Читаются не больше MaxRows строк и MaxCols столбцов, чтобы не ждать COM на больших листах.
    public static class ExcelLayout
    {
        const int MaxRows = 300;
        const int MaxCols = 40;
        const int MinFontSize = 9;

        public static List<string> Inspect(object app, ICollection<string> disabled,
                                        int maxProblems, bool deep)
        {
            var result = new List<string>();
            dynamic ws;
            try
            {
                ws = ((dynamic)app).ActiveSheet;
                if ((object)ws == null) return result;
            }
            catch { return result; }

            string sheetName = "";
            try { sheetName = (string)ws.Name; } catch { }

            Action<string, string> add = delegate(string code, string text)
            {
                // Findings past maxProblems and codes switched off in disabled are dropped
                // silently, so a disabled code never takes up a slot.
                if (result.Count < maxProblems && !FormatRules.Off(disabled, code))
                    result.Add(FormatRules.Tag(code, "лист «" + sheetName + "»: " + text));
            };

            // Смотрим, где стоят данные, а не от A1, иначе таблица с F2 дала бы 6 «столбцов».
            int rows = 0, cols = 0, row0 = 1, col0 = 1;
            dynamic used;
            try
            {
                used = ws.UsedRange;
                rows = (int)used.Rows.Count;
                cols = (int)used.Columns.Count;
                row0 = (int)used.Row;
                col0 = (int)used.Column;
                // A sheet with at most one used cell has no table to check.
                if (rows <= 1 && cols <= 1) return result;
            }
            catch { return result; }

            // Шрифт данных: вставка с чужого листа часто тащит за собой 8-й пункт,
            // который на печать не читается.
            try
            {
                // Excel gives null for Font.Size when the range mixes sizes, so the font check
                // runs only on a range with one uniform size.
                object font = used.Font.Size;
                if (font != null)
                {
                    double size = Convert.ToDouble(font, CultureInfo.InvariantCulture);
                    if (size < MinFontSize)
                        add(FormatRules.FontSize, "шрифт " + Num(size) + " пт — мельче читаемого минимума " + MinFontSize + " пт.");
                }
            }
            catch { }

            try
            {
                int kr = Math.Min(rows, MaxRows);
                int kc = Math.Min(cols, MaxCols);
                dynamic range = ws.Range[ws.Cells[row0, col0], ws.Cells[row0 + kr - 1, col0 + kc - 1]];
                // Value2 is a scalar rather than an array for a single cell, so the cast gives
                // null and the truncation check is skipped.
                object[,] vals = range.Value2 as object[,];

                if (vals != null)
                {
                    // Ширина столбцов в символах - нужна, чтобы понять, где текст не помещается.
                    var width = new double[kc + 1];
                    for (int c = 1; c <= kc; c++)
                    {
                        // ColumnWidth is measured in characters of the standard font, so it can be
                        // compared with string length; 8.43 is Excel's default width.
                        try { width[c] = (double)ws.Columns[col0 + c - 1].ColumnWidth; }
                        catch { width[c] = 8.43; }
                    }

                    int truncated = 0;
                    string example = null;
                    for (int r = 1; r <= kr; r++)
                    {
                        for (int c = 1; c <= kc; c++)
                        {
                            string s = vals[r, c] as string;
                            if (string.IsNullOrEmpty(s) || s.Length < 4) continue;
                            // Текст длиннее ширины ячейки, а соседняя справа занята - его не видно целиком.
                            if (c < kc && vals[r, c + 1] != null && s.Length > width[c] * 1.15)
                            {
                                truncated++;
                                if (example == null)
                                    example = Address(col0 + c - 1, row0 + r - 1) + " («" +
                                              (s.Length > 25 ? s.Substring(0, 25) + "…" : s) + "»)";
                            }
                        }
                    }
                    if (truncated > 0)
                        add(FormatRules.Truncated, "в " + truncated + " ячейках текст визуально обрезан соседней, например " +
                            example + ". Подбери ширину столбцов (Columns.AutoFit) или включи перенос по словам.");
                }
            }
            catch (Exception e) { Log.Write("ExcelLayout.values: " + e.Message); }

            if (!deep) return result;

            // Поля и печатная область.
            try
            {
                dynamic ps = ws.PageSetup;

                // Ширина печатного поля: лист A4 в пунктах минус поля.
                double pagePt = 595.3; // А4 портрет в пунктах (21 см); альбом - 841.9 (29.7 см)
                // Orientation 2 is landscape. If the read fails, the portrait width is kept.
                try { if ((int)ps.Orientation == 2) pagePt = 841.9; } catch { }
                double area = pagePt;
                // If the margins cannot be read, the whole page width is used, which makes a width
                // finding less likely.
                try { area = pagePt - (double)ps.LeftMargin - (double)ps.RightMargin; } catch { }

                // Ширина самой таблицы.
                double tableW = 0;
                for (int c = 0; c < Math.Min(cols, MaxCols); c++)
                {
                    try
                    {
                        // Columns is indexed absolutely, so c counts from 0 and is offset by col0.
                        tableW += (double)ws.Columns[col0 + c].Width;
                    }
                    catch { }
                }

                bool fits = false;
                // Zoom holds a number when scaling is on, and then the bool cast throws and fits
                // stays false. The table counts as fitted only when Zoom is off and the page width
                // is one page.
                try { fits = !(bool)ps.Zoom && (int)ps.FitToPagesWide == 1; }
                catch { }
                // The 2 pt tolerance absorbs rounding between column widths and margins.
                if (tableW > area + 2 && !fits)
                    add(FormatRules.PrintWidth, "таблица шире страницы (" + Num(Gost.ToMm(tableW)) + " мм против " +
                        Num(Gost.ToMm(area)) + " мм) и не вписана в печать. Поставь PageSetup.Zoom = false и " +
                        "FitToPagesWide = 1 либо разверни лист альбомно.");

                // Повтор шапки при печати длинной таблицы.
                if (rows > 50)
                {
                    string titles = "";
                    // PrintTitleRows may come back null, so it is read as empty to keep the Length
                    // check valid.
                    try { titles = (string)ps.PrintTitleRows ?? ""; } catch { }
                    if (titles.Length == 0)
                        add(FormatRules.PrintTitles, "строк " + rows + ", а шапка при печати не повторяется. Задай " +
                            "PageSetup.PrintTitleRows = \"$" + row0 + ":$" + row0 + "\".");
                }

                // Поля печати: слишком узкое левое поле.
                try
                {
                    double lMm = Gost.ToMm((double)ps.LeftMargin);
                    if (lMm < 9)
                        add(FormatRules.Margins, "поля печати меньше 10 мм (" + Num(lMm) + " мм слева).");
                }
                catch { }
            }
            catch (Exception e) { Log.Write("ExcelLayout.PageSetup: " + e.Message); }
            return result;
        }

        // 1-based индекс столбца и строка - в адрес A1, каким его читает пользователь.
        static string Address(int col, int row)
        {
            string letters = "";
            while (col > 0)
            {
                // Bijective base-26 has no zero digit, hence the -1 at each step: 28 gives d=1
                // 'B', then col=1 gives 'A', so the result is "AB".
                int d = (col - 1) % 26;
                letters = (char)('A' + d) + letters;
                col = (col - 1) / 26;
            }
            return letters + row;
        }

        /// <summary>
        /// Rounds to one decimal and uses a comma separator for Russian-language text: 12.34
        /// becomes "12,3".
        /// </summary>
        static string Num(double v) { return Math.Round(v, 1).ToString(CultureInfo.InvariantCulture).Replace('.', ','); }
    }
}
