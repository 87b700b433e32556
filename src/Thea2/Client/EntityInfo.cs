/*
 * Shows a details screen for one character, item or skill. SetDisplayItem stores the chosen object
 * in one of three fields, and OnStart then picks the matching panel and fills it. A character's
 * skill, effect and tag grids are rebuilt by UpdateSkills, using the SkillItem and TagItem row
 * callbacks. Rollover events from grid cells and stat widgets open the matching tooltip through
 * TopLayer, and roll-out events close it. The close button hands the screen back to UIManager.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;
using PrinoVio;
using Thea2.Common;
using Thea2.General;

namespace Thea2.Client
{
    public class EntityInfo : ScreenBase
    {
        public UnityEngine.UI.Button btClose;
        public GameObject characterInfo;
        public GameObject itemInfo;
        public GameObject skillInfo;

        /// <summary>
        /// Only one of these four is normally set; group is filled only when the character belongs
        /// to an owned group, and it switches the morale text to the per-turn form.
        /// </summary>
        ClientEntityCharacter character;
        ClientGroupData group;
        ClientEntityItem item;
        NetSkillData skillData;

        public TextMeshProUGUI characterName;
        public TextMeshProUGUI healthPhysical;
        public TextMeshProUGUI healthMental;
        public TextMeshProUGUI healthSpiritual;
        public TextMeshProUGUI shieldPhysical;
        public TextMeshProUGUI shieldMental;
        public TextMeshProUGUI shieldSpiritual;
        public TextMeshProUGUI characterLevel;
        public TextMeshProUGUI characterXP;
        public TextMeshProUGUI morale;
        public TextMeshProUGUI movementPoints;
        public TextMeshProUGUI wits;
        public TextMeshProUGUI delay;
        public TextMeshProUGUI strength;
        public TextMeshProUGUI perception;
        public TextMeshProUGUI intelligence;
        public TextMeshProUGUI wisdom;
        public TextMeshProUGUI mysticism;
        public TextMeshProUGUI destiny;
        public TextMeshProUGUI crafting;
        public TextMeshProUGUI gathering;
        public TextMeshProUGUI research;
        public TextMeshProUGUI luck;
        public TextMeshProUGUI rituals;
        public Slider sliderHealthPhysical;
        public Slider sliderHealthMental;
        public Slider sliderHealthSpiritual;
        public Image levelProgressBar;
        public RawImage characterPortrait;
        public RawImage characterClass;
        public GameObject maleIcon;
        public GameObject femaleIcon;
        public GridItemManager skillsFromAttributesGrid;
        public GridItemManager skillsFromEquipmentGrid;
        public GridItemManager effectsFromAttributesGrid;
        public GridItemManager tagsGrid;

        public TextMeshProUGUI itemName;
        public TextMeshProUGUI itemWeight;
        public TextMeshProUGUI itemValue;
        public TextMeshProUGUI itemDescription;
        public TextMeshProUGUI itemSkillName;
        public TextMeshProUGUI itemSkillDescription;
        public RawImage itemIcon;
        public RawImage itemMaterial1;
        public RawImage itemMaterial2;
        public RawImage itemSkillIcon;
        public Image itemSkillLevelStars;
        public GridItemManager itemSubskillsActiveGrid;
        public GridItemManager itemSubskillsPassiveGrid;
        public GameObject oneHanded;
        public GameObject twoHanded;
        public GameObject masterwork;
        public GameObject trash;

        public TextMeshProUGUI skillName;
        public TextMeshProUGUI skillDescription;
        public RawImage skillIcon;
        public Image skillLevelStars;
        public GridItemManager subskillsActiveGrid;
        public GridItemManager subskillsPassiveGrid;

        /// <summary>
        /// Must run before OnStart, which reads the stored fields once to choose and fill a panel.
        /// Any ClientEntity that is not a character is cast to ClientEntityItem, so other entity
        /// types leave item null. Any non-entity is cast to NetSkillData, so an unknown object
        /// stores nothing. Fields set by an earlier call are not cleared.
        /// </summary>
        public void SetDisplayItem(object o)
        {
            if (o is ClientEntity)
            {
                if (o is ClientEntityCharacter)
                {
                    character = o as ClientEntityCharacter;

                    // find the group (if there is one)
                    foreach (var pair in ClientGroupData.GetAll())
                    {
                        // Groups whose owner ID is zero or below are skipped, so a character seen
                        // only in such a group keeps group null and shows plain morale.
                        if (pair.Value.GetOwnerID() <= 0)
                            continue;

                        // The first owned group that contains the character's ID wins, and the
                        // loop stops there.
                        ClientEntity ce = pair.Value.GetEntity(character.Id);
                        if (ce != null)
                        {
                            group = pair.Value;
                            break;
                        }
                    }
                }
                else
                {
                    item = o as ClientEntityItem;
                }
            }
            else
            {
                //skill
                skillData = o as NetSkillData;
            }
        }
        public override void OnStart()
        {
            base.OnStart();

            // ItemRollOver and ItemRollOut only act on GICRollOverOut sources and read its
            // instanceData, so each grid whose cells should show tooltips is given this component
            // here.
            skillsFromAttributesGrid.AddComponent<GICRollOverOut>();
            skillsFromEquipmentGrid.AddComponent<GICRollOverOut>();
            effectsFromAttributesGrid.AddComponent<GICRollOverOut>();
            tagsGrid.AddComponent<GICRollOverOut>();

            // The item events drive grid-cell tooltips, and the component events drive stat and
            // class-icon tooltips through StatRollOver.
            MHEventSystem.RegisterListener(EventNames.ItemRollOver, ItemRollOver, this);
            MHEventSystem.RegisterListener(EventNames.ItemRollOut, ItemRollOut, this);

            MHEventSystem.RegisterListener(EventNames.ComponentRollOver, StatRollOver, this);
            MHEventSystem.RegisterListener(EventNames.ComponentRollOut, StatRollOut, this);

            // These checks run in order and are not exclusive. If more than one field were set,
            // the last matching block decides which panel stays visible.
            if (character != null)
            {
                characterInfo.SetActive(true);
                itemInfo.SetActive(false);
                skillInfo.SetActive(false);

                PopulateCharacter();
            }

            if (item != null)
            {
                characterInfo.SetActive(false);
                itemInfo.SetActive(true);
                skillInfo.SetActive(false);

                PopulateItem();
            }

            if (skillData != null)
            {
                characterInfo.SetActive(false);
                itemInfo.SetActive(false);
                skillInfo.SetActive(true);

                PopulateSkill();
            }
        }

        /// <summary>
        /// Stats are written first. The grids then get their row callbacks before UpdateSkills
        /// fills them, because UpdateGrid relies on the callbacks registered by CustomDynamicItem.
        /// </summary>
        void PopulateCharacter()
        {
            PopulateCharacterStats();
            InitializeCharacterSkills();
            UpdateSkills();
        }

        void InitializeCharacterSkills()
        {
            // UpdateSkills is passed as each grid's refresh callback, so a grid refresh rebuilds
            // all four grids from the character's current data.
            skillsFromAttributesGrid.CustomDynamicItem(SkillItem, UpdateSkills);
            skillsFromEquipmentGrid.CustomDynamicItem(SkillItem, UpdateSkills);
            effectsFromAttributesGrid.CustomDynamicItem(SkillItem, UpdateSkills);
            tagsGrid.CustomDynamicItem(TagItem, UpdateSkills);
        }

        void PopulateCharacterStats()
        {
            //populate name
            characterName.text = character.GetName();

            //x/y health (3 copies)
            FInt hp = character.GetAttribute(DBDef.TAG.HEALTH_PHYSICAL);
            // Each of the three health kinds reads a current value, a maximum and a shielding
            // value, and all three are shown the same way below.
            FInt maxHp = character.GetAttribute(DBDef.TAG.MAX_HEALTH_PHYSICAL);
            FInt armor = character.GetAttribute(DBDef.TAG.SHIELDING_PHYSICAL);
            FInt hm = character.GetAttribute(DBDef.TAG.HEALTH_MENTAL);
            FInt maxHm = character.GetAttribute(DBDef.TAG.MAX_HEALTH_MENTAL);
            FInt shield = character.GetAttribute(DBDef.TAG.SHIELDING_MENTAL);
            FInt hs = character.GetAttribute(DBDef.TAG.HEALTH_SPIRIT);
            FInt maxHs = character.GetAttribute(DBDef.TAG.MAX_HEALTH_SPIRIT);
            FInt armor2 = character.GetAttribute(DBDef.TAG.SHIELDING_SPIRIT);
            // Current health is shown as a whole number, while the maximum uses FInt's own string
            // form.
            healthPhysical.text = hp.ToInt() + "/" + maxHp;
            // The zero check avoids dividing by a zero maximum. Otherwise the ratio is clamped, so
            // 7 of 10 gives 0.7 and an overhealed 12 of 10 gives 1.
            if (maxHp == 0) sliderHealthPhysical.value = 0;
            else sliderHealthPhysical.value = Mathf.Clamp01(hp.ToInt() / (float)maxHp.ToInt());
            shieldPhysical.text = armor.ToString();
            healthMental.text = hm.ToInt() + "/" + maxHm;
            if (maxHm == 0) sliderHealthMental.value = 0;
            else sliderHealthMental.value = Mathf.Clamp01(hm.ToInt() / (float)maxHm.ToInt());
            shieldMental.text = shield.ToString();
            healthSpiritual.text = hs.ToInt() + "/" + maxHs;
            if (maxHs == 0) sliderHealthSpiritual.value = 0;
            else sliderHealthSpiritual.value = Mathf.Clamp01(hs.ToInt() / (float)maxHs.ToInt());
            shieldSpiritual.text = armor2.ToString();

            // level and xp
            characterLevel.text = character.Level.ToString();
            // Shows progress toward the next level as current XP over the XP required at the
            // current level.
            characterXP.text = character.Xp + "/" + GameplayUtils.XPRequiredForNextLevel(character.Level);

            if (group == null)
            {
                // Without a group, morale is shown in FInt's string form with no per-turn part.
                morale.text = character.GetAttribute(DBDef.TAG.MORALE).ToString();
            }
            else
            {
                // With a group, morale is shown as an integer followed by the group's per-turn
                // gain and an inline TextMeshPro sprite tag, for example 12 (+3/<sprite=100>).
                morale.text = character.GetAttribute(DBDef.TAG.MORALE).ToInt() +
                                      " (+" + group.MoralePerTurn() + "/<sprite=100>)";
            }
            movementPoints.text = character.GetAttribute(DBDef.TAG.MOVEMENT_RANGE).ToString();
            wits.text = character.GetAttribute(DBDef.TAG.WITS).ToString();
            delay.text = character.GetAttribute(DBDef.TAG.DELAY).ToString();
            strength.text = character.GetAttribute(DBDef.TAG.STRENGTH).ToString();
            perception.text = character.GetAttribute(DBDef.TAG.PERCEPTION).ToString();
            intelligence.text = character.GetAttribute(DBDef.TAG.INTELLIGENCE).ToString();
            wisdom.text = character.GetAttribute(DBDef.TAG.WISDOM).ToString();
            mysticism.text = character.GetAttribute(DBDef.TAG.MYSTICISM).ToString();
            destiny.text = character.GetAttribute(DBDef.TAG.DESTINY).ToString();
            crafting.text = character.GetAttribute(DBDef.TAG.CRAFTING).ToString();
            gathering.text = character.GetAttribute(DBDef.TAG.GATHERING).ToString();
            research.text = character.GetAttribute(DBDef.TAG.RESEARCH).ToString();
            luck.text = character.GetAttribute(DBDef.TAG.LUCK).ToString();
            rituals.text = character.GetAttribute(DBDef.TAG.RITUALS).ToString();

            // Fraction of the current level already earned, clamped to 0..1. For example, 50 XP
            // against 200 required fills a quarter of the bar.
            levelProgressBar.fillAmount = Mathf.Clamp01(character.Xp.ToFloat() / GameplayUtils.XPRequiredForNextLevel(character.Level));

            characterPortrait.texture = character.GetIcon();
            // The class icon is looked up by the description's iconName in the Classes atlas. When
            // no texture is found, the icon object is hidden instead of showing an empty image.
            Texture2D classTexture = AssetManager.GetTexture(TextureAtlasses.Classes, character.GetDescriptionInfo().iconName);
            if (classTexture != null)
            {
                characterClass.gameObject.SetActive(true);
                characterClass.texture = classTexture;
            }
            else
            {
                characterClass.gameObject.SetActive(false);
            }

            // The subrace name is stored as the rollover identifier. StatRollOver resolves it from
            // the database and shows the subrace tooltip.
            RollOverOutEvent roe = characterClass.gameObject.GetOrAddComponent<RollOverOutEvent>();
            roe.identifier = character.SubraceName;

            //set the genderisms
            maleIcon.gameObject.SetActive(character.GetAttribute(DBDef.TAG.GENDER_MALE) > 0);
            // Each gender icon follows its own attribute, so both or neither may be shown.
            femaleIcon.gameObject.SetActive(character.GetAttribute(DBDef.TAG.GENDER_FEMALE) > 0);
        }

        /// <summary>
        /// Uses only the first entry of the item's EffectsSkills as the item's skill. Each guard
        /// below logs a warning and returns early, leaving the item panel's widgets as they were.
        /// </summary>
        void PopulateItem()
        {
            if (NetType.IsNullOrEmpty(item.EffectsSkills))
            {
                Debug.LogWarning("PopulateItem on EntityInfo for EffectsSkills is null");
                return;
            }
            if (item.EffectsSkills.value.Count == 0)
            {
                Debug.LogWarning("PopulateItem on EntityInfo for EffectsSkills is empty");
                return;
            }
            NetSkillData ilsd = item.EffectsSkills.value[0] as NetSkillData;
            if (ilsd == null)
            {
                Debug.LogWarning("PopulateItem on EntityInfo with no NetSkillData in EffectsSkills");
                return;
            }
            
            //get names and icons for everything
            DBDef.Skill sdb = Globals.GetInstanceFromDB<DBDef.Skill>(ilsd.dbRef);

            itemName.text = Localization.Get(item.GetName());
            itemWeight.text = item.Weight.ToString();
            itemValue.text = item.GetValue().ToString();
            itemDescription.text = Localization.Get(item.GetDescriptionInfo().description);
            // Skill name, description and icon come from the database Skill that the item's
            // NetSkillData refers to, not from the item itself.
            itemSkillName.text = Localization.Get(sdb.descriptionInfo.name);
            itemSkillDescription.text = Localization.Get(sdb.descriptionInfo.description);
            itemIcon.texture = item.GetIcon();

            // Each material's description info supplies both the icon shown here and the text of
            // its rollover tooltip set below.
            DBDef.DescriptionInfo info1 = DBDef.DescriptionInfoUtils.GetDescriptionInfo(item.Material1DescriptionInfoID);
            DBDef.DescriptionInfo info2 = DBDef.DescriptionInfoUtils.GetDescriptionInfo(item.Material2DescriptionInfoID);
            string material1 = info1.iconName;
            string material2 = info2.iconName;

            itemMaterial1.texture = AssetManager.GetTexture(TextureAtlasses.Items, material1);
            itemMaterial2.texture = AssetManager.GetTexture(TextureAtlasses.Items, material2);
            itemSkillIcon.texture = AssetManager.GetTexture(TextureAtlasses.Skills, sdb.descriptionInfo.iconName);
            // Five stars make a full bar, so level 3 fills 0.6. Levels above 5 are clamped to
            // full.
            itemSkillLevelStars.fillAmount = Mathf.Clamp01(ilsd.level.ToFloat() / 5f); //# of stars 

            // tooltips
            var roi = itemMaterial1.gameObject.GetOrAddComponent<RolloverSimpleTooltip>();
            roi.title = info1.name;
            roi.imageName = info1.iconName;
            roi.description = info1.description;
            var roi2 = itemMaterial2.gameObject.GetOrAddComponent<RolloverSimpleTooltip>();
            roi2.title = info2.name;
            roi2.imageName = info2.iconName;
            roi2.description = info2.description;


            List<DBDef.Subskill> active = new List<DBDef.Subskill>();
            List<DBDef.Subskill> passive = new List<DBDef.Subskill>();
            // Subskills whose trigger group is Passive go to the passive grid. Every other trigger
            // group counts as active.
            foreach (var subskill in sdb.skillSubskills)
            {
                // check for passives
                if (subskill.trigger.triggerGroup == DBDef.ETriggerGroupType.Passive)
                {
                    passive.Add(subskill);
                }
                else
                {
                    active.Add(subskill);
                }
            }

            // An empty group hides its whole grid, and that grid is then not updated below.
            itemSubskillsActiveGrid.gameObject.SetActive(active.Count > 0);
            itemSubskillsPassiveGrid.gameObject.SetActive(passive.Count > 0);

            //instantiate the skill
            
            FInt level = ilsd.level;
            // A skill instance is built at the item skill's level and given its delay scaler. The
            // subskill rows use it, together with the stored character, to show values. In item
            // mode the stored character is whatever SetDisplayItem left, null after a single item
            // call.
            Thea2.General.SkillInstance si = SkillInstance.Instantiate(sdb, level);
            si.delayMultiplier = ilsd.delayScaler;

            if (active.Count > 0)
            {
                itemSubskillsActiveGrid.SetMode(DynamicItem.MODE.ItemSubskillTooltip);
                itemSubskillsActiveGrid.UpdateGrid<DBDef.Subskill>(active, new Multitype<SkillInstance, ClientEntityCharacter>(si, character));
            }
            if (passive.Count > 0)
            {
                itemSubskillsPassiveGrid.SetMode(DynamicItem.MODE.ItemSubskillPassiveTooltip);
                itemSubskillsPassiveGrid.UpdateGrid<DBDef.Subskill>(passive, new Multitype<SkillInstance, ClientEntityCharacter>(si, character));
            }

            //make sure the right icons are active.
            DBDef.DBClass recipe = item.GetRecipe();
            // Hand and quality icons are set only when the item's recipe is an ItemRecipe.
            // Otherwise the hand icons are hidden and the masterwork and trash icons keep their
            // previous state.
            if (recipe is DBDef.ItemRecipe)
            {
                DBDef.ItemRecipe ir = recipe as DBDef.ItemRecipe;
                int itemSlots = 0;
                if (ir.inventorySlot != null)
                {
                    // Counts how many hand slots the recipe occupies. One hand slot means
                    // one-handed, two means two-handed, and zero or any other count shows neither
                    // icon.
                    foreach (DBDef.EInventorySlot eis in ir.inventorySlot)
                    {
                        if (eis == DBDef.EInventorySlot.LeftHand || eis == DBDef.EInventorySlot.RightHand)
                        {
                            itemSlots++;
                        }
                    }
                }
                oneHanded.gameObject.SetActive(itemSlots == 1);
                twoHanded.gameObject.SetActive(itemSlots == 2);

                // masterwork if the attribute is above zero
                masterwork.SetActive(item.GetAttribute(DBDef.TAG.MASTERPIECE_QUALITY) > 0);

                // and trash. Same way.
                trash.SetActive(item.GetAttribute(DBDef.TAG.TRASH_QUALITY) > 0);
            }
            else
            {
                oneHanded.gameObject.SetActive(false);
                twoHanded.gameObject.SetActive(false);
            }
        }

        void PopulateSkill()
        {
            // Fills the same skill panel twice, once in the skill tooltip mode and once in the
            // subskill root mode, so each mode fills its own part of it.
            DynamicItem.Fill(skillInfo, skillData, DynamicItem.MODE.ItemSkillTooltip);
            DynamicItem.Fill(skillInfo, skillData, DynamicItem.MODE.ItemSubskillTooltipRoot);
        }

        /// <summary>
        /// Row callback for the three skill grids. The source is expected to be a NetSkillData, and
        /// only the icon is set, from its database skill.
        /// </summary>
        void SkillItem(GameObject item, object source, object data, int itemIndex = 0)
        {
            ImageListItem ili = item.GetComponent<ImageListItem>();
            NetSkillData source1 = source as NetSkillData;
            DBDef.Skill db = Globals.GetInstanceFromDB<DBDef.Skill>(source1.dbRef);

            ili.icon.texture = AssetManager.GetTexture(db);
        }

        /// <summary>
        /// Row callback for the tag grid. The source is a pair of tag definition and current value.
        /// </summary>
        void TagItem(GameObject item, object source, object data, int itemIndex = 0)
        {
            Multitype<DBDef.Tag, FInt> tag = source as Multitype<DBDef.Tag, FInt>;
            TagListItem tliComponent = item.GetComponent<TagListItem>();
            tliComponent.tagIcon.texture = AssetManager.GetTexture(tag.t0);
            tliComponent.tagName.text = Localization.Get(tag.t0.descriptionInfo.name);

            // Tags that do not use a count show only icon and name. For example, a counted tag
            // with value 3 shows 3, while an uncounted one shows an empty value.
            if (!tag.t0.useCount)
            {
                tliComponent.tagValue.text = string.Empty;
            }
            else
            {
                tliComponent.tagValue.text = tag.t1.ToString();
            }
        }

        /// <summary>
        /// Rebuilds all character grids from the character's current data. A missing or empty skill
        /// collection is replaced with an empty list, so stale rows are cleared rather than kept.
        /// </summary>
        void UpdateSkills()
        {
            if (!NetType.IsNullOrEmpty(character.LearnedSkills))
            {
                skillsFromAttributesGrid.UpdateGrid(character.LearnedSkills.value);
            }
            else
            {
                skillsFromAttributesGrid.UpdateGrid(new List<NetSkillData>());
            }

            if (!NetType.IsNullOrEmpty(character.EquipmentSkills))
            {
                skillsFromEquipmentGrid.UpdateGrid(character.EquipmentSkills.value);
            }
            else
            {
                skillsFromEquipmentGrid.UpdateGrid(new List<NetSkillData>());
            }

            if (! NetType.IsNullOrEmpty(character.EffectsSkills))
            {
                effectsFromAttributesGrid.UpdateGrid(character.EffectsSkills.value);
            }
            else
            {
                effectsFromAttributesGrid.UpdateGrid(new List<NetSkillData>());
            }

            // When the character has no attributes the tag grid is left unchanged, unlike the
            // skill grids, which are emptied.
            if (!NetType.IsNullOrEmpty(character.Attributes))
            {
                List<Multitype<DBDef.Tag, FInt>> totals = new List<Multitype<DBDef.Tag, FInt>>();
                // Only tags marked listed are shown, each paired with its final value from the
                // attributes.
                foreach (var attrPair in character.Attributes.Final)
                {
                    DBDef.Tag db = attrPair.Key.Get();
                    if (db.listed)
                    {
                        totals.Add(new Multitype<DBDef.Tag, FInt>(db, attrPair.Value));
                    }
                }
                tagsGrid.UpdateGrid(totals);
            }
        }

        /// <summary>
        /// The base class gets the first chance to handle the click. The method returns true for
        /// every selectable, including ones it ignores.
        /// </summary>
        protected override bool ButtonClick(Selectable s)
        {
            if (base.ButtonClick(s)) return true;

            if (s == btClose)
            {
                UIManager.Close(this);
            }

            return true;
        }

        /// <summary>
        /// Chooses a tooltip by the type of the hovered cell's data, checked in this order: a
        /// NetSkillData opens the full skill info for the character, a tag pair or a subskill opens
        /// a simple tooltip, and anything else only logs a warning.
        /// </summary>
        void ItemRollOver(object source, object data)
        {
            if (source is GICRollOverOut)
            {
                GICRollOverOut options = source as GICRollOverOut;

                NetSkillData nsd = options.instanceData as NetSkillData;
                if (nsd != null)
                {
                    TopLayer.ShowClientSkillInfo(nsd, character, gameObject);
                    return;
                }

                Multitype<DBDef.Tag, FInt> tsd = options.instanceData as Multitype<DBDef.Tag, FInt>;
                if (tsd != null)
                {
                    TopLayer.ShowSimpleTooltip(tsd.t0.descriptionInfo, gameObject);
                    return;
                }

                DBDef.Subskill subskill = options.instanceData as DBDef.Subskill;
                if (subskill != null)
                {
                    TopLayer.ShowSimpleTooltip(subskill.descriptionInfo, gameObject);
                    return;
                }
                Debug.LogWarning("Missing tooltip type ");
            }
        }
        /// <summary>
        /// Closes the tooltip when the roll-out comes from a grid cell, or when the event data is a
        /// three-part Multitype. Any other roll-out is ignored.
        /// </summary>
        void ItemRollOut(object source, object data)
        {
            if (source is GICRollOverOut)
            {
                TopLayer.CloseTooltip();
                return;
            }
            Multitype<GameObject, object, object> options = data as Multitype<GameObject, object, object>;
            if (options == null)
                return;
            TopLayer.CloseTooltip();
        }

        /// <summary>
        /// The sender is treated as a RollOverOutEvent, and its identifier is resolved through the
        /// database. A failed lookup logs an error and shows nothing.
        /// </summary>
        void StatRollOver(object sender, object e)
        {
            RollOverOutEvent roe = sender as RollOverOutEvent;

            DBDef.DBClass db = Globals.GetInstanceFromDB(roe.identifier);
            if (db == null)
            {
                Debug.LogError("[ERROR]Tag " + roe.identifier);
                return;
            }

            // A tag opens the detailed tag info for this character, and a subrace, such as the
            // class icon's identifier, opens a simple tooltip. Other database types show nothing.
            if (db is DBDef.Tag)
            {
                TopLayer.ShowTagInfo(db as DBDef.Tag, gameObject, character);
            }
            else if (db is DBDef.Subrace)
            {
                TopLayer.ShowSimpleTooltip((db as DBDef.Subrace).descriptionInfo, gameObject);
                return;
            }
        }

        void StatRollOut(object sender, object e)
        {
            // Closes the tooltip for every component roll-out, whatever the sender.
            TopLayer.CloseTooltip();
        }
    }
}
