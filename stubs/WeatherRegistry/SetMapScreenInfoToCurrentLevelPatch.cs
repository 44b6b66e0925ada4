// Stand-in for the WeatherRegistry mod's map screen patch class; the mod itself can't be had here.

namespace WeatherRegistry.Patches
{
    public static class SetMapScreenInfoToCurrentLevelPatch
    {
        // Returns the weather text the map screen shows for the current moon.
        public static string GetDisplayWeatherString(string weather)
        {
            return weather;
        }
    }
}
