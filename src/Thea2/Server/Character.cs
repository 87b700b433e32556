/*
 * Server-side game character: builds a new character from its subrace, tracks level, XP, health
 * limits, movement points and equipped items, and keeps three skill lists (learned, effect,
 * equipment) registered with SkillManager. Instantiate runs the creation pipeline in a fixed
 * order: base attributes, look and name, god, natural, class and advancement skills, natural
 * effects, a script hook, automatic level-ups, starting equipment, then full heal and movement
 * refresh. Every state change bumps the shared iteration counter. Any change that can alter stats
 * marks the Attributes object dirty. Equipment is stored as item IDs per inventory slot and
 * resolved through EntityManager on each read.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

using DBDef;
using Thea2.Common;
using Thea2.General;

namespace Thea2.Server
{
	/// <summary>
	/// Serialized with protobuf-net; each ProtoMember number is the field's wire tag, so existing
	/// numbers must not be reused or renumbered.
	/// </summary>
	[ProtoBuf.ProtoContract]
	public class Character : EntityInstance 
	{
        /// <summary>
        /// In LearnSkill, Personal selects learnedSkills and Effect selects effects; equipment
        /// skills enter through LearnEquipmentSkill instead.
        /// </summary>
        public enum SkillCategory : int
        {
            Personal = 0,
            Effect = 1,
            Equipment = 2,
        }

        [ProtoBuf.ProtoMember(1)]
        public string name;
		[ProtoBuf.ProtoMember(2)]
		public string graphic;

        [ProtoBuf.ProtoMember(3)]
        public DBReference<Subrace> subrace;

        [ProtoBuf.ProtoMember(4)]
        public int level;
		/// <summary>
		/// Backing field for Xp; it has no tag of its own because tag 5 sits on the Xp property
		/// below.
		/// </summary>
		FInt xp; 
        [ProtoBuf.ProtoMember(6)]
        public string model;

        [ProtoBuf.ProtoMember(7)]
        public FInt curentMP;
        [ProtoBuf.ProtoMember(8)]
        public FInt maxMP;

        [ProtoBuf.ProtoMember(9)]
		public bool haveMoved;

        /// <summary>
        /// Change counter. It is incremented by nearly every mutating method here, including the Xp
        /// and movement setters, skill changes and look changes.
        /// </summary>
        [ProtoBuf.ProtoMember(10)]
        public int iteration;

        [ProtoBuf.ProtoMember(11)]
        public List<SkillInstance> learnedSkills = new List<SkillInstance>();
        [ProtoBuf.ProtoMember(12)]
        public List<SkillInstance> effects = new List<SkillInstance>();
         [ProtoBuf.ProtoMember(13)]
        public List<SkillInstance> equipmentEffects = new List<SkillInstance>();
		
         [ProtoBuf.ProtoMember(14)]
        public FInt maxPHP;
        [ProtoBuf.ProtoMember(15)]
        public FInt maxMHP;
        [ProtoBuf.ProtoMember(16)]
        public FInt maxSHP;

        /// <summary>
        /// Item IDs indexed by EInventorySlot, where 0 means an empty slot. A multi-slot item has
        /// the same ID in each slot it fills. Always read it through GetEquipment(), which creates
        /// the seven-entry list on first use.
        /// </summary>
        [ProtoBuf.ProtoMember(20)]
        public List<int> equipment;

        [ProtoBuf.ProtoMember(21)]
        public string privateStory;

        /// <summary>
        /// Serializing the property rather than the field routes deserialized values through the
        /// setter, which bumps iteration when the value differs.
        /// </summary>
        [ProtoBuf.ProtoMember(5)]
        public FInt Xp
        {
            get { return this.xp; }
            set
            {
                if (value != this.xp)
                    iteration++;
                this.xp = value;
            }
        }

        #region overencumbered

        [ProtoBuf.ProtoMember(30)]
        public int foodQuality;

        /// <summary>
        /// Serialized under tag 31 even though it is private; writes from code should go through
        /// MaxCarry so the overencumbered effect is recomputed.
        /// </summary>
        [ProtoBuf.ProtoMember(31)]
        FInt maxCarry;

        public FInt MaxCarry
        {
            get { return this.maxCarry; }
            set
            {
                // Only a real change triggers the recalculation, so assigning the same limit
                // repeatedly costs nothing.
                if (this.maxCarry != value)
                {
                    this.maxCarry = value;
                    UpdateOverEncumberedSkill();
                }
            }
        }

        #endregion
        
		public Character() 
		{


		}

        [ProtoBuf.ProtoMember(32)]
        public int noMeatMeals;

		/// <summary>
		/// Creates a character in the given group and brings it to the requested level. The
		/// character is registered and added to group.characters before the subrace check, so a
		/// null subrace returns null after those two steps. level is set to 1 here, then
		/// AutoLevelUp runs level-1 times; for example, level 4 gives three calls, ending at level
		/// 4.
		/// </summary>
		public static Character Instantiate(Group group, Subrace subrace, int level, bool addBasicEquipment = true) 
		{
            if (group == null)
                Debug.LogError("[ERROR]Character need group assigned");

            Character newCharacter = new Character();

            newCharacter.Register();

            group.characters.Add(newCharacter);
            newCharacter.group = group;

            newCharacter.subrace = subrace;
            // Attributes must exist before InitializeBasicStatistics and ProduceLookAndName, which
            // read and write it.
            newCharacter.attributes = new Attributes(newCharacter);
            newCharacter.level = 1;

            if(subrace == null)
            {
                Debug.Log("Invalid Subrace!");
                return null;
            }

            // Runs before ProduceLookAndName because gender is read from the tags set here.
            newCharacter.InitializeBasicStatistics();

            newCharacter.ProduceLookAndName(true, true);

            // god selected skill will be applied for all character in a world
            newCharacter.AddGodSkills();

            // Natural skills, one random class skill, one random advancement skill, then natural
            // effects. Each is learned with forced offset 1, so a skill already present rises one
            // level (max 5) instead of staying at 1.
            newCharacter.AddNaturalSkills();
            newCharacter.AddClassSkill();
            newCharacter.AddAdvancementSkill();
            newCharacter.AddNaturalEffects();
           	// Script hook, called with the new character after the base skills are in place and
           	// before any level-up or equipment is applied.
           	Globals.CallFunction("PostCreateCharacter", new object[] {
				newCharacter
           	});

            for (int i = 1; i < level; i++)
                newCharacter.AutoLevelUp();

            // Equipment comes after levelling, so its item skills are not touched by AutoLevelUp's
            // upgrade choices.
            if(addBasicEquipment)
            	newCharacter.AddBasicEquipment();

            // Health is filled last so it matches the final maxima after skills and equipment.
            newCharacter.HealFully();

            // Max MP is computed from final attributes first, so RefreshMP fills current MP to
            // that new value.
            newCharacter.UpdateMaxMP();
            newCharacter.RefreshMP();
            
			// Flags the group's own aggregated attributes for recomputation now that its member
			// list and this member's stats changed.
			group.attributesDirty = true;

            return newCharacter;
		}

        /// <summary>
        /// Picks a portrait graphic and/or name for the current subrace and gender, preferring
        /// values not already used in the game, then maps the graphic to a model. Female characters
        /// use female lists; if no female graphic was set, the male branch below also runs for
        /// them.
        /// </summary>
        public void ProduceLookAndName(bool newLook = true, bool newName = false)
        {
            var playerConnected = this.group != null && this.group.Get() != null && this.group.Get().ownerID > 0;

            // Name collection choice: the first collection of the subrace's race is the fallback.
            // A later collection of the same race that lists this subrace replaces it and ends the
            // search.
            NameCollection pickedNameCollection = null;
            if (newName)
            {
                var nameLibrary = Globals.GetTypeFromDB<NameCollection>();
                if (subrace != null && nameLibrary != null)
                {
                    foreach (var nameCollection in nameLibrary)
                    {
                        if (nameCollection.race == subrace.Get().race)
                        {
                            if (pickedNameCollection == null)
                                pickedNameCollection = nameCollection;
                            else
                            {
                                if (nameCollection.subrace != null
                                    && Array.Find(nameCollection.subrace, o => o == subrace.Get()) != null)
                                {
                                    pickedNameCollection = nameCollection;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // Gender comes only from the TAG-GENDER_FEMALE attribute at value one; anything else
            // takes the male path.
            bool female =
                attributes.Contains(Globals.GetInstanceFromDB<Tag>("TAG-GENDER_FEMALE"), FInt.ONE);

            // Clearing first lets the male branch detect that no female graphic was found (graphic
            // still null) and supply one.
            if (newLook)
                graphic = null;
            if (newName)
                name = string.Empty;

            if (female)
            {
                if (newLook)
                {
                    if (subrace.Get().graphicsFemale != null && subrace.Get().graphicsFemale.Length > 0)
                    {
                        // Random starting point, then a wrap-around scan for an unused look. With
                        // 4 entries and offset 2 the order is 2, 3, 0, 1. If all are in use, the
                        // entry at offset is reused.
                        int offset = UnityEngine.Random.Range(0, subrace.Get().graphicsFemale.Length);

                        bool filled = false;
                        for (int i = 0; i < subrace.Get().graphicsFemale.Length; i++)
                        {
                            int index = (i + offset) % subrace.Get().graphicsFemale.Length;
                            string instance = subrace.Get().graphicsFemale[index];

                            if (!GameInstance.Get().IsCharacterLookInUse(instance))
                            {
                                graphic = instance;
                                filled = true;
                                break;
                            }
                        }
                        if (!filled)
                        {
                            string instance = subrace.Get().graphicsFemale[offset];
                            graphic = instance;
                        }
                    }
                    else
                    {
                        UnityEngine.Debug.LogWarning("subrace " + subrace.dbName + "missing graphic for female ");
                    }
                }
                if (newName && pickedNameCollection != null)
                {
                    // Female names come first; a collection without female names falls back to its
                    // male list, still avoiding names in use.
                    if (pickedNameCollection.characterFemales != null && pickedNameCollection.characterFemales.Length > 0)
                    {
                        int offset = UnityEngine.Random.Range(0, pickedNameCollection.characterFemales.Length);
                        bool filled = false;
                        for (int i = 0; i < pickedNameCollection.characterFemales.Length; i++)
                        {
                            int index = (i + offset) % pickedNameCollection.characterFemales.Length;
                            string instance = pickedNameCollection.characterFemales[index];

                            if (!GameInstance.Get().IsCharacterNameInUse(instance))
                            {
                                name = instance;
                                filled = true;
                                break;
                            }
                        }
                        if (!filled)
                        {
                            string instance = pickedNameCollection.characterFemales[offset];
                            name = instance;
                        }
                    }
                    else if (pickedNameCollection.characterMales != null && pickedNameCollection.characterMales.Length > 0)
                    {
                        int offset = UnityEngine.Random.Range(0, pickedNameCollection.characterMales.Length);
                        bool filled = false;
                        for (int i = 0; i < pickedNameCollection.characterMales.Length; i++)
                        {
                            int index = (i + offset) % pickedNameCollection.characterMales.Length;
                            string instance = pickedNameCollection.characterMales[index];

                            if (!GameInstance.Get().IsCharacterNameInUse(instance))
                            {
                                name = instance;
                                filled = true;
                                break;
                            }
                        }
                        if (!filled)
                        {
                            string instance = pickedNameCollection.characterMales[offset];
                            name = instance;
                        }
                    }                    
                }
            }

            // Runs for male characters, and for female characters whose graphic is still null, for
            // example when the subrace has no female graphics.
            if (graphic == null || !female)
            {
                if (newLook)
                {
                    if(subrace.Get().graphicsMale != null && subrace.Get().graphicsMale.Length > 0)
                    {
                        int offset = UnityEngine.Random.Range(0, subrace.Get().graphicsMale.Length);

                        bool filled = false;
                        for (int i = 0; i < subrace.Get().graphicsMale.Length; i++)
                        {
                            int index = (i + offset) % subrace.Get().graphicsMale.Length;
                            string instance = subrace.Get().graphicsMale[index];

                            if (!GameInstance.Get().IsCharacterLookInUse(instance))
                            {
                                graphic = instance;
                                filled = true;
                                break;
                            }
                        }
                        if (!filled)
                        {
                            string instance = subrace.Get().graphicsMale[offset];
                            graphic = instance;
                        }
                    }
                    else
                    {
                        UnityEngine.Debug.LogWarning("subrace " + subrace.dbName + "missing graphic for male ");
                    }

                    
                }
                // Only fills a name still empty after the female branch. It picks at random with
                // no in-use check, unlike the female path.
                if (newName && String.IsNullOrEmpty(this.name) && pickedNameCollection != null && pickedNameCollection.characterMales != null && pickedNameCollection.characterMales.Length > 0)
                {
                    int offset = UnityEngine.Random.Range(0, pickedNameCollection.characterMales.Length);

                    this.name = pickedNameCollection.characterMales[offset];
                }
            }

            // Called even when only the name changed, so model always follows the current graphic.
            UpdateModel();
			
            iteration++;
        }

        /// <summary>
        /// Sets model from the first icon-to-model link whose icon name equals graphic. If nothing
        /// matches, model keeps its previous value, and the error is logged only when that value is
        /// empty.
        /// </summary>
        public void UpdateModel()
        {
            var lib = Globals.GetInstanceFromDB<IconToModelLibrary>(ICON_TO_MODEL_LIBRARY.LIBRARY1);
            foreach (var c in lib.iconModelLink)
            {
                if (c.iconName == this.graphic)
                {
                    this.model = c.modelName;
                    break;
                }
            }

            if (string.IsNullOrEmpty(this.model))
            {
                UnityEngine.Debug.LogError("[ERROR]Model for graphic " + this.graphic + " have not been found!");
            }
        }
		
        /// <summary>
        /// Full clone, then a fresh look and optionally a fresh name, so the copy does not share
        /// the original's appearance.
        /// </summary>
        public Character Clone(bool newLook, bool newName = false)
        {
            var c = Clone() as Character;
            c.ProduceLookAndName(newLook, newName);
            return c;
        }
        /// <summary>
        /// Copies the character through the base entity clone, adds the copy to its group, then
        /// gives the copy its own cloned equipment. Item IDs carried over from the original are
        /// first removed from the copy's slots, along with any matching equipment skill. The copy
        /// then receives new item instances.
        /// </summary>
        public override Entity Clone() 
		{
			var c = base.Clone();
			Character t = c as Character;
			var cGroup = t.GetGroup();
			cGroup.characters.Add( t );

			//clone equipment
            for(int i = 0; i < t.GetEquipment().Count; ++i)
            {
                // For each occupied slot on the copy, the item's skill is removed if it is in the
                // copy's equipmentEffects, and the slot is emptied so the copy does not point at
                // the original's items.
                if (t.GetEquipment(i) != null)
                {
                    if (t.equipmentEffects.Contains(t.GetEquipment(i).skill))
                        t.RemoveSkill(t.GetEquipment(i).skill);
                    
                    t.SetEquipment(i, null);
                }
            }

            List<int> clonedEquipment = null;
            for (int i = 0; i < GetEquipment().Count; ++i)
			{
                var thisEquipment = GetEquipment(i);

                if (thisEquipment != null)
				{
                    // IDs already handled are skipped, so a multi-slot item is cloned once;
                    // EquipItem then places the single clone in all of its slots.
                    if (clonedEquipment == null)
                        clonedEquipment = new List<int>();
                    if (clonedEquipment.Contains(thisEquipment.ID))
                        continue;
                    clonedEquipment.Add(thisEquipment.ID);

					var equipmentClone = GetEquipment(i).Clone() as ItemCraftedEquipment;
					// The clone starts unowned; EquipItem sets owner to the copy.
					equipmentClone.owner = null;
					// Adds the clone to this character's group and equips the item the group hands
					// back.
					var countedItem = GetGroup().AddItem(equipmentClone, 1, false);
			
					t.EquipItem(countedItem.GetItem());
				}
			}

            return c;
		}

        public void InitializeBasicStatistics()
        {
            // here we add all inital specific about the race

            this.attributes.InitializeFrom(subrace.Get().blockedItemSlot);

            // Main and secondary subrace attributes are added in full; UpgradeSubraceTo subtracts
            // exactly these two sets when the subrace changes.
            this.attributes.InitializeFrom(subrace.Get().mainSubraceAttributes);
            this.attributes.InitializeFrom(subrace.Get().secondSubraceAttributes);
            // Carry limit comes from the difficulty setting, scaled by FInt.ONE into fixed point.
            this.attributes.AddToBase(TAG.GROUP_CARRY_LIMIT, FInt.ONE * NOGameDifficultySettings.GetInt("UI_CHARACTER_GROUP_CARRY"));

            if (subrace.Get().commonSubraceAttributes != null)
            {
                foreach (var commonTag in subrace.Get().commonSubraceAttributes)
                {
                    // chance is a percent: 25 passes about a quarter of the time. Because the
                    // float range includes 100, a chance of 100 always passes.
                    if (UnityEngine.Random.Range(0f, 100f) <= commonTag.chance)
                    {
                        attributes.AddToBase(commonTag.countedTag);
                    }
                }
            }
        }

        /// <summary>
        /// Only characters in a player-owned group (ownerID &gt; 0) get skills. Each selected god
        /// perk's skillForAllFollowers is learned as a level-1 effect, which never lowers an
        /// existing effect's level.
        /// </summary>
        public void AddGodSkills()
        {
            if (this.group.Get() != null && this.group.Get().ownerID > 0)
            {
                var p = GameInstance.Get().GetPlayer(this.group.Get().ownerID);

                if (p.playerGodSettings != null
                    && p.playerGodSettings.selectedPerks != null)
                {
                    foreach (var trait in p.playerGodSettings.selectedPerks)
                    {
                        if(trait != null
                            && trait.Get() != null
                            && trait.Get().skillForAllFollowers != null)
                        {
                            var si = LearnSkill(SkillCategory.Effect, trait.Get().skillForAllFollowers, FInt.ONE);
                        }
                    }
                }
            }
        }

        public void AddNaturalSkills()
        {
            // The pack must be named, known in skillPacks and non-empty. Every skill in it is
            // learned as personal with forced offset 1: new at level 1, existing +1 up to 5.
            if (subrace.Get().NaturalSkills != null
                && SkillInstance.skillPacks.ContainsKey(subrace.Get().NaturalSkills)
                && SkillInstance.skillPacks[subrace.Get().NaturalSkills].Count > 0)
            {
                foreach (var skill in SkillInstance.skillPacks[subrace.Get().NaturalSkills])
				{
                    LearnSkill(SkillCategory.Personal, skill, FInt.ONE, true, 1);
                }
            }
        }

        public void AddNaturalEffects()
        {
            if (subrace.Get().naturalEffects != null
                && SkillInstance.skillPacks.ContainsKey(subrace.Get().naturalEffects)
                && SkillInstance.skillPacks[subrace.Get().naturalEffects].Count > 0)
            {
                                
                foreach (var skill in SkillInstance.skillPacks[subrace.Get().naturalEffects])
				{
                    // Same as natural skills, but entries go to effects.
                    LearnSkill(SkillCategory.Effect, skill, FInt.ONE, true, 1);// add extentend race naturals
                }
            }

        }

        // Skills
        public void AddClassSkill()
        {
            // Picks one random skill from the subrace's class pack. Random.Range with ints
            // excludes the upper bound, so the index is always valid.
            if (subrace.Get().classSkills != null
                && SkillInstance.skillPacks.ContainsKey(subrace.Get().classSkills)
                && SkillInstance.skillPacks[subrace.Get().classSkills].Count > 0)
            {
                
                int index = UnityEngine.Random.Range(0, SkillInstance.skillPacks[subrace.Get().classSkills].Count);
                Skill skill = SkillInstance.skillPacks[subrace.Get().classSkills][index];

                LearnSkill(SkillCategory.Personal, skill, FInt.ONE, true, 1);
            }
        }

        /// <summary>
        /// Same selection as AddClassSkill, using the advancement pack.
        /// </summary>
        public void AddAdvancementSkill()
        {
            if (subrace.Get().advancementSkills != null
                && SkillInstance.skillPacks.ContainsKey(subrace.Get().advancementSkills)
                && SkillInstance.skillPacks[subrace.Get().advancementSkills].Count > 0)
            {
                
                int index = UnityEngine.Random.Range(0, SkillInstance.skillPacks[subrace.Get().advancementSkills].Count);
                Skill skill = SkillInstance.skillPacks[subrace.Get().advancementSkills][index];

                LearnSkill(SkillCategory.Personal, skill, FInt.ONE, true, 1);
            }
        }

        /// <summary>
        /// Learns one random personal skill from sp. Returns null when the pack is unknown or
        /// empty, or when LearnSkill returns null (forced offset of 0 or less on a new skill).
        /// </summary>
        public SkillInstance AddSkill(SkillPack sp, bool forceOffset = false, int forcedLevelOffset = 0)
        {
            if (SkillInstance.skillPacks.ContainsKey(sp)
                && SkillInstance.skillPacks[sp].Count > 0)
            {
                int index = UnityEngine.Random.Range(0, SkillInstance.skillPacks[sp].Count);
                Skill skill = SkillInstance.skillPacks[sp][index];

                var sii = LearnSkill(SkillCategory.Personal, skill, FInt.ONE, forceOffset, forcedLevelOffset);

                return sii;
            }
            return null;
        }

        /// <summary>
        /// Same as AddSkill, but the result goes to effects.
        /// </summary>
        public SkillInstance AddSkillEffect(SkillPack sp, bool forceOffset = false, int forcedLevelOffset = 0)
        {
            if (SkillInstance.skillPacks.ContainsKey(sp)
                && SkillInstance.skillPacks[sp].Count > 0)
            {
                int index = UnityEngine.Random.Range(0, SkillInstance.skillPacks[sp].Count);
                Skill skill = SkillInstance.skillPacks[sp][index];

                var sii = LearnSkill(SkillCategory.Effect, skill, FInt.ONE, forceOffset, forcedLevelOffset);

                return sii;
            }
            return null;
        }

        /// <summary>
        /// Returns the first effect whose source is in sp, checking pack entries in pack order, or
        /// null if none match or the pack is unknown.
        /// </summary>
        public SkillInstance GetSkillEffectOnCharacterMatchingSkillpack(SkillPack sp)
        {
            if (effects == null)
                effects = new List<SkillInstance>();
            var tempEffect = this.effects;

			if (!SkillInstance.skillPacks.ContainsKey(sp))
				return null;

			foreach(var skill in SkillInstance.skillPacks[sp])
			{
                var instance = tempEffect.Find(o => o.source.Get() == skill);
		
				if(instance != null)
				{
					return instance;
				}
			}

			return null;
		}
		
        /// <summary>
        /// Adds a skill or changes its level in the list chosen by type, with levels clamped to
        /// 0..5. If the skill is already present, forceOffset adds forcedLevelOffset to its level
        /// and removes the skill at 0. Otherwise the level is only raised to defaultLevel, never
        /// lowered. For a new skill, forceOffset uses forcedLevelOffset itself as the starting
        /// level. A result of 0 creates nothing and returns null.
        /// </summary>
        public SkillInstance LearnSkill(SkillCategory type, Skill skill, FInt defaultLevel, bool forceOffset = false, int forcedLevelOffset = 0)
        {

            List<SkillInstance> skillInstances = null;

            if (type == SkillCategory.Personal)
            {
                if (this.learnedSkills == null)
                    this.learnedSkills = new List<SkillInstance>();
                skillInstances = this.learnedSkills;

            }
            else if (type == SkillCategory.Effect)
            {
                if (this.effects == null)
                    this.effects = new List<SkillInstance>();
                skillInstances = this.effects;
            }
			
			// check whether character already has skill
            var instance = skillInstances.Find(o => o.source.Get() == skill);
			
			// Duplicates are never added; the existing instance is always the one returned, even
			// if it was just removed.
			if(instance != null)
			{


				// Example: level 4 with offset +2 clamps to 5. Level 2 with offset -3 clamps to 0,
				// and the skill is removed.
				if(forceOffset)
				{			
					// calculating skill level
					var level = new FInt(Mathf.Clamp(instance.level.ToFloat() + forcedLevelOffset, 0f, 5f));

					if (level <= 0)
					{
						this.RemoveSkill(instance);
					}
					else
					{
						instance.SetLevel(level);
					}
					iteration++;
					DirtyAttribBySkill(skill);
					return instance;
				}
				else 
				{
					var level = new FInt(Mathf.Clamp(defaultLevel.ToFloat(), 0f, 5f));
					
					if(instance.level < level)
					{
						instance.SetLevel(level);
					}

					iteration++;
					DirtyAttribBySkill(skill);

					return instance;
				}
			}

            // calculating skill level
            var sufLevel = new FInt(Mathf.Clamp(defaultLevel.ToFloat(), 0f, 5f));
            
			// offset on empty
			if(forceOffset)
			{
            	sufLevel = new FInt(Mathf.Clamp(forcedLevelOffset, 0f, 5f));                
			}
				
			// A new skill at level 0 is not created, so a negative forced offset cannot add
			// anything.
			if (sufLevel == 0)
			{
				return null;
			}
			
            var skillInst = SkillInstance.Instantiate(skill, sufLevel);
			
            skillInstances.Add(skillInst);

            // Registration with SkillManager pairs with UnRegisterSkill in RemoveSkill and
            // RemoveAllSkills; each instance added to a list is registered once here.
            SkillManager.RegisterSkill(skillInst, this);
            iteration++;
            DirtyAttribBySkill(skill);

            return skillInst;

        }
				
        /// <summary>
        /// Makes the presence of effect s match the flag: removed=true deletes it if present,
        /// removed=false adds it at level 1 if missing. Calling it again with the same flag changes
        /// nothing.
        /// </summary>
        public void EnsureEffectSkill(SKILL s, bool removed)
        {
            var skill = (Skill)s;
            if (effects == null || effects.Count < 1)
            {
                if (removed)
                    return;
                LearnSkill(SkillCategory.Effect, skill, FInt.ONE);
            }
            else
            {
				// check whether character already has skill
                var instance = effects.Find(o => o.source.Get() == skill);
				
				if(instance != null)
				{
					if(removed)
					{
						RemoveSkill(instance);
					}
				}
				else
				{
					if(!removed)
					{
						LearnSkill(SkillCategory.Effect, skill, FInt.ONE);
					}
				}
			}
        }

		
		/// <summary>
		/// Adds an item's skill instance to equipmentEffects and registers it. There is no
		/// duplicate check, and it always returns true.
		/// </summary>
		public bool LearnEquipmentSkill(SkillInstance si)
        {
            DirtyAttribBySkill(si);
            equipmentEffects.Add(si);
            SkillManager.RegisterSkill(si, this);

            iteration++;

            return true;
        }

        /// <summary>
        /// Removes si from the first of the three lists that contains it, unregisters it, and
        /// returns true, or returns false if no list has it. Attributes are marked dirty before
        /// removal.
        /// </summary>
        public bool RemoveSkill(SkillInstance si)
        {
            DirtyAttribBySkill(si);
            if (learnedSkills != null && learnedSkills.Contains(si))
            {
                learnedSkills.Remove(si);
                SkillManager.UnRegisterSkill(si);
                iteration++;
                return true;
            }
            else if (effects != null && effects.Contains(si))
            {
                effects.Remove(si);
                SkillManager.UnRegisterSkill(si);
                iteration++;
                return true;
            }
            else if (equipmentEffects != null && equipmentEffects.Contains(si))
            {
                equipmentEffects.Remove(si);
                SkillManager.UnRegisterSkill(si);
                iteration++;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unregisters and clears all three lists, then always marks attributes dirty, even if
        /// every list was empty.
        /// </summary>
        public void RemoveAllSkills()
        {
            if (learnedSkills != null)
            {
                learnedSkills.ForEach(o => SkillManager.UnRegisterSkill(o));
                learnedSkills.Clear();
                iteration++;

            }
            if (effects != null)
            {
                effects.ForEach(o => SkillManager.UnRegisterSkill(o));
                effects.Clear();
                iteration++;
            }
            if (equipmentEffects != null)
            {
                equipmentEffects.ForEach(o => SkillManager.UnRegisterSkill(o));
                equipmentEffects.Clear();
                iteration++;
            }
            attributes.SetDirty();
        }

        /// <summary>
        /// True if any of the three lists holds an instance whose source is s.
        /// </summary>
        public bool HaveSkill(SKILL s)
        {
            var skill = (Skill)s;
            if (learnedSkills != null)
            {
                foreach (var sli in this.learnedSkills)
                {
                    if (sli.source.Get() == skill)
                        return true;
                }
            }

            if (effects != null)
            {
                foreach (var sli in this.effects)
                {
                    if (sli.source.Get() == skill)
                        return true;
                }
            }

            if (equipmentEffects != null)
            {
                foreach (var sli in this.equipmentEffects)
                {
                    if (sli.source.Get() == skill)
                        return true;
                }
            }
            return false;
        }

        public void DirtyAttribBySkill(SkillInstance si)
        {
            if (si == null)
                return;
            DirtyAttribBySkill(si.source.Get());
        }

        /// <summary>
        /// Stats are recalculated only when a skill has at least one Passive-triggered subskill;
        /// other trigger groups leave the attributes untouched.
        /// </summary>
        public void DirtyAttribBySkill(Skill s)
		{
			if(s == null)
				return;
			
            foreach (var subSkill in s.skillSubskills)
            {
                if (subSkill.trigger.triggerGroup == ETriggerGroupType.Passive)
                {
                    this.attributes.SetDirty();
                    break;
                }
            }
        }

        /// <summary>
        /// Rolls each of the subrace's default cargo entries and equips the first created item when
        /// it is crafted equipment.
        /// </summary>
        public void AddBasicEquipment()
        {
            if (this.subrace.Get().defaultCargos == null)
                return;
            foreach (var equip in this.subrace.Get().defaultCargos)
            {
                // Entries with chance below 1 never drop. Others pass when a 0..100 roll is at
                // most chance.
                if (equip.chance >= 1)
                {
                    if (UnityEngine.Random.Range(0f, 100f) <= equip.chance)
                    {
                        var createdItem = ItemBase.InstantaiteFrom(equip.itemCargo, this.group, 1);
                        // Only the first created entry is checked; other items stay with the group
                        // and are not equipped.
                        if (createdItem != null && createdItem.Count > 0 && createdItem[0].item.Get() is ItemCraftedEquipment)
                        {
                            EquipItem(createdItem[0].item.Get() as ItemCraftedEquipment);
                        }
                    }
                }
            }
        }
		
        /// <summary>
        /// Maximum health values are fixed point and truncated to int by ToInt.
        /// </summary>
        public int GetPhysicalHealthMAX()
        {
            return this.maxPHP.ToInt();
        }
        public int GetMentalHealthMAX()
        {
            return this.maxMHP.ToInt();
        }
        public int GetSpiritHealthMAX()
        {
            return this.maxSHP.ToInt();
        }
		
        /// <summary>
        /// Sets the base value of each health pool to its max, then marks attributes dirty so final
        /// values are recomputed.
        /// </summary>
        public void HealFully()
        {
            this.attributes.SetBaseTo(TAG.HEALTH_PHYSICAL, GetPhysicalHealthMAX());
            this.attributes.SetBaseTo(TAG.HEALTH_MENTAL, GetMentalHealthMAX());
            this.attributes.SetBaseTo(TAG.HEALTH_SPIRIT, GetSpiritHealthMAX());
            this.attributes.SetDirty();
        }

        /// <summary>
        /// Advances one level. The parity of the level before the increment decides the reward. Odd
        /// (1→2, 3→4) adds +2 to a main subrace attribute. Even (2→3) learns or upgrades a personal
        /// skill.
        /// </summary>
        public void AutoLevelUp()
        {
            var subrace = this.subrace.Get();
            bool addAtribut = (level % 2) == 1;
            level+=1;

            if (addAtribut)
            {
                // Copy sorted by amount, largest first, so low indices are the subrace's strongest
                // attributes.
                var subraceAttributes = new List<CountedTag>(subrace.mainSubraceAttributes);
                subraceAttributes.Sort((CountedTag a, CountedTag b) =>
                {
                    return -a.amount.CompareTo(b.amount);
                });

                // The minimum of four uniform indices favours index 0. With 3 attributes, index 0
                // has about an 80% chance (1 − (2/3)^4), index 1 about 18.5%, and index 2 about
                // 1.2%.
                var biggestValue = Mathf.Min(UnityEngine.Random.Range(0, subraceAttributes.Count), UnityEngine.Random.Range(0, subraceAttributes.Count), UnityEngine.Random.Range(0, subraceAttributes.Count), UnityEngine.Random.Range(0, subraceAttributes.Count));

                var selectedTag = subraceAttributes[biggestValue].tag;

                attributes.AddToBase(selectedTag, new FInt(2));
                return;
            }

            if (!addAtribut)
            {
                // 30% of skill level-ups learn a random advancement skill, new at level 1 or +1 if
                // already known, and skip the upgrade path below.
                if (UnityEngine.Random.Range(0f, 1f) < 0.3f)
                {
                    if (subrace.advancementSkills != null && SkillInstance.skillPacks.ContainsKey(subrace.advancementSkills))
                    {
                        var rnd = SkillInstance.skillPacks[subrace.advancementSkills];
                        var index = UnityEngine.Random.Range(0, rnd.Count);

                        LearnSkill(SkillCategory.Personal, rnd[index], FInt.ONE, true, 1);
                        return;
                    }               
                }

                // Upgrade candidates are personal skills below level 5 whose squared level is
                // below the new character level, excluding skills with a chargesCounter. At level
                // 5, a level-2 skill qualifies (4 < 5) but a level-3 skill does not (9 ≥ 5).
                var increseableSkills = new List<SkillInstance>();
                if (learnedSkills != null)
                {
                    foreach (var learn in learnedSkills)
                    {
                        FInt skillLevel = learn.GetLevel();

                        if (skillLevel < 5)
                        {
                            if (skillLevel * skillLevel < level)
                            {
                                if (learn.source.Get().chargesCounter == null)
                                increseableSkills.Add(learn);
                            }
                        }
                    }
                }
                // If no skill qualifies, this level-up grants nothing.
                if (increseableSkills.Count > 0)
                {
                    var rnd = UnityEngine.Random.Range(0, increseableSkills.Count);
					LearnSkill(Character.SkillCategory.Personal, increseableSkills[rnd].source.Get(), FInt.ONE, true, 1);
                }
            }
        }

        /// <summary>
        /// Keeps exactly one morale-tier effect matching base MORALE. The tier is morale/10 clamped
        /// to 0..10; tier 0 means no morale effect.
        /// </summary>
        public void UpdateQoLSkill()
        {
			var morale = attributes.GetBase(DBDef.TAG.MORALE);
            // Integer division truncates toward zero: 37 gives tier 3, 9 gives 0, -15 gives -1,
            // which clamps to 0, and 120 clamps to 10.
            var dh = Mathf.Clamp(morale.ToInt() / 10, 0,10);

            if (dh == 0)
            {
                if (this.effects != null)
                {
                    var effect = this.effects.Find(o => o.source.dbName.StartsWith("SKILL-MORALE_"));

                    if (effect != null)
                        RemoveSkill(effect);
                }
            }
            else
            {
				// Relies on MORALE_1..MORALE_10 being consecutive SKILL values: tier 3 maps to
				// MORALE_1 + 2, which is MORALE_3.
				var skillId = (DBDef.SKILL)(DBDef.SKILL.MORALE_1 + (dh-1));
				var skillInDB = (DBDef.Skill)skillId;

                if (this.effects != null)
                {
                    // If the right tier is already present, nothing changes and iteration is not
                    // bumped.
                    foreach (var eff in this.effects)
                    {
                        if (eff.source.Get() == skillInDB)
                            return;
                    }
                    // Effects are matched by their dbName prefix. Only the first match is removed
                    // before the new tier is learned.
                    var effect = this.effects.Find(o => o.source.dbName.StartsWith("SKILL-MORALE_"));

                    if (effect != null)
                        RemoveSkill(effect);
                }
                LearnSkill(SkillCategory.Effect, skillInDB, FInt.ONE);
            }
        }

        /// <summary>
        /// Equips a crafted item into every slot it lists. All slot checks run before any change,
        /// so a refused equip leaves the character untouched. Items already in those slots are
        /// unequipped and restacked. The stored item is whatever RestackForEquip returns, and its
        /// skill becomes an equipment effect tied back to the item.
        /// </summary>
        public void EquipItem(ItemBase ib)
        {
            if (ib == null || !(ib is ItemCraftedEquipment))
                return;

            var equipment = (ib as ItemCraftedEquipment);
            foreach (var inventorySlot in equipment.source.Get().inventorySlot)
            {
                // A slot with no block-tag mapping aborts the whole equip after a warning.
                if (!TagUtils.inventorySlotToBlockTag.ContainsKey(inventorySlot))
                {
                    UnityEngine.Debug.LogWarning("Missing translation of the slot to block! " + inventorySlot);
                    return;
                }

                // A positive final block attribute for any target slot, for example one set from
                // the subrace's blockedItemSlot, refuses the item silently.
                if (this.attributes.GetFinal(TagUtils.inventorySlotToBlockTag[inventorySlot]) > 0)
                    return;
            }

            foreach (var inventorySlot in equipment.source.Get().inventorySlot)
            {
                if (inventorySlot == EInventorySlot.None)
                {
                    UnityEngine.Debug.LogError("[ERROR]Equipping item which refers to slot NONE ");
                    continue;
                }
                if (GetEquipment(inventorySlot) != null)
                {
                    UnEquip(GetEquipment(inventorySlot), true);
                }
            }

            // From here on, equipment is the instance RestackForEquip returns, which may differ
            // from ib; that instance's ID goes into the slots.
            var countedEquipment = GetGroup().RestackForEquip(equipment);
            equipment = countedEquipment.GetAsEquipment();
          
            foreach (var inventorySlot in equipment.source.Get().inventorySlot)
            {
                SetEquipment(inventorySlot, equipment);
            }

			equipment.owner = this;
            if (equipment.skill != null)
            {
                // Links the skill to its item so UnEquip can find it by skillItemSource.
                equipment.skill.skillItemSource = equipment;
                LearnEquipmentSkill(equipment.skill);
            }

            // Weight changed, so the overencumbered effect is re-evaluated before stats are marked
            // dirty.
            UpdateOverEncumberedSkill();
            attributes.SetDirty();
        }

        /// <summary>
        /// Removes eq from every slot it fills and drops its equipment skill. With restack, one
        /// unit is taken from the item's group and added back with owner cleared; without a group
        /// or restack, only owner is cleared.
        /// </summary>
        public void UnEquip(ItemCraftedEquipment eq, bool restack)
        {
            if (eq == null)
                return;

            for (int i = 0; i < GetEquipment().Count; ++i)
            {
                if (GetEquipment(i) == eq)
                    SetEquipment(i, null);
            }

            if (equipmentEffects != null)
            {
                // Finds the skill through the item link set in EquipItem; only the first match is
                // removed.
                var skillToRemove = equipmentEffects.Find(o => o.skillItemSource != null && o.skillItemSource.Get() == eq);
                if (skillToRemove != null)
                {
                    RemoveSkill(skillToRemove);
                    attributes.SetDirty();
                }
            }

            if (restack)
            {
                var gr = eq.GetGroup();
                if (gr != null)
                {
                    // Taking the unit out and adding it back lets the group merge it with matching
                    // unequipped items.
                    var countedItem = gr.TakeItem(eq, 1);
                    if (countedItem.GetItem() is ItemCraftedEquipment)
                        countedItem.GetAsEquipment().owner = null;
                    gr.AddItem(countedItem);
                }
                else 
                {
                    eq.owner = null;
                }
            }
            else 
            {
                eq.owner = null;
            }
            UpdateOverEncumberedSkill();
        }

        /// <summary>
        /// For player-owned groups only, compares total equipped weight with MaxCarry and adds or
        /// removes OVERENCUMBERED to match. Equal weight and limit counts as not overencumbered.
        /// </summary>
        public void UpdateOverEncumberedSkill()
        {
            if (this.group.Get().ownerID > 0)
            {
                var eqWegith = FInt.ZERO;
                for (int j = 0; j < GetEquipment().Count; ++j)
                {
                    if (GetEquipment(j) != null)
                    {
                        bool dirty = false;
                        // Skips an item already counted in an earlier slot, so a multi-slot item's
                        // weight counts once. A weight-6 item in slots 0 and 1 plus a weight-2
                        // item totals 8, not 14.
                        for (int i = 0; i < j; ++i)
                        {
                            if (GetEquipment(i) != null && GetEquipment(i) == GetEquipment(j))
                            {
                                dirty = true;
                                break;
                            }
                        }
                        if (dirty) 
                            continue;
                        eqWegith += GetEquipment(j).weight;
                    }
                }
                if (MaxCarry < eqWegith)
                {
                    EnsureEffectSkill(SKILL.OVERENCUMBERED, false);
                }
                else
                {
                    EnsureEffectSkill(SKILL.OVERENCUMBERED, true);
                }
            }
        }

        /// <summary>
        /// Rolls the subrace's body cargo and moves whatever drops into target. Returns one change
        /// record per created item stack, or an empty list if nothing drops or the subrace has no
        /// body cargo.
        /// </summary>
        public List<AdventureEventDataChange> BodyDropTo(Group target, float chances01)
        {
            var changes = new List<AdventureEventDataChange>();
            if (this.subrace != null && this.subrace.Get() != null && this.subrace.Get().bodyCargos != null)
            {
                foreach (var equip in this.subrace.Get().bodyCargos)
                {
                    // The drop chance scales by chances01. Chance 50 with chances01 0.5 needs a
                    // roll of at most 25, about a 25% drop.
                    if (UnityEngine.Random.Range(0f, 100f) > equip.chance * chances01)
                        continue;
                    if (equip.itemCargo == null)
                    {
                        UnityEngine.Debug.LogError("Item cargo not existing for " + this.subrace.dbName);
                        continue;                    
                    }
                    // Items are instantiated with this character's group, then added to target
                    // with their counts; each change record carries target's owner ID.
                    var createdItem = ItemBase.InstantaiteFrom(equip.itemCargo, this.GetGroup(), 1);
                    if (createdItem != null)
					{
                        foreach (var ci in createdItem)
						{
							var change = new AdventureEventDataChange();
							change.GatherReferenceInfo(ci.item);
							change.count = ci.count;
							change.playerID = target.ownerID;
							target.AddItem(ci.item, ci.count, true);
							
							changes.Add(change);
						}
					}
                }
            }
			
			return changes;
        }
        public bool HaveMoved()
        {
            return this.haveMoved;
        }

        public FInt GetCurentMP()
        {
            return this.curentMP;
        }
        /// <summary>
        /// Returns true only when the value changes. Any decrease marks the character as having
        /// moved; an increase does not clear the flag.
        /// </summary>
        public bool SetCurentMP(int value)
		{
            var valueIn = (FInt)value;
            if (this.curentMP != valueIn)
            {
                if (this.curentMP > valueIn)
                    this.haveMoved = true;
                this.curentMP = valueIn;
                this.iteration++;
                return true;
            }
            return false;
        }

        public FInt GetMaxMP()
        {
            return this.maxMP;
        }

        /// <summary>
        /// Clears haveMoved, then sets current MP to max. If current MP was above max, that
        /// lowering sets haveMoved back to true.
        /// </summary>
        public bool RefreshMP()
        {
            this.haveMoved = false;
            return SetCurentMP(GetMaxMP().ToInt());
        }

        // You cannot set max MP you can just ask for it
        // because it produced on the fly based on finale tags
        public void UpdateMaxMP()
        {
            // Max MP is the final MOVEMENT_RANGE attribute floored at 0; current MP is left for
            // RefreshMP to adjust.
            var r = attributes.GetFinal(DBDef.TAG.MOVEMENT_RANGE);

            r = FInt.Max(FInt.ZERO, r);

            if (r != this.maxMP)
            {
                this.maxMP = r;

                this.iteration++;
            }
        }

        /// <summary>
        /// False when any final health pool is at or below 0. Otherwise true if a subskill of a
        /// learned skill or effect lists chal. Equipment skills count only when vsConcept is false.
        /// </summary>
        public bool IsAbleToChallenge(EChallengeType chal, bool vsConcept)
        {
            if (this.attributes.GetFinal(DBDef.TAG.HEALTH_PHYSICAL) <= 0
                || this.attributes.GetFinal(DBDef.TAG.HEALTH_MENTAL) <= 0
                || this.attributes.GetFinal(DBDef.TAG.HEALTH_SPIRIT) <= 0)
            {
                return false;
            }

            if (this.learnedSkills != null)
            {
                foreach (var s in this.learnedSkills)
                {
                    foreach (var sub in s.source.Get().skillSubskills)
                    {
                        if (sub.challengeTypes != null && Array.IndexOf(sub.challengeTypes, chal) >= 0)
                        {
                            return true;
                        }
                    }
                }
            }
            if (this.effects != null)
            {
                foreach (var s in this.effects)
                {
                    foreach (var sub in s.source.Get().skillSubskills)
                    {
                        if (sub.challengeTypes != null && Array.IndexOf(sub.challengeTypes, chal) >= 0)
                        {
                            return true;
                        }
                    }
                }
            }
            if(!vsConcept)
            if (this.equipmentEffects != null)
            {
                foreach (var s in this.equipmentEffects)
                {
                    foreach (var sub in s.source.Get().skillSubskills)
                    {
                        if (sub.challengeTypes != null && Array.IndexOf(sub.challengeTypes, chal) >= 0)
                        {
                            return true;
                        }
                    }
                }
            }
            
            return false;
        }

        /// <summary>
        /// Moves the character to subrace sr. Old natural skills are removed, with levels recorded
        /// for those shared with the new natural pack. Old subrace attributes are swapped for new
        /// ones, and items in newly blocked slots are unequipped. Block tags are reset, naturals
        /// and a class skill are re-added with recorded levels restored, and the look is redone
        /// before a full heal.
        /// </summary>
        public void UpgradeSubraceTo(Subrace sr, bool keeplevel = false)
        {
            var s_dict = new Dictionary<Skill, FInt>();
            if (this.subrace.Get().NaturalSkills != null)
            {
                // Each instance of an old natural skill is removed. If sr's natural pack also has
                // it, its level is first stored in s_dict for restoring after AddNaturalSkills.
                foreach (var sk in SkillInstance.skillPacks[this.subrace.Get().NaturalSkills])
                {
                    if (learnedSkills != null)
                    {
                        var l = learnedSkills.FindAll(o => o.source.Get() == sk);
                        foreach (var instance in l)
                        {
                            bool legit = false;
                            if (sr.NaturalSkills != null && SkillInstance.skillPacks.ContainsKey(sr.NaturalSkills))
                            foreach (var s in SkillInstance.skillPacks[sr.NaturalSkills])
                            {
                                if (s == sk)
                                {
                                    s_dict[s] = instance.level;
									
                                }
                            }

                            if (!legit)
                            {
                                RemoveSkill(instance);
                            }
                        }
                    }
                }
            }

            // Subtracts exactly the two attribute sets InitializeBasicStatistics added, so base
            // values return to their pre-subrace state before the new sets are added.
            if (subrace.Get().mainSubraceAttributes != null)
            {
                foreach (var t in subrace.Get().mainSubraceAttributes)
                {
                    attributes.AddToBase(t.tag, -t.amount);
                }
            }

            if (subrace.Get().secondSubraceAttributes != null)
            {
                foreach (var t in subrace.Get().secondSubraceAttributes)
                {
                    attributes.AddToBase(t.tag, -t.amount);
                }
            }


            subrace = sr;

            if (subrace.Get().mainSubraceAttributes != null)
            {
                foreach (var t in subrace.Get().mainSubraceAttributes)
                {
                    attributes.AddToBase(t.tag, t.amount);
                }
            }

            if (subrace.Get().secondSubraceAttributes != null)
            {
                foreach (var t in subrace.Get().secondSubraceAttributes)
                {
                    attributes.AddToBase(t.tag, t.amount);
                }
            }

            attributes.SetDirty();

            if (sr.blockedItemSlot != null)
            {
                // Checks slots 0..6 and unequips, with restack, any item in a slot whose block tag
                // appears in sr.blockedItemSlot.
                for (int i = 0; i < 7; ++i)
                {
                    var inventorySlot = (EInventorySlot)i;
                    var block = (Tag)TagUtils.inventorySlotToBlockTag[inventorySlot];
                    foreach (var subraceBlock in sr.blockedItemSlot)
                    {
                        if (subraceBlock == block)
                        {
                            if (GetEquipment(inventorySlot) != null)
                                UnEquip(GetEquipment(inventorySlot), true);
                        }
                    }
                }
            }
            // Every slot block tag is zeroed first, so blocks from the old subrace do not carry
            // over before the new ones are set.
            foreach (var inventorySlot in TagUtils.inventorySlotToBlockTag)
            {
                attributes.SetBaseTo(inventorySlot.Value, FInt.ZERO);
            }

            attributes.InitializeFrom(subrace.Get().blockedItemSlot);

            if (!keeplevel)
            {
                level = 1;
                // Assigns the field directly, skipping the Xp setter; iteration is bumped at the
                // end instead.
                this.xp = FInt.ZERO;
            }

            // Re-added naturals start at level 1 (or +1 if still present), so the loop below
            // restores higher recorded levels. A natural skill recorded at 3 comes back at 1 and
            // is set back to 3.
            AddNaturalSkills();
            AddClassSkill();

            if (learnedSkills != null)
            {
                foreach (var l in learnedSkills)
                {
                    if (s_dict.ContainsKey((Skill)l.source) && s_dict[(Skill)l.source] > l.level)
                    {
                        l.SetLevel(s_dict[(Skill)l.source]);
                    }
                }
            }
            
            // A new graphic for the new subrace while keeping the current name.
            ProduceLookAndName(true, false);
            

            HealFully();
            iteration++;
        }

        /// <summary>
        /// Adds XP scaled by final LUCK at 3% per point: 100 XP with luck 5 gives 115, and with
        /// luck -10 gives 70.
        /// </summary>
        public void AddXP(FInt xp)
        {
            var luck = attributes.GetFinal(DBDef.TAG.LUCK);
            var f_xp = xp.ToFloat();

            // The parameter named xp hides the field, so this rescales the argument; the field is
            // updated through the Xp property, which bumps iteration.
            xp = new FInt(f_xp * (1f + luck.ToFloat() * 0.03f));
            this.Xp += xp;
        }

        public List<int> GetEquipment()
        {
            if (this.equipment == null)
            {
                // Seven empty slots created lazily; the slot methods index this list by
                // EInventorySlot value.
                this.equipment = new List<int>() { 0, 0, 0, 0, 0, 0, 0 };
            }
            return this.equipment;
        }

        public ItemCraftedEquipment GetEquipment(EInventorySlot slot)
        {
            return GetEquipment((int)slot);
        }
        /// <summary>
        /// An ID of 0 means an empty slot. Other IDs are resolved through EntityManager on every
        /// read.
        /// </summary>
        public ItemCraftedEquipment GetEquipment(int slot)
        {
            var id = GetEquipment()[slot];
            if (id == 0)
                return null;
            return EntityManager.Get<ItemCraftedEquipment>(id, true) as ItemCraftedEquipment;
        }

        public void SetEquipment(EInventorySlot slot, ItemBase ib)
        {
            SetEquipment((int)slot, ib);
        }
        /// <summary>
        /// Stores the item's ID in the slot, or 0 when clearing it; owner and skills are not
        /// touched here.
        /// </summary>
        public void SetEquipment(int slot, ItemBase ib)
        {
            if (ib == null)
                GetEquipment()[slot] = 0;
            else
                GetEquipment()[slot] = ib.ID;
        }

		/// <summary>
		/// Removes all skills before unequipping, so UnEquip finds no equipment skill to remove;
		/// each equipped item is still unequipped with restack before the base entity is destroyed.
		/// </summary>
		public override void Destroy()
        {
            RemoveAllSkills();

            for (int i = 0; i < GetEquipment().Count; ++i)
            {
                if (GetEquipment(i) != null)
                {
                    UnEquip(GetEquipment(i), true);
                }
            }
            base.Destroy();
        }
	}
}
