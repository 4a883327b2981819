// A plain stand-in for BepInEx 6's preloader patching API and UnityInfo, which real BepInEx 6 keeps in
// BepInEx.Preloader.Core and BepInEx.Unity.Common: only the members that this project's parts and
// example games call.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx.Preloader.Core.Patching
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PatcherPluginInfoAttribute : BepInPlugin
    {
        public PatcherPluginInfoAttribute(string GUID, string Name, string Version) : base(GUID, Name, Version) { }
    }

    // "_all" targets every assembly.
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class TargetAssemblyAttribute : Attribute
    {
        public TargetAssemblyAttribute(string targetAssembly) => TargetAssembly = targetAssembly;

        public string TargetAssembly { get; }
    }

    public class PatcherContext
    {
        // An assembly's file name to its path.
        public Dictionary<string, string> AvailableAssembliesPaths { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public abstract class BasePatcher
    {
        protected BasePatcher()
            => Log = Logger.CreateLogSource(GetType().GetCustomAttribute<PatcherPluginInfoAttribute>()?.Name ?? GetType().Name);

        public ManualLogSource Log { get; }
        public PatcherContext Context { get; set; }

        public virtual void Finalizer() { }
    }
}

namespace BepInEx.Unity.Common
{
    public static class UnityInfo
    {
        // The game's Unity version as the host reads it, kept here as its text, such as 2021.3.15f1.
        public static string Version { get; set; }
    }
}
