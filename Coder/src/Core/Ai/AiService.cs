using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Coder.Core.Editor;

namespace Coder.Core.Ai
{
    /// <summary>
    /// Asks the chosen AI provider about the comment the user marked: the system prompt follows the
    /// policy's mode and lists the scripts' API, the answer streams in, errors come back as text.
    /// </summary>
    public static class AiService
    {
        public static readonly AiProvider[] Providers =
        {
            new AnthropicProvider
            {
                Id = "anthropic", Label = "Claude", Vendor = "Anthropic",
                Models = new[] { "claude-sonnet-4-5", "claude-opus-4-1", "claude-haiku-4-5" }, DefaultModel = "claude-sonnet-4-5",
                KeyHint = "sk-ant-…", KeyUrl = "https://console.anthropic.com/settings/keys", NeedsKey = true,
                NetworkHint = "Ist der Rechner mit dem Internet verbunden (api.anthropic.com)?",
            },
            new OpenAiProvider
            {
                Id = "openai", Label = "GPT", Vendor = "OpenAI",
                Models = new[] { "gpt-5", "gpt-5-mini", "gpt-5-codex" }, DefaultModel = "gpt-5-mini",
                KeyHint = "sk-…", KeyUrl = "https://platform.openai.com/api-keys", NeedsKey = true, HasEffort = true,
                NetworkHint = "Ist der Rechner mit dem Internet verbunden (api.openai.com)?",
            },
            new CompatibleProvider
            {
                Id = "compatible", Label = "Eigener Server", Vendor = "OpenAI-kompatibel",
                Models = Array.Empty<string>(), DefaultModel = "", KeyHint = "optional", NeedsBaseUrl = true,
                DefaultBaseUrl = "http://localhost:11434/v1",
                NetworkHint = "Läuft der Server unter der eingetragenen Adresse?",
            },
        };

        private const int MaxTokens = 4096;
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

        private const string Job =
            "You help a beginner who writes C# scripts in the Coder. A script is top-level C# code (no class Program, " +
            "no Main) that already has: using System; using BelleVia; using BelleVia.Sketch; using static " +
            "BelleVia.Sketch.CanvasStatic. The user's question is the comment before the mark /*>>> HIER EINFÜGEN <<<*/ in the code.\n";
        private const string Full =
            "Reply with only the C# code to insert at the mark: no Markdown, no code fences, no repetition of the " +
            "code around it; short comments in the language of the question.\n";
        private const string Tutor =
            "You are a tutor: never write the solution or code that solves it. Reply with only a few short hints as " +
            "// comment lines, in the language of the question, that help the learner find the next step alone.\n";

        internal static AiProvider Provider(string id) => Providers.FirstOrDefault(p => p.Id == id) ?? Providers[0];

        /// <summary>The saved settings and key for the settings window; defaults for missing entries.</summary>
        public static AiDialogValues DialogValues()
        {
            var s = AiSettings.Load();
            var p = Provider(s.Provider);
            return new AiDialogValues
            {
                Provider = p.Id,
                Model = string.IsNullOrWhiteSpace(s.Model) ? p.DefaultModel : s.Model,
                Effort = s.Effort,
                Remember = s.Remember,
                BaseUrl = string.IsNullOrWhiteSpace(s.BaseUrl) ? p.DefaultBaseUrl : s.BaseUrl,
                Key = AiSettings.GetKey(p.Id),
                Mode = AiSettings.ParseMode(s.Mode) ?? "full",
            };
        }

        public static void ApplyDialogValues(AiDialogValues v)
        {
            var s = AiSettings.Load();
            s.Provider = v.Provider;
            s.Model = (v.Model ?? "").Trim();
            s.Effort = v.Effort;
            s.Remember = v.Remember;
            s.BaseUrl = (v.BaseUrl ?? "").Trim();
            s.Mode = v.Mode;
            AiSettings.Save(s);
            AiSettings.SetKey(v.Provider, (v.Key ?? "").Trim(), v.Remember);
        }

        /// <summary>A short request with the window's values, which are not saved.</summary>
        public static async Task<(bool ok, string message)> TestConnection(AiDialogValues v)
        {
            var p = Provider(v.Provider);
            var s = new AiSettingsData { Provider = p.Id, Model = v.Model ?? "", BaseUrl = v.BaseUrl ?? "", Effort = v.Effort };
            var r = await Send(p, s, (v.Key ?? "").Trim(), "Reply with OK.", "Test", 16, null, CancellationToken.None);
            return r.Error is null ? (true, $"Verbindung steht: {p.Label} ({p.Vendor}) antwortet.") : (false, r.Error);
        }

        /// <summary>
        /// Asks about the prompt comment. progress gets the text so far while it streams (null: no
        /// streaming). The answer's lines get the comment's indent.
        /// </summary>
        public static async Task<AiResult> Ask(AiPromptContext context, Action<string>? progress, CancellationToken cancel)
        {
            var mode = AiSettings.EffectiveMode;
            if (mode == "off") return new AiResult { Error = "Der KI-Assistent ist ausgeschaltet." };
            var s = AiSettings.Load();
            var p = Provider(s.Provider);
            var tutor = mode == "tutor";
            var system = Job + (tutor ? Tutor : Full) + "\nThe scripts' API:\n" + Reference.Instance.Summary();
            var user = "Code:\n" + context.Code + "\n\nQuestion: " + context.Prompt;
            var r = await Send(p, s, AiSettings.GetKey(p.Id), system, user, MaxTokens, progress, cancel);
            return new AiResult
            {
                Text = r.Text is null ? null : Indent(Unfence(r.Text), context.Indent ?? ""),
                Label = p.Label, Tutor = tutor, Truncated = r.Truncated, Error = r.Error, Cancelled = r.Cancelled,
            };
        }

        internal static async Task<(string? Text, bool Truncated, string? Error, bool Cancelled)> Send(AiProvider p,
            AiSettingsData s, string key, string system, string user, int maxTokens, Action<string>? progress, CancellationToken cancel)
        {
            if (p.NeedsKey && key.Length == 0)
                return (null, false, $"Bitte zuerst in den KI-Einstellungen einen API-Key für {p.Vendor} eintragen.", false);
            if (string.IsNullOrWhiteSpace(s.Model)) s.Model = p.DefaultModel;
            if (string.IsNullOrWhiteSpace(s.BaseUrl)) s.BaseUrl = p.DefaultBaseUrl;
            var stream = progress is not null;
            var (url, headers, body) = p.Build(s, key, system, user, maxTokens, s.Effort, stream);
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
                return (null, false, $"Keine Verbindung zu {p.Vendor}: „{url}“ ist keine http- oder https-Adresse. {p.NetworkHint}", false);
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, uri)
                    { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
                foreach (var (name, value) in headers) request.Headers.TryAddWithoutValidation(name, value);
                using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
                if (!response.IsSuccessStatusCode)
                {
                    var json = Parse(await response.Content.ReadAsStringAsync(cancel));
                    var status = p.Status((int)response.StatusCode, json!);
                    return (null, false, Message(p, status, (json is null ? null : p.Error(json)) ?? "HTTP " + status), false);
                }
                if (!stream)
                {
                    // A reply that is no JSON, or JSON of another shape, comes back as an error text.
                    try
                    {
                        if (Parse(await response.Content.ReadAsStringAsync(cancel)) is { } reply)
                        {
                            var (text, truncated) = p.Parse(reply);
                            return (text, truncated, null, false);
                        }
                    }
                    catch (Exception e) when (e is InvalidOperationException or NullReferenceException or ArgumentOutOfRangeException) { }
                    return (null, false, $"Die Antwort von {p.Vendor} ist nicht lesbar. {p.NetworkHint}", false);
                }
                var acc = new StreamState();
                using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancel));
                while (await reader.ReadLineAsync(cancel) is { } line)
                {
                    // Server-sent events: only the data lines count; the event names repeat their "type".
                    if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
                    var data = line[5..].Trim();
                    if (data == "[DONE]") break;
                    if (Parse(data) is not { } d) continue;
                    if (p.Error(d) is { } error) return (null, false, Message(p, p.Status(0, d), error), false);
                    p.OnStream(d, acc);
                    progress!(acc.Text);
                }
                var (all, cut) = p.Finish(acc);
                return (all, cut, null, false);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                return (null, false, null, true);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
            {
                return (null, false, $"Keine Verbindung zu {p.Vendor}: {e.Message} {p.NetworkHint}", false);
            }
        }

        private static JsonNode? Parse(string text)
        {
            try { return JsonNode.Parse(text); }
            catch (System.Text.Json.JsonException) { return null; }
        }

        private static string Message(AiProvider p, int status, string detail) => status switch
        {
            401 or 403 => $"{p.Vendor} hat den API-Key abgelehnt ({detail}).",
            402 => $"Beim Konto von {p.Vendor} ist kein Guthaben mehr ({detail}).",
            404 => $"Modell oder Adresse bei {p.Vendor} nicht gefunden ({detail}).",
            429 => $"Zu viele Anfragen an {p.Vendor}, bitte kurz warten ({detail}).",
            >= 500 => $"{p.Vendor} ist gerade gestört ({detail}).",
            _ => $"{p.Vendor}: {detail}",
        };

        /// <summary>Drops a Markdown code fence around the whole answer.</summary>
        private static string Unfence(string text)
        {
            var t = text.Trim();
            if (!t.StartsWith("```", StringComparison.Ordinal)) return t;
            var lines = t.Split('\n').Skip(1).ToList();
            if (lines.Count > 0 && lines[^1].Trim() == "```") lines.RemoveAt(lines.Count - 1);
            return string.Join("\n", lines).Trim();
        }

        private static string Indent(string text, string indent) =>
            string.Join("\n", text.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim().Length == 0 ? "" : indent + l));
    }
}
