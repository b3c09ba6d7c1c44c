using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent.Tools
{
    public static partial class BrandTools
    {
        /// <summary>Инструменты Word, которые наполняют новый документ: перед ними пустой документ начинается с бланка.</summary>
        static readonly HashSet<string> CreatingTools = new HashSet<string> { "insert_text", "insert_table" };

        /// <summary>Первое непустое значение из нескольких имён ключа одного смысла.</summary>
        static string Str(JObject obj, params string[] keys) { return Brand.First(obj, keys); }

        /// <summary>Число из первого непустого ключа (точка или запятая); иначе fallback.</summary>
        static double Num(JObject obj, double fallback, params string[] keys)
        {
            string s = Brand.First(obj, keys);
            double v;
            return s != null && double.TryParse(s.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        /// <summary>Автобланк: пустой документ создаётся уже в фирменном бланке.
        /// Бланк ставится строго на новые ПУСТЫЕ документы, только в Word и только
        /// при создании документа.</summary>
        internal static JToken AutoLetterhead(object app, string hostName, string toolName)
        {
            // Runs only for Word and for tools listed in CreatingTools; any other host or tool
            // returns null with no change and no result for the caller.
            if (hostName != "Word" || !CreatingTools.Contains(toolName)) return null;
            List<BrandTemplate> tpls = Brand.TemplatesFor(hostName);
            // Zero or several templates mean no single choice, so nothing is applied
            // automatically.
            if (tpls.Count != 1) return null;   // нет однозначного выбора — автоприменения нет

            object doc = null;
            // A failed ActiveDocument call leaves doc null, which counts as "no document" below.
            try { doc = ((dynamic)app).ActiveDocument; } catch { }
            if (doc == null || !IsBlank(doc)) return null;  // бланк — только в ПУСТОЙ документ
            // A document variable set to "1" is the per-document opt-out; a missing variable
            // throws and is ignored, so the template still applies.
            try { if ((string)((dynamic)doc).Variables("TriWordNoLetterhead").Value == "1") return null; }
            catch { }

            ApplyTemplateTo(app, doc, tpls[0].LocalPath);
            Log.Write("Автобланк: пустой документ начат с бланка \"" + tpls[0].Name + "\"");
            // The note tells the assistant the header already exists and that only
            // remove_letterhead takes it off.
            return new JObject
            {
                ["applied"] = tpls[0].Name,
                ["note"] = "Пустой документ АВТОМАТИЧЕСКИ начат с фирменного бланка: шапка и " +
                    "подложка уже на месте, их создавать не нужно — сразу наполняй тело документа. " +
                    "Если пользователь просил документ БЕЗ бланка — вызови remove_letterhead " +
                    "(только он реально снимает бланк) и скажи об этом."
            };
        }
    }
}
