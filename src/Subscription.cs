/*
 * Queries a licensing server over HTTP about the client token's subscription, activates license
 * codes and unbinds devices, and wraps the results in uniform "subscription_state" message
 * objects. CheckAsync and ActivateAsync keep the parsed server answer in the static Last property
 * and write it to a JSON cache file beside the user config. ReadCache prefers Last and falls back
 * to that file, and Offline uses it to report the last known state. CheckAsync lets only one
 * request run at a time and skips the request while the last answer is still fresh; FromApiError
 * and Offline build the messages for failed calls.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent
{
    /// <summary>Сверка подписки пользователя с сервером лицензий.</summary>
    public static class Subscription
    {
        /// <summary>Последний ответ API целиком. Для отображения состояния подписки.</summary>
        public static JObject Last { get; private set; }

        /// <summary>
        /// Starts at MinValue and is set only by CheckAsync, so Fresh stays false until a
        /// successful check even if ActivateAsync has already filled Last.
        /// </summary>
        private static DateTime _lastCheckUtc = DateTime.MinValue;
        /// <summary>
        /// A single-slot semaphore, so concurrent CheckAsync calls never send parallel /check
        /// requests.
        /// </summary>
        private static readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Достаточно ли свеж последний ответ, чтобы не спрашивать сервер повторно.
        /// </summary>
        private static bool Fresh(bool force)
        {
            // With no answer in memory the server is always asked.
            if (Last == null)
                return false;
            var age = DateTime.UtcNow - _lastCheckUtc;
            // Both times are UTC. With force, a check 3 s ago is fresh (3 < 4) and 10 s ago is
            // stale. Without force, 4 minutes ago is fresh and 6 minutes ago is stale.
            return force ? age < TimeSpan.FromSeconds(FreshForceSec) : age < TimeSpan.FromMinutes(FreshIdleMin);
        }

        /// <summary>Сколько секунд ответ считается свежим при принудительной проверке.</summary>
        private const int FreshForceSec = 4;

        /// <summary>Сколько минут ответ считается свежим при обычной проверке.</summary>
        private const int FreshIdleMin = 5;

        /// <summary>Кэш последнего ответа.</summary>
        private static string CachePath
        {
            // The cache file lives in the same directory as the user config file.
            get { return Path.Combine(Path.GetDirectoryName(Config.UserConfigPath), "subscription.json"); }
        }

        // ── Расшифровка: HTTP-код ошибки → код состояния ──────────────────
        /// <summary>Какой код → какое состояние.</summary>
        public static string MapStatus(int status, string reason)
        {
            // The reason only refines 403, 429 and 409. For example, 403 with "device_limit" gives
            // "device_limit", while 403 with any other reason gives "blocked". Unlisted codes such
            // as 404 give "error", and 500 or above gives "server_error".
            switch (status)
            {
                case 401: return "unauthorized";
                case 402: return "expired";
                case 403:
                    if (reason == "device_limit") return "device_limit";
                    if (reason == "device_not_bound") return "device_not_bound";
                    return "blocked";
                case 429:
                    if (reason == "rate_limit") return "rate_limit";
                    if (reason == "register_rate_limit") return "install_limit";
                    return "limit";
                case 409:
                    if (reason == "trial_used") return "trial_used";
                    if (reason == "device_has_license") return "device_has_license";
                    return "error";
            }
            return status >= 500 ? "server_error" : "error";
        }

        public static JObject FromApiError(ApiException ex)
        {
            // The server's own error payload is reused and gains the numeric status, so the
            // message data carries both. A non-null payload is changed in place on the exception.
            var p = ex.Payload ?? new JObject();
            p["status"] = ex.Status;
            return Message(MapStatus(ex.Status, ex.Reason), p);
        }

        /// <summary>Нет сети: показываем, что проверить не удалось, и последнее известное состояние из кэша.</summary>
        public static JObject Offline(string detail)
        {
            var p = new JObject { ["detail"] = detail ?? "" };
            var cached = ReadCache();
            if (cached != null)
            {
                // A missing cache key casts to null, so these fields may be null. Activation
                // answers have no _checked_at, so checked_at is null after an activation-only
                // cache.
                p["last_state"] = (string)cached["state"];
                p["plan_name"] = (string)cached["plan_name"];
                p["checked_at"] = (string)cached["_checked_at"];
            }
            return Message("offline", p);
        }

        /// <summary>
        /// Сообщение о состоянии подписки в формате страницы-сообщения.
        /// </summary>
        public static JObject Message(string state, JObject data)
        {
            return new JObject { ["type"] = "subscription_state", ["state"] = state, ["data"] = data ?? new JObject() };
        }

        // ═══════════ Устройства: /check и отвязка ═══════════

        /// <summary>
        /// Спросить сервер о состоянии клиентского токена.
        /// null — не заданы адрес сервера или токен.
        /// Вместе с ответом обновляет <see cref="Last"/> и кэш.
        /// </summary>
        public static async Task<JObject> CheckAsync(bool force, CancellationToken ct)
        {
            var cfg = Config.Load();
            // Without a server address or token it returns null before any locking or network use.
            if (string.IsNullOrWhiteSpace(cfg.ApiRoot) || string.IsNullOrWhiteSpace(cfg.ClientToken))
                return null;
            // This fast path avoids the semaphore. The repeat check inside the lock catches an
            // answer that another caller fetched while this one waited.
            if (Fresh(force))
                return Last;

            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                if (Fresh(force))
                    return Last;
                var req = new HttpRequestMessage(HttpMethod.Get, cfg.ApiRoot + "/check");
                req.Headers.TryAddWithoutValidation("X-Client-Token", cfg.ClientToken);
                req.Headers.TryAddWithoutValidation("X-Device-Id", DeviceId.Current);
                req.Headers.TryAddWithoutValidation("X-Client-Version", Licensing.ClientVersion);
                req.Headers.TryAddWithoutValidation("X-Machine-Name", Licensing.MachineNameHeader());
                Licensing.AddLegalHeaders(req, cfg);
                var resp = await DeepSeekClient.Http.SendAsync(req, ct).ConfigureAwait(false);
                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // On an HTTP error, Last, the timestamp and the cache stay unchanged and
                // ApiException propagates. Network exceptions also propagate, and finally still
                // releases the semaphore.
                if (!resp.IsSuccessStatusCode)
                    throw ApiException.FromResponse((int)resp.StatusCode, body);

                // This throws if the body is not a JSON object, again leaving the state untouched.
                var payload = JObject.Parse(body);
                // A sortable local-time stamp is stored in the payload itself, so it survives in
                // the cache and Offline reports it as checked_at.
                payload["_checked_at"] = DateTime.Now.ToString("s");
                Last = payload;
                _lastCheckUtc = DateTime.UtcNow;
                // WriteCache logs and swallows its own errors, so a cache failure does not fail
                // the check.
                WriteCache(payload);
                Log.Write("Подписка: state=" + (string)payload["state"] + " plan=" + (string)payload["plan"] +
                          " осталось=" + (string)payload["trial_requests_left"]);
                return payload;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>Отвязать устройство. Возвращает HTTP-код ответа или 0.</summary>
        public static async Task<int> UnbindAsync(string deviceId, CancellationToken ct)
        {
            var cfg = Config.Load();
            // Missing configuration and a thrown exception both return 0, so callers cannot tell
            // them apart.
            if (string.IsNullOrWhiteSpace(cfg.ApiRoot) || string.IsNullOrWhiteSpace(cfg.ClientToken))
                return 0;
            try
            {
                var req = new HttpRequestMessage(HttpMethod.Post, cfg.ApiRoot + "/devices/unbind");
                req.Headers.TryAddWithoutValidation("X-Client-Token", cfg.ClientToken);
                req.Headers.TryAddWithoutValidation("X-Device-Id", DeviceId.Current);
                req.Headers.TryAddWithoutValidation("X-Client-Version", Licensing.ClientVersion);
                // The device to release goes in the body, while X-Device-Id still names the
                // calling device.
                req.Content = new StringContent(new JObject { ["device_id"] = deviceId ?? "" }.ToString(Newtonsoft.Json.Formatting.None),
                                                System.Text.Encoding.UTF8, "application/json");
                var resp = await DeepSeekClient.Http.SendAsync(req, ct).ConfigureAwait(false);
                Log.Write("Отвязка устройства " + deviceId + ": HTTP " + (int)resp.StatusCode);
                // Any status is returned, error codes included; this method does not throw on HTTP
                // errors.
                return (int)resp.StatusCode;
            }
            catch (Exception ex) { Log.Error("Subscription.Unbind", ex); return 0; }
        }

        // ═══════════ Активация лицензионным кодом ═══════════

        /// <summary>
        /// Активировать лицензионный код. В случае успеха пишет новый <see cref="Last"/>.
        /// </summary>
        public static async Task<JObject> ActivateAsync(string code, CancellationToken ct)
        {
            var cfg = Config.Load();
            // Unlike CheckAsync this throws instead of returning null, and it does not require a
            // client token.
            if (string.IsNullOrWhiteSpace(cfg.ApiRoot))
                throw new InvalidOperationException("Не задан адрес сервера.");
            var req = new HttpRequestMessage(HttpMethod.Post, cfg.ApiRoot + "/activate");
            req.Headers.TryAddWithoutValidation("X-Client-Token", cfg.ClientToken);
            req.Headers.TryAddWithoutValidation("X-Device-Id", DeviceId.Current);
            req.Headers.TryAddWithoutValidation("X-Client-Version", Licensing.ClientVersion);
            // The code is trimmed and a null code is sent as an empty string.
            req.Content = new StringContent(new JObject { ["code"] = (code ?? "").Trim() }.ToString(Newtonsoft.Json.Formatting.None),
                                            System.Text.Encoding.UTF8, "application/json");
            var resp = await DeepSeekClient.Http.SendAsync(req, ct).ConfigureAwait(false);
            var respBody = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            Log.Write("Активация кодом: HTTP " + (int)resp.StatusCode);
            if (!resp.IsSuccessStatusCode)
                throw ApiException.FromResponse((int)resp.StatusCode, respBody);
            var payload = JObject.Parse(respBody);

            // No _checked_at is added and _lastCheckUtc is not updated here, so the next
            // CheckAsync goes to the server whatever force is.
            WriteCache(payload);
            Last = payload;
            return payload;
        }

        // ═══════════ Кэш ═══════════

        private static void WriteCache(JObject payload)
        {
            try
            {
                // CreateDirectory does nothing when the directory already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
                File.WriteAllText(CachePath, payload.ToString(Formatting.Indented));
            }
            catch (Exception ex) { Log.Error("Subscription.WriteCache", ex); }
        }

        public static JObject ReadCache()
        {
            try
            {
                // Last wins, so the file is read only before any successful call in this process.
                // A read or parse failure is logged and yields null.
                if (Last != null) return Last;
                if (File.Exists(CachePath)) return JObject.Parse(File.ReadAllText(CachePath));
            }
            catch (Exception ex) { Log.Error("Subscription.ReadCache", ex); }
            return null;
        }

        public static bool IsNetworkFailure(Exception ex)
        {
            // The walk ends at the innermost exception, because socket and IO errors usually
            // arrive wrapped.
            var inner = ex;
            while (inner.InnerException != null) inner = inner.InnerException;
            // The outer type is checked for HttpRequestException and TaskCanceledException, which
            // also covers caller cancellation. The innermost exception is checked for
            // WebException, SocketException and IOException.
            return ex is HttpRequestException || ex is TaskCanceledException ||
                   inner is WebException || inner is System.Net.Sockets.SocketException || inner is IOException;
        }
    }
}
