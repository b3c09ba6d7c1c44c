/*
 * Builds a new, visible Word document from a JSON array of blocks, using the styling from
 * LoadStyle. The JSON is parsed before Word is touched. All COM work runs inside the delegate
 * passed to RunSta, and the summary string that delegate returns becomes this method's result.
 * Each block is typed at the shared Selection in order, so the output follows the array order.
 */
using System;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent.Tools
{
    /// <summary>
    /// Создание документов в Word через COM-автоматизацию. Документ открывается
    /// на экране пользователя и дорабатывается дальше ИИ-панелью прямо в Word.
    /// </summary>
    public static partial class CrossAppTools
    {
        /// <summary>Создаёт документ Word по блокам и оформлению TriWord.</summary>
        private static string BuildDocument(string blocksJson)
        {
            // Null or blank input parses as an empty array, which the next line rejects before
            // Word is ever started.
            var blocks = JArray.Parse(string.IsNullOrWhiteSpace(blocksJson) ? "[]" : blocksJson);
            if (blocks.Count == 0) throw new Exception("Пустой список блоков.");
            var st = LoadStyle();

            return RunSta("Word", delegate {
                var type = Type.GetTypeFromProgID("Word.Application");
                if (type == null) throw new Exception("Word не установлен на этом компьютере.");
                dynamic app = Activator.CreateInstance(type);
                app.Visible = true;
                dynamic doc = app.Documents.Add();
                dynamic sel = app.Selection;
                int tables = 0;

                // Each block produces at most one kind of output, chosen in this order: heading,
                // table, bullets, text. A block with both heading and text shows only the heading.
                foreach (JObject b in blocks) {
                    var heading = (string)b["heading"];
                    var text = (string)b["text"];
                    var bullets = b["bullets"] as JArray;
                    var table = (b["table"] as JObject)?["rows"] as JArray;

                    if (!string.IsNullOrWhiteSpace(heading)) {
                        // Level is clamped to 1..3 and defaults to 2. For example, level 5 becomes
                        // 3 and gets 13 pt, while level 1 gets 20 pt in the dark colour.
                        int lvl = Math.Min(3, Math.Max(1, (int?)b["level"] ?? 2));
                        sel.Font.Name = st.HeadFont;
                        sel.Font.Size = (lvl == 2 ? 15 : (lvl == 1 ? 20 : 13));
                        // Word automation treats -1 as true.
                        sel.Font.Bold = -1;
                        sel.Font.Color = (lvl == 1 ? st.Dark : st.Accent);
                        sel.ParagraphFormat.SpaceAfter = (lvl == 1 ? 12 : 8);
                        sel.TypeText(heading);
                        sel.TypeParagraph();
                        ResetBodyFont(sel, st);
                    } else if (table != null && table.Count > 0) {
                        AddWordTable(app, doc, sel, table, st);
                        tables += 1;
                        continue;
                    } else if (bullets != null && bullets.Count > 0) {
                        // Bullets are typed as a literal bullet character plus a tab, not as Word
                        // list formatting.
                        foreach (var it in bullets) { sel.TypeText("•\t" + it); sel.TypeParagraph(); }
                        continue;
                    } else if (!string.IsNullOrWhiteSpace(text)) {
                        sel.TypeText(text);
                        sel.TypeParagraph();
                    }
                }
                try { app.Activate(); } catch { }
                // The count includes every block, even ones that produced no output.
                return "Создан документ Word: блоков " + blocks.Count +
                       (tables > 0 ? ", таблиц: " + tables : "") +
                       ". Открыт на экране; доработать текст и оформление можно панелью TriWord прямо в Word.";
            });
        }
    }
}
