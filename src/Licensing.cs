/*
 * Registers this device with the licence server and stores the token it returns in the user
 * config. EnsureAsync, used when no personal token exists, and RegisterWithCodeAsync both go
 * through RegisterAsync. RegisterAsync posts the device id, machine name, version, host and org
 * code with matching identity and legal-consent headers. EnsureAsync keeps a server refusal in
 * LastRegisterFailure and only logs a network failure, while RegisterWithCodeAsync passes the
 * ApiException to its caller. Saving a non-empty token clears LastRegisterFailure.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent
{
    /// <summary>
    /// Регистрация устройства на сервере лицензий и заголовки, по которым сервер считает устройства.
    /// </summary>
    public static class Licensing
    {
        /// <summary>Версия сборки надстройки (через точки).</summary>
        public static string ClientVersion
        { get { return typeof(Licensing).Assembly.GetName().Version.ToString(); } }

        /// <summary>Последний отказ регистрации: JSON сервера плюс status и reason; null — отказа не было.</summary>
        public static JObject LastRegisterFailure { get; private set; }

        /// <summary>Имя компьютера, пригодное для HTTP-заголовка (не-ASCII экранируется).</summary>
        public static string MachineNameHeader()
        {
            // If reading the machine name throws, the name stays empty and an empty header value
            // is sent.
            string name = "";
            try { name = Environment.MachineName ?? ""; } catch { }
            // One character outside printable ASCII makes the whole name percent-encoded as UTF-8;
            // for example "ПК-1" becomes "%D0%9F%D0%9A-1", while "PC-1" is returned unchanged.
            foreach (char c in name)
                if (c < 0x20 || c > 0x7E) return Uri.EscapeDataString(name);
            return name;
        }

        /// <summary>Согласие с юридическими документами — заголовками запроса.</summary>
        public static void AddLegalHeaders(HttpRequestMessage req, Config cfg)
        {
            // A missing consent value is sent as an empty header rather than left out;
            // TryAddWithoutValidation skips the header format check.
            req.Headers.TryAddWithoutValidation("X-Legal-Version", cfg.LegalVersion ?? "");
            req.Headers.TryAddWithoutValidation("X-Legal-Accepted-At", cfg.LegalAcceptedAt ?? "");
            req.Headers.TryAddWithoutValidation("X-Legal-Accepted-Mode", cfg.LegalAcceptedMode ?? "");
        }

        /// <summary>
        /// Без личного токена регистрирует устройство на сервере и сохраняет выданный токен.
        /// Отказ сервера остаётся в LastRegisterFailure; обрыв сети только пишется в журнал.
        /// </summary>
        public static async Task EnsureAsync(string host, CancellationToken ct)
        {
            Config cfg = Config.Load();
            // Only a personal token skips registration; a token that is not personal still leads
            // to a new registration on every call.
            if (cfg.TokenIsPersonal && !string.IsNullOrWhiteSpace(cfg.ClientToken)) return;
            // Without a server address this returns quietly, whereas RegisterAsync would throw
            // InvalidOperationException.
            if (string.IsNullOrWhiteSpace(cfg.ApiRoot)) return;
            try
            {
                await RegisterAsync(cfg, host, null, ct).ConfigureAwait(false);
            }
            catch (ApiException ex)
            {
                // The payload is cloned so that adding status and reason does not change the
                // exception's own Payload.
                JObject fail = (JObject)ex.Payload.DeepClone();
                fail["status"] = ex.Status;
                fail["reason"] = ex.Reason;
                LastRegisterFailure = fail;
                Log.Write("Регистрация отклонена: " + fail.ToString(Formatting.None));
            }
            catch (Exception ex) when (Subscription.IsNetworkFailure(ex))
            {
                Log.Write("Регистрация: нет связи с сервером — " + ex.Message);
            }
        }

        /// <summary>Регистрация с кодом: возвращает и сохраняет токен; отказ — ApiException.</summary>
        public static Task<string> RegisterWithCodeAsync(string code, string host, CancellationToken ct)
        {
            // The config is loaded fresh here, and the code is always sent because it is passed as
            // a non-null value.
            return RegisterAsync(Config.Load(), host, code, ct);
        }

        static async Task<string> RegisterAsync(Config cfg, string host, string code, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(cfg.ApiRoot))
                throw new InvalidOperationException("Не задан адрес сервера.");
            var body = new JObject
            {
                ["device_id"] = DeviceId.Current,
                ["machine"] = MachineNameHeader(),
                ["version"] = ClientVersion,
                ["host"] = host ?? "",
                ["org_code"] = cfg.OrgCode ?? "",
            };
            // EnsureAsync passes null, so its request body has no code field at all.
            if (code != null) body["code"] = code;
            var req = new HttpRequestMessage(HttpMethod.Post, cfg.ApiRoot + "/register");
            req.Headers.TryAddWithoutValidation("X-Device-Id", DeviceId.Current);
            req.Headers.TryAddWithoutValidation("X-Client-Version", ClientVersion);
            req.Headers.TryAddWithoutValidation("X-Machine-Name", MachineNameHeader());
            AddLegalHeaders(req, cfg);
            req.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            var resp = await DeepSeekClient.Http.SendAsync(req, ct).ConfigureAwait(false);
            string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            Log.Write("Регистрация устройства" + (code != null ? " с кодом" : "") + ": HTTP " + (int)resp.StatusCode);
            // A non-success status becomes an ApiException built from the status and raw body
            // before any JSON parsing is tried.
            if (!resp.IsSuccessStatusCode)
                throw ApiException.FromResponse((int)resp.StatusCode, text);
            JObject answer = JObject.Parse(text);
            // Either field name is accepted; if both are missing, null is returned, nothing is
            // saved and LastRegisterFailure keeps its value.
            string token = (string)answer["token"] ?? (string)answer["client_token"];
            if (!string.IsNullOrWhiteSpace(token))
            {
                Config.PatchUser("clientToken", token);
                LastRegisterFailure = null;
            }
            return token;
        }
    }
}
