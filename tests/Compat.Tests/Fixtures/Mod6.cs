// A BepInEx 6 mod that logs a line.
using BepInEx;
using BepInEx.Unity.Mono;

[BepInPlugin("test.mod6", "Mod 6", "1.0.0")]
public class Mod6 : BaseUnityPlugin
{
    void Awake() => Logger.LogInfo(ModLib.Greeting("BepInEx 6"));
}
