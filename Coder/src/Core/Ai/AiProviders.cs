using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Coder.Core.Ai
{
    /// <summary>Anthropic's Messages API.</summary>
    public sealed class AnthropicProvider : AiProvider
    {
        public override (string url, Dictionary<string, string> headers, JsonObject body) Build(
            AiSettingsData s, string key, string system, string user, int maxTokens, string effort, bool stream) =>
            ("https://api.anthropic.com/v1/messages",
             new Dictionary<string, string> { ["x-api-key"] = key, ["anthropic-version"] = "2023-06-01" },
             new JsonObject
             {
                 ["model"] = s.Model, ["max_tokens"] = maxTokens, ["system"] = system, ["stream"] = stream,
                 ["messages"] = new JsonArray(new JsonObject { ["role"] = "user", ["content"] = user }),
             });

        public override (string text, bool truncated) Parse(JsonNode json) =>
            (string.Concat(json["content"]!.AsArray().Where(c => (string?)c?["type"] == "text").Select(c => (string?)c!["text"])),
             (string?)json["stop_reason"] == "max_tokens");

        public override void OnStream(JsonNode d, StreamState acc)
        {
            switch ((string?)d["type"])
            {
                case "content_block_delta" when ((string?)d["delta"]?["type"]) == "text_delta":
                    acc.Text += (string?)d["delta"]!["text"];
                    break;
                case "message_delta":
                    acc.Stop = (string?)d["delta"]?["stop_reason"] ?? acc.Stop;
                    break;
            }
        }

        public override (string text, bool truncated) Finish(StreamState acc) => (acc.Text, acc.Stop == "max_tokens");

        public override string Error(JsonNode json) => OpenAiProvider.ErrorMessage(json);
    }

    /// <summary>
    /// OpenAI's Responses API. Replies of the Chat Completions API (with "choices") are read as
    /// well, for the compatible servers.
    /// </summary>
    public class OpenAiProvider : AiProvider
    {
        public override (string url, Dictionary<string, string> headers, JsonObject body) Build(
            AiSettingsData s, string key, string system, string user, int maxTokens, string effort, bool stream) =>
            ("https://api.openai.com/v1/responses", Bearer(key), ResponsesBody(s, system, user, maxTokens, HasEffort ? effort : null, stream));

        protected static Dictionary<string, string> Bearer(string key) =>
            string.IsNullOrEmpty(key) ? new() : new() { ["Authorization"] = "Bearer " + key };

        protected static JsonObject ResponsesBody(AiSettingsData s, string system, string user, int maxTokens, string? effort, bool stream)
        {
            var body = new JsonObject
            {
                ["model"] = s.Model, ["instructions"] = system, ["input"] = user,
                ["max_output_tokens"] = maxTokens, ["stream"] = stream,
            };
            if (!string.IsNullOrEmpty(effort)) body["reasoning"] = new JsonObject { ["effort"] = effort };
            return body;
        }

        public override (string text, bool truncated) Parse(JsonNode json)
        {
            if (json["choices"] is JsonArray choices)
            {
                var message = choices[0]!["message"]!;
                return ((string?)message["content"] ?? (string?)message["refusal"] ?? "", (string?)choices[0]!["finish_reason"] == "length");
            }
            var parts = json["output"]!.AsArray().Where(o => (string?)o?["type"] == "message")
                .SelectMany(o => o!["content"]!.AsArray()).ToList();
            var text = string.Concat(parts.Where(c => (string?)c?["type"] == "output_text").Select(c => (string?)c!["text"]));
            if (text.Length == 0) text = string.Concat(parts.Select(c => (string?)c?["refusal"]));
            return (text, (string?)json["status"] == "incomplete");
        }

        public override void OnStream(JsonNode d, StreamState acc)
        {
            if (d["choices"] is JsonArray { Count: > 0 } choices)
            {
                acc.Text += (string?)choices[0]!["delta"]?["content"];
                acc.Refusal += (string?)choices[0]!["delta"]?["refusal"];
                acc.Stop = (string?)choices[0]!["finish_reason"] ?? acc.Stop;
                return;
            }
            switch ((string?)d["type"])
            {
                case "response.output_text.delta": acc.Text += (string?)d["delta"]; break;
                case "response.refusal.delta": acc.Refusal += (string?)d["delta"]; break;
                case "response.completed" or "response.incomplete": acc.Final = d["response"]; break;
            }
        }

        public override (string text, bool truncated) Finish(StreamState acc) =>
            (acc.Text.Length > 0 ? acc.Text : acc.Refusal ?? "",
             acc.Stop == "length" || (string?)acc.Final?["status"] == "incomplete");

        public override string Error(JsonNode json) => ErrorMessage(json);

        /// <summary>
        /// The message of an error body or streamed error event of either vendor; null for none.
        /// </summary>
        internal static string? ErrorMessage(JsonNode? json)
        {
            if (json is not JsonObject o) return null;
            if (o["error"] is JsonObject e) return (string?)e["message"] ?? e.ToJsonString();
            if (o["error"] is JsonValue v) return v.ToString();
            return (string?)o["type"] switch
            {
                "error" => (string?)o["message"] ?? "error",
                "response.failed" => ErrorMessage(o["response"]) ?? "failed",
                _ => null,
            };
        }

        /// <summary>An exhausted quota comes as 429 but is a billing problem.</summary>
        public override int Status(int status, JsonNode json) =>
            (string?)(json?["error"] as JsonObject)?["code"] == "insufficient_quota" ? 402 : status;
    }

    /// <summary>
    /// A server with an OpenAI-compatible interface at its own address: ".../v1" for Chat
    /// Completions, ".../v1/responses" for the Responses API.
    /// </summary>
    public sealed class CompatibleProvider : OpenAiProvider
    {
        public override (string url, Dictionary<string, string> headers, JsonObject body) Build(
            AiSettingsData s, string key, string system, string user, int maxTokens, string effort, bool stream)
        {
            var url = s.BaseUrl.Trim().TrimEnd('/');
            if (url.EndsWith("/responses", System.StringComparison.OrdinalIgnoreCase))
                return (url, Bearer(key), ResponsesBody(s, system, user, maxTokens, null, stream));
            return (url + "/chat/completions", Bearer(key), new JsonObject
            {
                ["model"] = s.Model, ["max_tokens"] = maxTokens, ["stream"] = stream,
                ["messages"] = new JsonArray(
                    new JsonObject { ["role"] = "system", ["content"] = system },
                    new JsonObject { ["role"] = "user", ["content"] = user }),
            });
        }
    }
}
