// Stands in for PlayMaker's FsmState and FsmTransition (HutongGames.PlayMaker).
using System.Collections.Generic;

namespace HutongGames.PlayMaker
{
    /// <summary>A transition: on <see cref="FsmEvent"/> go to the state named <see cref="ToState"/>.</summary>
    public class FsmTransition
    {
        public FsmEvent FsmEvent { get; private set; }
        public string EventName { get { return FsmEvent.Name; } }
        public string ToState { get { return ToFsmState.Name; } }
        public FsmState ToFsmState { get; private set; }

        internal FsmTransition(FsmEvent fsmEvent, FsmState toState)
        {
            FsmEvent = fsmEvent;
            ToFsmState = toState;
        }

        internal bool Matches(FsmEvent fsmEvent)
        {
            return FsmEvent == fsmEvent || FsmEvent.Name == fsmEvent.Name;
        }

        public override string ToString()
        {
            return EventName + " -> " + ToState;
        }
    }

    /// <summary>
    /// A state of an <see cref="Fsm"/>: its actions, run in order, and its outgoing transitions.
    /// Made by <see cref="Fsm.AddState"/>.
    /// </summary>
    public class FsmState
    {
        private readonly List<FsmStateAction> actions = new List<FsmStateAction>();
        private readonly List<FsmTransition> transitions = new List<FsmTransition>();
        private bool entering;
        private bool finishedSent;

        public Fsm Fsm { get; private set; }
        public string Name { get; private set; }

        public FsmStateAction[] Actions { get { return actions.ToArray(); } }
        public FsmTransition[] Transitions { get { return transitions.ToArray(); } }

        /// <summary>True while this is the active state of its FSM.</summary>
        public bool Active { get { return Fsm.ActiveState == this; } }

        /// <summary>True when every action of the state has called Finish() since the state was entered.</summary>
        public bool Finished
        {
            get
            {
                for (int i = 0; i < actions.Count; i++)
                {
                    if (!actions[i].Finished)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        internal FsmState(Fsm fsm, string name)
        {
            Fsm = fsm;
            Name = name;
        }

        internal void AddAction(FsmStateAction action)
        {
            action.Fsm = Fsm;
            action.State = this;
            actions.Add(action);
        }

        internal void AddTransition(FsmTransition transition)
        {
            transitions.Add(transition);
        }

        internal FsmTransition FindTransition(FsmEvent fsmEvent)
        {
            for (int i = 0; i < transitions.Count; i++)
            {
                if (transitions[i].Matches(fsmEvent))
                {
                    return transitions[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Calls OnEnter on each action in order. Stops early when an action made the FSM leave
        /// the state (an event with a transition), as the remaining actions would only be exited.
        /// </summary>
        internal void Enter()
        {
            finishedSent = false;
            for (int i = 0; i < actions.Count; i++)
            {
                actions[i].ResetForEnter();
            }

            int serial = Fsm.EnterSerial;
            entering = true;
            try
            {
                for (int i = 0; i < actions.Count; i++)
                {
                    FsmStateAction action = actions[i];
                    action.Entered = true;
                    action.OnEnter();
                    if (Fsm.IsLeaving(this, serial))
                    {
                        return;
                    }
                }
            }
            finally
            {
                entering = false;
            }
        }

        /// <summary>Calls OnExit on each action that was entered, and stops the coroutines they started.</summary>
        internal void Exit()
        {
            for (int i = 0; i < actions.Count; i++)
            {
                FsmStateAction action = actions[i];
                if (!action.Entered)
                {
                    continue;
                }
                action.Entered = false;
                try
                {
                    action.OnExit();
                }
                finally
                {
                    action.StopCoroutines();
                }
            }
        }

        /// <summary>Calls OnUpdate on the entered actions that have not finished, then checks for FINISHED.</summary>
        internal void Update()
        {
            int serial = Fsm.EnterSerial;
            List<FsmStateAction> snapshot = new List<FsmStateAction>(actions);
            for (int i = 0; i < snapshot.Count; i++)
            {
                FsmStateAction action = snapshot[i];
                if (action.Entered && !action.Finished)
                {
                    action.OnUpdate();
                    if (Fsm.IsLeaving(this, serial))
                    {
                        return;
                    }
                }
            }
            CheckFinished();
        }

        /// <summary>
        /// Offers the event to the entered actions in order. True when one of them consumed it
        /// (its Event returned true).
        /// </summary>
        internal bool OnEvent(FsmEvent fsmEvent)
        {
            int serial = Fsm.EnterSerial;
            List<FsmStateAction> snapshot = new List<FsmStateAction>(actions);
            for (int i = 0; i < snapshot.Count; i++)
            {
                FsmStateAction action = snapshot[i];
                if (!action.Entered)
                {
                    continue;
                }
                if (action.Event(fsmEvent))
                {
                    return true;
                }
                if (Fsm.IsLeaving(this, serial))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>An action called Finish(): outside OnEnter, FINISHED is sent as soon as all actions have finished.</summary>
        internal void ActionFinished()
        {
            if (!entering)
            {
                CheckFinished();
            }
        }

        /// <summary>Sends FINISHED once per entry, when this is the active state and all its actions have finished.</summary>
        internal void CheckFinished()
        {
            if (finishedSent || entering || !Active || !Fsm.Started || !Finished)
            {
                return;
            }
            finishedSent = true;
            Fsm.Event(FsmEvent.Finished);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
