// The start: does the loader's and the game's part, then plays the game events given on the command line.
using System;
using System.IO;
using System.Reflection;
using WeatherRegistry.Patches;

// An installed soft dependency loads before the plugin.
Assembly.Load("WeatherRegistry");
var plugin = new MoonsListTidy.Plugin();
typeof(MoonsListTidy.Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
StartOfRound.Instance = new StartOfRound { inShipPhase = true };
var terminal = new Terminal();
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "leave":
            StartOfRound.Instance.inShipPhase = false;
            StartOfRound.Instance.EndOfGame();
            break;
        case "orbit":
            StartOfRound.Instance.inShipPhase = true;
            break;
        case "map":
            Console.WriteLine(SetMapScreenInfoToCurrentLevelPatch.GetDisplayWeatherString(args[++i]));
            break;
        default:
            Console.WriteLine(terminal.TextPostProcess(File.ReadAllText(args[i])));
            break;
    }
}
