// A BepInEx 5 mod that logs a line.
using BepInEx;

[BepInPlugin("test.mod5", "Mod 5", "1.0.0")]
public class Mod5 : BaseUnityPlugin
{
    void Awake() => Logger.LogInfo(ModLib.Greeting("BepInEx 5"));
}
