/*
 * Registers two tools: one compiles a model-written C# method body in memory and runs it against
 * the host application object, the other downloads a file by URL to a local path. For
 * run_office_code, Execute screens the body with a regex and wraps it in Template. It then
 * compiles it while the current directory points at a per-user compiler folder, and invokes the
 * generated DsScript.Run through the registry's RunOnUi delegate. Compile and runtime failures
 * become exceptions with readable messages, which ToolRegistry.Execute turns into error JSON for
 * the model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent.Tools
{
    /// <summary>
    /// Запасной инструмент: модель без готового подходящего инструмента пишет код сама,
    /// а мы компилируем его в памяти через CSharpCodeProvider.
    /// </summary>
    public static class ScriptTools
    {
        /// <summary>
        /// The body is substituted at {0}, so doubled braces come out as literal braces. Because
        /// the body sits inside a method returning string, any return in it must yield a string,
        /// and falling off the end yields the default text. Thirteen lines precede {0}, the offset
        /// Execute subtracts from compiler error lines.
        /// </summary>
        private const string Template = @"using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

public class DsScript
{{
    public static string Run(dynamic app)
    {{
{0}
        return ""Выполнено."";
    }}
}}";

        /// <summary>
        /// Both handlers capture app; hostName only shapes the description text, with Word adding
        /// sample snippets.
        /// </summary>
        public static void Register(ToolRegistry reg, object app, string hostName)
        {
            reg.Add(new ToolDef
            {
                Name = "run_office_code",
                Description = "ЗАПАСНОЙ инструмент — только когда среди остальных инструментов НЕТ подходящего. Текст, таблицы, стили, шаблоны, бланк — всегда через insert_text / insert_table / apply_style / new_from_template / apply_brand: они надёжнее и дешевле. " +
                              "Здесь выполняется код C# над объектной моделью " + hostName +
                              "; доступна переменная app (Application, dynamic). Пиши тело метода; return вернёт текст для чтения данных. " +
                              "Константы Office задавай числами (xlCenter = -4108, msoTrue = -1, wdOrientLandscape = 1). Цвет — BGR: для #RRGGBB пиши R + G*256 + B*65536. " +
                              (hostName == "Word"
                              ? "ПРОВЕРЕННЫЕ образцы (не выдумывай API, бери отсюда): поля страницы: var ps = app.ActiveDocument.PageSetup; ps.LeftMargin = app.CentimetersToPoints(3f); " +
                                "нумерация страниц со 2-й, по центру сверху: var sec = app.ActiveDocument.Sections(1); sec.PageSetup.DifferentFirstPageHeaderFooter = -1; sec.Headers(1).PageNumbers.Add(1, 0); " +
                                "оформление таблицы: var t = app.ActiveDocument.Tables(1); t.Range.Font.Name = \"Times New Roman\"; t.Rows(1).Shading.BackgroundPatternColor = 230 + 230*256 + 230*65536; t.Columns(1).SetWidth(app.CentimetersToPoints(4f), 0); "
                              : "") +
                              "Если код упал — исправь и повтори, но НЕ БОЛЬШЕ двух попыток подряд: после второй неудачи остановись и объясни пользователю, что не получается.",
                Parameters = ToolRegistry.Schema(
                    ("code", "string", "Тело метода на C#. Переменная app = Application. Точки с запятой обязательны.", true),
                    ("purpose", "string", "Что этот код делает — одной строкой, по-русски", false)),
                // Компиляция идёт вне UI-потока хоста; сам код выполняется через RunOnUi
                OffUiThread = true,
                Handler = a =>
                {
                    // A missing "code" key casts to null and is rejected by the next check, as is
                    // blank text. reg.RunOnUi is read when the tool runs, so a delegate assigned
                    // after registration is still used.
                    string code = (string)a["code"];
                    if (string.IsNullOrWhiteSpace(code)) throw new Exception("Пустой код.");
                    return Execute(code, app, reg.RunOnUi);
                }
            });

            reg.Add(new ToolDef
            {
                Name = "download_file",
                Description = "Скачивает файл по ссылке во временную папку и возвращает локальный путь. " +
                              "Нужен, чтобы вставлять картинки из интернета: Office умеет вставлять только локальные файлы.",
                Parameters = ToolRegistry.Schema(
                    ("url", "string", "Прямая ссылка на файл (картинку)", true)),
                OffUiThread = true,   // скачивание — не в UI-потоке
                Handler = a =>
                {
                    string path = Common.ResolveImage((string)a["url"]);
                    return new JObject { ["path"] = path };
                }
            });
        }

        /// <summary>
        /// CreateDirectory leaves an existing folder as is, so calling this on every execution only
        /// creates the folder the first time.
        /// </summary>
        private static string CompilerDir()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TriWord", "csc");
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static JToken Execute(string body, object app, Func<Func<object>, object> runOnUi)
        {
            // The body is rejected before compiling if it mentions calls that attach to or create
            // another Office application's COM object.
            if (Regex.IsMatch(body, @"GetActiveObject|GetTypeFromProgID|Activator\.CreateInstance.*(Excel|Word|PowerPoint)|new\s+Microsoft\.Office\.Interop"))
                throw new Exception("Управлять другим приложением Office через run_office_code запрещено — межпроцессный COM в таком виде подвешивает Office. НЕ ПОВТОРЯЙ попытку. Для этого есть специальные инструменты: build_presentation (создать презентацию PowerPoint), build_workbook (создать книгу Excel) и build_document (создать документ Word) — собери содержание из текущего документа и вызови подходящий из них.");
            string source = string.Format(Template, body);
            // на время компиляции текущая рабочая папка переключается на папку компилятора
            string compilerDir = CompilerDir();
            // saveCd stays null when the current directory no longer exists or cannot be read, and
            // then nothing is restored. It is set back to null after the first restore, so the
            // finally block restores only if an exception came earlier.
            string saveCd = null;
            try { saveCd = Directory.Exists(Environment.CurrentDirectory) ? Environment.CurrentDirectory : null; } catch { }
            try { Environment.CurrentDirectory = compilerDir; } catch { }

            try
            {
                // The template's dynamic parameter needs the .NET 4 compiler together with the
                // Microsoft.CSharp.dll reference added below.
                var options = new System.Collections.Generic.Dictionary<string, string> { { "CompilerVersion", "v4.0" } };
                using (var provider = new Microsoft.CSharp.CSharpCodeProvider(options))
                {
                    // The assembly is loaded into this process, and the compiler's intermediate
                    // files go to compilerDir and are not kept.
                    var p = new System.CodeDom.Compiler.CompilerParameters
                    {
                        GenerateInMemory = true,
                        GenerateExecutable = false,
                        TreatWarningsAsErrors = false,
                        TempFiles = new System.CodeDom.Compiler.TempFileCollection(compilerDir, false)
                    };
                    p.ReferencedAssemblies.Add("System.dll");
                    p.ReferencedAssemblies.Add("System.Core.dll");
                    p.ReferencedAssemblies.Add("Microsoft.CSharp.dll");
                    p.ReferencedAssemblies.Add("System.Drawing.dll");
                    p.ReferencedAssemblies.Add("System.Windows.Forms.dll");

                    var results = provider.CompileAssemblyFromSource(p, source);
                    // The directory is restored as soon as compiling ends, before the script runs,
                    // so the script sees the caller's current directory.
                    if (saveCd != null) { try { Environment.CurrentDirectory = saveCd; } catch { } saveCd = null; }

                    if (results.Errors.HasErrors)
                    {
                        var sb = new System.Text.StringBuilder("Ошибка компиляции:");
                        foreach (System.CodeDom.Compiler.CompilerError err in results.Errors)
                        {
                            if (err.IsWarning) continue;
                            int codeLine = Math.Max(1, err.Line - 13);   // вычитаем шапку шаблона (13 строк), чтобы модель видела строку своего кода
                            sb.Append("\n  строка ").Append(codeLine).Append(": ").Append(err.ErrorText);
                        }
                        throw new Exception(sb.ToString());
                    }

                    // DsScript and Run are fixed by Template, so these lookups match the compiled
                    // class.
                    Type type = results.CompiledAssembly.GetType("DsScript");
                    MethodInfo run = type.GetMethod("Run", BindingFlags.Public | BindingFlags.Static);
                    try
                    {
                        // Сам скомпилированный код выполняется через runOnUi — обращения к app идут из UI-потока хоста
                        Func<object> invokeUser = () => run.Invoke(null, new object[] { app });
                        // Without RunOnUi the script runs on the calling thread, which for this
                        // OffUiThread tool is not the UI thread.
                        object result = runOnUi != null ? runOnUi(invokeUser) : invokeUser();
                        // The default text is used only when the body itself returns null.
                        return new JObject { ["output"] = result == null ? "Выполнено." : result.ToString() };
                    }
                    catch (TargetInvocationException te)
                    {
                        // Reflection wraps exceptions thrown by the script; unwrapping passes the
                        // script's own message to the model.
                        Exception inner = te.InnerException ?? te;
                        throw new Exception("Ошибка выполнения: " + inner.Message);
                    }
                }
            }
            finally { if (saveCd != null) { try { Environment.CurrentDirectory = saveCd; } catch { } } }
        }
    }
}
