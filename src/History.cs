using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent
{
    /// <summary>Уход за историей разговора перед отправкой модели.</summary>
    public static class History
    {
        /// <summary>
        /// Убирает самые старые ходы (от сообщения пользователя до следующего), пока история длиннее
        /// budget символов. Системное сообщение и последний ход остаются; вызов инструмента не
        /// отрывается от своих результатов, потому что ход уходит целиком.
        /// </summary>
        public static void Trim(JArray messages, int budget)
        {
            int first = messages.Count > 0 && (string)messages[0]["role"] == "system" ? 1 : 0;
            while (Size(messages) > budget)
            {
                int next = -1;
                for (int i = first + 1; i < messages.Count; i++)
                    if ((string)messages[i]["role"] == "user") { next = i; break; }
                if (next < 0) return;
                for (int i = next - 1; i >= first; i--) messages.RemoveAt(i);
            }
        }

        static int Size(JArray messages)
        {
            int n = 0;
            foreach (var m in messages) n += m.ToString(Formatting.None).Length;
            return n;
        }

        /// <summary>
        /// У каждого вызова инструмента — свой ответ tool сразу после сообщения ассистента (прерванному
        /// вызову — ответ-ошибка); ответы tool без вызова выбрасываются. reasoning_content не трогается.
        /// </summary>
        public static void Repair(JArray messages)
        {
            var fixedList = new List<JToken>();
            for (int i = 0; i < messages.Count; i++)
            {
                JToken m = messages[i];
                if ((string)m["role"] == "tool") continue;   // без вызова перед ним — сирота
                fixedList.Add(m);
                var calls = m["tool_calls"] as JArray;
                if ((string)m["role"] != "assistant" || calls == null || calls.Count == 0) continue;
                var answers = new Dictionary<string, JToken>();
                int j = i + 1;
                for (; j < messages.Count && (string)messages[j]["role"] == "tool"; j++)
                {
                    string id = (string)messages[j]["tool_call_id"] ?? "";
                    if (!answers.ContainsKey(id)) answers[id] = messages[j];
                }
                foreach (var call in calls)
                {
                    string id = (string)call["id"] ?? "";
                    JToken answer;
                    fixedList.Add(answers.TryGetValue(id, out answer) ? answer : new JObject
                    {
                        ["role"] = "tool",
                        ["tool_call_id"] = id,
                        ["content"] = "{\"error\":\"вызов прерван, результата нет\"}"
                    });
                }
                i = j - 1;
            }
            messages.RemoveAll();
            foreach (var t in fixedList) messages.Add(t);
        }
    }
}
