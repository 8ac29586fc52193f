/*
 * Works out how far the AI assistant may act and keeps each user's assistant settings and provider
 * keys. LoadPolicy is meant to run once at startup: it reads the launch arguments and a JSON file
 * beside the program into static fields, and until it has run the cap is "off". EffectiveMode
 * takes the most restrictive of the site value, the argument and the user's saved Mode, ranked by
 * position in Modes. Settings are cached in memory and always handed out as copies. API keys set
 * during the session win over keys stored DPAPI-protected in a JSON file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Coder.Core.Ai;

/// <summary>
/// Stored as camelCase JSON; Mode is read through ParseMode, so "voll" counts as full and an
/// unknown value counts as "full" before the policy caps it.
/// </summary>
public sealed class AiSettingsData
{
    public bool Remember { get; set; }
    public bool Consent { get; set; }
    public string Provider { get; set; } = "anthropic";
    public string Model { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    public string Effort { get; set; } = "medium";

    /// <summary>Stufe des KI-Angebots: "full" (volle Bedienung), "tutor" (nur Hinweise) oder "off" (gar nicht).</summary>
    public string Mode { get; set; } = "full";
}

public static class AiSettings
{
    private const string ConfigFile = "coder-config.json";

    /// <summary>Der geparste Wert, oder null wenn's kein gültiger ist.</summary>
    public static string? ParseMode(string? value)
    {
        // Null becomes "", which matches nothing and yields null; " Hints " becomes "hints", maps
        // to "tutor" and is returned.
        string m = (value ?? "").Trim().ToLowerInvariant();
        string canon = Aliases.TryGetValue(m, out string? c) ? c : m;
        return Modes.Contains(canon) ? canon : null;
    }
    /// <summary>
    /// The order is the ranking: index 0 ("off") is the most restrictive, and Rank gives -1 for
    /// anything else.
    /// </summary>
    private static readonly string[] Modes = ["off", "tutor", "full"];
    private static readonly Dictionary<string, string> Aliases = new()
    { ["voll"] = "full", ["on"] = "full", ["hinweise"] = "tutor", ["hints"] = "tutor", ["aus"] = "off", ["none"] = "off" };

    private static int Rank(string? mode) => Array.IndexOf(Modes, mode);
    /// <summary>
    /// Nulls are skipped and the seed is "full", so an absent source imposes no limit;
    /// Lowest("tutor", null, "off") gives "off".
    /// </summary>
    private static string Lowest(params string?[] modes) => modes.Where(m => m != null).Aggregate("full", (a, b) => Rank(b) < Rank(a) ? b! : a);

    /// <summary>
    /// _site and _arg hold a parsed mode or null when that source is absent; a config-file problem
    /// overwrites an argument problem in _problem.
    /// </summary>
    private static string? _site, _arg, _problem;
    private static bool _policyLoaded;

    public static void LoadPolicy(string[]? args)
    {
        _policyLoaded = true;
        _problem = null; _arg = null; _site = null;
        // Only the last matching argument counts; both prefixes are matched case-insensitively.
        string? last = args?.Select(a => a.Trim())
            .LastOrDefault(a => a.StartsWith("--ai=", StringComparison.OrdinalIgnoreCase) || a.StartsWith("/ai:", StringComparison.OrdinalIgnoreCase));
        if (last != null)
        {
            // Strips the 5-character "--ai=" or the 4-character "/ai:", so "/ai:tutor" gives
            // "tutor".
            string v = last[(last.StartsWith("--")? 5:4)..];
            // An unknown argument value locks the assistant off rather than being ignored.
            _arg = ParseMode(v) ?? "off";
            if (ParseMode(v) is null) _problem = $"Unbekannter Wert --ai={v} beim Aufruf (erlaubt: full, tutor, off).";
        }
        string cfg = Path.Combine(AppContext.BaseDirectory, ConfigFile);
        if (File.Exists(cfg))
        {
            string? site = null;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(cfg));
                // A missing "ai" property means "full"; a non-string value or a non-object root
                // leaves site null, which becomes "off".
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    site = doc.RootElement.TryGetProperty("ai", out var v)
                        ? (v.ValueKind == JsonValueKind.String ? ParseMode(v.GetString()) : null)
                        : "full"; // kein Wert = keine Einschränkung
            }
            catch { site = null; }
            _site = site ?? "off"; // unlesbar/unbekannt = konservativ aus
            if (site is null) _problem = $"{ConfigFile} neben Coder.exe ist nicht lesbar oder enthält einen unbekannten Wert für \"ai\" (erlaubt: full, tutor, off).";
        }
    }

    /// <summary>
    /// Before LoadPolicy runs, both the cap and the effective mode are "off".
    /// </summary>
    private static string MaxMode() => _policyLoaded ? Lowest(_site, _arg) : "off";

    /// <summary>Die wirksame Stufe: "off", "tutor" oder "full".</summary>
    public static string EffectiveMode => Lowest(MaxMode(), ParseMode(Load().Mode) ?? "full");

    /// <summary>Die Sperre für die Statuszeile; By nennt, wer sie setzt ("server" oder "link"), null wenn keine greift.</summary>
    public static AiPolicy Policy
    {
        get
        {
            string max = MaxMode();
            // "server" wins whenever the site value equals the cap; with site "full" and argument
            // "tutor" the cap is "tutor" and By is "link".
            string? by = !_policyLoaded || max == "full" ? null : (_site == max ? "server" : "link");
            return new AiPolicy(EffectiveMode, max, by, _problem);
        }
    }

    // Dateien liegen in %AppData%\Coder (je Windows-Benutzer). Der API-Schlüssel wird per
    // DPAPI (CurrentUser) geschützt — er bleibt auf dieser Maschine nur für diesen Benutzer
    // lesbar. Ohne "Merken" lebt der Schlüssel nur im Arbeitsspeicher dieses Prozesses.
    private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Coder");
    private static string SettingsPath => Path.Combine(Folder, "ai-settings.json");
    private static string KeysPath => Path.Combine(Folder, "ai-keys.json");

    // In-Memory-Kopie: nicht bei jedem Lesen ein Plattenzugriff.
    private static AiSettingsData? _memory;

    public static AiSettingsData Load()
    {
        // Returns a copy so callers cannot change the cache.
        if (_memory != null) return Clone(_memory); // Kopie, damit Aufrufer den Cache nicht verändern — Save kopiert genauso.
        // A failed read leaves _memory null and the defaults are cached, so the file is not read
        // again in this process.
        try { if (File.Exists(SettingsPath)) _memory = JsonSerializer.Deserialize<AiSettingsData>(File.ReadAllText(SettingsPath), Json); }
        catch { /* fällt auf Standard zurück */ }
        _memory ??= new AiSettingsData();
        return Clone(_memory);
    }

    /// <summary>
    /// Deep copy through a JSON round trip with the same options.
    /// </summary>
    private static AiSettingsData Clone(AiSettingsData s) => JsonSerializer.Deserialize<AiSettingsData>(JsonSerializer.Serialize(s, Json), Json)!;

    /// <summary>Setzt den Cache und speichert auf der Platte; Schreibfehler werden übergangen.</summary>
    public static void Save(AiSettingsData s)
    {
        // The cache changes even when the write below fails.
        _memory = Clone(s);
        try { Directory.CreateDirectory(Folder); File.WriteAllText(SettingsPath, JsonSerializer.Serialize(s, Json)); } catch { }
    }

    /// <summary>
    /// A missing or unreadable file yields an empty map, which SetKey may then write back over the
    /// old file.
    /// </summary>
    private static Dictionary<string, string> LoadStoredKeys()
    {
        try
        {
            if (File.Exists(KeysPath))
                using (FileStream stream = File.OpenRead(KeysPath))
                    return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>();
        }
        catch { /* leerer Schlüsselspeicher */ }
        return new Dictionary<string, string>();
    }

    /// <summary>
    /// Held only in process memory and never written to disk.
    /// </summary>
    private static readonly Dictionary<string, string> _sessionKeys = new();

    /// <summary>Gespeicherter Schlüssel des Anbieters ("" wenn keiner). Sitzungsschlüssel gehen vor dem gemerkten.</summary>
    public static string GetKey(string provider)
    {
        // In der Sitzung gesetzte Schlüssel gewinnen.
        if (_sessionKeys.TryGetValue(provider, out string? live) && !string.IsNullOrEmpty(live)) return live;
        // Stored values are Base64 of a DPAPI blob; a bad blob or a blob from another user gives
        // "".
        if (LoadStoredKeys().TryGetValue(provider, out string? blob) && !string.IsNullOrEmpty(blob))
        {
            try
            {
                byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(blob), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch { /* paßt nicht (andere Benutzerin) */ }
        }
        return "";
    }

    /// <summary>remember=false: nur für die laufende Sitzung; ein gemerkter Schlüssel wird dann entfernt.</summary>
    public static void SetKey(string provider, string key, bool remember)
    {
        // The session copy is set even when remembering, so later GetKey calls skip decryption.
        _sessionKeys[provider] = key ?? "";
        var all = LoadStoredKeys();
        // An empty key or remember=false drops any stored key for this provider.
        if (!string.IsNullOrEmpty(key) && remember)
            all[provider] = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser));
        else all.Remove(provider);
        try
        {
            Directory.CreateDirectory(Folder);
            // The keys file is deleted once no provider has a stored key.
            if (all.Count > 0) File.WriteAllText(KeysPath, JsonSerializer.Serialize(all));
            else if (File.Exists(KeysPath)) File.Delete(KeysPath);
        }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Used for the settings file and Clone only; the keys file uses default options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
}

/// <summary>
/// Mode is the effective level, Max the cap from site and argument, By who set the cap, Problem a
/// message about a bad setting.
/// </summary>
public sealed record AiPolicy(string Mode, string Max, string? By, string? Problem);
