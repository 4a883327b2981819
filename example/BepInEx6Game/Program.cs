// Plays a Unity game that has BepInEx 6 installed, doing the host's part and no more: it sets the paths
// and the Unity version, prints BepInEx's log as its console does, runs the preloader's patchers over
// the game's assemblies and starts the chainloader. The parts are loaded from the game folder.
// Usage: dotnet run --project example/BepInEx6Game -- <game folder>/Game.exe <Unity version>
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Preloader.Core.Patching;
using BepInEx.Unity.Common;
using BepInEx.Unity.Mono.Bootstrap;
using Mono.Cecil;

Paths.SetExecutablePath(Path.GetFullPath(args[0]));
UnityInfo.Version = args[1];
Logger.Listeners.Add(new ConsoleListener());

// The game loads its own assemblies from its folders, and a patched one from memory, which .NET finds
// by name only through this handler.
var patched = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
{
    var fileName = new AssemblyName(e.Name).Name + ".dll";
    if (patched.TryGetValue(fileName, out var assembly)) return assembly;
    var file = Paths.DllSearchPaths.Select(d => Path.Combine(d, fileName)).FirstOrDefault(File.Exists);
    return file == null ? null : Assembly.LoadFrom(file);
};

Preload(patched);
var chainloader = new UnityChainloader();
chainloader.Initialize();
chainloader.Execute();

// Each patcher in BepInEx/patchers runs its [TargetAssembly] methods on the assemblies they target;
// an assembly that one of them changed is the one the game loads.
static void Preload(Dictionary<string, Assembly> patched)
{
    var context = new PatcherContext();
    foreach (var dir in Paths.DllSearchPaths.Where(Directory.Exists))
        foreach (var file in Directory.GetFiles(dir, "*.dll")) context.AvailableAssembliesPaths[Path.GetFileName(file)] = file;

    var patcherDir = Path.Combine(Paths.BepInExRootPath, "patchers");
    var patchers = (Directory.Exists(patcherDir) ? Directory.GetFiles(patcherDir, "*.dll") : [])
        .SelectMany(file => Assembly.LoadFrom(file).GetTypes())
        .Where(t => t.IsSubclassOf(typeof(BasePatcher)) && !t.IsAbstract)
        .Select(t => (BasePatcher)Activator.CreateInstance(t)!).ToList();
    foreach (var patcher in patchers) patcher.Context = context;

    var resolver = new DefaultAssemblyResolver();
    foreach (var dir in Paths.DllSearchPaths) resolver.AddSearchDirectory(dir);
    foreach (var (fileName, path) in context.AvailableAssembliesPaths)
    {
        using var assembly = AssemblyDefinition.ReadAssembly(path, new ReaderParameters { AssemblyResolver = resolver });
        bool changed = false;
        foreach (var patcher in patchers)
            foreach (var method in patcher.GetType().GetMethods())
                foreach (var target in method.GetCustomAttributes<TargetAssemblyAttribute>())
                    if (target.TargetAssembly == "_all" || target.TargetAssembly == fileName)
                        changed |= (bool)method.Invoke(patcher, [assembly, fileName])!;
        if (!changed) continue;
        using var stream = new MemoryStream();
        assembly.Write(stream);
        patched[fileName] = Assembly.Load(stream.ToArray());
    }
    foreach (var patcher in patchers) patcher.Finalizer();
}

sealed class ConsoleListener : ILogListener
{
    public LogLevel LogLevelFilter => LogLevel.All;

    public void LogEvent(object sender, LogEventArgs e) => Console.WriteLine($"[{e.Level,-7}:{e.Source.SourceName,10}] {e.Data}");

    public void Dispose() { }
}
