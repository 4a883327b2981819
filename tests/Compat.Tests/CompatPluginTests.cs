/*
 * Each case builds a game folder holding the compatibility plugin for the other BepInEx, that
 * BepInEx's runtime under BepInEx/compat, one mod for each BepInEx and two copies of ModLib. It
 * then runs the own BepInEx's example game and checks the console output and the compat settings
 * file. The theories run both ways: (6, 5) puts BepInEx 6 mods in BepInEx 5's game, and (5, 6)
 * does the reverse.
 */
using Xunit;

namespace Compat.Tests;

// A compatibility plugin runs the mods of the other BepInEx (6 in BepInEx 5's example game, 5 in
// BepInEx 6's).
public class CompatPluginTests
{
    /// <summary>
    /// A path relative to the game folder, such as "BepInEx/compat/BepInEx6" for other = 6.
    /// </summary>
    static string Compat(int other) => $"BepInEx/compat/BepInEx{other}";
    /// <summary>
    /// The runtime's file name differs by BepInEx, so Runtime(5) is
    /// "BepInEx/compat/BepInEx5/BepInEx.dll" and Runtime(6) ends in "BepInEx.Core.dll".
    /// </summary>
    static string Runtime(int other) => Path.Combine(Compat(other), other == 6 ? "BepInEx.Core.dll" : "BepInEx.dll");
    /// <summary>
    /// The same text that ModLib.Greeting builds for "BepInEx " + n, which is the line each fixture
    /// mod logs from Awake.
    /// </summary>
    static string Line(int bepinex) => $"hello from a BepInEx {bepinex} mod";

    // The other BepInEx's mod has its library in another subfolder; the game's own mod ships its copy beside it.
    static string NewGame(int other, int own) => Game.New(
        (Game.Part($"BepInEx{other}Compat.dll"), $"BepInEx/plugins/BepInEx{other}Compat.dll"),
        (Game.Part(Path.GetFileName(Runtime(other))), Runtime(other)),
        (Game.Fixture($"Mod{other}.dll"), $"BepInEx/plugins/Mod{other}/Mod{other}.dll"),
        (Game.Fixture("ModLib.dll"), "BepInEx/plugins/Libs/ModLib.dll"),
        (Game.Fixture($"Mod{own}.dll"), $"BepInEx/plugins/Mod{own}/Mod{own}.dll"),
        (Game.Fixture("ModLib.dll"), $"BepInEx/plugins/Mod{own}/ModLib.dll"));

    /// <summary>
    /// Picks the example project that matches the game's own BepInEx, such as BepInEx5Game when own
    /// is 5.
    /// </summary>
    static string Start(string game, int own) => Game.Run($"BepInEx{own}Game", game, Game.UnityVersion);

    [Theory]
    [InlineData(6, 5)]
    [InlineData(5, 6)]
    public void TheOtherBepInExsModsRunAndLogOnce(int other, int own)
    {
        // The settings file is written before the run, so the assertions below can check that its
        // entry survives next to the settings the plugin sets.
        var game = NewGame(other, own);
        var cfg = Path.Combine(game, Compat(other), "config", "BepInEx.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(cfg)!);
        File.WriteAllText(cfg, "[Chainloader]\nOwnEntry = kept\n");

        var output = Start(game, own);
        // Assert.Single requires the mod's line exactly once. EndsWith checks the source name,
        // which the console listener right-aligns before "] ", so "Mod 6] hello from a BepInEx 6
        // mod" matches.
        Assert.EndsWith($"Mod {other}] {Line(other)}", Assert.Single(Game.Lines(output, Line(other))));
        var settings = File.ReadAllText(cfg);
        Assert.Contains("[Chainloader]\nOwnEntry = kept\n", settings);
        Assert.Contains("UnityLogListening = false", settings);
        Assert.Contains("[Logging.Console]\nEnabled = false", settings);
        Assert.Contains("[Logging.Disk]\nEnabled = false", settings);
    }

    [Theory]
    [InlineData(6, 5)]
    [InlineData(5, 6)]
    public void AMissingOrBrokenRuntimeIsLoggedAndTheOtherPluginsStillLoad(int other, int own)
    {
        var game = NewGame(other, own);
        // With the runtime gone, the other BepInEx's mod must not run, but the game's own mod
        // still logs its line once.
        File.Delete(Path.Combine(game, Runtime(other)));
        var missing = Start(game, own);
        Assert.Single(Game.Lines(missing, $"BepInEx {other}'s runtime is missing ("));
        Assert.Empty(Game.Lines(missing, Line(other)));
        Assert.Single(Game.Lines(missing, Line(own)));

        // A file that exists but isn't an assembly gives a different message from a missing one,
        // and still leaves the own mod loading.
        File.WriteAllText(Path.Combine(game, Runtime(other)), "not an assembly");
        var broken = Start(game, own);
        Assert.Single(Game.Lines(broken, $"Couldn't start BepInEx {other} mods: "));
        Assert.Empty(Game.Lines(broken, Line(other)));
        Assert.Single(Game.Lines(broken, Line(own)));
    }
}
