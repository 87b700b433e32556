/*
 * State machine that records itself as the static instance when Unity calls Start, then opens the
 * initialization state, and hands any events it doesn't handle to the UI manager.
 */
using UnityEngine;
using DBDef;
using Thea2.Common;
using PrinoVio;
using Thea2.Client;

namespace Thea2.General
{
	public class GameplayManager : StateMachine
	{
		static GameplayManager instance = null;

		public GameplayManager()
		{
		}

		void Start()
		{
			instance = this;
			OpenState<GStateInitialization>( true );//true because first open is done on a removed state 
		}

		public static GameplayManager Get()
		{
			return instance;
		}

		public override bool HandleEvent(object o)
		{
			if (base.HandleEvent( o )) return true;

			return UIManager.Get().HandleEvent( o );
		}

		public static Color GetPlayerColor(int id)
		{
			// Ids above zero take the connected player's color; other ids use the AI color entry
			// from the database, or red if that entry is absent.
			if (id > 0)
				return ConnectionManager.GetPlayerList().GetColor( id ).GetColor();
			else
			{
				XmlColor xc = Globals.GetInstanceFromDB<XmlColor>( "XML_COLOR-PLAYER_AI_1" );
				if (xc != null)
				{
					return ColorUtils.GetColor( xc );
				}
				return Color.red;
			}
		}
	}
}
