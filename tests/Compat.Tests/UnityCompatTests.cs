/*
 * First runs BepInEx 6's example game over a Unity fixture game and checks what Unity
 * Compatibility prints and keeps in BepInEx/unity-compat. Then it drives the merge directly: the
 * stripped CoreModule fixture is merged with the full one, written to memory, loaded, and its
 * types are probed through reflection. Last it calls CompatCache.Sync, checking what is rebuilt,
 * copied or dropped as files change, and how a Unity version maps to a libraries folder.
 */
using System.Reflection;
using Mono.Cecil;
using NomadUnityCompat;
using Xunit;

namespace Compat.Tests;

// Unity Compatibility in the BepInEx 6 example game, then the rules it rests on.
public class UnityCompatTests
{
    /// <summary>
    /// All three values come from code that only the reference libraries have: Mathf.Twice and
    /// Mathf.Added from the FULL CoreModule, and Physics from PhysicsModule.
    /// </summary>
    const string Works = "Twice(21) = 42, Added = 42, Gravity = -9.81";

    static string Start(string game) => Game.Run("BepInEx6Game", game, Game.UnityVersion);

    [Fact]
    public void RestoredFilesArePreparedOnceAndRemovedWithoutTheLibraries()
    {
        var game = Game.NewUnityGame();
        var first = Start(game);
        // The member count isn't fixed, hence \d+. CoreModule is the one module restored, and
        // PhysicsModule is the one added.
        Assert.Matches(@"Restored \d+ stripped Unity members in 1 module\(s\), added 1 module\(s\) the game doesn't ship\.", first);
        var compat = Path.Combine(game, "BepInEx", "unity-compat");
        // Ordinal order puts the uppercase "UnityEngine" names before "manifest.txt", since 'U'
        // sorts below 'm'.
        Assert.Equal(new[] { "UnityEngine.CoreModule.dll", "UnityEngine.PhysicsModule.dll", "manifest.txt" },
            Directory.GetFiles(compat).Select(Path.GetFileName).Order(StringComparer.Ordinal));

        var second = Start(game);
        // "Restor" matches any restore message, so the second run must reuse the files from the
        // first and still serve UnityMod.
        Assert.DoesNotContain("Restor", second);
        Assert.Single(Game.Lines(second, Works));

        // Deleting the reference libraries must empty the folder of DLLs. UnityMod then fails, and
        // the chainloader logs that failure under the mod's type name.
        Directory.Delete(Path.Combine(game, "BepInEx", "unity-libs"), true);
        var off = Start(game);
        Assert.Single(Game.Lines(off, "Unity Compatibility is off: the Unity 2021.3.15 libraries aren't installed"));
        Assert.Empty(Directory.GetFiles(compat, "*.dll"));
        Assert.Empty(Game.Lines(off, Works));
        Assert.Single(Game.Lines(off, "Couldn't load UnityMod"));
    }

    [Fact]
    public void AModCallingAStrippedMemberGetsTheRestoredValue()
    {
        var output = Start(Game.NewUnityGame());
        Assert.Contains("Unity Mod] Twice(21) = 42, Added = 42", output);
    }

    [Fact]
    public void RestoredModulesAreServedAfterPatching()
    {
        var output = Start(Game.NewUnityGame());
        Assert.Contains("Unity Compatibility ready (2 restored module(s), 0 loaded now).", output);
        Assert.Contains("Gravity = -9.81", output);
    }

    // The game's stripped module merged with the full reference library, loaded.
    static Assembly Merged(out AssemblyDefinition game)
    {
        // InMemory makes Cecil read the whole file at once, so no handle stays open on the fixture
        // while the merged module is written to a stream.
        game = AssemblyDefinition.ReadAssembly(Game.Fixture("stripped/UnityEngine.CoreModule.dll"), new ReaderParameters { InMemory = true });
        using var full = AssemblyDefinition.ReadAssembly(Game.Fixture("UnityEngine.CoreModule.dll"));
        Assert.Empty(UnityMerger.Merge(game, full).Warnings);
        using var stream = new MemoryStream();
        game.Write(stream);
        // Loading from bytes gives each call its own copy of the merged assembly.
        return Assembly.Load(stream.ToArray());
    }

    [Fact]
    public void Merge_TypeWithAStaticInitialiserKeepsTheGamesValuesAndGainsTheNewFields()
    {
        var merged = Merged(out _);
        var mathf = merged.GetType("UnityEngine.Mathf")!;
        // Kept keeps the game's 1 rather than the full library's 2, while Added still gets the 42
        // from the full library's initialiser.
        Assert.Equal(1, mathf.GetField("Kept")!.GetValue(null));
        Assert.Equal(42, mathf.GetField("Added")!.GetValue(null));
        // The game's initialiser reaches its return only by a branch.
        Assert.Equal(60, merged.GetType("UnityEngine.Time")!.GetField("Frames")!.GetValue(null));
    }

    [Fact]
    public void Merge_RestoresOverridesPropertiesAndEvents()
    {
        var type = Merged(out _).GetType("UnityEngine.Component")!;
        dynamic component = Activator.CreateInstance(type)!;
        Assert.Equal("restored component", component.ToString());
        ((IDisposable)component).Dispose();
        Assert.True(component.Disposed);

        type.GetProperty("Layer")!.SetValue(component, 5);
        Assert.Equal(5, type.GetProperty("Layer")!.GetValue(component));
        int raised = 0;
        type.GetEvent("Changed")!.AddEventHandler(component, new Action(() => raised++));
        component.Raise();
        Assert.Equal(1, raised);
    }

    [Fact]
    public void Merge_AddsNestedAndGenericTypesAndForwarders()
    {
        var merged = Merged(out var game);
        dynamic inner = Activator.CreateInstance(merged.GetType("UnityEngine.Outer+Inner")!)!;
        Assert.Equal("inner", inner.Name);

        var component = merged.GetType("UnityEngine.Component")!;
        var pool = merged.GetType("UnityEngine.Pool`1")!;
        // The new() constraint isn't a type, so IDisposable is the single constraint type
        // expected.
        Assert.Equal(typeof(IDisposable), Assert.Single(pool.GetGenericArguments()[0].GetGenericParameterConstraints()));
        dynamic componentPool = Activator.CreateInstance(pool.MakeGenericType(component))!;
        Assert.IsType(component, componentPool.Make());

        // The forwarder comes from the TypeForwardedTo attribute that only the FULL build
        // declares.
        Assert.Contains(game.MainModule.ExportedTypes, e => e.IsForwarder && e.FullName == "System.Uri");
    }

    [Fact]
    public void Cache_RebuildsAChangedGameModuleAndDeletesAModuleGoneFromTheReferences()
    {
        var game = Game.NewUnityGame();
        string bepinex = Path.Combine(game, "BepInEx"), managed = Path.Combine(game, "Game_Data", "Managed");
        CompatCache.Result Sync() => CompatCache.Sync(bepinex, managed, Game.UnityVersion, [], null);

        var first = Sync();
        Assert.True(first.Ready);
        // The first sync rebuilds CoreModule, which the game ships stripped, and copies
        // PhysicsModule, which the game lacks.
        Assert.Equal((1, 1), (first.Rebuilt, first.Copied));
        var unchanged = Sync();
        Assert.Equal((0, 0), (unchanged.Rebuilt, unchanged.Copied));

        // Moving CoreModule's write time a minute ahead makes it look changed, so only it is
        // rebuilt and nothing is copied.
        File.SetLastWriteTimeUtc(Path.Combine(managed, "UnityEngine.CoreModule.dll"), DateTime.UtcNow.AddMinutes(1));
        var changed = Sync();
        Assert.Equal((1, 0), (changed.Rebuilt, changed.Copied));

        // Once PhysicsModule is gone from the 2021.3.15 libraries, Files lists only the rebuilt
        // CoreModule.
        File.Delete(Path.Combine(bepinex, "unity-libs", "2021.3.15", "UnityEngine.PhysicsModule.dll"));
        var gone = Sync();
        Assert.Equal(new[] { "UnityEngine.CoreModule.dll" }, gone.Files.Select(Path.GetFileName));
    }

    /// <summary>
    /// A trailing build suffix such as "f1" is dropped, and a version without one comes back
    /// unchanged.
    /// </summary>
    [Theory]
    [InlineData("2021.3.15f1", "2021.3.15")]
    [InlineData("2021.3", "2021.3")]
    public void Cache_LibsVersionDropsTheBuildSuffix(string unity, string folder)
        => Assert.Equal(folder, CompatCache.LibsVersion(unity));
}
