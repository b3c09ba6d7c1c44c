/*
 * Registers the tools of the learn-our-brand wizard on a ToolRegistry. Each ToolDef pairs a name,
 * a model-facing description and a parameter schema with a handler closure that captures the app
 * and hostName given to Register. Most handlers hand off to other members of this partial class.
 * save_brand_profile writes brand.json itself, resets the Brand cache and, under Word with no Word
 * template yet, rebuilds the letterhead. The descriptions give the model the call order: analyze,
 * read the existing profile, extract logos, save, then publish.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// Мастер «изучи наш фирменный стиль»: инструменты модели
// разбирают оформление открытого документа, пишут brand.json и сохраняют
// файлы в фирменный комплект.
namespace DeepSeekAgent.Tools
{
    public static partial class BrandLearnTools
    {
        // app — приложение хоста либо null.
        public static void Register(ToolRegistry reg, object app, string hostName)
        {
            // The handler ignores its argument object and passes the captured app and hostName
            // straight to Analyze.
            reg.Add(new ToolDef
            {
                Name = "analyze_document_style",
                Description =
                    "Разбирает оформление ОТКРЫТОГО документа и возвращает его параметры: шрифты и цвета " +
                    "стилей, поля страницы, тексты колонтитулов и начала документа, цвета темы, найденные " +
                    "картинки. Первый шаг мастера «изучи наш фирменный стиль»: на основе этих данных ты " +
                    "собираешь brand.json. Название организации и реквизиты бери ТОЛЬКО из текста бланка " +
                    "(шапка, колонтитулы, подвал) — НИКОГДА из имени файла: файлы часто называют по чужому " +
                    "образцу. Если в тексте организации нет — спроси пользователя, не выдумывай.",
                Parameters = ToolRegistry.Schema(),
                Handler = _ => Analyze(app, hostName),
            });

            // Returns Brand.Profile as it stands, or an empty JObject when there is none, so the
            // model gets an object either way and sees an unset brand as one with no fields.
            reg.Add(new ToolDef
            {
                Name = "get_brand_profile",
                Description =
                    "Возвращает ТЕКУЩИЙ фирменный профиль (brand.json) целиком. Вызывай перед " +
                    "save_brand_profile, когда стиль уже настроен: новые организации и бланки надо " +
                    "ДОБАВЛЯТЬ к существующему профилю, а не сохранять профиль с нуля.",
                Parameters = ToolRegistry.Schema(),
                Handler = _ => Brand.Profile ?? new JObject(),
            });

            // A missing prefer or save_as is passed on as null; without prefer the picture comes
            // from the saved file first, then the header.
            reg.Add(new ToolDef
            {
                Name = "extract_logo",
                Description =
                    "Извлекает картинку (логотип) из открытого документа и сохраняет её в фирменный " +
                    "комплект. По умолчанию берёт первую картинку из колонтитула, иначе — из тела " +
                    "документа или первого слайда. Если организаций несколько — сохраняй логотип каждой " +
                    "под своим именем через save_as.",
                Parameters = ToolRegistry.Schema(
                    ("prefer", "string", "header | body — где искать в первую очередь (по умолчанию header)", false),
                    ("save_as", "string", "Имя файла логотипа, латиницей, по умолчанию logo.png (например logo-romashka.png)", false)),
                Handler = a => ExtractLogo(app, hostName, (string)a["prefer"], (string)a["save_as"]),
            });

            // The schema is written out by hand rather than through ToolRegistry.Schema, so that
            // profile can be declared with type object and listed under required.
            reg.Add(new ToolDef
            {
                Name = "save_brand_profile",
                Description =
                    "Сохраняет собранный фирменный профиль (brand.json) в локальный комплект. " +
                    "Схема (соблюдай имена полей): {\"organization\": \"...\", " +
                    "\"colors\": {\"primary\":\"#RRGGBB\",\"accent\":\"#RRGGBB\",\"text\":\"#RRGGBB\",\"muted\":\"#RRGGBB\"}, " +
                    "\"fonts\": {\"heading\":\"Georgia\",\"body\":\"Verdana\",\"headingSize\":18,\"bodySize\":10}, " +
                    "\"logo\": \"logo.png\", \"requisites\": {\"ИНН\":\"...\",\"Адрес\":\"...\"}, " +
                    "\"rules\": [\"строка правила\", \"строка правила\"], \"templates\": [], " +
                    "\"organizations\": [{\"name\":\"ООО Ромашка\",\"requisites\":{\"ИНН\":\"...\"},\"logo\":\"logo-romashka.png\"}]}. " +
                    "rules — именно СПИСОК коротких формулировок, по одной мысли в строке. organizations " +
                    "заполняй, когда юрлиц несколько (ООО и ИП с одними сотрудниками): у каждой свои " +
                    "реквизиты, логотип и бланк. ВАЖНО: если профиль уже существует — сначала получи его " +
                    "через get_brand_profile и ДОПОЛНИ, не теряя прежние организации, бланки и правила. " +
                    "После сохранения стиль действует на этом компьютере; для всех сотрудников — publish_brand.",
                Parameters = new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["profile"] = new JObject
                        {
                            ["type"] = "object",
                            ["description"] = "Содержимое brand.json целиком",
                        },
                    },
                    ["required"] = new JArray("profile"),
                },
                Handler = a =>
                {
                    // The as cast turns a missing profile, or one sent as a string, array or
                    // number, into null, which the next line rejects before anything touches the
                    // disk.
                    var profile = a["profile"] as JObject;
                    if (profile == null) throw new Exception("Не передан объект profile.");
                    // CreateDirectory does nothing if the folder already exists, so the first save
                    // on a machine also creates the kit folder.
                    Directory.CreateDirectory(Brand.CacheDir);
                    string path = Path.Combine(Brand.CacheDir, "brand.json");
                    // The file is replaced by the given object with nothing merged, which is why
                    // the description insists on fetching and extending the current profile first;
                    // UTF8Encoding(false) writes UTF-8 without a byte order mark.
                    File.WriteAllText(path, profile.ToString(Formatting.Indented), new UTF8Encoding(false));
                    // Brand перечитает профиль при следующем обращении.
                    Brand.InvalidateCache();
                    // Both Brand calls come only after the file is on disk, so a failed write
                    // leaves the cache untouched.
                    Brand.MarkLocalChanges();
                    // organization falls back to an empty string when the profile has none, so
                    // this result field is never null.
                    var result = new JObject
                    {
                        ["saved_to"] = path,
                        ["organization"] = (string)profile["organization"] ?? "",
                    };

                    // Бланка Word в комплекте ещё нет — пересобираем его
                    // автоматически из открытого документа.
                    if (hostName == "Word" && Brand.TemplatesFor("Word").Count == 0)
                    {
                        // The rebuild is wrapped so that its failure does not fail the save:
                        // brand.json is already written, and the error goes back to the model as
                        // letterhead_error.
                        try
                        {
                            // The rebuilt letterhead is always stored under the file name letter
                            // with the display name given here.
                            var rebuildArgs = new JObject { ["file_name"] = "letter", ["template_name"] = "Фирменный бланк" };
                            string organization = (string)profile["organization"];
                            // A blank or whitespace-only organization is left out of the arguments
                            // instead of being passed as an empty value.
                            if (!string.IsNullOrWhiteSpace(organization)) rebuildArgs["organization"] = organization;
                            // Whatever Rebuild returns is embedded unchanged in the result under
                            // letterhead.
                            result["letterhead"] = LetterheadTools.Rebuild(app, rebuildArgs);
                            result["letterhead_note"] =
                                "Фирменный бланк пересобран АВТОМАТИЧЕСКИ из открытого документа: " +
                                "пользователю уже открыты сравнение «до/после» и новый документ из " +
                                "бланка — попроси проверить.";
                        }
                        catch (Exception ex)
                        {
                            // Points the model at rebuild_letterhead, which belongs to the
                            // letterhead tools registered at the end of Register only for Word,
                            // matching this branch's Word-only condition.
                            result["letterhead_error"] =
                                "Бланк не пересобрался автоматически: " + ex.Message +
                                " Устрани причину и вызови rebuild_letterhead.";
                        }
                    }
                    // For example, saving {"organization":"A"} under an Excel host returns only
                    // saved_to and organization, because the letterhead branch runs for Word
                    // alone.
                    return result;
                },
            });

            // A missing description or organization casts to a null string and reaches
            // SaveAsTemplate as null; file_name and template_name are marked required in the
            // schema.
            reg.Add(new ToolDef
            {
                Name = "save_as_template",
                Description =
                    "Сохраняет ОТКРЫТЫЙ документ как фирменный бланк (.dotx / .potx / .xltx) в локальный " +
                    "комплект. Перед этим очисти документ от содержимого конкретного случая — в бланке " +
                    "должны остаться только логотип, колонтитулы, реквизиты и стили. Имя файла задаётся " +
                    "латиницей. ВАЖНО: для СУЩЕСТВУЮЩЕГО бланка Word (чужой или старый файл) используй " +
                    "rebuild_letterhead — save_as_template годится только для документов, которые ты сам " +
                    "собрал с нуля.",
                Parameters = ToolRegistry.Schema(
                    ("file_name", "string", "Имя файла без расширения, латиницей (например letter, deck, report)", true),
                    ("template_name", "string", "Название бланка для пользователя, например «Письмо»", true),
                    ("description", "string", "Краткое описание бланка", false),
                    ("organization", "string", "От имени какой организации бланк (если юрлиц несколько)", false)),
                Handler = a => SaveAsTemplate(
                    app, hostName, (string)a["file_name"], (string)a["template_name"],
                    (string)a["description"], (string)a["organization"]),
            });

            // Takes no arguments and hands straight to Publish; the description places it last in
            // the wizard, after the user has seen what was gathered.
            reg.Add(new ToolDef
            {
                Name = "publish_brand",
                Description =
                    "Публикует локальный фирменный комплект (brand.json, логотип, бланки) на сервер " +
                    "организации — после этого стиль автоматически получат все сотрудники. Требует прав " +
                    "администратора (админский токен в настройках). Вызывай в конце мастера, показав " +
                    "пользователю, что собрано.",
                Parameters = ToolRegistry.Schema(),
                Handler = _ => Publish(),
            });

            // Инструменты пересборки фирменного бланка — только для Word.
            if (hostName == "Word")
                LetterheadTools.Register(reg, app);
        }
    }
}
