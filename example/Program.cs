using TaleWorlds.MountAndBlade;

// Does the game's part: starts the module from its manifest, as the game does at launch.
internal static class Program
{
    private static void Main()
    {
        Module.LoadModule("DrasticBattle");
    }
}
