// Stands in for PlayMaker's FsmStateAction (HutongGames.PlayMaker), the base of the game's FSM actions.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    /// <summary>
    /// An action of an <see cref="FsmState"/>. The FSM calls OnEnter when the state is entered,
    /// OnUpdate every frame until the action calls <see cref="Finish"/>, OnExit when the state is
    /// left, and <see cref="Event"/> for every event the state receives. See <see cref="Fsm"/>.
    /// </summary>
    public abstract class FsmStateAction
    {
        private readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>The FSM the action belongs to (set when its state is added).</summary>
        public Fsm Fsm { get; set; }

        /// <summary>The state the action belongs to.</summary>
        public FsmState State { get; set; }

        /// <summary>The GameObject of the PlayMakerFSM that runs the FSM, or null.</summary>
        public GameObject Owner
        {
            get { return Fsm == null ? null : Fsm.GameObject; }
        }

        /// <summary>The action's name: its type name unless set.</summary>
        public string Name { get; set; }

        /// <summary>True once the action called Finish() since its state was last entered.</summary>
        public bool Finished { get; private set; }

        /// <summary>True while the action's state is active and the action has been entered and has not finished.</summary>
        public bool Active
        {
            get { return Entered && !Finished; }
        }

        /// <summary>Set while the action's state is active and OnEnter has been called on it.</summary>
        internal bool Entered { get; set; }

        protected FsmStateAction()
        {
            Name = GetType().Name;
        }

        /// <summary>Editor hook in PlayMaker (sets field defaults); never called at run time.</summary>
        public virtual void Reset()
        {
        }

        /// <summary>Called once, when the FSM starts (or when the action is added to a started FSM).</summary>
        public virtual void Awake()
        {
        }

        public virtual void OnEnter()
        {
        }

        public virtual void OnUpdate()
        {
        }

        public virtual void OnExit()
        {
        }

        /// <summary>Called for each event the state receives, before the transitions. Return true to consume it.</summary>
        public virtual bool Event(FsmEvent fsmEvent)
        {
            return false;
        }

        /// <summary>
        /// Marks the action finished: it gets no more OnUpdate calls, and once all actions of the
        /// state have finished the state sends FINISHED (right away, or after OnEnter/OnUpdate of
        /// the state's actions if called from there).
        /// </summary>
        public void Finish()
        {
            if (Finished)
            {
                return;
            }
            Finished = true;
            if (Entered && State != null)
            {
                State.ActionFinished();
            }
        }

        /// <summary>
        /// Starts a coroutine on the PlayMakerFSM that owns the FSM. It is stopped when the
        /// action's state is left.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            MonoBehaviour owner = Fsm == null ? null : Fsm.Owner;
            if (ReferenceEquals(owner, null))
            {
                throw new InvalidOperationException(GetType().Name + ".StartCoroutine: the FSM has no PlayMakerFSM owner to run coroutines on");
            }
            Coroutine coroutine = owner.StartCoroutine(routine);
            if (coroutine != null)
            {
                coroutines.Add(coroutine);
            }
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null)
            {
                return;
            }
            coroutines.Remove(routine);
            MonoBehaviour owner = Fsm == null ? null : Fsm.Owner;
            if (!ReferenceEquals(owner, null))
            {
                owner.StopCoroutine(routine);
            }
        }

        /// <summary>Logs a line tagged with the FSM, state and action names.</summary>
        public void Log(string text)
        {
            Debug.Log((Fsm == null ? "" : Fsm.Name) + " : " + (State == null ? "" : State.Name) + " : " + Name + " : " + text);
        }

        internal void ResetForEnter()
        {
            Finished = false;
            Entered = false;
        }

        internal void StopCoroutines()
        {
            if (coroutines.Count == 0)
            {
                return;
            }
            Coroutine[] running = coroutines.ToArray();
            coroutines.Clear();
            MonoBehaviour owner = Fsm == null ? null : Fsm.Owner;
            if (ReferenceEquals(owner, null))
            {
                return;
            }
            foreach (Coroutine coroutine in running)
            {
                owner.StopCoroutine(coroutine);
            }
        }
    }
}
