// Plays a Unity game that has BepInEx 5 installed, doing the host's part and no more: it prints
// BepInEx's log as its console does and starts the chainloader. The parts are loaded from the game folder.
// Usage: dotnet run --project example/BepInEx5Game -- <game folder>/Game.exe
using BepInEx.Bootstrap;
using BepInEx.Logging;

Logger.Listeners.Add(new ConsoleListener());
Chainloader.Initialize(Path.GetFullPath(args[0]));
Chainloader.Start();

sealed class ConsoleListener : ILogListener
{
    public void LogEvent(object sender, LogEventArgs e) => Console.WriteLine($"[{e.Level,-7}:{e.Source.SourceName,10}] {e.Data}");

    public void Dispose() { }
}
