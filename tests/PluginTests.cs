/*
 * These tests start the plugin once, as the loader would, and then check four things: the settings
 * file and log line it writes, how terminal text is reworked by the HideNone, HideFuture and
 * MarkPending settings, and the pending-forecast state between leaving a moon and reaching orbit.
 * They also check the map-screen weather string once the WeatherRegistry assembly is loaded.
 * Plugin.Pending, the settings and StartOfRound.Instance are static and shared by every test. For
 * that reason parallel runs are turned off, and each test resets the ship phase and the pending
 * flag before it runs.
 */
using System;
using System.IO;
using System.Reflection;
using MoonsListTidy;
using WeatherRegistry.Patches;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    /// <summary>
    /// The sample holds a Company line with no weather, a plain "(None)", a coloured None and a
    /// two-step forecast, so that one input exercises every rule asserted below.
    /// </summary>
    private const string Moons = "Welcome to the exomoons catalogue.\n____________________________\n\n"
        + "* The Company Building   //   Buying at 100%.\n\n* Experimentation (None)\n* Vow (<color=#888888>None</color>)\n* Assurance (Rainy) > (Stormy)\n";
    /// <summary>
    /// This path is relative, so it resolves against the current directory, the same place where
    /// the stub base class builds its config path.
    /// </summary>
    private static readonly string Cfg = Path.Combine("BepInEx", "config", "moddev.moonslisttidy.cfg");
    private static readonly Type MissBeforeLoad;
    private static readonly string Log;
    private static readonly Terminal Terminal = new Terminal();

    // Starts the plugin once, as the loader does, after the WeatherRegistry assembly has loaded.
    static PluginTests()
    {
        // Deleting the file first makes every Bind miss and write its default, which is what the
        // first test reads back.
        if (File.Exists(Cfg)) { File.Delete(Cfg); }
        // The type is looked up before Assembly.Load, so the map-screen test can show it cannot be
        // found until WeatherRegistry is loaded.
        MissBeforeLoad = QuietTypes.Find("WeatherRegistry.Patches.SetMapScreenInfoToCurrentLevelPatch");
        Assembly.Load("WeatherRegistry");
        var output = new StringWriter();
        var stdout = Console.Out;
        // The stub logger prints to Console, so redirecting Console around Awake captures the
        // plugin's start-up messages into Log.
        Console.SetOut(output);
        typeof(Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new Plugin(), null);
        Console.SetOut(stdout);
        Log = output.ToString();
        StartOfRound.Instance = new StartOfRound();
    }

    // Each test starts with the ship in orbit and nothing pending.
    public PluginTests()
    {
        // xUnit builds a new instance for each test, so this resets the shared static state that
        // other tests may have left changed.
        StartOfRound.Instance.inShipPhase = true;
        Plugin.Pending = false;
    }

    [Fact]
    public void StartWritesTheSettingsAndLogsThem()
    {
        var cfg = File.ReadAllText(Cfg);
        Assert.Contains("[General]", cfg);
        Assert.Contains("HideNoneWeather = true", cfg);
        Assert.Contains("HideFutureWeather = true", cfg);
        Assert.Contains("ForecastPending = true", cfg);
        Assert.Contains("MoonsListTidy 1.2.1 loaded. HideNoneWeather=True, HideFutureWeather=True", Log);
    }

    [Fact]
    public void HideNoneWeatherDropsNoneOnlyInTheMoonsList()
    {
        var text = Terminal.TextPostProcess(Moons);
        Assert.Contains("* Experimentation\n* Vow\n", text);
        Assert.DoesNotContain("None", text);
        var store = "Welcome to the Company store.\n* Shovel (None)\n";
        Assert.Equal(store, Terminal.TextPostProcess(store));
    }

    [Fact]
    public void HideFutureWeatherKeepsTheLandingWeather()
    {
        Assert.Equal("PREVIEW: * Assurance (Rainy)", Terminal.TextPostProcess("PREVIEW: * Assurance (Rainy) > (Stormy) > (Foggy)"));
        Assert.Equal("PREVIEW: * March (<color=red>Rainy</color>)", Terminal.TextPostProcess("PREVIEW: * March (<color=red>Rainy > Stormy</color>)"));
    }

    [Fact]
    public void ForecastPendingFromLeavingUntilOrbit()
    {
        // Calling EndOfGame while the ship is off orbit leaves a forecast pending. Every weather
        // then reads "(pending)", the Company line is left as it is, and the notice follows the
        // divider after a blank line.
        StartOfRound.Instance.inShipPhase = false;
        StartOfRound.Instance.EndOfGame();
        Assert.Equal("Welcome to the exomoons catalogue.\n____________________________\n\n" + Plugin.PendingNotice + "\n\n"
            + "* The Company Building   //   Buying at 100%.\n\n* Experimentation (pending)\n* Vow (pending)\n* Assurance (pending)\n",
            Terminal.TextPostProcess(Moons));
        // Returning to orbit clears the pending state with no further call, and the None and
        // future-weather rules apply again.
        StartOfRound.Instance.inShipPhase = true;
        Assert.Contains("* Experimentation\n* Vow\n* Assurance (Rainy)\n", Terminal.TextPostProcess(Moons));
    }

    [Fact]
    public void MapScreenKeepsTheFirstWeatherOnceWeatherRegistryLoaded()
    {
        Assert.Null(MissBeforeLoad);
        Assert.Contains("HideFutureWeather applied to the map screen", Log);
        Assert.Equal("Rainy", SetMapScreenInfoToCurrentLevelPatch.GetDisplayWeatherString("Rainy > Stormy"));
    }

    [Fact]
    public void SettingsTurnedOffLeaveTheirPartAlone()
    {
        try
        {
            // All three settings are switched off together. The finally block turns them back on,
            // because test order is not fixed and later tests expect the defaults.
            Plugin.HideNone.Value = Plugin.HideFuture.Value = Plugin.MarkPending.Value = false;
            StartOfRound.Instance.inShipPhase = false;
            StartOfRound.Instance.EndOfGame();
            Assert.Equal(Moons, Terminal.TextPostProcess(Moons));
            Assert.Equal("Rainy > Stormy", SetMapScreenInfoToCurrentLevelPatch.GetDisplayWeatherString("Rainy > Stormy"));
        }
        finally
        {
            Plugin.HideNone.Value = Plugin.HideFuture.Value = Plugin.MarkPending.Value = true;
        }
    }

    [Fact]
    public void PendingKeepsCrlfAndPutsTheNoticeOnTopWithoutADivider()
    {
        // Substring(20) skips "exomoons catalogue\r\n", which is 18 characters plus 2, and leaves
        // only the tidied moon line with its CRLF kept.
        Assert.Equal("* Vow\r\n", Terminal.TextPostProcess("exomoons catalogue\r\n* Vow (None)\r\n").Substring(20));
        StartOfRound.Instance.inShipPhase = false;
        StartOfRound.Instance.EndOfGame();
        // When a divider is present, its own CRLF stays, and the notice is placed after it between
        // plain newlines.
        Assert.Contains("_____\r\n\n" + Plugin.PendingNotice + "\n* Vow (pending)\r\n", Terminal.TextPostProcess("exomoons catalogue\r\n_____\r\n* Vow (Rainy)\r\n"));
        // When no divider line is present, the notice goes at the very top, followed by a single
        // newline.
        Assert.Equal(Plugin.PendingNotice + "\nexomoons catalogue\n* Vow (pending)", Terminal.TextPostProcess("exomoons catalogue\n* Vow (Rainy > Stormy)"));
    }
}
