/*
 * Serialized world state for a running game: the current weather and its remaining duration,
 * end-game grants, faction town counters and granted achievement IDs. EnvironmentUpdate takes the
 * turn number and either counts down active weather or, while the sky is clear, uses
 * weatherLastingTime as a count of clear turns that raises the chance of new weather. Except on
 * turns that start SCORCH or DARKNESS, it then runs the world script of the active weather's
 * database entry.
 */
using System.Collections.Generic;
using System;
using ProtoBuf;
using UnityEngine;

using DBDef;
using Thea2.Common;
namespace Thea2.Server.Save
{
    [ProtoContract]
	public class GameData
	{
		// Weather effects!
		[ProtoMember(1)]
		public DBReference<Tag> weather;
		/// <summary>
		/// Turns left while weather is active; while the sky is clear, the number of clear turns
		/// counted so far.
		/// </summary>
		[ProtoMember(2)]
		public int weatherLastingTime = 0;

        [ProtoMember(3)]
        public bool endGameByMainQuestGranted;
        [ProtoMember(4)]
        public bool endGameByDominationGranted;

        [ProtoMember(5)]
        public int totalFactionTowns = 0;
        [ProtoMember(6)]
        public int totalFactionTownsDestroyed = 0;

        [ProtoMember(7)]
        public HashSet<int> achievementsGranted;

        public GameData()
		{
		}

		public Tag GetWeather()
		{
			if (weather != null) {
				return weather;
			}
			return null;
		}

		public void EnvironmentUpdate(int turn)
		{
			if (weather == null) {
				// Too early!
				if (turn < 6) {
					return;
				}

				if (weatherLastingTime < 0) {
					weatherLastingTime = 0;
				}
				// New weather starts with a chance of twice the clear-turn count in percent: after
				// 10 clear turns, 20%.
				weatherLastingTime += 1;
				if (UnityEngine.Random.Range(0f, 100f) > weatherLastingTime * 2) {
					// no weather! lul
					return;
				}

				// Special weather chance
				GameplayUtils.DayCycle d = GameplayUtils.GetDayPart(turn);
				// Half the time, noon or midnight forces SCORCH or DARKNESS for 2 turns. These
				// return before the script step, so their script first runs on the next turn; the
				// countdown then clears them at 0, so it runs once in total.
				if (UnityEngine.Random.Range(0f, 100f) < 50) {
					if (d == GameplayUtils.DayCycle.Noon) {
						weather = (Tag)TAG.SCORCH;
						weatherLastingTime = 2;
						return;
					} else if (d == GameplayUtils.DayCycle.Midnight) {
						weather = (Tag)TAG.DARKNESS;
						weatherLastingTime = 2;
						return;
					}
				}
				// Reset so the seasonal branches can leave the duration at 0 to mean not yet
				// chosen.
				weatherLastingTime = 0;

				// Season weather
				Tag s = GameplayUtils.CalculateSeason(turn);
				if (s == (Tag)TAG.SPRING) {
					if (d == GameplayUtils.DayCycle.Morning && UnityEngine.Random.Range(0f, 100f) < 60f) {
						weather = (Tag)TAG.SUNNY_DAY;
						weatherLastingTime = 6;
					} else if (UnityEngine.Random.Range(0f, 100f) < 25) {
						weather = (Tag)TAG.RAIN;
					} else {
						weather = (Tag)TAG.WIND;
					}
				} else if (s == (Tag)TAG.SUMMER) {
					if (d == GameplayUtils.DayCycle.Morning && UnityEngine.Random.Range(0f, 100f) < 60f) {
						weather = (Tag)TAG.SUNNY_DAY;
						weatherLastingTime = 6;
					} else if (UnityEngine.Random.Range(0f, 100f) < 25) {
						weather = (Tag)TAG.RAIN;
					} else {
						weather = (Tag)TAG.WIND;
					}
				} else if (s == (Tag)TAG.AUTUMN) {
					if (d == GameplayUtils.DayCycle.Morning && UnityEngine.Random.Range(0f, 100f) < 60f) {
						weather = (Tag)TAG.SUNNY_DAY;
						weatherLastingTime = 6;
					} else if (UnityEngine.Random.Range(0f, 100f) < 25) {
						weather = (Tag)TAG.RAIN;
					} else {
						weather = (Tag)TAG.WIND;
					}
				} else if (s == (Tag)TAG.WINTER) {
					// The rolls are independent, so winter gives snow 25%, storm 60% of the
					// remainder (45%) and wind 30%.
					if (UnityEngine.Random.Range(0f, 100f) < 25) {
						weather = (Tag)TAG.SNOW;
					} else if (UnityEngine.Random.Range(0f, 100f) < 60) {
						weather = (Tag)TAG.SNOW_STORM;
					} else {
						weather = (Tag)TAG.WIND;
					}
				}

				// if @ this point weathertime is still not declared
				if (weatherLastingTime == 0) {
					// Each integer Range gives 1 to 4, so the duration spans 1 to 7 turns, most
					// often 4.
					weatherLastingTime = UnityEngine.Random.Range(1, 5) + UnityEngine.Random.Range(1, 5) - 1;
				}
			} else {
				// A duration of 6 set on turn T runs its script on T through T+5 and clears on
				// T+6.
				weatherLastingTime -= 1;
				if (weatherLastingTime <= 0) {
					weather = null;
					weatherLastingTime = 0;
				}
			}

			// weather gameplay effect handling
			if (weather != null) {
				// Looks up the database weather entry whose tag matches and runs its world script.
				Weather w = Globals.GetTypeFromDB<Weather>().Find(o => o.weatherTag == weather);
				if (w != null) {
					Globals.CallFunction(w.worldScript);
				}
			}
		}
	}
}
