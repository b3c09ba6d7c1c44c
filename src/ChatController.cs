/*
 * Connects the chat pane, the model conversation and the tool registry. The constructor clears the
 * conversation and then starts background work in order: branding sync, license registration, then
 * either a registration-problem screen or a subscription refresh, then an update check.
 * SendUserMessage and Continue prepare the shared message history, putting the system prompt first
 * and repairing the history, and Start hands it to RunLoopAsync on a thread-pool task with a fresh
 * cancellation token. Tools that touch Office are queued onto the pane's UI thread and polled
 * against a 180-second deadline. Every pane update is a JObject with a "type" field posted through
 * PostToUi.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DeepSeekAgent.Tools;

namespace DeepSeekAgent
{
    /// <summary>
    /// Связывает панель чата, DeepSeek-разговор и инструменты.
    /// Сетевой ответ приходит на фоновом потоке, а любые действия с Office
    /// марширутизируются через диспатчер пользовательского интерфейса.
    /// </summary>
    public partial class ChatController
    {
        /// <summary>
        /// Host application object, held untyped and passed only to ToolRegistry.ForHost.
        /// </summary>
        readonly object _app;
        readonly TaskPaneControl _pane;
        readonly DeepSeekClient _client = new DeepSeekClient();
        public string HostName { get; }
        readonly ToolRegistry _tools;

        /// <summary>
        /// Conversation history as role/content objects. Reset replaces it entirely, and after
        /// EnsureSystemPrompt index 0 holds the system message.
        /// </summary>
        JArray _messages;
        /// <summary>
        /// Each Start creates a new source, and CancelCurrent cancels only the most recent one.
        /// </summary>
        CancellationTokenSource _cts;
        /// <summary>
        /// Set by Start. While it is true, SendUserMessage posts an error and Continue returns
        /// without a message.
        /// </summary>
        bool _busy;

        /// <summary>
        /// Shared deadline for both UI-marshalled paths. With 300 ms polls this is about 600 checks
        /// before giving up.
        /// </summary>
        const int ToolTimeoutSeconds = 180;

        public ChatController(string hostName, object app, TaskPaneControl pane)
        {
            HostName = hostName;
            _app = app;
            _pane = pane;
            _tools = ToolRegistry.ForHost(hostName, app);
            // Lets tools send their own Office work through the same UI-thread wait and deadline.
            _tools.RunOnUi = RunOnUiWithTimeout;
            _client.Host = hostName;
            // Runs synchronously before the background work below is started, so the pane receives
            // chat_reset before any of the background messages.
            Reset();
            // Брендинг загружается в фоновом потоке, чтобы не задерживать открытие панели.
            Task.Run(() => Brand.Sync(Config.Load(), false));

            // Регистрация в адаптере — сетевой запрос. Делается в фоне, чтобы обрыв сети
            // не подвешивал панель; сбой пишется в журнал.
            Task.Run(async () =>
            {
                // A registration failure is only logged, so the subscription and update steps
                // below still run.
                try { await Licensing.EnsureAsync(hostName, CancellationToken.None); }
                catch (Exception ex) { Log.Error("EnsureLicense", ex); }
                // Регистрация могла не пройти: сообщить уже при старте.
                if (!AnnounceRegistrationProblem())
                    // Иначе — показать статус подписки.
                    RefreshSubscription(force: true);
                // Non-forced check; CheckUpdateAsync catches and logs its own failures.
                await CheckUpdateAsync(false);
            });
        }

        // ---------------- Жизненный цикл разговора ----------------

        public void Reset()
        {
            // The running round is asked to stop before its history is discarded.
            CancelCurrent();
            _messages = new JArray();
            _pane.PostToUi(new JObject { ["type"] = "chat_reset" });
            // Re-posts any pending update notice after the reset message, so the pane shows it
            // again.
            AnnounceUpdate();
        }

        /// <summary>Если регистрация в адаптере не прошла — сообщить в панель отдельным экраном.</summary>
        public bool AnnounceRegistrationProblem()
        {
            // No recorded failure means nothing to show. The caller then refreshes the
            // subscription instead.
            JObject fail = Licensing.LastRegisterFailure;
            if (fail == null) return false;
            Config cfg = Config.Load();
            // A non-empty token from a user-level config file suppresses the screen, because that
            // token does not depend on registration.
            if (cfg.TokenIsPersonal && !string.IsNullOrWhiteSpace(cfg.ClientToken))
                return false;
            string state = Subscription.MapStatus((int)fail["status"], (string)fail["reason"]);
            Log.Write("Лицензия не выдана: " + fail.ToString(Formatting.None) + " → экран " + state);
            _pane.PostToUi(Subscription.Message(state, fail));
            return true;
        }

        /// <summary>Если адаптер сообщил о новой версии — показать кнопку обновления.</summary>
        public void AnnounceUpdate()
        {
            UpdateInfo pending = Updater.Pending;
            if (pending == null) return;
            JObject msg = pending.ToJson();
            msg["type"] = "update_available";
            _pane.PostToUi(msg);
        }

        /// <summary>Проверка обновлений в фоне.</summary>
        public async Task CheckUpdateAsync(bool force)
        {
            try
            {
                // ConfigureAwait(false) keeps the continuation off the UI thread. The notice is
                // built from Updater.Pending, not from info.
                UpdateInfo info = await Updater.CheckAsync(Config.Load(), force, CancellationToken.None).ConfigureAwait(false);
                if (info != null) AnnounceUpdate();
            }
            catch (Exception ex) { Log.Error("CheckUpdate", ex); }
        }

        /// <summary>
        /// Rebuilds the prompt from the current config on every send. It overwrites an existing
        /// leading system message in place and inserts one otherwise, so repeated sends never stack
        /// system messages at the head.
        /// </summary>
        void EnsureSystemPrompt()
        {
            string prompt = BuildSystemPrompt();
            if (_messages.Count > 0 && (string)_messages[0]["role"] == "system")
                _messages[0]["content"] = prompt;
            else
                _messages.Insert(0, new JObject { ["role"] = "system", ["content"] = prompt });
        }

        public void CancelCurrent()
        {
            // Exceptions from Cancel, such as on a disposed source or from registered callbacks,
            // are ignored so Reset always completes.
            try { if (_cts != null) _cts.Cancel(); } catch { }
        }

        string BuildSystemPrompt()
        {
            return Prompt.Build(HostName, Config.Load());
        }

        // ---------------- Отправка сообщений ----------------

        public void SendUserMessage(string text)
        {
            // Empty or whitespace input is dropped without any message to the pane.
            if (string.IsNullOrWhiteSpace(text)) return;
            if (_busy)
            {
                _pane.PostToUi(new JObject { ["type"] = "error", ["message"] = "Дождитесь завершения предыдущего запроса или нажмите «Стоп»." });
                return;
            }

            EnsureSystemPrompt();
            // The history is trimmed and repaired before the new user message is appended, so that
            // message is never trimmed away.
            History.Trim(_messages, 60000);
            History.Repair(_messages);

            _messages.Add(new JObject { ["role"] = "user", ["content"] = text });

            Start();
        }

        /// <summary>
        /// Resumes the loop on the existing history without new user text. Unlike SendUserMessage,
        /// it does not trim.
        /// </summary>
        public void Continue()
        {
            if (_busy) return;
            if (_messages == null || _messages.Count == 0) return;
            EnsureSystemPrompt();
            History.Repair(_messages);
            Log.Write("Продолжение работы по кнопке, сообщений в истории=" + _messages.Count);
            Start();
        }

        void Start()
        {
            // The busy flag and the "state" message are set before the loop task is queued, so the
            // pane shows busy before any loop output.
            _cts = new CancellationTokenSource();
            _busy = true;
            _pane.PostToUi(new JObject { ["type"] = "state", ["busy"] = true });
            System.Threading.Tasks.Task.Run(() => RunLoopAsync(_cts.Token));
        }

        void OfferContinue(string reason)
        {
            Log.Write("Работа не закончена: " + reason);
            _pane.PostToUi(new JObject
            {
                ["type"] = "needs_continue",
                ["message"] = reason
            });
        }

        /// <summary>Журнал расхода токенов за раунд.</summary>
        void LogUsage(int round)
        {
            // No usage from the client means nothing is logged for this round.
            JObject u = _client.LastUsage;
            if (u == null) return;
            // Missing usage fields count as 0.
            long promptTokens = (long?)u["prompt_tokens"] ?? 0;
            long cacheHits = (long?)u["prompt_cache_hit_tokens"] ?? 0;
            long outTok = (long?)u["completion_tokens"] ?? 0;
            // Integer percentage, floored. For example, 2000 prompt tokens with 1500 from cache
            // gives 75. Zero prompt tokens yields 0 and avoids division by zero.
            int pct = promptTokens > 0 ? (int)(cacheHits * 100 / promptTokens) : 0;
            // The round is logged 1-based, so round 0 appears as "Раунд 1".
            Log.Write("Раунд " + (round + 1) + ": input=" + promptTokens + " (из кэша " + cacheHits + ", " + pct + "%), output=" + outTok
                + ", сообщений в истории=" + _messages.Count);
        }

        /// <summary>Спросить сервер о подписке (фон) и показать панели состояние. force — повтор нажатия кнопки.</summary>
        public void RefreshSubscription(bool force)
        {
            // Runs on a pool thread. API errors and network failures become pane screens, while
            // other failures are only logged. A null status posts nothing.
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    JObject status = await Subscription.CheckAsync(force, CancellationToken.None);
                    if (status != null) _pane.PostToUi(Subscription.Message((string)status["state"], status));
                }
                catch (ApiException ex) { _pane.PostToUi(Subscription.FromApiError(ex)); }
                catch (Exception ex) when (Subscription.IsNetworkFailure(ex)) { _pane.PostToUi(Subscription.Offline(ex.Message)); }
                catch (Exception ex) { Log.Error("RefreshSubscription", ex); /* тихо: кнопка останется и даст повтор */ }
            });
        }

        /// <summary>Понятная пользователю строка о сбое: куда стучимся и что делать, а не
        /// «An error occurred while sending the request» без пояснений.</summary>
        static string Explain(Exception ex, Config cfg)
        {
            // Uses the innermost exception's message. For example, a socket failure wrapped twice
            // reports the socket text.
            Exception root = ex;
            while (root.InnerException != null) root = root.InnerException;
            string msg = root.Message ?? "";
            string host = "";
            // An unparsable BaseUrl leaves host empty. The network message then says "агента" in
            // its first sentence.
            try { host = new Uri(cfg.BaseUrl).Host; } catch { }

            // Сетевой обрыв — обычно его вызывает файрвол или прокси
            bool networky = ex is HttpRequestException || root is WebException || root is SocketException
                || msg.IndexOf("SSL", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("connection", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("соединени", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("удалённ", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("удаленн", StringComparison.OrdinalIgnoreCase) >= 0;
            // Checks run in order and the first match wins. Any outer HttpRequestException
            // therefore gets the network message even if its text mentions a status code.
            if (networky)
                return "Нет связи с сервером " + (string.IsNullOrEmpty(host) ? "агента" : host) + ". "
                    + "Обычно это блокировка файрволом или корпоративным прокси. "
                    + "Покажите администратору: с этого компьютера должен открываться "
                    + "https://" + host + " (порт 443).\n"
                    + "Технические детали: " + msg;

            // Windows не поддерживает версию шифрования, которую требует сервер.
            if (msg.IndexOf("пакет безопасности", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("security package", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Windows на этом компьютере не поддерживает запрошенную версию шифрования. "
                    + "Обновите TriWord до последней версии — в ней это исправлено.\n"
                    + msg;

            // Status codes are found by substring in the message, and 403 is tested before 401.
            if (msg.Contains("403")) return "Сервер отклонил запрос (403): неверный токен доступа в настройках агента.\n" + msg;
            if (msg.Contains("401")) return "Сервер отклонил запрос (401): проблема с ключом DeepSeek на стороне сервера.\n" + msg;
            // Only an outer TaskCanceledException is treated as a timeout.
            if (ex is TaskCanceledException)
                return "Превышено время ожидания ответа. Проверьте связь с сервером " + host + ".";
            // Fallback is the raw innermost message.
            return msg;
        }

        // ---------------- Выполнение инструментов на потоке UI ----------------

        string ExecuteToolOnUiThread(string name, string argsJson, CancellationToken ct)
        {
            // Tools flagged off-UI run on the calling background thread. Their failures come back
            // as {"error": message} from the inner exception when there is one.
            if (_tools.IsOffUiThread(name))
            {
                // Инструмент не обращается к Office — выполняется прямо в фоновом потоке.
                try { return _tools.Execute(name, argsJson); }
                catch (Exception ex)
                {
                    Log.Error("ExecuteTool(off-ui) " + name, ex);
                    return new JObject { ["error"] = (ex.InnerException ?? ex).Message }.ToString(Formatting.None);
                }
            }

            try
            {
                // COM-инструмент (Word/Excel/Office-объект, UIA-автоматизация).
                string result = null;
                // The result is captured by the closure, assigned on the UI thread and read only
                // after the wait below finishes.
                var invoked = _pane.BeginInvoke((Action)(() =>
                {
                    // Stopped while the call still waited for the UI thread: the model was told it did not run.
                    if (ct.IsCancellationRequested) return;
                    result = _tools.Execute(name, argsJson);
                }));

                // Ожидание с таймаутом: модальный диалог Office может не отпускать поток UI.
                DateTime deadline = DateTime.UtcNow.AddSeconds(ToolTimeoutSeconds);
                // Polling every 300 ms lets cancellation and the deadline be noticed while the UI
                // thread is blocked. On the deadline path the queued call is not withdrawn and may
                // still run later, which is why the error text warns the model.
                while (!invoked.AsyncWaitHandle.WaitOne(300))
                {
                    if (ct.IsCancellationRequested)
                        return "{\"error\":\"выполнение прервано пользователем\"}";
                    if (DateTime.UtcNow > deadline)
                    {
                        Log.Write($"Инструмент {name} не ответил за {ToolTimeoutSeconds} с — вероятно, в Office открыто модальное окно");
                        return new JObject
                        {
                            ["error"] = $"Office не ответил за {ToolTimeoutSeconds} секунд. Скорее всего, в приложении открыто диалоговое окно — закройте его. " +
                                "Действие могло не примениться: проверь состояние документа перед повтором."
                        }.ToString(Formatting.None);
                    }
                }
                _pane.EndInvoke(invoked);
                // A null result, for example when the delegate skipped itself after cancellation,
                // becomes a generic error JSON.
                return result ?? "{\"error\":\"инструмент не вернул результат\"}";
            }
            catch (Exception ex)
            {
                // Ошибка инструмента возвращается модели как результат, а не пробрасывается.
                Log.Error("ExecuteTool " + name, ex);
                // Errors go back to the model as JSON and are never rethrown to the loop.
                Exception ei = ex.InnerException ?? ex;
                return new JObject { ["error"] = ei.Message }.ToString(Formatting.None);
            }
        }

        /// <summary>
        /// Variant for tools' own UI work. It does not check cancellation and throws instead of
        /// returning JSON: on timeout, and with work's own exception rethrown on the calling thread
        /// after EndInvoke.
        /// </summary>
        object RunOnUiWithTimeout(Func<object> work)
        {
            object result = null;
            Exception error = null;
            var invoked = _pane.BeginInvoke((Action)(() =>
            {
                try { result = work(); } catch (Exception ex) { error = ex; }
            }));
            DateTime deadline = DateTime.UtcNow.AddSeconds(ToolTimeoutSeconds);
            while (!invoked.AsyncWaitHandle.WaitOne(300))
            { if (DateTime.UtcNow > deadline)
                throw new Exception($"Office не ответил за {ToolTimeoutSeconds} секунд — вероятно, открыто диалоговое окно. Закройте его и повторите."); }
            _pane.EndInvoke(invoked);
            if (error != null) throw error;
            return result;
        }

        /// <summary>
        /// Streaming fragments of the answer and of the reasoning, each posted as its own pane
        /// message.
        /// </summary>
        void PostDelta(string delta) { _pane.PostToUi(new JObject { ["type"] = "assistant_delta", ["text"] = delta }); }
        void PostReasoning(string think) { _pane.PostToUi(new JObject { ["type"] = "assistant_reasoning", ["text"] = think }); }
    }
}
