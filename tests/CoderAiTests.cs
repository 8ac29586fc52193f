// The Coder's AI assistant without WPF: the policy that caps it, and each provider's requests and
// replies through AiService against the AI routes of stubs/WebServices (run under stubs/run).
using Coder.Core.Ai;
using Coder.Core.Editor;
using Xunit;

/// <summary>
/// Each test first sets the provider with Use or reloads the policy, because AiService and
/// AiSettings keep a single current provider, key and policy for the whole process.
/// </summary>
public class CoderAiTests
{
    // Settings and keys go to a folder of this run, not the user's.
    static CoderAiTests() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("coder-ai").FullName);

    /// <summary>
    /// Base address of the local web services; the compatible rows of Providers append /v1 or
    /// /v1/responses to it.
    /// </summary>
    static readonly string Web = Environment.GetEnvironmentVariable("STUBS_WEB");
    /// <summary>
    /// Reads the key file again on each call and returns the given line, which Providers pairs with
    /// a provider: 0 anthropic, 1 openai, 2 compatible.
    /// </summary>
    static string Key(int line) =>
        File.ReadAllLines(Path.Combine(Environment.GetEnvironmentVariable("STUBS_DATA"), "ai-keys.txt"))[line];

    /// <summary>
    /// The four spaces of Indent end up in front of the final answer text but not in the streamed
    /// progress text.
    /// </summary>
    static readonly AiPromptContext Context = new() { Prompt = "Zeichne zehn Kreise", Code = "x();", Indent = "    " };

    /// <summary>
    /// An empty Model leaves the provider's default in place (openai shows gpt-5-mini). Reloading
    /// the policy with no arguments lets the mode just saved take effect.
    /// </summary>
    static void Use(string id, string baseUrl, string key, string mode = "full")
    {
        AiService.ApplyDialogValues(new AiDialogValues { Provider = id, Model = "", Effort = "low", BaseUrl = baseUrl, Key = key, Mode = mode });
        AiSettings.LoadPolicy(null);
    }

    [Fact]
    public void PolicyTakesTheStrictestOfArgumentConfigFileAndSavedMode()
    {
        // The policy reads this file from the folder of the running assembly, and its messages
        // call that folder the one beside Coder.exe.
        var config = Path.Combine(AppContext.BaseDirectory, "coder-config.json");
        try
        {
            AiSettings.Save(new AiSettingsData());
            // The second argument is matched regardless of prefix, case and spaces, and reads as
            // tutor, which is stricter than full; By is link when a call argument sets the cap.
            AiSettings.LoadPolicy(new[] { "--ai=full", "/AI: Hints " });
            Assert.Equal(new AiPolicy("tutor", "tutor", "link", null), AiSettings.Policy);
            // The German "aus" in the config file means off, which beats the tutor argument; By
            // becomes server.
            File.WriteAllText(config, "{\"ai\": \"aus\"}");
            AiSettings.LoadPolicy(new[] { "--ai=tutor" });
            Assert.Equal(new AiPolicy("off", "off", "server", null), AiSettings.Policy);
            // A value that is not a string makes the file unreadable, so the policy falls to off
            // from server and Problem carries the reason.
            File.WriteAllText(config, "{\"ai\": 1}");
            AiSettings.LoadPolicy(new[] { "--ai=maybe" });
            Assert.Equal(("off", "server"), (AiSettings.Policy.Max, AiSettings.Policy.By));
            Assert.StartsWith("coder-config.json neben Coder.exe ist nicht lesbar", AiSettings.Policy.Problem);
            // An empty object sets no cap, so the unknown argument decides: off from link, with
            // the allowed values in Problem.
            File.WriteAllText(config, "{}");
            AiSettings.LoadPolicy(new[] { "--ai=maybe" });
            Assert.Equal(new AiPolicy("off", "off", "link", "Unbekannter Wert --ai=maybe beim Aufruf (erlaubt: full, tutor, off)."), AiSettings.Policy);
            File.Delete(config);
            // A saved German mode caps at tutor with By null, since neither an argument nor the
            // file set the cap.
            AiSettings.Save(new AiSettingsData { Mode = "Hinweise" });
            AiSettings.LoadPolicy(null);
            Assert.Equal(new AiPolicy("tutor", "full", null, null), AiSettings.Policy);
        }
        finally { File.Delete(config); }
    }

    /// <summary>
    /// Rows are id, path appended to Web (null leaves BaseUrl empty for the provider's own address)
    /// and key line.
    /// </summary>
    public static TheoryData<string, string, int> Providers => new()
    {
        { "anthropic", null, 0 }, { "openai", null, 1 }, { "compatible", "/v1", 2 }, { "compatible", "/v1/responses", 2 },
    };

    [Theory, MemberData(nameof(Providers))]
    public async Task ProviderAnswersStreamedPlainAndTruncatedAndRejectsAWrongKey(string id, string path, int keyLine)
    {
        var baseUrl = path is null ? "" : Web + path;
        Use(id, baseUrl, Key(keyLine));
        var progress = new List<string>();
        // The progress callback gets the growing text more than three times; only the returned
        // Text carries the Indent.
        var answer = await AiService.Ask(Context, progress.Add, CancellationToken.None);
        Assert.Null(answer.Error);
        Assert.Equal("    // Code: x(); Question: Zeichne zehn Kreise", answer.Text);
        Assert.False(answer.Truncated);
        Assert.Equal("// Code: x(); Question: Zeichne zehn Kreise", progress[^1]);
        Assert.True(progress.Count > 3);

        var provider = AiService.Providers.Single(p => p.Id == id);
        var settings = new AiSettingsData { Model = "m", BaseUrl = baseUrl };
        // Limit 3 on "eins zwei drei" cuts the reply to "// eins zwei", and the second item
        // reports the cut. A null callback (plain request) and a callback (streamed) must give the
        // same tuple.
        Assert.Equal(("// eins zwei", true, null, false),
            await AiService.Send(provider, settings, Key(keyLine), "system", "eins zwei drei", 3, null, CancellationToken.None));
        Assert.Equal(("// eins zwei", true, null, false),
            await AiService.Send(provider, settings, Key(keyLine), "system", "eins zwei drei", 3, _ => { }, CancellationToken.None));

        // The rejection message starts with the provider's Vendor, so every row checks its own
        // vendor name.
        var (ok, message) = await AiService.TestConnection(new AiDialogValues { Provider = id, BaseUrl = baseUrl, Key = "wrong" });
        Assert.False(ok);
        Assert.StartsWith(provider.Vendor + " hat den API-Key abgelehnt (", message);
    }

    [Fact]
    public async Task AskFollowsThePolicyAndReportsCancelMissingKeysAndNetworkErrors()
    {
        Use("openai", "", "");
        Assert.Equal("gpt-5-mini", AiService.DialogValues().Model);
        // With no key the request stops before any network use, and the message names the vendor.
        Assert.Equal("Bitte zuerst in den KI-Einstellungen einen API-Key für OpenAI eintragen.",
            (await AiService.Ask(Context, null, CancellationToken.None)).Error);

        Use("anthropic", "", Key(0));
        // Called after Use, so this argument overrides the policy Use just loaded.
        AiSettings.LoadPolicy(new[] { "--ai=off" });
        Assert.Equal("Der KI-Assistent ist ausgeschaltet.", (await AiService.Ask(Context, null, CancellationToken.None)).Error);
        AiSettings.LoadPolicy(new[] { "--ai=tutor" });
        var tutor = await AiService.Ask(Context, null, CancellationToken.None);
        Assert.True(tutor.Tutor);
        Assert.Equal("Claude", tutor.Label);
        Assert.Null(tutor.Error);
        // A token cancelled from the start still yields an answer, marked Cancelled, rather than
        // an exception.
        Assert.True((await AiService.Ask(Context, _ => { }, new CancellationToken(true))).Cancelled);

        // The connection to this address fails, and the message wraps the error between the vendor
        // name and a hint about the server address.
        var (ok, message) = await AiService.TestConnection(new AiDialogValues { Provider = "compatible", BaseUrl = "http://127.0.0.1:9/v1" });
        Assert.False(ok);
        Assert.StartsWith("Keine Verbindung zu OpenAI-kompatibel: ", message);
        Assert.EndsWith(" Läuft der Server unter der eingetragenen Adresse?", message);
        (ok, message) = await AiService.TestConnection(new AiDialogValues { Provider = "compatible", BaseUrl = "localhost:11434/v1" });
        Assert.False(ok);
        Assert.Equal("Keine Verbindung zu OpenAI-kompatibel: „localhost:11434/v1/chat/completions“ ist keine http- oder https-Adresse. " +
            "Läuft der Server unter der eingetragenen Adresse?", message);
    }
}
