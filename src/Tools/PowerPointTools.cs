/*
 * Exposes PowerPoint automation to a tool registry as named JSON-driven tools that read the slide
 * outline, add or delete slides, and fill in titles, body text, tables and speaker notes. Register
 * captures the application object once, and every handler calls ActivePres on each invocation, so
 * tools act on whichever presentation is active at call time. The handlers read arguments from a
 * JSON object and go through late-bound COM calls. SetBodyText is shared by add_slide and
 * set_slide_text, so both place body text by the same placeholder rules.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent.Tools
{
    public static class PowerPointTools
    {
        /// <summary>Активная презентация PowerPoint.</summary>
        private static dynamic ActivePres(dynamic app)
        {
            dynamic pres = app.ActivePresentation;
            // Every handler begins here, so a missing presentation becomes one exception with a
            // readable message instead of a failure deeper in the handler.
            if (pres == null) throw new Exception("Нет открытой презентации.");
            return pres;
        }

        /// <summary>Нативные макеты PowerPoint: 1=Title, 2=Title+Content, 11=Title only, 12=Blank, 3=Two Content.</summary>
        private static int LayoutId(string name)
        {
            // Matching is case-insensitive, and a null name or any unknown name falls through to
            // 2. For example, "Blank" is lowered to "blank" and gives 12, while "bullets" gives 2.
            switch ((name ?? "title_content").ToLowerInvariant())
            {
                case "title": return 1;
                case "blank": return 12;
                case "title_only": return 11;
                case "two_content": return 3;
                default: return 2;
            }
        }

        /// <summary>
        /// Adds six tools. Each handler closes over app and resolves the presentation again on
        /// every call.
        /// </summary>
        public static void Register(ToolRegistry reg, dynamic app)
        {
            reg.Add(new ToolDef
            {
                Name = "get_presentation_outline",
                Description = "Возвращает структуру активной презентации: номера слайдов, макеты и тексты фигур. Вызывай первым.",
                Parameters = ToolRegistry.Schema(),
                Handler = _ =>
                {
                    dynamic pres = ActivePres(app);
                    var slides = new JArray();
                    foreach (dynamic slide in pres.Slides)
                    {
                        var shapes = new JArray();
                        foreach (dynamic shape in slide.Shapes)
                        {
                            try
                            {
                                // The Office tri-state uses -1 for true, so shapes without a text
                                // frame or with an empty one are left out. Shapes whose properties
                                // throw are skipped by the empty catch.
                                if ((int)shape.HasTextFrame == -1 && (int)shape.TextFrame.HasText == -1)
                                {
                                    string txt = (string)shape.TextFrame.TextRange.Text;
                                    // Long text is cut to keep the outline small. A 350-character
                                    // text becomes its first 300 characters plus an ellipsis, 301
                                    // in all.
                                    if (txt.Length > 300) txt = txt.Substring(0, 300) + "…";
                                    shapes.Add(new JObject { ["name"] = (string)shape.Name, ["text"] = txt });
                                }
                            }
                            catch { }
                        }
                        // The layout is the raw numeric value, in the same numbering that LayoutId
                        // produces.
                        slides.Add(new JObject
                        {
                            ["index"] = (int)slide.SlideIndex,
                            ["layout"] = (int)slide.Layout,
                            ["shapes"] = shapes
                        });
                    }
                    return new JObject
                    {
                        ["presentation"] = (string)pres.Name,
                        ["slide_count"] = (int)pres.Slides.Count,
                        ["slides"] = slides
                    };
                }
            });

            reg.Add(new ToolDef
            {
                Name = "add_slide",
                Description = "Добавляет слайд. layout: title (титульный) | title_content (заголовок+буллеты) | title_only | two_content | blank.",
                Parameters = ToolRegistry.Schema(
                    ("title", "string", "Заголовок слайда", false),
                    ("bullets", "string[]", "Строки-буллеты для области содержимого", false),
                    ("layout", "string", "Макет (по умолчанию title_content)", false),
                    ("position", "number", "Позиция слайда (по умолчанию — в конец)", false)),
                Handler = a =>
                {
                    dynamic pres = ActivePres(app);
                    // Without a position the slide is appended. With 5 slides, pos becomes 6. An
                    // explicit position is passed through unchecked.
                    int pos = a["position"] != null ? (int)a["position"] : (int)pres.Slides.Count + 1;
                    dynamic slide = pres.Slides.Add(pos, LayoutId((string)a["layout"]));
                    if (a["title"] != null)
                    {
                        // A failure to set the title, such as on a layout without a title
                        // placeholder, is logged and the slide is still kept and returned.
                        try { slide.Shapes.Title.TextFrame.TextRange.Text = (string)a["title"]; }
                        catch (Exception ex) { Log.Write($"add_slide title: {ex.Message}"); }
                    }
                    var bullets = a["bullets"] as JArray;
                    if (bullets != null && bullets.Count > 0)
                        SetBodyText(slide, string.Join("\r", ToStrings(bullets)));
                    // A failure to select the new slide is ignored and does not affect the result.
                    try { slide.Select(); } catch { }
                    return new JObject { ["slide_index"] = (int)slide.SlideIndex };
                }
            });

            reg.Add(new ToolDef
            {
                Name = "set_slide_text",
                Description = "Задаёт текст заголовка или содержимого существующего слайда. Строки через \\n станут абзацами/буллетами.",
                Parameters = ToolRegistry.Schema(
                    ("slide_index", "number", "Номер слайда (с 1)", true),
                    ("target", "string", "title | body", true),
                    ("text", "string", "Текст; '\\n' — новый абзац", true)),
                Handler = a =>
                {
                    dynamic pres = ActivePres(app);
                    dynamic slide = pres.Slides((int)a["slide_index"]);
                    // The order of the replacements matters. "a\r\nb" becomes "a\nb" and then
                    // "a\rb". Replacing "\n" first would turn "\r\n" into "\r\r" and leave an
                    // empty paragraph.
                    string v = ((string)a["text"]).Replace("\r\n", "\n").Replace("\n", "\r");
                    // Only the exact string "title" targets the title. Anything else, including
                    // "Title", writes the body.
                    if ((string)a["target"] == "title")
                        slide.Shapes.Title.TextFrame.TextRange.Text = v;
                    else
                        SetBodyText(slide, v);
                    return null;
                }
            });

            reg.Add(new ToolDef
            {
                Name = "add_table_to_slide",
                Description = "Добавляет таблицу с данными на слайд (первая строка массива — заголовки).",
                Parameters = ToolRegistry.Schema(
                    ("slide_index", "number", "Номер слайда (с 1)", true),
                    ("data", "string[][]", "Двумерный массив данных", true)),
                Handler = a =>
                {
                    dynamic pres = ActivePres(app);
                    dynamic slide = pres.Slides((int)a["slide_index"]);
                    var data = (JArray)a["data"];
                    int rows = data.Count, cols = 0;
                    // Column count is the widest row. For rows of 3 and 2 cells the table is 2x3,
                    // and the third cell of the second row stays empty. A row that is not an array
                    // fails the cast.
                    foreach (JArray r in data) cols = Math.Max(cols, r.Count);
                    if (rows == 0 || cols == 0) throw new Exception("Пустые данные таблицы.");
                    // The table is 600 points wide at 60,120, with a height of 30 points per row,
                    // so 4 rows give 120.
                    dynamic shape = slide.Shapes.AddTable(rows, cols, 60, 120, 600, 30 * rows);
                    dynamic tbl = shape.Table;
                    for (int r = 0; r < rows; r++)
                    {
                        var row = (JArray)data[r];
                        for (int c = 0; c < row.Count; c++)
                        {
                            // JSON null becomes an empty cell. Other tokens use ToString, so 42
                            // becomes "42". Cell indices are 1-based, hence the +1.
                            string v = row[c].Type == JTokenType.Null ? "" : row[c].ToString();
                            tbl.Cell(r + 1, c + 1).Shape.TextFrame.TextRange.Text = v;
                        }
                    }
                    return null;
                }
            });

            reg.Add(new ToolDef
            {
                Name = "delete_slide",
                Description = "Удаляет слайд по номеру.",
                Parameters = ToolRegistry.Schema(
                    ("slide_index", "number", "Номер слайда (с 1)", true)),
                Handler = a =>
                {
                    dynamic pres = ActivePres(app);
                    // Deleting shifts every later slide down by one index. Indices taken from an
                    // earlier outline are stale after this call.
                    pres.Slides((int)a["slide_index"]).Delete();
                    return null;
                }
            });

            reg.Add(new ToolDef
            {
                Name = "set_speaker_notes",
                Description = "Задаёт заметки докладчика для слайда.",
                Parameters = ToolRegistry.Schema(
                    ("slide_index", "number", "Номер слайда (с 1)", true),
                    ("text", "string", "Текст заметок", true)),
                Handler = a =>
                {
                    dynamic pres = ActivePres(app);
                    dynamic slide = pres.Slides((int)a["slide_index"]);
                    dynamic notes = slide.NotesPage.Shapes;
                    foreach (dynamic ph in notes.Placeholders)
                    {
                        try
                        {
                            // The first body-type placeholder on the notes page receives the text
                            // and the method returns. If no placeholder matches, the loop ends and
                            // the exception below is thrown.
                            if ((int)ph.PlaceholderFormat.Type == 2)
                            {
                                ph.TextFrame.TextRange.Text = (string)a["text"];
                                return null;
                            }
                        }
                        catch { }
                    }
                    throw new Exception("Не найден плейсхолдер заметок на слайде.");
                }
            });
        }

        private static void SetBodyText(dynamic slide, string text)
        {
            // Writes the text into the first placeholder of body or object type, replacing its
            // content. Placeholders whose type cannot be read are skipped.
            foreach (dynamic ph in slide.Shapes.Placeholders)
            {
                try
                {
                    int t = (int)ph.PlaceholderFormat.Type;
                    if (t == 2 || t == 7) // body / object
                    {
                        ph.TextFrame.TextRange.Text = text;
                        return;
                    }
                }
                catch { }
            }
            // Нет плейсхолдера содержимого (например layout=blank): добавляем текстовое поле.
            dynamic tb = slide.Shapes.AddTextbox(1, 60, 130, 600, 350);
            tb.TextFrame.TextRange.Text = text;
        }

        private static string[] ToStrings(JArray arr)
        {
            // Each token is converted with ToString, so nested arrays or objects end up as their
            // JSON text.
            var res = new string[arr.Count];
            for (int i = 0; i < arr.Count; i++) res[i] = arr[i].ToString();
            return res;
        }
    }
}
