/*
 * Runs one agent turn against the shared _messages history. Each round streams a model reply
 * through _client.ChatAsync and stores it as an assistant message. It then runs every requested
 * tool and appends one tool message per call, repeating until a reply has no calls or
 * cfg.MaxToolRounds rounds pass. The streamed text and reasoning are buffered alongside the pane
 * updates, so a Stop can still save the unfinished reply. Every exit path, including the early
 * return, goes through finally, which clears _busy and tells the pane the agent is idle.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent
{
    public partial class ChatController
    {
        /// <summary>
        /// Ход агента: раунды «ответ модели → вызовы инструментов» до ответа без вызовов или до
        /// предела cfg.MaxToolRounds. Стоп сохраняет в истории то, что уже пришло потоком.
        /// </summary>
        async Task RunLoopAsync(CancellationToken ct)
        {
            // Settings are read once at the start of the turn, so a change made while the turn
            // runs applies only from the next turn.
            Config cfg = Config.Load();
            var streamed = new StringBuilder();
            var thought = new StringBuilder();
            try
            {
                for (int round = 0; round < cfg.MaxToolRounds; round++)
                {
                    AssistantMessage reply = await _client.ChatAsync(cfg, _messages, _tools.Definitions,
                        d => { streamed.Append(d); PostDelta(d); },
                        r => { thought.Append(r); PostReasoning(r); }, ct).ConfigureAwait(false);
                    streamed.Clear(); thought.Clear();   // уже в reply: при Стопе дальше добавлять нечего
                    LogUsage(round);

                    var assistant = new JObject { ["role"] = "assistant", ["content"] = reply.Content ?? "" };
                    if (!string.IsNullOrEmpty(reply.Reasoning)) assistant["reasoning_content"] = reply.Reasoning;
                    bool hasCalls = reply.ToolCalls != null && reply.ToolCalls.Count > 0;
                    if (hasCalls) assistant["tool_calls"] = reply.ToolCalls;
                    _messages.Add(assistant);
                    // The return still passes through finally, so the busy state is reset without
                    // reaching OfferContinue.
                    if (!hasCalls) return;

                    foreach (JToken call in reply.ToolCalls)
                    {
                        // Stop is checked before each tool, so after a Stop no further tool of
                        // this reply starts, while tool messages already added stay in the
                        // history.
                        ct.ThrowIfCancellationRequested();
                        string name = (string)call["function"]?["name"] ?? "";
                        string args = (string)call["function"]?["arguments"] ?? "";
                        string result = ExecuteToolOnUiThread(name, args, ct);
                        // tool_call_id repeats the call's id so the tool result can be matched to
                        // the call it answers.
                        _messages.Add(new JObject { ["role"] = "tool", ["tool_call_id"] = (string)call["id"], ["content"] = result });
                        _pane.PostToUi(new JObject { ["type"] = "tool", ["name"] = name, ["arguments"] = args, ["result"] = result });
                    }
                }
                // Reached only when every round ended with tool calls; with MaxToolRounds of 0 the
                // model is never called and this runs at once.
                OfferContinue("достигнут предел шагов за один запрос (" + cfg.MaxToolRounds + ")");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Стоп: то, что модель успела написать, остаётся в истории вместе с рассуждением.
                if (streamed.Length > 0 || thought.Length > 0)
                {
                    // The buffers are cleared after each complete reply, so they hold only the
                    // round that was interrupted; a reply cut off during tools has nothing left to
                    // add here.
                    var partial = new JObject { ["role"] = "assistant", ["content"] = streamed.ToString() };
                    if (thought.Length > 0) partial["reasoning_content"] = thought.ToString();
                    _messages.Add(partial);
                }
                Log.Write("Ход остановлен пользователем");
            }
            catch (StreamStalledException ex) { OfferContinue(ex.Message); }
            catch (ApiException ex) { _pane.PostToUi(Subscription.FromApiError(ex)); }
            catch (Exception ex)
            {
                Log.Error("RunLoop", ex);
                _pane.PostToUi(new JObject { ["type"] = "error", ["message"] = Explain(ex, cfg) });
            }
            finally
            {
                _busy = false;
                _pane.PostToUi(new JObject { ["type"] = "state", ["busy"] = false });
            }
        }
    }
}
