/*
 * Keeps a folder of rebuilt Unity modules under the BepInEx root in step with the game's managed
 * folder and a versioned set of reference libraries. Sync reads a manifest to decide which modules
 * are stale. The manifest holds a header stamp of the Unity and compat versions, then one
 * name=sources line per module, where sources is the size and write time of the game file and of
 * the reference file. Each stale game module is read into memory, merged with its reference
 * declaration through UnityMerger, and written only after all merges finish. Reference modules the
 * game lacks are copied as they are. Entries that fail are left out of the rewritten manifest, so
 * the next run retries them.
 */
using System.IO;
using System.Linq;
using Mono.Cecil;

namespace NomadUnityCompat
{
    /// <summary>
    /// Builds the game's Unity assemblies with their stripped code put back (the ones in
    /// BepInEx\unity-compat). Pure file work, no Preloader API.
    /// </summary>
    public static class CompatCache
    {
        /// <summary>
        /// Part of the manifest header stamp, so changing it makes every module stale on the next
        /// Sync.
        /// </summary>
        public const string Version = "1.0.0";
        public const string ManifestName = "manifest.txt";

        /// <summary>
        /// Ready is true only when the folder holds at least one dll. Problem is set only when the
        /// reference libraries are missing, and the counts then stay at zero.
        /// </summary>
        public sealed class Result
        {
            public string Folder;
            public bool Ready;
            public int Rebuilt;
            public int Restored;
            public int Copied;
            public string Problem;
            public readonly System.Collections.Generic.List<string> Files = new System.Collections.Generic.List<string>();
            public readonly System.Collections.Generic.List<string> Warnings = new System.Collections.Generic.List<string>();
        }

        public static Result Sync(string bepinexDir, string managedDir, string unityVersion, string[] searchDirs, System.Action<string> log)
        {
            var result = new Result { Folder = Path.Combine(bepinexDir, "unity-compat") };
            var libsVersion = LibsVersion(unityVersion);
            var libsDir = Path.Combine(Path.Combine(bepinexDir, "unity-libs"), libsVersion);
            var manifest = Path.Combine(result.Folder, ManifestName);

            // An absent or unreadable manifest comes back empty, which counts as outdated, so
            // every module is rebuilt.
            var stored = ReadManifest(manifest);    // first entry: unity version + compat version

            // Without reference libraries, files left from earlier runs are deleted and the result
            // returns with Ready false.
            if (!Directory.Exists(libsDir) || !Directory.GetFiles(libsDir, "UnityEngine*.dll").Any())
            {
                Clear(result.Folder);
                result.Problem = "the Unity " + libsVersion + " libraries aren't installed (BepInEx\\unity-libs\\" + libsVersion + ")";
                return result;
            }

            Directory.CreateDirectory(result.Folder);
            var stamp = "unity=" + unityVersion + ";compat=" + Version;
            var updated = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            // Outdated when there is no header or it differs from the current stamp, for example
            // after the Unity version changes from 2021.3.5f1 to 2021.3.6f1.
            var outdated = !stored.TryGetValue("", out var have) || have != stamp;
            if (outdated) Clear(result.Folder);      // a game update or compat update: start over

            var gameFiles = Directory.GetFiles(managedDir, "UnityEngine*.dll").ToDictionary(Path.GetFileName, f => f, System.StringComparer.OrdinalIgnoreCase);
            var refs = Directory.GetFiles(libsDir, "UnityEngine*.dll").ToDictionary(Path.GetFileName, f => f, System.StringComparer.OrdinalIgnoreCase);
            var stale = new System.Collections.Generic.List<string>();
            foreach (var name in refs.Keys)
            {
                var gameFile = gameFiles.TryGetValue(name, out var g) ? g : null;
                // For a reference module the game doesn't ship, the game half is "-", giving
                // something like "-|2048:637000000000000000". Any change in either file's size or
                // write time changes this string.
                var sources = Stamp(gameFile) + "|" + Stamp(refs[name]);
                updated[name] = sources;
                var cached = Path.Combine(result.Folder, name);
                // Stale if everything is outdated, the module has no manifest entry, its sources
                // differ, or its cached file has vanished.
                if (outdated || !stored.TryGetValue(name, out var storedSources) || storedSources != sources || !File.Exists(cached))
                    stale.Add(name);
            }
            // Files no longer among the reference libraries.
            foreach (var f in Directory.GetFiles(result.Folder, "*.dll"))
                if (!refs.ContainsKey(Path.GetFileName(f))) TryDelete(f);

            if (stale.Count > 0)
            {
                if (log != null) log($"Restoring stripped Unity code in {stale.Count} module(s) (only after an install or a game update)...");
                // The game modules are resolved from the search folders plus the managed folder,
                // while the reference declarations are resolved from the versioned libraries
                // first.
                var resolver = new Resolver();
                foreach (var d in searchDirs.Concat(new[] { managedDir }))
                    if (Directory.Exists(d)) resolver.AddSearchDirectory(d);
                var references = new DefaultAssemblyResolver();
                references.AddSearchDirectory(libsDir);
                foreach (var d in searchDirs) if (Directory.Exists(d)) references.AddSearchDirectory(d);

                var prepared = new System.Collections.Generic.List<(string name, AssemblyDefinition implementation)>();
                var keep = new System.Collections.Generic.List<AssemblyDefinition>();
                // Each stale game module is read and registered before any merge runs, so a merge
                // that refers to another stale module resolves to the in-memory copy being rebuilt
                // rather than the file on disk.
                try
                {
                    foreach (var name in stale)
                    {
                        // Names the game doesn't ship are skipped here and copied from the
                        // references further down.
                        if (!gameFiles.TryGetValue(name, out var gameFile)) continue;
                        // InMemory loads the whole file, so no handle on the game file stays open
                        // while the modules are merged and written.
                        var implementation = AssemblyDefinition.ReadAssembly(gameFile, new ReaderParameters { AssemblyResolver = resolver, InMemory = true });
                        resolver.Register(implementation);
                        keep.Add(implementation);
                        prepared.Add((name, implementation));
                    }

                    foreach (var (name, implementation) in prepared)
                    {
                        var refFile = refs[name];
                        // Each declaration is disposed right after its merge, while the
                        // implementations stay open in keep until writing is done.
                        using (var declaration = AssemblyDefinition.ReadAssembly(refFile, new ReaderParameters { AssemblyResolver = references }))
                        {
                            var merged = UnityMerger.Merge(implementation, declaration);
                            result.Restored += merged.Total;
                            foreach (var warning in merged.Warnings) result.Warnings.Add(name + ": " + warning);
                        }
                    }

                    // Written only once every module has been merged.
                    foreach (var (name, implementation) in prepared)
                    {
                        var cached = Path.Combine(result.Folder, name);
                        // Writing to a temp file and then moving it means a failed write never
                        // leaves a half-written module under the final name.
                        var temp = cached + ".tmp";
                        try
                        {
                            implementation.Write(temp);
                            TryDelete(cached);
                            File.Move(temp, cached);
                            result.Rebuilt++;
                        }
                        catch (System.Exception e)
                        {
                            TryDelete(temp);
                            TryDelete(cached);
                            // Dropping the entry keeps it out of the manifest, so the next Sync
                            // sees it as stale and tries again.
                            updated.Remove(name);
                            result.Warnings.Add(name + ": couldn't write the restored module (" + e.Message + "); the game's own copy is used.");
                        }
                    }
                }
                finally { foreach (var a in keep) a.Dispose(); resolver.Dispose(); references.Dispose(); }

                foreach (var name in stale.Where(n => !gameFiles.ContainsKey(n)))
                {
                    // Overwrites any older copy. A failure likewise drops the manifest entry so
                    // the copy is retried.
                    try { File.Copy(refs[name], Path.Combine(result.Folder, name), true); result.Copied++; }
                    catch (System.Exception e) { updated.Remove(name); result.Warnings.Add(name + ": " + e.Message); }
                }
                // The new manifest lists every reference module except those that failed, with the
                // current stamp as its header.
                WriteManifest(manifest, stamp, updated);
            }
            else if (outdated)
            {
                WriteManifest(manifest, stamp, updated);
            }
            // Lists every dll now in the folder, both merged and copied modules.
            result.Files.AddRange(Directory.GetFiles(result.Folder, "*.dll"));
            result.Ready = result.Files.Count > 0;
            return result;
        }

        /// <summary>Which BepInEx\unity-libs\&lt;folder&gt; holds the reference DLLs for this build.</summary>
        public static string LibsVersion(string unityVersion)
        {
            // Example: "2021.3.5f1" splits into "2021", "3" and "5f1". The patch keeps its leading
            // digits "5", giving "2021.3.5". A null version yields "", and fewer than three parts
            // are returned unchanged.
            var parts = (unityVersion ?? "").Split('.');
            if (parts.Length < 3) return unityVersion ?? "";
            var patch = new string(parts[2].TakeWhile(char.IsDigit).ToArray());
            return parts[0] + "." + parts[1] + "." + patch;
        }

        // File size + write time of the game's module and of the versioned reference copy: decides
        // when the merged files have to be rebuilt (a game update or a changed reference DLL).
        static string Stamp(string file)
        {
            // A missing game file stamps as "-" so it still compares consistently in the manifest.
            if (file == null) return "-";
            var i = new FileInfo(file);
            return i.Length + ":" + i.LastWriteTimeUtc.Ticks;
        }

        /// <summary>
        /// Exposes the protected RegisterAssembly so modules already read into memory are handed
        /// out before any lookup on disk.
        /// </summary>
        sealed class Resolver : DefaultAssemblyResolver
        {
            public void Register(AssemblyDefinition a) => RegisterAssembly(a);
        }

        static System.Collections.Generic.Dictionary<string, string> ReadManifest(string path)
        {
            var m = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(path)) return m;
                var lines = File.ReadAllLines(path);
                // The header goes under a key no module line can produce, because a module line
                // needs at least one character before '='.
                if (lines.Length > 0) m[""] = lines[0];     // version header
                foreach (var line in lines.Skip(1))
                {
                    var i = line.IndexOf('=');
                    // Lines without '=', or that start with it, are ignored.
                    if (i > 0) m[line.Substring(0, i)] = line.Substring(i + 1);
                }
            }
            catch { /* no cache yet */ }
            return m;
        }

        static void WriteManifest(string path, string header, System.Collections.Generic.Dictionary<string, string> m)
        {
            var lines = new System.Collections.Generic.List<string> { header };
            // Sorted by name so the manifest is written in a stable order.
            lines.AddRange(m.OrderBy(k => k.Key, System.StringComparer.OrdinalIgnoreCase).Select(k => k.Key + "=" + k.Value));
            File.WriteAllLines(path, lines.ToArray());
        }

        /// <summary>
        /// Deletes only the files at the top level of the folder. Files that can't be deleted are
        /// left in place.
        /// </summary>
        static void Clear(string folder)
        {
            if (!Directory.Exists(folder)) return;
            foreach (var f in Directory.GetFiles(folder)) TryDelete(f);
        }

        static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { /* in use */ } }
    }
}
