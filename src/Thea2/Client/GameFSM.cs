/*
 * Exposes the main PlayMaker FSM through static accessors. Start stores the instance and builds a
 * broadcast-to-all event target; after that, callers can read the FSM, its variables or the
 * globals, set typed variables, and broadcast events. Every accessor except GetGlobals
 * dereferences the instance, so they work only after Start has run.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using HutongGames.PlayMaker;
using UnrealByte.EasyJira;
using Thea2.Common;
using Thea2.General;
using System;
using PrinoVio;

namespace Thea2.Client
{
	public class GameFSM : MonoBehaviour
	{
		private static GameFSM instance;

		public PlayMakerFSM gameMainFSM;
		private FsmEventTarget etargetAll;

		private void Start()
		{
			instance = this;
			etargetAll = new FsmEventTarget()
			{
				target = FsmEventTarget.EventTarget.BroadcastAll,
			};
		}

		public static Fsm FSM()
		{
			return instance.gameMainFSM.Fsm;
		}

		public static FsmVariables Vars()
		{
			return instance.gameMainFSM.Fsm.Variables;
		}

		public static FsmVariables GetGlobals()
		{
			return FsmVariables.GlobalVariables;
		}

		public static void SetGlobal(string name, object val)
		{
			Set(Vars(), name, val);
		}

		public static void SetLocal(string name, object val)
		{
			Set(FsmVariables.GlobalVariables, name, val);
		}

		public static void Set(FsmVariables vars, string name, object val)
		{
			// The typed variable is chosen by val's runtime type: enum, int, float, bool or
			// string. Any other type only logs an error, and val must not be null.
			Type t = val.GetType();
			if (t.IsEnum)
			{
				FsmEnum e = vars.GetFsmEnum(name);
				e.Value = (Enum)val;
			}
			else if (val is int)
			{
				FsmInt i = vars.GetFsmInt(name);
				i.Value = (int)val;
			}
			else if (val is float)
			{
				FsmFloat f = vars.GetFsmFloat(name);
				f.Value = (float)val;
			}
			else if (val is bool)
			{
				FsmBool b = vars.GetFsmBool(name);
				b.Value = (bool)val;
			}
			else if (val is string)
			{
				FsmString s = vars.GetFsmString(name);
				s.Value = val as string;
			}
			else
			{
				Debug.LogError("[ERROR]unsupported type " + val);
			}
		}

		public static PlayMakerFSM Get()
		{
			return instance.gameMainFSM;
		}

		public static void SendEvent(string e)
		{
			// Not the ideal behaviour (non static), but I do not know why the static version of this is not working
			Get().Fsm.Event(instance.etargetAll, e);
		}
	}
}
