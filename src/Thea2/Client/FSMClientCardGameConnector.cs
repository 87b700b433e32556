using System.Collections;
using System.Collections.Generic;

using HutongGames.PlayMaker;
using UnityEngine;

using Thea2.Common;

namespace Thea2.Client
{
    /// <summary>
    /// Singleton that holds the Card Game Specific data for one card game.
    ///   Additional card games, without having this class support and being the middleman for connections to proper instances of card game fsms,
    ///   are not possible since each card game has different scenarios and events that need to be stored per card game.
    /// </summary>
    [ActionCategory(ActionCategory.StateMachine)]
    public class FSMClientCardGameConnector
        : StateBaseFSM
    {
        private bool active = false;
        /// <summary>
        /// Set in OnEnter and cleared in OnExit; the static helpers call Get() without a null
        /// check, so they need this state to be active.
        /// </summary>
        private static FSMClientCardGameConnector instance = null;
        private int cardGameID = 0;
        private CardGameUI cardGameScreen = null;
        /// <summary>
        /// Pending events per card game ID, in arrival order; Off drops the queue of the game it
        /// closes.
        /// </summary>
        private Dictionary<int, Queue<TSEvent>> eventsD = new Dictionary<int, Queue<TSEvent>>();

        public static FSMClientCardGameConnector Get()
        {
            return instance;
        }

        /// <summary>
        /// Use this first.
        /// </summary>
        /// <returns></returns>
        public static int GetCardGameID()
        {
            if (Get().cardGameScreen != null)
            {//if cardGameScreen is initilized, it is the FSM responcible, so return it's cardGameID
                return Get().cardGameScreen.cardGameID;
            }
            return Get().cardGameID;
        }
        
        public static bool IsActive()
        {
            return Get().active;
        }

        /// <summary>
        /// The ID is stored first so GetCardGameID has it, and the screen's own ID is used once it
        /// exists.
        /// </summary>
        public static void StartCardGame(int id)
        {
            FSMClientCardGameConnector.Get().cardGameID = id;
            FSMClientCardGameConnector.Get().On(id);
        }

        public override void OnEnter()
        {
            base.OnEnter();
            instance = this;
        }

        public override void OnExit()
        {
            base.OnExit();
            instance = null;
        }

        public void Off()
        {
            // The ID is read before the screen is closed, and that game's unread events are then
            // discarded.
            int cgid = cardGameScreen.cardGameID;
            UIManager.Close(cardGameScreen);  //closes card game screen ui and all children.
            PickScaler pClickScreen = UIManager.Get().gameObject.GetComponent<PickScaler>();
            pClickScreen.SwitchToNoneCardGameMode();
            active = false;

            if (FSMClientCardGameConnector.Get().eventsD.ContainsKey(cgid))
            {
                FSMClientCardGameConnector.Get().eventsD.Remove(cgid);
            }
        }

        public void On(int id)
        {
            // Swap picker to Use Cardgame
            PickScaler pClickScreen = UIManager.Get().gameObject.GetComponent<PickScaler>();
            pClickScreen.SwitchToCardGameMode();

            // Open to show card game as default
            cardGameScreen = UIManager.Open<CardGameUI>(UIManager.Layer.CardGameLayer, null);

            cardGameScreen.cardGameID = id;
            cardGameScreen.gStateCardGame = this;
            active = true;
        }

        /// <summary>
        /// Returns false in every case; nothing is stored while inactive, and objects that are not
        /// TSEvent are ignored.
        /// </summary>
        public static bool HandleEvent(object o)
        {
            if (!Get().active)
            {
                return false;
            }

            TSEvent e = o as TSEvent;


            if (e != null)
            {
                Debug.Log("Card Game event " + e.name);
                if (!Get().eventsD.ContainsKey(e.cardGameID))
                {
                    Get().eventsD[e.cardGameID] = new Queue<TSEvent>();
                }
                Get().eventsD[e.cardGameID].Enqueue(e);
                // The screen is told only after enqueuing, so GetEvent can already return the
                // event.
                Get().cardGameScreen.EventsAwaiting(false);
            }
            return false;
        }

        public TSEvent GetEvent()
        {
            if (eventsD.ContainsKey(GetCardGameID()) && eventsD[GetCardGameID()].Count > 0)
            {
                return eventsD[GetCardGameID()].Dequeue();
            }
            return null;
        }

        public TSEvent GetAsPeekAtEvent()
        {
            if (eventsD.ContainsKey(GetCardGameID()) && eventsD[GetCardGameID()].Count > 0)
            {
                return eventsD[GetCardGameID()].Peek();
            }
            return null;
        }

        public NetBattlefield GetWaitingBattleField(int id)
        {
            if (eventsD.ContainsKey(id) && eventsD[id].Count > 0)
            {
                // A copy is searched, leaving the queue untouched; the first queued battlefield is
                // returned.
                List<TSEvent> q = new List<TSEvent>(eventsD[id]);
                TSEvent rE = q.Find(o => o is TSEData && (o as TSEData).data is NetBattlefield);
                if (rE != null)
                {
                    return (rE as TSEData).data as NetBattlefield;
                }
            }
            return null;
        }
    }
}
