/*
 * Lets BepInEx 6 run beside BepInEx 5 without the two logging systems clashing. The extern alias
 * lets the same-named types of both versions be used side by side. A reflection helper sets static
 * properties, a config writer forces BepInEx 6's logging switches off while keeping every other
 * line, and a listener relays BepInEx 6 log events into BepInEx 5 log sources, one per source
 * name.
 */
extern alias BepInEx6;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BepInEx6Compat;

internal static partial class Host
{
    const BindingFlags Any = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>
    /// Invokes the setter with a null target, so it works only for static properties; a missing
    /// property or setter is silently skipped.
    /// </summary>
    static void Set(Type t, string prop, object? value)
    {
        var p = t.GetProperty(prop, Any);
        if (p?.GetSetMethod(true) != null) p.GetSetMethod(true).Invoke(null, new[] { value });
    }

    // Keeps BepInEx 6 off both logging backends so they don't collide with BepInEx 5, which
    // writes the log.
    static void WriteDefaults(string cfg)
    {
        var want = new Dictionary<string, Dictionary<string, string>>
        {
            ["Logging"] = new() { ["UnityLogListening"] = "false", ["LogConsoleToUnityLog"] = "false" },
            ["Logging.Console"] = new() { ["Enabled"] = "false" },
            ["Logging.Disk"] = new() { ["Enabled"] = "false" },
        };
        List<string> lines = File.Exists(cfg)
            ? File.ReadAllLines(cfg).ToList()
            : new List<string> { "## BepInEx 6 settings, used by BepInEx 6 Compatibility on BepInEx 5. Logging stays off: BepInEx 5 writes the log." };

        foreach (var section in want)
        {
            // A section header must match exactly after trimming; if none is found, a blank line
            // and the header are appended to the end.
            int header = lines.FindIndex(l => l.Trim() == "[" + section.Key + "]");
            if (header < 0) { lines.Add(""); lines.Add("[" + section.Key + "]"); header = lines.Count - 1; }
            // The section ends at the next line starting with "[" or at the end of the file, so
            // keys are only looked for and added inside their own section.
            int end = lines.FindIndex(header + 1, l => l.TrimStart().StartsWith("["));
            if (end < 0) end = lines.Count;
            foreach (var kv in section.Value)
            {
                // A key matches on the text before its first "=", so "Enabled = true" is rewritten
                // in place as "Enabled = false".
                int k = lines.FindIndex(header + 1, end - header - 1, l => l.Split('=')[0].Trim() == kv.Key);
                string written = kv.Key + " = " + kv.Value;
                // Missing keys go at the section's end, and end moves forward so the next missing
                // key lands after this one.
                if (k >= 0) lines[k] = written; else { lines.Insert(end, written); end++; }
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(cfg)!);
        File.WriteAllLines(cfg, lines.ToArray());
    }
}

// Takes BepInEx 6's logging and routes it through BepInEx 5's own logger instead.
internal sealed class Forwarder : BepInEx6::BepInEx.Logging.ILogListener
{
    readonly Dictionary<string, BepInEx.Logging.ManualLogSource> _sources = new();

    /// <summary>
    /// Takes every level and leaves any filtering to BepInEx 5.
    /// </summary>
    public BepInEx6::BepInEx.Logging.LogLevel LogLevelFilter => BepInEx6::BepInEx.Logging.LogLevel.All;

    public void LogEvent(object? sender, BepInEx6::BepInEx.Logging.LogEventArgs e)
    {
        try
        {
            string name = e.Source?.SourceName ?? "BepInEx 6";
            BepInEx.Logging.ManualLogSource src;
            lock (_sources)
            {
                // Each source name gets one BepInEx 5 source, created on first use and cached; the
                // lock guards the shared dictionary.
                if (!_sources.TryGetValue(name, out src!)) _sources[name] = src = BepInEx.Logging.Logger.CreateLogSource(name);
            }
            // The cast maps levels by numeric value, so each BepInEx 6 level becomes the BepInEx 5
            // level with the same number.
            src.Log((BepInEx.Logging.LogLevel)e.Level, e.Data);
        }
        catch { }
    }

    public void Dispose() { }
}
