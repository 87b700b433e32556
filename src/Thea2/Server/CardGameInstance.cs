/*
 * Runs one card battle as a state machine, either on a dedicated thread or as a Unity coroutine on
 * the main thread, and exchanges events with the rest of the game through TSEventSystem.
 * CreateThread builds the instance, the battlefield, the cards and the summon templates, then
 * opens the first state and starts the loop. Each loop pass drains incoming messages, stops on
 * Kill and otherwise ticks the state machine. Disable or Kill ends the loop and unregisters the
 * instance from the event system.
 */
using System.Collections.Generic;

using PrinoVio;
using System.Threading;
using UnityEngine;
using System;
using Thea2.Common;
using System.Reflection;
using System.Linq;

namespace Thea2.Server
{
    public class CardGameInstance
    {

        public bool isRunning = false;
        public MHRandom random;
        private Thread thread;
        private Coroutine singleThreadedMode;
        private MonoBehaviour controller;
        private Group summons;

        public Dictionary<int, General.SkillInstance> skillSources = new Dictionary<int, General.SkillInstance>();
        public Dictionary<int, Character> characterSources = new Dictionary<int, Character>();

        public NetBattlefield battlefield;
        public TSStateMachine stateMachine;
        public bool autoResolve = false;
        public int roundNumber = 0;

        private CardGameInstance() {
            Debug.LogWarning("Creating CardGameInstance");
        }

        ~CardGameInstance()
        {
            // The summon group is created lazily in TestSkillForSummonRegistration, so it exists
            // only if some skill summoned.
            if (summons != null) summons.Destroy();
        }

        #region Initializer

        public static CardGameInstance CreateThread(DBDef.EChallengeType cType, MonoBehaviour controller, List<Character> sideF, int mainPlayer, List<Character> sideE, int seed, bool manualResolve, bool vsConcept = false, DBDef.Tag superTag = null)
        {
            List<int> pIDs = new List<int>();
            // Player IDs come from the friendly side only, once each, and characters without a
            // group are skipped.
            foreach (Character c in sideF)
            {
                if(c.group != null)
                if (!pIDs.Contains(c.group.Get().ownerID))
                    pIDs.Add(c.group.Get().ownerID);
            }
            // Moves mainPlayer to the front; all other IDs compare equal, so their order is not
            // guaranteed.
            pIDs.Sort(delegate (int a, int b)
            {
                if (a == mainPlayer) return -1;
                if (b == mainPlayer) return 1;
                return 0;
            });

            CardGameInstance ret = new CardGameInstance();
            // Registration happens before either loop starts, since both loops fetch their
            // messages for this instance through TSEventSystem.
            TSEventSystem.RegisterReciver(ret);
            ret.autoResolve = !manualResolve;
            ret.random = new MHRandom(seed);
            ret.isRunning = true;

            ret.stateMachine = new TSStateMachine();
            ret.stateMachine.localEventReciver = ret;

            int maxMapMinLen = 3;
            int maxMapMaxLen = 8;
            // The length is the truncated average of two rolls, each between 3 and 8 if GetInt
            // excludes its upper bound; rolls of 3 and 8 give 11 / 2 = 5.
            int bfLen = (ret.random.GetInt(maxMapMinLen, (maxMapMaxLen) + 1) + ret.random.GetInt(maxMapMinLen, (maxMapMaxLen) + 1)) / 2;

            ret.battlefield = new NetBattlefield(cType, bfLen, pIDs.ToArray(), ret);
            ret.battlefield.Debug = HoneyDebug.Get().cardGameDebug;
            ret.battlefield.AddCards(sideF, sideE, vsConcept, superTag);

            ret.characterSources = new Dictionary<int, Character>();
            // Maps card IDs to the characters they were built from, leaving out cards without a
            // character.
            foreach (NetType nt in ret.battlefield.Cards.value)
            {
                NetCard nc = nt as NetCard;
                if (nc.character != null)
                    ret.characterSources[nc.CardID] = nc.character;
            }
            // Summon templates are read from the card list, so this runs after AddCards.
            ret.InitializeSummons(ret.battlefield, vsConcept, superTag);

            // Manual resolution starts from TSSInitialization and auto-resolve starts directly in
            // TSSAutoResolve; the threaded loop also runs without sleeping when auto-resolving.
            if(manualResolve)
                ret.stateMachine.OpenState(new TSSInitialization());
            else
                ret.stateMachine.OpenState(new TSSAutoResolve());

            // The HoneyDebug switch selects the coroutine, which the controller ticks once per
            // frame, instead of a separate thread.
            if (HoneyDebug.Get().mainThreadCardGame)
            {
                ret.controller = controller;
                ret.singleThreadedMode = controller.StartCoroutine(ret.PseudoThreadedWork());
            }
            else
            {
                ret.thread = new Thread(ret.ThreadedWork);
                ret.thread.Start();
            }
            return ret;
        }

        public static bool debugInfo = false;

        private void InitializeSummons(NetBattlefield bf, bool vsConcept, DBDef.Tag superTag = null)
        {
            // Every card's casting skills, active effects and other skills are checked, each list
            // only if NetTypeAtomic.IsValid accepts it.
            for (int i = 0; i < bf.Cards.value.Count; i++)
            {
                NetCard nc = bf.Cards.value[i] as NetCard;
                if (NetTypeAtomic.IsValid(nc.CastingSkills))
                {
                    foreach (NetSkill ns in nc.CastingSkills.value)
                    {
                        TestSkillForSummonRegistration(ns, bf, vsConcept, superTag);
                    }
                }
                if(NetTypeAtomic.IsValid(nc.ActiveEffects))
                {
                    foreach (NetSkill ns in nc.ActiveEffects.value)
                    {
                        TestSkillForSummonRegistration(ns, bf, vsConcept, superTag);
                    }
                }
                if (NetTypeAtomic.IsValid(nc.OtherSkills))
                {
                    foreach (NetSkill ns in nc.OtherSkills.value)
                    {
                        TestSkillForSummonRegistration(ns, bf, vsConcept, superTag);
                    }
                }
            }

        }

        private void TestSkillForSummonRegistration(NetSkill ns, NetBattlefield bf, bool vsConcept, DBDef.Tag superTag)
        {
            NetCard summoner = ns.GetOwner(bf);
            FInt pMod = FInt.ONE;
            // A skill with a main attribute scales the summon by a tenth of the summoner's casting
            // strength. A strength of 15 gives 1.5, which turns an attribute of 10 into 15;
            // without a main attribute the factor stays 1.
            if (ns.MainAtt != null)
            {
                pMod = summoner.GetSkillCastingStrength(ns) * 0.1f;
            }
            string subraceName = ns.GetSummonSubraceName();
            // A skill with no summon subrace registers nothing, and an unknown subrace name is
            // skipped as well.
            if (!string.IsNullOrEmpty(subraceName))
            {
                FInt subraceLevel = ns.GetSummonLevel();
                bool equipment = ns.GetSummonAddEquipment();
                // All summoned characters share one abstract, registered group, which the
                // finalizer destroys.
                if (summons == null) { summons = new Group(); summons.abstractGroup = true; summons.Register(); }
                DBDef.Subrace subrace = DBTypeUtils<DBDef.Subrace>.Get(subraceName);
                if (subrace != null)
                {
                    Character subracec = Character.Instantiate(summons, subrace, subraceLevel.ToInt(), equipment);
                    NetCard sNetCard = new NetCard(subracec, bf, true, vsConcept, superTag);
                    List<string> atts = sNetCard.GetAllAttributeNames();
                    foreach (string att in atts)
                    {
                        FInt val = sNetCard.GetAttribute(att) * pMod;
                        val.CutToInt(false);
                        sNetCard.SetAttribute(att, val);
                    }

                    sNetCard.UseCount = ns.ProduceSummonHash();

                    bf.RegisterSummonSource(sNetCard);
                }
            }
        }

        #endregion

        // -------------------------------------------------------------------------------------
        #region CardGameThreadLogic

        private void ThreadedWork()
        {
            try
            {
                // Each pass first drains every pending message and then ticks the state machine
                // once.
                while (true)
                {
                    if (isRunning == false) break;
                    if (true)
                    {
                        while (true)
                        {
                            TSEvent pkg = TSEventSystem.Get().GetMessage(this, TSEventSystem.Direction.ToSubThread);
                            if (pkg == null) break;
                            switch (pkg.name)
                            {
                                case TSEvent.Events.Kill:
                                    // Kill only clears the flag; any messages still in the queue
                                    // are passed to the state machine before the loop exits.
                                    isRunning = false;
                                    break;
                                default:
                                    stateMachine.ReciveEvent(pkg);
                                    break;
                            }
                        }
                        if (isRunning == false) break;
                    }
                    stateMachine.Update();
                    // Auto-resolve runs without pausing, while manual play sleeps 10 ms between
                    // ticks.
                    if (autoResolve == false)
                        Thread.Sleep(10);
                }
            }
            catch (Exception ex)
            {
                // Clearing the flag first lets Disable's wait loop end even when the thread stops
                // on an exception.
                isRunning = false;
                if (ex is ThreadAbortException)
                {
                    Debug.Log("Card Game Instance stopped with exception: " + ex);
                    // An aborted thread returns here without the closing log line. Other
                    // exceptions are logged with their target site or type and then reach that
                    // line.
                    return;
                }
                else if (ex is NullReferenceException)
                {
                    NullReferenceException nre = ex as NullReferenceException;
                    UnityEngine.Debug.LogError("[ERROR]" + ex + "; Name: " + nre.TargetSite);
                }
                else if (ex is TargetInvocationException)
                {
                    TargetInvocationException tre = ex as TargetInvocationException;
                    UnityEngine.Debug.LogError("[ERROR]" + ex + "; TInv Name: " + tre.TargetSite);
                }
                else
                {
                    UnityEngine.Debug.LogError("[ERROR]" + ex +"; Type: "+ex.GetType());
                }
            }

            Debug.Log("Card Thread end succesfully");
        }

        System.Collections.IEnumerator PseudoThreadedWork()
        {
            while (true)
            {
                if (isRunning == false) break;
                if (true)
                {
                    while (true)
                    {
                        TSEvent pkg = TSEventSystem.Get().GetMessage(this, TSEventSystem.Direction.ToSubThread);
                        if (pkg == null) break;
                        switch (pkg.name)
                        {
                            case TSEvent.Events.Kill:
                                isRunning = false;
                                break;
                            default:
                                stateMachine.ReciveEvent(pkg);
                                break;
                        }
                    }
                    if (isRunning == false) break;
                }
                stateMachine.Update();
                // Yielding null resumes the loop on the next frame, so the coroutine does one
                // state machine tick per frame and never sleeps.
                yield return null;
            }
            // Cleared so that Disable does not stop a coroutine that has already ended.
            singleThreadedMode = null;
            yield break;
        }

        public void Disable()
        {
            if (singleThreadedMode != null)
            {
                controller.StopCoroutine(singleThreadedMode);
                singleThreadedMode = null;
            }

            if (thread != null)
            {
                // The Kill message carries the battlefield's end result. Disable blocks only if
                // the message is sent, polling every 5 ms until the thread clears isRunning.
                if (TSEventSystem.Get().SendMessage(this, TSEventSystem.Direction.ToSubThread, new TSESimpleInt(TSEvent.Events.Kill, battlefield.GetEndResult())))
                {
                    while (isRunning == true)
                    {
                        Thread.Sleep(5);
                    }
                }
            }
            thread = null;
            TSEventSystem.RemoveReciver(this);
        }

        public void Kill()
        {
            // Unlike Disable, Kill does not wait: the thread sees the cleared flag at the top of
            // its next pass.
            TSEventSystem.RemoveReciver(this);
            isRunning = false;
            thread = null;
        }

        #endregion CardGameThreadLogic

        #region GettersSetters

        public int GetFirstStrikeWinValue()
        {
            // Returns 1 only in round 1 while the state machine's turn number is below 7. Round 1
            // turn 6 gives 1, while turn 7 or round 2 gives 0.
            bool first = roundNumber == 1 && stateMachine.turnNumber < 7;

            int ret = first? 1 : 0;
            return ret;
        }

        #endregion
    }
}
