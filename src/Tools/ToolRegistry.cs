/*
 * Holds the tools offered to the model and runs them by name, wrapping every outcome in a compact
 * JSON string. ForHost stores the host name and application object and lets each tool module
 * register its ToolDef entries, all sharing one DisabledRules set. Definitions turns the
 * registered tools into the function list sent to the model. Execute parses arguments, runs
 * letterhead hooks around the handler and appends layout warnings. LayoutWarnings keeps a
 * signature and repeat count between calls, so suppression works across calls on the same
 * instance.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent.Tools
{
    public class ToolDef
    {
        public string Name;
        public string Description;
        public JObject Parameters;                 // схема JSON Schema параметров
        public Func<JObject, JToken> Handler;      // аргументы (JObject) -> результат (любой JSON или null)
        /// <summary>
        /// Checked by callers through IsOffUiThread; ScriptTools sets it for both its tools.
        /// </summary>
        public bool OffUiThread;                   // обработчик сам маршалит в UI: он НЕ должен бежать внутри runOnUi
    }

    public class ToolRegistry
    {
        /// <summary>
        /// Keyed by tool name; Add overwrites, so a later registration with the same name replaces
        /// the earlier one.
        /// </summary>
        private readonly Dictionary<string, ToolDef> _tools = new Dictionary<string, ToolDef>();
        private string _host;
        private object _app;
        /// <summary>
        /// Counts consecutive calls whose issues matched _lastLayoutSignature, to stop resending
        /// identical warnings.
        /// </summary>
        private int _sameLayoutRepeats = 0;    // подряд одинаковые замечания по вёрстке
        private string _lastLayoutSignature = "";

        /// <summary>
        /// Runs a function on the host's UI thread and returns its result; ScriptTools falls back
        /// to a direct call when this is null.
        /// </summary>
        public Func<Func<object>, object> RunOnUi;

        // Инструменты, которые не меняют документ: после них бланк не восстанавливается
        // и вёрстка не проверяется.
        private static readonly HashSet<string> ReadOnlyTools = new HashSet<string>
        {
            "get_presentation_outline", "check_layout", "download_file", "set_format_rules", "analyze_document_style", "extract_logo", "get_document_text", "get_document_outline", "read_range", "get_workbook_state", "rebuild_letterhead"
        };

        public ToolRegistry()
        {
        }

        public JArray Definitions
        {
            get
            {
                // Rebuilt on each read, in the dictionary's enumeration order.
                var tools = new JArray();
                foreach (var t in _tools.Values)
                {
                    tools.Add(new JObject
                    {
                        ["type"] = "function",
                        ["function"] = new JObject
                        {
                            ["name"] = t.Name,
                            ["description"] = t.Description,
                            ["parameters"] = t.Parameters
                        }
                    });
                }
                return tools;
            }
        }

        public void Add(ToolDef def)
        {
            _tools[def.Name] = def;
        }

        public bool IsOffUiThread(string name)
        {
            ToolDef def;
            // Unknown names report false, like tools without the flag.
            return _tools.TryGetValue(name, out def) && def.OffUiThread;
        }

        /// <summary>
        /// Выполняет инструмент и всегда возвращает строку-JSON: {"ok":true,"result":...} или {"error":"..."}.
        /// Ошибка одного инструмента не роняет диалог, а уходит модели, чтобы она могла исправиться.
        /// </summary>
        public string Execute(string name, string argsJson)
        {
            try
            {
                string argsLog = argsJson ?? "";
                // Only the first 160 characters are logged, with an ellipsis marking the cut.
                if (argsLog.Length > 160) argsLog = argsLog.Substring(0, 160) + "…";
                Log.Write("Tool: " + name + " " + argsLog);
                ToolDef def;
                if (!_tools.TryGetValue(name, out def))
                    return Err("неизвестный инструмент: " + name);

                JObject args;
                try
                {
                    // Null or blank arguments become an empty object; text that is not a JSON
                    // object fails here and is reported as an argument error.
                    args = string.IsNullOrWhiteSpace(argsJson) ? new JObject() : JObject.Parse(argsJson);
                }
                catch (Exception ex)
                {
                    return Err("некорректный JSON аргументов: " + ex.Message);
                }

                // Фирменный бланк — автоматически, если есть сохранённый.
                JToken autoApplied = null;
                // Runs before the handler, and its failure is only logged, so it never blocks the
                // tool.
                try { autoApplied = BrandTools.AutoLetterhead(_app, _host, name); } catch (Exception ex) { Log.Write("AutoLetterhead: " + ex.Message); }

                // Handler exceptions reach the outer catch, which reports the inner exception's
                // message, one level deep.
                JToken result = def.Handler(args);

                var outObj = new JObject { ["ok"] = true };
                // A null result omits "result", leaving {"ok":true} plus any hook data.
                if (result != null) outObj["result"] = result;
                if (autoApplied != null) outObj["auto_letterhead"] = autoApplied;

                // Читающие и проверочные инструменты не меняют документ: после них бланк не восстанавливается.
                if (!ReadOnlyTools.Contains(name))
                {
                    // The restore result is attached only when non-null; its errors are only
                    // logged.
                    try { JToken restored = BrandTools.EnsureLetterhead(_app, _host); if (restored != null) outObj["letterhead_restored"] = restored; }
                    catch (Exception ex) { Log.Write("EnsureLetterhead hook: " + ex.Message); }
                }

                // Замечания по вёрстке — после каждого меняющего инструмента
                JArray layoutNote = LayoutWarnings(name);
                if (layoutNote != null) outObj["layout_warnings"] = layoutNote;

                return outObj.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                Log.Error("Tool " + name, ex);
                Exception root = ex.InnerException ?? ex;
                return Err(root.Message);
            }
        }

        private static string Err(string message)
        {
            // Serialized without indentation, the same shape Execute uses for success.
            return new JObject { ["error"] = message }.ToString(Formatting.None);
        }

        private JArray LayoutWarnings(string toolName)
        {
            // A registry made by the public constructor never reports warnings, since only ForHost
            // sets _app and _host.
            if (_app == null || _host == null) return null;
            // Пассивное чтение документа (read_range, get_document_outline и
            // им подобные) — никогда не вызывает замечаний по вёрстке при одном только чтении.
            if (ReadOnlyTools.Contains(toolName)) return null;
            try
            {
                var issues = LayoutTools.Inspect(_app, _host, DisabledRules, 8, false);
                if (issues.Count == 0)
                {
                    _lastLayoutSignature = "";
                    _sameLayoutRepeats = 0;
                    return null;
                }

                // Trace: identical issues after four consecutive modifying calls give counts 0, 1,
                // 2, then 3, so they are sent three times and suppressed from the fourth call on.
                // Different issues, or a clean layout, reset the count.
                string sig = string.Join("|", issues.ToArray());
                if (sig == _lastLayoutSignature)
                {
                    _sameLayoutRepeats++;
                    if (_sameLayoutRepeats >= 3)
                    {
                        Log.Write("Замечания по вёрстке повторяются третий раз — больше не шлём");
                        return null;
                    }
                }
                else { _lastLayoutSignature = sig; _sameLayoutRepeats = 0; }

                Log.Write("Вёрстка: " + issues.Count + " замечаний после " + toolName);
                JArray arr = new JArray();
                foreach (string s in issues) arr.Add(s);
                return arr;
            }
            catch (Exception ex) { Log.Write("LayoutWarnings: " + ex.Message); return null; }
        }

        /// <summary>Фабрика инструментов с учётом того, какое приложение открыто.</summary>
        public static ToolRegistry ForHost(string hostName, object app)
        {
            ToolRegistry r = new ToolRegistry();
            r._host = hostName;
            r._app = app;
            // Hosts other than these three get no host-specific tools but still receive the common
            // ones below.
            switch (hostName)
            {
                case "Excel":
                    ExcelTools.Register(r, app);
                    break;
                case "Word":
                    WordTools.Register(r, app);
                    break;
                case "PowerPoint":
                    PowerPointTools.Register(r, app);
                    break;
            }
            // Common modules register after the host ones, so a same-named common tool would
            // replace the host's. LayoutTools and FormatRules receive the same DisabledRules
            // instance that LayoutWarnings passes to Inspect.
            ScriptTools.Register(r, app, hostName);
            LayoutTools.Register(r, app, hostName, r.DisabledRules);
            FormatRules.Register(r, r.DisabledRules);
            BrandTools.Register(r, app, hostName);
            BrandLearnTools.Register(r, app, hostName);   // обучение по образцу
            CrossAppTools.Register(r, hostName);   // перенос бланка между приложениями
            return r;
        }

        /// <summary>Отключённые правила проверки вёрстки.</summary>
        public readonly HashSet<string> DisabledRules = new HashSet<string>();

        /// <summary>Собрать JSON Schema параметров короткой записью: (имя, тип, описание, обязателен).</summary>
        public static JObject Schema(params (string name, string type, string description, bool required)[] props)
        {
            JObject properties = new JObject();
            JArray required = new JArray();
            foreach (var p in props)
            {
                JObject prop;
                // "string[][]" gives an array of arrays whose cells may be string, number or null;
                // "string[]" gives an array of strings; any other type text passes through
                // unchanged as the JSON Schema type.
                if (p.type == "string[][]")
                {
                    prop = new JObject
                    {
                        ["type"] = "array",
                        ["items"] = new JObject { ["type"] = "array", ["items"] = new JObject { ["type"] = new JArray("string", "number", "null") } },
                        ["description"] = p.description
                    };
                }
                else if (p.type == "string[]")
                {
                    prop = new JObject
                    {
                        ["type"] = "array",
                        ["items"] = new JObject { ["type"] = "string" },
                        ["description"] = p.description
                    };
                }
                else
                {
                    prop = new JObject { ["type"] = p.type, ["description"] = p.description };
                }
                properties[p.name] = prop;
                // "required" is always present, empty when nothing is required; a repeated name
                // keeps its last property but appears in required twice.
                if (p.required) required.Add(p.name);
            }
            return new JObject
            {
                ["type"] = "object",
                ["properties"] = properties,
                ["required"] = required
            };
        }
    }
}
