// Stands in for PlayMaker's PlayMakerFSM component (global namespace): a MonoBehaviour that runs an Fsm in the player loop.
using System.Collections.Generic;
using HutongGames.PlayMaker;
using UnityEngine;

/// <summary>
/// Runs its <see cref="Fsm"/>: Start() starts the FSM (entering the start state) unless it was
/// started already, Update() updates it every frame, and destroying the component stops it
/// without OnExit. Build the FSM in code through <see cref="Fsm"/> (see Fsm's summary).
/// </summary>
public class PlayMakerFSM : MonoBehaviour
{
    private static readonly List<PlayMakerFSM> fsmList = new List<PlayMakerFSM>();

    private Fsm fsm;

    public PlayMakerFSM()
    {
        Fsm = new Fsm();
        lock (fsmList)
        {
            fsmList.Add(this);
        }
    }

    /// <summary>The FSM this component runs; assigning one makes this component its owner.</summary>
    public Fsm Fsm
    {
        get { return fsm; }
        set
        {
            fsm = value ?? new Fsm();
            fsm.Owner = this;
        }
    }

    public string FsmName
    {
        get { return fsm.Name; }
        set { fsm.Name = value; }
    }

    public string ActiveStateName
    {
        get { return fsm.ActiveStateName; }
    }

    /// <summary>The PlayMakerFSMs that are alive and enabled on active GameObjects.</summary>
    public static List<PlayMakerFSM> FsmList
    {
        get
        {
            List<PlayMakerFSM> live = new List<PlayMakerFSM>();
            lock (fsmList)
            {
                for (int i = fsmList.Count - 1; i >= 0; i--)
                {
                    if (fsmList[i] == null)
                    {
                        fsmList.RemoveAt(i);
                    }
                }
                foreach (PlayMakerFSM candidate in fsmList)
                {
                    if (candidate.isActiveAndEnabled)
                    {
                        live.Add(candidate);
                    }
                }
            }
            return live;
        }
    }

    /// <summary>Sends the named event to this component's FSM.</summary>
    public void SendEvent(string eventName)
    {
        fsm.Event(eventName);
    }

    /// <summary>Sends the named event to the FSM of every live, enabled PlayMakerFSM.</summary>
    public static void BroadcastEvent(string fsmEventName)
    {
        if (!string.IsNullOrEmpty(fsmEventName))
        {
            BroadcastEvent(FsmEvent.GetFsmEvent(fsmEventName));
        }
    }

    public static void BroadcastEvent(FsmEvent fsmEvent)
    {
        foreach (PlayMakerFSM target in FsmList)
        {
            target.fsm.Event(fsmEvent);
        }
    }

    private void Start()
    {
        fsm.Start();
    }

    private void Update()
    {
        fsm.Update();
    }

    private void OnDestroy()
    {
        fsm.Halt();
        lock (fsmList)
        {
            fsmList.Remove(this);
        }
    }
}
