/*
 * Builds settings by merging JSON files: the two DeepSeekAgent folders first, then the TriWord
 * machine and user folders, with later non-empty values overriding earlier ones. After merging,
 * Load forces proxy mode and clears the direct-API key and base, so BaseUrl resolves to the
 * trimmed ProxyUrl. Brand, upload and API-root addresses derive from ProxyUrl with one trailing
 * /v1 removed. User-file changes go through PatchUser and SanitizeUserLayer, which both write
 * through a temp file. Legal consent is valid only for the version held in LegalDocsVersion.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent
{
    /// <summary>
    /// Fields map to JSON keys through JsonProperty. JsonIgnore members are never read from the
    /// files.
    /// </summary>
    public class Config
    {
        /// <summary>Версия юридических документов (оферта и политика обработки ПДн).
        /// Согласие, данное к другой версии, перестаёт считаться актуальным.</summary>
        public const string LegalDocsVersion = "2026-08-17";

        /// <summary>Редакция продукта.</summary>
        public static string Edition
        { get { return "subscription"; } }
        /// <summary>
        /// Used by BaseUrl in own-key mode when ApiBase is blank.
        /// </summary>
        public const string DirectApiBase = "https://api.deepseek.com/v1";

        /// <summary>
        /// Set by Load. It is true when the last layer that supplied a non-empty clientToken is a
        /// user-level file.
        /// </summary>
        [JsonIgnore]
        public bool TokenIsPersonal;
        /// <summary>
        /// Requires both a matching version and an accepted mode other than "update-silent". A
        /// matching version with mode "update-silent" gives false.
        /// </summary>
        [JsonIgnore]
        public bool LegalConsentGiven
        { get { return LegalVersion == LegalDocsVersion && LegalAcceptedMode != "update-silent"; } }

        /// <summary>
        /// Load overwrites this with "proxy" whatever the files contain.
        /// </summary>
        [JsonProperty("mode")]
        public string Mode = "proxy";

        [JsonProperty("proxyUrl")]
        public string ProxyUrl = "";

        [JsonProperty("clientToken")]
        public string ClientToken = "";

        [JsonProperty("apiKey")]
        public string ApiKey = "";

        [JsonProperty("apiBase")]
        public string ApiBase = "";

        [JsonProperty("model")]
        public string Model = "deepseek-chat";

        [JsonProperty("systemPromptExtra")]
        public string SystemPromptExtra = "";

        [JsonProperty("maxToolRounds")]
        public int MaxToolRounds = 60;

        [JsonProperty("httpProxy")]
        public string HttpProxy = "";

        /// <summary>Куда ходит панель за брендингом: переопределение brandUrl, иначе — рядом с proxyUrl.</summary>
        [JsonProperty("brandUrl")]
        public string BrandUrlOverride = "";

        /// <summary>Адрес публикации брендинга (/ds-brand): переопределение brandUploadUrl, иначе — рядом с proxyUrl.</summary>
        [JsonProperty("brandUploadUrl")]
        public string BrandUploadUrlOverride = "";

        /// <summary>Токен администратора, нужный для публикации брендинга.</summary>
        [JsonProperty("adminToken")]
        public string AdminToken = "";

        /// <summary>
        /// Адрес брендинга: переопределение brandUrl, иначе proxyUrl без /v1 + "/brand".
        /// </summary>
        public string BrandUrl
        {
            get
            {
                // Example: ProxyUrl "host/v1/" trims to "host/v1", drops "/v1" to "host", and
                // yields "host/brand".
                if (!string.IsNullOrWhiteSpace(BrandUrlOverride))
                    return BrandUrlOverride.TrimEnd('/');
                // Without an override or a ProxyUrl there is no brand address, and the empty
                // string is returned.
                if (string.IsNullOrWhiteSpace(ProxyUrl)) return "";
                string root = ProxyUrl.TrimEnd('/');
                // Case-insensitive, and only one trailing /v1 is removed.
                if (root.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
                    root = root.Substring(0, root.Length - 3).TrimEnd('/');
                return root + "/brand";
            }
        }

        /// <summary>
        /// Адрес публикации брендинга: переопределение brandUploadUrl, иначе proxyUrl без /v1 + "/ds-brand".
        /// </summary>
        public string BrandUploadUrl
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(BrandUploadUrlOverride))
                    return BrandUploadUrlOverride.TrimEnd('/');
                // Same derivation as BrandUrl with "/ds-brand", so "host/v1" yields
                // "host/ds-brand".
                if (string.IsNullOrWhiteSpace(ProxyUrl)) return "";
                string root = ProxyUrl.TrimEnd('/');
                if (root.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
                    root = root.Substring(0, root.Length - 3).TrimEnd('/');
                return root + "/ds-brand";
            }
        }

        /// <summary>Публиковать брендинг можно, если заданы токен администратора и адрес публикации.</summary>
        public bool CanPublishBrand
        { get { return !string.IsNullOrWhiteSpace(AdminToken) && !string.IsNullOrWhiteSpace(BrandUploadUrl); } }

        /// <summary>Код организации для командной лицензии; пустой — у одиночного клиента.</summary>
        [JsonProperty("orgCode")]
        public string OrgCode = "";

        /// <summary>
        /// Проверять ли обновления автоматически.
        /// </summary>
        [JsonProperty("autoUpdate")]
        public bool AutoUpdate = true;

        /// <summary>Адрес проверки обновлений.</summary>
        [JsonProperty("updateUrl")]
        public string UpdateUrl = "";

        /// <summary>Версия документов, к которой дано согласие пользователя.</summary>
        [JsonProperty("legalVersion")]
        public string LegalVersion = "";

        [JsonProperty("legalAcceptedAt")]
        public string LegalAcceptedAt = "";

        [JsonProperty("legalAcceptedMode")]
        public string LegalAcceptedMode = "";

        /// <summary>
        /// Makes the layer diagnostic below run once per process rather than on every Load.
        /// </summary>
        static bool _layersLogged;

        /// <summary>
        /// The only keys SanitizeUserLayer keeps. Keys such as proxyUrl, orgCode, updateUrl,
        /// autoUpdate and the brand addresses are removed from the user file.
        /// </summary>
        static readonly string[] UserLayerKeys = { "mode", "clientToken", "adminToken", "apiKey", "apiBase", "model",
            "systemPromptExtra", "httpProxy", "maxToolRounds",
            "legalVersion", "legalAcceptedAt", "legalAcceptedMode" };

        /// <summary>
        /// Читает слои конфигурации по порядку: устаревшие машинный и пользовательский, затем машинный
        /// и пользовательский. Непустые значения следующего слоя перекрывают предыдущие.
        /// </summary>
        public static Config Load()
        {
            JObject merged = new JObject();
            bool fromUser = false;
            foreach (string path in new[] { LegacyMachineConfigPath, LegacyUserConfigPath, MachineConfigPath, UserConfigPath })
            {
                // The level matters only for recording where clientToken came from.
                bool isUserLevel = path == UserConfigPath || path == LegacyUserConfigPath;
                try
                {
                    if (File.Exists(path))
                    {
                        JObject layer = JObject.Parse(File.ReadAllText(path));
                        foreach (JProperty item in layer.Properties())
                        {
                            // Empty strings are skipped, so a blank value in a later file cannot
                            // erase an earlier one. Non-string values, including JSON null, still
                            // override.
                            if (item.Value.Type == JTokenType.String && string.IsNullOrEmpty((string)item.Value)) continue;
                            // Example: a token in the legacy user file and another in the machine
                            // file leaves fromUser false, because the machine layer is read later.
                            if (item.Name == "clientToken")
                                fromUser = isUserLevel;
                            merged[item.Name] = item.Value;
                        }
                    }
                }
                catch (Exception ex) { Log.Error("Config.Load " + path, ex); }
            }

            // Field initializers supply the defaults for keys that no layer sets.
            Config cfg = merged.ToObject<Config>() ?? new Config();
            cfg.TokenIsPersonal = fromUser;
            // Однократный журнал: какие файлы найдены и что из них получилось.
            if (!_layersLogged)
            {
                _layersLogged = true;
                try
                {
                    StringBuilder src = new StringBuilder();
                    foreach (string p in new[] { LegacyMachineConfigPath, LegacyUserConfigPath, MachineConfigPath, UserConfigPath })
                        src.Append(File.Exists(p) ? "[+] " : "[-] ").Append(p).Append("; ");
                    Log.Write("Config.Load: " + src + "→ proxyUrl='" + cfg.ProxyUrl + '\'' +
                              " tokenPersonal=" + cfg.TokenIsPersonal + ' ' +
                              "tokenLen=" + (cfg.ClientToken ?? "").Length);
                }
                catch { }
            }
            // These overrides come after the diagnostic log. For every Config returned here, the
            // own-key test below is true, so the warning depends only on an empty ProxyUrl.
            cfg.Mode = "proxy";
            cfg.ApiKey = "";
            cfg.ApiBase = "";
            if (cfg.Mode != "own-key" && string.IsNullOrEmpty(cfg.ProxyUrl))
                Log.Write("Config: НЕТ proxyUrl. machine=" + File.Exists(MachineConfigPath) + " ('" + MachineConfigPath + "') user=" + File.Exists(UserConfigPath) + " ('" + UserConfigPath + "') " +
                          "mode='" + cfg.Mode + "' keys=[" + string.Join(",", merged.Properties().Select(p => p.Name).ToArray()) + ']');
            return cfg;
        }

        /// <summary>Путь машинного конфига (CommonApplicationData).</summary>
        public static string MachineConfigPath
        { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TriWord", "config.json"); } }

        /// <summary>Путь пользовательского конфига (ApplicationData).</summary>
        public static string UserConfigPath
        { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TriWord", "config.json"); } }

        /// <summary>
        /// The legacy folders are read first, so files in the TriWord folders override them.
        /// </summary>
        static string LegacyMachineConfigPath
        { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DeepSeekAgent", "config.json"); } }

        static string LegacyUserConfigPath
        { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DeepSeekAgent", "config.json"); } }

        /// <summary>
        /// Оставляет в пользовательском конфиге только пользовательские ключи; остальные удаляются.
        /// </summary>
        public static void SanitizeUserLayer()
        {
            try
            {
                string userPath = UserConfigPath;
                // A missing file is left alone. An unparsable one is also left untouched, whereas
                // PatchUser replaces it.
                if (!File.Exists(userPath)) return;
                JObject user;
                try { user = JObject.Parse(File.ReadAllText(userPath)); }
                catch { return; }
                JObject clean = new JObject();
                foreach (string key in UserLayerKeys)
                    if (user[key] != null && user[key].Type != JTokenType.Null)
                        clean[key] = user[key];
                // The file is rewritten only when something was actually removed.
                if (!JToken.DeepEquals(clean, user))
                {
                    WriteAtomic(userPath, clean.ToString(Formatting.Indented));
                    Log.Write("Пользовательский конфиг очищен от машинных ключей: было " + user.Count + " полей, осталось " + clean.Count);
                }
            }
            catch (Exception ex) { Log.Error("Config.SanitizeUserLayer", ex); }
        }

        /// <summary>
        /// Sets one string key in the user file, creating the folder and the file if needed. A
        /// malformed file is replaced by an object holding just this key. Errors are logged, not
        /// thrown.
        /// </summary>
        public static void PatchUser(string property, string value)
        {
            try
            {
                string userPath = UserConfigPath;
                JObject cfg = new JObject();
                if (File.Exists(userPath))
                {
                    try { cfg = JObject.Parse(File.ReadAllText(userPath)); }
                    catch { /* broken one — we rewrite */ }
                }
                cfg[property] = value;
                WriteAtomic(userPath, cfg.ToString(Formatting.Indented));
            }
            catch (Exception ex) { Log.Error("Config.PatchUser " + property, ex); }
        }

        /// <summary>
        /// Writes the full content to "&lt;path&gt;.tmp" and then swaps it in with File.Replace,
        /// keeping no backup, or with Move when there is no target yet. A failed write therefore
        /// leaves the existing file unchanged. Exceptions reach the callers, which log them.
        /// </summary>
        static void WriteAtomic(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            File.WriteAllText(temp, content);
            if (File.Exists(path))
                File.Replace(temp, path, null);
            else
                File.Move(temp, path);
            try
            {
                FileInfo fi = new FileInfo(path);
                // Logs the resulting size and time so a failed or missing write shows up in the
                // log.
                Log.Write("WriteAtomic: " + path + " → " + (fi.Exists ? fi.Length + " байт, mtime " + fi.LastWriteTime.ToString("HH:mm:ss") : "ФАЙЛА НЕТ"));
            }
            catch { }
        }

        /// <summary>Нормализованная база API для выбранного режима: прокси (proxyUrl) или прямой DeepSeek (apiBase/apiKey).</summary>
        public string BaseUrl
        {
            get
            {
                // Direct mode uses ApiBase without a trailing slash, or DirectApiBase when ApiBase
                // is blank.
                if (Mode == "own-key") {
                    return string.IsNullOrWhiteSpace(ApiBase) ? DirectApiBase : ApiBase.TrimEnd('/');
                }
                // Proxy mode keeps any /v1 suffix, unlike ApiRoot.
                return ProxyUrl.TrimEnd('/');
            }
        }

        /// <summary>
        /// Корень API: proxyUrl без завершающего /v1.
        /// </summary>
        public string ApiRoot
        {
            get
            {
                // Example: "host/v1/" gives "host", and an empty ProxyUrl gives the empty string.
                if (string.IsNullOrWhiteSpace(ProxyUrl)) return "";
                string root = ProxyUrl.TrimEnd('/');
                if (root.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
                    root = root.Substring(0, root.Length - 3).TrimEnd('/');
                return root;
            }
        }
    }
}
