/*
 * A BepInEx preloader patcher that brings the cached, rebuilt Unity modules into the game. The
 * constructor runs CompatCache.Sync once and keeps its result in _cache. Patch then merges the
 * matching cached module into each UnityEngine assembly BepInEx patches. Finalizer loads cached
 * modules the game ships that aren't loaded yet and adds a resolve fallback to the cache folder. A
 * null or not-ready _cache turns both off.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Preloader.Core.Patching;
using BepInEx.Unity.Common;
using Mono.Cecil;

namespace NomadUnityCompat
{
    /// <summary>
    /// Runs in the BepInEx preloader: prepares the game's Unity assemblies with their stripped
    /// code put back (BepInEx\unity-compat) and merges that code into the game's UnityEngine
    /// assemblies as they are patched.
    /// </summary>
    [PatcherPluginInfo("talvotra.nomad.unitycompat", "Unity Compatibility", CompatCache.Version)]
    public sealed class UnityCompatPatcher : BasePatcher
    {
        /// <summary>
        /// Null when preparation threw, and left unset before the constructor runs Sync.
        /// </summary>
        CompatCache.Result _cache;

        public UnityCompatPatcher()
        {
            try
            {
                var unityVersion = UnityInfo.Version.ToString();
                // The unity-compat folder is removed from the search paths so the cache's own
                // output is never read back as input while rebuilding.
                _cache = CompatCache.Sync(Paths.BepInExRootPath, Paths.ManagedPath, unityVersion,
                    Paths.DllSearchPaths.Where(d => !SamePath(d, Path.Combine(Paths.BepInExRootPath, "unity-compat"))).ToArray(),
                    m => Log.LogInfo(m));
                // At most 20 warnings are logged to keep the log short.
                foreach (var w in _cache.Warnings.Take(20)) Log.LogWarning(w);
                if (_cache.Problem != null)
                    Log.LogWarning("Unity Compatibility is off: " + _cache.Problem + ". Open Nomad Mod Downloader > Check BepInEx to fix it.");
                else if (_cache.Rebuilt + _cache.Copied > 0)
                    Log.LogMessage($"Restored {_cache.Restored} stripped Unity members in {_cache.Rebuilt} module(s), added {_cache.Copied} module(s) the game doesn't ship.");
            }
            catch (Exception e) { Log.LogError("Unity Compatibility couldn't prepare the restored Unity files: " + e); _cache = null; }
        }

        /// <summary>
        /// Merges the restored code into each of the game's UnityEngine assemblies, unless that
        /// assembly already comes from the restored folder.
        /// </summary>
        [TargetAssembly("_all")]
        public bool Patch(AssemblyDefinition assembly, string fileName)
        {
            // Returning false leaves the assembly unchanged.
            if (_cache == null || !_cache.Ready) return false;
            if (!fileName.StartsWith("UnityEngine", StringComparison.OrdinalIgnoreCase)) return false;
            // Assemblies loaded from the cache folder itself are skipped, since they already carry
            // the restored code.
            if (!Context.AvailableAssembliesPaths.TryGetValue(fileName, out var gameFile) || IsInCompat(gameFile)) return false;

            var cached = Path.Combine(_cache.Folder, fileName);
            if (!File.Exists(cached)) return false;
            // The donor shares the target's resolver and is disposed after the merge. The result
            // is true only if the merge added something.
            using (var donor = AssemblyDefinition.ReadAssembly(cached, new ReaderParameters { AssemblyResolver = assembly.MainModule.AssemblyResolver }))
                return UnityMerger.Merge(assembly, donor).Total > 0;
        }

        public override void Finalizer()
        {
            if (_cache == null || !_cache.Ready) return;
            // Load every restored module the game ships that isn't loaded yet.
            var loaded = new System.Collections.Generic.HashSet<string>(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name), StringComparer.OrdinalIgnoreCase);
            int loads = 0;
            foreach (var restored in _cache.Files)
            {
                var name = Path.GetFileNameWithoutExtension(restored);
                // Modules that only exist in the cache, because the game doesn't ship them, are
                // not loaded eagerly. They are left to the resolve handler.
                if (loaded.Contains(name) || !File.Exists(Path.Combine(Paths.ManagedPath, Path.GetFileName(restored)))) continue;
                try { Assembly.LoadFrom(restored); loads++; }
                catch (Exception e) { Log.LogWarning("Couldn't load restored " + Path.GetFileName(restored) + ": " + e.Message); }
            }
            // Late redirect: a UnityEngine module that can't be resolved otherwise is served from
            // the restored files.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                // Only UnityEngine names that have a file in the cache folder are served. Any
                // other request returns null so other handlers can try.
                var name = new AssemblyName(e.Name).Name;
                var file = Path.Combine(_cache.Folder, name + ".dll");
                return name.StartsWith("UnityEngine", StringComparison.OrdinalIgnoreCase) && File.Exists(file)
                    ? Assembly.LoadFrom(file) : null;
            };
            Log.LogInfo($"Unity Compatibility ready ({_cache.Files.Count} restored module(s), {loads} loaded now).");
        }

        bool IsInCompat(string path)
            => _cache != null && SamePath(Path.GetDirectoryName(path), _cache.Folder);

        static bool SamePath(string a, string b)
        {
            // Compares full paths case-insensitively, ignoring trailing separators. A path that
            // can't be normalized counts as different.
            try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
    }
}
