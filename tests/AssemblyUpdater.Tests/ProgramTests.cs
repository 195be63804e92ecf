/*
 * Runs the program's verbs through Program.Main on assemblies compiled here and checks their exit
 * codes, their output and the assemblies that they write.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using AssemblyUpdater.Application;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using Xunit;

namespace AssemblyUpdater.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// The old API: a client that calls OldName() and Count gets 1 + 10 = 11.
        /// </summary>
        const string ApiV1 = "namespace Old.Ns { public class Widget { public int OldName() => 1; public int Count => 10; } }";

        const string MovedFrom = "namespace UnityEngine.Scripting.APIUpdating { public class MovedFromAttribute : System.Attribute { public MovedFromAttribute(string ns) { } } }";

        /// <summary>
        /// The new API: Widget moves to New.Ns with MovedFrom("Old.Ns"), OldName becomes NewName
        /// (2) and Count becomes Size (20); Stale points at Gone, which does not exist, so updating
        /// a call to it must fail.
        /// </summary>
        const string ApiV2 = MovedFrom + @"
namespace New.Ns
{
    [UnityEngine.Scripting.APIUpdating.MovedFrom(""Old.Ns"")]
    public class Widget
    {
        [System.Obsolete(""(UnityUpgradable) -> NewName"")] public int OldName() => 1;
        public int NewName() => 2;
        [System.Obsolete(""(UnityUpgradable) -> Size"")] public int Count => 10;
        public int Size => 20;
        [System.Obsolete(""(UnityUpgradable) -> Gone"")] public int Stale() => 3;
    }
}";

        /// <summary>
        /// References only the assemblies in the runtime's own folder, the one holding the core
        /// library, so the test's other dependencies are not passed to the compiler.
        /// </summary>
        static readonly MetadataReference[] Framework = ((string) AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES"))
            .Split(Path.PathSeparator)
            .Where(path => Path.GetDirectoryName(path) == Path.GetDirectoryName(typeof(object).Assembly.Location))
            .Select(path => MetadataReference.CreateFromFile(path))
            .ToArray();

        /// <summary>
        /// Compiled against ApiV1, Call returns 11; once updated to NewName and Size, it returns 2
        /// + 20 = 22.
        /// </summary>
        const string OldClient = "public static class Client { public static int Call() => new Old.Ns.Widget().OldName() + new Old.Ns.Widget().Count; }";

        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own temporary folder
        /// and its files do not collide.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("updater-tests").FullName;

        [Theory]
        [InlineData("frobnicate")]
        [InlineData("update", "--assembly", "a.dll")]
        public void InvalidCommandLineReturns129(params string[] args)
        {
            // Exit code 129 is expected for an unknown verb and for an update that lacks its other
            // required options.
            Assert.Equal(129, Run(args).Code);
        }

        [Theory]
        [InlineData("loud", 1, false)]
        [InlineData("Debug", 0, true)]
        public void LogThresholdComesFromTheEnvironment(string threshold, int warnings, bool debugShown)
        {
            var assembly = Compile("Plain.dll", "public class Plain { }");
            // An invalid threshold such as "loud" should give one warning and hide Debug lines;
            // "Debug" gives no warning and shows them.
            Environment.SetEnvironmentVariable("UNITY_ASSEMBLYUPDATE_LOGTHRESHOLD", threshold);
            try
            {
                var output = Run("check", "-a", assembly).Output;
                // Splitting on the warning text gives one more piece than there are occurrences of
                // it.
                Assert.Equal(warnings, output.Split("Invalid log threshold").Length - 1);
                Assert.Equal(debugShown, output.Contains("Debug: Checking assembly"));
            }
            finally
            {
                // Cleared in finally so later tests run with the default threshold, even if an
                // assertion fails.
                Environment.SetEnvironmentVariable("UNITY_ASSEMBLYUPDATE_LOGTHRESHOLD", null);
            }
        }

        [Theory]
        [InlineData("[UnityEngine.Scripting.APIUpdating.MovedFrom(\"Old.Ns\")] public class Moved { }", 10)]
        [InlineData("public class A { [System.Obsolete(\"Use B (UnityUpgradable) -> B\")] public void M() { } }", 10)]
        [InlineData("public class Plain { }", 0)]
        [InlineData("[assembly: System.Runtime.Versioning.TargetFramework(\"WindowsPhoneApp,Version=v8.1\")] public class A { [System.Obsolete(\"(UnityUpgradable) -> B\")] public void M() { } }", -1)]
        public void CheckFindsPublishedConfigurations(string source, int expected)
        {
            // -1: built for a Windows-only app platform, so checked only on Windows.
            if (expected < 0)
                expected = OperatingSystem.IsWindows() ? 10 : 0;

            // MovedFrom is appended so that sources using the MovedFrom attribute compile; the
            // other sources ignore it.
            Assert.Equal(expected, Run("check", "--assembly", Compile("Checked.dll", source + MovedFrom)).Code);
        }

        [Theory]
        [InlineData("check", "--assembly")]
        [InlineData("dependency-graph", "--input")]
        public void MissingInputReturns131(string verb, string option)
        {
            // A path that does not exist should make both verbs return 131.
            Assert.Equal(131, Run(verb, option, Path.Combine(dir, "missing")).Code);
        }

        /// <summary>
        /// Entries print in file order; Tools, whose status is the number 0, prints as None; with
        /// the flag set, only Api remains.
        /// </summary>
        [Theory]
        [InlineData(false, "Game (None)\n    Api\n    Tools\nApi (PublishesUpdaterConfigurations)\nTools (None)\n    Api\n")]
        [InlineData(true, "Api (PublishesUpdaterConfigurations)\n")]
        public void DependencyGraphPrintsEachAssembly(bool exclude, string expected)
        {
            var graph = Path.Combine(dir, "graph.json");
            File.WriteAllText(graph, @"[
  { ""Name"": ""Game"", ""Status"": ""None"", ""Dependencies"": [ ""Api"", ""Tools"" ] },
  { ""Name"": ""Api"", ""Status"": ""PublishesUpdaterConfigurations"", ""Dependencies"": [] },
  { ""Name"": ""Tools"", ""Status"": 0, ""Dependencies"": [ ""Api"" ] }
]");
            var args = exclude ? new[] { "dependency-graph", "-i", graph, "--exclude-non-update-configs" } : new[] { "dependency-graph", "-i", graph };
            var result = Run(args);

            Assert.Equal(0, result.Code);
            // Line endings are normalised so the comparison holds on every OS.
            Assert.Equal(expected, result.Output.Replace("\r\n", "\n"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UpdateRewritesMovedAndRenamedReferences(bool inPlace)
        {
            var engine = Engine();
            var client = OldClientWithApiV2(inPlace);
            // In place, the output is the client itself, with a .pdb beside it; otherwise the
            // output is an empty file created beforehand, because the output must already exist.
            var output = inPlace ? client : Path.Combine(dir, "Out.dll");
            if (!inPlace)
                File.WriteAllBytes(output, new byte[0]);

            var result = Update(client, engine, output);
            // 11 marks a written update; running again on the result should give 9, the same code
            // as for an assembly that references no provider.
            Assert.Equal(11, result.Code);
            Assert.Contains("Member renamed: New.Ns.Widget.OldName -> NewName", result.Output);
            // 22 proves that both the moved type and the renamed method and property were
            // rewritten.
            Assert.Equal(22, CallClient(output));
            Assert.Equal(9, Update(output, engine, output).Code);
        }

        [Theory]
        [InlineData("public class Alone { }", 9)]
        [InlineData("public static class Client { public static int Call() => new New.Ns.Widget().NewName(); }", 0)]
        [InlineData("public static class Client { public static int Call() => new New.Ns.Widget().Stale(); }", 130)]
        public void UpdateLeavesAssembliesWithNothingToApply(string source, int expected)
        {
            // The client is compiled straight against the v2 Api.dll; "Alone" references no
            // provider at all.
            var client = Compile("Client.dll", source, false, Compile("Api.dll", ApiV2));
            var output = Path.Combine(dir, "Out.dll");
            File.WriteAllBytes(output, new byte[0]);

            var result = Update(client, Engine(), output);
            Assert.Equal(expected, result.Code);
            // In every case the output file must stay empty, because nothing is written.
            Assert.Equal(0, new FileInfo(output).Length);
            Assert.Equal(expected == 130, result.Output.Contains("Error: Cannot rename New.Ns.Widget.Stale: New.Ns.Widget.Gone does not exist."));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UpdateFailsWithoutOutputOrEngine(bool outputExists)
        {
            var client = OldClientWithApiV2(false);
            var output = Path.Combine(dir, "Out.dll");
            if (outputExists)
                File.WriteAllBytes(output, new byte[0]);

            // With the output present, the search path is the test folder itself, which holds no
            // UnityEngine.dll; without it, the output is missing. Both should give 131.
            Assert.Equal(131, Update(client, outputExists ? dir : Engine(), output).Code);
        }

        // A client built against API v1, beside the v2 Api.dll that publishes its updates.
        string OldClientWithApiV2(bool withPdb)
        {
            // The v2 Api.dll sits in the test folder, where the update reads providers and
            // CallClient resolves dependencies; v1 lives in a subfolder and is used only to
            // compile the client, under the same assembly name "Api".
            Compile("Api.dll", ApiV2);
            return Compile("Client.dll", OldClient, withPdb, Compile("v1/Api.dll", ApiV1));
        }

        string Engine()
        {
            var engine = Directory.CreateDirectory(Path.Combine(dir, "engine")).FullName;
            // Copies the assembly that defines the compatibility attribute under the name
            // UnityEngine.dll, so that it can be found in the search path.
            File.Copy(typeof(UnityEngine.UnityAPICompatibilityVersionAttribute).Assembly.Location, Path.Combine(engine, "UnityEngine.dll"), true);
            return engine;
        }

        (int Code, string Output) Update(string assembly, string searchPath, string output)
            => Run("update", "-a", assembly, "-s", searchPath, "-o", output, "--api-version", "2.0", "--config-providers", Path.Combine(dir, "Api.dll"));

        int CallClient(string path)
        {
            // A collectible, unnamed load context; its Resolving handler loads dependencies such
            // as Api.dll from the test folder, so the client runs against the v2 API.
            var context = new AssemblyLoadContext(null, true);
            context.Resolving += (loader, name) => loader.LoadFromAssemblyPath(Path.Combine(dir, name.Name + ".dll"));
            // Loading from a copy of the bytes in memory leaves the file on disk unlocked.
            var client = context.LoadFromStream(new MemoryStream(File.ReadAllBytes(path)));
            return (int) client.GetType("Client").GetMethod("Call").Invoke(null, null);
        }

        // Compiles into this test's folder; the assembly is named after the file.
        string Compile(string file, string source, bool withPdb = false, params string[] references)
        {
            var path = Path.Combine(dir, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The assembly name is the file name without extension, so "v1/Api.dll" compiles an
            // assembly named "Api".
            var compilation = CSharpCompilation.Create(Path.GetFileNameWithoutExtension(path), new[] { CSharpSyntaxTree.ParseText(source) },
                Framework.Concat(references.Select(reference => MetadataReference.CreateFromFile(reference))),
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
            // When no .pdb is requested, pdb is null and the using statement skips it; Emit must
            // succeed or the test fails here.
            using (var image = File.Create(path))
            using (var pdb = withPdb ? File.Create(Path.ChangeExtension(path, ".pdb")) : null)
                Assert.True(compilation.Emit(image, pdb, options: new EmitOptions(debugInformationFormat: DebugInformationFormat.PortablePdb)).Success);
            return path;
        }

        static (int Code, string Output) Run(params string[] args)
        {
            // Console.Out is swapped so that Main's output can be captured, and it is restored in
            // finally even when Main throws.
            var previous = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                return (Program.Main(args), output.ToString());
            }
            finally
            {
                Console.SetOut(previous);
            }
        }
    }
}
