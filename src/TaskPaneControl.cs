/*
 * A COM-visible WinForms control hosts a WebView2 browser that shows a local HTML chat page and
 * passes JSON messages between that page and a ChatController. InitializeHost must be called
 * first: it creates the controller and schedules WebView2 setup on the UI thread, and until setup
 * succeeds a gray label shows progress or the error. Messages from the page reach OnWebMessage,
 * which dispatches on their "type" field to chat, settings, licensing and update handlers. Replies
 * go back through PostToUi, which moves them to the UI thread and drops them until the web view is
 * ready. Static registration functions write the registry keys that COM needs to host the control.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent
{
    /// <summary>
    /// The fixed Guid is the CLSID that RegisterControl and UnregisterControl build their registry
    /// paths from, and AutoDispatch exposes public members such as InitializeHost and PostToUi to
    /// late-bound COM callers.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [Guid("C7E2D913-8A64-4B02-BF35-6D91A0E7C522")]
    [ProgId("TriWord.TaskPaneControl")]
    public class TaskPaneControl : UserControl
    {
        /// <summary>
        /// Created only inside InitWebViewAsync, so it stays null until then, and PostToUi reads it
        /// with a null-conditional.
        /// </summary>
        private WebView2 _webView;
        /// <summary>
        /// Set by InitializeHost; the message handlers use it without a null check, so they rely on
        /// InitializeHost having succeeded.
        /// </summary>
        private ChatController _chat;
        /// <summary>
        /// Becomes true only after navigation is issued and is not reset in this class; PostToUi
        /// drops every message while it is false.
        /// </summary>
        private bool _webReady;
        /// <summary>
        /// Fills the pane until WebView2 is up and carries the error text if initialization fails.
        /// </summary>
        private readonly Label _fallbackLabel;

        /// <summary>
        /// Shows only the loading label; the browser itself is created later by InitWebViewAsync.
        /// </summary>
        public TaskPaneControl()
        {
            BackColor = System.Drawing.Color.White;
            _fallbackLabel = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Text = "Загрузка DeepSeek…",
                ForeColor = System.Drawing.Color.Gray,
            };
            Controls.Add(_fallbackLabel);
        }

        /// <summary>Инициализация панели: имя хоста и объект приложения.</summary>
        public void InitializeHost(string hostName, object app)
        {
            try
            {
                // If the controller constructor throws, the web view is never started and the
                // label shows the exception together with the log path.
                _chat = new ChatController(hostName, app, this);
                // WebView2 нужен STA-поток с запущенным message pump — это UI-поток панели.
                BeginInvoke((Action)(async () => { await InitWebViewAsync(); }));
            }
            catch (Exception ex)
            {
                Log.Error("InitializeHost", ex);
                _fallbackLabel.Text = "Ошибка инициализации: " + ex.Message + "\r\nСм. лог: " + Log.LogPath;
            }
        }

        private async System.Threading.Tasks.Task InitWebViewAsync()
        {
            try
            {
                // The loader folder and the ui folder are both resolved relative to the folder
                // that holds this assembly.
                string installDir = Path.GetDirectoryName(typeof(TaskPaneControl).Assembly.Location);
                // Нативный WebView2Loader лежит рядом со сборкой в runtimes\win-x64|win-x86\native.
                string arch = Environment.Is64BitProcess ? "x64" : "x86";
                string loaderDir = Path.Combine(installDir, "runtimes", "win-" + arch, "native");
                // If the folder is missing or SetLoaderDllFolderPath throws, this step is skipped
                // and creation goes on without a custom loader path.
                if (Directory.Exists(loaderDir))
                {
                    try { CoreWebView2Environment.SetLoaderDllFolderPath(loaderDir); }
                    catch { }
                }

                _webView = new WebView2 { Dock = DockStyle.Fill };
                Controls.Add(_webView);
                // The web view is added on top of the fallback label, which comes back to the front
                // only if initialization fails.
                _webView.BringToFront();

                // UDF пользователя — в LocalAppData, НЕ рядом с ui.
                string udfRoot = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DeepSeekAgent", "WebView2-" + (_chat != null ? _chat.HostName : "Office"));
                // A null browser folder selects the installed WebView2 Runtime; the user data
                // folder is per host, e.g. HostName "Excel" gives WebView2-Excel under
                // LocalAppData, so each application keeps its own profile.
                var env = await CoreWebView2Environment.CreateAsync(null, udfRoot, null);
                // Both awaits resume on the UI thread, because the method was started by
                // BeginInvoke on that thread and captures its synchronization context.
                await _webView.EnsureCoreWebView2Async(env);

                var core = _webView.CoreWebView2;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreDevToolsEnabled = true;

                string uiDir = Path.Combine(installDir, "ui");
                // The ui folder is served under a virtual HTTPS host name, so the page loads local
                // files with an https origin; Allow also lets other origins request those files.
                core.SetVirtualHostNameToFolderMapping("deepseek.app", uiDir,
                    CoreWebView2HostResourceAccessKind.Allow);

                // The handler is attached before Navigate so the page's first "ready" message
                // cannot arrive unhandled.
                core.WebMessageReceived += OnWebMessage;
                core.Navigate("https://deepseek.app/index.html");
                // This runs synchronously on the UI thread before any page message can be handled,
                // so PostToUi is already able to answer "ready".
                _webReady = true;
                _fallbackLabel.Visible = false;
                Log.Write("WebView2 инициализирован, UI: " + uiDir);
            }
            catch (Exception ex)
            {
                Log.Error("InitWebViewAsync", ex);
                // The web view was added on top of the label; the error must not stay hidden under it.
                _fallbackLabel.BringToFront();
                _fallbackLabel.Text = "Не удалось запустить WebView2.\r\nУстановите WebView2 Runtime.\r\n" + ex.Message;
            }
        }

        /// <summary>
        /// Raised on the UI thread with a JSON object whose "type" picks the action; unknown types
        /// are ignored, and bad JSON, missing fields or a null controller throw exceptions that are
        /// logged instead of reaching WebView2.
        /// </summary>
        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                var msg = JObject.Parse(e.WebMessageAsJson);
                switch ((string)msg["type"])
                {
                    // After loading, the page gets the config, then the host name with the client
                    // version, then any pending update already known, in that order.
                    case "ready":
                        SendConfigToUi();
                        PostToUi(new JObject { ["type"] = "host", ["name"] = _chat.HostName, ["version"] = Licensing.ClientVersion });
                        _chat.AnnounceUpdate();     // «при запуске»: если уже знаем, что есть новее
                        break;
                    case "update_install":
                        StartUpdate();
                        break;
                    case "open_folder":
                        OpenFolder((string)msg["path"]);
                        break;
                    case "user_message":
                        _chat.SendUserMessage((string)msg["text"]);
                        break;
                    case "new_chat":
                        _chat.Reset();
                        break;
                    case "stop":
                        _chat.CancelCurrent();
                        break;
                    case "continue":
                        _chat.Continue();
                        break;
                    case "get_config":
                        SendConfigToUi();
                        break;
                    case "save_config":
                        // If "config" is absent or not an object, the cast or the first lookup
                        // throws and the catch below logs it.
                        SaveConfigFromUi((JObject)msg["config"]);
                        break;
                    case "open_url":
                        OpenExternal((string)msg["url"]);
                        break;
                    case "recheck":
                        _chat.RefreshSubscription(true);
                        break;
                    case "open_pricing":
                        OpenPricing();
                        break;
                    case "set_token":
                        SetToken((string)msg["token"]);
                        break;
                    case "activate_code":
                        ActivateCode((string)msg["code"]);
                        break;
                    case "unbind_device":
                        UnbindDevice((string)msg["id"]);
                        break;
                    case "legal_accept":
                        AcceptLegal();
                        break;
                }
            }
            catch (Exception ex) { Log.Error("OnWebMessage", ex); }
        }

        /// <summary>
        /// Reads the pending update recorded by Updater; when there is none, the page gets an error
        /// and nothing starts.
        /// </summary>
        private void StartUpdate()
        {
            var info = Updater.Pending;
            if (info == null)
            {
                PostToUi(new JObject { ["type"] = "error", ["message"] = "Обновление не найдено — обновите статус." });
                return;
            }
            // Скачивание идёт в фоне: чат под него не блокируется, можно работать дальше.
            System.Threading.Tasks.Task.Run(delegate
            {
                // Межпроцессный мьютекс: если другое окно Office уже качает —
                // второй загрузки быть не должно.
                var mutex = new Mutex(false, @"Global\RenvaZaUpdateDownload");
                // Records whether this thread took the mutex, so the finally block releases only a
                // mutex it owns.
                bool owns = false;
                try
                {
                    // A zero timeout makes a held mutex fail the check at once instead of waiting
                    // for the other download to finish.
                    owns = mutex.WaitOne(TimeSpan.Zero);
                    if (!owns)
                    {
                        PostToUi(new JObject { ["type"] = "update_state", ["state"] = "busy",
                            ["message"] = "Обновление уже скачивается в другом окне Office." });
                        return;
                    }
                    // Progress messages are posted from the background thread; PostToUi forwards
                    // them to the UI thread.
                    PostToUi(new JObject { ["type"] = "update_state", ["state"] = "downloading",
                        ["percent"] = 0 });
                    // Waited on this thread: the mutex is released by the thread that took it.
                    string path = Updater.DownloadAsync(info,
                        p => PostToUi(new JObject { ["type"] = "update_state", ["state"] = "downloading",
                            ["percent"] = p }), CancellationToken.None)
                        .GetAwaiter().GetResult();
                    PostToUi(new JObject { ["type"] = "update_state", ["state"] = "launching" });
                    // Started ends the flow with no further message; NeedsAdmin, and any other
                    // result, report needs_admin or failed together with the file, the download
                    // folder and a silent-install command the user can run by hand.
                    var res = Updater.Launch(path);
                    if (res == LaunchResult.Started)
                        return;
                    PostToUi(new JObject
                    {
                        ["type"]    = "update_state",
                        ["state"]   = res == LaunchResult.NeedsAdmin ? "needs_admin" : "failed",
                        ["path"]    = path,
                        ["folder"]  = Updater.DownloadFolder,   // запасной путь для ручной установки
                        ["command"] = "\"" + path + "\" /VERYSILENT /NORESTART",
                    });
                }
                catch (Exception ex)
                {
                    Log.Error("StartUpdate", ex);
                    PostToUi(new JObject { ["type"] = "update_state", ["state"] = "failed", ["message"] = ex.Message });
                }
                finally
                {
                    // Release is attempted only by the owner and a failure there is swallowed; the
                    // handle is disposed in every case.
                    if (owns) { try { mutex.ReleaseMutex(); } catch { } }
                    mutex.Dispose();
                }
            });
        }

        /// <summary>
        /// Selects a file in Explorer or opens a directory; a blank path, or one that is neither a
        /// file nor a directory, does nothing.
        /// </summary>
        private void OpenFolder(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return;
                // The "/select," argument with the quoted path opens the containing folder with
                // the file highlighted.
                if (File.Exists(path)) System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\"");
                else if (Directory.Exists(path)) System.Diagnostics.Process.Start("explorer.exe", "\"" + path + "\"");
            }
            catch (Exception ex) { Log.Error("OpenFolder", ex); }
        }

        private void OpenExternal(string url)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(url)) return;
                // схемы file:// / ms-settings: НЕ принимаем ни откуда — ссылка могла
                // прийти из ответа модели. Открываем только http(s).
                if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                    && !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return;
                // Passing only the URL lets the shell open it with the handler registered for its
                // scheme.
                System.Diagnostics.Process.Start(url);
            }
            catch (Exception ex) { Log.Error("OpenExternal", ex); }
        }

        /// <summary>
        /// Uses a fixed fallback address when the subscription cache is absent or has no
        /// pricing_url; either way the URL passes through OpenExternal, so only http and https
        /// addresses open.
        /// </summary>
        private void OpenPricing()
        {
            // URL тарифов — из кэша подписки (pricing_url)
            var cache = Subscription.ReadCache();
            // The null-conditional covers a missing cache, and a missing key casts to null.
            string url = (string)cache?["pricing_url"];
            if (string.IsNullOrWhiteSpace(url)) url = "https://portal.example/pricing";
            OpenExternal(url);
        }

        /// <summary>
        /// Trims the token and refuses anything under 8 characters, e.g. "  abc123  " trims to 6
        /// and is refused; otherwise the token is saved to the user config and the subscription is
        /// rechecked at once.
        /// </summary>
        private void SetToken(string token)
        {
            token = (token ?? "").Trim();
            if (token.Length < 8)
            {
                PostToUi(new JObject { ["type"] = "error", ["message"] = "Токен слишком короткий." });
                return;
            }
            Config.PatchUser("clientToken", token);
            Log.Write("Токен введён вручную");
            _chat.RefreshSubscription(true);   // считаем сразу, без ожидания суток
        }

        /// <summary>
        /// Codes under 4 characters after trimming are refused without a server call; valid ones
        /// are handled on a worker thread because they wait on the server.
        /// </summary>
        private void ActivateCode(string code)
        {
            code = (code ?? "").Trim();
            if (code.Length < 4)
            {
                PostToUi(new JObject { ["type"] = "error", ["message"] = "Код слишком короткий." });
                return;
            }
            System.Threading.Tasks.Task.Run(async delegate
            {
                try
                {
                    var cfg = Config.Load();
                    // Уже личный токен — код просто продлевает подписку.
                    // Иначе — регистрация с кодом.
                    if (cfg.TokenIsPersonal && !string.IsNullOrWhiteSpace(cfg.ClientToken))
                        await Subscription.ActivateAsync(code, CancellationToken.None).ConfigureAwait(false);
                    else
                    {
                        // An empty token from registration is reported as an error and skips both
                        // the success toast and the subscription refresh.
                        string token = await Licensing.RegisterWithCodeAsync(code, _chat.HostName, CancellationToken.None).ConfigureAwait(false);
                        if (string.IsNullOrWhiteSpace(token))
                        {
                            PostToUi(new JObject { ["type"] = "error", ["message"] = "Сервер не выдал лицензию по этому коду." });
                            return;
                        }
                    }
                    PostToUi(new JObject { ["type"] = "toast", ["message"] = "Код принят, подписка активна." });
                    _chat.RefreshSubscription(true);
                }
                catch (ApiException ax)
                {
                    // The server's own message is shown first; only when it is blank is a text
                    // chosen from Reason, e.g. "code_used" gives the already-used text and any
                    // unknown reason the generic rejection.
                    string m = (string)ax.Payload["message"];
                    if (string.IsNullOrWhiteSpace(m))
                        m = ax.Reason == "bad_code" ? "Код не найден."
                          : ax.Reason == "code_used" ? "Этот код уже использован."
                          : ax.Reason == "code_expired" ? "Срок действия кода истёк."
                          : "Сервер отклонил код.";
                    PostToUi(new JObject { ["type"] = "error", ["message"] = m });
                }
                catch (Exception ex) when (Subscription.IsNetworkFailure(ex))
                { PostToUi(new JObject { ["type"] = "error", ["message"] = "Нет связи с сервером — попробуйте ещё раз." }); }
                catch (Exception ex)
                {
                    Log.Error("ActivateCode", ex);
                    PostToUi(new JObject { ["type"] = "error", ["message"] = ex.Message });
                }
            });
        }

        /// <summary>
        /// Runs the unbind on a worker thread; HTTP 429 is reported as the daily limit, and the
        /// subscription is refreshed whatever status comes back.
        /// </summary>
        private void UnbindDevice(string id)
        {
            System.Threading.Tasks.Task.Run(async delegate
            {
                int http = await Subscription.UnbindAsync(id, CancellationToken.None).ConfigureAwait(false);
                if (http == 429)
                    PostToUi(new JObject { ["type"] = "error",
                        ["message"] = "Слишком много отвязок за сутки. Попробуйте завтра." });
                _chat.RefreshSubscription(true);
            });
        }

        /// <summary>
        /// Writes the accepted document version, a local timestamp and the mode "panel" to the user
        /// config, then resends the config so the page can clear legalConsentRequired.
        /// </summary>
        private void AcceptLegal()
        {
            Config.PatchUser("legalVersion", "2026-08-17");
            Config.PatchUser("legalAcceptedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            Config.PatchUser("legalAcceptedMode", "panel");
            Log.Write("Согласие с документами принято с экрана панели, редакция 2026-08-17");
            SendConfigToUi();
            _chat.RefreshSubscription(true);   // сразу: состояние меняется с legal_required на активное
        }

        // Хост документов: тот же, где живёт сам сервер.
        private static string SiteRoot(Config cfg)
        {
            // Chooses between two document hosts by whether the proxy URL contains the first host
            // name, ignoring case; a null proxy counts as empty and gets the second.
            return (cfg.ProxyUrl ?? "").IndexOf("portal.example", StringComparison.OrdinalIgnoreCase) >= 0
                ? "https://portal.example" : "https://portal-mirror.example";
        }

        /// <summary>
        /// Sends the edition, whether legal consent is still needed, the document root and the
        /// editable settings; the API key goes out masked, the client token unmasked.
        /// </summary>
        private void SendConfigToUi()
        {
            var cfg = Config.Load();
            PostToUi(new JObject
            {
                ["type"]     = "config",
                ["edition"]  = Config.Edition,
                ["legalConsentRequired"] = !cfg.LegalConsentGiven,
                ["siteRoot"] = SiteRoot(cfg),
                ["config"]   = new JObject
                {
                    ["mode"]        = cfg.Mode,
                    ["proxyUrl"]    = cfg.ProxyUrl,
                    ["clientToken"] = cfg.ClientToken,
                    ["apiKey"]      = MaskKey(cfg.ApiKey),
                    ["apiBase"]     = cfg.ApiBase,
                    ["model"]       = cfg.Model,
                },
            });
        }

        /// <summary>
        /// Returns the trimmed incoming string, or the current value when the field is missing,
        /// null or whitespace, so an empty form field never clears mode or model.
        /// </summary>
        private static string Keep(JToken incoming, string current)
        {
            var s = (string)incoming;
            return string.IsNullOrWhiteSpace(s) ? current : s.Trim();
        }
        /// <summary>
        /// Keys of up to 8 characters become "****"; longer ones keep their first and last 4
        /// characters around an ellipsis, e.g. a 20-character key shows 4 + 1 + 4 = 9 characters.
        /// </summary>
        private static string MaskKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            if (key.Length <= 8) return "****";
            return key.Substring(0, 4) + "…" + key.Substring(key.Length - 4);
        }

        /// <summary>
        /// Only fields that are present and not blank are considered, and PatchIfChanged writes
        /// only those that differ from the loaded config, so blank fields leave stored values
        /// untouched.
        /// </summary>
        private void SaveConfigFromUi(JObject c)
        {
            var cfg = Config.Load(); // текущие — в user-файл пишем только РЕАЛЬНЫЕ изменения
            PatchIfChanged("mode",  Keep(c["mode"],  cfg.Mode),  cfg.Mode);
            PatchIfChanged("model", Keep(c["model"], cfg.Model), cfg.Model);
            string proxy = (string)c["proxyUrl"];
            if (!string.IsNullOrWhiteSpace(proxy)) PatchIfChanged("proxyUrl", proxy.Trim(), cfg.ProxyUrl);
            string tok = (string)c["clientToken"];
            if (!string.IsNullOrWhiteSpace(tok)) PatchIfChanged("clientToken", tok.Trim(), cfg.ClientToken);
            string apiBase = (string)c["apiBase"];
            if (!string.IsNullOrWhiteSpace(apiBase)) PatchIfChanged("apiBase", apiBase.Trim(), cfg.ApiBase);
            string apiKey = (string)c["apiKey"];
            // A value containing the ellipsis or equal to "****" is what MaskKey produced, so a
            // form sent back unchanged keeps the real key; the key is also the one field that is
            // not trimmed.
            if (!string.IsNullOrEmpty(apiKey) && !apiKey.Contains("…") && apiKey != "****")
                PatchIfChanged("apiKey", apiKey, cfg.ApiKey); // маску назад не принимаем
            // config_saved is sent before the fresh config, so the page sees the confirmation and
            // then the stored values.
            PostToUi(new JObject { ["type"] = "config_saved" });
            SendConfigToUi();
        }

        private static void PatchIfChanged(string property, string value, string current)
        {
            // The comparison is ordinal and case-sensitive, so "Chat" against "chat" still counts
            // as a change.
            if (value == null || value == current) return;
            Config.PatchUser(property, value);
            // Секреты в лог не пишем даже частично — только факт изменения.
            Log.Write("Настройка изменена: " + property
                + (property == "clientToken" || property == "apiKey" ? "" : " = '" + value + "'"));
        }

        /// <summary>Отправка сообщения из любого потока на UI-поток (PostWebMessageAsJson).</summary>
        public void PostToUi(JObject message)
        {
            try
            {
                if (!_webReady) return;
                // Called from a worker thread, the method posts itself to the UI thread and
                // returns; without a window handle the message is dropped, since BeginInvoke needs
                // one.
                if (InvokeRequired) { if (IsHandleCreated) BeginInvoke((Action)(() => PostToUi(message))); return; }
                var core = _webView?.CoreWebView2;
                // The message is turned into JSON text here, and a null CoreWebView2 makes the
                // call do nothing.
                core?.PostWebMessageAsJson(message.ToString());
            }
            catch (Exception ex) { Log.Error("PostToUi", ex); }
        }

        // ---------------- COM-регистрация ----------------
        [ComRegisterFunction]
        public static void RegisterControl(Type t)
        {
            try
            {
                // Marks the CLSID as a control by creating an empty Control subkey under
                // HKEY_CLASSES_ROOT, with the GUID in upper case.
                using (Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(@"CLSID\{" + t.GUID.ToString().ToUpper() + @"}\Control")) { }
                string key = @"CLSID\{" + t.GUID.ToString().ToUpper() + @"}\MiscStatus";
                using (var k = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(key))
                    k.SetValue("", "131456"); // OLEMISC_RECOMPOSEONRESIZE | OLEMISC_CANTLINKINSIDE | OLEMISC_INSIDEOUT
            }
            catch (Exception ex) { Log.Error("RegisterControl", ex); }
        }

        [ComUnregisterFunction]
        public static void UnregisterControl(Type t)
        {
            try
            {
                // Removes the whole CLSID subtree; false means an already missing key is not an
                // error, and any other failure is ignored.
                Microsoft.Win32.Registry.ClassesRoot.DeleteSubKeyTree(
                    @"CLSID\{" + t.GUID.ToString().ToUpper() + @"}", false);
            }
            catch { }
        }
    }
}
