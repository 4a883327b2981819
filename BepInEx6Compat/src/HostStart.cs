extern alias BepInEx6;
using System.IO;
using BepInEx;

namespace BepInEx6Compat;

internal static partial class Host
{
    // Runs BepInEx 6's loader over the game as BepInEx 5 has it, so BepInEx 6 mods load from
    // BepInEx/plugins and keep their configs in BepInEx/config; only BepInEx 6's own settings file
    // lies in the compat folder. Its log goes to BepInEx 5's.
    internal static void Start()
    {
        string cfg = Path.Combine(Path.Combine(Plugin.CompatDir, "config"), "BepInEx.cfg");
        WriteDefaults(cfg);
        var paths = typeof(BepInEx6::BepInEx.Paths);
        foreach (var name in new[] { "ExecutablePath", "GameRootPath", "ManagedPath", "BepInExRootPath", "ConfigPath", "PluginPath" })
            Set(paths, name, typeof(Paths).GetProperty(name)!.GetValue(null));
        Set(paths, "BepInExConfigPath", cfg);

        BepInEx6::BepInEx.Logging.Logger.Listeners.Add(new Forwarder());
        var chainloader = new BepInEx6::BepInEx.Unity.Mono.Bootstrap.UnityChainloader();
        chainloader.Initialize();
        chainloader.Execute();
    }
}
