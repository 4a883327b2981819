extern alias BepInEx5;
using System.Collections.Generic;
namespace BepInEx5Compat {
    // Mirror BepInEx 5's log events into BepInEx 6's log, each under its own source name ("BepInEx 5" when it has none),
    // so 5-era logging isn't lost and 5-only mods still log.
    internal sealed class Forwarder : BepInEx5::BepInEx.Logging.ILogListener {
        readonly Dictionary<string, BepInEx.Logging.ManualLogSource> _sources = new Dictionary<string, BepInEx.Logging.ManualLogSource>();
        public void LogEvent(object sender, BepInEx5::BepInEx.Logging.LogEventArgs e) {
            try {
                string name = e.Source?.SourceName ?? "BepInEx 5";
                BepInEx.Logging.ManualLogSource src;
                lock (_sources) if (!_sources.TryGetValue(name, out src)) _sources[name] = src = BepInEx.Logging.Logger.CreateLogSource(name);
                src.Log((BepInEx.Logging.LogLevel)e.Level, e.Data);
            } catch { /* logging must never break the game */ }
        }
        public void Dispose() { }
    }
}
