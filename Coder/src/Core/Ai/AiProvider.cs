/*
 * Describes an AI backend as an abstract provider plus the data passed around it. A subclass turns
 * settings, prompts, token limit and effort into a request with Build. It then reads the reply
 * either whole with Parse, or chunk by chunk with OnStream, where every chunk updates one shared
 * StreamState that Finish turns into text and a truncation flag.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Coder.Core.Ai
{
    public sealed class AiResult
    {
        public string Text { get; init; }
        public string Label { get; init; }
        public bool Tutor { get; init; }
        public bool Truncated { get; init; }
        public string Error { get; init; }
        public bool Cancelled { get; init; }
    }

    public sealed class AiDialogValues
    {
        public string Provider { get; set; }
        public string Model { get; set; }
        public string Effort { get; set; }
        public bool Remember { get; set; }
        public string BaseUrl { get; set; }
        public string Key { get; set; }
        public string Mode { get; set; }
    }

    public abstract class AiProvider
    {
        public string Id { get; init; }
        public string Label { get; init; }
        public string Vendor { get; init; }
        public string[] Models { get; init; }
        public string DefaultModel { get; init; }
        public string KeyHint { get; init; }
        public string KeyUrl { get; init; }
        public bool NeedsKey { get; init; }
        public bool HasEffort { get; init; }
        public bool NeedsBaseUrl { get; init; }
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string DefaultBaseUrl { get; init; } = "";
        public string NetworkHint { get; init; }

        public abstract (string url, Dictionary<string, string> headers, JsonObject body) Build(
            AiSettingsData s, string key, string system, string user, int maxTokens, string effort, bool stream);
        public abstract (string text, bool truncated) Parse(JsonNode json);

        public abstract void OnStream(JsonNode d, StreamState acc);
        public abstract (string text, bool truncated) Finish(StreamState acc);

        public abstract string Error(JsonNode json);
        /// <summary>
        /// By default the HTTP status passes through unchanged; a subclass can map it to another
        /// code after looking at the error body.
        /// </summary>
        public virtual int Status(int status, JsonNode json) => status;
        /// <summary>
        /// Formats as Label followed by Vendor in parentheses.
        /// </summary>
        public override string ToString() => Label + " (" + Vendor + ")";
    }

    public sealed class StreamState
    {
        /// <summary>
        /// Starts empty rather than null, so streamed text can be appended from the first chunk.
        /// </summary>
        public string Text = "";
        public string Stop;
        public string Refusal;
        public JsonNode Final;
    }
}
