/*
 * Saves the active Word, PowerPoint or Excel document as a template in the local brand cache,
 * records it in the cached brand.json profile, and can upload the whole cache to a server.
 * SaveAsTemplate picks the extension and save format from the host name, then hands the relative
 * path to RegisterTemplate, which rewrites brand.json, invalidates the Brand cache and marks local
 * changes. Publish later PUTs every cached file with an admin token and clears that mark only
 * after all uploads succeed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent.Tools
{
    /// <summary>
    /// Инструменты «фабрики бренда» и обратного обучения комплекта:
    ///  • сохранить документ как фирменный ШАБЛОН (.dotx/.potx/.xltx) + прописать его в профиль;
    ///  • опубликовать локальный комплект как новую версию стиля (для админа, по токену).
    /// </summary>
    public static partial class BrandLearnTools
    {
        /// <summary>Сохранить текущий документ как шаблон локального комплекта: templates/{fileName}{ext}, и прописать его в профиль.</summary>
        private static JToken SaveAsTemplate(object app, string hostName, string fileName, string? templateName,
                                             string? description, string? organization = null)
        {
            if (string.IsNullOrWhiteSpace(fileName)) throw new Exception("Не задано имя файла.");
            // Each invalid file-name character becomes '_', so "a:b" is saved as "a_b".
            foreach (var c in Path.GetInvalidFileNameChars()) fileName = fileName.Replace(c, '_');
            var dir = Path.Combine(Brand.CacheDir, "templates");
            Directory.CreateDirectory(dir);

            string ext, full;
            // The host name is matched exactly and case-sensitively; any other value, such as
            // "word", throws before anything is saved.
            switch (hostName)
            {
                case "Word":
                    ext = ".dotx"; full = Path.Combine(dir, fileName + ext);
                    ((dynamic)app).ActiveDocument.SaveAs2(full, 14);   // wdFormatXMLTemplate
                    break;
                case "PowerPoint":
                    ext = ".potx"; full = Path.Combine(dir, fileName + ext);
                    ((dynamic)app).ActivePresentation.SaveAs(full, 26, 0); // ppSaveAsTemplate
                    break;
                case "Excel":
                    ext = ".xltx"; full = Path.Combine(dir, fileName + ext);
                    ((dynamic)app).ActiveWorkbook.SaveAs(full, 54);    // xlTemplateOpenXML
                    break;
                default:
                    throw new Exception("Неизвестное приложение: " + hostName);
            }

            // The registered path always uses '/' and is relative to the cache directory, so it
            // matches the "file" key RegisterTemplate compares against.
            var rel = "templates/" + fileName + ext;
            // A blank or null display name falls back to the sanitized file name.
            RegisterTemplate(rel, string.IsNullOrWhiteSpace(templateName) ? fileName : templateName!, hostName, description, organization);
            return new JObject { ["saved_to"] = full, ["registered_as"] = rel };
        }

        /// <summary>Добавить шаблон в profile.templates[] (с необязательной организацией).</summary>
        internal static void RegisterTemplate(string relPath, string name, string hostApp, string? description, string? organization = null)
        {
            // With no loaded profile, a new object is used, so the written brand.json then holds
            // only the templates array.
            var profile = Brand.Profile ?? new JObject();
            var arr = profile["templates"] as JArray;
            if (arr == null) { arr = new JArray(); profile["templates"] = arr; }
            // Удаляем прежние записи с тем же файлом:
            for (int i = arr.Count - 1; i >= 0; i--)
                if ((string?)arr[i]["file"] == relPath) arr.RemoveAt(i);

            // Removing older entries with the same file first means saving one template twice
            // leaves one entry, not two.
            var entry = new JObject
            {
                ["name"] = name,
                ["file"] = relPath,
                ["app"] = hostApp,
                ["description"] = description ?? ""
            };
            // The organization key is omitted entirely when the value is blank, rather than stored
            // empty.
            if (!string.IsNullOrWhiteSpace(organization)) entry["organization"] = organization;
            arr.Add(entry);

            Directory.CreateDirectory(Brand.CacheDir);
            // The file is written as UTF-8 without a byte-order mark.
            File.WriteAllText(Path.Combine(Brand.CacheDir, "brand.json"), profile.ToString(Formatting.Indented), new UTF8Encoding(false));
            // The cache is invalidated only after the new file is on disk, and the local-changes
            // mark tells Publish there is something to upload.
            Brand.InvalidateCache();
            Brand.MarkLocalChanges();
        }

        // ------------------------------------------------------------------
        //  ОПУБЛИКОВАТЬ СТИЛЬ КОМПАНИИ (админская загрузка на сервер)
        // ------------------------------------------------------------------
        private static JToken Publish()
        {
            var cfg = Config.Load();
            if (!cfg.CanPublishBrand)
                throw new Exception("Публикация недоступна: в настройках не задан админский токен. " +
                                    "Стиль сохранён локально и уже действует на этом компьютере.");

            var dir = Brand.CacheDir;
            if (!Directory.Exists(dir)) throw new Exception("Локальный комплект пуст — сначала собери профиль.");

            // The OR adds TLS 1.2 to the already enabled protocols instead of replacing them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var uploaded = new JArray();
            var baseUrl = cfg.BrandUploadUrl.TrimEnd('/');
            using (var http = new HttpClient())
            {
                // The five-minute timeout applies to each request, as a single client sends every
                // file.
                http.Timeout = TimeSpan.FromMinutes(5);
                http.DefaultRequestHeaders.TryAddWithoutValidation("X-Admin-Token", cfg.AdminToken);
                foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    // For cache "C:\cache" and file "C:\cache\templates\a.dotx" this gives
                    // "templates/a.dotx"; only top-level manifest.json and .local-changes are
                    // skipped, since whole relative paths are compared.
                    var rel = file.Substring(dir.Length).TrimStart('\\', '/').Replace('\\', '/');
                    if (rel.Equals("manifest.json", StringComparison.OrdinalIgnoreCase)) continue;
                    if (rel.Equals(".local-changes", StringComparison.OrdinalIgnoreCase)) continue;
                    var content = new ByteArrayContent(File.ReadAllBytes(file));
                    var resp = http.PutAsync(baseUrl + "/" + Brand.UrlPath(rel), content).GetAwaiter().GetResult();
                    // The first failed upload throws, leaving earlier files already uploaded and
                    // the local-changes mark in place.
                    if (!resp.IsSuccessStatusCode)
                        throw new Exception("Не удалось загрузить " + rel + ": HTTP " + (int)resp.StatusCode +
                            (resp.StatusCode == HttpStatusCode.Forbidden ? " (неверный админский токен)" : ""));
                    uploaded.Add(rel);
                }
            }
            // Reached only when every file uploaded successfully.
            Brand.ClearLocalChanges();
            return new JObject
            {
                ["published"]  = uploaded,
                ["note"] = "Стиль опубликован. У сотрудников он обновится автоматически в течение нескольких минут."
            };
        }

        /// <summary>
        /// Any exception from the counter yields 0.
        /// </summary>
        private static int SafeCount(Func<int> f) { try { return f(); } catch { return 0; } }
        /// <summary>
        /// Null or empty gives ""; carriage returns become spaces, bell characters are removed, and
        /// the result is trimmed.
        /// </summary>
        private static string Clean(string? s) => string.IsNullOrEmpty(s) ? "" : s!.Replace("\r", " ").Replace("\x07", "").Trim();

        /// <summary>BGR-число (как у цветов Office) → "#RRGGBB".</summary>
        public static string BgrToHex(int bgr)
        {
            // Negative values are reported as "auto" instead of being converted.
            if (bgr < 0) return "auto";
            // Red sits in the low byte: 255 (0x0000FF) gives r=255, g=0, b=0, so "#FF0000".
            int r = bgr & 0xFF, g = (bgr >> 8) & 0xFF, b = (bgr >> 16) & 0xFF;
            return "#" + r.ToString("X2") + g.ToString("X2") + b.ToString("X2");
        }
    }
}
