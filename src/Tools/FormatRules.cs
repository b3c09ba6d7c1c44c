/*
 * Defines the string codes of formatting checks that can be switched off, and registers a
 * set_format_rules tool that changes which of them are disabled. The tool handler edits the
 * HashSet passed to Register in place, so any holder of that set sees the changes. Off answers
 * whether a code is switched off in such a collection. Tag puts a code in front of a message text.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent.Tools
{
    /// <summary>
    /// Выключаемые коды проверок оформления.
    ///
    /// Зачем: пользователь нередко просит ровно то, что все проверки оформления
    /// считают ошибкой — шрифт РАЗМ вместо Times, поля 2 см, нестандартный
    /// интервал. Это не брак, а его задание, и без выключателя отчёт
    /// «просил РАЗМ — вывод: ошибка, использован Times» забивает настоящие.
    /// </summary>
    public static class FormatRules
    {
        /// <summary>
        /// Each code is a lower-case string, so input normalised with Trim and ToLowerInvariant can
        /// be compared to it directly.
        /// </summary>
        public const string Margins         = "margins";
        public const string FontSize        = "font_size";
        public const string FontMix         = "font_mix";
        public const string LineSpacing     = "line_spacing";
        public const string Indent          = "indent";
        public const string Align           = "align";
        public const string PageNumbers     = "page_numbers";
        public const string Overflow        = "overflow";
        public const string Truncated       = "truncated";
        public const string PrintWidth      = "print_width";
        public const string PrintTitles     = "print_titles";
        public const string SlideTitle      = "slide_title";
        public const string Overlap         = "overlap";
        public const string Cover           = "cover";
        public const string OutOfSlide      = "out_of_slide";
        public const string TextFit         = "text_fit";

        /// <summary>Префикс кода в тексте результата. Нужен не красоты ради:
        /// журнал отчёт потом примениться должен, а сказать модели «не считай
        /// это ошибкой», не сказав ей какая именно, — не получится.</summary>
        public static string Tag(string code, string message)
        {
            // Example: Tag(Margins, "text crosses the margin") returns "[margins] text crosses the
            // margin".
            return "[" + code + "] " + message;
        }

        /// <summary>
        /// A null collection counts as no rules disabled, so the result is false and not an
        /// exception.
        /// </summary>
        public static bool Off(ICollection<string> disabled, string code)
        {
            return disabled != null && disabled.Contains(code);
        }

        /// <summary>
        /// Lists all 16 codes; the disable branch accepts only codes found here.
        /// </summary>
        public static readonly string[] All = new[] {
            Margins, FontSize, FontMix, LineSpacing, Indent, Align,
            PageNumbers, Overflow, Truncated, PrintWidth, PrintTitles,
            SlideTitle, Overlap, Cover, OutOfSlide, TextFit
        };

        /// <summary>
        /// The disabled set belongs to the caller and the handler changes it in place, so no copy
        /// is kept here.
        /// </summary>
        public static void Register(ToolRegistry reg, HashSet<string> disabled)
        {
            reg.Add(new ToolDef {
                Name = "set_format_rules",
                Description = "Отключает или возвращает правила автоматической "
                    + "проверки оформления. Вызывай СРАЗУ, как только пользователь "
                    + "попросил оформление, расходящееся со стандартом (другой "
                    + "шрифт, другие поля, выравнивание, отступы) — иначе проверка "
                    + "будет считать его просьбу ошибкой. Коды: margins — поля "
                    + "страницы; font_size — размер шрифта; font_mix — несколько "
                    + "гарнитур; line_spacing — межстрочный интервал; indent — "
                    + "абзацный отступ; align — выравнивание по ширине; "
                    + "page_numbers — нумерация страниц; overflow — выход за поля; "
                    + "truncated — обрезанный текст в ячейках; print_width — "
                    + "влезает ли лист по ширине печати; print_titles — повтор "
                    + "шапки при печати; slide_title — заголовок вверху слайда; "
                    + "overlap — наложение надписей; cover — фигура поверх текста; "
                    + "out_of_slide — выход за слайд; text_fit — текст не "
                    + "помещается в фигуру.",
                Parameters = ToolRegistry.Schema(
                    ("disable", "string[]",
                     "Коды правил, которые пользователь отменил своим указанием", false),
                    ("restore", "string[]",
                     "Коды правил, которые нужно снова проверять (или [\"all\"])", false),
                    ("reason",  "string",
                     "Чего именно попросил пользователь — одной строкой", false)),
                Handler = a => {
                    // Collects rejected disable codes in normalised form so they can be sent back
                    // to the caller.
                    var unknown  = new JArray();

                    // A missing parameter, or one that is not an array, is skipped without error.
                    if (a["disable"] is JArray off)
                        foreach (var c in off)
                        {
                            // A null element becomes an empty string, which is not in All and ends
                            // up in unknown. Example: " Margins " becomes "margins".
                            string code = ((string)c ?? "").Trim().ToLowerInvariant();
                            if (Array.Exists(All, k => k == code)) disabled.Add(code);
                            else unknown.Add(code);
                        }

                    // Restore runs after disable, so a code listed in both ends up enabled again.
                    if (a["restore"] is JArray on)
                        foreach (var c in on)
                        {
                            string code = ((string)c ?? "").Trim().ToLowerInvariant();
                            // Restore codes are not checked against All, and removing a code that
                            // is not in the set does nothing. "all" counts only here; passed to
                            // disable it is reported as unknown.
                            if (code == "all") disabled.Clear();
                            else disabled.Remove(code);
                        }

                    // Takes a snapshot of the set after both steps, so the reply shows the final
                    // state.
                    var still = new JArray();
                    foreach (string c in disabled) still.Add(c);

                    // The log is written on every call, even when nothing changed; a missing
                    // reason is shown as a dash.
                    Log.Write("Правила оформления отключены: ["
                              + string.Join(",", disabled)
                              + "] причина: " + ((string)a["reason"] ?? "—"));

                    // The note depends only on whether any code is still disabled, not on what
                    // this call changed.
                    var res = new JObject {
                        ["disabled"] = still,
                        ["note"] = disabled.Count == 0
                            ? "Все правила проверяются."
                            : "Эти правила больше не проверяются в текущем диалоге — так захотел пользователь."
                    };
                    // The unknown_codes key is added only when something was rejected, so an empty
                    // list never appears.
                    if (unknown.Count > 0) res["unknown_codes"] = unknown;
                    return res;
                }});
        }
    }
}
