// Stand-in for the chat model's server (/v1/chat/completions): what no package can do. The reply is
// computed from the last user message; with "stream" it writes SSE chunks of the reply's tokens (words
// with their leading spaces), then a "stop" chunk and [DONE]; without, one message. A reply longer than
// max_tokens is cut there, with the finish reason "length".
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.Networking;

namespace Servers
{
    internal static class ChatCompletionsServer
    {
        internal static IEnumerable<string> Handle(UnityWebRequest request)
        {
            JObject body = null;
            try { body = JObject.Parse(request.bodyText); } catch (JsonException) { }
            if (request.method != "POST" || new System.Uri(request.url).AbsolutePath != "/v1/chat/completions" || body is null)
            {
                request.responseCode = body is null ? 400 : 404;
                yield return "{\"error\":{\"message\":\"Bad request\"}}";
                yield break;
            }
            var question = ((JArray)body["messages"] ?? new JArray()).LastOrDefault(m => (string)m["role"] == "user")?["content"]?.ToString().Trim();
            var reply = string.IsNullOrEmpty(question) ? null : Reply(question);
            var limit = (int?)body["max_tokens"] is > 0 and int max ? max : int.MaxValue;
            var words = (reply ?? "").Split(' ');
            var finish = words.Length > limit ? "length" : "stop";
            words = words.Take(limit).ToArray();
            reply = reply is null ? null : string.Join(' ', words);
            if ((bool?)body["stream"] != true)
            {
                var choices = reply is null ? new JArray() : new JArray(Choice("message", reply, finish));
                yield return new JObject { ["object"] = "chat.completion", ["choices"] = choices }.ToString(Formatting.None);
                yield break;
            }
            yield return Chunk(new JObject { ["role"] = "assistant", ["content"] = "" }, null);
            for (var i = 0; i < words.Length && reply is not null; i++)
                yield return Chunk(new JObject { ["content"] = (i == 0 ? "" : " ") + words[i] }, null);
            yield return Chunk(new JObject(), finish);
            yield return "data: [DONE]\n\n";
        }

        private static string Reply(string question) =>
            $"Hai chiesto: {question.TrimEnd('?', '.', '!')}. Sono Sofia, la guida di questa sede. Ti rispondo volentieri, chiedimi pure altro!";

        private static JObject Choice(string kind, string content, string finish) =>
            new() { ["index"] = 0, [kind] = new JObject { ["role"] = "assistant", ["content"] = content }, ["finish_reason"] = finish };

        private static string Chunk(JObject delta, string finish) =>
            "data: " + new JObject
            {
                ["object"] = "chat.completion.chunk",
                ["choices"] = new JArray(new JObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finish }),
            }.ToString(Formatting.None) + "\n\n";
    }
}
