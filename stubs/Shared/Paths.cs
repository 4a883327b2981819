// A plain stand-in for BepInEx's Paths, shared by the BepInEx 5 and BepInEx 6 stand-ins.
using System.IO;

namespace BepInEx;

public static class Paths
{
    public static string ExecutablePath { get; private set; }
    public static string GameRootPath { get; private set; }
    public static string ManagedPath { get; private set; }
    public static string BepInExRootPath { get; private set; }
    public static string ConfigPath { get; private set; }
    public static string BepInExConfigPath { get; private set; }
    public static string PluginPath { get; private set; }
#if BEPINEX6
    public static string[] DllSearchPaths { get; private set; }
#endif

    // Everything follows from the game's executable: <game>/<exe name>_Data/Managed and <game>/BepInEx.
    public static void SetExecutablePath(string executablePath)
    {
        ExecutablePath = executablePath;
        GameRootPath = Path.GetDirectoryName(executablePath);
        ManagedPath = Path.Combine(GameRootPath, Path.GetFileNameWithoutExtension(executablePath) + "_Data", "Managed");
        BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
        ConfigPath = Path.Combine(BepInExRootPath, "config");
        BepInExConfigPath = Path.Combine(ConfigPath, "BepInEx.cfg");
        PluginPath = Path.Combine(BepInExRootPath, "plugins");
#if BEPINEX6
        DllSearchPaths = new[] { ManagedPath };
#endif
    }
}
