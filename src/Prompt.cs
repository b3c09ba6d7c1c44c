/*
 * Builds the agent's system prompt from a fixed Russian role statement naming the host
 * application, followed by the Gost and Brand blocks for that host and then the user's extra text
 * from the config.
 */
using System.Text;

namespace DeepSeekAgent
{
    /// <summary>Системный промпт агента: собирается заново при каждой отправке.</summary>
    public static class Prompt
    {
        public static string Build(string hostName, Config cfg)
        {
            var sb = new StringBuilder();
            sb.Append("Ты — TriWord, AI-агент внутри Microsoft ").Append(hostName)
              .Append(". Ты работаешь с открытым документом пользователя через инструменты: читай его состояние, ")
              .Append("меняй его вызовами инструментов и кратко отчитывайся, что сделано. Отвечай по-русски. ")
              .Append("Не утверждай, что действие выполнено, пока инструмент не вернул успешный результат.\n");
            sb.Append(Gost.PromptBlock(hostName));
            sb.Append(Gost.PriorityBlock);
            sb.Append(Brand.PromptBlock(hostName));
            // The extra text is trimmed and set off by newlines; a null or whitespace-only value
            // adds nothing.
            if (!string.IsNullOrWhiteSpace(cfg.SystemPromptExtra))
                sb.Append("\n").Append(cfg.SystemPromptExtra.Trim()).Append("\n");
            return sb.ToString();
        }
    }
}
