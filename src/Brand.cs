/*
 * Keeps a per-user cache of the organization's brand kit, made of a brand.json profile plus logo
 * and template files, and turns it into instructions for the assistant. Sync downloads a server
 * manifest and fetches only files whose SHA-256 differs from the cached copy. It then drops the
 * in-memory profile, so the next Profile read parses the fresh brand.json. Profile, LogoPath,
 * Templates and PromptBlock all read that one cached JObject, and a lock serializes its loading
 * and clearing. A marker file in the cache records unpublished local edits, and while it exists
 * Sync leaves the cache alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent
{
    /// <summary>
    /// One entry of the profile's "templates" array as Templates reads it. File is the path
    /// relative to the cache, and LocalPath is filled only when that file is present on disk.
    /// </summary>
    public class BrandTemplate
    {
        public string Name;
        public string File;
        /// <summary>
        /// Host application the template is bound to. Empty or null means any host, and
        /// TemplatesFor compares it case-insensitively.
        /// </summary>
        public string App;
        public string Description;
        public string Organization;   // клиент с несколькими организациями: у каждого бланка своя
        public string LocalPath;      // локальный путь скачанного бланка
    }

    // Фирменный стиль, централизованный с сервера: сотрудники настраивают его на своих компьютерах
    // мастером (skill + инструменты save_brand_profile/rebuild_letterhead), и руководитель публикует
    // настройку на сервере командой publish_brand. Остальные компьютеры подтягивают её при запуске приложения.
    public static class Brand
    {
        /// <summary>
        /// Serializes loading and clearing of _profile between Profile, InvalidateCache and Sync.
        /// </summary>
        static readonly object _lock = new object();
        /// <summary>
        /// Time of the last Sync that ran to the end or stopped for local edits. MinValue lets the
        /// first call pass the 12-hour check.
        /// </summary>
        static DateTime _lastSync = DateTime.MinValue;
        /// <summary>
        /// Parsed brand.json, or null when it is not loaded yet, was invalidated, is absent or
        /// failed to parse. A null value makes the next Profile read go back to disk.
        /// </summary>
        static JObject _profile;

        /// <summary>
        /// Per-user cache root under the local application data folder. brand.json, the
        /// local-changes marker and every synced file live beneath it.
        /// </summary>
        public static string CacheDir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TriWord", "brand");
            }
        }

        /// <summary>
        /// Goes through Profile, so the first call may read and parse brand.json from disk.
        /// </summary>
        public static bool IsConfigured { get { return HasContent(Profile); } }

        // "Настроек" как таковых нет — есть хоть какое-то содержимое фирменного стиля
        static bool HasContent(JObject p)
        {
            // Checks keys in order and returns on the first one with content. "rules" counts both
            // as a non-empty array and as a non-empty object, the two shapes PromptBlock prints.
            if (p == null) return false;
            if (!string.IsNullOrWhiteSpace((string)p["organization"])) return true;
            var orgs = p["organizations"] as JArray;
            if (orgs != null && orgs.Count > 0) return true;
            foreach (var k in new[] { "colors", "fonts", "requisites" })
            {
                var o = p[k] as JObject;
                if (o != null && o.Count > 0) return true;
            }
            if (!string.IsNullOrWhiteSpace((string)p["logo"])) return true;
            var tpl = p["templates"] as JArray;
            if (tpl != null && tpl.Count > 0) return true;
            var rules = p["rules"] as JArray;
            if (rules != null && rules.Count > 0) return true;
            var robj = p["rules"] as JObject;
            if (robj != null && robj.Count > 0) return true;
            return false;
        }

        /// <summary>
        /// Only the in-memory copy is dropped; the files in the cache stay as they are.
        /// </summary>
        public static void InvalidateCache()
        {
            lock (_lock) { _profile = null; }
        }

        // Локальные правки, ещё не опубликованные на сервере. Со стороны автора «опубликовать»
        // и «скачать на этом же компьютере» — одно и то же, поэтому без этого маркера фоновая
        // синхронизация затирала только что налаженный стиль старой версией с сервера.
        static string DirtyMarker { get { return Path.Combine(CacheDir, ".local-changes"); } }

        public static void MarkLocalChanges()
        {
            // The cache folder is created first because the marker lives inside it. Only the
            // file's existence matters to HasLocalChanges, not the timestamp written into it.
            // Failures are logged rather than thrown.
            try { Directory.CreateDirectory(CacheDir); File.WriteAllText(DirtyMarker, DateTime.Now.ToString("s"), new UTF8Encoding(false)); }
            catch (Exception ex) { Log.Error("Brand.MarkLocalChanges", ex); }
        }

        public static void ClearLocalChanges()
        {
            // Removing the marker lets the next Sync overwrite the cache from the server again. A
            // missing marker is not an error.
            try { if (File.Exists(DirtyMarker)) File.Delete(DirtyMarker); }
            catch (Exception ex) { Log.Error("Brand.ClearLocalChanges", ex); }
        }

        public static bool HasLocalChanges
        {
            // Reports false when the check itself throws, which lets Sync go on to the server.
            get { try { return File.Exists(DirtyMarker); } catch { return false; } }
        }

        public static JObject Profile
        {
            get
            {
                lock (_lock)
                {
                    // A loaded profile is returned without touching disk until InvalidateCache or
                    // Sync clears it.
                    if (_profile != null) return _profile;
                    try
                    {
                        var file = Path.Combine(CacheDir, "brand.json");
                        // If brand.json is missing or fails to parse, _profile stays null and the
                        // caller gets null. The next access tries the file again.
                        if (File.Exists(file)) _profile = JObject.Parse(File.ReadAllText(file, Encoding.UTF8));
                    }
                    catch (Exception ex) { Log.Error("Brand.Profile", ex); }
                    return _profile;
                }
            }
        }

        public static string LogoPath
        {
            get
            {
                // The logo value is a cache-relative path with forward slashes, converted to the
                // platform separator below.
                var rel = (string)Profile?["logo"];
                if (string.IsNullOrWhiteSpace(rel)) return null;
                var p = Path.Combine(CacheDir, rel.Replace('/', Path.DirectorySeparatorChar));
                // Null both when no logo is set and when its file is not in the cache, so callers
                // test a single value.
                return File.Exists(p) ? p : null;
            }
        }

        public static List<BrandTemplate> Templates
        {
            get
            {
                var res = new List<BrandTemplate>();
                var arr = Profile?["templates"] as JArray;
                // Returns an empty list rather than null when there is no profile or no templates
                // array.
                if (arr == null) return res;
                // Non-object entries and entries without "file" are skipped. For example,
                // {"file":"forms/letter.dotx"} with no name gets Name "letter", and LocalPath
                // points to forms\letter.dotx under CacheDir only if that file exists.
                foreach (var t in arr.OfType<JObject>())
                {
                    var file = (string)t["file"];
                    if (string.IsNullOrWhiteSpace(file)) continue;
                    var local = Path.Combine(CacheDir, file.Replace('/', Path.DirectorySeparatorChar));
                    res.Add(new BrandTemplate
                    {
                        Name = (string)t["name"] ?? Path.GetFileNameWithoutExtension(file),
                        File = file,
                        App = (string)t["app"],
                        Description = (string)t["description"],
                        Organization = (string)t["organization"],
                        LocalPath = FileExists(local) ? local : null
                    });
                }
                return res;
            }
        }

        // первое непустое значение по набору возможных имён ключа одного смысла
        internal static string First(JObject obj, params string[] keys)
        {
            // Keys are tried in the given order, so earlier names win. With {"heading": null,
            // "headings": "Arial"} and keys heading, headings, the result is "Arial". Non-string
            // tokens are turned into text, so a size of 14 gives "14", and an empty or whitespace
            // value is skipped like a missing one.
            foreach (var k in keys)
            {
                var tok = obj[k];
                if (tok == null || tok.Type == JTokenType.Null) continue;
                var s = tok.ToString();
                if (!string.IsNullOrWhiteSpace(s)) return s;
            }
            return null;
        }

        /// <summary>
        /// Any exception from the existence check is reported as false, so a bad path in the
        /// profile does not break the caller.
        /// </summary>
        static bool FileExists(string p) { try { return File.Exists(p); } catch { return false; } }

        /// <summary>A kit file's relative path as a URL path: each segment is escaped, so a "#" or "%"
        /// in a file name stays part of the path.</summary>
        internal static string UrlPath(string rel) { return string.Join("/", Array.ConvertAll(rel.Split('/'), Uri.EscapeDataString)); }

        // полный путь файла внутри кэша; null, если относительный путь выводит за пределы кэша
        static string CachePath(string rel)
        {
            // Resolves rel against the cache root and keeps the result only if it is still under
            // that root, so "../brand.json" or an absolute path gives null. The root gets a
            // trailing separator so that a sibling folder such as TriWord\brand2 fails the prefix
            // check. Any exception during path resolution also yields null.
            try
            {
                var root = Path.GetFullPath(CacheDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
            }
            catch { return null; }
        }

        // шаблоны подходят, если созданы без привязки к приложению или для текущего
        public static List<BrandTemplate> TemplatesFor(string hostName)
        {
            // Only templates already in the cache qualify. App is compared case-insensitively, so
            // a template for "word" is offered to host "Word", and one with no App is offered to
            // every host.
            return Templates.Where(t => t.LocalPath != null
                && (string.IsNullOrEmpty(t.App) || string.Equals(t.App, hostName, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }

        // Подтягивает централизованный стиль. Вызывается в фоне при запуске приложения.
        public static void Sync(Config cfg, bool force = false)
        {
            // Any exception, including a network failure or timeout partway through the downloads,
            // is logged and leaves _lastSync unchanged. Files written before the failure remain in
            // the cache.
            try
            {
                // Unless forced, returns when the last completed sync was under 12 hours ago.
                // Force does not bypass the local-changes check that follows.
                if (!force && (DateTime.UtcNow - _lastSync).TotalHours < 12) return;
                // своя несохранённая сборка важнее чужой публикации — пока её не «Опубликовать»
                // или до ручного «Обновить», сервер стиль не трогает
                if (HasLocalChanges)
                {
                    Log.Write("Brand.Sync: есть неопубликованные локальные правки — сервер их не затирает. Публикация: publish_brand.");
                    // Counted as a sync, so without force this check and its log line repeat at
                    // most once every 12 hours.
                    _lastSync = DateTime.UtcNow;
                    return;
                }
                var url = cfg.BrandUrl;
                // Without a configured server URL there is nothing to fetch, and _lastSync stays
                // unchanged.
                if (string.IsNullOrWhiteSpace(url)) return;
                // Adds TLS 1.2 to the process-wide protocol setting without removing the protocols
                // already enabled.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                using (var http = new System.Net.Http.HttpClient())
                {
                    http.Timeout = TimeSpan.FromSeconds(60);
                    // The client token header is sent only when one is configured.
                    if (!string.IsNullOrEmpty(cfg.ClientToken)) http.DefaultRequestHeaders.TryAddWithoutValidation("X-Client-Token", cfg.ClientToken);
                    var resp = http.GetAsync(url.TrimEnd('/') + "/manifest.json").GetAwaiter().GetResult();
                    // A failed manifest request does not update _lastSync, so the next call
                    // retries instead of waiting 12 hours.
                    if (!resp.IsSuccessStatusCode) { Log.Write("Brand.Sync: манифест недоступен, " + ((int)resp.StatusCode)); return; }
                    var man = JObject.Parse(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                    Directory.CreateDirectory(CacheDir);
                    int changed = 0;
                    // A manifest without a "files" array downloads nothing but still counts as a
                    // completed sync.
                    foreach (var f in (man["files"] as JArray ?? new JArray()).OfType<JObject>())
                    {
                        var rel = (string)f["path"];
                        var sha = (string)f["sha256"];
                        if (string.IsNullOrWhiteSpace(rel)) continue;
                        // Every manifest path goes through CachePath before any file is written.
                        var local = CachePath(rel);
                        if (local == null) { Log.Write("Brand.Sync: путь вне каталога кэша пропущен: " + rel); continue; }
                        // A cached file is kept only if it exists and its hash matches a non-empty
                        // manifest sha256, compared case-insensitively. An entry without sha256 is
                        // downloaded on every sync.
                        if (File.Exists(local) && !string.IsNullOrEmpty(sha) && string.Equals(Sha256(local), sha, StringComparison.OrdinalIgnoreCase)) continue;
                        // UrlPath escapes each path segment, so "forms/a#1.dotx" is requested as
                        // .../forms/a%231.dotx.
                        var bytes = http.GetByteArrayAsync(url.TrimEnd('/') + "/" + UrlPath(rel)).GetAwaiter().GetResult();
                        Directory.CreateDirectory(Path.GetDirectoryName(local));
                        // Files are overwritten in place, and cached files that are absent from
                        // the manifest are left as they were.
                        File.WriteAllBytes(local, bytes);
                        changed++;
                    }
                    _lastSync = DateTime.UtcNow;
                    // Clearing the profile makes the next Profile read parse the brand.json that
                    // may just have been downloaded.
                    lock (_lock) _profile = null;
                    if (changed > 0) Log.Write("Brand.Sync: обновлено файлов: " + changed);
                }
            }
            catch (Exception ex) { Log.Error("Brand.Sync", ex); }
        }

        static string Sha256(string path)
        {
            // Produces the 64-character lowercase hex digest that Sync compares with the
            // manifest's sha256.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        // Блок для описания приложения: обязательные правила оформления и доступные бланки
        public static string PromptBlock(string hostName)
        {
            // Profile is read once into p for the organization, palette, fonts, requisites and
            // rules sections. TemplatesFor and LogoPath read Profile again on their own.
            var p = Profile;
            // With no content, the whole result is the setup-wizard text and none of the sections
            // below is added.
            if (!HasContent(p))
            {
                return "\n\nФирменный стиль организации ещё не настроен. Если пользователь просит изучить," +
                       " настроить или запомнить фирменный стиль — открытый документ считай эталоном и веди мастер." +
                       "\nМастер настройки фирменного стиля — это ВЫЗОВЫ ИНСТРУМЕНТОВ, а не слова: 1) analyze_document_style;" +
                       " 2) extract_logo (если есть логотип); 3) save_brand_profile с собранным профилем — основной шрифт" +
                       " и размер ТЕЛА документов уточни у пользователя, если по документу они неоднозначны" +
                       " (в шапке шрифты часто «как попало», это не эталон для тела); 4) бланк: в Word СУЩЕСТВУЮЩИЙ бланк" +
                       " пересобирай через rebuild_letterhead (внутри чужих бланков хаос, save_as_template их не спасает;" +
                       " save_as_template — только для документов, собранных тобой с нуля); 5) publish_brand (разошлёт стиль всем сотрудникам)." +
                       " ЗАПРЕЩЕНО говорить пользователю «стиль сохранён» или «бланк готов», пока save_brand_profile и" +
                       " rebuild_letterhead (или save_as_template) не вернули успешный результат в этом диалоге." +
                       " Эталон стиля — ТЕКУЩЕЕ содержимое открытого документа (шапка, подвал, оформление): пользователи" +
                       " открывают для мастера любой старый документ и стирают лишнее, поэтому имя файла, его прежнее назначение" +
                       " и удалённый текст к фирменному стилю отношения не имеют — не упоминай их и не делай из них выводов." +
                       " У клиента может быть НЕСКОЛЬКО организаций (ООО и ИП с одними сотрудниками): каждую заводи отдельным" +
                       " элементом в organizations, её логотип сохраняй под своим именем (extract_logo с save_as), для каждой" +
                       " пересобирай СВОЙ бланк с указанием organization. Новый бланк и организация ДОБАВЛЯЮТСЯ к комплекту:" +
                       " перед сохранением возьми текущий профиль через get_brand_profile и дополни его, не затирая прежнее.\n";
            }
            // Sections are appended in a fixed order: organization, organization list, templates,
            // palette, fonts, Word-only rules, requisites, logo, rules, then the wizard text
            // again.
            var sb = new StringBuilder();
            sb.Append("\n\nФИРМЕННЫЙ СТИЛЬ ОРГАНИЗАЦИИ — применяй ВСЕГДА по умолчанию, без напоминаний.\n");
            var org = (string)p["organization"];
            if (!string.IsNullOrWhiteSpace(org)) sb.Append("Организация: ").Append(org).Append("\n");
            var orgs = p["organizations"] as JArray;
            if (orgs != null && orgs.Count > 0)
            {
                sb.Append("ОРГАНИЗАЦИЙ НЕСКОЛЬКО — каждый документ создаётся от имени ОДНОЙ из них:\n");
                foreach (var o in orgs.OfType<JObject>())
                {
                    // Each organization line shows its name or "?", then its requisites, then its
                    // logo path only if that file is in the cache.
                    sb.Append("  - ").Append((string)o["name"] ?? "?");
                    var orgReq = o["requisites"] as JObject;
                    if (orgReq != null && orgReq.Count > 0)
                        sb.Append(" (").Append(string.Join("; ", orgReq.Properties().Select(r => r.Name + ": " + (string)r.Value))).Append(")");
                    var lg = (string)o["logo"];
                    if (!string.IsNullOrWhiteSpace(lg))
                    {
                        var lp = Path.Combine(CacheDir, lg.Replace('/', Path.DirectorySeparatorChar));
                        if (FileExists(lp)) sb.Append(" логотип: ").Append(lp);
                    }
                    sb.Append("\n");
                }
                sb.Append("Если из просьбы НЕ ясно, от какой организации документ, — спроси пользователя, не угадывай. Бери бланк и реквизиты именно этой организации.\n");
            }
            // Uses the same filter as TemplatesFor, so only downloaded templates for this host, or
            // for any host, are listed.
            var tpls = TemplatesFor(hostName);
            if (tpls.Count > 0)
            {
                sb.Append("ФИРМЕННЫЕ БЛАНКИ — НОВЫЙ ДОКУМЕНТ ВСЕГДА НАЧИНАЙ С new_from_template, не с чистого листа:\n");
                foreach (var t in tpls)
                {
                    sb.Append("  - \"").Append(t.Name).Append("\"");
                    if (!string.IsNullOrWhiteSpace(t.Organization)) sb.Append(" [организация: ").Append(t.Organization).Append("]");
                    sb.Append(string.IsNullOrWhiteSpace(t.Description) ? "" : " — " + t.Description).Append("\n");
                }
                sb.Append("Без бланка документ создаётся только если пользователь явно попросил без бланка или подходящего бланка нет — тогда оформляй по палитре, шрифтам и правилам ниже.\n");
            }
            else
            {
                sb.Append("Фирменных бланков для этого приложения ещё НЕТ. Если пользователь просит документ на бланке или показывает свой бланк — сначала преврати бланк в шаблон (в Word — rebuild_letterhead), и только потом создавай из него документы.\n");
            }
            var colors = p["colors"] as JObject;
            if (colors != null && colors.Count > 0)
            {
                sb.Append("Палитра: ");
                sb.Append(string.Join(", ", colors.Properties().Select(c => c.Name + "=" + (string)c.Value)));
                sb.Append(". Другие цвета не выдумывай.\n");
            }
            var fonts = p["fonts"] as JObject;
            if (fonts != null && fonts.Count > 0)
            {
                // профили могут называть одно и то же по-разному: heading/headings/title, headingSize/headingsSize
                var h = First(fonts, "heading", "headings", "title", "major");
                var bd = First(fonts, "body", "text", "minor", "normal");
                var hs = First(fonts, "headingSize", "headingsSize", "titleSize");
                var bdSize = First(fonts, "bodySize", "textSize", "normalSize");
                // A missing family prints as the default wording, and a size is added only when
                // one is found. For example, {"title":"Arial","bodySize":"12"} names Arial for
                // headings and the default body font at 12 pt.
                sb.Append("Шрифты: заголовки — ").Append(h ?? "по умолчанию");
                if (hs != null) sb.Append(" ").Append(hs).Append(" пт");
                sb.Append(", основной текст — ").Append(bd ?? "по умолчанию");
                if (bdSize != null) sb.Append(" ").Append(bdSize).Append(" пт");
                sb.Append(".\n");
            }
            // This is an exact, case-sensitive match, unlike the case-insensitive App check in
            // TemplatesFor.
            if (hostName == "Word")
            {
                sb.Append("Шапку и подложку бланка НЕ изменяй — они неприкосновенны. ПОЛЯ страницы на фирменном бланке тоже НЕ меняй: их задаёт бланк с учётом шапки и подвала. ТЕЛО документа оформляй по ГОСТ (кегль 12–14, отступ 1,25 см, выравнивание по ширине) фирменной гарнитурой; фирменные размеры шрифта относятся к шапке и подписям, а не к телу.\n");
            }
            var req = p["requisites"] as JObject;
            if (req != null && req.Count > 0)
            {
                sb.Append("Реквизиты (подставляй в колонтитулы и подписи): ");
                sb.Append(string.Join("; ", req.Properties().Select(r => r.Name + ": " + (string)r.Value)));
                sb.Append("\n");
            }
            // Only the top-level logo appears here; organization logos were already listed with
            // their organizations.
            var logo = LogoPath;
            if (logo != null) sb.Append("Логотип (локальный файл): ").Append(logo).Append(" — вставляй ТОЛЬКО в документы без фирменного бланка: на бланке логотип уже есть в подложке, второй не нужен.\n");
            var rules = p["rules"] as JArray;
            if (rules != null && rules.Count > 0)
            {
                sb.Append("Правила оформления:\n");
                // A rule that came as an object is written out as its JSON instead of failing the cast.
                foreach (var r in rules) sb.Append("  - ").Append(r is JValue ? (string)r : r.ToString(Formatting.None)).Append("\n");
            }
            else
            {
            // правила могут прийти объектом "название": "значение"
                var robj = p["rules"] as JObject;
                // The object form is read only when "rules" is not an array, and each property
                // prints as name: value.
                if (robj != null && robj.Count > 0)
                {
                    sb.Append("Правила оформления:\n");
                    foreach (var pr in robj.Properties()) sb.Append("  - ").Append(pr.Name).Append(": ").Append((string)pr.Value).Append("\n");
                }
            }
            // The wizard text is the same as in the unconfigured case, so the assistant can redo
            // setup from an existing profile.
            sb.Append("Если просят изменить или заново изучить фирменный стиль — тот же мастер: ")
              .Append("Мастер настройки фирменного стиля — это ВЫЗОВЫ ИНСТРУМЕНТОВ, а не слова: 1) analyze_document_style;" +
                       " 2) extract_logo (если есть логотип); 3) save_brand_profile с собранным профилем — основной шрифт" +
                       " и размер ТЕЛА документов уточни у пользователя, если по документу они неоднозначны" +
                       " (в шапке шрифты часто «как попало», это не эталон для тела); 4) бланк: в Word СУЩЕСТВУЮЩИЙ бланк" +
                       " пересобирай через rebuild_letterhead (внутри чужих бланков хаос, save_as_template их не спасает;" +
                       " save_as_template — только для документов, собранных тобой с нуля); 5) publish_brand (разошлёт стиль всем сотрудникам)." +
                       " ЗАПРЕЩЕНО говорить пользователю «стиль сохранён» или «бланк готов», пока save_brand_profile и" +
                       " rebuild_letterhead (или save_as_template) не вернули успешный результат в этом диалоге." +
                       " Эталон стиля — ТЕКУЩЕЕ содержимое открытого документа (шапка, подвал, оформление): пользователи" +
                       " открывают для мастера любой старый документ и стирают лишнее, поэтому имя файла, его прежнее назначение" +
                       " и удалённый текст к фирменному стилю отношения не имеют — не упоминай их и не делай из них выводов." +
                       " У клиента может быть НЕСКОЛЬКО организаций (ООО и ИП с одними сотрудниками): каждую заводи отдельным" +
                       " элементом в organizations, её логотип сохраняй под своим именем (extract_logo с save_as), для каждой" +
                       " пересобирай СВОЙ бланк с указанием organization. Новый бланк и организация ДОБАВЛЯЮТСЯ к комплекту:" +
                       " перед сохранением возьми текущий профиль через get_brand_profile и дополни его, не затирая прежнее.\n");
            return sb.ToString();
        }
    }
}
