/*
 * Repairs the letterhead of the active Word document after an action that may have damaged it, and
 * returns a JSON note describing the repair. The template path is read from the document variable
 * TriWordLetterhead, and that template is opened as a second, non-visible document. Any of the
 * first section's three headers that lacks letterhead content is filled from the matching header
 * of that template, and the temporary document is then closed without saving. Page margins stored
 * in TriWordMargins are then raised back when the current ones have shrunk.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Windows.Controls;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent.Tools
{
    /// <summary>
    /// Фирменный бланк: логотип в колонтитул + поля страницы (загрузка, применение).
    /// Поля хранятся в переменной документа TriWordMargins, подложка бланка —
    /// в колонтитуле.
    /// </summary>
    public static partial class BrandTools
    {
        /// <summary>
        /// Фирменный бланк живёт в колонтитулах (подложка) и в полях — оба можно
        /// задеть/начисто удалить последним действием. Если бланк есть в документе
        /// (переменная документа), но рассинхронизирован — восстанавливает подложку и поля.
        /// Возвращает описание восстановления для JSON-ответа или null.
        /// </summary>
        internal static JToken EnsureLetterhead(dynamic app, string hostName)
        {
            // Other hosts have no letterhead handling, so they get null.
            if (hostName != "Word") return null;

            dynamic doc = null;
            try { doc = app.ActiveDocument; } catch { }
            if (doc == null) return null;

            string templatePath = null;
            try { templatePath = (string)doc.Variables("TriWordLetterhead").Value; } catch { }
            // With no stored path, or a template file no longer on disk, there is nothing to
            // restore from.
            if (string.IsNullOrWhiteSpace(templatePath) || !File.Exists(templatePath)) return null;

            dynamic section;
            try { section = doc.Sections(1); }
            catch { return null; }

            bool restored = false;
            dynamic newDoc = null;
            var restoredParts = new JArray();
            try
            {
                // Indexes 1 to 3 cover the section's header kinds. The template is opened lazily,
                // at most once, and only when some header lacks the letterhead.
                for (int si = 1; si <= 3; si++)
                {
                    dynamic hdr = section.Headers(si);
                    if (PartHasLetterhead(hdr)) continue;
                    if (newDoc == null) newDoc = app.Documents.Add(templatePath, false, 0, false);
                    dynamic src = newDoc.Sections(1).Headers(si);
                    // If the template's own header has no letterhead, there is nothing to copy, so
                    // the document's header is left as it is.
                    if (!PartHasLetterhead(src)) continue;
                    CopyStory(src, hdr);
                    restoredParts.Add("header" + si);
                    restored = true;
                }
            }
            catch (Exception ex) { Log.Write("EnsureLetterhead: " + ex.Message); }
            finally
            {
                // Closing in finally discards the temporary document even when copying throws; the
                // argument 0 closes it without saving.
                if (newDoc != null) { try { newDoc.Close(0); } catch { } }
            }

            // Поля: если поле документа меньше сохранённого в переменной бланка —
            // возвращаем сохранённое значение. Изменения отмечаем явным bool.
            bool marginsChanged = false;
            try
            {
                string m = null;
                try { m = (string)doc.Variables("TriWordMargins").Value; } catch { }
                // A missing variable becomes an empty string, which splits into one element, so
                // the block is skipped; any count other than four also skips it.
                string[] mp = (m ?? "").Split(';');
                if (mp.Length == 4)
                {
                    dynamic ps = doc.PageSetup;
                    var ci = System.Globalization.CultureInfo.InvariantCulture;
                    // All four values are parsed before any margin is set, so one malformed number
                    // throws into the catch and changes no margin.
                    double mt = double.Parse(mp[0], ci), mb = double.Parse(mp[1], ci),
                           ml = double.Parse(mp[2], ci), mr = double.Parse(mp[3], ci);
                    // The tolerance is one unit: with a stored value of 72, a current 71.5 is kept
                    // and a current 70 is raised to 72. Larger margins are never lowered.
                    if ((double)ps.TopMargin < mt - 1) { ps.TopMargin = mt; marginsChanged = true; }
                    if ((double)ps.BottomMargin < mb - 1) { ps.BottomMargin = mb; marginsChanged = true; }
                    if ((double)ps.LeftMargin < ml - 1) { ps.LeftMargin = ml; marginsChanged = true; }
                    if ((double)ps.RightMargin < mr - 1) { ps.RightMargin = mr; marginsChanged = true; }
                }
            }
            catch (Exception ex) { Log.Write("EnsureLetterhead.margins: " + ex.Message); }

            // Null tells the caller there is nothing to add to the response.
            if (!(restored || marginsChanged)) return null;
            var res = new JObject();
            if (restored)
            {
                Log.Write("Подложка бланка восстановлена: " + restoredParts.ToString(Formatting.None));
                // Lists the restored header names, such as "header1".
                res["restored"] = restoredParts;
                res["note"] = "Последнее действие удалило подложку фирменного бланка из колонтитула — она ВОССТАНОВЛЕНА автоматически. Не очищай колонтитулы (header.Range.Text=\"\" сносит бланк). Если пользователь явно попросил убрать бланк — вызови remove_letterhead, только он реально снимает бланк.";
            }
            if (marginsChanged)
            {
                Log.Write("Поля бланка восстановлены");
                res["margins_note"] = "Поля страницы на фирменном бланке ВОССТАНОВЛЕНЫ: их задаёт бланк с учётом шапки и подвала, менять их нельзя — текст налезал бы на шапку.";
            }
            return res;
        }

    }
}
