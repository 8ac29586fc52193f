using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.Loader;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;

namespace Coder.Core.Programming;

/// <summary>
/// 'dotnet add package' support: packages and everything they depend on are downloaded from nuget.org into
/// a local cache, and their assemblies are referenced and loaded by scripts. Because an assembly that has
/// already run stays loaded until the Coder is restarted, changes to those only take effect between sessions.
/// </summary>
public static class Packages
{
    private sealed class Package
    {
        public string Id = null!;
        public string Version = null!;

        /// <summary>
        /// Which lib folder the assemblies are taken from, e.g. "net8.0" or "netstandard2.0"
        /// ("lib" when the package has them directly in lib/).
        /// </summary>
        public string Framework = null!;

        public bool Direct;
        public List<(string Assembly, string Path)> Assemblies = new();
        public List<(string Id, string MinVersion)> Dependencies = new();
    }

    private sealed class PackageException(string message) : Exception(message);

    private const string Feed = "https://api.nuget.org/v3-flatcontainer/";
    private const int MaxPackages = 60;

    private static readonly Dictionary<string, Package>     _packages = new();
    private static readonly Dictionary<string, Assembly>    _loaded = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string>                  _framework;
    private static List<MetadataReference>                   _references = new();
    private static readonly HttpClient                       _http = new();
    /// <summary>Identifiers that nuget.org was asked about and does not have.</summary>
    private static readonly HashSet<string>                  _noMatch = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Where downloaded packages are cached between sessions.</summary>
    public static string CacheFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Coder", "packages");

    static Packages()
    {
        // Names of the assemblies the runtime provides. Names from the app base folder are excluded,
        // since TRUSTED_PLATFORM_ASSEMBLIES also lists the app's own files.
        var appFolder = Path.GetFullPath(AppContext.BaseDirectory);
        // Any package assembly with one of these names is neither referenced nor loaded from the
        // package, since the runtime's copy wins.
        _framework = new HashSet<string>(
            (((string?) AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")) ?? "")
                .Split(Path.PathSeparator)
                .Where(p => p.Length > 0 && !Path.GetFullPath(p).StartsWith(appFolder, StringComparison.OrdinalIgnoreCase))
                .Select(Path.GetFileNameWithoutExtension)!, StringComparer.OrdinalIgnoreCase);

        // Resolving only fires after default resolution fails, so runtime assemblies are never
        // taken from packages.
        AssemblyLoadContext.Default.Resolving += Resolve;
    }

    /// <summary>The references of every package, rebuilt whenever packages are added or removed.</summary>
    public static IReadOnlyList<MetadataReference> References => _references;

    /// <summary>The assemblies of every added package as (assembly name, full path).</summary>
    public static IReadOnlyList<(string Assembly, string Path)> AssemblyFiles =>
        _packages.Values
                 .SelectMany(p => p.Assemblies)
                 .Where(a => !_framework.Contains(a.Assembly))
                 .GroupBy(a => a.Assembly, StringComparer.OrdinalIgnoreCase)
                 .Select(g => g.First())
                 .ToList();

    /// <summary>
    /// Resolves assemblies of added packages that the build did not reference (transitive dependencies and
    /// implementation assemblies loaded by their facades). Anything unknown falls through to normal resolution.
    /// </summary>
    private static Assembly? Resolve(AssemblyLoadContext context, AssemblyName name)
    {
        if (name.Name == null) return null;
        // Once a name is loaded, later requests get the same assembly, even after its package is
        // replaced by another version or removed.
        if (_loaded.TryGetValue(name.Name, out var existing)) return existing;

        // The first package in dictionary order that lists the name supplies it.
        foreach (var package in _packages.Values)
        {
            foreach (var (assembly, path) in package.Assemblies)
            {
                if (!string.Equals(assembly, name.Name, StringComparison.OrdinalIgnoreCase)) continue;
                var loaded = context.LoadFromAssemblyPath(path);
                _loaded[assembly] = loaded;
                return loaded;
            }
        }
        return null;
    }

    private static void Print(string text) => System.Console.WriteLine(text);

    /// <summary>
    /// Executes a block of commands. A command that fails is undone and its error is printed and returned;
    /// the references are rebuilt once after all commands.
    /// </summary>
    public static async Task<PackageResult> Execute(string[] commands)
    {
        var errors = new List<string>();
        foreach (var command in commands)
        {
            Print(command.Trim());
            // Restore() needs the Direct flags as well as the set, because Install() sets Direct
            // on packages that were already present.
            var before = Snapshot();
            string? error = null;
            try
            {
                await ExecuteOne(command);
            }
            catch (Exception e) when (!IsNetworkError(e))
            {
                error = "error: " + e.Message;
            }
            catch (Exception e)
            {
                error = "error: nuget.org is not reachable (" + e.Message + ")";
            }
            if (error != null)
            {
                Restore(before);
                Print("  " + error);
                errors.Add(error);
            }
        }
        // Runs once after every command, including failed ones, so References matches the restored
        // set.
        Rebuild();
        return new PackageResult(errors.ToArray(), DirectPackages());
    }

    /// <summary>Packages that were added directly and are not only there as dependencies of something else.</summary>
    public static (string Id, string Version)[] DirectPackages() =>
        _packages.Values.Where(p => p.Direct).Select(p => (p.Id, p.Version)).ToArray();

    /// <summary>Connection failures that the packages feature is allowed to ignore.</summary>
    internal static bool IsNetworkError(Exception ex) =>
        ex is HttpRequestException || ex is TaskCanceledException;

    /// <summary>Shallow copy of the package set together with each package's Direct flag.</summary>
    private static Dictionary<string, (Package Package, bool Direct)> Snapshot() =>
        _packages.ToDictionary(p => p.Key, p => (p.Value, p.Value.Direct));

    private static void Restore(Dictionary<string, (Package Package, bool Direct)> before)
    {
        _packages.Clear();
        // Load() always creates new Package objects, so restoring membership and Direct flags
        // fully undoes a command.
        foreach (var (key, (package, direct)) in before)
        {
            package.Direct = direct;
            _packages[key] = package;
        }
    }

    /// <summary>
    /// For a using that did not resolve, the candidate package names are looked up on nuget.org. A package
    /// that is found is added like 'dotnet add package' once the user confirms, and kept only if the using
    /// then resolves. When the user declines, no further candidates are tried.
    /// </summary>
    public static async Task<bool> TryAddForNamespace(string usingText, IReadOnlyList<string> candidates,
        Func<bool> resolves, Func<string, bool> confirm)
    {
        var open = candidates
            .Where(c => IsValidId(c) && !_noMatch.Contains(c) && !_framework.Contains(c) &&
                        !IsPlatformPackage(c) && !_packages.ContainsKey(c.ToLowerInvariant())).ToList();
        if (open.Count == 0) return false;

        foreach (var id in open)
        {
            string? latest;
            // A PackageException here means nuget.org returned 404. Network errors propagate to
            // the caller.
            try { latest = Choose(await Versions(id), null, false); }
            catch (PackageException) { latest = null; }
            if (latest == null)
            {
                _noMatch.Add(id);
                continue;
            }
            if (!confirm(ConfirmText(usingText, id, latest)))
            {
                // Marks every candidate, so the user is not asked again about this using during
                // the session.
                foreach (var c in open) _noMatch.Add(c);
                Print($"{usingText} → package {id} not added (select '// dotnet add package {id}' and Run to add it)");
                return false;
            }

            var before = Snapshot();
            List<Package> added;
            try
            {
                added = await Install(id, null, false, true);
            }
            catch (PackageException)
            {
                Restore(before);
                _noMatch.Add(id);
                continue;
            }
            catch
            {
                Restore(before);
                Rebuild();
                throw;
            }
            // resolves() checks against the compiler references, so they must be rebuilt first.
            Rebuild();

            if (added.Count > 0 && resolves())
            {
                Print(usingText + " → dotnet add package " + id);
                Report(added);
                return true;
            }
            // A package that was added but does not make the using resolve is removed again,
            // together with its new dependencies.
            Restore(before);
            Rebuild();
            _noMatch.Add(id);
        }
        Print(usingText + " → no matching NuGet package found (" + string.Join(", ", open) + ")");
        return false;
    }

    /// <summary>Text of the interactive warning shown before a package is downloaded from nuget.org.</summary>
    internal static string ConfirmText(string usingText, string id, string version) =>
        $"The namespace in '{usingText}' is not available.\n" +
        $"nuget.org has a package with this name: {id} {version}\n" +
        $"https://www.nuget.org/packages/{id}\n\n" +
        "Packages contain code that runs with your program. Only add packages you know, and check the name for typos.\n\n" +
        $"Download and add {id}?";

    private static async Task ExecuteOne(string command)
    {
        // 'dotnet package add X', 'dotnet add package X', 'dotnet package remove X' or 'dotnet remove package X'
        var args = command.Trim().Split((char[]?) null, StringSplitOptions.RemoveEmptyEntries).ToList();
        if (args.Count == 0 || !args[0].Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            throw new PackageException("Unknown command: " + command.Trim());
        args.RemoveAt(0);

        string verb;
        if (args.Count >= 2 && args[0].Equals("package", StringComparison.OrdinalIgnoreCase))
        {
            verb = args[1].ToLowerInvariant();
            args.RemoveRange(0, 2);
        }
        else if (args.Count >= 1 && (args[0].Equals("add", StringComparison.OrdinalIgnoreCase) ||
                                     args[0].Equals("remove", StringComparison.OrdinalIgnoreCase)))
        {
            verb = args[0].ToLowerInvariant();
            args.RemoveAt(0);
            var p = args.FindIndex(a => a.Equals("package", StringComparison.OrdinalIgnoreCase));
            // The package keyword may be preceded by one argument, as in "dotnet add MyProject
            // package X".
            if (p < 0 || p > 1) throw new PackageException("Only 'dotnet " + verb + " package <name>' is supported here.");
            args.RemoveRange(0, p + 1);
        }
        else throw new PackageException("Only 'dotnet add package <name>' and 'dotnet remove package <name>' are supported here.");

        string? id = null;
        string? version = null;
        bool prerelease = false;

        for (int i = 0; i < args.Count; i++)
        {
            var arg = args[i];
            if (arg == "-v" || arg == "--version")
            {
                if (++i >= args.Count) throw new PackageException("Missing value for --version.");
                version = args[i];
            }
            else if (arg.StartsWith("--version=", StringComparison.Ordinal))
                version = arg.Substring("--version=".Length);
            else if (arg == "--prerelease")
                prerelease = true;
            else if (arg == "-s" || arg == "--source")
                throw new PackageException("Only packages from nuget.org can be added (--source is not supported).");
            else if (arg == "-f" || arg == "--framework" || arg == "--package-directory")
                i++;
            else if (arg.StartsWith("-", StringComparison.Ordinal))
            {
                // ignore --interactive, --no-restore and the like
            }
            else if (id == null) id = arg;
            else throw new PackageException("Unexpected argument '" + arg + "'.");
        }
        if (id == null) throw new PackageException("Missing package name, e.g. dotnet add package Newtonsoft.Json");

        var at = id.IndexOf('@');
        if (at > 0)
        {
            version ??= id.Substring(at + 1);
            id = id.Substring(0, at);
        }
        if (!IsValidId(id)) throw new PackageException("'" + id + "' is not a valid package name.");

        if (verb == "remove")
        {
            // Only directly added packages can be removed; a package present only as a dependency
            // cannot.
            if (!_packages.TryGetValue(id.ToLowerInvariant(), out var existing) || !existing.Direct)
                throw new PackageException("Package '" + id + "' has not been added.");
            // A package that another direct package still depends on is kept by RemoveUnused().
            existing.Direct = false;
            RemoveUnused();
            Print("  " + existing.Id + " removed");
            if (existing.Assemblies.Any(a => _loaded.ContainsKey(a.Assembly)))
                Print("  Assemblies that have already run stay loaded until the Coder is restarted.");
            return;
        }
        if (verb != "add") throw new PackageException("Only 'dotnet add package' and 'dotnet remove package' are supported here.");

        var added = await Install(id, version, prerelease, false);
        Report(added);
    }

    private static void Report(List<Package> added)
    {
        foreach (var package in added)
        {
            var what = package.Assemblies.Count == 0 ? "no assemblies" : package.Framework;
            Print(package == added[0]
                ? $"  {package.Id} {package.Version} ({what}) added"
                : $"  + {package.Id} {package.Version} ({what})");
        }
    }

    private static async Task<List<Package>> Install(string id, string? version, bool prerelease, bool quiet)
    {
        var key = id.ToLowerInvariant();

        // Ids that name a runtime assembly are never downloaded.
        if (_framework.Contains(id))
        {
            if (!quiet) Print("  " + id + " is part of .NET and is already available.");
            return new List<Package>();
        }

        var available = await Versions(id);
        var resolved = Choose(available, version, prerelease);
        if (resolved == null)
        {
            var why = version != null
                ? $"Version '{version}' of package '{id}' was not found on nuget.org."
                : $"Package '{id}' has no {(prerelease ? "" : "stable ")}version on nuget.org{(prerelease ? "" : " (use --prerelease)")}.";
            throw new PackageException(why);
        }

        // Asking for a version that is already present only marks it as direct, which promotes a
        // dependency.
        if (_packages.TryGetValue(key, out var existing) && existing.Version == resolved)
        {
            existing.Direct = true;
            if (!quiet) Print($"  {existing.Id} {existing.Version} is already added.");
            return new List<Package>();
        }

        var added = new List<Package>();
        var package = await Load(id, resolved, added, quiet);
        package.Direct = true;
        await LoadDependencies(added, quiet);
        return added;
    }

    /// <summary>Loads or downloads one package version (never changes Direct) and adds it to the set.</summary>
    private static async Task<Package> Load(string id, string version, List<Package> added, bool quiet)
    {
        var key = id.ToLowerInvariant();
        if (!IsValidId(id) || !IsValidVersion(version))
            throw new PackageException("Invalid package name or version: " + id + " " + version);

        // The cache path and feed URL use lowercase id and version. IsValidId/IsValidVersion keep
        // both to a single path segment.
        var folder = Path.Combine(CacheFolder, key, version.ToLowerInvariant());
        var file = Path.Combine(folder, key + "." + version.ToLowerInvariant() + ".nupkg");
        Package? package = null;

        if (File.Exists(file))
        {
            try { package = Read(File.ReadAllBytes(file), version, folder); }
            catch (InvalidDataException) { File.Delete(file); } // corrupt package, download again
        }
        if (package == null)
        {
            var url = $"{Feed}{key}/{version.ToLowerInvariant()}/{key}.{version.ToLowerInvariant()}.nupkg";
            byte[] bytes;
            try
            {
                bytes = await _http.GetByteArrayAsync(url);
            }
            catch (HttpRequestException e) when (e.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                throw new PackageException($"Package '{id}' {version} was not found on nuget.org.");
            }
            package = Read(bytes, version, folder);
            // Writing to a temporary file and then moving it means a partly written file is never
            // picked up as a cached package.
            var temp = file + ".tmp";
            // Read() creates the folder only for a package with assemblies under lib/.
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, file, true);
        }

        // Replacing an existing version keeps that package's Direct flag.
        if (_packages.TryGetValue(key, out var old))
        {
            package.Direct = old.Direct;
            if (!quiet && old.Assemblies.Any(a => _loaded.ContainsKey(a.Assembly)))
                Print($"  {old.Id} {old.Version} has already run; {package.Version} takes effect after the Coder is restarted.");
        }

        _packages[key] = package;
        added.Add(package);

        // Checked after the package was added; the caller's Restore() removes everything this
        // command added.
        if (_packages.Count > MaxPackages)
            throw new PackageException($"Too many dependencies (more than {MaxPackages} packages).");

        return package;
    }

    /// <summary>Loads dependencies of anything in <paramref name="added"/> until all of them are present.</summary>
    private static async Task LoadDependencies(List<Package> added, bool quiet)
    {
        // added grows while it is walked, because Load() appends to it, so dependencies of
        // dependencies are handled too. Packages already present in a sufficient version are
        // skipped, which ends cycles.
        for (int i = 0; i < added.Count; i++)
        {
            // Copied, since Load() can replace this package's entry in the set.
            foreach (var (depId, min) in added[i].Dependencies.ToList())
            {
                if (_framework.Contains(depId) || IsPlatformPackage(depId)) continue; // provided by the runtime
                if (_packages.TryGetValue(depId.ToLowerInvariant(), out var have) && Compare(have.Version, min) >= 0)
                    continue;

                var versions = await Versions(depId);
                // The lowest version at or above the minimum is chosen.
                var pick = versions.Where(v => Compare(v, min) >= 0).OrderBy(v => v, Comparer<string>.Create(Compare)).FirstOrDefault()
                           ?? throw new PackageException($"Dependency '{depId}' (>= {min}) of '{added[i].Id}' was not found on nuget.org.");
                await Load(depId, pick, added, quiet);
            }
        }
    }

    /// <summary>.NET's own packages (NETStandard.Library, Microsoft.NETCore.* and runtime.*) are never added.</summary>
    private static bool IsPlatformPackage(string id) =>
        id.Equals("NETStandard.Library", StringComparison.OrdinalIgnoreCase) ||
        id.StartsWith("Microsoft.NETCore.", StringComparison.OrdinalIgnoreCase) ||
        id.StartsWith("runtime.", StringComparison.OrdinalIgnoreCase);

    private static bool IsValidId(string id) =>
        id != null && id.Length <= 100 && Regex.IsMatch(id, @"^[A-Za-z0-9_][A-Za-z0-9_.-]*$") && !id.Contains("..");

    private static bool IsValidVersion(string version) =>
        version != null && version.Length <= 64 && Regex.IsMatch(version, @"^[0-9A-Za-z][0-9A-Za-z.+-]*$") && !version.Contains("..");

    /// <summary>Removes packages that are neither added directly nor needed by one that is.</summary>
    private static void RemoveUnused()
    {
        var keep = new HashSet<string>();
        var work = new Stack<Package>(_packages.Values.Where(p => p.Direct));
        while (work.Count > 0)
        {
            var p = work.Pop();
            // Skips packages already visited, so dependency cycles end.
            if (!keep.Add(p.Id.ToLowerInvariant())) continue;
            foreach (var (depId, _) in p.Dependencies)
                if (_packages.TryGetValue(depId.ToLowerInvariant(), out var dep)) work.Push(dep);
        }
        foreach (var key in _packages.Keys.Where(k => !keep.Contains(k)).ToList())
            _packages.Remove(key);
    }

    private static void Rebuild() =>
        _references = AssemblyFiles.Select(a => (MetadataReference) MetadataReference.CreateFromFile(a.Path)).ToList();

    private static async Task<List<string>> Versions(string id)
    {
        try
        {
            var json = await _http.GetStringAsync(Feed + id.ToLowerInvariant() + "/index.json");
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.GetProperty("versions").EnumerateArray()
                .Select(v => v.GetString()!)
                .Where(IsValidVersion)
                .ToList();
        }
        catch (HttpRequestException e) when (e.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            throw new PackageException("Package '" + id + "' was not found on nuget.org.");
        }
    }

    /// <summary>Picks a version for a request (no version, a version range, or a wildcard), or null.</summary>
    internal static string? Choose(IEnumerable<string> versions, string? requested, bool prerelease)
    {
        var canon = Comparer<string>.Create(Compare);
        var all = versions.ToList();

        if (string.IsNullOrEmpty(requested) || requested == "*")
            return all.Where(v => prerelease || !v.Contains('-')).OrderByDescending(v => v, canon).FirstOrDefault();

        if (requested.EndsWith("*", StringComparison.Ordinal))
        {
            var prefix = requested.TrimEnd('*');
            // "1.2.*" keeps versions starting with "1.2." and returns the highest. Pre-releases
            // count only with --prerelease or when the request itself contains '-'.
            return all.Where(v => v.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                                  (prerelease || requested.Contains('-') || !v.Contains('-')))
                      .OrderByDescending(v => v, canon).FirstOrDefault();
        }
        if (requested.StartsWith("[", StringComparison.Ordinal) || requested.StartsWith("(", StringComparison.Ordinal))
        {
            // Only the lowest bound of a range is used: the lowest stable version at or above it is picked.
            var (min, _) = ParseRange(requested);
            // The bound is treated as inclusive even for '(' and the upper bound is ignored:
            // "(1.0,2.0)" can pick 1.0.
            return all.Where(v => Compare(v, min) >= 0 && !v.Contains('-'))
                      .OrderBy(v => v, canon).FirstOrDefault();
        }
        // An exact request matches by version order rather than by text, so "1.0" finds "1.0.0".
        return all.FirstOrDefault(v => Compare(v, requested) == 0);
    }

    /// <summary>NuGet version range → the lowest bound and whether the range names a single version.</summary>
    internal static (string Min, bool Inclusive) ParseRange(string range)
    {
        range = range.Trim();
        if (!range.StartsWith("[", StringComparison.Ordinal) && !range.StartsWith("(", StringComparison.Ordinal))
            return (range, false);
        var inner = range.Trim(new[] { '[', ']', '(', ')' });
        var parts = inner.Split(',');
        var min = parts[0].Trim();
        // "[1.0,2.0)" gives ("1.0", false), "[1.2.3]" gives ("1.2.3", true), and "(,2.0]" gives
        // ("0.0.0", false).
        return (min.Length == 0 ? "0.0.0" : min, parts.Length == 1);
    }

    /// <summary>NuGet version order (the part before any '-' is compared numerically, then the rest textually).</summary>
    internal static int Compare(string a, string b)
    {
        static (int[] Parts, string Pre) Split(string v)
        {
            // Build metadata after '+' never affects the order: 1.0.0+abc equals 1.0.0.
            v = v.Split('+')[0];
            var dash = v.IndexOf('-');
            var numbers = dash < 0 ? v : v.Substring(0, dash);
            var parts = numbers.Split('.').Select(s => int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0).ToList();
            while (parts.Count < 4) parts.Add(0);
            return (parts.ToArray(), dash < 0 ? "" : v.Substring(dash + 1));
        }
        var (ap, ae) = Split(a);
        var (bp, be) = Split(b);
        for (int i = 0; i < 4; i++)
            if (ap[i] != bp[i]) return ap[i].CompareTo(bp[i]);
        if (ae.Length == 0 && be.Length == 0) return 0;
        if (ae.Length == 0) return 1;   // 1.0.0 > 1.0.0-beta
        if (be.Length == 0) return -1;
        // Each dot-separated part of a pre-release version gets its own comparison; numeric parts compare as
        // numbers and sort before textual ones (beta.10 > beta.9, which would compare the other way as strings).
        var xs = ae.Split('.');
        var ys = be.Split('.');
        for (int i = 0; i < Math.Min(xs.Length, ys.Length); i++)
        {
            var xn = int.TryParse(xs[i], out var xi);
            var yn = int.TryParse(ys[i], out var yi);
            var c = xn && yn ? xi.CompareTo(yi) : xn ? -1 : yn ? 1 : string.Compare(xs[i], ys[i], StringComparison.OrdinalIgnoreCase);
            if (c != 0) return c;
        }
        // When all shared parts are equal, the longer pre-release is greater: beta.1 > beta.
        return xs.Length.CompareTo(ys.Length);
    }

    /// <summary>
    /// Reads a downloaded package: its id, the dependencies that apply to this runtime and the assemblies of
    /// the best-ranked lib folder, which are extracted into <paramref name="folder"/>. Anything outside lib/
    /// is not used.
    /// </summary>
    private static Package Read(byte[] nupkg, string version, string folder)
    {
        using var zip = new ZipArchive(new MemoryStream(nupkg), ZipArchiveMode.Read);
        // Only a .nuspec at the archive root counts.
        var nuspec = zip.Entries.FirstOrDefault(e => !e.FullName.Contains('/') && e.Name.EndsWith(".nuspec", StringComparison.OrdinalIgnoreCase))
                     ?? throw new PackageException("Invalid package (no .nuspec).");

        System.Xml.Linq.XDocument xml;
        using (var stream = nuspec.Open()) xml = System.Xml.Linq.XDocument.Load(stream);
        var metadata = xml.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "metadata");

        var package = new Package
        {
            Id = metadata?.Elements().FirstOrDefault(e => e.Name.LocalName == "id")?.Value ?? "?",
            Version = version
        };

        // With dependency groups, only the best-ranked group that this runtime supports is used (none when
        // no group fits); without groups the dependencies are listed directly.
        var deps = metadata?.Elements().FirstOrDefault(e => e.Name.LocalName == "dependencies");
        if (deps != null)
        {
            var groups = deps.Elements().Where(e => e.Name.LocalName == "group").ToList();
            XElement? chosen = null;
            if (groups.Count > 0)
            {
                // A group without targetFramework ranks like lib/ itself (2).
                chosen = groups.Select(g => (Group: g, Rank: Rank((string?) g.Attribute("targetFramework") ?? "")))
                               .Where(x => x.Rank >= 0)
                               .OrderByDescending(x => x.Rank)
                               .Select(x => x.Group)
                               .FirstOrDefault();
            }
            // With groups but none supported, the package gets no dependencies.
            var scope = chosen != null ? chosen.Elements() : groups.Count > 0 ? Enumerable.Empty<XElement>() : deps.Elements();
            foreach (var e in scope.Where(e => e.Name.LocalName == "dependency"))
            {
                var id = (string?) e.Attribute("id");
                if (string.IsNullOrEmpty(id)) continue;
                var exclude = (string?) e.Attribute("exclude") ?? "";
                // A dependency excluded from both compile and runtime adds nothing that is
                // referenced or loaded.
                if (exclude.Contains("Compile", StringComparison.OrdinalIgnoreCase) &&
                    exclude.Contains("Runtime", StringComparison.OrdinalIgnoreCase)) continue;
                package.Dependencies.Add((id, ParseRange((string?) e.Attribute("version") ?? "0.0.0").Min));
            }
        }

        // Assemblies directly in lib/ (folder "") or in one framework folder below it.
        var libs = zip.Entries
            .Where(e => e.FullName.StartsWith("lib/", StringComparison.OrdinalIgnoreCase) && e.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            .Select(e => (Entry: e, Parts: e.FullName.Split('/')))
            .Where(x => x.Parts.Length == 2 || x.Parts.Length == 3)
            .Select(x => (Entry: x.Entry, Folder: x.Parts.Length == 2 ? "" : x.Parts[1]))
            .ToList();
        if (libs.Count > 0)
        {
            // Assemblies directly in lib/ are extracted to a "_" folder in the cache.
            var candidates = libs.Select(x => x.Folder).Distinct()
                                 .Select(t => (Tfm: t, Rank: Rank(t)))
                                 .Where(x => x.Rank >= 0)
                                 .OrderByDescending(x => x.Rank)
                                 .ToList();
            // Only thrown when the package has assemblies; a package without any under lib/ is
            // added with none.
            if (candidates.Count == 0)
                throw new PackageException($"Package '{package.Id}' {version} does not support {RuntimeTfm} (only {string.Join(", ", libs.Select(x => x.Folder).Distinct())}).");
            var chosen = candidates[0].Tfm;
            package.Framework = chosen.Length == 0 ? "lib" : chosen;

            var dir = Path.Combine(folder, "lib", chosen.Length == 0 ? "_" : chosen);
            Directory.CreateDirectory(dir);
            foreach (var (entry, _) in libs.Where(x => x.Folder == chosen))
            {
                using var stream = entry.Open();
                using var mem = new MemoryStream();
                stream.CopyTo(mem);
                var bytes = mem.ToArray();
                var assembly = AssemblyNameOf(bytes);
                if (assembly == null) continue; // a native or otherwise unreadable library, never loaded by name

                var file = Path.Combine(dir, entry.Name);
                // Files already extracted are kept, so reading a cached package again does not
                // rewrite them.
                if (!File.Exists(file)) File.WriteAllBytes(file, bytes);
                package.Assemblies.Add((assembly, file));
            }
        }

        return package;
    }

    /// <summary>Assembly name from metadata, or null for a read error (native libraries, corrupt files).</summary>
    internal static string? AssemblyNameOf(byte[] image)
    {
        try
        {
            using var stream = new MemoryStream(image);
            using var pe = new PEReader(stream);
            // Native DLLs have no metadata. A module without an assembly definition also gives
            // null.
            if (!pe.HasMetadata) return null;
            var md = pe.GetMetadataReader();
            return md.IsAssembly ? md.GetString(md.GetAssemblyDefinition().Name) : null;
        }
        catch (BadImageFormatException) { return null; }
    }

    /// <summary>
    /// Uses the same encoding as Version() so that it can be compared with folder versions, e.g.
    /// runtime 8.0 gives 80.
    /// </summary>
    private static int RuntimeVersion =>
        Environment.Version.Major * 10 + Math.Min(Environment.Version.Minor, 9);

    private static string RuntimeTfm => $"net{Environment.Version.Major}.{Environment.Version.Minor}";

    /// <summary>
    /// How well a target framework folder fits this runtime: netstandard ranks below netcoreapp, which ranks
    /// below net5.0 and later; a higher version ranks higher, and a "-windows" folder ranks above the plain
    /// folder of the same version. -1 when not supported.
    /// </summary>
    internal static int Rank(string tfm)
    {
        var t = tfm.Trim().ToLowerInvariant();
        // An empty folder name (dll files directly in lib/) or "any" ranks 2, below every
        // netstandard folder (netstandard1.0 gives 220), so it is used only when nothing more
        // specific fits.
        if (t.Length == 0 || t == "any") return 2;
        if (t.StartsWith(".", StringComparison.Ordinal)) t = t.Substring(1);

        bool windows = false;
        var h = t.IndexOf('-');
        if (h >= 0)
        {
            if (!t.Substring(h + 1).StartsWith("windows", StringComparison.Ordinal)) return -1;
            windows = true;
            t = t.Substring(0, h);
        }
        if (t.Contains('+')) return -1; // combined (portable) frameworks are not used

        int version;
        int rank;
        if (t.StartsWith("netstandard", StringComparison.Ordinal))
        {
            rank = Version(t.Substring("netstandard".Length), out version) && version <= 21 ? 100 + version : -1;
        }
        else if (t.StartsWith("netcoreapp", StringComparison.Ordinal))
        {
            rank = Version(t.Substring("netcoreapp".Length), out version) && version <= 31 ? 200 + version : -1;
        }
        else if (t.StartsWith("net", StringComparison.Ordinal) && t.Contains('.'))
        {
            // Only dotted names reach here, so "net48"-style folders are rejected. The version
            // must be at least 5.0 and no newer than the running runtime: on runtime 8.0, net9.0
            // (90) is rejected and net6.0 (60) ranks 720.
            rank = Version(t.Substring(3), out version) && version >= 50 && version <= RuntimeVersion ? 300 + version : -1;
        }
        else return -1;
        // "-windows" is only accepted on net5.0 and later, never on netstandard or netcoreapp.
        if (rank < 0 || (windows && rank < 300)) return -1;
        // Doubling leaves room for the "-windows" bonus without overlapping the next version:
        // net8.0 gives (300 + 80) * 2 = 760, net8.0-windows 761, and net8.1 would give 762.
        return rank * 2 + (windows ? 1 : 0);
    }

    private static bool Version(string s, out int value)
    {
        value = 0;
        var parts = s.Split('.');
        if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major)) return false;
        var minor = 0;
        if (parts.Length > 1 && !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out minor)) return false;
        // The minor part is capped at 9 so that it never carries into the major part: "2.1" gives
        // 21, "10.0" gives 100, and "1.12" gives 19.
        value = major * 10 + Math.Min(minor, 9);
        return true;
    }
}
