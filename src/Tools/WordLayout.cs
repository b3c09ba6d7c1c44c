/*
 * Checks the active Word document's layout against a formatting standard and returns tagged
 * problem messages. Inspect reads the page margins, then walks up to the first 300 paragraphs to
 * tally font sizes and typefaces and to count body paragraphs that are not justified, have the
 * wrong first-line indent or use wide line spacing. It then checks table and inline picture widths
 * against the text width, and in deep mode checks page numbering. Every finding goes through one
 * local callback, which enforces the problem limit and the disabled set. Each COM read sits in its
 * own try block, so one failing property skips only that check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DeepSeekAgent.Tools
{
    /// <summary>
    /// Деталі оформлення Word за ГОСТ Р 7.0.97-2025 у поточному документі: поля
    /// сторінки, гарнітура й розмір шрифту основного тексту, вирівнювання,
    /// абзацний відступ, міжрядковий інтервал, ширина таблиць і картинок,
    /// нумерація сторінок.
    /// </summary>
    public static class WordLayout
    {
        /// <summary>
        /// Trimmed paragraphs shorter than this count toward font statistics but are not treated as
        /// body text, so short lines such as captions or list items skip the alignment, indent and
        /// spacing checks.
        /// </summary>
        private const int BodyMinChars = 60;
        /// <summary>
        /// The paragraph walk stops after this many paragraphs, counting empty ones, so on long
        /// documents the statistics cover only the beginning.
        /// </summary>
        private const int MaxParagraphs = 300;

        public static List<string> Inspect(dynamic app, ICollection<string> disabled,
                                           int maxProblems, bool deep)
        {
            // On a missing or unreadable ActiveDocument the empty list is returned, so callers see
            // no problems rather than an error.
            var result = new List<string>();
            dynamic doc;
            try
            {
                doc = app.ActiveDocument;
                if (doc == null) return result;
            }
            catch { return result; }

            // Once maxProblems messages are collected, later findings are dropped silently, so
            // checks that run earlier win when the limit is hit.
            Action<string, string> add = (code, text) =>
            {
                if (result.Count >= maxProblems) return;
                if (FormatRules.Off(disabled, code)) return;
                result.Add(FormatRules.Tag(code, text));
            };

            // 1. Поля
            double bodyWidth = 0;
            try
            {
                dynamic setup = doc.PageSetup;
                double left = (double)setup.LeftMargin;
                double right = (double)setup.RightMargin;
                double top = (double)setup.TopMargin;
                double bottom = (double)setup.BottomMargin;
                // Мінімальні поля: ліве 20 мм, праве 10, верхнє й нижнє по 20.
                bodyWidth = (double)setup.PageWidth - left - right;
                CheckMargin(add, "левое", left, Gost.MarginLeftMm);
                CheckMargin(add, "правое", right, Gost.MarginRightMm);
                CheckMargin(add, "верхнее", top, Gost.MarginTopMm);
                CheckMargin(add, "нижнее", bottom, Gost.MarginBottomMm);
            }
            catch (Exception ex) { Log.Write("WordLayout.PageSetup: " + ex.Message); }

            // 2-5. Абзаци
            var sizes = new Dictionary<double, int>();
            var fonts = new Dictionary<string, int>();
            // The counts are compared with bodyCount after the loop. firstBodyIndex and
            // firstBodyIndent keep only the first offending paragraph's position and indent value
            // for the messages.
            int bodyCount = 0, notJustified = 0, badIndent = 0, badSpacing = 0;
            int firstBodyIndex = 0;
            double firstBodyIndent = double.NaN;
            try
            {
                int index = 0;
                foreach (dynamic paragraph in doc.Paragraphs)
                {
                    // The index counts every paragraph, empty ones included, so the reported
                    // paragraph number is its 1-based position in the document.
                    index++;
                    if (index > MaxParagraphs) break;
                    string text;
                    // Word paragraph text ends with a paragraph mark and, in table cells, an
                    // end-of-cell mark, so these are stripped before the length tests.
                    try { text = ((((string)paragraph.Range.Text) ?? "")).TrimEnd('\r', '\u0007', '\n'); }
                    catch { continue; }
                    if (text.Trim().Length == 0) continue;

                    bool inTable = false;
                    try { inTable = (int)paragraph.Range.Tables.Count > 0; } catch { }

                    try
                    {
                        // Font statistics are gathered before the table, length and heading
                        // filters, so every non-empty paragraph votes. A size outside 0 to 100,
                        // such as the value Word reports for mixed sizes, is ignored, and so is an
                        // empty font name.
                        double size = (double)paragraph.Range.Font.Size;
                        if (size > 0 && size < 100) Bump(sizes, size);
                        string font = ((((string)paragraph.Range.Font.Name)) ?? "");
                        if (!string.IsNullOrEmpty(font)) Bump(fonts, font);
                    }
                    catch { }

                    if (inTable || text.Trim().Length < BodyMinChars) continue;

                    // Заголовки — окреме тіло: для них вирівнювання по ширині
                    // й відступ не вимагають.
                    bool heading = false;
                    try
                    {
                        // Heading detection relies only on the localized style name containing one
                        // of these words, in Russian or English.
                        string style = (((((string)paragraph.Range.Style.NameLocal)) ?? "")).ToLowerInvariant();
                        heading = style.Contains("заголовок") || style.Contains("heading")
                               || style.Contains("название") || style.Contains("title")
                               || style.Contains("подзаголовок") || style.Contains("subtitle");
                    }
                    catch { }
                    if (heading) continue;

                    // List paragraphs still count as body paragraphs even though their indent is
                    // not checked below.
                    bodyCount++;
                    try
                    {
                        if ((int)paragraph.Alignment != 3) // wdAlignParagraphJustify
                        {
                            notJustified++;
                            if (firstBodyIndex == 0) firstBodyIndex = index;
                        }
                    }
                    catch { }
                    try
                    {
                        // Списки дають свої відступи — їх не чіпаємо.
                        bool isList = false;
                        try { isList = (int)paragraph.Range.ListFormat.ListType != 0; } catch { }
                        if (!isList)
                        {
                            double firstLine = (double)paragraph.FirstLineIndent;
                            // A paragraph counts as badly indented when its first-line indent
                            // differs from the standard value by more than 6 points.
                            if (Math.Abs(firstLine - Gost.IndentPt) > 6) // 1,25 см, допуск 2,1 мм
                            {
                                badIndent++;
                                if (double.IsNaN(firstBodyIndent)) firstBodyIndent = firstLine;
                            }
                        }
                    }
                    catch { }
                    try
                    {
                        // Single, 1.5-line and exact rules pass. With the multiple rule, Word
                        // gives LineSpacing in points where 12 is one line, so 18.1 allows a
                        // multiplier of up to 1.5.
                        int rule = (int)paragraph.LineSpacingRule;
                        if (rule == 2) // подвійний — ширше за 1,5
                            badSpacing++;
                        else if (rule == 5 && (double)paragraph.LineSpacing > 18.1) // множник понад 1,5
                            badSpacing++;
                    }
                    catch { }
                }
            }
            catch (Exception ex) { Log.Write("WordLayout.Paragraphs: " + ex.Message); }

            // Top returns 0 when no size was collected, and that skips the font-size check.
            double mainSize = Top(sizes);
            if (mainSize > 0)
            {
                // Допустимий основний розмір — від 12 до 14 пт.
                if (mainSize < Gost.FontMin || mainSize > Gost.FontMax)
                    add(FormatRules.FontSize,
                        "основной размер шрифта — " + Num(mainSize) + " пт, по ГОСТ Р 7.0.97-2025 нужен "
                        + Gost.FontMin + ", 13 или " + Gost.FontMax + " пт.");
            }
            // Three or more typefaces trigger the warning. Only the first three names in
            // enumeration order are shown, not the most frequent ones.
            if (fonts.Count > 2)
                add(FormatRules.FontMix,
                    "в документе " + fonts.Count + " гарнитур (" + string.Join(", ", Names(fonts, 3)) + "…). Оставь одну на весь документ.");

            if (bodyCount > 0)
            {
                // Integer division makes this a strict majority. With 5 body paragraphs, 5/2 is 2,
                // so 3 unjustified ones are needed, while a single body paragraph is enough on its
                // own.
                if (notJustified > bodyCount / 2)
                    add(FormatRules.Align, "основной текст не выровнен по ширине (" + notJustified + " из " + bodyCount
                        + " абзацев, первый — абзац " + firstBodyIndex + "). По ГОСТ Р 7.0.97-2025 текст выравнивается по ширине.");
                // The indent found is converted from points to millimetres and then divided by 10
                // to give centimetres.
                if (badIndent > bodyCount / 2)
                    add(FormatRules.Indent, "абзацный отступ " + (!double.IsNaN(firstBodyIndent) ? Num(Gost.ToMm(firstBodyIndent) / 10.0) + " см" : "не задан")
                        + " (" + badIndent + " из " + bodyCount + " абзацев), по ГОСТ Р 7.0.97-2025 нужен 1,25 см.");
                // Unlike alignment and indent, a single paragraph with wide spacing is enough to
                // report.
                if (badSpacing > 0)
                    add(FormatRules.LineSpacing, "у " + badSpacing + " абзацев межстрочный интервал больше 1,5. По ГОСТ Р 7.0.97-2025 допустим интервал 1–1,5.");
            }

            // 6. Ширина таблиць
            if (bodyWidth > 0)
            {
                try
                {
                    int count = 0;
                    // Only the first 20 tables are checked. The counter advances before a table is
                    // skipped, so the reported number matches the table's position in the
                    // document.
                    foreach (dynamic table in doc.Tables)
                    {
                        count++;
                        if (count > 20) break;
                        double width = 0;
                        try
                        {
                            // Table width is the sum of column widths. If reading the columns
                            // throws, the table is skipped.
                            foreach (dynamic column in table.Columns) width += (double)column.Width;
                        }
                        catch { continue; }
                        // A 2-point tolerance keeps tables that exactly fill the text width from
                        // being flagged through rounding.
                        if (width > bodyWidth + 2)
                            add(FormatRules.Overflow, "таблица " + count + " шире полосы набора (" + Num(Gost.ToMm(width)) + " мм против "
                                + Num(Gost.ToMm(bodyWidth)) + " мм). Сузь столбцы или разверни лист альбомно.");
                    }
                }
                catch { }

                try
                {
                    int count = 0;
                    foreach (dynamic shape in doc.InlineShapes)
                    {
                        count++;
                        if (count > 20) break;
                        // Inline pictures use the same 20-item limit and 2-point tolerance as
                        // tables. Floating shapes are not in this collection.
                        if ((double)shape.Width <= bodyWidth + 2) continue;
                        add(FormatRules.Overflow, "картинка " + count + " шире полосы набора (" + Num(Gost.ToMm((double)shape.Width))
                            + " мм против " + Num(Gost.ToMm(bodyWidth)) + " мм). Уменьши её по ширине полей.");
                    }
                }
                catch { }
            }

            // 7. Число аркушів і нумерація (лише в глибокій перевірці).
            if (deep)
            {
                try
                {
                    int pages = (int)doc.ComputeStatistics(2); // wdStatisticPages
                    // A one-page document needs no numbering, so only documents with two or more
                    // pages are checked.
                    if (pages > 1 && !(HasPageNumber(doc)))
                        add(FormatRules.PageNumbers, "в документе " + pages + " страницы, а нумерации нет. По ГОСТ Р 7.0.97-2025 номера ставятся посередине верхнего поля, начиная со второй страницы.");
                }
                catch (Exception ex) { Log.Write("WordLayout.pages: " + ex.Message); }
            }

            return result;
        }

        /// <summary>Чи стоїть у колонтитулах поле нумерації сторінок.</summary>
        private static bool HasPageNumber(dynamic doc)
        {
            try
            {
                // Numbering in any header or footer of any section counts as present. Any
                // exception reports it as missing.
                foreach (dynamic section in doc.Sections)
                {
                    if (HasPageField(section.Headers) || HasPageField(section.Footers)) return true;
                }
            }
            catch { }
            return false;
        }

        private static bool HasPageField(dynamic collection)
        {
            try
            {
                foreach (dynamic item in collection)
                {
                    try
                    {
                        // A header counts as numbered if it has page-number objects or contains a
                        // page field. An error on one header or footer moves on to the next.
                        if ((int)item.PageNumbers.Count > 0) return true;
                        foreach (dynamic field in item.Range.Fields)
                        {
                            if ((int)field.Type == 33) // wdFieldPage
                                return true;
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }

        private static void CheckMargin(Action<string, string> add, string which,
                                        double points, double requiredMm)
        {
            double mm = Gost.ToMm(points);
            // A 1 mm tolerance applies, so with a required 20 mm a margin of 19.2 mm passes and
            // 18.9 mm is reported.
            if (mm < requiredMm - 1)
                add(FormatRules.Margins, which + " поле — " + Num(mm) + " мм, по ГОСТ Р 7.0.97-2025 нужно не меньше " + Num(requiredMm) + " мм.");
        }

        private static void Bump<T>(Dictionary<T, int> counter, T key)
        {
            int current;
            // Increments the key's count, starting at 1 for a new key.
            counter[key] = counter.TryGetValue(key, out current) ? current + 1 : 1;
        }

        private static double Top(Dictionary<double, int> counter)
        {
            double bestKey = 0;
            int bestValue = 0;
            foreach (var pair in counter)
            {
                // The strict comparison keeps the first pair seen on a tie. An empty counter gives
                // 0.
                if (pair.Value > bestValue)
                {
                    bestValue = pair.Value;
                    bestKey = pair.Key;
                }
            }
            return bestKey;
        }

        private static string[] Names(Dictionary<string, int> counter, int take)
        {
            var names = new List<string>();
            foreach (var pair in counter)
            {
                names.Add(pair.Key);
                if (names.Count >= take) break;
            }
            return names.ToArray();
        }

        private static string Num(double v)
        {
            // Rounds to one decimal and uses a comma as the separator, so 12.345 becomes "12,3"
            // and 14 becomes "14".
            return Math.Round(v, 1).ToString(CultureInfo.InvariantCulture).Replace('.', ',');
        }
    }
}
