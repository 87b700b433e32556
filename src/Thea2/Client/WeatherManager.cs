/*
 * Shows weather as effect objects spawned under one scene instance and asks the audio library for
 * a matching sound. Start stores that instance in a static field, and the static SetWeather and
 * ClearWeather do nothing until it is set. SetWeather first removes every child of the instance,
 * so old effects never stay alongside the new ones.
 */
using DBDef;
using Thea2.General;
using PrinoVio;
using UnityEngine;

namespace Thea2.Client
{
	public class WeatherManager : MonoBehaviour
	{
		private static WeatherManager instance;

		public GameObject rain;
		public GameObject snow;
		public GameObject snowStorm;
		public GameObject wind;

		private Tag curentWeather = null;


		private void Start ()
		{
			instance = this;
		}

		public static void Update ()
		{
		}

		public static void SetWeather (Tag t)
		{
			if (instance != null) {
				// Repeating the current tag does nothing, so effects are not respawned and the
				// sound is not requested again.
				if (instance.curentWeather != t) {
					ClearWeather ();
					// A null tag leaves the weather cleared, because ClearWeather has already run.
					if (t != null) {
						if (t == TAG.RAIN) {
							GameObjectUtils.Instantiate (instance.rain, instance.transform);
							AudioLibrary.RequestWeather ("Rain");
						} else if (t == TAG.SNOW) {
							GameObjectUtils.Instantiate (instance.snow, instance.transform);
							AudioLibrary.RequestWeather ("Snowstorm");
						} else if (t == TAG.SNOW_STORM) {
							GameObjectUtils.Instantiate (instance.snowStorm, instance.transform);
							AudioLibrary.RequestWeather ("Snowstorm");
						} else if (t == TAG.WIND) {
							GameObjectUtils.Instantiate (instance.wind, instance.transform);
							AudioLibrary.RequestWeather ("Wind");
						} else if (t == TAG.SUNNY_DAY) {
							AudioLibrary.RequestWeather ("Sunnyday");
						} else if (t == TAG.DARKNESS) {
							AudioLibrary.RequestWeather ("Darkness");
						}
						instance.curentWeather = t;
					}
				}
			}
		}

		public static void ClearWeather ()
		{
			if (instance != null) {
				GameObjectUtils.RemoveChildren (instance.transform);
				instance.curentWeather = null;
				AudioLibrary.RequestWeather (null);
			}
		}
	}
}
