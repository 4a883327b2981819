// A plain stand-in for BepInEx's plugin attribute, plugin base class and chainloader, shared by the
// BepInEx 5 and BepInEx 6 stand-ins. Unity's MonoBehaviour is left out: a plugin is a plain object
// whose Awake the chainloader calls.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Mono.Cecil;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }
}

#if BEPINEX6
namespace BepInEx.Unity.Mono
#else
namespace BepInEx
#endif
{
    public abstract class BaseUnityPlugin
    {
        protected BaseUnityPlugin()
            => Logger = BepInEx.Logging.Logger.CreateLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);

        protected ManualLogSource Logger { get; }
    }
}

#if BEPINEX6
namespace BepInEx.Unity.Mono.Bootstrap
{
    public class UnityChainloader
    {
        public void Initialize(string gameExePath = null)
        {
            if (gameExePath != null) Paths.SetExecutablePath(gameExePath);
        }

        public void Execute() => LoadPlugins();
#else
namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static void Initialize(string gameExePath, bool startConsole = true)
        {
            if (gameExePath != null) Paths.SetExecutablePath(gameExePath);
        }

        public static void Start() => LoadPlugins();
#endif
        static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        // Plugin classes are found with Mono.Cecil, so that a plugin assembly's other types are never
        // loaded; only the plugin class itself is, and its Awake runs.
        static void LoadPlugins()
        {
            if (!Directory.Exists(Paths.PluginPath)) return;
            foreach (var file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                string[] plugins;
                try
                {
                    using (var module = ModuleDefinition.ReadModule(file))
                        plugins = module.Types.Where(IsPlugin).Select(t => t.FullName).ToArray();
                }
                catch (Exception e) { Log.LogWarning($"Skipping {file}: {e.Message}"); continue; }

                foreach (var name in plugins)
                {
                    try
                    {
                        var type = Assembly.LoadFrom(file).GetType(name, true);
                        var info = type.GetCustomAttribute<BepInPlugin>();
                        Log.LogInfo($"Loading [{info.Name} {info.Version}]");
                        var plugin = Activator.CreateInstance(type);
                        type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);
                    }
                    catch (Exception e) { Log.LogError($"Couldn't load {name}: {(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e)}"); }
                }
            }
        }

        // A class of this BepInEx's own that derives from its BaseUnityPlugin and has a BepInPlugin attribute.
        static bool IsPlugin(TypeDefinition t)
            => !t.IsAbstract && t.BaseType?.FullName == typeof(BaseUnityPlugin).FullName
               && t.CustomAttributes.Any(a => a.AttributeType.FullName == typeof(BepInPlugin).FullName);
    }
}
