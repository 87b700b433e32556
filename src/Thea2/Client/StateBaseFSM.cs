/*
 * Base for the game's state actions. It logs entry with the concrete type name, and on exit drops
 * every event listener registered with this action as owner.
 */
using PrinoVio;
using UnityEngine;
using HutongGames.PlayMaker;

namespace Thea2.Client
{
    public class StateBaseFSM : FsmStateAction
    {
        public override void OnEnter()
        {
            base.OnEnter();
            Debug.Log("Enter FSM State " + this.ToString());
        }

        public override void OnExit()
        {
            MHEventSystem.UnRegisterListenersLinkedToObject(this);
            base.OnExit();
        }

        public override string ToString()
        {
            return GetType().ToString();
        }
    }
}
