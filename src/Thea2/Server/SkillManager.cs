/*
 * Keeps one registry of skill instances, indexed by trigger group, that turn events use to run
 * skill scripts. RegisterSkill and UnRegisterSkill add or remove a charge-degradation entry and
 * one entry per triggered subskill, but only for groups strictly between EventOnPlayerTurnInit and
 * COUNT. Each change bumps a version counter. SkillTrigger sends group start and end turn events
 * to item skills through SkillTriggerGroup and handles any other event in two passes. The first
 * pass runs trigger filters and activations for subskills, and the second runs charges scripts for
 * degradation entries. If a list changes while a pass runs, the pass restarts over entries it has
 * not yet visited. RegenerateRegister rebuilds the registry from gameplay characters, normally
 * after ClearRegister.
 */
using System;
using System.Collections.Generic;
using PrinoVio;
using DBDef;

using Thea2.General;
using Thea2.Common;
using UnityEngine;

namespace Thea2.Server
{
    public class SkillManager
    {
        /// <summary>
        /// Created lazily by Get on first use, and shared by all of the static methods.
        /// </summary>
        public static SkillManager instance;

        /// <summary>
        /// Each degradation entry pairs a skill instance with its character, keyed by the trigger
        /// group of the skill's charges counter.
        /// </summary>
        Dictionary<ETriggerGroupType, List<Multitype<SkillInstance, Character>>> skillDegradation;
        /// <summary>
        /// Each trigger entry holds the skill instance, the index of the subskill in
        /// skillSubskills, and the character.
        /// </summary>
        Dictionary<ETriggerGroupType, List<Multitype<SkillInstance, int, Character>>> skillTriggers;
        /// <summary>
        /// Guards against registering the same instance reference twice, and lets UnRegisterSkill
        /// ignore instances that were never registered.
        /// </summary>
        HashSet<SkillInstance> registeredSkills;


        /// <summary>
        /// Version counters, incremented on every add or remove in the matching dictionary.
        /// SkillTrigger compares them with a snapshot to notice when scripts changed a list
        /// mid-loop.
        /// </summary>
        int degradationListIteration;
        int triggerListIteration;

        /// <summary>
        /// Pre-creates an empty list for every group from EventTurnStart up to COUNT, so indexing
        /// any group in that range always finds a list.
        /// </summary>
        private SkillManager()
        {
            skillDegradation = new Dictionary<ETriggerGroupType, List<Multitype<SkillInstance, Character>>>();
            for (int i = (int)ETriggerGroupType.EventTurnStart; i < (int)ETriggerGroupType.COUNT; ++i)
            {
                skillDegradation[(ETriggerGroupType)i] = new List<Multitype<SkillInstance, Character>>();
            }
            skillTriggers = new Dictionary<ETriggerGroupType, List<Multitype<SkillInstance, int, Character>>>();
            for (int i = (int)ETriggerGroupType.EventTurnStart; i < (int)ETriggerGroupType.COUNT; ++i)
            {
                skillTriggers[(ETriggerGroupType)i] = new List<Multitype<SkillInstance, int, Character>>();
            }
            registeredSkills = new HashSet<SkillInstance>();
        }

        public static SkillManager Get()
        {
            if(instance == null)
            {
                instance = new SkillManager();
            }
            return instance;
        }

        public void ClearRegister()
        {
            // Empties the lists but keeps every key and list object, so later indexing still
            // works. The version counters are left unchanged.
            for (int i = (int)ETriggerGroupType.EventTurnStart; i < (int)ETriggerGroupType.COUNT; ++i)
            {
                skillDegradation[(ETriggerGroupType)i].Clear();
            }
            for (int i = (int)ETriggerGroupType.EventTurnStart; i < (int)ETriggerGroupType.COUNT; ++i)
            {
                skillTriggers[(ETriggerGroupType)i].Clear();
            }

            registeredSkills.Clear();
        }

        /// <summary>
        /// Does not clear first. Any instance already registered is rejected with a
        /// double-registration error, so calling ClearRegister beforehand avoids those rejections.
        /// </summary>
        public void RegenerateRegister()
        {
            NetDictionary<int, Thea2.Server.Entity> gameEntities = EntityManager.Get().GetGameplayDictionary();
            foreach (KeyValuePair<int, Entity> kvp in gameEntities)
            {
                if(kvp.Value is Character)
                {
                    Character c = kvp.Value as Character;
                    // Only an owner ID below zero is skipped here. Characters with owner 0 still
                    // reach RegisterSkill, which returns without registering them.
                    if (c.GetGroup() == null || c.GetGroup().ownerID < 0)
                        continue;
                    if (c.learnedSkills != null)
                    {
                        foreach (SkillInstance si in c.learnedSkills)
                        {
                            RegisterSkill(si, c);
                        }
                    }
                    if (c.effects != null)
                    {
                        foreach (SkillInstance si in c.effects)
                        {
                            RegisterSkill(si, c);
                        }
                    }
                    if (c.equipmentEffects != null)
                    {
                        for(int i = 0; i < c.equipmentEffects.Count; ++i)
                        {
                            SkillInstance si = c.equipmentEffects[i];

                            // Each equipment effect is replaced by the current skill of the item
                            // it points to via skillItemSource, so the registered instance is the
                            // item's own one.
                            ItemBase ib = (ItemBase)si.skillItemSource.Get();
                            c.equipmentEffects[i] = ib.skill;
                            RegisterSkill(c.equipmentEffects[i], c);
                        }
                    }
                }
                else if (kvp.Value is ItemBase)
                {
                    ItemBase i = kvp.Value as ItemBase;
                    if (i.skill == null)
                        continue;
                }
            }
        }

        public static void RegisterSkill(SkillInstance si, Character c)
        {
            if (si == null)
            {
                Debug.LogError("[ERROR]Null Skill referenced for registration!");
                return;
            }

            // The character must have a group here. Owner IDs of 0 or less register nothing and
            // are not added to registeredSkills.
            if (c.GetGroup().ownerID <= 0)
                return;

            // A repeated instance logs an error and adds no further entries, so each instance
            // appears at most once per registration.
            if (Get().registeredSkills.Contains(si))
            {
                Debug.LogError("[ERROR]Double registration of the same skill!");
                return;
            }
            Get().registeredSkills.Add(si);

            ChargesCounter cc = si.source.Get().chargesCounter;
            if (cc != null && cc.chargesTrigger != null)
            {
                // Triggers outside the accepted range get a warning and no degradation entry, but
                // subskill registration below still runs.
                if ((int)cc.chargesTrigger.triggerGroup < (int)ETriggerGroupType.COUNT && (int)cc.chargesTrigger.triggerGroup > (int)ETriggerGroupType.EventOnPlayerTurnInit)
                {
                    Get().skillDegradation[cc.chargesTrigger.triggerGroup].Add(new Multitype<SkillInstance, Character>(si, c));
                    ++Get().degradationListIteration;
                }
                else
                {
                    Debug.LogWarning("Trigger is invalid, only triggers none passive, none challenge triggers can be used for degradation");
                }
            }


            // Each in-range subskill adds its own entry tagged with its index, so one instance can
            // appear several times in one list or across several lists.
            for (int c1 = 0; c1 < si.source.Get().skillSubskills.Length; ++c1)
            {
                Subskill s = si.source.Get().skillSubskills[c1];

                if (s.trigger != null && (int)s.trigger.triggerGroup < (int)ETriggerGroupType.COUNT && (int)s.trigger.triggerGroup > (int)ETriggerGroupType.EventOnPlayerTurnInit)
                {
                    Get().skillTriggers[s.trigger.triggerGroup].Add(new Multitype<SkillInstance, int, Character>(si, c1, c));
                    ++Get().triggerListIteration;
                }
            }
        }

        public static void UnRegisterSkill(SkillInstance si)
        {
            if (si == null)
            {
                Debug.LogError("[ERROR]Null Skill referenced for registration!");
                return;
            }

            // Unknown instances return silently, with no error.
            if (!Get().registeredSkills.Contains(si))
            {
                return;
            }
            Get().registeredSkills.Remove(si);

            ChargesCounter cc = si.source.Get().chargesCounter;
            if (cc != null && cc.chargesTrigger != null)
            {
                if ((int)cc.chargesTrigger.triggerGroup < (int)ETriggerGroupType.COUNT && (int)cc.chargesTrigger.triggerGroup > (int)ETriggerGroupType.EventOnPlayerTurnInit)
                {
                    // Removes only the first entry for this instance. The counter is bumped only
                    // when something was actually removed.
                    int index = Get().skillDegradation[cc.chargesTrigger.triggerGroup].FindIndex(o => o.t0 == si);
                    if(index >= 0)
                    {
                        Get().skillDegradation[cc.chargesTrigger.triggerGroup].RemoveAt(index);
                        ++Get().degradationListIteration;
                    }
                }
                else
                {
                    Debug.LogWarning("Trigger is invalid, only triggers none passive, none challenge triggers can be used for degradation");
                }
            }

            for (int c1 = 0; c1 < si.source.Get().skillSubskills.Length; ++c1)
            {
                Subskill s = si.source.Get().skillSubskills[c1];

                if (s.trigger != null && (int)s.trigger.triggerGroup < (int)ETriggerGroupType.COUNT && (int)s.trigger.triggerGroup > (int)ETriggerGroupType.EventOnPlayerTurnInit)
                {
                    // One entry is removed per matching subskill, e.g. two subskills on the same
                    // group leave two entries, and the two passes of this loop remove both.
                    int index = Get().skillTriggers[s.trigger.triggerGroup].FindIndex(o => o.t0 == si);
                    if(index >= 0)
                    {
                        Get().skillTriggers[s.trigger.triggerGroup].RemoveAt(index);
                        ++Get().triggerListIteration;
                    }
                }
            }
        }

        public static bool SkillTriggerGroup(ETriggerGroupType eventType)
        {
            // Events other than the two group turn events return false, so SkillTrigger goes on to
            // the registered lists. For those two events, the method returns true and SkillTrigger
            // stops after it.
            if(eventType != ETriggerGroupType.GroupOnStartTurn && eventType != ETriggerGroupType.GroupOnEndTurn)
                return false;

            // With no player groups there is nothing to run, yet true is still returned, so
            // SkillTrigger skips the registries.
            if(GameInstance.Get().GetPlayerGroups() == null)
                return true;

            foreach (Group g in GameInstance.Get().GetPlayerGroups())
            {
                if(g.items == null) continue;

                List<Group> nearbyCamps = null;

                // Iterates over a copy, so activations may change g.items without breaking the
                // loop.
                List<CountEntityBase> cHSCA = new List<CountEntityBase>(g.items);
                foreach (CountEntityBase ceb in cHSCA)
                {
                    // Items whose group is not g are skipped even though they are listed in
                    // g.items.
                    if (ceb.item == null || ceb.GetItem() == null || ceb.GetItem().skill == null || ceb.GetItem().GetGroup() != g)
                        continue;

                    int c = ceb.count;
                    SkillInstance skill = ceb.GetItem().skill;
                    foreach(Subskill s in ceb.GetItem().skill.source.Get().skillSubskills)
                    {
                        if (s.trigger == null || s.trigger.triggerGroup != eventType)
                            continue;

                        // Computed once per group, on the first matching subskill. It covers
                        // camping or settlement player groups within one hex, including g itself
                        // when g qualifies.
                        if (nearbyCamps == null)
                        {
                            nearbyCamps = GameInstance.Get().GetPlayerGroups().FindAll(o => {
                                return (o.camping || o.settlement) && !(HexCoordinates.HexDistance(o.position, g.position) > 1); } );
                        }

                            Subskill ss = s;
                            // The activation runs once per unit in the stack and per nearby camp,
                            // e.g. a stack of 3 and 2 camps gives 6 calls, each passing one camp.
                            for (int i = 0; i < c; ++i)
                            {
                                foreach (Group gc in nearbyCamps)
                                {
                                    Globals.CallFunction(s.activation, ceb, skill.GetCurrentSkillAttributes()[ss, true], gc);
                                }
                            }
                        }
                    }
                }
            return true;
        }

        public static void SkillTrigger(ETriggerGroupType eventType)
        {
            if (SkillTriggerGroup(eventType))
                return;

            // Snapshot of the trigger version, compared on every step to detect registration
            // changes made by scripts.
            int skillListIteration = Get().triggerListIteration;

            HashSet<SkillInstance> skillsChecked = new HashSet<SkillInstance>();
            // This starts as the live list itself. Only after a restart does it become a filtered
            // copy.
            List<Multitype<SkillInstance, int, Character>> skillsCopy = Get().skillTriggers[eventType];
            while (true)
            {
                bool move = true;
                for (int i = 0; i < skillsCopy.Count; ++i)
                {
                    // On a version change, the loop rebuilds the list from the live registry,
                    // leaving out every instance already visited. A restart therefore also drops
                    // any remaining subskill entries of an instance seen earlier.
                    if (skillListIteration != Get().triggerListIteration)
                    {
                        move = false;
                        break;
                    }

                    var si = skillsCopy[i];
                    skillsChecked.Add(si.t0);

                    // Entries whose character has no group, or sits in an abstract group, are
                    // skipped but still count as visited. Entries with a null character go ahead.
                    if (si.t2 != null && (si.t2.GetGroup() == null || si.t2.GetGroup().abstractGroup))
                        continue;

                    Skill skill = si.t0.source.Get();
                    Subskill ss = skill.skillSubskills[si.t1];

                    // A named trigger script acts as a filter. Its result is cast to bool, and
                    // false skips the activation.
                    if (ss.trigger != null && ss.trigger.script != null && !String.IsNullOrEmpty(ss.trigger.script.scriptName))
                    {
                        bool includeSkill = (bool)Globals.CallFunction(ss.trigger.script, si.t0.GetCurrentSkillAttributes()[ss, true], si.t0, ss, si.t2);
                        if (!includeSkill)
                            continue;
                    }

                    Globals.CallFunction(ss.activation, si.t0.GetCurrentSkillAttributes()[ss, true], si.t0, ss, si.t2);
                }

                if (!move)
                {
                    skillListIteration = Get().triggerListIteration;
                    skillsCopy = Get().skillTriggers[eventType].FindAll(o => !skillsChecked.Contains(o.t0));
                }
                else
                {
                    break;
                }
            }

            // The degradation pass repeats the same restart scheme, with its own counter and a
            // fresh visited set.
            skillListIteration = Get().degradationListIteration;
            skillsChecked = new HashSet<SkillInstance>();
            List<Multitype<SkillInstance, Character>> degSkillsCopy = Get().skillDegradation[eventType];
            while (true)
            {
                bool move = true;
                for (int i = 0; i < degSkillsCopy.Count; ++i)
                {
                    if (skillListIteration != Get().degradationListIteration)
                    {
                        move = false;
                        break;
                    }

                    var si = degSkillsCopy[i];
                    skillsChecked.Add(si.t0);

                    if (si.t1 != null && (si.t1.GetGroup() == null || si.t1.GetGroup().abstractGroup))
                        continue;

                    Skill skill = si.t0.source.Get();

                    // The charges script is called with the instance, the character and false.
                    Globals.CallFunction(skill.chargesCounter.script, si.t0, si.t1, false);
                }

                if (!move)
                {
                    skillListIteration = Get().degradationListIteration;
                    degSkillsCopy = Get().skillDegradation[eventType].FindAll(o => !skillsChecked.Contains(o.t0));
                }
                else
                {
                    break;
                }
            }
        }
    }
}
