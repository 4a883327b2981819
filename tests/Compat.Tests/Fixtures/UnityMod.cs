// A BepInEx 6 mod that calls a Unity member the game's build stripped and a module only the reference
// libraries have, and logs what they return.
using BepInEx;
using BepInEx.Unity.Mono;
using UnityEngine;

[BepInPlugin("test.unitymod", "Unity Mod", "1.0.0")]
public class UnityMod : BaseUnityPlugin
{
    void Awake() => Logger.LogInfo($"Twice(21) = {Mathf.Twice(21)}, Added = {Mathf.Added}, Gravity = {Physics.Gravity}");
}
