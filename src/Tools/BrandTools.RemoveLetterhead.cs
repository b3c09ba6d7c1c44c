using Newtonsoft.Json.Linq;
using System;

namespace DeepSeekAgent.Tools
{
    /// <summary>
    /// Снятие фирменного бланка с документа: документная переменная
    /// TriWordNoLetterhead=1 отмечает, что бланк этому документу не нужен.
    /// </summary>
    public static partial class BrandTools
    {
        /// <summary>
        /// Активный документ получает TriWordNoLetterhead, переменные TriWordLetterhead и
        /// TriWordMargins удаляются, колонтитулы с бланком очищаются.
        /// </summary>
        private static JToken RemoveLetterhead(dynamic app)
        {
            dynamic doc = app.ActiveDocument;
            // Deleting a variable the document lacks throws, so the error is swallowed and removal
            // still proceeds.
            try { doc.Variables("TriWordLetterhead").Delete(); } catch { }
            try { doc.Variables("TriWordMargins").Delete(); } catch { }
            // Set even when nothing is found, so automation skips this document from now on.
            SetVariable(doc, "TriWordNoLetterhead", "1");
            int shapes = 0;
            try
            {
                // An error here stops the remaining sections, but the count so far is still
                // reported.
                dynamic sections = doc.Sections;
                foreach (dynamic sec in sections)
                {
                    // Word numbers header and footer kinds 1 to 3 (primary, first page, even
                    // pages), so every variant of each section is checked.
                    for (int k = 1; k <= 3; k++)
                    {
                        // Each call adds 1 per cleared header or footer, so removed_shapes counts
                        // parts, not individual shapes.
                        shapes += RemoveLetterheadShapes(sec.Headers(k));
                        shapes += RemoveLetterheadShapes(sec.Footers(k));
                    }
                }
            }
            catch (Exception ex) { Log.Write("RemoveLetterhead: " + ex.Message); }
            Log.Write("Бланк снят с документа, фигур удалено: " + shapes);
            return new JObject
            {
                ["removed_shapes"] = shapes,
                ["note"] = "Фирменный бланк снят с этого документа, автоматика его больше не вернёт. Реквизиты и логотип при необходимости оформляй вручную по профилю."
            };
        }

        /// <summary>
        /// Очищает колонтитул, если в нём есть бланк; возвращает 1, если колонтитул
        /// очищен, иначе 0.
        /// </summary>
        private static int RemoveLetterheadShapes(dynamic part)
        {
            try
            {
                if (!PartHasLetterhead(part)) return 0;
                // Clears the whole header or footer text, not just the letterhead.
                part.Range.Delete();
                return 1;
            }
            catch (Exception ex) { Log.Write("RemoveLetterheadShapes: " + ex.Message); return 0; }
        }
    }
}
