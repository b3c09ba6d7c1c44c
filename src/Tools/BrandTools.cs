/*
 * Registers branding tools in a ToolRegistry for a single office host. Each tool is a ToolDef
 * whose Handler takes a JSON argument object and either returns a JObject or throws. The hostName
 * given at registration is captured by every handler: it selects the description text and, at call
 * time, the branch of each switch. The dynamic app object is driven late-bound, and template, logo
 * and profile data are read from the static Brand class. refresh_brand re-syncs that class from a
 * freshly loaded Config, so later calls see the updated templates.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace DeepSeekAgent.Tools
{
    /// <summary>
    /// Инструменты фирменного стиля: бланки (шаблоны) организации, логотип, автоприменение.
    /// Работают одинаково во всех офисных приложениях.
    /// </summary>
    public static partial class BrandTools
    {
        /// <summary>
        /// Handlers switch on "Word", "Excel" and "PowerPoint" only. With any other host name,
        /// new_from_template returns just created_from and insert_logo returns just logo_path, and
        /// neither touches a document.
        /// </summary>
        public static void Register(ToolRegistry reg, dynamic app, string hostName)
        {
            reg.Add(new ToolDef
            {
                Name = "list_templates",
                Description = "Список фирменных бланков организации, доступных для " + hostName + ".",
                Parameters = ToolRegistry.Schema(),
                Handler = _ =>
                {
                    // Each template becomes a name/description pair. The logo path falls back to
                    // an empty string when none is configured, so the key is always present.
                    var arr = new JArray();
                    foreach (var t in Brand.TemplatesFor(hostName))
                        arr.Add(new JObject { ["name"] = t.Name, ["description"] = t.Description });
                    return new JObject { ["templates"] = arr, ["logo"] = Brand.LogoPath ?? "" };
                }
            });

            reg.Add(new ToolDef
            {
                Name = "new_from_template",
                Description = "Документ на основе фирменного бланка организации. Используй это вместо создания документа с нуля, когда для задачи есть подходящий бланк: логотип, колонтитулы, реквизиты и стили придут из бланка автоматически. В Word: если ТЕКУЩИЙ документ пустой и несохранённый — бланк применяется прямо к нему (пользователь остаётся в своём окне); иначе создаётся новый документ — тогда скажи пользователю, что работа продолжается в новом окне.",
                Parameters = ToolRegistry.Schema(("template_name", "string", "Имя бланка из list_templates", true)),
                Handler = a =>
                {
                    var name = (string)a["template_name"];
                    // Matching ignores case and takes the first hit, so two templates differing
                    // only in case resolve to whichever Brand lists first.
                    var tpl = Brand.TemplatesFor(hostName).FirstOrDefault(t =>
                        string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (tpl == null)
                    {
                        // The error lists every available name in quotes, for example "Letter",
                        // "Memo". An empty list gives a fixed "no templates" text instead of an
                        // empty string.
                        var names = string.Join(", ", Brand.TemplatesFor(hostName).Select(t => "\"" + t.Name + "\""));
                        throw new Exception("Бланк \"" + name + "\" не найден. Доступны: " + (names == "" ? "нет бланков" : names));
                    }
                    switch (hostName)
                    {
                        case "Word":
                            // Мягкое поведение: если текущий документ — чистый пустой: применяем бланк
                            // к нему на месте (пользователь остаётся в окне и видит подложку).
                            // Иначе — старый путь с созданием нового окна.
                            dynamic curDoc = null;
                            // ActiveDocument throws when Word has no open document. The empty
                            // catch leaves curDoc null, which routes the call to creating a new
                            // document.
                            try { curDoc = app.ActiveDocument; } catch { }
                            if (curDoc != null && IsBlank(curDoc))
                            {
                                // The template is applied in place and the handler returns early,
                                // so no second window is opened for a blank, unsaved document.
                                ApplyTemplateTo(app, curDoc, tpl.LocalPath);
                                return new JObject
                                {
                                    ["created_from"] = tpl.Name,
                                    ["applied_to"] = "текущий пустой документ — пользователь остаётся в этом окне",
                                    ["note"] = "Шапка, логотип и реквизиты УЖЕ на бланке (подложка в колонтитулах) — НЕ создавай их заново, НЕ вызывай insert_logo и НЕ редактируй колонтитулы; сразу наполняй тело документа."
                                };
                            }
                            // Word's Documents.Add arguments are Template, NewTemplate=false,
                            // DocumentType=0 (blank document) and Visible=true. The new document
                            // becomes ActiveDocument, which is why the letterhead variable is set
                            // on ActiveDocument. A failure there is swallowed, so the document is
                            // still reported as created.
                            app.Documents.Add(tpl.LocalPath, false, 0, true);
                            try { SetLetterheadVariable(app.ActiveDocument, tpl.LocalPath); } catch { }
                            return new JObject
                            {
                                ["created_from"] = tpl.Name,
                                ["applied_to"] = "создан НОВЫЙ документ: текущий не пустой. Сообщи пользователю, что документ собирается в новом окне Word.",
                                ["note"] = "Шапка, логотип и реквизиты УЖЕ на бланке (подложка в колонтитулах) — НЕ создавай их заново, НЕ вызывай insert_logo и НЕ редактируй колонтитулы; сразу наполняй тело документа."
                            };
                        case "Excel":
                            // Workbooks.Add with a file path creates a new workbook based on that
                            // file; the handler then returns the same created_from result as
                            // PowerPoint.
                            app.Workbooks.Add(tpl.LocalPath);
                            break;
                        case "PowerPoint":
                            // Untitled set to -1 (true) opens the template as an unnamed copy, so
                            // saving does not write back to the template file. ApplyTemplate then
                            // re-applies the same file's design, and its errors are ignored.
                            dynamic pres = app.Presentations.Open(tpl.LocalPath,
                                /*ReadOnly*/ 0, /*Untitled*/ -1, /*WithWindow*/ -1);
                            try { pres.ApplyTemplate(tpl.LocalPath); } catch { }
                            break;
                    }
                    // Only Excel and PowerPoint reach this line; the Word branches return their
                    // own objects that carry the note about the letterhead.
                    return new JObject { ["created_from"] = tpl.Name };
                }
            });

            reg.Add(new ToolDef
            {
                Name = "insert_logo",
                Description = "Вставляет логотип организации в текущий документ. Возвращает также локальный путь к файлу логотипа — его можно использовать в run_office_code.",
                Parameters = ToolRegistry.Schema(
                    ("left", "number", "Отступ слева в пунктах (по умолчанию 40)", false),
                    ("top", "number", "Отступ сверху в пунктах (по умолчанию 30)", false),
                    ("width", "number", "Ширина в пунктах (по умолчанию 120)", false),
                    ("slide_index", "number", "Только PowerPoint: номер слайда (по умолчанию текущий/первый)", false)),
                Handler = a =>
                {
                    var logo = Brand.LogoPath;
                    if (logo == null) throw new Exception("Логотип организации не задан в фирменном стиле.");
                    // Omitted arguments fall back to 40, 30 and 120 points. A present but
                    // non-numeric value makes the float cast throw.
                    float left = a["left"] != null ? (float)a["left"] : 40;
                    float top = a["top"] != null ? (float)a["top"] : 30;
                    float width = a["width"] != null ? (float)a["width"] : 120;
                    switch (hostName)
                    {
                        case "Word":
                            dynamic doc = app.ActiveDocument;
                            // Content.End minus one places the collapsed range just before the
                            // document's final paragraph mark, so the logo is appended at the end
                            // of the body.
                            dynamic end = doc.Content.End - 1;
                            dynamic rng = doc.Range(end, end);
                            dynamic pic = doc.InlineShapes.AddPicture(logo, false, true, rng);
                            // Word ignores left and top here because the picture is inline. The
                            // ratio and the new height are taken before Width is changed, since a
                            // locked aspect ratio rescales Height along with Width. Example: a
                            // 240x80 picture at width 120 gives a factor of 0.5 and a height of 40.
                            double aspectW = width / (double)pic.Width;
                            double height = (double)pic.Height * aspectW;
                            pic.Width = width;
                            pic.Height = height;
                            break;
                        case "Excel":
                            dynamic sheet = app.ActiveSheet;
                            // The last argument passes -1 as the height, matching the PowerPoint
                            // call below. The picture is embedded rather than linked
                            // (LinkToFile=false, SaveWithDocument=true).
                            sheet.Shapes.AddPicture(logo, false, true, left, top, width, -1f);
                            break;
                        case "PowerPoint":
                            dynamic pres = app.ActivePresentation;
                            // Without slide_index, the first slide is used. A value outside
                            // 1..Count, such as 0 or 7 in a five-slide deck, is also reset to 1.
                            int slideIndex = a["slide_index"] != null ? (int)a["slide_index"] : 1;
                            if (slideIndex < 1 || slideIndex > (int)pres.Slides.Count) slideIndex = 1;
                            // width указан, height=-1 (пропорциональность)
                            pres.Slides(slideIndex).Shapes.AddPicture(logo, 0, -1, left, top, width, -1f);
                            break;
                    }
                    // The path is returned so the caller can reuse the same file in further code.
                    return new JObject { ["logo_path"] = logo };
                }
            });

            reg.Add(new ToolDef
            {
                Name = "apply_brand",
                Description = "Приводит ВЕСЬ текущий документ к фирменному стилю организации. " +
                              (hostName == "PowerPoint"
                                  ? "В PowerPoint правит мастер-слайд (цвета темы, шрифты, логотип) — поэтому стиль ложится сразу на ВСЕ слайды, включая те, что появятся позже, — и дополнительно проходит по существующим слайдам. Вызывай СРАЗУ после создания презентации, до наполнения содержимым, и ещё раз в конце."
                                  : hostName == "Word"
                                    ? "Настраивает стили заголовков и основного текста, при необходимости добавляет реквизиты и логотип в колонтитул."
                                    : "Настраивает базовый шрифт книги и цвета темы."),
                Parameters = ToolRegistry.Schema(
                    ("add_logo", "boolean", "Добавить логотип (по умолчанию true)", false)),
                Handler = a =>
                {
                    var profile = Brand.Profile;
                    // The profile is required for every host; ApplyBrand performs the
                    // host-specific work and its JObject is passed back unchanged.
                    if (profile == null) throw new Exception("Фирменный стиль не настроен.");
                    // A missing add_logo means true, so only an explicit false skips the logo.
                    bool addLogo = a["add_logo"] == null || (bool)a["add_logo"];
                    return ApplyBrand(app, hostName, profile, addLogo);
                }
            });
            // This tool exists only in Word. The handler returns RemoveLetterhead's result
            // directly, without any wrapping.
            if (hostName == "Word")
                reg.Add(new ToolDef
                {
                    Name = "remove_letterhead",
                    Description = "Убирает фирменный бланк с ТЕКУЩЕГО документа Word: удаляет подложку с шапкой из колонтитулов и отключает автоматическое применение бланка к этому документу. Вызывай, когда пользователь просит документ БЕЗ фирменного стиля/бланка. Без этого инструмента бланк снять нельзя: автоматика вернёт подложку обратно.",
                    Parameters = ToolRegistry.Schema(),
                    Handler = _ => RemoveLetterhead(app)
                });

            reg.Add(new ToolDef
            {
                Name = "refresh_brand",
                Description = "Принудительно обновляет фирменный стиль и бланки с сервера организации. Вызывай, если пользователь говорит, что стиль или бланки изменились.",
                Parameters = ToolRegistry.Schema(),
                Handler = _ =>
                {
                    // The configuration is reloaded on every call rather than cached, so the sync
                    // uses the current settings.
                    var cfg = Config.Load();
                    Brand.Sync(cfg, true);
                    var tpls = Brand.TemplatesFor(hostName);
                    // The counts are read after Sync, so they reflect the refreshed state.
                    // organization becomes an empty string when there is no profile or the key is
                    // absent.
                    return new JObject
                    {
                        ["configured"] = Brand.IsConfigured,
                        ["templates_available"] = tpls.Count,
                        ["organization"] = (string)(Brand.Profile?["organization"]) ?? ""
                    };
                }
            });
        }
    }
}
