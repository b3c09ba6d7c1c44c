// Stand-in for the product's server (licence server, model proxy, updates, brand kit), on 127.0.0.1.
// The licence server always refuses. The model is served only to a licensed device, so it refuses too
// (402 expired) unless a test's own code sets ServeModel; then it computes its answer from the request.
// Updates and the brand kit are files under --data DIR. Usage: mono Portal.exe --port N --data DIR [--admin-token T]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Portal
{
    public class Server
    {
        readonly HttpListener _listener = new HttpListener();
        readonly string _data;
        readonly string _adminToken;
        public int ChunkDelayMs = 30;
        /// <summary>Lets the model answer; only a test's own code sets it (tests begin behind the licence check).</summary>
        public bool ServeModel;

        public Server(int port, string dataDir, string adminToken)
        {
            _data = Path.GetFullPath(dataDir);
            _adminToken = adminToken ?? "";
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static int Main(string[] args)
        {
            int port = 8787; string data = "portal-data"; string admin = "";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--data") data = args[i + 1];
                else if (args[i] == "--admin-token") admin = args[i + 1];
            }
            var server = new Server(port, data, admin);
            server.Start();
            Console.WriteLine("Portal stand-in on http://127.0.0.1:" + port + "/ data=" + server._data);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public void Start()
        {
            Directory.CreateDirectory(_data);
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = _listener.GetContext(); } catch { return; }
                    Task.Run(() => Handle(ctx));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { try { _listener.Stop(); _listener.Close(); } catch { } }

        void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request; var resp = ctx.Response;
            // The raw path up to the query (a bare "#" ends it too): Mono's Request.Url has unescaped
            // it already, so an escaped "#" would end it there.
            string path = Uri.UnescapeDataString(req.RawUrl.Split('?', '#')[0]);
            try
            {
                if (path == "/check") Json(resp, 402, new JObject { ["reason"] = "expired" });
                else if (path == "/register") Json(resp, 409, new JObject { ["reason"] = "trial_used" });
                else if (path == "/activate") Json(resp, 404, new JObject { ["reason"] = "bad_code" });
                else if (path == "/devices/unbind") Json(resp, 403, new JObject { ["reason"] = "blocked" });
                else if (path.EndsWith("/chat/completions") && req.HttpMethod == "POST" && !ServeModel) Json(resp, 402, new JObject { ["reason"] = "expired" });
                else if (path.EndsWith("/chat/completions") && req.HttpMethod == "POST") Chat(req, resp);
                else if (path == "/brand/manifest.json") Json(resp, 200, BrandManifest());
                else if (path.StartsWith("/brand/")) ServeFile(resp, Path.Combine(_data, "brand"), path.Substring(7));
                else if (path.StartsWith("/update/")) ServeFile(resp, Path.Combine(_data, "update"), path.Substring(8));
                else if (path.StartsWith("/ds-brand/") && req.HttpMethod == "PUT") PutBrand(req, resp, path.Substring(10));
                else Json(resp, 404, new JObject { ["reason"] = "not_found" });
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                try { Json(resp, 500, new JObject { ["reason"] = "server_error" }); } catch { }
            }
        }

        static void Json(HttpListenerResponse resp, int status, JToken body)
        {
            byte[] b = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            resp.StatusCode = status;
            resp.ContentType = "application/json; charset=utf-8";
            resp.ContentLength64 = b.Length;
            resp.OutputStream.Write(b, 0, b.Length);
            resp.Close();
        }

        /// <summary>A file under root; null when the path leaves root.</summary>
        static string Inside(string root, string rel)
        {
            string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            return full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar) ? full : null;
        }

        static void ServeFile(HttpListenerResponse resp, string root, string rel)
        {
            string file = Inside(root, rel);
            if (file == null || !File.Exists(file)) { Json(resp, 404, new JObject { ["reason"] = "not_found" }); return; }
            byte[] b = File.ReadAllBytes(file);
            resp.StatusCode = 200;
            resp.ContentType = file.EndsWith(".json") ? "application/json" : "application/octet-stream";
            resp.ContentLength64 = b.Length;
            resp.OutputStream.Write(b, 0, b.Length);
            resp.Close();
        }

        JObject BrandManifest()
        {
            string root = Path.Combine(_data, "brand");
            var files = new JArray();
            if (Directory.Exists(root))
                foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
                    using (var sha = SHA256.Create())
                        files.Add(new JObject
                        {
                            ["path"] = f.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/'),
                            ["sha256"] = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(f))).Replace("-", "").ToLowerInvariant()
                        });
            return new JObject { ["files"] = files };
        }

        void PutBrand(HttpListenerRequest req, HttpListenerResponse resp, string rel)
        {
            if (_adminToken.Length == 0 || req.Headers["X-Admin-Token"] != _adminToken)
            { Json(resp, 403, new JObject { ["reason"] = "forbidden" }); return; }
            string file = Inside(Path.Combine(_data, "brand"), rel);
            if (file == null) { Json(resp, 400, new JObject { ["reason"] = "bad_path" }); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var ms = new MemoryStream()) { req.InputStream.CopyTo(ms); File.WriteAllBytes(file, ms.ToArray()); }
            Json(resp, 200, new JObject { ["stored"] = rel });
        }

        // ---------------- model ----------------

        void Chat(HttpListenerRequest req, HttpListenerResponse resp)
        {
            string raw; using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) raw = r.ReadToEnd();
            JObject body = JObject.Parse(raw);
            var messages = body["messages"] as JArray ?? new JArray();
            var toolNames = new HashSet<string>((body["tools"] as JArray ?? new JArray())
                .Select(t => (string)t["function"]?["name"]).Where(n => n != null));

            resp.StatusCode = 200;
            resp.ContentType = "text/event-stream";
            resp.SendChunked = true;
            var output = resp.OutputStream;
            string answer = "";
            try
            {
                JToken last = messages.LastOrDefault();
                if ((string)last?["role"] == "tool")
                {
                    var results = new List<string>();
                    for (int i = messages.Count - 1; i >= 0 && (string)messages[i]["role"] == "tool"; i--)
                        results.Insert(0, (string)messages[i]["content"]);
                    answer = "Готово. Результаты инструментов:\n" + string.Join("\n", results.Select(r => "> " + r));
                    Stream(output, answer, false);
                }
                else
                {
                    string user = (string)messages.LastOrDefault(m => (string)m["role"] == "user")?["content"] ?? "";
                    var calls = Regex.Matches(user, @"^/(\w+)[ \t]*(.*)$", RegexOptions.Multiline).Cast<Match>()
                        .Where(m => toolNames.Contains(m.Groups[1].Value)).ToList();
                    if (calls.Count > 0)
                    {
                        for (int i = 0; i < calls.Count; i++)
                        {
                            string args = calls[i].Groups[2].Value.TrimEnd('\r');
                            Send(output, new JObject { ["tool_calls"] = new JArray(new JObject
                            {
                                ["index"] = i, ["id"] = "call_" + i, ["type"] = "function",
                                ["function"] = new JObject { ["name"] = calls[i].Groups[1].Value, ["arguments"] = "" }
                            }) });
                            foreach (string piece in Pieces(args, 12))
                                Send(output, new JObject { ["tool_calls"] = new JArray(new JObject
                                { ["index"] = i, ["function"] = new JObject { ["arguments"] = piece } }) });
                            answer += calls[i].Value;
                        }
                    }
                    else
                    {
                        Stream(output, "Пользователь написал " + user.Length + " символов; отвечу цитатой.", true);
                        answer = "Вы написали: «" + user + "»";
                        Stream(output, answer, false);
                    }
                }
                var usage = new JObject
                {
                    ["prompt_tokens"] = raw.Length / 4,
                    ["prompt_cache_hit_tokens"] = 0,
                    ["completion_tokens"] = answer.Length / 4 + 1,
                };
                Line(output, new JObject { ["choices"] = new JArray(), ["usage"] = usage }.ToString(Formatting.None));
                Line(output, "[DONE]");
                resp.Close();
            }
            catch (Exception) { try { resp.Abort(); } catch { } }   // client went away (Stop)
        }

        static IEnumerable<string> Pieces(string s, int size)
        {
            if (s.Length == 0) yield return "";
            for (int i = 0; i < s.Length; i += size) yield return s.Substring(i, Math.Min(size, s.Length - i));
        }

        void Stream(Stream output, string text, bool reasoning)
        {
            foreach (string piece in Pieces(text, 8))
                Send(output, new JObject { [reasoning ? "reasoning_content" : "content"] = piece });
        }

        void Send(Stream output, JObject delta)
        {
            Line(output, new JObject { ["choices"] = new JArray(new JObject { ["index"] = 0, ["delta"] = delta }) }.ToString(Formatting.None));
            Thread.Sleep(ChunkDelayMs);
        }

        static void Line(Stream output, string data)
        {
            byte[] b = Encoding.UTF8.GetBytes("data: " + data + "\n\n");
            output.Write(b, 0, b.Length);
            output.Flush();
        }
    }
}
