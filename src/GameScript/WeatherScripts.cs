namespace GameScript
{
    /// <summary>
    /// The world scripts of the weathers (Weather.WorldScript), which GameData.EnvironmentUpdate
    /// calls without arguments on every turn a weather lasts.
    /// </summary>
    public class WeatherScripts : ScriptBase
    {
        /// <summary>
        /// For a weather whose effects are all in the code that reads the current weather
        /// (GameData.GetWeather: the HUD, WeatherManager, wind in Group.NewTurnRefresh): nothing
        /// more happens to the world.
        /// </summary>
        [Script(null)]
        public static void WEATHER_NoWorldEffect()
        {
        }
    }
}
