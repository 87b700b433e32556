/*
 * Shows one row for each character level-up in the turn summary and lets the player pick each
 * character's advancement, then sends all picks to the server in one order. OnStart filters the
 * level-up entries into tsd and hooks ItemUpdate as the grid's row builder. ItemUpdate finds the
 * character, rolls its offers from a seeded generator and wires the row's toggles to SetTag or
 * SetSkill, which record picks in the advancements dictionary. UpdateState keeps the confirm
 * button disabled until every level-up has a pick. ButtonClick on confirm removes those summary
 * entries, closes the screen and sends the collected picks.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using PrinoVio;
using Thea2.Common;
using Thea2.General;

namespace Thea2.Client
{
    public class CharacterProgression : ScreenBase
    {
        public Button btCancel, btConfirm;
        /// <summary>
        /// Grid whose rows are built by ItemUpdate, one row for each level-up entry in tsd.
        /// </summary>
        public GridItemManager charactersGrid;
        public GameObject pageControls;

        //Dictionary containing the ids and the selected advancement option for characters
        //Those with a boost could be combined with a skill
        private Dictionary<Int32, Multitype<Int32, DBDef.Tag, string> > advancements =
            new Dictionary<Int32, Multitype<Int32, DBDef.Tag, string>>();
        /// <summary>
        /// Level-up entries taken from the turn summary in OnStart. UpdateState compares the number
        /// of picks against its count, and confirm removes exactly these entries from the summary.
        /// </summary>
        private List<ClientTurnSummaryData> tsd;

        public override void OnStart()
        {
            base.OnStart();
            List<ClientTurnSummaryData> tData = ClientManager.GetTurnSummary();

            // Registered before the first UpdateGrid so that the first draw already uses
            // ItemUpdate for its rows.
            charactersGrid.CustomDynamicItem(ItemUpdate, UpdateGrid);

            //Now get only the level ups of characters
            tsd = tData.FindAll(o => o.tsType == ClientTurnSummaryData.TSType.CharacterLevelUp);
            UpdateGrid();
        }

        private void UpdateGrid()
        {
            // Passes tsd as the grid source, so ItemUpdate receives each ClientTurnSummaryData as
            // its source argument.
            charactersGrid.UpdateGrid(tsd, null);
        }

        protected override bool ButtonClick(Selectable s)
        {
            // Buttons that the base screen handles take precedence.
            if (base.ButtonClick(s)) return true;

            if (s == btConfirm)
            {
                //Remove the level up notifications
                ClientManager.SetTurnSummary(
                    ClientManager.GetTurnSummary().FindAll(o => !tsd.Contains(o)));

                UIManager.Close(this);

                List<Multitype<Int32, Int32, string, string> > transferList =
                    new List<Multitype<Int32, Int32, string, string> >();
                // Each entry becomes (character id, boost amount, tag database name or null, skill
                // name or null). For example, a skill-only pick is sent as (id, 1, null, skill).
                NOCSLevelUpChars theOrder = new NOCSLevelUpChars();
                foreach (KeyValuePair<Int32, Multitype<Int32, DBDef.Tag, string> > entry in advancements)
                {
                    string secondElement = null;
                    // A skill-only pick has no tag, so its tag name goes out as null.
                    if (entry.Value.t1 != null) secondElement = entry.Value.t1.dbName;

                    transferList.Add(
                        new Multitype<Int32, Int32, string, string>(entry.Key, entry.Value.t0, secondElement, entry.Value.t2));
                }
                theOrder.levelupData = transferList;

                // One order carries the picks for every character on the screen.
                PhotonManager.SendToServer(theOrder);
                

                return true;
            }
            else if( s == btCancel)
            {
                // Cancel closes without touching the turn summary, so the level-up entries stay
                // pending and nothing is sent.
                UIManager.Close(this);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Fills one grid row for a level-up entry. It locates the character, rolls what it can
        /// gain, then draws the row and restores any pick already stored in advancements, so a
        /// redrawn row shows the earlier choice.
        /// </summary>
        private void ItemUpdate(GameObject item, System.Object source, System.Object data, int itemIndex)
        {
            CharacterProgressionListItem cItem = item.GetComponent<CharacterProgressionListItem>();
            ClientTurnSummaryData tSummary = source as ClientTurnSummaryData;

            // The summary's relatedValue is used as the character's entity id, looked up first
            // within the group named by the summary.
            ClientGroupData gData = ClientGroupData.GetFor(tSummary.groupID);
            ClientEntityCharacter character = null;
            if (gData != null)
            {
                character = gData.GetEntity(tSummary.relatedValue) as ClientEntityCharacter;
            }

            //If we couldn't find the character, look in all groups
            if (character == null)
            {
                // Fallback search over every group owned by the local player. The loop does not
                // stop at a match, so if several groups hold the id, the last one found is used.
                foreach (KeyValuePair<Int32, ClientGroupData> entry in
                    ClientGroupData.GetAll())
                {
                    if (entry.Value == null) continue;
                    if (entry.Value.GetOwnerID() != RootNetworkManager.GetMyPlayerID()) continue;

                    ClientEntity soughtEntity = entry.Value.GetEntity(tSummary.relatedValue);
                    if (soughtEntity != null)
                    {
                        character = soughtEntity as ClientEntityCharacter;
                    }
                }
            }

            if (character == null)
            {
                return; //Shouldn't be possible, no way to get the id for a missing char
            }

            //Provide existing advancements
            //Setup of character skills

            int seed = World.gameSeed ^ character.Id ^ (character.Level << 3);
            // The seed mixes the game seed, the character id and the level shifted left by three.
            // Each redraw of the same row therefore rolls the same offers, while a new level gives
            // a different set; for example, level 5 contributes 40 to the XOR.
            MHRandom rand = new MHRandom(seed);

            string subraceName = (string)character.SubraceName;
            // The subrace supplies both the attributes that can be boosted and the advancement
            // skill pack.
            DBDef.Subrace subraceInfo = Globals.GetInstanceFromDB<DBDef.Subrace>(subraceName);

            DBDef.Tag boostTag1 = null, boostTag2 = null, boostTag3 = null;
            List<Multitype<DBDef.Skill, FInt> > chosenSkills = null;
                
            // Odd levels offer attribute boosts and even levels offer skills; for example, a
            // character at level 3 is offered tags, while one at level 4 is offered skills.
            bool addTagBoosts = ((character.Level % 2) == 1);
            if (addTagBoosts)
            {
                // Copies each main subrace attribute with the character's current value so they
                // can be ranked. Three tags are later drawn without replacement, so this list
                // needs at least three entries.
                List<DBDef.CountedTag> tags = new List<DBDef.CountedTag>(subraceInfo.mainSubraceAttributes.Length);
                foreach (DBDef.CountedTag tag in subraceInfo.mainSubraceAttributes)
                {
                    DBDef.CountedTag d_tag = new DBDef.CountedTag();
                    d_tag.tag = tag.tag;
                    d_tag.amount = character.GetAttribute(tag.tag).ToFloat();
                    tags.Add(d_tag);
                }

                // Sorts by value in descending order, so index 0 holds the character's strongest
                // main attribute.
                tags.Sort((a, b) => -a.amount.CompareTo(b.amount));
                tags = tags.ToList();


                //Placement (slightly biased - the higher tag has a better chance to gain a point)
                int index = Mathf.Min(rand.GetInt(0, tags.Count), rand.GetInt(0, tags.Count), rand.GetInt(0, tags.Count));
                // The first tag takes the smallest of three rolls, which favours low indices, i.e.
                // the stronger attributes, and becomes the +2 slot shown later.
                boostTag1 = tags[index].tag;
                tags.RemoveAt(index);
                // The second and third picks take the smaller of two rolls, a weaker bias. They
                // draw from the list with earlier picks removed, so the three tags always differ.
                index = Mathf.Min(rand.GetInt(0, tags.Count), rand.GetInt(0, tags.Count));
                boostTag2 = tags[index].tag;
                tags.RemoveAt(index);
                index = Mathf.Min(rand.GetInt(0, tags.Count), rand.GetInt(0, tags.Count));
                boostTag3 = tags[index].tag;
                tags.RemoveAt(index);
            }

            //Modify the learned skills to see whether they apply
            if (!addTagBoosts)
            {
                // Candidate skills as (skill, current level), where level zero marks a skill the
                // character does not have yet.
                List<Multitype<DBDef.Skill, FInt> > newAndLearnedSkills =
                    new List<Multitype<DBDef.Skill, FInt>>();

                //Add all existing skills, if they are not off limits
                if (!NetType.IsNullOrEmpty(character.LearnedSkills))
                {
                    foreach (NetSkillData sData in character.LearnedSkills.value)
                    {
                        DBDef.Skill rawSkill = Globals.GetInstanceFromDB<DBDef.Skill>(sData.dbRef);
                        FInt lv = sData.level;
                        if (lv >= 5 || sData.counter != 0) continue; //Max skill reached,
                                                                     //or skill in queue for growth
                        newAndLearnedSkills.Add(new Multitype<DBDef.Skill, FInt>(rawSkill, lv));
                    }
                }
                    
                //Add new advancement skills, if any
                if (subraceInfo.advancementSkills != null &&
                    SkillInstance.skillPacks.ContainsKey(subraceInfo.advancementSkills))
                {
                    // Pack skills not already among the candidates are added as new skills at
                    // level zero.
                    List<DBDef.Skill> skillPack = SkillInstance.skillPacks[subraceInfo.advancementSkills];
                    foreach (DBDef.Skill skill in skillPack)
                    {
                        if(newAndLearnedSkills.Find(o => o.t0 == skill) == null)
                        {
                            newAndLearnedSkills.Add(new Multitype<DBDef.Skill, FInt>(skill, FInt.ZERO));
                        }
                    }
                }

                //Remove any skills that are too high for this character to learn
                newAndLearnedSkills = newAndLearnedSkills.FindAll(
                    o => (o.t1 * o.t1) < (character.Level));

                // The filter just applied keeps a skill only while its level squared is below the
                // character level. At level 6, a level-2 skill stays (4 < 6) but a level-3 skill
                // goes (9 >= 6); a new skill stays from level 1 up. With more than two candidates,
                // two distinct ones are drawn.
                if (newAndLearnedSkills.Count > 2)
                {
                    chosenSkills = new List<Multitype<DBDef.Skill, FInt>>();

                    //First select a skill; a new skill is rolled again once
                    int selIndex = rand.GetInt(0, newAndLearnedSkills.Count);
                    // A roll that lands on a new skill is rerolled once, which favours improving
                    // known skills; the reroll may still land on a new one.
                    if (newAndLearnedSkills[selIndex].t1 == FInt.ZERO)
                    {
                        selIndex = rand.GetInt(0, newAndLearnedSkills.Count);
                    }
                    chosenSkills.Add(newAndLearnedSkills[selIndex]);
                    // Removed so that the second draw cannot repeat the first skill.
                    newAndLearnedSkills.RemoveAt(selIndex);

                    //Next get another skill, fast
                    selIndex = rand.GetInt(0, newAndLearnedSkills.Count);
                    if (newAndLearnedSkills[selIndex].t1 == FInt.ZERO)
                    {
                        selIndex = rand.GetInt(0, newAndLearnedSkills.Count);
                    }
                    chosenSkills.Add(newAndLearnedSkills[selIndex]);
                }
                else
                {
                    // With zero to two candidates, all of them are offered as they are, and the
                    // list may be empty.
                    chosenSkills = newAndLearnedSkills;
                }
            }
            

            //Write the basic info of the character
            cItem.characterName.text = character.GetName();

            //Progression Text
            cItem.previousLevel.text = (character.Level).ToString();
            // The row shows the step from the current level to the next.
            cItem.newLevel.text = (character.Level + 1).ToString();

            //Picture
            cItem.characterIcon.texture = character.GetIcon();

            //Set the state symbol
            cItem.levelUpIndicator.SetActive(!IsSet(character));

            //Setup the tooltip
            RolloverCharacterTooltip.SetCharacter(cItem.characterInputCatch, character);

            //Write the modifiers
            if (addTagBoosts)
            {
                //Offer tag improvements

                //Prepare the component
                cItem.tagGroup.SetActive(true);
                // Only one of the two option groups is visible per row, matching the odd or even
                // level chosen above.
                cItem.skillGroup.SetActive(false);

                //Images
                cItem.attribute1Icon.texture = PrinoVio.AssetManager.GetTexture(boostTag1);
                cItem.attribute2Icon.texture = PrinoVio.AssetManager.GetTexture(boostTag2);
                cItem.attribute3Icon.texture = PrinoVio.AssetManager.GetTexture(boostTag3);

                //Values - default amounts applied
                cItem.attribute1Value.text = "+2";
                cItem.attribute2Value.text = "+1";
                cItem.attribute3Value.text = "+1";

                //Input processing
                cItem.attribute1.onValueChanged.RemoveAllListeners();
                // Handlers are cleared before isOn is restored, so restoring the saved state does
                // not fire SetTag and no handler remains from an earlier draw.
                cItem.attribute2.onValueChanged.RemoveAllListeners();
                cItem.attribute3.onValueChanged.RemoveAllListeners();

                //Reset to selected state
                cItem.attribute1.isOn = IsTag(character, boostTag1);
                // A toggle shows as on only if its tag is the one stored for this character.
                cItem.attribute2.isOn = IsTag(character, boostTag2);
                cItem.attribute3.isOn = IsTag(character, boostTag3);

                // The handlers record the tag with its boost (+2 for the first, +1 for the others)
                // on every value change and hide the pending marker. A new tag pick overwrites an
                // earlier one but keeps any stored skill.
                cItem.attribute1.onValueChanged.AddListener(
                    b =>
                    {
                        SetTag(character, boostTag1, 2);
                        cItem.levelUpIndicator.SetActive(false);
                    });
                RolloverTooltip.SetTag(cItem.attribute1.gameObject, boostTag1);

                cItem.attribute2.onValueChanged.AddListener(
                    b =>
                    {
                        SetTag(character, boostTag2, 1);
                        cItem.levelUpIndicator.SetActive(false);
                    });
                RolloverTooltip.SetTag(cItem.attribute2.gameObject, boostTag2);

                cItem.attribute3.onValueChanged.AddListener(
                    b =>
                    {
                        SetTag(character, boostTag3, 1);
                        cItem.levelUpIndicator.SetActive(false);
                    });
                RolloverTooltip.SetTag(cItem.attribute3.gameObject, boostTag3);
            }
            else
            {
                //Offer skill improvements

                //Prepare the component
                cItem.tagGroup.SetActive(false);
                cItem.skillGroup.SetActive(true);

                //Input processing
                cItem.skill1.onValueChanged.RemoveAllListeners();
                // Cleared before isOn is restored, for the same reason as the tag toggles.
                cItem.skill2.onValueChanged.RemoveAllListeners();

                //Skill Processing
                if (chosenSkills.Count > 0)
                {
                    cItem.skill1Group.SetActive(true);

                    //Images and icons
                    cItem.skill1Icon.texture = PrinoVio.AssetManager.GetTexture(chosenSkills[0].t0);
                    cItem.skill1New.SetActive(chosenSkills[0].t1 == FInt.ZERO); //is it a new skill?

                    //Reset to selected state
                    cItem.skill1.isOn = IsSkill(character, chosenSkills[0].t0.dbName);

                    // Unlike the tag toggles, only switching a skill toggle on records a pick;
                    // switching it off leaves the stored skill in place.
                    cItem.skill1.onValueChanged.AddListener(
                        b =>
                        {
                            if (b)
                            {
                                SetSkill(character, chosenSkills[0].t0.dbName);
                                cItem.levelUpIndicator.SetActive(false);
                            }
                        });

                    string skillName = chosenSkills[0].t0.dbName;
                    FInt skillLvl = chosenSkills[0].t1;
                    // The icon tooltip describes the current level, which a new skill lacks, so
                    // any tooltip component already on the icon is removed.
                    if (skillLvl == FInt.ZERO)
                    {
                        //New skill, don't allow tooltip (could specialize if important)
                        RolloverSkillTooltip tooltip = cItem.skill1Icon.gameObject.GetComponent<RolloverSkillTooltip>();
                        if (tooltip != null)
                        {
                            GameObject.Destroy(tooltip);
                        }
                    }
                    else
                    {
                        RolloverSkillTooltip.SetSkill(cItem.skill1Icon.gameObject,
                            new NetSkillData(skillName, skillLvl), character);
                    }
                        
                    // The toggle's tooltip previews the level the skill would reach, one above its
                    // current level.
                    RolloverSkillTooltip.SetSkill(cItem.skill1.gameObject,
                        new NetSkillData(skillName, skillLvl + 1), character);
                }
                else
                {
                    // Hidden when no candidate survived the filters.
                    cItem.skill1Group.SetActive(false);
                }

                if (chosenSkills.Count > 1)
                {
                    // The second slot mirrors the first for chosenSkills[1] and is hidden when
                    // fewer than two candidates exist.
                    cItem.skill2Group.SetActive(true);

                    //Images and icons
                    cItem.skill2Icon.texture = PrinoVio.AssetManager.GetTexture(chosenSkills[1].t0);
                    cItem.skill2New.SetActive(chosenSkills[1].t1 == FInt.ZERO); //is it a new skill?

                    //Reset to selected state
                    cItem.skill2.isOn = IsSkill(character, chosenSkills[1].t0.dbName);

                    cItem.skill2.onValueChanged.AddListener(
                        b =>
                        {
                            if (b)
                            {
                                SetSkill(character, chosenSkills[1].t0.dbName);
                                cItem.levelUpIndicator.SetActive(false);
                            }
                        });

                    string skillName = chosenSkills[1].t0.dbName;
                    FInt skillLvl = chosenSkills[1].t1;
                    if (skillLvl == FInt.ZERO)
                    {
                        //New skill, don't allow tooltip (could specialize if important)
                        RolloverSkillTooltip tooltip = cItem.skill2Icon.gameObject.GetComponent<RolloverSkillTooltip>();
                        if (tooltip != null) GameObject.Destroy(tooltip);
                    }
                    else
                    {
                        RolloverSkillTooltip.SetSkill(cItem.skill2Icon.gameObject,
                            new NetSkillData(skillName, skillLvl), character);
                    }

                    RolloverSkillTooltip.SetSkill(cItem.skill2.gameObject,
                        new NetSkillData(skillName, skillLvl + 1), character);
                }
                else
                {
                    cItem.skill2Group.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Records a tag pick in advancements, keyed by character id. The value holds the boost
        /// amount (t0), the tag (t1) and the skill name (t2), and an existing entry keeps its
        /// skill.
        /// </summary>
        private void SetTag(ClientEntityCharacter c, DBDef.Tag t, int boost)
        {
            if (advancements.ContainsKey(c.Id))
            {
                advancements[c.Id].t0 = boost;
                advancements[c.Id].t1 = t;
            }
            else
            {
                advancements[c.Id] = new Multitype<int, DBDef.Tag, string>(boost, t, null);
            }
        }

        /// <summary>
        /// Records a skill pick. A new entry gets boost 1 and no tag, while an existing entry keeps
        /// its tag and boost.
        /// </summary>
        private void SetSkill(ClientEntityCharacter c, string v)
        {
            if (advancements.ContainsKey(c.Id))
            {
                advancements[c.Id].t2 = v;
            }
            else
            {
                advancements[c.Id] = new Multitype<int, DBDef.Tag, string>(1, null, v);
            }
        }

        /// <summary>
        /// A character counts as answered once its entry holds a tag or a skill; this drives the
        /// level-up marker on its row.
        /// </summary>
        private bool IsSet(ClientEntityCharacter c)
        {
            if (!advancements.ContainsKey(c.Id)) return false;

            if (advancements[c.Id].t1 != null ||
                advancements[c.Id].t2 != null) return true;

            return false;
        }

        /// <summary>
        /// Compares the stored tag with the option shown so that a redrawn row restores its
        /// toggles; without an entry, nothing is selected.
        /// </summary>
        private bool IsTag(ClientEntityCharacter c, DBDef.Tag t)
        {
            if (advancements.ContainsKey(c.Id)) return advancements[c.Id].t1 == t;

            return false;
        }

        /// <summary>
        /// Same check as IsTag, made against the stored skill name.
        /// </summary>
        private bool IsSkill(ClientEntityCharacter c, string v)
        {
            if (advancements.ContainsKey(c.Id)) return advancements[c.Id].t2 == v;

            return false;
        }

        /// <summary>
        /// Enables confirm only when every level-up on the screen has been answered.
        /// </summary>
        public override void UpdateState()
        {
            base.UpdateState();

            //Check whether all levelups are answered
            if (tsd == null || advancements.Count != tsd.Count)
            {
                // Picks are keyed by character while tsd holds one entry per level-up, so the
                // counts must match. For example, three level-ups with two picks keep confirm
                // disabled.
                btConfirm.interactable = false;
                return;
            }

            foreach (KeyValuePair<Int32, Multitype<Int32, DBDef.Tag, string> > entry in advancements)
            {
                // An entry with neither a tag nor a skill does not count as answered.
                if(entry.Value.t1 == null &&
                    entry.Value.t2 == null)
                {
                    btConfirm.interactable = false;
                    return;
                }
            }

            btConfirm.interactable = true;
        }
    }
}
