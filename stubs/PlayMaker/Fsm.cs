// Stands in for PlayMaker's Fsm (HutongGames.PlayMaker.Fsm): a working finite state machine runtime, built in code.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    /// <summary>
    /// A finite state machine: states holding actions, per-state and global transitions on named
    /// events, and variables.
    ///
    /// Building one in code (there are no FSM assets here):
    /// <code>
    /// PlayMakerFSM pm = gameObject.AddComponent&lt;PlayMakerFSM&gt;();
    /// Fsm fsm = pm.Fsm;
    /// fsm.Name = "Main";
    /// fsm.AddState("Startup", new FSMGameStartup());          // the first state added is the StartState
    /// fsm.AddState("ProfileSync", new FSMProfileSync());
    /// fsm.AddTransition("Startup", "FINISHED", "ProfileSync");
    /// fsm.AddGlobalTransition("ExitToMM", "Clearup");
    /// fsm.Start();   // optional: PlayMakerFSM.Start (player loop) starts it otherwise
    /// </code>
    ///
    /// Semantics:
    /// - Entering a state calls OnEnter on its actions in order; if one of them makes the FSM
    ///   leave the state (an event with a transition), the remaining actions are not entered.
    /// - Every frame (PlayMakerFSM.Update, or <see cref="Update"/>) OnUpdate runs on the entered
    ///   actions that have not called Finish().
    /// - When every action of the active state has finished (at once for a state without
    ///   actions), the state sends itself FINISHED, once per entry.
    /// - An event is first offered to the active state's actions (FsmStateAction.Event; true
    ///   consumes it), then matched against the global transitions, then against the active
    ///   state's transitions. An event without a matching transition is dropped.
    /// - Events are handled at once, also from inside OnEnter/OnUpdate/coroutines. An event that
    ///   arrives while a state change is already pending, or while a state is being exited, is
    ///   dropped with a warning. More than 1000 state changes in one cascade stop the cascade
    ///   with an error (an endless loop of transitions).
    /// - Leaving a state calls OnExit on its entered actions and stops the coroutines they
    ///   started with FsmStateAction.StartCoroutine.
    /// </summary>
    public class Fsm
    {
        private const int MaxLoopCount = 1000;

        private readonly List<FsmState> states = new List<FsmState>();
        private readonly List<FsmTransition> globalTransitions = new List<FsmTransition>();

        private FsmState activeState;
        private FsmState pendingState;
        private bool switching;
        private bool exiting;
        private bool awakened;

        public Fsm()
        {
            Name = "FSM";
            Variables = new FsmVariables();
        }

        public string Name { get; set; }

        /// <summary>The PlayMakerFSM that runs this FSM (null for a free-standing one, which cannot run coroutines).</summary>
        public MonoBehaviour Owner { get; set; }

        /// <summary>The GameObject of the owner, or null.</summary>
        public GameObject GameObject
        {
            get { return ReferenceEquals(Owner, null) ? null : Owner.gameObject; }
        }

        /// <summary>This FSM's own variables.</summary>
        public FsmVariables Variables { get; set; }

        /// <summary>The name of the state <see cref="Start"/> enters; by default the first state added.</summary>
        public string StartState { get; set; }

        public FsmState[] States { get { return states.ToArray(); } }
        public FsmTransition[] GlobalTransitions { get { return globalTransitions.ToArray(); } }

        public FsmState ActiveState { get { return activeState; } }
        public string ActiveStateName { get { return activeState == null ? null : activeState.Name; } }

        /// <summary>The state that was active before the current one.</summary>
        public FsmState PreviousActiveState { get; private set; }

        /// <summary>True between <see cref="Start"/> and <see cref="Stop"/>.</summary>
        public bool Started { get; private set; }

        /// <summary>Counts state entries; lets the loops notice that the state changed under them.</summary>
        internal int EnterSerial { get; private set; }

        #region Building

        /// <summary>Adds a state with its actions (run in the given order). Names are unique.</summary>
        public FsmState AddState(string name, params FsmStateAction[] actions)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("A state needs a name");
            }
            if (GetState(name) != null)
            {
                throw new ArgumentException("The FSM " + Name + " already has a state " + name);
            }
            FsmState state = new FsmState(this, name);
            states.Add(state);
            if (StartState == null)
            {
                StartState = name;
            }
            if (actions != null)
            {
                foreach (FsmStateAction action in actions)
                {
                    if (action == null)
                    {
                        throw new ArgumentNullException("actions", "Null action in state " + name);
                    }
                    state.AddAction(action);
                    if (awakened)
                    {
                        action.Awake();
                    }
                }
            }
            return state;
        }

        /// <summary>Adds a transition from one state to another on the named event.</summary>
        public FsmTransition AddTransition(string fromState, string eventName, string toState)
        {
            FsmState from = RequireState(fromState);
            FsmTransition transition = new FsmTransition(FsmEvent.GetFsmEvent(eventName), RequireState(toState));
            from.AddTransition(transition);
            return transition;
        }

        /// <summary>Adds a global transition: the named event leads to the state from any state.</summary>
        public FsmTransition AddGlobalTransition(string eventName, string toState)
        {
            FsmTransition transition = new FsmTransition(FsmEvent.GetFsmEvent(eventName), RequireState(toState));
            globalTransitions.Add(transition);
            return transition;
        }

        public FsmState GetState(string name)
        {
            for (int i = 0; i < states.Count; i++)
            {
                if (states[i].Name == name)
                {
                    return states[i];
                }
            }
            return null;
        }

        private FsmState RequireState(string name)
        {
            FsmState state = GetState(name);
            if (state == null)
            {
                throw new ArgumentException("The FSM " + Name + " has no state " + name);
            }
            return state;
        }

        #endregion

        #region Running

        /// <summary>
        /// Calls Awake on every action (the first time), then enters the start state. Does
        /// nothing if the FSM has already started or has no states yet.
        /// </summary>
        public void Start()
        {
            if (Started || states.Count == 0)
            {
                return;
            }
            FsmState start = GetState(StartState);
            if (start == null)
            {
                Debug.LogError("FSM " + Name + ": start state " + StartState + " not found");
                return;
            }
            if (!awakened)
            {
                awakened = true;
                foreach (FsmState state in states)
                {
                    foreach (FsmStateAction action in state.Actions)
                    {
                        action.Awake();
                    }
                }
            }
            Started = true;
            SwitchState(start);
        }

        /// <summary>Exits the active state (OnExit) and stops the FSM. Start() enters the start state again.</summary>
        public void Stop()
        {
            if (!Started)
            {
                return;
            }
            FsmState state = activeState;
            Started = false;
            pendingState = null;
            if (state != null)
            {
                exiting = true;
                try
                {
                    state.Exit();
                }
                finally
                {
                    exiting = false;
                }
            }
            PreviousActiveState = state;
            activeState = null;
        }

        /// <summary>Stops the FSM without calling OnExit (its owner is being destroyed).</summary>
        internal void Halt()
        {
            Started = false;
            pendingState = null;
            activeState = null;
        }

        /// <summary>One frame: OnUpdate on the active state's unfinished actions.</summary>
        public void Update()
        {
            if (!Started || switching || activeState == null)
            {
                return;
            }
            activeState.Update();
        }

        #endregion

        #region Events

        /// <summary>Sends the named event to this FSM.</summary>
        public void Event(string fsmEventName)
        {
            if (string.IsNullOrEmpty(fsmEventName))
            {
                return;
            }
            Event(FsmEvent.GetFsmEvent(fsmEventName));
        }

        /// <summary>Sends the named event to the target: this FSM (Self) or every live PlayMakerFSM (BroadcastAll).</summary>
        public void Event(FsmEventTarget eventTarget, string fsmEventName)
        {
            if (string.IsNullOrEmpty(fsmEventName))
            {
                return;
            }
            Event(eventTarget, FsmEvent.GetFsmEvent(fsmEventName));
        }

        public void Event(FsmEventTarget eventTarget, FsmEvent fsmEvent)
        {
            if (eventTarget != null && eventTarget.target == FsmEventTarget.EventTarget.BroadcastAll)
            {
                PlayMakerFSM.BroadcastEvent(fsmEvent);
                return;
            }
            Event(fsmEvent);
        }

        /// <summary>Sends the event to this FSM: the active state's actions see it first, then the transitions.</summary>
        public void Event(FsmEvent fsmEvent)
        {
            if (fsmEvent == null || !Started || activeState == null)
            {
                return;
            }
            if (exiting)
            {
                Debug.LogWarning("FSM " + Name + ": event " + fsmEvent.Name + " sent while leaving state " + activeState.Name + " is ignored");
                return;
            }
            if (pendingState != null)
            {
                Debug.LogWarning("FSM " + Name + ": event " + fsmEvent.Name + " ignored, the change to state " + pendingState.Name + " is already pending");
                return;
            }

            FsmState state = activeState;
            if (state.OnEvent(fsmEvent))
            {
                return;
            }
            if (activeState != state || pendingState != null)
            {
                return;
            }

            FsmTransition transition = null;
            for (int i = 0; i < globalTransitions.Count && transition == null; i++)
            {
                if (globalTransitions[i].Matches(fsmEvent))
                {
                    transition = globalTransitions[i];
                }
            }
            if (transition == null)
            {
                transition = state.FindTransition(fsmEvent);
            }
            if (transition != null)
            {
                SwitchState(transition.ToFsmState);
            }
        }

        /// <summary>
        /// Changes to the target state: exit the active state, enter the new one, and go on while
        /// entering leads to further changes. A change requested while one is under way is run
        /// by the loop that is already going.
        /// </summary>
        private void SwitchState(FsmState target)
        {
            pendingState = target;
            if (switching)
            {
                return;
            }
            switching = true;
            try
            {
                int loops = 0;
                while (pendingState != null && Started)
                {
                    if (++loops > MaxLoopCount)
                    {
                        Debug.LogError("FSM " + Name + ": more than " + MaxLoopCount + " state changes in a row, stopped at " + pendingState.Name);
                        pendingState = null;
                        break;
                    }
                    FsmState next = pendingState;
                    pendingState = null;

                    if (activeState != null)
                    {
                        exiting = true;
                        try
                        {
                            activeState.Exit();
                        }
                        finally
                        {
                            exiting = false;
                        }
                        PreviousActiveState = activeState;
                    }

                    activeState = next;
                    EnterSerial++;
                    next.Enter();

                    if (pendingState == null && activeState == next)
                    {
                        next.CheckFinished();
                    }
                }
            }
            finally
            {
                switching = false;
                pendingState = null;
            }
        }

        /// <summary>True when the state being worked on is no longer (or soon no longer) the active state.</summary>
        internal bool IsLeaving(FsmState state, int serial)
        {
            return !Started || pendingState != null || activeState != state || EnterSerial != serial;
        }

        #endregion

        public override string ToString()
        {
            return Name + (activeState == null ? "" : " [" + activeState.Name + "]");
        }
    }
}
