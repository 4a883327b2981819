/*
 * Runs as a BepInEx 5 plugin that, on its first Awake, checks that the BepInEx 6 core is present,
 * hooks assembly resolution, and then starts the host. Resolve answers failed loads by trying, in
 * order, already loaded assemblies, the compat folder, BepInEx 5's core folder, and a recursive
 * search of the plugins folder.
 */
using BepInEx;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInExLogging = BepInEx.Logging;

namespace BepInEx6Compat;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "talvotra.bepinex6compat";
    public const string Name = "BepInEx 6 Compatibility";
    public const string Version = "1.0.0";

    internal static BepInExLogging.ManualLogSource? Log;
    private static bool _started;

    // Nomad drops a BepInEx 6 runtime here.
    internal static string CompatDir =>
        Path.Combine(Path.Combine(Paths.BepInExRootPath, "compat"), "BepInEx6");

    void Awake()
    {
        Log = Logger;
        // The static flag makes the setup run once per process even if Awake runs again, though
        // Log is still updated each time.
        if (_started) return;
        _started = true;

        string core = Path.Combine(CompatDir, "BepInEx.Core.dll");
        if (!File.Exists(core))
        {
            Logger.LogError($"BepInEx 6's runtime is missing ({core}), so BepInEx 6 mods can't load. " +
                            "Reinstall BepInEx with Nomad Mod Downloader.");
            return;
        }

        // Registered before Host.Start so that BepInEx 6 assemblies referenced during startup can
        // be found.
        AppDomain.CurrentDomain.AssemblyResolve += Resolve;

        try { Host.Start(); }
        catch (Exception e) { Logger.LogError("Couldn't start BepInEx 6 mods: " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e)); }
    }

    // Looks across the loaded assemblies, the compat folder, BepInEx 5's own core, and anywhere under BepInEx/plugins.
    static Assembly? Resolve(object sender, ResolveEventArgs args)
    {
        string name;
        // An unparsable name returns null, so the runtime falls back to its normal failure.
        try { name = new AssemblyName(args.Name).Name!; } catch { return null; }

        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                // Dynamic assemblies have no file behind them; skip those.
                if (asm.ManifestModule is System.Reflection.Emit.ModuleBuilder) continue;
                // Returning an assembly that is already loaded, matched without regard to case,
                // keeps a second copy from being loaded.
                if (string.Equals(asm.GetName().Name, name, StringComparison.OrdinalIgnoreCase)) return asm;
            }
            catch { }
        }

        // The compat folder is tried before BepInEx 5's core, so the BepInEx 6 copy wins when both
        // hold a DLL of the same name.
        var dirs = new[] { CompatDir, Path.Combine(Paths.BepInExRootPath, "core") };
        foreach (var dir in dirs)
        {
            var path = Path.Combine(dir, name + ".dll");
            if (File.Exists(path)) return Assembly.LoadFrom(path);
        }
        try
        {
            // The first match anywhere under plugins is used, and filesystem errors are ignored.
            var found = Directory.GetFiles(Paths.PluginPath, name + ".dll", SearchOption.AllDirectories).FirstOrDefault();
            if (found != null) return Assembly.LoadFrom(found);
        }
        catch { }

        return null;
    }
}
