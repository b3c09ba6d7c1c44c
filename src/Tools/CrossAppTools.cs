/*
 * Registers the agent's cross-application tools and holds the helpers they share. Register looks
 * at the host name. The three build tools are added only when the host is a different application,
 * and the HTML export and import tools only for the matching host. So each host gets builders for
 * the other two apps plus its own exporters. LoadStyle starts from fixed defaults and overrides
 * the accent colour and fonts from Brand.Profile, using Bgr for hex colours and FirstOf for
 * alternative key names. RunSta runs work on its own STA thread with a four-minute limit and
 * rethrows any failure under a readable label.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent.Tools
{
    /// <summary>
    /// Инструменты, которые СОЗДАЮТ новый документ Office (презентацию, документ, книгу) с фирменным оформлением.
    /// </summary>
    public static partial class CrossAppTools
    {
        /// <summary>
        /// Adds each tool to reg only when its host check passes. Registering twice on the same
        /// registry would add the same tool definitions again.
        /// </summary>
        public static void Register(ToolRegistry reg, string hostName)
        {
            // Not offered inside PowerPoint itself. The same rule hides build_document in Word and
            // build_workbook in Excel, so a host never gets a builder for its own kind of file.
            if (hostName != "PowerPoint")
                reg.Add(new ToolDef
                {
                    Name = "build_presentation",
                    Description = "Создаёт НОВУЮ презентацию PowerPoint из готовой структуры и показывает её на экране: оформление, фирменные цвета, таблицы и диаграммы строятся автоматически. Это ЕДИНСТВЕННЫЙ правильный способ сделать презентацию из текущего документа (run_office_code для PowerPoint запрещён). Сначала прочитай документ и собери содержание. ВАЖНО: числа и таблицы из документа передавай как table или chart, а не текстом — слайд с диаграммой всегда лучше слайда с абзацем цифр.",
                    Parameters = ToolRegistry.Schema(("slides_json", "string", "JSON-массив слайдов. Виды: титульный (первый) {\"title\",\"subtitle\"}; тезисы {\"title\",\"bullets\":[\"...\"]}; таблица {\"title\",\"table\":{\"rows\":[[...],[...]]}} (первая строка — заголовки); диаграмма {\"title\",\"chart\":{\"type\":\"column|bar|line|pie\",\"categories\":[\"...\"],\"series\":[{\"name\":\"...\",\"values\":[1,2]}]}}. Обычно 6–12 слайдов, тезисы короткие (3–6 на слайд).", true)),
                    Handler = a => BuildPresentation((string)a["slides_json"]),
                    OffUiThread = true,
                });

            if (hostName != "Word")
                reg.Add(new ToolDef
                {
                    Name = "build_document",
                    Description = "Создаёт НОВЫЙ документ Word из готовой структуры и показывает его на экране: заголовки, абзацы, списки и таблицы оформляются автоматически, с фирменным стилем, если он настроен. Это ЕДИНСТВЕННЫЙ правильный способ сделать документ Word из текущей таблицы или презентации (run_office_code для Word запрещён). Сначала прочитай данные, потом собери структуру. Числа передавай таблицами, а не абзацами цифр.",
                    Parameters = ToolRegistry.Schema(("blocks_json", "string", "JSON-массив блоков сверху вниз. Виды: заголовок {\"heading\":\"...\",\"level\":1|2|3} (первый блок — обычно heading уровня 1, это название документа); абзац {\"text\":\"...\"}; список {\"bullets\":[\"...\"]}; таблица {\"table\":{\"rows\":[[...],[...]]}} (первая строка — заголовки).", true)),
                    Handler = a => BuildDocument((string)a["blocks_json"]),
                    OffUiThread = true,
                });

            if (hostName != "Excel")
                reg.Add(new ToolDef
                {
                    Name = "build_workbook",
                    Description = "Создаёт НОВУЮ книгу Excel из готовых данных и показывает её на экране. Это ЕДИНСТВЕННЫЙ правильный способ сделать таблицу Excel из текущего документа (run_office_code для Excel запрещён). Собери данные и передай их листами.",
                    Parameters = ToolRegistry.Schema(("sheets_json", "string", "JSON-массив листов: [{\"name\":\"Лист\",\"rows\":[[\"Колонка А\",\"Колонка Б\"],[\"значение\",123]]}]. Первая строка каждого листа — заголовки (будут выделены).", true)),
                    Handler = a => BuildWorkbook((string)a["sheets_json"]),
                    OffUiThread = true,
                });

            // HTML-экспорт и импорт (CrossAppTools.HtmlExport) — для своего приложения.
            var fileArg = ("file_path", "string", "Куда сохранить .html; без него откроется диалог сохранения", false);
            // nameArg and fileArg are reused across the export schemas below, so these arguments
            // read the same in every tool.
            var nameArg = ("name", "string", "Заголовок", false);
            // Each export handler blocks on an async method with GetAwaiter().GetResult(). The
            // handler returns only after the export completes, and a failure surfaces as the
            // original exception rather than an AggregateException.
            if (hostName == "Excel")
                reg.Add(new ToolDef
                {
                    Name = "xls_export",
                    Description = "Экспортирует активный лист в HTML-таблицу с оформлением и открывает её.",
                    Parameters = ToolRegistry.Schema(nameArg, ("description", "string", "Подпись под заголовком", false), fileArg),
                    Handler = a => XlsExport(a).GetAwaiter().GetResult(),
                });
            if (hostName == "PowerPoint")
            {
                reg.Add(new ToolDef
                {
                    Name = "ppt_export_text",
                    Description = "Экспортирует тексты всех слайдов в HTML и открывает его.",
                    Parameters = ToolRegistry.Schema(nameArg, fileArg),
                    Handler = a => PptExportText(a).GetAwaiter().GetResult(),
                });
                reg.Add(new ToolDef
                {
                    Name = "ppt_export_chart_data",
                    Description = "Экспортирует данные диаграммы слайда в HTML-таблицу и открывает её.",
                    Parameters = ToolRegistry.Schema(nameArg, ("slide_index", "number", "Номер слайда с диаграммой (по умолчанию 1)", false), fileArg),
                    Handler = a => PptExportChartData(a).GetAwaiter().GetResult(),
                });
            }
            if (hostName == "Word")
            {
                reg.Add(new ToolDef
                {
                    Name = "word_export",
                    Description = "Экспортирует документ в HTML и открывает его.",
                    Parameters = ToolRegistry.Schema(fileArg),
                    Handler = a => WordExport(a).GetAwaiter().GetResult(),
                });
                reg.Add(new ToolDef
                {
                    Name = "word_import_table",
                    Description = "Добавляет в конец документа текст из HTML.",
                    Parameters = ToolRegistry.Schema(("html", "string", "HTML-текст", true)),
                    Handler = a => WordImportTable(a).GetAwaiter().GetResult(),
                });
            }
        }

        /// <summary>
        /// Turns a "#RRGGBB" or "RRGGBB" string into the integer colour that OLE expects, or
        /// returns fallback for any input it cannot parse.
        /// </summary>
        static int Bgr(string hex, int fallback)
        {
            try
            {
                // Null becomes an empty string, which then fails the length check and returns
                // fallback. All leading '#' characters are stripped.
                hex = (hex ?? "").TrimStart('#');
                if (hex.Length != 6) return fallback;
                // Non-hex characters make Convert.ToInt32 throw, and the catch below turns that
                // into fallback.
                int r = Convert.ToInt32(hex.Substring(0, 2), 16), g = Convert.ToInt32(hex.Substring(2, 2), 16), b = Convert.ToInt32(hex.Substring(4, 2), 16);
                // Red goes in the low byte and blue in the high byte. For example, "#102030" gives
                // r=16, g=32, b=48, so the result is 16 + 8192 + 3145728 = 3153936.
                return r + g * 256 + b * 65536; // OLE хранит цвет как BGR
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Returns the first value among keys, in the given order, that is not null or whitespace.
        /// It returns null when o is null or no key qualifies.
        /// </summary>
        static string FirstOf(JObject o, params string[] keys)
        {
            if (o == null) return null;
            foreach (var k in keys) { var v = (string)o[k]; if (!string.IsNullOrWhiteSpace(v)) return v; }
            return null;
        }

        /// <summary>
        /// Builds the visual style from defaults, then applies whatever brand colour, fonts and
        /// logo the profile supplies.
        /// </summary>
        static Style LoadStyle()
        {
            var s = new Style { Accent = Bgr("#DE9737", 0x37A0DE), Dark = 0x242529, Muted = 0x6C7178, HeadFont = "Segoe UI Semibold", BodyFont = "Segoe UI" };
            // An exception while reading the profile stops any further overrides, but overrides
            // already applied stay in place. For example, a failure after the fonts are set still
            // keeps the brand fonts, while LogoPath stays unset.
            try
            {
                var p = Brand.Profile;
                var colors = p?["colors"] as JObject;
                var primary = FirstOf(colors, "primary", "accent", "main", "brand");
                // The current accent is passed as the fallback, so a malformed brand colour leaves
                // the default accent in place.
                if (primary != null) s.Accent = Bgr(primary, s.Accent);
                var fonts = p?["fonts"] as JObject;
                var h = FirstOf(fonts, "heading", "headings", "title", "major");
                var bo = FirstOf(fonts, "body", "text", "minor", "normal");
                if (!string.IsNullOrWhiteSpace(h)) s.HeadFont = h;
                if (!string.IsNullOrWhiteSpace(bo)) s.BodyFont = bo;
                s.LogoPath = Brand.LogoPath;
            }
            catch { }
            return s;
        }

        /// <summary>
        /// Runs work on a new thread and returns its string result. The work's exception is
        /// rethrown on the calling thread, with what as a prefix.
        /// </summary>
        static string RunSta(string what, Func<string> work)
        {
            string result = null; Exception error = null;
            // The result and any exception are captured in locals, because an exception thrown on
            // another thread would not reach the caller.
            var th = new System.Threading.Thread(() => { try { result = work(); } catch (Exception ex) { error = ex; } });
            // The apartment state must be set before Start. IsBackground means the thread will not
            // keep the process alive on exit.
            th.SetApartmentState(System.Threading.ApartmentState.STA); th.IsBackground = true; th.Start();
            // The 240-second wait returns false on timeout, but the thread is not stopped. The
            // work may still finish later, which is why the message advises against retrying.
            if (!th.Join(TimeSpan.FromSeconds(240)))
                throw new Exception(what + " не ответил за 4 минуты. Приложение, возможно, ещё откроется — проверьте панель задач, но повторять вызов пока не нужно.");
            // Only the inner message is carried over, so the original exception type and stack
            // trace are not kept.
            if (error != null) throw new Exception(what + ": " + error.Message);
            return result;
        }
    }
}
