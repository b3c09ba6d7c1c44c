using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent
{
    public class AssistantMessage
    {
        public string Content = "";
        // Поток рассуждений — DeepSeek v4 (thinking) отдаёт его отдельным
        // полем reasoning_content. Его надо сохранять в историю и возвращать
        // обратно : иначе проверка суммы контекста рвётся с
        // «thinking must be passed back to the API» (наблюдалось после ручного
        // прерывания ответа, который в истории лежал голым текстом без
        // блока размышлений).
        public string Reasoning = "";
        public JArray ToolCalls;
    }

    /// <summary>
    /// Поток молчит дольше таймаута: сервер завис/оборвал соединение без
    /// сообщения об ошибке. В AgentRunner такие обрывы продолжают задачу
    /// автоматически — ее состояние уже в истории чата.
    /// </summary>
    public class StreamStalledException : Exception
    {
        public StreamStalledException(string message) : base(message) { }
    }

    public class ApiException : Exception
    {
        public int Status { get; private set; }
        public string Reason { get; private set; }
        public JObject Payload { get; private set; }
        public ApiException(int status, string reason, JObject payload, string message) : base(message)
        {
            Status = status; Reason = reason ?? ""; Payload = payload ?? new JObject();
        }
        public static ApiException FromResponse(int status, string body)
        {
            JObject j = null;
            try { j = JObject.Parse(body); } catch { }
            string reason = (string)j?["reason"] ?? (string)(j?["error"] as JValue) ?? "";
            return new ApiException(status, reason, j, "API " + status + ": " + reason);
        }
    }

    /// <summary>
    /// Фильтр тегов рассуждений DeepSeek в потоке ответа.
    /// Открывающий <think> может быть в content в обеих формах:
    ///   T1 [<think>] рассуждение [</think>] ответ — обычная форма, т.е. парный тег в начале поля;
    ///   T2 рассуждение [</think>] ответ            — запуск модели с отредактированным вручную
    ///       chat-шаблоном, открывающий тег становится промптом и в поток content не попадает.
    /// У больших моделей R1 наблюдается смесь обеих форм: начало йдёт без <think> внутри, а каждый
    /// следующий этап — уже как T1. Поэтому отличить незакрытый блок рассуждений от накопившегося
    /// текста ответа в T1 нельзя, а вот </think> без открывающего в ответе не встречается ни в одном
    /// расслеженном запросе: до его появления весь поток — рассуждение, всё после — всегда ответ.
    /// </summary>
    internal class ThinkTagFilter
    {
        const string Open = "<think>", Close = "</think>";
        string _pending = "";
        bool _inThink;
        bool _contentStarted;

        public void Feed(string s, out string content, out string reasoning)
        {
            var c = new StringBuilder(); var r = new StringBuilder();
            _pending += s;
            for (; ; )
            {
                if (_inThink)
                {
                    int e = _pending.IndexOf(Close, StringComparison.Ordinal);
                    if (e < 0) break;
                    r.Append(_pending.Substring(0, e));
                    _pending = _pending.Substring(e + Close.Length);
                    _inThink = false;
                }
                else
                {
                    int o = _pending.IndexOf(Open, StringComparison.Ordinal);
                    int cl = _pending.IndexOf(Close, StringComparison.Ordinal);
                    // T2: в начале ответа обнаружен </think> без парного открывающего тега —
                    // всё что до «</think>» — рассуждение, и только после — ответ.
                    if (!_contentStarted && cl >= 0 && (o < 0 || cl < o))
                    {
                        r.Append(_pending.Substring(0, cl));
                        _pending = _pending.Substring(cl + Close.Length);
                        continue;
                    }
                    if (o < 0) break;
                    string before = _pending.Substring(0, o);
                    c.Append(before);
                    // Whitespace before the first <think> does not count as answer text, so
                    // "\n<think>" still behaves like the tagged form.
                    if (before.Trim().Length > 0) _contentStarted = true;
                    _pending = _pending.Substring(o + Open.Length);
                    _inThink = true;
                }
            }
            // Отложить только возможный хвост открывающего/закрывающего тега
            string keep = _inThink ? Close : Open;
            int hold = 0;
            // The bound is keep.Length - 1 because a full tag would already have been consumed by
            // the loop above.
            for (int k = Math.Min(keep.Length - 1, _pending.Length); k > 0; k--)
                if (_pending.EndsWith(keep.Substring(0, k), StringComparison.Ordinal)) { hold = k; break; }
            string flush = _pending.Substring(0, _pending.Length - hold);
            _pending = _pending.Substring(_pending.Length - hold);
            if (_inThink) r.Append(flush);
            else
            {
                c.Append(flush);
                if (flush.Trim().Length > 0) _contentStarted = true;
            }
            content = c.ToString(); reasoning = r.ToString();
        }

        /// <summary>
        /// Конец потока: остаток, отложенный как хвост возможного тега, сбрасывается,
        /// но открытый незакрытый блок рассуждений не засчитывается ответом —
        /// он возвращается отдельно (и попадет в Reasoning).
        /// </summary>
        public void Finish(out string content, out string reasoning)
        {
            // An unclosed block at end of stream is returned as reasoning, never as answer text.
            content = _inThink ? "" : _pending;
            reasoning = _inThink ? _pending : "";
            _pending = "";
        }
    }

    public class DeepSeekClient
    {
        // Один HttpClient на весь процесс: независимо от числа вкладок чат-сервиса
        // держит один пул соединений (объект легковесный и потокобезопасный).
        internal static readonly HttpClient Http = CreateHttp();

        // Настройка: TLS 1.2 и прокси.
        static HttpClient CreateHttp()
        {
            // OR-ing keeps any protocols already enabled and adds TLS 1.2 for the whole process,
            // since ServicePointManager is global.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var cfg = Config.Load();
            var handler = new HttpClientHandler();
            try
            {
                string proxy = (cfg.HttpProxy ?? "").Trim();
                // The value "none" (any case) turns off all proxying, an empty value uses the
                // system proxy, and anything else is taken as the proxy address with local
                // addresses bypassed.
                if (string.Equals(proxy, "none", StringComparison.OrdinalIgnoreCase))
                    handler.UseProxy = false;
                else if (proxy.Length > 0)
                {
                    var wp = new WebProxy(proxy, true)
                    {
                        Credentials = CredentialCache.DefaultNetworkCredentials
                    };
                    handler.Proxy = wp;
                    handler.UseProxy = true;
                }
                else
                {
                    // Системный прокси + учётные данные домена — НЕ убирать:
                    // без них клиент уходит в прямое соединение и DeepSeek внутри
                    // перестаёт быть достижимым.
                    var wp = WebRequest.GetSystemWebProxy();
                    wp.Credentials = CredentialCache.DefaultCredentials;
                    handler.Proxy = wp;
                    handler.UseProxy = true;
                }
                if (handler.SupportsAutomaticDecompression)
                    handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            }
            catch (Exception ex) { Log.Error("CreateHttp.proxy", ex); }
            // This whole-request limit also covers reading the stream body; the shorter idle
            // timeout below is what catches a silent stream.
            return new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) };
        }

        public string Host { get; set; }
        public JObject LastUsage { get; private set; }

        // Тайм-аут простоя потока. Нормальный поток часто пауз не имеет, но модель,
        // проверяющая свой вывод на мелкие типографские артефакты, длинные секунды
        // молчит — 60 с обрывали такой ответ и заставляли продолжить вручную.
        public static int IdleTimeoutSeconds = 150;

        public async Task<AssistantMessage> ChatAsync(Config cfg, JArray messages, JArray tools,
            Action<string> onDelta, CancellationToken ct)
        { return await ChatAsync(cfg, messages, tools, onDelta, null, ct).ConfigureAwait(false); }

        public async Task<AssistantMessage> ChatAsync(Config cfg, JArray messages, JArray tools,
            Action<string> onDelta, Action<string> onReasoning, CancellationToken ct)
        {
            string url = cfg.BaseUrl;
            if (string.IsNullOrEmpty(url))
                throw new InvalidOperationException("Не задан адрес API (proxyUrl в конфиге).");

            var body = new JObject
            {
                ["model"] = cfg.Model,
                ["messages"] = messages,
                ["stream"] = true,
                ["stream_options"] = new JObject { ["include_usage"] = true }
            };
            if (tools != null && tools.Count > 0) body["tools"] = tools;
            // temperature намеренно не отправляется.

            var httpReq = new HttpRequestMessage(HttpMethod.Post, url + "/chat/completions");
            httpReq.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            if (cfg.Mode == "own-key")
            {
                if (!string.IsNullOrWhiteSpace(cfg.ApiKey))
                    httpReq.Headers.TryAddWithoutValidation("Authorization", "Bearer " + cfg.ApiKey);
            }
            else
            {
                // In any mode other than own-key, the request is identified by the client token
                // together with the device, version and machine headers used for licence counting.
                httpReq.Headers.TryAddWithoutValidation("X-Client-Token", cfg.ClientToken);
                httpReq.Headers.TryAddWithoutValidation("X-Device-Id", DeviceId.Current);
                httpReq.Headers.TryAddWithoutValidation("X-Client-Version", Licensing.ClientVersion);
                httpReq.Headers.TryAddWithoutValidation("X-Machine-Name", Licensing.MachineNameHeader());
                if (!string.IsNullOrEmpty(Host)) httpReq.Headers.TryAddWithoutValidation("X-App", Host.ToLowerInvariant());
            }

            // ResponseHeadersRead: не дать HttpClient ждать всё тело (стриминг)
            var resp = await Http.SendAsync(httpReq, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // The error body is read whole here because a non-success response is not a
                // stream, and it is passed on so FromResponse can pick up the server's reason.
                string errBody = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                Log.Write("Ответ сервера " + (int)resp.StatusCode + ": " + Truncate(errBody, 300));
                throw ApiException.FromResponse((int)resp.StatusCode, errBody);
            }

            var result = new AssistantMessage();
            // SortedDictionary keeps tool calls in index order no matter which index arrives first
            // in the stream.
            var toolCallParts = new SortedDictionary<int, JObject>();
            var thinkFilter = new ThinkTagFilter();

            using (var stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                bool anyData = false;
                for (; ; )
                {
                    // Тайм-аут простоя: если сервер перестал слать данные (закрыл соединение
                    // без FIN, завис в обработке) — не ждать вечно
                    var readTask = reader.ReadLineAsync();
                    // The delay shares the cancellation token, so cancelling ends the wait at
                    // once; the check below then throws cancellation instead of reporting a stall.
                    var first = await Task.WhenAny(readTask, Task.Delay(TimeSpan.FromSeconds(IdleTimeoutSeconds), ct)).ConfigureAwait(false);
                    if (first != readTask)
                    {
                        ct.ThrowIfCancellationRequested();
                        Log.Write("Поток молчит дольше " + IdleTimeoutSeconds + " с — обрываем" + (anyData ? " (ответ был начат)" : " (ответ не начался)"));
                        throw new StreamStalledException("Сервер перестал отвечать (молчание " + IdleTimeoutSeconds + " с). Ответ не дописан — нажмите «Продолжить».");
                    }
                    string line = readTask.Result;
                    // A null line means the server closed the stream without sending [DONE]; what
                    // has been collected so far is still returned.
                    if (line == null) break;
                    anyData = true;
                    ct.ThrowIfCancellationRequested();
                    // Only SSE "data:" lines carry events; blank separators and comment lines are
                    // skipped.
                    if (!line.StartsWith("data:")) continue;
                    string json = line.Substring(5).Trim();
                    if (json == "[DONE]") break;
                    JObject ev;
                    // A line that is not valid JSON is dropped silently rather than aborting the
                    // reply.
                    try { ev = JObject.Parse(json); } catch { continue; }

                    // Ошибка, вшитая в конец потока (после заголовка 200), например:
                    // data: {"error":{"reason":"upstream_error","code":"usage_unavailable", ...}}
                    if (ev["error"] != null)
                    {
                        // The error value may be a bare string instead of an object; it is wrapped
                        // so that code and message can be read the same way in both cases.
                        var errObj = ev["error"] as JObject ?? new JObject { ["message"] = (string)ev["error"] };
                        string reason = (string)errObj["code"] ?? "upstream_error";
                        Log.Write("Ошибка внутри потока: " + errObj.ToString(Formatting.None));
                        // Status 502 is assigned here because the HTTP status already received was
                        // a success.
                        throw new ApiException(502, reason, errObj, (string)errObj["message"] ?? "сервер прервал ответ");
                    }

                    var usage = ev["usage"] as JObject;
                    // The last usage event seen wins; with include_usage it comes in a final chunk
                    // that has no choices.
                    if (usage != null) { LastUsage = usage; Log.Write("usage: " + usage.ToString(Formatting.None)); }

                    var choices = ev["choices"] as JArray;
                    if (choices == null || choices.Count == 0) continue;
                    var delta = choices[0]?["delta"] as JObject;
                    if (delta == null) continue;

                    // Content is run through the tag filter because some models put reasoning
                    // inline inside <think> tags; a separate reasoning_content field is appended
                    // as it arrives.
                    string piece = (string)delta["content"];
                    if (!string.IsNullOrEmpty(piece))
                    {
                        string c, r;
                        thinkFilter.Feed(piece, out c, out r);
                        if (c.Length > 0) { result.Content += c; onDelta?.Invoke(c); }
                        if (r.Length > 0) { result.Reasoning += r; onReasoning?.Invoke(r); }
                    }
                    string reas = (string)delta["reasoning_content"];
                    if (!string.IsNullOrEmpty(reas))
                    {
                        result.Reasoning += reas;
                        onReasoning?.Invoke(reas);
                    }

                    var tcs = delta["tool_calls"] as JArray;
                    if (tcs != null)
                    {
                        foreach (var tc in tcs)
                        {
                            // A fragment without an index is merged into call 0.
                            int idx = (int?)tc["index"] ?? 0;
                            if (!toolCallParts.TryGetValue(idx, out var part))
                            {
                                part = new JObject
                                {
                                    ["id"] = "",
                                    ["type"] = "function",
                                    ["function"] = new JObject { ["name"] = "", ["arguments"] = "" }
                                };
                                toolCallParts[idx] = part;
                            }
                            // The id, name and arguments arrive in pieces and are concatenated in
                            // arrival order; the argument JSON is only complete after the stream
                            // ends.
                            if (tc["id"] != null) part["id"] = (string)part["id"] + (string)tc["id"];
                            var fn = tc["function"] as JObject;
                            if (fn != null)
                            {
                                if (fn["name"] != null)
                                    part["function"]["name"] = (string)part["function"]["name"] + (string)fn["name"];
                                if (fn["arguments"] != null)
                                    part["function"]["arguments"] = (string)part["function"]["arguments"] + (string)fn["arguments"];
                            }
                        }
                    }
                }
            }
            { string c, r; thinkFilter.Finish(out c, out r);
              if (c.Length > 0) { result.Content += c; onDelta?.Invoke(c); }
              if (r.Length > 0) { result.Reasoning += r; onReasoning?.Invoke(r); } }

            if (toolCallParts.Count > 0)
            {
                result.ToolCalls = new JArray();
                foreach (var kv in toolCallParts) result.ToolCalls.Add(kv.Value);
            }

            // Запасной путь: модель вместо вызова функции написала команду текстом
            // (<tool_call>{...}</tool_call>). Только когда структурных вызовов нет;
            // текст команды при этом убирается из ответа.
            if (result.ToolCalls == null && !string.IsNullOrWhiteSpace(result.Content) &&
                TryExtractTextToolCalls(result.Content, out var textCalls, out var remainder))
            {
                Log.Write("Tool-вызов текстом (модель без нативного tool calling): " +
                    textCalls.Count + " шт., первый — " + (string)textCalls[0]["function"]["name"]);
                result.ToolCalls = textCalls;
                // The recognised command text is removed from Content and the rest becomes the
                // visible answer.
                result.Content = remainder;
            }
            return result;
        }

        /// <summary>
        /// Извлекает tool-вызовы, написанные моделью ТЕКСТОМ, а не как структурный tool_calls.
        /// Перехватывает: <function=name><parameter=p>…</parameter></function>
        /// и JSON {"tool": | "name": + "parameters"/"arguments"}.
        /// </summary>
        internal static bool TryExtractTextToolCalls(string content, out JArray toolCalls, out string remainder)
        {
            toolCalls = null;
            remainder = content;

            // 1. <function=имя><parameter=p>...</parameter></function>
            var found = new List<Tuple<int, int, JObject>>();
            var fnRe = new System.Text.RegularExpressions.Regex(@"<function=([A-Za-z][\w\-.]*)>\s*([\s\S]*?)</function>");
            var parRe = new System.Text.RegularExpressions.Regex(@"<parameter=([A-Za-z][\w\-.]*)>\r?\n?([\s\S]*?)\r?\n?</parameter>");
            foreach (System.Text.RegularExpressions.Match m in fnRe.Matches(content))
            {
                var args = new JObject();
                foreach (System.Text.RegularExpressions.Match pm in parRe.Matches(m.Groups[2].Value))
                {
                    // A parameter value that looks like JSON is stored as a structure; a value
                    // that fails to parse, or any other value, stays a string.
                    string raw = pm.Groups[2].Value.Trim();
                    JToken val = raw;
                    if (raw.StartsWith("{") || raw.StartsWith("["))
                    {
                        try { val = JToken.Parse(raw); } catch { val = raw; }
                    }
                    args[pm.Groups[1].Value] = val;
                }
                found.Add(Tuple.Create(m.Index, m.Length, new JObject
                {
                    ["id"] = "textcall_" + found.Count,
                    ["type"] = "function",
                    ["function"] = new JObject { ["name"] = m.Groups[1].Value, ["arguments"] = args.ToString(Formatting.None) }
                }));
            }

            // 2. Сбалансированные {...}, не вошедшие в <function=...>...</function>
            int pos = 0;
            while (pos < content.Length)
            {
                int s = content.IndexOf('{', pos);
                if (s < 0) break;
                bool inExisting = false;
                foreach (var fe in found)
                    if (s >= fe.Item1 && s < fe.Item1 + fe.Item2) { inExisting = true; pos = fe.Item1 + fe.Item2; break; }
                if (inExisting) continue;
                int len = BalancedJsonLength(content, s);
                if (len > 0)
                {
                    string jtxt = content.Substring(s, len);
                    JObject jo = null;
                    try { jo = JObject.Parse(jtxt); } catch { }
                    // Модель иногда пишет имя инструмента ключом без значения:
                    // {"edit": "path": ...}. Превратить это в {"tool":"edit", "path": ...}.
                    if (jo == null)
                    {
                        // The repair applies only when the first key is followed directly by
                        // another quoted key: {"edit": "path": 1} becomes {"tool":"edit","path":
                        // 1}.
                        string fixedJ = System.Text.RegularExpressions.Regex.Replace(jtxt,
                            @"^\{\s*""([A-Za-z][\w\-.]*)""\s*:\s*(?=""[A-Za-z_][\w]*""\s*:)",
                            "{\"tool\":\"$1\",");
                        if (fixedJ != jtxt)
                        {
                            try { jo = JObject.Parse(fixedJ); } catch { }
                        }
                    }
                    var tc = jo == null ? null : ToToolCall(jo, found.Count);
                    if (tc != null)
                    {
                        found.Add(Tuple.Create(s, len, tc));
                        pos = s + len;
                        continue;
                    }
                }
                // When a block is not a tool call, the scan moves on by a single character so that
                // objects nested inside it can still be found.
                pos = s + 1;
            }

            if (found.Count == 0) return false;

            // Sorting by start offset lets the loop below copy the text between matches from left
            // to right; the matched spans never overlap.
            found.Sort(delegate (Tuple<int, int, JObject> a, Tuple<int, int, JObject> b) { return a.Item1.CompareTo(b.Item1); });
            toolCalls = new JArray();
            var sb = new StringBuilder();
            int last = 0;
            foreach (var fe in found)
            {
                sb.Append(content.Substring(last, fe.Item1 - last));
                last = fe.Item1 + fe.Item2;
                toolCalls.Add(fe.Item3);
            }
            sb.Append(content.Substring(last));
            remainder = System.Text.RegularExpressions.Regex
                .Replace(sb.ToString(), @"```(?:json)?\s*```|</?tool_call>|</?function[^>]*>|</?parameter[^>]*>", "")
                .Trim();
            return true;
        }

        /// <summary>
        /// Похоже ли содержимое на выдуманную моделью разметку вызова инструментов текстом
        /// (параметрическая форма или JSON вызова). Описания и отчеты агента таких
        /// маркеров не содержат.
        /// </summary>
        internal static bool LooksLikeTextToolCall(string content)
        {
            return !string.IsNullOrEmpty(content) &&
                System.Text.RegularExpressions.Regex.IsMatch(content,
                    @"<tool_call|<function=|<parameter=|""tool""\s*:|""tool_name""\s*:");
        }

        /// <summary>
        /// Returns the length from start up to the matching closing brace, ignoring braces inside
        /// strings and escaped characters, or 0 if the braces never balance. Example: {"a":"}"}
        /// gives 9.
        /// </summary>
        static int BalancedJsonLength(string s, int start)
        {
            int depth = 0; bool inStr = false;
            for (int i = start; i < s.Length; i++)
            {
                char c = s[i];
                if (inStr)
                {
                    if (c == '\\') { i++; continue; }
                    if (c == '"') inStr = false;
                    continue;
                }
                if (c == '"') { inStr = true; continue; }
                if (c == '{') depth++;
                else if (c == '}') { depth--; if (depth == 0) return i - start + 1; }
            }
            return 0;
        }

        static JObject ToToolCall(JObject obj, int index)
        {
            // Ключ имени бывает разный: {"tool": x} или {"name": x, "arguments": y}.
            // function-обёртку разворачиваем первой.
            var fn = obj["function"] as JObject;
            // If the object has a nested "function" object with a name, the name and arguments are
            // read from that object instead.
            if (fn != null && fn["name"] != null) obj = fn;
            string name = (string)(obj["tool"] ?? obj["name"] ?? obj["tool_name"]);
            var argsTok = obj["arguments"] ?? obj["parameters"] ?? obj["args"];
            // Аргументы без обёртки: остальные ключи объекта и есть параметры.
            if (argsTok == null &&
                (obj["tool"] != null || obj["tool_name"] != null))
            {
                var rest = new JObject();
                foreach (var p in obj.Properties())
                    if (p.Name != "tool" && p.Name != "tool_name" && p.Name != "name" && p.Name != "type" && p.Name != "id")
                        rest[p.Name] = p.Value;
                argsTok = rest;
            }
            // Имя из текста — только обычные идентификаторы, чтобы случайные {...} в тексте
            // ответа (например, пример JSON) не превратились в ложный вызов.
            if (string.IsNullOrWhiteSpace(name) ||
                !System.Text.RegularExpressions.Regex.IsMatch(name, @"^[A-Za-z][A-Za-z0-9_\-.]*$")) return null;
            // Returns null when no arguments were found.
            if (argsTok == null) return null;
            // arguments обычно строка JSON; если вместо нее прислан словарь, переводим в строку
            string argsStr = argsTok.Type == JTokenType.String
                ? (string)argsTok
                : argsTok.ToString(Formatting.None);
            return new JObject
            {
                ["id"] = "textcall_" + index,
                ["type"] = "function",
                ["function"] = new JObject { ["name"] = name, ["arguments"] = argsStr }
            };
        }

        static string Truncate(string s, int len)
        {
            // Null and empty input come back unchanged. When the string is cut, the ellipsis makes
            // the result one character longer than len.
            return string.IsNullOrEmpty(s) || s.Length <= len ? s : s.Substring(0, len) + "…";
        }
    }
}
