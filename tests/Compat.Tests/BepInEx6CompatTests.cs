using Xunit;

namespace Compat.Tests;

// J1 and J2: BepInEx 6 mods in the BepInEx 5 example game.
public class BepInEx6CompatTests
{
    const string Cfg = "BepInEx/compat/BepInEx6/config/BepInEx.cfg";
    const string Mod6Line = "hello from a BepInEx 6 mod";

    // The BepInEx 6 mod's library lies in another subfolder; the BepInEx 5 mod ships its own beside it.
    static string NewGame() => Game.New(
        (Game.Part("BepInEx6Compat.dll"), "BepInEx/plugins/BepInEx6Compat.dll"),
        (Game.Part("BepInEx.Core.dll"), "BepInEx/compat/BepInEx6/BepInEx.Core.dll"),
        (Game.Fixture("Mod6.dll"), "BepInEx/plugins/Mod6/Mod6.dll"),
        (Game.Fixture("ModLib.dll"), "BepInEx/plugins/Libs/ModLib.dll"),
        (Game.Fixture("Mod5.dll"), "BepInEx/plugins/Mod5/Mod5.dll"),
        (Game.Fixture("ModLib.dll"), "BepInEx/plugins/Mod5/ModLib.dll"));

    [Fact]
    public void J1_BepInEx6ModsRunAndLogThroughBepInEx5()
    {
        var game = NewGame();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(game, Cfg))!);
        File.WriteAllText(Path.Combine(game, Cfg), "[Chainloader]\nOwnEntry = kept\n");

        var output = Game.Run("BepInEx5Game", game);
        Assert.EndsWith("Mod Six] " + Mod6Line, Assert.Single(Game.Lines(output, Mod6Line)));
        var cfg = File.ReadAllText(Path.Combine(game, Cfg));
        Assert.Contains("[Chainloader]\nOwnEntry = kept\n", cfg);
        Assert.Contains("UnityLogListening = false", cfg);
        Assert.Contains("[Logging.Console]\nEnabled = false", cfg);
        Assert.Contains("[Logging.Disk]\nEnabled = false", cfg);
    }

    [Fact]
    public void J2_AMissingOrBrokenRuntimeIsLoggedAndTheOtherPluginsStillLoad()
    {
        var game = NewGame();
        File.Delete(Path.Combine(game, "BepInEx/compat/BepInEx6/BepInEx.Core.dll"));
        var missing = Game.Run("BepInEx5Game", game);
        Assert.Single(Game.Lines(missing, "BepInEx 6's runtime is missing ("));
        Assert.Empty(Game.Lines(missing, Mod6Line));
        Assert.Single(Game.Lines(missing, "hello from a BepInEx 5 mod"));

        File.WriteAllText(Path.Combine(game, "BepInEx/compat/BepInEx6/BepInEx.Core.dll"), "not an assembly");
        var broken = Game.Run("BepInEx5Game", game);
        Assert.Single(Game.Lines(broken, "Couldn't start BepInEx 6 mods: "));
        Assert.Empty(Game.Lines(broken, Mod6Line));
        Assert.Single(Game.Lines(broken, "hello from a BepInEx 5 mod"));
    }
}
