// A plain stand-in for BepInEx's logging, shared by the BepInEx 5 and BepInEx 6 stand-ins: only the
// members that this project's parts and example games call. It holds no console or disk listener.
using System;
using System.Collections.Generic;
using System.Linq;

namespace BepInEx.Logging;

[Flags]
public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

public class LogEventArgs : EventArgs
{
    public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }

    public object Data { get; }
    public LogLevel Level { get; }
    public ILogSource Source { get; }
}

public interface ILogSource
{
    string SourceName { get; }
}

public interface ILogListener : IDisposable
{
#if BEPINEX6
    LogLevel LogLevelFilter { get; }
#endif
    void LogEvent(object sender, LogEventArgs eventArgs);
}

public class ManualLogSource : ILogSource
{
    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public string SourceName { get; }

    // Hands the line to every listener; a copy is walked, since a listener may add another.
    public void Log(LogLevel level, object data)
    {
        foreach (var listener in Logger.Listeners.ToArray()) listener.LogEvent(this, new LogEventArgs(data, level, this));
    }

    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogMessage(object data) => Log(LogLevel.Message, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
}

public static class Logger
{
    public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

    public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
}
