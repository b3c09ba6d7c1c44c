/*
 * Exposes a Word application object to a tool registry as five tools: read the active document's
 * paragraph outline, insert text, insert a table, replace text everywhere, and restyle one
 * paragraph. Register builds each ToolDef from a JSON parameter schema and a handler lambda that
 * captures the late-bound application object. Every handler calls ActiveDoc, so it acts on
 * whichever document is active at that moment. Paragraph indexes are 1-based and shared between
 * tools: the outline reports them, and the insert, table and style tools take them back. Caller
 * style names pass through StyleId, which turns them into the integers assigned to a range's
 * Style.
 */
using System;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent.Tools
{
    public static class WordTools
    {
        /// <summary>
        /// Maps a caller's style name, ignoring case, to the integer written into Range.Style. A
        /// null name becomes the empty string and, like any unlisted name such as "normal", falls
        /// to the default -1.
        /// </summary>
        private static int StyleId(string logical)
        {
            switch ((logical ?? "").ToLowerInvariant())
            {
                case "title": return -63;
                case "subtitle": return -75;
                case "heading 1": case "h1": return -2;
                case "heading 2": case "h2": return -3;
                case "heading 3": case "h3": return -4;
                case "quote": return -181;
                case "list bullet": case "bullet": return -49;
                default: return -1; // обычный
            }
        }

        /// <summary>
        /// app is late-bound, so a missing member or a wrong argument surfaces only at run time,
        /// when a handler executes.
        /// </summary>
        public static void Register(ToolRegistry reg, dynamic app)
        {
            reg.Add(new ToolDef
            {
                Name = "get_document_outline",
                Description = "Возвращает абзацы активного документа: индекс, стиль, текст (обрезан до 300 символов). Вызывай первым, чтобы понять структуру документа.",
                Parameters = ToolRegistry.Schema(("max_paragraphs", "number", "Максимум абзацев (по умолчанию 200)", false)),
                Handler = a =>
                {
                    dynamic doc = ActiveDoc(app);
                    int limit = a["max_paragraphs"] != null ? (int)a["max_paragraphs"] : 200;
                    var arr = new JArray();
                    int i = 0;
                    foreach (dynamic para in doc.Paragraphs)
                    {
                        // i is incremented before the limit check, so indexes start at 1 and match
                        // doc.Paragraphs(n) in the other tools; with the default limit of 200, the
                        // 201st paragraph ends the loop.
                        i++;
                        if (i > limit) break;
                        // Strips the paragraph mark and the cell-end character, so text inside
                        // table cells reads like ordinary paragraphs.
                        string txt = ((string)para.Range.Text).TrimEnd('\r', '\x07');
                        string style = "";
                        // Reading the style can throw for some ranges; that paragraph is then
                        // reported with an empty style instead of the whole outline failing.
                        try { style = (string)para.Range.Style.NameLocal; } catch (Exception) { }
                        // A 350-character paragraph comes back as its first 300 characters plus
                        // the ellipsis, 301 characters in all.
                        if (txt.Length > 300) txt = txt.Substring(0, 300) + "…";
                        arr.Add(new JObject { ["index"] = i, ["style"] = style, ["text"] = txt });
                    }
                    // paragraph_count is the full count, so a caller sees that the list was cut
                    // whenever it exceeds the number of returned entries.
                    return new JObject
                    {
                        ["document"] = (string)doc.Name,
                        ["paragraph_count"] = (int)doc.Paragraphs.Count,
                        ["paragraphs"] = arr,
                    };
                },
            });

            reg.Add(new ToolDef
            {
                Name = "insert_text",
                Description = "Вставляет текст (можно несколько абзацев через \\n) в конец документа, в начало или после указанного абзаца. Можно задать стиль.",
                Parameters = ToolRegistry.Schema(
                    ("text", "string", "Текст; '\\n' разделяет абзацы", true),
                    ("location", "string", "end | start | after_paragraph (по умолчанию end)", false),
                    ("paragraph_index", "number", "Индекс абзаца для location=after_paragraph", false),
                    ("style", "string", "Стиль: normal|title|subtitle|h1|h2|h3|quote|bullet", false)),
                Handler = a =>
                {
                    dynamic doc = ActiveDoc(app);
                    // Normalizes line endings so that each \n later becomes exactly one Word
                    // paragraph mark.
                    string text = ((string)a["text"]).Replace("\r\n", "\n");
                    string loc = (string)a["location"] ?? "end";

                    dynamic range;
                    int markBefore = 0;   // end: a leading break is the previous paragraph's mark
                    // After the last paragraph is the end: that position lies past the final mark.
                    if (loc == "after_paragraph" && (int)doc.Paragraphs((int)a["paragraph_index"]).Range.End >= (int)doc.Content.End) loc = "end";
                    if (loc == "start") range = doc.Range(0, 0);
                    else if (loc == "after_paragraph")
                    {
                        int pi = (int)a["paragraph_index"];
                        dynamic para = doc.Paragraphs(pi);
                        // A paragraph's End lies just past its mark, so the collapsed range sits
                        // at the start of the following paragraph.
                        int end = (int)para.Range.End;
                        range = doc.Range(end, end);
                    }
                    else // end
                    {
                        // Content.End - 1 sits just before the document's final paragraph mark,
                        // the last position where text can go.
                        int end = (int)doc.Content.End - 1;
                        range = doc.Range(end, end);
                        // Unless the document is empty (End of 1) or already ends in an empty
                        // paragraph, the text gets exactly one leading newline so it starts a new
                        // paragraph instead of extending the last one; "A\nB" becomes "\nA\nB".
                        if ((int)doc.Content.End > 1 && !((string)doc.Content.Text).EndsWith("\r\r"))
                            text = "\n" + text.TrimStart('\n');
                        // markBefore is also set when the caller's own text starts with \n, so
                        // that first mark is left out of the styled range too.
                        if (text.StartsWith("\n")) markBefore = 1;
                    }
                    // start and after_paragraph: the text ends in its own paragraph mark, so it never
                    // joins the paragraph that follows.
                    if ((loc == "start" || loc == "after_paragraph") && !text.EndsWith("\n")) text += "\n";
                    // Word uses \r as its paragraph mark.
                    string wordText = text.Replace("\n", "\r");
                    // InsertAfter on a collapsed range extends the range over the inserted text;
                    // past the previous paragraph's mark, the style set below lands on the new
                    // paragraphs only.
                    range.InsertAfter(wordText);
                    range.Start = (int)range.Start + markBefore;
                    if (a["style"] != null)
                    {
                        // A failed style assignment is only logged; the inserted text stays in the
                        // document.
                        try { range.Style = StyleId((string)a["style"]); } catch (Exception ex) { Log.Write("set Style: " + ex.Message); }
                    }
                    return null;
                },
            });

            reg.Add(new ToolDef
            {
                Name = "replace_text",
                Description = "Находит и заменяет текст по всему документу.",
                Parameters = ToolRegistry.Schema(("find", "string", "Что искать", true), ("replace", "string", "На что заменить", true), ("match_case", "boolean", "Учитывать регистр (по умолчанию false)", false)),
                Handler = a =>
                {
                    dynamic doc = ActiveDoc(app);
                    // Uses the Find object of the whole content. Clearing formatting on both the
                    // search and the replacement drops format criteria left from earlier searches,
                    // so only the text is matched.
                    dynamic find = doc.Content.Find;
                    find.ClearFormatting();
                    find.Replacement.ClearFormatting();
                    // match_case defaults to false when it is absent.
                    bool mc = a["match_case"] != null && (bool)a["match_case"];
                    // Arguments are positional in Find.Execute's order: find text, match case,
                    // whole word, wildcards, sounds-like, all word forms, forward, wrap, format,
                    // replacement text and replace mode. found reports whether the search text
                    // occurred at all.
                    bool found = (bool)find.Execute((string)a["find"], mc, false, false, false, false, true, 1, false, (string)a["replace"], 2);
                    return new JObject { ["found"] = found };
                },
            });

            reg.Add(new ToolDef
            {
                Name = "insert_table",
                Description = "Вставляет таблицу с данными (первая строка массива — заголовки) в конец документа или после указанного абзаца.",
                Parameters = ToolRegistry.Schema(
                    ("data", "string[][]", "Двумерный массив: первая строка — заголовки", true),
                    ("location", "string", "end | after_paragraph (по умолчанию end)", false),
                    ("paragraph_index", "number", "Индекс абзаца для after_paragraph", false),
                    ("header_bold", "boolean", "Жирные заголовки (по умолчанию true)", false)),
                Handler = a =>
                {
                    dynamic doc = ActiveDoc(app);
                    JArray data = (JArray)a["data"];
                    // cols is the longest row, so ragged rows still fit; [["a","b"],["c"]] gives a
                    // 2x2 table with cell (2,2) left empty.
                    int rows = data.Count, cols = 0;
                    foreach (JArray r in data) cols = Math.Max(cols, r.Count);
                    // Zero rows, or rows that are all empty, throw before the document is touched.
                    if (rows == 0 || cols == 0) throw new Exception("Пустые данные таблицы.");

                    dynamic range;
                    // Any location other than after_paragraph, including an absent one, goes to
                    // the end; this tool has no start option.
                    if ((string)a["location"] == "after_paragraph")
                    {
                        int pi = (int)a["paragraph_index"];
                        dynamic para = doc.Paragraphs(pi);
                        int pos = (int)para.Range.End;
                        range = doc.Range(pos, pos);
                    }
                    else
                    {
                        int end = (int)doc.Content.End - 1;
                        range = doc.Range(end, end);
                    }
                    dynamic table = doc.Tables.Add(range, rows, cols);
                    for (int r = 0; r < rows; r++)
                    {
                        JArray row = (JArray)data[r];
                        for (int cI = 0; cI < row.Count; cI++)
                        {
                            // A JSON null becomes an empty cell; any other token uses ToString, so
                            // a number appears as its JSON text.
                            string cellTxt = row[cI].Type == JTokenType.Null ? "" : row[cI].ToString();
                            // Word's Cell is 1-based, hence the +1 on both indexes.
                            table.Cell(r + 1, cI + 1).Range.Text = cellTxt;
                        }
                    }
                    // стиль границ и жирный заголовок
                    table.Borders.InsideLineStyle = 1; // wdLineStyleSingle
                    table.Borders.OutsideLineStyle = 1;
                    // header_bold defaults to true when absent, and only the first row is bolded.
                    if (a["header_bold"] == null || (bool)a["header_bold"])
                    {
                        if (rows > 0) table.Rows(1).Range.Font.Bold = 1;
                    }
                    // автоподбор
                    try { table.AutoFitBehavior(1); } catch (Exception) { }
                    return null;
                },
            });

            reg.Add(new ToolDef
            {
                Name = "apply_style",
                Description = "Применяет стиль к абзацу по его индексу (индексы — из get_document_outline).",
                Parameters = ToolRegistry.Schema(("paragraph_index", "number", "Индекс абзаца", true), ("style", "string", "normal|title|subtitle|h1|h2|h3|quote|bullet", true)),
                Handler = a =>
                {
                    dynamic doc = ActiveDoc(app);
                    dynamic para = doc.Paragraphs((int)a["paragraph_index"]);
                    // Unlike insert_text, a failing style assignment here throws out of the
                    // handler.
                    para.Range.Style = StyleId((string)a["style"]);
                    return null;
                },
            });
        }

        /// <summary>
        /// Resolved on every call, so switching documents between tool calls changes the target;
        /// throws when no document is open.
        /// </summary>
        private static object ActiveDoc(dynamic app)
        {
            dynamic d = app.ActiveDocument;
            if (d == null) throw new Exception("Нет открытого документа.");
            return d;
        }
    }
}
