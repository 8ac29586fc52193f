using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelleVia.Sketch;
using Coder.Core.Debugging;

namespace Coder.Core.Programming;

/// <summary>
/// Runs the editor's code as a C# script: compiled behind a using prefix against the runtime,
/// BelleVia, Sketch and the added packages, instrumented for the debugger, and started on the
/// calling (UI) thread. Errors are printed to the console, never thrown.
/// </summary>
public static class Interpreter
{
    /// <summary>
    /// The usings every script gets. One line, so the user's line n is line n of the script.
    /// </summary>
    internal const string Prefix = "using System; using BelleVia; using BelleVia.Sketch; " +
        "using static BelleVia.Sketch.CanvasStatic; using KeyCodes = System.Windows.Input.Key;\n";

    private static int _count;
    private static List<MetadataReference>? _runtime;

    /// <summary>True while the script's top-level code runs.</summary>
    public static bool IsRunning { get; private set; }

    /// <summary>
    /// Compiles, instruments and runs the code. Mode 0 runs, 1 debugs to the breakpoints, 2 pauses
    /// at the first statement. confirm is asked before a package is downloaded for a using.
    /// Returns false when the code did not compile.
    /// </summary>
    public static async Task<bool> Run(string code, int mode, Func<string, bool> confirm)
    {
        var build = await Build(code, confirm);
        if (build is null) return false;
        DebugHost.Instance.Begin(code, build, mode);
        await Execute(build.Image);
        return true;
    }

    /// <summary>Ends the running script at its next statement (or paused: at once).</summary>
    public static void Stop() => DebugHost.Instance.Stop();

    internal static async Task<DebugInstrumenter.Result?> Build(string code, Func<string, bool> confirm)
    {
        var compilation = await Compile(code, confirm);
        if (compilation is null) return null;
        try
        {
            return DebugInstrumenter.Build(compilation, compilation.SyntaxTrees[0], Prefix.Length,
                DebugHost.Instance.NextSite, DebugHost.Instance.NextMethod);
        }
        catch (InvalidOperationException e)
        {
            System.Console.WriteLine(e.Message);
            return null;
        }
    }

    /// <summary>
    /// The script compilation, or null after printing its errors with the user's line numbers. A
    /// using that does not resolve is first offered to Packages.TryAddForNamespace.
    /// </summary>
    internal static async Task<CSharpCompilation?> Compile(string code, Func<string, bool> confirm)
    {
        var name = "coder-script-" + ++_count;
        var compilation = Create(name, code);
        foreach (var directive in Unresolved(compilation))
        {
            // "using A.B.C;" asks for A.B.C, then A.B, then A.
            var parts = directive.NamespaceOrType.ToString().Split('.');
            var candidates = Enumerable.Range(0, parts.Length)
                .Select(n => string.Join(".", parts.Take(parts.Length - n))).ToList();
            var start = directive.SpanStart;
            // A package added for an earlier using may serve this one too.
            if (Unresolved(compilation).All(u => u.SpanStart != start)) continue;
            try
            {
                if (await Packages.TryAddForNamespace(directive.ToString(), candidates,
                        () => Unresolved(Create(name, code)).All(u => u.SpanStart != start), confirm))
                    compilation = Create(name, code);
            }
            catch (Exception e) when (Packages.IsNetworkError(e))
            {
                System.Console.WriteLine("nuget.org is not reachable (" + e.Message + ")");
            }
        }
        var errors = compilation.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error).ToList();
        foreach (var error in errors)
            System.Console.WriteLine($"Line {error.Location.GetLineSpan().StartLinePosition.Line}: {error.GetMessage()} ({error.Id})");
        return errors.Count == 0 ? compilation : null;
    }

    private static CSharpCompilation Create(string name, string code)
    {
        var tree = CSharpSyntaxTree.ParseText(Prefix + code,
            new CSharpParseOptions(LanguageVersion.Latest, kind: SourceCodeKind.Script));
        return CSharpCompilation.CreateScriptCompilation(name, tree, Runtime.Concat(Packages.References),
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, scriptClassName: "Submission#0"));
    }

    /// <summary>The user's using directives that name no known namespace or type.</summary>
    private static List<UsingDirectiveSyntax> Unresolved(CSharpCompilation compilation)
    {
        var root = compilation.SyntaxTrees[0].GetRoot();
        return compilation.GetDiagnostics()
            .Where(d => d.Id is "CS0246" or "CS0234" && d.Location.SourceSpan.Start >= Prefix.Length)
            .Select(d => root.FindNode(d.Location.SourceSpan).FirstAncestorOrSelf<UsingDirectiveSyntax>())
            .OfType<UsingDirectiveSyntax>().Distinct().ToList();
    }

    /// <summary>
    /// The runtime's assemblies (not the Coder's own files), BelleVia and Sketch; made once.
    /// </summary>
    internal static List<MetadataReference> Runtime => _runtime ??=
        Trusted(inApp: false)
            .Append(typeof(BelleVia.Web).Assembly.Location)
            .Append(typeof(CanvasStatic).Assembly.Location)
            .Select(p => (MetadataReference)MetadataReference.CreateFromFile(p)).ToList();

    /// <summary>The assemblies the runtime resolved for the Coder: those of its own folder, or the others.</summary>
    private static IEnumerable<string> Trusted(bool inApp)
    {
        var folder = Path.GetFullPath(AppContext.BaseDirectory);
        return (((string?)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")) ?? "").Split(Path.PathSeparator)
            .Where(p => p.Length > 0 && Path.GetFullPath(p).StartsWith(folder, StringComparison.OrdinalIgnoreCase) == inApp);
    }

    /// <summary>
    /// Added after the user's code (on new lines, so the user's lines keep their numbers) when it is
    /// exported. The module initializer runs before the script: Canvas's static constructor puts the
    /// thread into the STA and the Application is made, so the windows the script shows join its
    /// Windows. After the script, the message loop runs until the last of them closes
    /// (OnLastWindowClose, the default); a script that left no window open just ends.
    /// </summary>
    internal const string ExportSuffix = "\ninternal static class CoderExport { [System.Runtime.CompilerServices.ModuleInitializer] " +
        "internal static void Start() { System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(" +
        "typeof(BelleVia.Sketch.Canvas).TypeHandle); new System.Windows.Application(); } }\n" +
        "if (System.Windows.Application.Current.Windows.Count > 0) System.Windows.Application.Current.Run();\n";

    /// <summary>
    /// Writes the code as a Windows program: exe's name + .dll (the script with its synthesized entry
    /// point), the Coder's own apphost as exe with the dll's name in place of the Coder's (the SDK
    /// writes it zero-padded into a fixed slot), the Coder's runtimeconfig under the new name, and
    /// beside them what the script needs from the Coder's folder (BelleVia, Sketch, their references
    /// as the runtime chose them, e.g. System.IO.Ports for Windows) and the packages' assemblies.
    /// No deps.json: the host then loads the assemblies of the app folder. Returns false when the
    /// code did not compile (the errors are printed); a name that one of those files has, or a
    /// file that cannot be written, throws an IOException.
    /// </summary>
    internal static async Task<bool> Export(string code, string exe, Func<string, bool> confirm)
    {
        var compilation = await Compile(code + ExportSuffix, confirm);
        if (compilation is null) return false;
        var name = Path.GetFileNameWithoutExtension(exe);
        var folder = Path.GetDirectoryName(Path.GetFullPath(exe))!;
        var app = Trusted(inApp: true).ToDictionary(p => Path.GetFileNameWithoutExtension(p), StringComparer.OrdinalIgnoreCase);
        var files = new List<string> { typeof(BelleVia.Web).Assembly.Location, typeof(CanvasStatic).Assembly.Location };
        for (var i = 0; i < files.Count; i++)
        {
            using var pe = new PEReader(File.OpenRead(files[i]));
            var metadata = pe.GetMetadataReader();
            foreach (var reference in metadata.AssemblyReferences)
                if (app.TryGetValue(metadata.GetString(metadata.GetAssemblyReference(reference).Name), out var path) && !files.Contains(path))
                    files.Add(path);
        }
        files.AddRange(Packages.AssemblyFiles.Select(a => a.Path));
        if (files.Any(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase)))
            throw new IOException(name + ".dll is needed beside the program: please choose another name.");

        // The same tree and references as a plain script (not a submission), which gets a <Main>.
        var image = new MemoryStream();
        var emitted = CSharpCompilation.Create(name, compilation.SyntaxTrees, compilation.References,
            compilation.Options.WithOutputKind(OutputKind.WindowsApplication)).Emit(image);
        foreach (var error in emitted.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error))
            System.Console.WriteLine(error.GetMessage());
        if (!emitted.Success) return false;

        var coder = typeof(Interpreter).Assembly.Location;
        var host = File.ReadAllBytes(Path.ChangeExtension(coder, ".exe"));
        var slot = host.AsSpan().IndexOf(Encoding.UTF8.GetBytes(Path.GetFileName(coder) + "\0\0\0\0\0\0\0\0"));
        var dll = Encoding.UTF8.GetBytes(name + ".dll");
        if (slot < 0 || dll.Length >= 1024) throw new IOException("The Coder's apphost has no slot for " + name + ".dll.");
        Array.Clear(host, slot, Path.GetFileName(coder).Length);
        dll.CopyTo(host, slot);
        File.WriteAllBytes(exe, host);
        File.WriteAllBytes(Path.Combine(folder, name + ".dll"), image.ToArray());
        File.Copy(Path.ChangeExtension(coder, ".runtimeconfig.json"), Path.Combine(folder, name + ".runtimeconfig.json"), true);
        foreach (var file in files)
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
        return true;
    }

    /// <summary>
    /// Loads the image and runs the script's factory; a runtime error is printed.
    /// </summary>
    internal static async Task Execute(byte[] image)
    {
        IsRunning = true;
        try
        {
            var factory = Assembly.Load(image).GetType("Submission#0")!.GetMethod("<Factory>")!;
            // Slot 0 is for a globals object, slot 1 for this submission.
            await (Task<object>)factory.Invoke(null, new object[] { new object[2] })!;
        }
        catch (Exception e)
        {
            if (e is TargetInvocationException { InnerException: { } inner }) e = inner;
            System.Console.WriteLine(e is ScriptStoppedException ? e.Message : e.GetType().Name + ": " + e.Message);
        }
        finally
        {
            IsRunning = false;
        }
    }
}
