using System.Diagnostics;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace Compat.Tests;

// Builds the fixtures once, lays out game folders and runs the example games on them, each start in
// a process of its own, as a game start is.
static class Game
{
    public const string UnityVersion = "2021.3.15f1";
    static readonly string Bin = AppContext.BaseDirectory;
    static readonly Lazy<string> Fixtures = new(BuildFixtures);
    /// <summary>
    /// Every dll in the runtime's own folder, the one holding the core library, is a reference for
    /// each fixture compile.
    /// </summary>
    static readonly string[] Framework = Directory.GetFiles(Path.GetDirectoryName(typeof(object).Assembly.Location)!, "*.dll");

    // A part or a stand-in, as the build put it beside the tests.
    public static string Part(string file) => Path.Combine(Bin, file);

    public static string Fixture(string file) => Path.Combine(Fixtures.Value, file);

    // A game folder holding the given files, each at its place relative to the folder.
    public static string New(params (string From, string To)[] files)
    {
        // Each call gets a new temporary folder, so games never share files, and Game_Data/Managed
        // exists even when nothing is copied there.
        var game = Directory.CreateTempSubdirectory("game").FullName;
        Directory.CreateDirectory(Path.Combine(game, "Game_Data", "Managed"));
        foreach (var (from, to) in files)
        {
            var target = Path.Combine(game, to);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // File.Copy does not overwrite here, so two entries with the same target make this
            // throw.
            File.Copy(from, target);
        }
        return game;
    }

    // A BepInEx 6 game with Unity Compatibility, the stripped module, the reference libraries and the Unity mod.
    public static string NewUnityGame() => New(
        (Part("NomadUnityCompat.dll"), "BepInEx/patchers/NomadUnityCompat.dll"),
        (Fixture("stripped/UnityEngine.CoreModule.dll"), "Game_Data/Managed/UnityEngine.CoreModule.dll"),
        (Fixture("UnityEngine.CoreModule.dll"), "BepInEx/unity-libs/2021.3.15/UnityEngine.CoreModule.dll"),
        (Fixture("UnityEngine.PhysicsModule.dll"), "BepInEx/unity-libs/2021.3.15/UnityEngine.PhysicsModule.dll"),
        (Fixture("UnityMod.dll"), "BepInEx/plugins/UnityMod/UnityMod.dll"));

    // Runs example/<example> on the game's Game.exe and returns what it printed.
    public static string Run(string example, string game, params string[] args)
    {
        // Bin ends with a separator, so for root/tests/Compat.Tests/bin/Debug/net10.0/ the first
        // GetDirectoryName gives .../net10.0, the second .../Debug, and the name is Debug.
        var configuration = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(Bin)))!;
        // Five ".." steps climb from net10.0 up through Debug, bin, Compat.Tests and tests to the
        // repository root.
        var root = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "..", ".."));
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(root, "example", example, "bin", configuration, "net10.0", example + ".dll"));
        start.ArgumentList.Add(Path.Combine(game, "Game.exe"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Standard error is drained asynchronously while standard output is read, so neither pipe
        // fills and stalls the child; errors are appended after the output.
        var errors = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd() + errors.Result;
        process.WaitForExit();
        return output;
    }

    /// <summary>
    /// Output is split on "\n" only, so a matched line may keep a trailing "\r".
    /// </summary>
    public static string[] Lines(string output, string text) => output.Split('\n').Where(l => l.Contains(text)).ToArray();

    static string BuildFixtures()
    {
        var dir = Directory.CreateTempSubdirectory("fixtures").FullName;
        // Order matters: the full module, the physics module and ModLib must exist before the mods
        // that reference their paths. Both CoreModule builds share a file name, so the stripped
        // one goes in a subfolder.
        Compile(dir, "stripped/UnityEngine.CoreModule", "UnityEngine.CoreModule.cs", null);
        var full = Compile(dir, "UnityEngine.CoreModule", "UnityEngine.CoreModule.cs", "FULL");
        var physics = Compile(dir, "UnityEngine.PhysicsModule", "UnityEngine.PhysicsModule.cs", null);
        var lib = Compile(dir, "ModLib", "ModLib.cs", null);
        Compile(dir, "Mod5", "Mod5.cs", null, lib, Part("BepInEx.dll"));
        Compile(dir, "Mod6", "Mod6.cs", null, lib, Part("BepInEx.Core.dll"));
        Compile(dir, "UnityMod", "UnityMod.cs", null, full, physics, Part("BepInEx.Core.dll"));
        return dir;
    }

    static string Compile(string dir, string output, string source, string? define, params string[] references)
    {
        var tree = CSharpSyntaxTree.ParseText(File.ReadAllText(Path.Combine(Bin, "Fixtures", source)),
            new CSharpParseOptions(preprocessorSymbols: define == null ? [] : [define]));
        var compilation = CSharpCompilation.Create(Path.GetFileName(output), [tree],
            Framework.Concat(references).Select(r => MetadataReference.CreateFromFile(r)),
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        var path = Path.Combine(dir, output + ".dll");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var result = compilation.Emit(path);
        // All diagnostics go into the message, so a fixture that fails to compile fails the test
        // with its errors.
        if (!result.Success) throw new InvalidOperationException(string.Join("\n", result.Diagnostics));
        return path;
    }
}
