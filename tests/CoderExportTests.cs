// Export: the script written as a Windows program beside what it needs. Read, not run (it is a
// Windows program); the icon needs Windows and is not tested here.
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Runtime.CompilerServices;
using System.Text;
using Coder.Core.Programming;
using Xunit;

// Interpreter's references and Console.Out are process-wide, so this runs in the serial collection.
[Collection("ScriptDebug")]
public class CoderExportTests
{
    // The export's suffix names WPF's Application: CoderScriptTests adds WPF's reference assemblies.
    static CoderExportTests() => RuntimeHelpers.RunClassConstructor(typeof(CoderScriptTests).TypeHandle);

    [Fact]
    public async Task ExportWritesTheProgramWithAnEntryPointBesideWhatItNeeds()
    {
        var folder = Directory.CreateTempSubdirectory("coder-export-").FullName;
        var output = new StringWriter();
        var old = Console.Out;
        Console.SetOut(output);
        try
        {
            Assert.False(await Interpreter.Export("var c = new Canvas(200, 100);\nint bad = \"x\";", Path.Combine(folder, "Bad.exe"), _ => false));
            Assert.Contains("Line 2: Cannot implicitly convert type 'string' to 'int' (CS0029)", output.ToString());
            // A name that one of the files beside it has is refused.
            await Assert.ThrowsAsync<IOException>(() => Interpreter.Export("var c = 1;", Path.Combine(folder, "Sketch.exe"), _ => false));
            Assert.Empty(Directory.GetFiles(folder));

            Assert.True(await Interpreter.Export("var c = new Canvas(200, 100);\nc.Circle(50, 50, 40);", Path.Combine(folder, "Hello.exe"), _ => false));
            foreach (var file in new[] { "Hello.exe", "Hello.dll", "Hello.runtimeconfig.json", "BelleVia.dll", "Sketch.dll",
                         "Newtonsoft.Json.dll", "System.IO.Ports.dll", "NewsAPI.dll", "Nominatim.API.dll" })
                Assert.True(File.Exists(Path.Combine(folder, file)), file);
            Assert.False(File.Exists(Path.Combine(folder, "Coder.dll")));
            // The apphost names the new dll in the Coder's slot.
            var host = File.ReadAllBytes(Path.Combine(folder, "Hello.exe"));
            Assert.True(host.AsSpan().IndexOf(Encoding.UTF8.GetBytes("Hello.dll\0\0\0")) > 0);
            Assert.Equal(-1, host.AsSpan().IndexOf(Encoding.UTF8.GetBytes("Coder.dll")));
            Assert.Contains("Microsoft.WindowsDesktop.App", File.ReadAllText(Path.Combine(folder, "Hello.runtimeconfig.json")));

            using var pe = new PEReader(File.OpenRead(Path.Combine(folder, "Hello.dll")));
            var entry = pe.PEHeaders.CorHeader!.EntryPointTokenOrRelativeVirtualAddress;
            Assert.NotEqual(0, entry);
            var metadata = pe.GetMetadataReader();
            Assert.Equal("Hello", metadata.GetString(metadata.GetAssemblyDefinition().Name));
            Assert.Equal("<Main>", metadata.GetString(metadata.GetMethodDefinition((MethodDefinitionHandle)MetadataTokens.EntityHandle(entry)).Name));
            Assert.Equal(Subsystem.WindowsGui, pe.PEHeaders.PEHeader!.Subsystem);
        }
        finally
        {
            Console.SetOut(old);
            Directory.Delete(folder, true);
        }
    }
}
