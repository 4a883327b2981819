// A small library that a mod uses, lying in another subfolder of BepInEx/plugins.
public static class ModLib
{
    public static string Greeting(string who) => "hello from a " + who + " mod";
}
