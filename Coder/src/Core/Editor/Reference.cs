/*
 * Loads the editor's API reference from an embedded script resource, holding JS object literals,
 * into entries, classes, enums and category labels. Reference.Instance loads it on first access
 * and then keeps the result. Load finds the assignment to window.coderReference and lets JsLiteral
 * parse the value after '=' into nested dictionaries, lists, strings, doubles, booleans and nulls.
 * Fill then maps that tree onto the typed model, and Summary prints the entries as text grouped by
 * category. Any failure while loading leaves an empty Reference instead of throwing.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace Coder.Core.Editor;

/// <summary>
/// One entry of the API reference: a free type, free function, 'import'd namespace member,
/// keyword or term.
/// </summary>
public sealed class ReferenceEntry
{
    public string   Name        { get; init; }
    public string   Kind        { get; init; }
    public string   Category    { get; init; }
    public bool     Imported    { get; init; }
    public string[] Signatures  { get; init; } = Array.Empty<string>();
    public (string[] Names, string Description)[]? Params { get; init; }
    public string[]?  Returns     { get; init; }
    public string?    Description { get; init; }
}

/// <summary>
/// A class of the API reference: its constructor and members, plus 'IsStatic' for the
/// classes that have no instances.
/// </summary>
public sealed class ReferenceClass
{
    public string             Name     { get; init; }
    public bool               IsStatic { get; init; }
    public ReferenceEntry?    Ctor     { get; init; }
    public ReferenceEntry[]   Members  { get; init; } = Array.Empty<ReferenceEntry>();
}

/// <summary>
/// The API reference: entries, classes, enums and categories, read from the embedded
/// resource 'Coder.Resources.reference.g.js'.
/// </summary>
public sealed class Reference
{
    /// <summary>The online API reference.</summary>
    public const string Url = "https://docs.example/coder/reference/";

    private static Reference? _instance;
    /// <summary>
    /// Built on the first access and kept afterwards. A failed load is kept too, as an empty
    /// reference.
    /// </summary>
    public static Reference Instance => _instance ??= Load();

    /// <summary>
    /// Maps a category key to its display label, which Summary uses as the group heading.
    /// </summary>
    public Dictionary<string, string>                Categories { get; } = new();
    public List<ReferenceEntry>                      Entries    { get; } = new();
    public Dictionary<string, ReferenceClass>        Classes    { get; } = new();
    public Dictionary<string, string[]>              Enums      { get; } = new();

    private static Reference Load()
    {
        var r = new Reference();
        try
        {
            using var stream = typeof(Reference).Assembly
                .GetManifestResourceStream("Coder.Resources.reference.g.js");
            if (stream is null) return r;
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var js = reader.ReadToEnd();
            int i = js.IndexOf("window.coderReference", StringComparison.Ordinal);
            // The parse starts just after the first '=' that follows the marker. If the marker is
            // missing, IndexOf returns -1, and the exception this leads to is handled by the catch
            // below.
            i = js.IndexOf('=', i) + 1;
            // A root that isn't an object literal becomes null through 'as', and Fill then leaves
            // everything empty.
            r.Fill(new JsLiteral(js, i).ParseValue() as Dictionary<string, object?>);
        }
        catch (Exception) { /* missing/garbled reference → empty API surface */ }
        return r;
    }

    private void Fill(Dictionary<string, object?>? root)
    {
        if (root is null) return;
        if (root.TryGetValue("categories", out var c) && c is Dictionary<string, object?> cats)
            foreach (var (key, v) in cats) Categories[key] = v as string;
        if (root.TryGetValue("entries",    out var e) && e is List<object?> entries)
            Entries.AddRange(entries.OfType<Dictionary<string, object?>>().Select(Entry));
        if (root.TryGetValue("classes",    out var k) && k is Dictionary<string, object?> classes)
            foreach (var (name, v) in classes)
            {
                // Class values that aren't objects are skipped, and non-object members are dropped
                // by OfType.
                if (v is not Dictionary<string, object?> d) continue;
                Classes[name] = new ReferenceClass
                {
                    Name     = name,
                    IsStatic = d.TryGetValue("isStatic", out var s) && s is true,
                    Ctor     = d.TryGetValue("ctor", out var ct) && ct is Dictionary<string, object?> ctd ? Entry(ctd) : null,
                    Members  = d.TryGetValue("members", out var m) && m is List<object?> ms
                             ? ms.OfType<Dictionary<string, object?>>().Select(Entry).ToArray()
                             : Array.Empty<ReferenceEntry>(),
                };
            }
        // Each enum maps to the string items of its array. Non-string items are dropped.
        if (root.TryGetValue("enums",      out var f) && f is Dictionary<string, object?> enums)
            foreach (var (name, v) in enums)
                if (v is List<object?> names)
                    Enums[name] = names.OfType<string>().ToArray();
    }

    private static ReferenceEntry Entry(Dictionary<string, object?> d) => new()
    {
        Name        = Str(d, "name")!,
        Kind        = Str(d, "kind")!,
        Category    = Str(d, "category")!,
        Imported    = d.TryGetValue("imported", out var i) && i is true,
        Signatures  = Strings(d, "signatures") ?? Array.Empty<string>(),
        Params      = d.TryGetValue("params", out var p) && p is List<object?> ps
                    ? ps.OfType<List<object?>>().Where(x => x.Count >= 2)
                        .Select(x => ((x[0] as List<object?>)?.OfType<string>().ToArray() ?? Array.Empty<string>(), x[1] as string ?? ""))
                        .ToArray() : null,
        Returns     = Strings(d, "returns"),
        Description = Str(d, "description"),
    };

    private static string? Str(Dictionary<string, object?> d, string key) =>
        d.TryGetValue(key, out var v) ? v as string : null;

    private static string[]? Strings(Dictionary<string, object?> d, string key) =>
        d.TryGetValue(key, out var v) && v is List<object?> l ? l.OfType<string>().ToArray() : null;

    /// <summary>Everything as text, grouped by category.</summary>
    public string Summary()
    {
        var groups = new List<(string Name, List<string> Names)>();
        foreach (var e in Entries)
        {
            // The heading is the category's label when one is known. Otherwise it is the raw
            // category key, or "Misc" when there is no category.
            string name = e.Category != null && Categories.TryGetValue(e.Category, out var l)
                ? l : e.Category ?? "Misc";
            var g = groups.FirstOrDefault(g => g.Name == name);
            // A missing group comes back as the default tuple with null Names, which is why a new
            // group is added here. Groups keep the order in which their first entry appears.
            if (g.Names == null) groups.Add(g = (name, new List<string>()));
            // Each entry becomes one line, with its signatures joined as "abs(x) | abs(x, y)", or
            // just its name when it has no signatures.
            g.Names.Add(string.Join(" | ", e.Signatures.Length > 0 ? e.Signatures : new[] { e.Name }));
        }
        return string.Join("\n\n", groups.Select(g => "## " + g.Name + "\n" + string.Join("\n", g.Names)));
    }
}

/// <summary>
/// Recursive descent for the JS literals of reference.js: object/array literals, strings,
/// numbers, true/false/null/undefined. Nothing else belongs there — anything unexpected
/// throws instead of producing garbage.
/// </summary>
internal sealed class JsLiteral
{
    private readonly string _s;
    /// <summary>
    /// The shared read position. Each Parse method starts at the first char of its value and leaves
    /// _i just past it. Reading past the end throws IndexOutOfRangeException.
    /// </summary>
    private int _i;

    public JsLiteral(string s, int start) { _s = s; _i = start; }

    public object? ParseValue()
    {
        Skip();
        char c = _s[_i];
        if (c == '{') return ParseObject();
        if (c == '[') return ParseArray();
        if (c == '\'' || c == '"') return ParseString();
        // Every number starts with '-' or a digit, and every number is parsed as a double.
        if (c == '-' || char.IsDigit(c)) return ParseNumber();
        string word = ParseIdentifier();
        return word switch
        {
            "true" => true,
            "false" => false,
            "null" or "undefined" => null,
            _ => throw new FormatException($"Unexpected '{word}' at {_i}"),
        };
    }

    private Dictionary<string, object?> ParseObject()
    {
        var d = new Dictionary<string, object?>();
        _i++;
        while (true)
        {
            Skip();
            if (_s[_i] == '}') { _i++; return d; }
            string key = _s[_i] is '\'' or '"' ? ParseString() : ParseIdentifier();
            Skip();
            Expect(':');
            d[key] = ParseValue();
            Skip();
            // The comma is consumed if there is one, so a trailing comma before '}' is accepted.
            if (_s[_i] == ',') _i++;
        }
    }

    private List<object?> ParseArray()
    {
        var l = new List<object?>();
        _i++;
        while (true)
        {
            Skip();
            if (_s[_i] == ']') { _i++; return l; }
            l.Add(ParseValue());
            Skip();
            // As in ParseObject, a trailing comma before ']' is accepted.
            if (_s[_i] == ',') _i++;
        }
    }

    private string ParseString()
    {
        char q = _s[_i++];
        var sb = new StringBuilder();
        // Either quote char works, and the string ends only at the same char it opened with.
        while (_s[_i] != q)
        {
            char c = _s[_i++];
            if (c == '\\')
            {
                char e = _s[_i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        sb.Append((char)int.Parse(_s.Substring(_i, 4), NumberStyles.HexNumber));
                        _i += 4;
                        break;
                    // Any other escaped char is kept as is, so \' becomes ' and \\ becomes \.
                    default: sb.Append(e); break;
                }
            }
            else sb.Append(c);
        }
        _i++;
        return sb.ToString();
    }

    private double ParseNumber()
    {
        int start = _i;
        while (_i < _s.Length && (char.IsDigit(_s[_i]) || _s[_i] is '-' or '+' or '.' or 'e' or 'E')) _i++;
        return double.Parse(_s.AsSpan(start, _i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    private string ParseIdentifier()
    {
        int start = _i;
        while (_i < _s.Length && (char.IsLetterOrDigit(_s[_i]) || _s[_i] is '_' or '$')) _i++;
        // Throws when no identifier char is present, for example on a stray ')'.
        if (_i == start) throw new FormatException($"Unexpected '{_s[_i]}' at {_i}");
        return _s.Substring(start, _i - start);
    }

    private void Expect(char c)
    {
        if (_s[_i] != c) throw new FormatException($"Expected '{c}' at {_i}");
        _i++;
    }

    private void Skip()
    {
        while (_i < _s.Length)
        {
            if (char.IsWhiteSpace(_s[_i])) _i++;
            else if (_s[_i] == '/' && _i + 1 < _s.Length && _s[_i + 1] == '/')
            {
                int nl = _s.IndexOf('\n', _i);
                _i = nl < 0 ? _s.Length : nl + 1;
            }
            else if (_s[_i] == '/' && _i + 1 < _s.Length && _s[_i + 1] == '*')
            {
                int end = _s.IndexOf("*/", _i + 2, StringComparison.Ordinal);
                _i = end < 0 ? _s.Length : end + 2;
            }
            else return;
        }
    }
}
