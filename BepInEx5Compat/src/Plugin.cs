extern alias BepInEx5;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.Mono;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BepInEx5Compat {

    /// <summary>
    /// Runs BepInEx 5 plugins inside BepInEx 6: starts 5's loader and mirrors 5's logging into 6's log.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin {
        public const string Guid = "talvotra.bepinex5compat";
        public const string Name = "BepInEx 5 Compatibility";
        public const string Version = "1.0.0";
        internal static ManualLogSource Log;
        static bool _started;
        internal static string CompatDir => Path.Combine(Paths.BepInExRootPath, "compat", "BepInEx5");
        private void Awake() { // This runs inside 6's Chainloader (not a Preloader patcher)
            Log = Logger;
            // Log is still updated above, but 5's loader and the resolver are set up once per
            // process, even if Awake runs again.
            if (_started) return;
            _started = true;
            string dll = Path.Combine(CompatDir, "BepInEx.dll");
            if (!File.Exists(dll)) {
                Logger.LogError("BepInEx 5's runtime is missing (" + dll + "), so BepInEx 5 mods can't load. Reinstall BepInEx with Nomad Mod Downloader.");
                return;
            }
            // References that don't resolve on their own are looked up among BepInEx 5's files and the mods' folders.
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;

            try { Host.Start(); }
            catch (Exception e) { Logger.LogError("Couldn't start BepInEx 5 mods: " + ((e is TargetInvocationException && e.InnerException != null) ? e.InnerException : e)); }
        }

        // Finds an assembly by name: already loaded, in the compat or runtime folder, then anywhere in a mod's folder.
        static Assembly Resolve(object sender, ResolveEventArgs args) {
            string name;
            try { name = new AssemblyName(args.Name).Name; } catch { return null; }
            // An assembly that is already loaded is returned first, so a second copy isn't loaded
            // from disk.
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies()) {
                try { if (!a.IsDynamic() && string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase)) return a; }
                catch { } // a dynamic assembly can't be asked about like this
            }
            foreach (var dir in new[] { CompatDir, Path.Combine(Paths.BepInExRootPath, "core") }) {
                string p = Path.Combine(dir, name + ".dll");
                if (File.Exists(p)) return Assembly.LoadFrom(p);
            }
            try {
                // If a name exists in several mod folders, the first file found wins. A missing
                // plugins folder throws, and the lookup then returns null.
                string p = Directory.GetFiles(Paths.PluginPath, name + ".dll", SearchOption.AllDirectories).FirstOrDefault();
                if (p != null) return Assembly.LoadFrom(p);
            } catch { }
            return null;
        }
    }
    /// <summary>
    /// If the check itself throws, the assembly is treated as not dynamic.
    /// </summary>
    internal static class AssemblyExt { public static bool IsDynamic(this Assembly a) { try { return a.ManifestModule is System.Reflection.Emit.ModuleBuilder; } catch { return false; } } }
    /// <summary>Starts BepInEx 5's loader on top of BepInEx 6.</summary>
    internal static class Host {
        const System.Reflection.BindingFlags Any =
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
            | System.Reflection.BindingFlags.Static;

        static void Set(Type t, string prop, object value) {
            // Static property, public or not.
            t.GetProperty(prop, Any)?.GetSetMethod(true)?.Invoke(null, new object[] { value });
        }

        // Runs BepInEx 5's loader over the game as BepInEx 6 has it, so BepInEx 5 mods load from
        // BepInEx/plugins and keep their configs in BepInEx/config; only BepInEx 5's own settings
        // file lies in the compat folder. Its log goes to BepInEx 6's.
        internal static void Start() {
            string cfg = Path.Combine(Plugin.CompatDir, "config", "BepInEx.cfg");
            WriteDefaults(cfg);
            var paths = typeof(BepInEx5::BepInEx.Paths);
            foreach (var name in new[] { "ExecutablePath", "GameRootPath", "ManagedPath", "BepInExRootPath", "ConfigPath", "PluginPath" })
                Set(paths, name, typeof(Paths).GetProperty(name).GetValue(null));
            Set(paths, "BepInExConfigPath", cfg);
            BepInEx5::BepInEx.Logging.Logger.Listeners.Add(new Forwarder());
            BepInEx5::BepInEx.Bootstrap.Chainloader.Initialize(null, false);
            BepInEx5::BepInEx.Bootstrap.Chainloader.Start();
        }

        // Seed the config 5 reads so it can't open its own log or console over 6's.
        // Other existing entries and comments are kept.
        static void WriteDefaults(string cfg) {
            var want = new Dictionary<string, Dictionary<string, string>> {
                ["Logging"] = new Dictionary<string, string>{ ["UnityLogListening"]="false", ["LogConsoleToUnityLog"]="false" },
                ["Logging.Console"] = new Dictionary<string, string>{ ["Enabled"]="false" },
                ["Logging.Disk"] = new Dictionary<string, string>{ ["Enabled"]="false" },
            };
            var lines = File.Exists(cfg)
                ? File.ReadAllLines(cfg).ToList()
                : new List<string>{ "## BepInEx 5 settings, used by BepInEx 5 Compatibility on BepInEx 6. Logging stays off: BepInEx 6 writes the log." };
            foreach (var section in want) {
                // A section header matches only when the whole trimmed line is "[Name]", so a
                // header with trailing text counts as missing and gets appended again.
                int start = lines.FindIndex(l => l.Trim() == "[" + section.Key + "]");
                // A missing section is appended after a blank line, and start points at its
                // header, so the search below covers nothing and every key is inserted.
                if (start < 0) { lines.Add(""); lines.Add("[" + section.Key + "]"); start = lines.Count - 1; }
                // The section runs up to the next line starting with "[", or to the end of the
                // file. For example, with "[Logging]" at 0 and "[Logging.Console]" at 3, the keys
                // are searched in lines 1 and 2 only.
                int end = lines.FindIndex(start + 1, l => l.TrimStart().StartsWith("["));
                if (end < 0) end = lines.Count;
                foreach (var kv in section.Value) {
                    // Only this section's lines are searched, so a key with the same name in
                    // another section is left alone. The key is the text before the first "=",
                    // trimmed.
                    int i = lines.FindIndex(start + 1, end - start - 1, l => l.Split('=')[0].Trim() == kv.Key);
                    string entry = kv.Key + " = " + kv.Value;
                    // New keys go just before the next header so they stay inside this section.
                    // Moving end forward keeps later inserts after this one.
                    if (i >= 0) lines[i] = entry; else { lines.Insert(end, entry); end++; }
                }
            }
            // This creates the folder when 5's settings are written for the first time.
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            File.WriteAllLines(cfg, lines.ToArray());
        }
    }
}
