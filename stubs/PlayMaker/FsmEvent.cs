// Stands in for PlayMaker's FsmEvent and FsmEventTarget (HutongGames.PlayMaker).
using System.Collections.Generic;

namespace HutongGames.PlayMaker
{
    /// <summary>
    /// A named event. Events are shared by name: <see cref="GetFsmEvent"/> answers the same object
    /// for the same name, and transitions match events by name.
    /// </summary>
    public class FsmEvent
    {
        /// <summary>The name of the event a state sends itself when all its actions have finished.</summary>
        public const string FinishedName = "FINISHED";

        private static readonly Dictionary<string, FsmEvent> events = new Dictionary<string, FsmEvent>();

        public string Name { get; set; }

        public FsmEvent(string name)
        {
            Name = name;
        }

        /// <summary>The FINISHED event.</summary>
        public static FsmEvent Finished
        {
            get { return GetFsmEvent(FinishedName); }
        }

        /// <summary>The event of that name, created on first request.</summary>
        public static FsmEvent GetFsmEvent(string eventName)
        {
            lock (events)
            {
                FsmEvent fsmEvent;
                if (!events.TryGetValue(eventName, out fsmEvent))
                {
                    fsmEvent = new FsmEvent(eventName);
                    events[eventName] = fsmEvent;
                }
                return fsmEvent;
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>Where <see cref="Fsm.Event(FsmEventTarget, string)"/> sends an event.</summary>
    public class FsmEventTarget
    {
        public enum EventTarget
        {
            /// <summary>The FSM the event is sent from.</summary>
            Self,
            /// <summary>Every live, enabled PlayMakerFSM (the sender included).</summary>
            BroadcastAll
        }

        public EventTarget target;
    }
}
