/*
 * Turns the variables and call stack of a paused script into DebugInfo, DebugVariable and
 * DebugFrame trees for display. PauseInfo builds one top-level node per slot of the site and
 * copies each frame, using -1 as Start when a frame has no site. Node recurses through Children,
 * and every node in one pause draws from a single shared node budget. Format and TypeText produce
 * each node's value and type text, and TypeName turns reflection types into C#-style names.
 * Failures while reading values or children end up as text or partial lists and are not thrown.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Coder.Core.Debugging;

/// <summary>
/// One variable of a paused script: its slot name, the declared type (plus the runtime
/// type, for 'object'/'dynamic' and the like), a value representation, and children for
/// collections and objects.
/// </summary>
public sealed class DebugVariable
{
    public string         Name     { get; set; }
    public string         Type     { get; set; }
    public string         Value    { get; set; }
    public DebugVariable[]? Children { get; set; }
}

/// <summary>
/// A call stack entry: the callee being executed and the location in the calling code.
/// Start = -1 when the frame has no call site.
/// </summary>
public sealed class DebugFrame
{
    public string Name   { get; set; }
    public int    Start  { get; set; }
    public int    Length { get; set; }
    public int    Line   { get; set; }
}

/// <summary>A pause: the statement source area, the variables in scope, the call stack.</summary>
public sealed class DebugInfo
{
    public int            Start   { get; set; }
    public int            Length  { get; set; }
    public int            Line    { get; set; }
    public DebugVariable[] Variables { get; set; }
    public DebugFrame[]    Frames    { get; set; }
}

/// <summary>
/// Value representation for the debugger: turns the values of a paused script into text.
/// Collections and objects grow children, within limits on depth, children, nodes and
/// text length; a broken ToString in the script can't take the debugger down.
/// </summary>
internal static class DebugFormatter
{
    /// <summary>
    /// Deepest level that still gets children. With 4, top-level variables sit at level 0, and
    /// nodes at level 4 get no children.
    /// </summary>
    private const int    MaxLevel    = 4;
    private const int    MaxChildren = 100;
    /// <summary>
    /// Total nodes per pause, shared by all variables through the ref budget in Node.
    /// </summary>
    private const int    MaxNodes    = 1500;
    private const int    MaxText     = 500;

    /// <summary>
    /// Maps built-in types to their C# keywords, so TypeName(typeof(int)) gives "int" rather than
    /// "Int32".
    /// </summary>
    private static readonly Dictionary<Type, string> Keywords = new()
    {
        [typeof(int)] = "int", [typeof(double)] = "double", [typeof(string)] = "string",
        [typeof(bool)] = "bool", [typeof(char)] = "char", [typeof(long)] = "long",
        [typeof(float)] = "float", [typeof(decimal)] = "decimal", [typeof(byte)] = "byte",
        [typeof(sbyte)] = "sbyte", [typeof(short)] = "short", [typeof(ushort)] = "ushort",
        [typeof(uint)] = "uint", [typeof(ulong)] = "ulong", [typeof(object)] = "object",
    };

    /// <summary>From the site's slot values and the call stack.</summary>
    public static DebugInfo PauseInfo(DebugSite site, object?[]? values,
                                      IEnumerable<(string Method, DebugSite? Site)> frames)
    {
        var vars = new List<DebugVariable>();
        int budget = MaxNodes;
        for (int k = 0; k < site.Names.Length; k++)
        {
            // A missing values array, or one shorter than site.Names, leaves the extra slots null.
            // This assumes site.Types is at least as long as site.Names.
            object? v = values is not null && k < values.Length ? values[k] : null;
            // budget is passed by ref, so a large early variable can use up the nodes that later
            // variables would get. Each slot still gets its own node, but once the budget reaches
            // 0 those nodes get no children.
            vars.Add(Node(site.Names[k], site.Types[k], v, 0, ref budget));
        }
        return new DebugInfo
        {
            Start = site.Start, Length = site.Length, Line = site.Line,
            Variables = vars.ToArray(),
            Frames = frames.Select(f => new DebugFrame { Name = f.Method, Start = f.Site?.Start ?? -1, Length = f.Site?.Length ?? 0, Line = f.Site?.Line ?? 0 }).ToArray(),
        };
    }

    private static DebugVariable Node(string name, string? declaredType, object? value,
                                      int level, ref int budget)
    {
        // The budget is counted down before the children check, so it can go negative. Any node
        // reached at or below zero is still created, but with no children.
        budget--;
        var node = new DebugVariable { Name = name, Type = TypeText(declaredType, value), Value = Format(value) };
        // Children is called only when there is depth and budget left. An empty list leaves
        // Children null, not an empty array.
        if (level < MaxLevel && budget > 0 && Children(value) is { Count: > 0 } children)
        {
            var list = new List<DebugVariable>();
            foreach (var (childName, childType, childValue) in children)
            {
                // The budget is checked again for every child, so a wide object can stop partway
                // through its own children.
                if (budget <= 0) break;
                list.Add(Node(childName, childType, childValue, level + 1, ref budget));
            }
            node.Children = list.ToArray();
        }
        return node;
    }

    /// <summary>
    /// Declared type, plus the runtime type behind it in braces when the two differ.
    /// </summary>
    private static string TypeText(string? declared, object? value)
    {
        // When the value is null, only the declared type is known, and it may be empty.
        if (value is null) return declared ?? "";
        string runtime = TypeName(value.GetType());
        if (declared is null) return runtime;
        // TrimEnd('?') lets a declared "int?" holding a boxed int stay "int?". Declared "object"
        // holding a string gives "object {string}".
        return declared == runtime || declared.TrimEnd('?') == runtime ? declared : $"{declared} {{{runtime}}}";
    }

    // --- format --------------------------------------------------------------------------

    public static string Format(object? v)
    {
        try
        {
            switch (v)
            {
                // Case order matters here. Array comes before ICollection, so an int[3,4] shows as
                // "int[3, 4]" rather than "Count = 12".
                case null: return "null";
                case string s: return Quote(s, '"');
                case char c: return Quote(c.ToString(), '\'');
                case bool b: return b ? "true" : "false";
                case Enum e: return e.ToString();
                case Array a:
                    return $"{TypeName(a.GetType().GetElementType())}[{string.Join(", ", Enumerable.Range(0, a.Rank).Select(a.GetLength))}]";
                case Delegate d:
                    return "{" + MethodName(d.Method) + "}";
                // Primitive numbers and decimal are formatted with the invariant culture, so 1.5
                // always shows as "1.5".
                case IFormattable f when v.GetType().IsPrimitive || v is decimal:
                    return f.ToString(null, CultureInfo.InvariantCulture);
                // Types from script assemblies skip the Count summary, so their own ToString or
                // type name is shown instead.
                case ICollection coll when !IsScriptType(v.GetType()):
                    return $"Count = {coll.Count}";
            }
            var type = v.GetType();
            var toString = type.GetMethod("ToString", Type.EmptyTypes);
            // Only a ToString that the type itself overrides is called. The default ToString from
            // object or ValueType would just repeat the type name, so "{TypeName}" is shown
            // instead.
            if (toString is not null && toString.DeclaringType != typeof(object) && toString.DeclaringType != typeof(ValueType))
            {
                string text = (v is IFormattable fmt ? fmt.ToString(null, CultureInfo.InvariantCulture) : v.ToString()) ?? "null";
                return Shorten(text);
            }
            return $"{{{TypeName(type)}}}";
        }
        catch (Exception e) { return $"{{{e.GetType().Name}: {e.Message}}}"; }
    }

    // --- children ------------------------------------------------------------------------

    private static List<(string Name, string? Type, object? Value)>? Children(object? v)
    {
        // Strings, delegates, primitives, enums and decimals return null, so they have no
        // children.
        if (v is null || v is string || v is Delegate) return null;
        var type = v.GetType();
        if (type.IsPrimitive || type.IsEnum || v is decimal) return null;
        var list = new List<(string, string?, object?)>();
        try
        {
            switch (v)
            {
                case Array arr when arr.Rank == 1:
                    for (int i = 0; i < arr.Length && i < MaxChildren; i++)
                        list.Add(($"[{i}]", TypeName(type.GetElementType()), arr.GetValue(i)));
                    return list;
                case Array arr:
                    // multidimensional: indices from the flat position
                    int[] indices = new int[arr.Rank];
                    for (int i = 0; i < arr.Length && i < MaxChildren; i++)
                    {
                        int rest = i;
                        // Splits the flat index into row-major indices, last dimension first. For
                        // a 3×4 array and i = 5: 5 % 4 = 1 with 1 left over, then 1 % 3 = 1,
                        // giving "[1, 1]", which is element 5 in GetValue order.
                        for (int dim = arr.Rank - 1; dim >= 0; dim--) { indices[dim] = rest % arr.GetLength(dim); rest /= arr.GetLength(dim); }
                        list.Add(("[" + string.Join(", ", indices) + "]", TypeName(type.GetElementType()), arr.GetValue(indices)));
                    }
                    return list;
                case IDictionary dict when !IsScriptType(type):
                    foreach (DictionaryEntry de in dict)
                    {
                        if (list.Count >= MaxChildren) break;
                        // Keys are shown through Format, so a string key appears as ["a"]. The
                        // type is null, so TypeText falls back to the value's runtime type.
                        list.Add(("[" + Format(de.Key) + "]", null, de.Value));
                    }
                    return list;
                case IList ilist when !IsScriptType(type):
                    for (int i = 0; i < ilist.Count && i < MaxChildren; i++)
                        list.Add(($"[{i}]", ElementTypeName(type), ilist[i]));
                    return list;
                case ICollection coll when !IsScriptType(type):
                    int n = 0;
                    foreach (var item in coll)
                    {
                        if (n >= MaxChildren) break;
                        list.Add(($"[{n++}]", ElementTypeName(type), item));
                    }
                    return list;
            }
            // Objects from outside the script assemblies that aren't collections get no children.
            if (!IsScriptType(type)) return null;
            var hierarchy = new List<Type>();
            // Inserting at index 0 puts the base classes first, so inherited fields come before
            // the fields each subclass adds. The walk stops at the first base type that isn't a
            // script type.
            for (Type? t = type; t is not null && IsScriptType(t); t = t.BaseType) hierarchy.Insert(0, t);
            foreach (var t in hierarchy)
            foreach (var f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                string name = f.Name;
                if (name.StartsWith('<')) // compiler fields of the property syntax
                {
                    int end = name.IndexOf(">k__BackingField", StringComparison.Ordinal);
                    if (end < 0) continue;
                    // "<Count>k__BackingField" becomes "Count". Other generated fields whose names
                    // start with '<' are skipped.
                    name = name.Substring(1, end - 1);
                }
                list.Add((name, TypeName(f.FieldType), f.GetValue(v)));
            }
            return list;
        }
        catch (Exception) { return list; }
    }

    /// <summary>
    /// A type counts as a script type when its assembly name starts with "coder-script-".
    /// </summary>
    private static bool IsScriptType(Type t) => t.Assembly.GetName().Name?.StartsWith("coder-script-", StringComparison.Ordinal) == true;

    private static string? ElementTypeName(Type collection)
    {
        var args = collection.IsGenericType ? collection.GetGenericArguments() : Type.EmptyTypes;
        // Only collections with exactly one generic argument give an element type, as List<int>
        // gives "int". Any other collection gives null.
        return args.Length == 1 ? TypeName(args[0]) : null;
    }

    // --- naming --------------------------------------------------------------------------

    public static string TypeName(Type? t)
    {
        if (t is null) return "";
        if (Keywords.TryGetValue(t, out var kw)) return kw;
        // The rank becomes commas: a rank-2 int array gives "int[,]".
        if (t.IsArray) return TypeName(t.GetElementType()) + "[" + new string(',', t.GetArrayRank() - 1) + "]";
        var nullable = Nullable.GetUnderlyingType(t);
        if (nullable is not null) return TypeName(nullable) + "?";
        string name = t.Name;
        int bq = name.IndexOf('`');
        if (bq >= 0) name = name[..bq];
        if (t.IsGenericType)
        {
            var args = t.GetGenericArguments();
            // A nested type also lists its outer class's generic arguments, and these are dropped
            // here. The outer arguments still appear through the declaring-type prefix added
            // below.
            if (t.IsNested && t.DeclaringType!.IsGenericType) // drop the arguments of the generic outer class
                args = args.Skip(t.DeclaringType.GetGenericArguments().Length).ToArray();
            // ValueTuple`2 of int and string is shown as "(int, string)".
            if (name.StartsWith("ValueTuple", StringComparison.Ordinal))
                return "(" + string.Join(", ", args.Select(TypeName)) + ")";
            if (args.Length > 0) name += "<" + string.Join(", ", args.Select(TypeName)) + ">";
        }
        // Types nested in a class named "Submission#…" are shown without that outer prefix.
        if (t.IsNested && !t.DeclaringType!.Name.StartsWith("Submission#", StringComparison.Ordinal))
            name = TypeName(t.DeclaringType) + "." + name;
        return name;
    }

    private static string MethodName(MethodInfo m)
    {
        string name = m.Name;
        // Local function names take the form "<Main>g__Helper|0_0". Here gi is 5, the name starts
        // at 9 and '|' is at 15, so Substring(9, 6) gives "Helper". Any other name that starts
        // with '<' shows as "lambda".
        int gi = name.IndexOf(">g__", StringComparison.Ordinal);
        if (gi >= 0)
        {
            int ge = name.IndexOf('|', gi);
            return name.Substring(gi + 4, (ge < 0 ? name.Length : ge) - gi - 4);
        }
        return name.StartsWith('<') ? "lambda" : name;
    }

    private static string Quote(string s, char quote)
    {
        var sb = new StringBuilder(Math.Min(s.Length, MaxText) + 2);
        sb.Append(quote);
        // The text is cut to 500 chars before escaping, so escapes can make the output longer than
        // that. The ellipsis goes after the closing quote.
        var body = s.Length > MaxText ? s[..MaxText] : s;
        foreach (char c in body)
        {
            switch (c)
            {
                case '\\': sb.Append(@"\\"); break;
                case '\n': sb.Append(@"\n"); break;
                case '\r': sb.Append(@"\r"); break;
                case '\t': sb.Append(@"\t"); break;
                case '\0': sb.Append(@"\0"); break;
                // Only the quote character in use is escaped, so a '"' inside a char literal is
                // left as is.
                default: if (c == quote) sb.Append('\\'); sb.Append(c); break;
            }
        }
        sb.Append(quote);
        if (s.Length > MaxText) sb.Append('…');
        return sb.ToString();
    }

    /// <summary>
    /// Used for ToString output, which is not quoted: anything over 500 chars is cut and '…' is
    /// appended.
    /// </summary>
    private static string Shorten(string s) => s.Length > MaxText ? s[..MaxText] + "…" : s;
}
