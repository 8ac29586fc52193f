// The Coder's core without WPF: scripts compiled and run by Interpreter, the debugger's
// instrumentation and value text, the IntelliSense reference and NuGet packages.
using BelleVia.Sketch;
using Coder.Core.Debugging;
using Coder.Core.Editor;
using Coder.Core.Programming;
using Xunit;

// Console.Out and ScriptDebug are process-wide, so these run in the serial collection.
[Collection("ScriptDebug")]
public class CoderScriptTests
{
    // Every script imports the KeyCodes alias of WPF's Key, and an exported one names WPF's
    // Application. This host has no WPF, so the compiler gets WPF's reference assemblies from the
    // NuGet cache (restored there when Sketch was built).
    static CoderScriptTests()
    {
        // NUGET_PACKAGES overrides the default cache under the user profile, as in the dotnet
        // tools.
        var cache = Environment.GetEnvironmentVariable("NUGET_PACKAGES") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");
        // Interpreter.Runtime is shared by every build in the process, so these references are
        // added once here; CoderExportTests runs this constructor too. Max picks one path when the
        // cache holds several versions.
        foreach (var name in new[] { "WindowsBase.dll", "PresentationFramework.dll", "PresentationCore.dll" })
            Interpreter.Runtime.Add(Microsoft.CodeAnalysis.MetadataReference.CreateFromFile(Directory
                .GetFiles(Path.Combine(cache, "microsoft.windowsdesktop.app.ref"), name, SearchOption.AllDirectories).Max()));
    }

    // Runs the script as Interpreter.Run does, with ScriptDebug driven by the given host (the
    // Coder's DebugHost needs a WPF dispatcher) and Console.Out captured.
    static async Task<(string Output, DebugInstrumenter.Result Build)> Run(string code, IScriptDebugHost host = null,
        Func<string, bool> confirm = null, params int[] breakLines)
    {
        // Console.Out is swapped for the whole build and run so that both compile errors and
        // script output are captured; the finally restores it and clears the host for the next
        // test.
        var output = new StringWriter();
        var old = Console.Out;
        Console.SetOut(output);
        try
        {
            // Build returns null on compile errors; the default confirm declines every package it
            // is asked about.
            var build = await Interpreter.Build(code, confirm ?? (_ => false));
            if (build != null)
            {
                var bits = build.Sites.Select(s => breakLines.Contains(LineOf(code, s.Start))).ToArray();
                // The recording Host needs the build to turn site and method indexes into text.
                if (host is Host h) h.Build = build;
                ScriptDebug.Host = host;
                ScriptDebug.SetBreakpoints(bits);
                // Mode 1 pauses only at breakpoints (2 would step at every site, as
                // ScriptDebugTests shows).
                ScriptDebug.Begin(0, 1);
                await Interpreter.Execute(build.Image);
            }
            return (output.ToString(), build);
        }
        finally { Console.SetOut(old); ScriptDebug.Host = null; }
    }

    static int LineOf(string code, int offset) => code[..offset].Count(c => c == '\n') + 1;

    [Fact]
    public async Task ScriptPrintsAndReportsItsRuntimeError()
    {
        // x is 2 and the array has length 1, so a[x] throws after the first line is printed; the
        // error is printed as "Type: message" and the run is over afterwards.
        var (output, _) = await Run("var x = 2;\nConsole.WriteLine($\"{Math.Max(x, 5)} {nameof(Circle)}\");\nvar a = new int[1];\na[x] = 1;");
        Assert.Equal("5 Circle\nIndexOutOfRangeException: Index was outside the bounds of the array.\n", output.Replace("\r", ""));
        Assert.False(Interpreter.IsRunning);
        // Loops on a constant true end only by return or break, for the compiler too.
        (output, _) = await Run("int Read()\n{\n    while (true)\n        if (int.TryParse(\"7\", out var n)) return n;\n}\n" +
            "int Count() { for (;;) return 3; }\nint Once() { do return 1; while (true); }\nConsole.WriteLine(Read() + Count() + Once());");
        // 7 + 3 + 1 from Read, Count and Once.
        Assert.Equal("11\n", output.Replace("\r", ""));
    }

    [Fact]
    public async Task CompileErrorsNameTheUsersLinesAfterAnUnknownUsingWasDeclined()
    {
        string asked = null;
        var (output, build) = await Run("using Ardalis.SmartEnum;\nint ok = 1;\nint bad = \"x\";", confirm: t => { asked = t; return false; });
        Assert.Null(build);
        Assert.Contains("nuget.org has a package with this name: Ardalis.SmartEnum 2.1.0", asked);
        // Either part of the unknown name may be the one the compiler reports.
        Assert.Matches("Line 1: The type or namespace name '(Ardalis|SmartEnum)' ", output);
        Assert.Contains("Line 3: Cannot implicitly convert type 'string' to 'int' (CS0029)", output);
    }

    [Fact]
    public async Task AcceptedPackageMakesTheUsingResolveAndTheScriptRun()
    {
        // Accepting prints the using with the dotnet command it maps to, then "added", then the
        // script's own output.
        var (output, _) = await Run("using Ardalis.GuardClauses;\nConsole.WriteLine(Guard.Against.NullOrEmpty(\"abc\", \"p\"));", confirm: _ => true);
        Assert.Contains("using Ardalis.GuardClauses; → dotnet add package Ardalis.GuardClauses\n", output.Replace("\r", ""));
        Assert.EndsWith("added\nabc\n", output.Replace("\r", ""));
    }

    /// <summary>
    /// Turns each pause into the DebugInfo the editor would show, using the build to name methods
    /// and sites.
    /// </summary>
    sealed class Host : IScriptDebugHost
    {
        public readonly List<DebugInfo> Pauses = new();
        public DebugInstrumenter.Result Build;
        public int Pause(int site, object[] values)
        {
            // Method below 0 is the top-level code; Site below 0 has no site to show.
            var frames = ScriptDebug.Frames().Select(f => (f.Method < 0 ? "(top-level code)" : Build.Methods[f.Method],
                f.Site >= 0 ? Build.Sites[f.Site] : null));
            Pauses.Add(DebugFormatter.PauseInfo(Build.Sites[site], values, frames));
            // The second pause asks to stop, as the Stop button does.
            if (Pauses.Count == 2) ScriptDebug.RequestStop();
            // 1 continues to the next breakpoint; the stop request made above takes effect when
            // the pause returns.
            return 1;
        }
        /// <summary>
        /// Poll has nothing to do here, so stops come only from Pause.
        /// </summary>
        public void Poll() { }
    }

    [Fact]
    public async Task BreakpointPausesWithVariablesAndFramesThenStopEndsTheScript()
    {
        const string code = "int Twice(int n)\n{\n    var r = n * 2;\n    return r;\n}\nvar total = 0;\n" +
                            "for (var i = 0; i < 3; i++)\n    total += Twice(i);\nConsole.WriteLine(total);";
        var host = new Host();
        var (output, _) = await Run(code, host, null, 4);
        Assert.Equal("The script was stopped.\n", output.Replace("\r", ""));
        Assert.Equal(2, host.Pauses.Count);
        var second = host.Pauses[1];
        Assert.Equal("return r;", code.Substring(second.Start, second.Length));
        Assert.Equal(new[] { "n = 1 (int)", "r = 2 (int)", "total = 0 (int)" },
            second.Variables.Select(v => $"{v.Name} = {v.Value} ({v.Type})"));
        Assert.Equal(new[] { "Twice()", "(top-level code)" }, second.Frames.Select(f => f.Name));
        Assert.Equal("total += Twice(i);", code.Substring(second.Frames[1].Start, second.Frames[1].Length));
    }

    [Fact]
    public void FormatterShowsValuesTypesAndChildren()
    {
        // Strings and chars are quoted and escaped, a multi-dimensional array shows its lengths, a
        // list its Count, and a ToString that throws gives {ExceptionType: message}.
        Assert.Equal("\"a\\\"b\\n\"", DebugFormatter.Format("a\"b\n"));
        Assert.Equal("'\\''", DebugFormatter.Format('\''));
        Assert.Equal("1.5", DebugFormatter.Format(1.5));
        Assert.Equal("int[2, 3]", DebugFormatter.Format(new int[2, 3]));
        Assert.Equal("Count = 2", DebugFormatter.Format(new List<int> { 4, 5 }));
        Assert.Equal("{Thrower: no}", DebugFormatter.Format(new Thrower()).Replace("InvalidOperationException", "Thrower"));
        Assert.Equal("(int, string)?[][]", DebugFormatter.TypeName(typeof((int, string)?[][])));
        // Types holds the declared types; an object variable shows its runtime type in braces
        // after the declared one.
        var site = new DebugSite { Names = new[] { "o", "d", "m" }, Types = new[] { "object", "Dictionary<string, int>", "int[,]" } };
        var info = DebugFormatter.PauseInfo(site, new object[] { new List<int> { 7 }, new Dictionary<string, int> { ["k"] = 1 }, new int[2, 2] },
            Array.Empty<(string, DebugSite)>());
        Assert.Equal("object {List<int>}", info.Variables[0].Type);
        Assert.Equal("[0] = 7 (int)", Child(info.Variables[0], 0));
        Assert.Equal("[\"k\"] = 1 (int)", Child(info.Variables[1], 0));
        // Children of a 2×2 array go row by row, [0, 0], [0, 1], [1, 0], so index 2 is [1, 0].
        Assert.Equal("[1, 0] = 0 (int)", Child(info.Variables[2], 2));
    }

    static string Child(DebugVariable v, int i) => $"{v.Children[i].Name} = {v.Children[i].Value} ({v.Children[i].Type})";

    sealed class Thrower { public override string ToString() => throw new InvalidOperationException("no"); }
}

/// <summary>
/// Reads the script API reference built into the assembly, as IntelliSense does, and its text
/// summary.
/// </summary>
public class CoderReferenceTests
{
    [Fact]
    public void EmbeddedReferenceDescribesTheScriptsApi()
    {
        var r = Reference.Instance;
        var circle = r.Entries.Single(e => e.Name == "Circle");
        Assert.Equal("function", circle.Kind);
        Assert.Equal("2D shapes", r.Categories[circle.Category]);
        Assert.False(r.Classes["CanvasElement"].IsStatic);
        Assert.True(r.Classes["Web"].IsStatic);
        // Fill has five overloads, each kept as its own signature.
        Assert.Contains(r.Classes["CanvasElement"].Members, m => m.Name == "Fill" && m.Signatures.Length == 5);
        Assert.Equal(new[] { "None", "Left", "Right", "Middle" }, r.Enums["MouseButtons"]);
        Assert.Contains("Escape", r.Enums["KeyCodes"]);
        // The summary has a "## " heading per category with a blank line between categories, and
        // the overloads of one member are joined on one line with " | ".
        var summary = r.Summary();
        Assert.StartsWith("## Canvas, loop and input\nAction Draw\n", summary);
        Assert.Contains("\n\n## 2D shapes\n", summary);
        Assert.Contains("\nFrameRate(double frameRate) | double FrameRate()\n", summary);
    }

    [Fact]
    public void JsLiteralReadsLiteralsAndRejectsAnythingElse()
    {
        var value = (Dictionary<string, object>)new JsLiteral("x = /* c */ { a: [1, -2.5e1, true, null,], 'b': \"q\\u0041\\n\" } // end", 4).ParseValue();
        Assert.Equal(new object[] { 1.0, -25.0, true, null }, (List<object>)value["a"]);
        Assert.Equal("qA\n", value["b"]);
        Assert.Contains("Unexpected 'foo'", Assert.Throws<FormatException>(() => new JsLiteral("[foo]", 0).ParseValue()).Message);
        Assert.Contains("Expected ':'", Assert.Throws<FormatException>(() => new JsLiteral("{a 1}", 0).ParseValue()).Message);
        Assert.Contains("Unexpected ')'", Assert.Throws<FormatException>(() => new JsLiteral("{a: )", 0).ParseValue()).Message);
        // Input that ends early runs off the text and throws IndexOutOfRangeException, not
        // FormatException.
        Assert.Throws<IndexOutOfRangeException>(() => new JsLiteral("[1, 2", 0).ParseValue());
    }
}

/// <summary>
/// Packages.References feeds the Interpreter's builds and Execute prints to Console.Out, so this
/// class runs in the serial collection too.
/// </summary>
[Collection("ScriptDebug")]
public class CoderPackageTests
{
    [Fact]
    public void VersionsAreChosenInNuGetOrder()
    {
        // Versions compare number by number: 1.10.0 beats 1.2.10, and beta.10 beats beta.9. No
        // range takes the highest stable version, a floating one the highest match, a bracket or
        // bare minimum the lowest version it allows, and none matching gives null.
        var versions = new[] { "1.0.0", "1.2.0", "1.2.10", "1.2.9", "2.0.0-beta.9", "2.0.0-beta.10", "1.10.0" };
        Assert.Equal("1.10.0", Packages.Choose(versions, null, false));
        Assert.Equal("2.0.0-beta.10", Packages.Choose(versions, "*", true));
        Assert.Equal("1.2.10", Packages.Choose(versions, "1.2.*", false));
        Assert.Equal("1.2.0", Packages.Choose(versions, "[1.1,2.0)", false));
        Assert.Equal("1.0.0", Packages.Choose(versions, "1.0", false));
        Assert.Null(Packages.Choose(versions, "3.0", false));
        // Rank orders target frameworks: windows-specific above plain, net8.0 above netcoreapp3.1
        // above netstandard2.1, and -1 for ones that cannot be used.
        Assert.True(Packages.Rank("net10.0-windows") > Packages.Rank("net10.0"));
        Assert.True(Packages.Rank("net8.0") > Packages.Rank("netcoreapp3.1"));
        Assert.True(Packages.Rank("netcoreapp3.1") > Packages.Rank("netstandard2.1"));
        Assert.Equal(-1, Packages.Rank("net48"));
        Assert.Equal(-1, Packages.Rank("netstandard2.0-windows"));
    }

    [Fact]
    public async Task RealPackageIsAddedAndRemovedAndAFailedCommandIsUndone()
    {
        var output = new StringWriter();
        var old = Console.Out;
        Console.SetOut(output);
        try
        {
            // The commands run in order, and one that fails only adds its line to Errors while the
            // other still adds its package.
            var added = await Packages.Execute(new[]
                { "dotnet add package Ardalis.SmartEnum --version 2.*", "dotnet add package No.Such.Package.Coder.Test" });
            Assert.Contains(("Ardalis.SmartEnum", "2.1.0"), added.Packages);
            Assert.Equal("error: Package 'No.Such.Package.Coder.Test' was not found on nuget.org.", Assert.Single(added.Errors));
            Assert.Contains(Packages.References, r => r.Display.EndsWith("Ardalis.SmartEnum.dll"));
            var removed = await Packages.Execute(new[] { "dotnet remove package Ardalis.SmartEnum" });
            Assert.DoesNotContain(("Ardalis.SmartEnum", "2.1.0"), removed.Packages);
            Assert.DoesNotContain(Packages.References, r => r.Display.EndsWith("Ardalis.SmartEnum.dll"));
            Assert.Contains("  Ardalis.SmartEnum removed", output.ToString());

            // A package with nothing under lib/ that is not cached yet is added; a cached one whose
            // .nuspec is cut short is an error of its command.
            var analyzers = Path.Combine(Packages.CacheFolder, "xunit.analyzers");
            // The cache entry is deleted first so that version 1.0.0 must be fetched, while 0.7.0
            // is found cached with a nuspec that ends after its opening tags.
            if (Directory.Exists(analyzers)) Directory.Delete(analyzers, true);
            Directory.CreateDirectory(Path.Combine(analyzers, "0.7.0"));
            using (var zip = System.IO.Compression.ZipFile.Open(Path.Combine(analyzers, "0.7.0", "xunit.analyzers.0.7.0.nupkg"),
                System.IO.Compression.ZipArchiveMode.Create))
            using (var nuspec = new StreamWriter(zip.CreateEntry("xunit.analyzers.nuspec").Open())) nuspec.Write("<package><metadata>");
            var other = await Packages.Execute(new[]
                { "dotnet add package xunit.analyzers --version 1.0.0", "dotnet add package xunit.analyzers --version 0.7.0" });
            Assert.Contains(("xunit.analyzers", "1.0.0"), other.Packages);
            Assert.StartsWith("error: Unexpected end of file", Assert.Single(other.Errors));
            // Removes the package again so that later runs start without it.
            await Packages.Execute(new[] { "dotnet remove package xunit.analyzers" });
        }
        finally { Console.SetOut(old); }
    }
}
