/*
 * Rewrites terminal text after the game builds it. A Harmony postfix on Terminal.TextPostProcess
 * passes each result through Clean, which leaves text untouched unless it carries the catalogue or
 * preview marker. Clean then does one of two things. If the EndOfGame prefix has set the shared
 * Pending flag and the ship is not yet in its ship phase, it marks every moon line as pending.
 * Otherwise it cuts chained weather groups to their first entry and drops groups that read None.
 * The config entries bound in Awake gate each step, and an optional postfix shortens
 * WeatherRegistry's map screen string with the same FirstWeather helper.
 */
using System;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MoonsListTidy
{
    // Cleans the weather shown in the Terminal's moons list:
    //   * "(None)" after a clear moon is removed.
    //   * for chained weathers ("X > Y") only the first one, the landing weather, is kept.
    //   * between leaving a moon and being back in orbit, the weather is shown as "(pending)".
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("mrov.WeatherRegistry", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "moddev.moonslisttidy";
        public const string Name = "MoonsListTidy";
        public const string Version = "1.2.1";

        /// <summary>
        /// Bound in Awake; the methods below check for null, so before binding HideNone counts as
        /// on while HideFuture and MarkPending count as off.
        /// </summary>
        internal static ConfigEntry<bool> HideNone;
        internal static ConfigEntry<bool> HideFuture;
        internal static ConfigEntry<bool> MarkPending;
        /// <summary>
        /// Set by the EndOfGame prefix and cleared only inside IsPending; while MarkPending is off
        /// it is never cleared.
        /// </summary>
        internal static bool Pending;
        internal const string PendingNotice = "Forecast pending: new weather arrives after the day report.";
        internal static ManualLogSource Log;

        // An arrow ("->" or ">") that is not part of a rich-text tag.
        private const string Sep = @"(?<!<[^<>\r\n]*)-?>";
        /// <summary>
        /// Matches a line of five or more underscores, optionally followed by spaces and a carriage
        /// return; ApplyPending places its notice after the first such line.
        /// </summary>
        private static readonly Regex Divider = new Regex(@"^_{5,}[ \t]*\r?$", RegexOptions.Compiled | RegexOptions.Multiline);
        /// <summary>
        /// Matches a closing parenthesis, an arrow and a whole following group, so replacing it
        /// with ")" turns "(Rainy) &gt; (Stormy)" into "(Rainy)".
        /// </summary>
        private static readonly Regex ChainedGroups = new Regex(@"\)[ \t]*" + Sep + @"[ \t]*\([^()\r\n]*\)", RegexOptions.Compiled);
        /// <summary>
        /// Captures the inside of a one-line group without nested parentheses; that inner text is
        /// what FirstWeather and the None check receive.
        /// </summary>
        private static readonly Regex Group = new Regex(@"\(([^()\r\n]*)\)", RegexOptions.Compiled);
        private static readonly Regex SepInGroup = new Regex(Sep, RegexOptions.Compiled);
        private static readonly Regex Tags = new Regex(@"<[^<>]*>", RegexOptions.Compiled);

        /// <summary>
        /// Counts failures in the terminal postfix; at five, cleaning stops for the rest of the
        /// session.
        /// </summary>
        private static int _errors;
        /// <summary>
        /// Limits the before/after log to the first list that actually changed.
        /// </summary>
        private static bool _loggedSample;

        private void Awake()
        {
            Log = Logger;
            HideNone = Config.Bind("General", "HideNoneWeather", true,
                "Remove \"(None)\" after clear moons in the terminal's moons list.");
            HideFuture = Config.Bind("General", "HideFutureWeather", true,
                "Only show the landing weather for WeatherTweaks' progressing weathers (e.g. \"None > Stormy\" shows as clear).");
            MarkPending = Config.Bind("General", "ForecastPending", true,
                "Between leaving a moon and the ship being ready in orbit, show \"(pending)\" instead of yesterday's weather.");
            // All three patches share this Harmony instance, and each sits in its own try so a
            // missing method disables only that feature.
            var h = new Harmony(Guid);
            try
            {
                var endOfGame = AccessTools.Method(typeof(StartOfRound), "EndOfGame");
                h.Patch(endOfGame, prefix: new HarmonyMethod(typeof(Plugin), nameof(EndOfGamePrefix)));
            }
            catch (Exception e) { Logger.LogError("Couldn't hook StartOfRound.EndOfGame, ForecastPending inactive: " + e.Message); }
            // Runs as the last postfix.
            try
            {
                var tpp = AccessTools.Method(typeof(Terminal), "TextPostProcess");
                // Priority.Last places this after other postfixes on the same method, so it sees
                // any text they add.
                var post = new HarmonyMethod(typeof(Plugin), nameof(TextPostProcessPostfix)) { priority = Priority.Last };
                h.Patch(tpp, postfix: post);
            }
            catch (Exception e) { Logger.LogError("Couldn't hook Terminal.TextPostProcess, moons list cleaning inactive: " + e); }
            try
            {
                // WeatherRegistry's map screen weather, when that mod is installed.
                var mapScreenPatch = QuietTypes.Find("WeatherRegistry.Patches.SetMapScreenInfoToCurrentLevelPatch");
                // Without WeatherRegistry loaded, Find returns null and nothing is patched or
                // logged.
                var mi = mapScreenPatch == null ? null : AccessTools.Method(mapScreenPatch, "GetDisplayWeatherString");
                if (mi != null)
                {
                    h.Patch(mi, postfix: new HarmonyMethod(typeof(Plugin), nameof(MapScreenPostfix)));
                    Logger.LogInfo("HideFutureWeather applied to the map screen");
                }
            }
            catch (Exception e) { Logger.LogWarning("Couldn't hook the map screen weather: " + e.Message); }
            Logger.LogInfo(Name + " " + Version + " loaded. HideNoneWeather=" + HideNone.Value
                + ", HideFutureWeather=" + HideFuture.Value);
        }

        // Recognises the moons catalogue and route previews.
        internal static bool LooksLikeMoonsList(string text)
        {
            // The preview marker is matched case-sensitively, the catalogue phrase in any case.
            return text.IndexOf("exomoons catalogue", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("PREVIEW:", StringComparison.Ordinal) >= 0;
        }

        // Keeps the text before the first arrow and closes any colour tag left open.
        internal static string FirstWeather(string s)
        {
            if (string.IsNullOrEmpty(s)) { return s; }
            // For "<color=red>Rainy</color> > Stormy" the lookbehind skips the '>' ending each
            // tag, the match is the spaced arrow, and the result is "<color=red>Rainy</color>".
            var sep = SepInGroup.Match(s);
            if (!sep.Success) { return s; }
            var first = s.Substring(0, sep.Index).TrimEnd(' ', '\t');
            // For "<color=red>Rainy > Stormy</color>" the kept part has one opening and no closing
            // tag, so one "</color>" is appended.
            int opens = Regex.Matches(first, "<color", RegexOptions.IgnoreCase).Count;
            int closes = Regex.Matches(first, "</color>", RegexOptions.IgnoreCase).Count;
            for (; closes < opens; closes++) { first += "</color>"; }
            return first;
        }

        // Set when the round ends; cleared once the ship is back in orbit.
        private static void EndOfGamePrefix() { Pending = true; }

        internal static bool IsPending()
        {
            if (!Pending || MarkPending == null || !MarkPending.Value) { return false; }
            var s = StartOfRound.Instance;
            // Because Clean calls this for every terminal text, the flag drops on the first text
            // processed once the ship phase is reached or StartOfRound is gone.
            if (s == null || s.inShipPhase) { Pending = false; return false; }
            return true;
        }

        internal static string ApplyPending(string text)
        {
            var lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                var ln = lines[i];
                // Only lines starting with '*' after leading whitespace count as moon entries, and
                // any line mentioning Company is left unchanged.
                if (!ln.TrimStart().StartsWith("*", StringComparison.Ordinal)
                    || ln.IndexOf("Company", StringComparison.OrdinalIgnoreCase) >= 0) { continue; }
                bool cr = ln.EndsWith("\r", StringComparison.Ordinal);
                // Everything from the first '(' is cut, so "* Titan (Rainy)" becomes "* Titan
                // (pending)"; a line without a group just gains the suffix, and a trailing
                // carriage return is restored.
                int p = ln.IndexOf('(');
                if (p >= 0) { ln = ln.Substring(0, p); }
                ln = ln.TrimEnd(' ', '\t', '\r') + " (pending)";
                lines[i] = cr ? ln + "\r" : ln;
            }
            text = string.Join("\n", lines);
            // With a divider the notice goes after it as its own paragraph; without one it is put
            // in front of the whole text.
            var div = Divider.Match(text);
            if (div.Success)
            {
                return text.Substring(0, div.Index + div.Length)
                    + "\n\n" + PendingNotice + text.Substring(div.Index + div.Length);
            }
            return PendingNotice + "\n" + text;
        }

        internal static string Clean(string text)
        {
            return Clean(text, IsPending());
        }

        internal static string Clean(string text, bool pending)
        {
            if (string.IsNullOrEmpty(text) || !LooksLikeMoonsList(text)) { return text; }
            // Pending replaces all weather, so the later steps are skipped.
            if (pending) { return ApplyPending(text); }
            if (HideFuture != null && HideFuture.Value)
            {
                string prev;
                // One pass can't remove overlapping chains: "(A) > (B) > (C)" becomes "(A) > (C)"
                // after the first pass and "(A)" after the second, and the loop ends once nothing
                // changes.
                do
                {
                    prev = text;
                    text = ChainedGroups.Replace(text, ")");
                } while (text != prev);
                // Arrows inside a single group, as in "(None > Stormy)", are then cut to the first
                // weather, giving "(None)".
                text = Group.Replace(text, m => "(" + FirstWeather(m.Groups[1].Value) + ")");
            }
            // The spaces before a group go with it, and tags are stripped before comparing, so
            // "(<color=green>None</color>)" is removed too.
            if (HideNone == null || HideNone.Value)
            {
                // Runs after the future weather is dropped, so a chain starting with None goes too.
                text = Regex.Replace(text, @"[ \t]*\(([^()\r\n]*)\)",
                    m => Tags.Replace(m.Groups[1].Value, "").Trim()
                        .Equals("None", StringComparison.OrdinalIgnoreCase) ? "" : m.Value);
            }
            return text;
        }

        private static void TextPostProcessPostfix(ref string __result)
        {
            // After five failures the postfix returns at once and leaves the text untouched.
            if (_errors >= 5) { return; }
            try
            {
                var before = __result;
                __result = Clean(__result);
                // Only a moons list that Clean actually changed is logged, once, with both
                // versions trimmed by Cut.
                if (!_loggedSample && before != null && LooksLikeMoonsList(before) && before != __result)
                {
                    _loggedSample = true;
                    Log.LogInfo("Moons list cleaned. Before:\n" + Cut(before) + "\nAfter:\n" + Cut(__result));
                }
            }
            catch (Exception e)
            {
                _errors++;
                Log.LogWarning("Cleaning the moons list failed (" + _errors + "/5, gives up after 5): " + e.Message);
            }
        }

        // The map screen's own weather line gets the same shortening.
        private static void MapScreenPostfix(ref string __result)
        {
            // Any exception, including HideFuture being unbound, is swallowed and the original
            // string is kept.
            try { if (HideFuture.Value) { __result = FirstWeather(__result); } } catch { }
        }

        // Shortens text for the log.
        private static string Cut(string s)
        {
            // Keeps the first 2500 characters and marks the cut with an ellipsis.
            return s.Length <= 2500 ? s : s.Substring(0, 2500) + "...";
        }
    }
}
