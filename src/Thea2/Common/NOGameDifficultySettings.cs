/*
 * Holds the game's difficulty choices as one setting index per option of the DIFFICULTY-BASE
 * database entry, kept in the static current instance. Create builds them from PlayerPrefs or
 * level defaults, SetValue and SetDefaults change current and save to PlayerPrefs, and the getters
 * read option values by title through a lazily built lookup. Create or activation of a received
 * order must set current before the setters and rank or score methods are used.
 */
using System;
using System.Collections.Generic;
using Thea2.Common;
using Thea2.General;
using Thea2.Server;
using UnityEngine;

namespace Thea2.Common
{
	[ProtoBuf.ProtoContract]
	public class NOGameDifficultySettings : NOrder
	{
        public static NOGameDifficultySettings current;

		[ProtoBuf.ProtoMember(1)]
		public int interruptDelay;
		[ProtoBuf.ProtoMember(10)]
		public List<int> settings;
		/// <summary>
		/// Not serialized, so a received order rebuilds it on its first GetValue; both setters
		/// reset it to null to force a rebuild.
		/// </summary>
		Dictionary<string,string> dSettings;
        /// <summary>
        /// Zero means not yet computed; also not serialized.
        /// </summary>
        int diffScoreCached;

		public static void Clear()
		{
			current = null;
		}

		public static void SetValue( string title, int orderIndex )
		{
			DBDef.Difficulty base_ = Globals.GetInstanceFromDB<DBDef.Difficulty>("DIFFICULTY-BASE");

			// Settings follow the order of base_.options, so the option's position is its index
			// into settings.
			int i = Array.FindIndex(base_.options, o => o.title == title);

			current.dSettings = null;
			current.settings[i] = orderIndex;
			PlayerPrefs.SetInt("DIFF:"+title, orderIndex);
            PlayerPrefs.Save();
		}

		public static void SetDefaults( int diffLevel )
		{
			List<int> defaults = GetDefaults(diffLevel);
			DBDef.Difficulty base_ = Globals.GetInstanceFromDB<DBDef.Difficulty>("DIFFICULTY-BASE");
			current.dSettings = null;
			for( int i = 0; i < defaults.Count; i++ )
			{
				current.settings[i] = defaults[i];
				PlayerPrefs.SetInt("DIFF:" + base_.options[i].title, defaults[i]);
			}
            PlayerPrefs.Save();
		}

		public static NOGameDifficultySettings Create( int diffLevel = 0 )
		{
			var order = new NOGameDifficultySettings();
			DBDef.Difficulty base_ = Globals.GetInstanceFromDB<DBDef.Difficulty>("DIFFICULTY-BASE");
			if( base_ == null || base_.options == null ) 
				Debug.LogError("DIFFICULTY-BASE not found in database");
			var defaults = GetDefaults(diffLevel);
			order.interruptDelay = 35;
			//load from settings file
			order.settings = new List<int>();
			// A stored index is used only if it is below the option's setting count; a missing or
			// too large value falls back to the level default.
			for( int i = 0; i < base_.options.Length; i++ )
			{
				DBDef.DifficultyOption option = base_.options[i];
				string key = "DIFF:"+option.title;
				int val = 0;
				if( PlayerPrefs.HasKey(key) )
				{
					val = PlayerPrefs.GetInt(key);
					if( option.setting.Length > val )
					{
						order.settings.Add(val);
						continue;
					}
				}
				order.settings.Add( defaults[i] );
			}
			current = order;
			return order;
		}

		public static List<int> GetDefaults( int diffLevel )
		{
			DBDef.Difficulty base_ = Globals.GetInstanceFromDB<DBDef.Difficulty>("DIFFICULTY-BASE");
			if( base_ == null || base_.options == null ) 
				Debug.LogError("DIFFICULTY-BASE not found in database");			
			var settings = new List<int>();
			foreach (DBDef.DifficultyOption option in base_.options)
			{
				int index = 0;
				index = 0;
				// Keeps the last index whose collection is at or below diffLevel, e.g. collections
				// [0, 2, 1] at level 1 give index 2; with no match the index stays 0.
				for (int x = 0; x < option.setting.Length; x++)
				{
					if (option.setting[x].collection <= diffLevel)
						index = x;
				}
				settings.Add(index);
			}
			return settings;
		}

		public static string GetValue( string name )
		{
			if( current == null ) return null;
			if( current.dSettings == null )
			{
				current.dSettings = new Dictionary<string, string>();
				DBDef.Difficulty base_ = Globals.GetInstanceFromDB<DBDef.Difficulty>("DIFFICULTY-BASE");
				for( int i = 0; i < base_.options.Length; i++ )
				{
					int index = current.settings[i];
					// Maps each option title to the val string of its chosen setting.
					current.dSettings[base_.options[i].title] = base_.options[i].setting[index].val;
				}
			}
			if( current.dSettings.ContainsKey( name ))
				return current.dSettings[name];
			else
				Debug.LogError("Missing difficulty variable " + name );
			return null;
		}

		public static int GetInt( string name )
		{
			string val = GetValue( name );
			try
			{
				// Convert.ToInt32 returns 0 for a null string; unparsable text is logged and also
				// yields 0.
				return Convert.ToInt32(val);
			}
			catch( Exception ex )
			{
				Debug.LogError(ex);
			}
			return 0;
		}

		public static float GetFloat( string name )
		{
			string val = GetValue( name );
			try
			{
				// Parsed with the culture from Globals.FPCultureInfo rather than the current one;
				// null or failing input gives 0.
				return Convert.ToSingle(val, Globals.FPCultureInfo);
			}
			catch( Exception ex )
			{
				Debug.LogError(ex);
			}
			return 0;
		}

		public static string GetString( string name )
		{
			return GetValue( name );
		}

		public static int GetCurentDifficultyRank()
		{
			// Returns the first level from 1 to 3 whose defaults match every current setting, or
			// -1 for any other mix.
			for( int i = 1; i <= 3; i++ )
			{
				bool valid = true;
				var defs = GetDefaults( i );
				for( int j = 0; j < defs.Count; j++ )
				{
					if( current.settings[j] != defs[j] )
					{										
						valid = false;
						break;
					}						
				}
				if( valid )
				{
					return i;
				}
			}
			return -1;
		}

		public static int GetCurentScoreMultiplier()
		{
			DBDef.Difficulty base_ = Globals.GetInstanceFromDB<DBDef.Difficulty>("DIFFICULTY-BASE");
			if( base_ == null || base_.options == null ) 
				Debug.LogError("DIFFICULTY-BASE not found in database");	
			float score = 0;
			// Averages each chosen setting's difficulty over its option's fullValue and scales by
			// 100, e.g. two options at ratios 0.5 and 1.0 average 0.75 and give 75.
			for( int j = 0; j < base_.options.Length; j++ )
			{
				int settingIndex = current.settings[j];
				score += base_.options[j].setting[settingIndex].difficulty / base_.options[j].fullValue;			
			}
			score /= base_.options.Length;
			return (int)(score*100);
		}

        public static int GetCurentScoreMultiplierCached()
        {
            // A result of 0 is recomputed on every call.
            if( current.diffScoreCached == 0 )
            {
                current.diffScoreCached = GetCurentScoreMultiplier();
            }
            return current.diffScoreCached;
        }

		public override void Activate (NONetworkOrder source)
		{
			current = this;
			base.Activate (source);
		}

        public static int DismantleTest()
        {
            var val = GetFloat("UI_DISMANTLE_DIFFICULTY");
            // Integer Random.Range excludes its upper bound, so the result lies from val to val +
            // 29.
            return UnityEngine.Random.Range((int)val, (int)val + 30);
        }
	}	
}
