/*
 * Shows the entities of one group at a time from displayGroupList. An item inventory grid sits on
 * one side, and the other side holds the selected character's stats, skills, tags, biography and a
 * character list. PreStart requests details from the server for every listed group, picks the
 * first group owned by the local player (else the first one that resolves) and wires prev/next
 * buttons that step through the list. OnStart sets up the grids, loads filter and sort script
 * packs into dropdowns and registers event listeners, and refreshes then go through UpdateScreen,
 * which rebuilds the inventory before the selection side. List contents come from chaining named
 * global script functions that each take and return a list of entities, and a null from any stage
 * empties the inventory grid.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

using PrinoVio;

using Thea2.Common;
using DBDef;
using Thea2.General;

using TMPro;


/// <summary>
/// This is a context where we can view entities that belong to a certain group (from 0 to n groups can be in a context, depends on contextual rules).
/// </summary>

namespace Thea2.Client
{
    /// <summary>
    /// Scene references are assigned in the inspector, while displayGroup and character are the
    /// shared state every Update method reads; character is re-resolved on each inventory rebuild
    /// so it follows fresh server data.
    /// </summary>
    public class ViewGroups : ScreenBase
    {
        //These should be in the scene.
        //Inventory
        public GridItemManager inventoryGrid;
        //Skills
        public GridItemManager skillsFromAttributesGrid;
        public GridItemManager skillsFromEquipmentGrid;
        public GridItemManager effectsFromAttributesGrid;
        //Tags
        public GridItemManager tagsGrid;

        //Group info and buttons.
        public Button btPrevGroup;
        public Button btNextGroup;

        //Filters
        public Toggle showEquipped;
        public Toggle all;
        public Toggle equipment;
        public Toggle resources;
        public Toggle food;

        public DropDownFilters filters;
        public DropDownFilters sorting;
        public TextMeshProUGUI groupName;

        //The stats panel.
        public TextMeshProUGUI statsHpPhysText;
        public TextMeshProUGUI statsShieldPhysText;
        public Slider statsHpPhysValue;

        public TextMeshProUGUI statsHpMindText;
        public TextMeshProUGUI statsShieldMindText;
        public Slider statsHpMindValue;

        public TextMeshProUGUI statsHpSpiritText;
        public TextMeshProUGUI statsShieldSpiritText;
        public Slider statsHpSpiritValue;

        public TextMeshProUGUI statsLevel;
        public Image statsXPValue;
        public TextMeshProUGUI statsXp;
        public RawImage statsClassImage;

        public TextMeshProUGUI statsQoL;
        public TextMeshProUGUI statsMP;

        public TextMeshProUGUI statsWits;
        public TextMeshProUGUI statsDelay;
        public TextMeshProUGUI statsStrength;
        public TextMeshProUGUI statsPerception;
        public TextMeshProUGUI statsWisdom;
        public TextMeshProUGUI statsKnowledge;
        public TextMeshProUGUI statsFaith;
        public TextMeshProUGUI statsDestiny;

        public TextMeshProUGUI statsCrafting;
        public TextMeshProUGUI statsGathering;
        public TextMeshProUGUI statsResearch;
        public TextMeshProUGUI statsLuck;
        public TextMeshProUGUI statsRituals;

        public RawImage statsMale;
        public RawImage statsFemale;

        public TextMeshProUGUI statsWeight;
        /// <summary>
        /// Colours read from the database once in PreStart and used by UpdateStats for the weight
        /// label; CharacterListItem fetches the same entries again for each list item.
        /// </summary>
        Color overWeight;
        Color normalWeight;

        public TMP_InputField characterBio;

        //Character list
        public GridItemManager clCharactersGrid;
        public DropDownFilters clCharactersListSort;
        public DropDownFilters clCharactersListFilter;

        /// <summary>
        /// Each pack's script entries line up by index with its dropdown's options, so the selected
        /// option number picks the script name passed to Globals.CallFunction; the C variants serve
        /// the character list.
        /// </summary>
        private ScriptPack filtersPack;
        private ScriptPack sortingPack;

        private ScriptPack filtersPackC;
        private ScriptPack sortingPackC;
        
        //Data.
        public List<int> displayGroupList; //Initialized from the context rules.

        /// <summary>
        /// The group on screen; it stays null when PreStart resolves nothing, and UpdateScreen then
        /// returns without drawing.
        /// </summary>
        ClientGroupData displayGroup;
        /// <summary>
        /// Character shown on the selection side; UpdateInventoryGrid looks it up again by id among
        /// the group's entities, so it points at the latest entity object.
        /// </summary>
        private ClientEntityCharacter character;
        /// <summary>
        /// Set by SelectCharacter to the character's position among the group's characters in
        /// entity order, before any list filter or sort is applied.
        /// </summary>
        private int selectedCharacterIndex;
        
        //Data updated form the server.
        NOCSPing pingData;

        /// <summary>
        /// Runs before OnStart, and the displayGroup chosen here decides whether OnStart
        /// initialises the filter and sort dropdowns.
        /// </summary>
        public override IEnumerator PreStart()
        {
            yield return base.PreStart();

            // Without a list no requests are sent and displayGroup stays null, so OnStart skips
            // dropdown setup and UpdateScreen draws nothing.
            if (displayGroupList == null)
            {
                Debug.LogError("No groups provided for view group list!");
                yield break;
            }

            overWeight = ColorUtils.GetColor(Globals.GetInstanceFromDB<XmlColor>("XML_COLOR-OVER_WEIGHT"));
            normalWeight = ColorUtils.GetColor(Globals.GetInstanceFromDB<XmlColor>("XML_COLOR-NORMAL_WEIGHT"));

            //Request details.
            int firstOwn = -1;
            if (displayGroupList != null)
            {
                foreach (int i in displayGroupList)
                {
                    // The group detail replies arrive later as NOGroupDetails events, which
                    // GroupUpdate handles by refreshing the screen if that group is shown.
                    PhotonManager.SendToServer(new NOCSRequestGroupDetails { group = i, addAttributeLogs = true });

                    // GetFor can return null for a group the client has no data for yet, so
                    // ownership is tested only when data exists and the first owned match wins;
                    // e.g. list [5, 8, 9] with 8 and 9 owned by the local player gives firstOwn 8.
                    if (firstOwn == -1 && ClientGroupData.GetFor(i) != null && 
                        ClientGroupData.GetFor(i).GetOwnerID() == RootNetworkManager.GetMyPlayerID())
                    {
                        firstOwn = i;
                    }
                }
            }

            if (firstOwn > -1)
            {
                displayGroup = ClientGroupData.GetFor(firstOwn);
            }
            else
            {
                // With no owned group, the first entry that resolves to client data is used; e.g.
                // [5, 8] where 5 has no data yet gives group 8.
                displayGroup = ClientGroupData.GetFor(displayGroupList[0]);
                for (int i = 1; displayGroup == null && i < displayGroupList.Count; i++)
                {
                    displayGroup = ClientGroupData.GetFor(displayGroupList[i]);
                }
            }

            if (displayGroup != null)
            {
                // Both button delegates capture idx but recompute it from displayGroup on each
                // click, so the position stays right after earlier group switches.
                int idx = displayGroupList.IndexOf(displayGroup.GetID());

                // A button is enabled only when a neighbour exists; in a three-group list at index
                // 0, prev is off and next is on, and at index 2 the reverse.
                btPrevGroup.interactable = idx > 0; 
                btNextGroup.interactable = idx < displayGroupList.Count - 1;

                btPrevGroup.onClick.AddListener(delegate
                {
                    idx = displayGroupList.IndexOf(displayGroup.GetID());

                    if (idx < 0)
                    {
                        return;
                    }
                    idx--;
                    // If the neighbouring group has no client data yet the click is ignored and
                    // the current group and button states stay as they were.
                    ClientGroupData prevGroup = ClientGroupData.GetFor(displayGroupList[idx]);
                    if (prevGroup == null)
                    {
                        return;
                    }
                    displayGroup = prevGroup;

                    btPrevGroup.interactable = idx > 0;
                    btNextGroup.interactable = idx < displayGroupList.Count - 1;

                    // The refresh fails to find the old character's id in the new group, so
                    // UpdateInventoryGrid falls back to that group's first character.
                    UpdateScreen();
                });

                btNextGroup.onClick.AddListener(delegate
                {
                    idx = displayGroupList.IndexOf(displayGroup.GetID());

                    // At the last index there is no following group, so the click does nothing.
                    if (idx >= displayGroupList.Count - 1)
                    {
                        return;
                    }
                    idx++;
                    ClientGroupData nextGroup = ClientGroupData.GetFor(displayGroupList[idx]);
                    if (nextGroup == null)
                    {
                        return;
                    }
                    displayGroup = nextGroup;

                    btPrevGroup.interactable = idx > 0;
                    btNextGroup.interactable = idx < displayGroupList.Count - 1;

                    UpdateScreen();
                });
            } else
            {
                btPrevGroup.interactable = false;
                btNextGroup.interactable = false;
            }

            ClientManager.SetBusyPing(); //Force busy until we got input
        }

        /// <summary>
        /// Runs after PreStart, so displayGroup is already chosen; the dropdowns must be filled
        /// before UpdateScreen because UpdateInventoryGrid indexes the packs with their selected
        /// option.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();

            // The inventory grid gets UpdateInventoryGrid as its refresh callback, and the three
            // skill grids get roll-over components so hovering a cell raises events that
            // ItemRollOver receives with a GICRollOverOut source.
            inventoryGrid.SetMode(DynamicItem.MODE.InventoryEntityDisplay, UpdateInventoryGrid);
            skillsFromAttributesGrid.AddComponent<GICRollOverOut>();
            skillsFromEquipmentGrid.AddComponent<GICRollOverOut>();
            effectsFromAttributesGrid.AddComponent<GICRollOverOut>();

            // SkillItem fills each skill cell, and UpdateSkills is the refresh callback, so
            // refreshing any one skill grid redraws all three plus the tags.
            skillsFromAttributesGrid.CustomDynamicItem(SkillItem, UpdateSkills);
            skillsFromEquipmentGrid.CustomDynamicItem(SkillItem, UpdateSkills);
            effectsFromAttributesGrid.CustomDynamicItem(SkillItem, UpdateSkills);

            // Tags have no refresh callback of their own; they are rebuilt only inside
            // UpdateSkills.
            tagsGrid.CustomDynamicItem(TagItem, null);

            clCharactersGrid.CustomDynamicItem(CharacterListItem, UpdateCharacterList);
            // Picking a different character in the list switches the selection side; reselecting
            // the current character or clearing the selection does nothing.
            clCharactersGrid.onSelectionChange += new Callback(delegate (object o)
            {
                ClientEntityCharacter sel = clCharactersGrid.GetSelectedObject<ClientEntityCharacter>();
                if (sel != null && sel != character)
                {
                    SelectCharacter(sel);
                }
            });

            //Init filters/sort.
            if (displayGroup != null)
            {
                // Option text is taken from each script's nameString in pack order, which keeps
                // dropdown index and pack.script index aligned for UpdateInventoryGrid.
                filtersPack = DBHelpers.GetDBInstance<ScriptPack>(SCRIPT_PACK.EQ_FILTERS);

                List<string> filterOptions = new List<string>();
                foreach (var f in filtersPack.script)
                {
                    filterOptions.Add(f.nameString);
                }
                filters.SetOptions(filterOptions, true);
                // Option 0 is preselected so GetSelectionNR gives a valid pack index on the first
                // refresh.
                filters.SelectOption(0, true);

                filters.onChange += OnFiltersChanged;

                sortingPack = DBHelpers.GetDBInstance<ScriptPack>(SCRIPT_PACK.EQ_SORT);
                filterOptions = new List<string>();
                foreach (var f in sortingPack.script)
                {
                    filterOptions.Add(f.nameString);
                }
                sorting.SetOptions(filterOptions, true);
                sorting.SelectOption(0, true);

                sorting.onChange += OnFiltersChanged;

                // The character list dropdowns also route to OnFiltersChanged, which reruns the
                // inventory pipeline; their scripts are applied when UpdateCharacterList next
                // runs.
                filtersPackC = DBHelpers.GetDBInstance<ScriptPack>(SCRIPT_PACK.EQ_CLIST_FILTERS);
                sortingPackC = DBHelpers.GetDBInstance<ScriptPack>(SCRIPT_PACK.EQ_CLIST_SORT);

                filterOptions = new List<string>();
                foreach (var f in filtersPackC.script)
                {
                    filterOptions.Add(f.nameString);
                }
                clCharactersListFilter.SetOptions(filterOptions, true);
                clCharactersListFilter.SelectOption(0, true);
                clCharactersListFilter.onChange += OnFiltersChanged;

                filterOptions = new List<string>();
                foreach (var f in sortingPackC.script)
                {
                    filterOptions.Add(f.nameString);
                }
                clCharactersListSort.SetOptions(filterOptions, true);
                clCharactersListSort.SelectOption(0, true);
                clCharactersListSort.onChange += OnFiltersChanged;
            }

            // The first fill happens here, after the grids and dropdowns are configured and before
            // any event listener is registered.
            UpdateScreen();

            // This listener receives the replies to the group detail requests sent from PreStart.
            MHEventSystem.RegisterListener<NOGroupDetails>(GroupUpdate, this);

            MHEventSystem.RegisterListener(EventNames.ItemRollOver, ItemRollOver, this);
            MHEventSystem.RegisterListener(EventNames.ItemRollOut, ItemRollOut, this);

            // Inventory cells report hover through the interactive enter/exit events, which are
            // separate from the item roll-over events used by the skill grids.
            MHEventSystem.RegisterListener(EventNames.GridItemInteractiveEnter,InvItemRollOver, this);
            MHEventSystem.RegisterListener(EventNames.GridItemInteractiveExit, InvItemRollOut, this);

            // Component roll-over events come from RollOverOutEvent components such as the one
            // UpdateStats puts on the class image.
            MHEventSystem.RegisterListener(EventNames.ComponentRollOver, StatRollOver, this);
            MHEventSystem.RegisterListener(EventNames.ComponentRollOut, StatRollOut, this);

            // Ending an edit of the bio writes the text into the local character at once and sends
            // it to the server for whichever character is selected at that moment.
            characterBio.onEndEdit.AddListener(delegate (string s)
            {
                NOCSUpdateEntityInfo sc = new NOCSUpdateEntityInfo();
                sc.entityID = character.Id;
                sc.desciptionChange = s;
                character.CustomInfo = new NetString(s);
                PhotonManager.SendToServer(sc); //Send to server;
            });
        }

        /// <summary>
        /// Opens the equipment tutorial if it has not been seen yet.
        /// </summary>
        public override void Activated()
        {
            base.Activated();
            if (!PlayerProfile.TutorialState(PlayerProfile.TutorialScreens.tutorialEquip))
            {
                UIManager.Open<TutorialEquip>(UIManager.Layer.TopLayer, this);
            }
        }

        /// <summary>
        /// Resets the cursor before the base close sequence runs.
        /// </summary>
        public override IEnumerator PreClose()
        {
            CursorsLibrary.SetMode(CursorsLibrary.Mode.Default);
            yield return base.PreClose();
        }

        /// <summary>
        /// Any stat roll-out closes the current tooltip regardless of its source.
        /// </summary>
        private void StatRollOut(object sender, object e)
        {
            TopLayer.CloseTooltip(true, false);
        }

        /// <summary>
        /// The sender's identifier names a database entry: a Tag gets a tag tooltip evaluated for
        /// the current character, a Subrace shows its plain description, and other types show
        /// nothing.
        /// </summary>
        private void StatRollOver(object sender, object e)
        {
            RollOverOutEvent r = sender as RollOverOutEvent;
            DBClass desc = Globals.GetInstanceFromDB(r.identifier);

            if (desc == null)
            {
                Debug.LogError("[ERROR]Tag " + r.identifier);
                return;
            }

            if (desc is Tag)
            {
                TopLayer.ShowTagInfo(desc as Tag, gameObject, character);
            }
            else if (desc is Subrace)
            {
                TopLayer.ShowSimpleTooltip((desc as Subrace).descriptionInfo, gameObject);
            }
        }

        /// <summary>
        /// The argument is ignored; any filter, sort or toggle change reruns the full inventory
        /// pipeline.
        /// </summary>
        private void OnFiltersChanged(object obj)
        {
            UpdateInventoryGrid();
        }

        /// <summary>
        /// The inventory runs first because it re-resolves character, which the selection side then
        /// reads.
        /// </summary>
        private void UpdateScreen()
        {
            if (displayGroup == null)
            {
                return;
            }
            UpdateInventoryGrid();
            UpdateSelectionSide();
        }

        /// <summary>
        /// Nothing on this side is drawn when no character exists, e.g. a group holding only items.
        /// </summary>
        private void UpdateSelectionSide()
        {
            if (character == null)
            {
                return;
            }

            UpdateCharacterList();
            UpdateStats();
            UpdateSkills();
            UpdateStory();
        }

        /// <summary>
        /// Builds the inventory through a chain of script functions that each take and return
        /// List&lt;ClientEntity&gt;, starting from a copy of the group's entities, then re-resolves
        /// the selected character and the group title.
        /// </summary>
        private void UpdateInventoryGrid()
        {
            //Filter.
            List<ClientEntity> inventoryFiltered = new List<ClientEntity>(displayGroup.Entities); //Each filter will modify this, the next might not, in any case we're cloning the filter.

            //Predefined Checkboxes filter.
            inventoryFiltered = Globals.CallFunction("UIF_ItemsFilter", inventoryFiltered) as List<ClientEntity>; //Filter everything but items

            // Only the first switched-on toggle among equipment, resources and food applies, so at
            // most one category filter runs; with none on, items pass this step unchanged.
            if (equipment.isOn)
            {
                inventoryFiltered = Globals.CallFunction("UIF_EquipmentFilter", inventoryFiltered) as List<ClientEntity>;
            }
            else if (resources.isOn)
            {
                inventoryFiltered = Globals.CallFunction("UIF_ResourcesFilter", inventoryFiltered) as List<ClientEntity>;
            } else if (food.isOn)
            {
                inventoryFiltered = Globals.CallFunction("UIF_FoodFilter", inventoryFiltered) as List<ClientEntity>;
            }

            // Each later stage runs only on a non-null result, so a null from any script skips the
            // remaining stages and ends in an empty grid below.
            if (inventoryFiltered != null && !showEquipped.isOn)
            {
                inventoryFiltered = Globals.CallFunction("UIF_ForbidEquippedFilter", inventoryFiltered) as List<ClientEntity>;
            }            

            //Filter dropdown
            if (inventoryFiltered != null)
            {
                // The dropdown index selects a script from filtersPack, relying on OnStart having
                // added options in pack order.
                int currentIdx = filters.GetSelectionNR();
                ScriptInfo scriptInfo = filtersPack.script[currentIdx];
                inventoryFiltered = Globals.CallFunction(scriptInfo.script, inventoryFiltered) as List<ClientEntity>;
            }

            // Sorting runs after all filters, so it orders only the items that survived them.
            if (inventoryFiltered != null)
            {
                int currentIdx = sorting.GetSelectionNR();
                ScriptInfo scriptInfo = sortingPack.script[currentIdx];
                inventoryFiltered = Globals.CallFunction(scriptInfo.script, inventoryFiltered) as List<ClientEntity>;
            }

            if (inventoryFiltered == null)
            {
                inventoryGrid.UpdateGrid(new List<ClientEntity>(), null);
            }
            else
            {
                // The group's characters are passed to the grid as a second list alongside the
                // filtered items.
                inventoryGrid.UpdateGrid<ClientEntity>(inventoryFiltered, displayGroup.Entities.FindAll(o => o is ClientEntityCharacter) as IList);
            }

            //Characters.
            if (character != null)
            {
                // Matching by id swaps in the current entity object after server updates; the
                // result is null if the character is no longer in this group.
                character = displayGroup.Entities.Find(o => o.Id == character.Id) as ClientEntityCharacter;
            }

            if (character == null)
            {
                // Falls back to the first character in entity order, and stays null if the group
                // has no characters.
                character = displayGroup.Entities.Find(o => o is ClientEntityCharacter) as ClientEntityCharacter; //The first one that comes out in the inventory.
            }

           // A single group shows the plain name, otherwise a 1-based position is appended; e.g.
           // index 1 of 3 groups gives "Name (2/3)".
           if (displayGroupList.Count < 2)
            {
                groupName.text = (string)displayGroup.Get().Name;
            } else
            {
                int groupNrIndex = displayGroupList.IndexOf(displayGroup.GetID()) + 1;
                groupName.text = (string)displayGroup.Get().Name + " (" + groupNrIndex + "/" + displayGroupList.Count + ")";
            }
        }

        /// <summary>
        /// Finds the Stats object by name on every call, and hides it when no character is
        /// selected.
        /// </summary>
        private void UpdateStats()
        {
            GameObject stats = GameObjectUtils.FindByName(gameObject, "Stats", false);

            if (character == null)
            {
                stats.SetActive(false);
                return;
            }

            stats.SetActive(true);

            FInt hpt = character.GetAttribute(TAG.HEALTH_PHYSICAL);
            FInt maxhpt = character.GetAttribute(TAG.MAX_HEALTH_PHYSICAL);
            FInt shield = character.GetAttribute(TAG.SHIELDING_PHYSICAL);

            FInt hpm = character.GetAttribute(TAG.HEALTH_MENTAL);
            FInt maxhpm = character.GetAttribute(TAG.MAX_HEALTH_MENTAL);
            FInt shield2 = character.GetAttribute(TAG.SHIELDING_MENTAL);

            FInt hps = character.GetAttribute(TAG.HEALTH_SPIRIT);
            FInt maxhps = character.GetAttribute(TAG.MAX_HEALTH_SPIRIT);
            FInt shield3 = character.GetAttribute(TAG.SHIELDING_SPIRIT);

            // Text shows current/max while the slider fraction is guarded against a zero max and
            // clamped; e.g. 30 of 40 gives 0.75, and 50 of 40 gives 1.
            statsHpPhysText.text = hpt.ToInt() + "/" + maxhpt;
            if (maxhpt == 0)
            {
                statsHpPhysValue.value = 0;
            }
            else
            {
                statsHpPhysValue.value = Mathf.Clamp01((float)hpt.ToInt() / (float)maxhpt.ToInt());
            }

            statsShieldPhysText.text = shield.ToString();

            statsHpMindText.text = hpm.ToInt() + "/" + maxhpm;
            if (maxhpm == 0)
            {
                statsHpMindValue.value = 0;
            }
            else
            {
                statsHpMindValue.value = Mathf.Clamp01((float)hpm.ToInt() / (float)maxhpm.ToInt());
            }
            statsShieldMindText.text = shield2.ToString();

            statsHpSpiritText.text = hps.ToInt() + "/" + maxhps;
            if (maxhps == 0)
            {
                statsHpSpiritValue.value = 0;
            }
            else
            {
                statsHpSpiritValue.value= Mathf.Clamp01((float)hps.ToInt() / (float)maxhps.ToInt());
            }
            statsShieldSpiritText.text = shield3.ToString();

            statsLevel.text = character.Level.ToString();
            // The XP bar is current XP divided by the amount needed for the next level, clamped to
            // 0..1; the label shows the same two numbers.
            statsXPValue.fillAmount = Mathf.Clamp01(character.Xp.ToFloat() / GameplayUtils.XPRequiredForNextLevel(character.Level));
            statsXp.text = character.Xp + "/" + GameplayUtils.XPRequiredForNextLevel(character.Level);

            statsClassImage.texture = AssetManager.GetTexture(TextureAtlasses.Classes, character.GetDescriptionInfo().iconName);

            // Storing the subrace name on the class image lets StatRollOver look it up and show
            // that subrace's description on hover.
            RollOverOutEvent roc = statsClassImage.gameObject.GetOrAddComponent<RollOverOutEvent>();
            roc.identifier = character.SubraceName;

            statsQoL.text = character.GetAttribute(TAG.MORALE).ToString();
            statsMP.text = character.GetAttribute(TAG.MOVEMENT_RANGE).ToString();

            statsWits.text = character.GetAttribute(TAG.WITS).ToString();
            statsDelay.text = character.GetAttribute(TAG.DELAY).ToString();
            statsStrength.text = character.GetAttribute(TAG.STRENGTH).ToString();
            statsPerception.text = character.GetAttribute(TAG.PERCEPTION).ToString();
            statsWisdom.text = character.GetAttribute(TAG.INTELLIGENCE).ToString();
            statsKnowledge.text = character.GetAttribute(TAG.WISDOM).ToString();
            statsFaith.text = character.GetAttribute(TAG.MYSTICISM).ToString();
            statsDestiny.text = character.GetAttribute(TAG.DESTINY).ToString();

            statsCrafting.text = character.GetAttribute(TAG.CRAFTING).ToString();
            statsGathering.text = character.GetAttribute(TAG.GATHERING).ToString();
            statsResearch.text = character.GetAttribute(TAG.RESEARCH).ToString();
            statsLuck.text = character.GetAttribute(TAG.LUCK).ToString();
            statsRituals.text = character.GetAttribute(TAG.RITUALS).ToString();

            // Each gender icon shows when its attribute is positive, independently of the other.
            statsMale.gameObject.SetActive(character.GetAttribute(TAG.GENDER_MALE) > 0);
            statsFemale.gameObject.SetActive(character.GetAttribute(TAG.GENDER_FEMALE) > 0);

            // Weight is counted against the shown group; only a total above the limit switches to
            // the overweight colour, e.g. 52/50 uses overWeight and 50/50 normalWeight.
            int totalWeight = character.TotalWeight(displayGroup).ToInt();
            int maxWeight = character.TotalCarryLimit().ToInt();
            if (totalWeight > maxWeight)
            {
                statsWeight.color = overWeight;
            }
            else
            {
                statsWeight.color = normalWeight;
            }
            statsWeight.text = totalWeight + "/" + maxWeight;
        }

        /// <summary>
        /// Each skill grid gets the character's list or an empty list, so entries from a previously
        /// shown character are cleared.
        /// </summary>
        private void UpdateSkills()
        {
            if (character == null)
            {
                return;
            }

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

            if (!NetType.IsNullOrEmpty(character.EffectsSkills))
            {
                effectsFromAttributesGrid.UpdateGrid(character.EffectsSkills.value);
            }
            else
            {
                effectsFromAttributesGrid.UpdateGrid(new List<NetSkillData>());
            }

            // Only tags flagged listed are shown, paired with their final attribute value; when
            // the character has no attributes the tag grid keeps its previous contents.
            if (!NetType.IsNullOrEmpty(character.Attributes))
            {
                List<Multitype<Tag, FInt>> tagList = new List<Multitype<Tag, FInt>>();

                foreach (var v in character.Attributes.Final)
                {
                    Tag realTag = v.Key.Get();
                    if (realTag.listed)
                    {
                        tagList.Add(new Multitype<Tag, FInt>(realTag, v.Value));
                    }
                }

                tagsGrid.UpdateGrid(tagList);
            }
        }

        /// <summary>
        /// Reached only through UpdateSelectionSide, which returns early unless a character exists.
        /// </summary>
        private void UpdateStory()
        {
            if (NetType.IsNullOrEmpty(character.CustomInfo))
            {
                characterBio.text = string.Empty;
            }
            else
            {
                characterBio.text = character.CustomInfo;
            }
        }

        /// <summary>
        /// Takes the group's characters in entity order, applies the selected list filter and sort
        /// scripts, then redraws the list with all group entities as per-item data.
        /// </summary>
        private void UpdateCharacterList()
        {
            if (displayGroup != null)
            {
                //Character list filter.
                List<ClientEntity> characterFiltered = displayGroup.Entities.FindAll(o => o is ClientEntityCharacter);

                if (characterFiltered != null)
                {
                    int currentIdx = clCharactersListFilter.GetSelectionNR();
                    ScriptInfo scriptInfo = filtersPackC.script[currentIdx];
                    characterFiltered = Globals.CallFunction(scriptInfo.script, characterFiltered) as List<ClientEntity>;
                }

                if (characterFiltered != null)
                {
                    int currentIdx = clCharactersListSort.GetSelectionNR();
                    ScriptInfo scriptInfo = sortingPackC.script[currentIdx];
                    characterFiltered = Globals.CallFunction(scriptInfo.script, characterFiltered) as List<ClientEntity>;
                }

                //Rewrite index
                clCharactersGrid.UpdateGrid(characterFiltered, displayGroup.Entities);

                // Grid selection is synced to character by turning its position in the filtered
                // list into a page-relative slot; e.g. position 12 with page offset 10 and page
                // size 8 selects slot 2, while a character off the page or filtered out just
                // clears the selection.
                ClientEntityCharacter selectedChar = clCharactersGrid.GetSelectedObject<ClientEntityCharacter>();
                if (selectedChar != character)
                {
                    int characterIdx = characterFiltered.IndexOf(character);
                    int relCharacterIndex = characterIdx - clCharactersGrid.GetPageIndexOffset();
                    if (relCharacterIndex >= 0 && relCharacterIndex < clCharactersGrid.GetPageSize())
                    {
                        clCharactersGrid.Unselect();
                        clCharactersGrid.SelectItem(relCharacterIndex);
                    } else
                    {
                        clCharactersGrid.Unselect();
                    }
                }
            } else
            {
                clCharactersGrid.UpdateGrid(new List<ClientEntity>(), null);
            }
        }

        /// <summary>
        /// The base class gets the first chance at the click, and true means it was handled.
        /// </summary>
        protected override bool ButtonClick(Selectable s)
        {
            if (base.ButtonClick(s))
            {
                return true;
            }

            // Category toggles trigger a refresh only when the clicked one is on, so a toggle
            // switching off causes no rebuild.
            if (s == all || s == equipment || s == resources || s == food)
            {
                if (!(s is Toggle) || (s as Toggle).isOn)
                {
                    OnFiltersChanged(null);
                }
                return true;
            } else if (s == showEquipped)
            {
                // Show-equipped refreshes in both states, since either one changes which items
                // pass the filter.
                OnFiltersChanged(null);
                return true;
            } else
            {
                // Other buttons are matched by their GameObject name.
                switch (s.name)
                {
                    case "ButtonClose":
                        UIManager.Close(this);
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Called from the list's selection callback; it records the index, switches character and
        /// redraws the selection side, which also resyncs the list selection.
        /// </summary>
        private void SelectCharacter(ClientEntityCharacter c)
        {
            List<ClientEntity> characterFiltered = displayGroup.Entities.FindAll(o => o is ClientEntityCharacter);
            selectedCharacterIndex = characterFiltered.IndexOf(c);

            character = c;
            UpdateSelectionSide();
        }

        /// <summary>
        /// The second argument is taken as the updated ClientGroupData, and only an update for the
        /// group on screen triggers a refresh.
        /// </summary>
        private void GroupUpdate(object dataA, object clientGroup)
        {
            ClientGroupData data = clientGroup as ClientGroupData;
            if (displayGroup != null && displayGroup.GetID() == data.GetID())
            {
                UpdateScreen();
            }
        }

        /// <summary>
        /// Skill cells arrive as GICRollOverOut sources carrying NetSkillData, while other sources
        /// carry a (GameObject, entity, extra) triple, and only items get a tooltip.
        /// </summary>
        private void ItemRollOver(object source, object data)
        {
            if (source is GICRollOverOut)
            {
                //Skills
                GICRollOverOut gic = source as GICRollOverOut;
                NetSkillData nsd = gic.instanceData as NetSkillData;
                TopLayer.ShowClientSkillInfo(nsd, character, gameObject);
            }
            else
            {
                Multitype<GameObject, object, object> go = data as Multitype<GameObject, object, object>;

                if (go == null)
                {
                    return;
                }

                if (go.t1 is ClientEntityItem)
                {
                    ClientEntityItem t1 = go.t1 as ClientEntityItem;
                    // An item owned by the selected character is shown alone in the equipped
                    // position, and with no character selected an item is shown without
                    // comparison.
                    if (t1.Owner > 0 && character != null && character.Id == t1.Owner)
                    {
                        TopLayer.ShowItemCompare(null, go.t1 as ClientEntityItem, null, character, go.t0);
                    }
                    else
                    {
                        if (character == null)
                        {
                            TopLayer.ShowItemCompare(go.t1 as ClientEntityItem, null, null, character, go.t0);
                        }
                        else
                        {
                            // Otherwise the item is compared with what the character holds in the
                            // recipe's first one or two inventory slots, and an item with no slot
                            // is shown without comparison.
                            ItemRecipe info = t1.GetRecipe() as ItemRecipe;
                            if (info.inventorySlot != null && info.inventorySlot.Length > 0)
                            {
                                ClientEntityItem hold1;
                                ClientEntityItem hold2 = null;
                                hold1 = character.GetEquipmentAt(displayGroup, info.inventorySlot[0]);
                                if (info.inventorySlot.Length > 1)
                                {
                                    hold2 = character.GetEquipmentAt(displayGroup, info.inventorySlot[1]);
                                }
                                TopLayer.ShowItemCompare(go.t1 as ClientEntityItem, hold1, hold2, character, go.t0);
                            }
                            else
                            {
                                TopLayer.ShowItemCompare(go.t1 as ClientEntityItem, null, null, character, go.t0);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Skill sources always close the tooltip, while other sources close it only when they
        /// carry the triple payload.
        /// </summary>
        private void ItemRollOut(object source, object data)
        {
            if(source is GICRollOverOut)
            {
                TopLayer.CloseTooltip(true, false);
            }
            else
            {
                Multitype<GameObject, object, object> go = data as Multitype<GameObject, object, object>;

                if (go == null)
                {
                    return;
                }

                TopLayer.CloseTooltip(true, false);
            }
        }

        /// <summary>
        /// Only GridItemInteractiveRollOver sources are handled; the tooltip receives the hovered
        /// entity, a viewing character and the group.
        /// </summary>
        private void InvItemRollOver(object source, object data)
        {
            if (source is GridItemInteractiveRollOver)
            {
                GridItemInteractiveRollOver gi = source as GridItemInteractiveRollOver;
                ClientEntityItem cei = gi.itemDisplaySource as ClientEntityItem;
                ClientEntity ce = gi.itemDisplaySource as ClientEntity;
                // Hovering an equipped item that is not a resource shows the tooltip from its
                // owner's side, without changing the current character.
                ClientEntityCharacter viewer = character;
                if (displayGroup != null && cei != null && cei.GetResource() == null && cei.Owner > 0)
                {
                    // If the owner id does not match a character in this group, viewer becomes
                    // null for the tooltip.
                    viewer = displayGroup.Entities.Find(o => o.Id == cei.Owner) as ClientEntityCharacter;
                }
                TopLayer.ShowClientEntityInfo(ce, gameObject, viewer, displayGroup);
            }
        }

        /// <summary>
        /// Any inventory cell exit closes the tooltip.
        /// </summary>
        private void InvItemRollOut(object source, object data)
        {
            TopLayer.CloseTooltip(true, false);
        }

        //CUSTOM ITEMS.
        //SKILLS. 
        private void SkillItem(GameObject item, object source, object data, int itemIndex = 0)
        {
            // Cell filler for the three skill grids: source is a NetSkillData whose dbRef resolves
            // the Skill that supplies the icon.
            RawImage icon = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "Icon", false);

            NetSkillData nsd = source as NetSkillData;

            Skill skill = Globals.GetInstanceFromDB<Skill>(nsd.dbRef);

            icon.texture = AssetManager.GetTexture(skill);
        }

        //CUSTOM ITEMS.
        //TAGS. 
        private void TagItem(GameObject item, object source, object data, int itemIndex = 0)
        {
            // The source is a (Tag, value) pair built by UpdateSkills; the name is localised from
            // the tag description, and the value is shown only for tags with useCount.
            Multitype<Tag, FInt> tagData = source as Multitype<Tag, FInt>;

            RawImage icon = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "Icon", false);
            icon.texture = AssetManager.GetTexture(tagData.t0);

            TextMeshProUGUI tagName = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "TagName", false);
            tagName.text = Localization.Get(tagData.t0.descriptionInfo.name, true, null);

            tagName = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "TagValue", false);            
            if (!tagData.t0.useCount)
            {
                tagName.text = string.Empty;
            }
            else
            {
                tagName.text = tagData.t1.ToString();
            }
        }

        //CUSTOM ITEMS.
        //CHARACTER LIST.
        private void CharacterListItem(GameObject item, object source, object data, int index = 0)
        {
            // Here data is the full group entity list passed by UpdateCharacterList, which is
            // needed to resolve socketed item ids and the carried weight.
            ClientEntityCharacter cItem = source as ClientEntityCharacter;
            List<ClientEntity> entities = data as List<ClientEntity>;

            RawImage icon = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "CharacterIcon", false);
            RawImage icon2 = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "ClassIcon", false);

            GameObject hpSlider = GameObjectUtils.FindByName(item, "HP", false);
            Image hpSliderP = GameObjectUtils.FindByNameGetComponent<Image>(hpSlider, "Physical", false);
            Image hpSliderM = GameObjectUtils.FindByNameGetComponent<Image>(hpSlider, "Mental", false);
            Image hpSliderS = GameObjectUtils.FindByNameGetComponent<Image>(hpSlider, "Spiritual", false);

            TextMeshProUGUI name = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "CharacterName", false);

            icon.texture = ImageLibrary.GetTexture(TextureAtlasses.CharacterIcon, cItem.GetGraphicName(), true);
            icon2.texture = ImageLibrary.GetTexture(TextureAtlasses.Classes, cItem.GetDescriptionInfo().iconName, true);

            int hpP = cItem.GetAttribute(TAG.HEALTH_PHYSICAL).ToInt();
            int hpPMax = cItem.GetAttribute(TAG.MAX_HEALTH_PHYSICAL).ToInt();
            
            int hpM = cItem.GetAttribute(TAG.HEALTH_MENTAL).ToInt();
            int hpMMax = cItem.GetAttribute(TAG.MAX_HEALTH_MENTAL).ToInt();

            int hpS = cItem.GetAttribute(TAG.HEALTH_SPIRIT).ToInt();
            int hpSMax = cItem.GetAttribute(TAG.MAX_HEALTH_SPIRIT).ToInt();

            // Health bars use the same zero-max guard and clamp as UpdateStats; e.g. a max of 0
            // gives an empty bar, and 15 of 20 gives 0.75.
            hpSliderP.fillAmount = hpPMax == 0 ? 0 : Mathf.Clamp01((float)hpP / (float)hpPMax);
            hpSliderM.fillAmount = hpMMax == 0 ? 0 : Mathf.Clamp01((float)hpM / (float)hpMMax);
            hpSliderS.fillAmount = hpSMax == 0 ? 0 : Mathf.Clamp01((float)hpS / (float)hpSMax);

            //Equipment
            GameObject equipment = GameObjectUtils.FindByName(item, "EquipmentSlots", false);

            name.text = cItem.GetName();

            // Walks socket indices 0 to 6 as EInventorySlot values; each slot object is found by
            // the enum name, and any slot not found is skipped.
            for (int i = 0; i < 7; i++)
            {
                EInventorySlot sckType = (EInventorySlot)i;
                GameObject slot = GameObjectUtils.FindByName(equipment, ((EInventorySlot)i).ToString(), false);
                if (slot != null)
                {
                    DragDropItem ddi = slot.GetComponent<DragDropItem>();
                    // Each slot's drag-drop component is bound to this character and to the item
                    // in that socket, so a drag carries both the owner and the item.
                    ddi.manager = cItem;
                    RawImage icon3 = GameObjectUtils.FindByNameGetComponent<RawImage>(slot, "Holder", false);
                    // A positive socket value is an entity id looked up among the group's
                    // entities; zero or less means the socket is empty, so the holder is hidden
                    // and the drag item cleared.
                    if (cItem.ItemsInSockets.value[i] > 0)
                    {
                        icon3.gameObject.SetActive(true);
                        ClientEntity t = entities.Find(o => o.Id == cItem.ItemsInSockets.value[i]);
                        icon3.texture = AssetManager.GetTexture(TextureAtlasses.Items, t.GetGraphicName());
                        ddi.item = t;
                        ddi.dragAndDropGroup = 0;
                    }
                    else
                    {
                        icon3.texture = null;
                        icon3.gameObject.SetActive(false);
                        ddi.item = null;
                    }

                    //Blocked?
                    TAG tagCheck = TagUtils.inventorySlotToBlockTag[sckType];
                    // Each slot maps to a blocking tag, and any non-zero value of that tag on the
                    // character shows the Blocked overlay.
                    FInt blocked = cItem.GetAttribute(Globals.GetInstanceFromDB<Tag>(tagCheck));

                    Image blocker = GameObjectUtils.FindByNameGetComponent<Image>(slot, "Blocked", false);
                    blocker.gameObject.SetActive(blocked != FInt.ZERO);
                }
            }

            // The name variable is reused for the Weight2 label, with the same over-limit
            // colouring rule as UpdateStats, including equality counting as normal.
            name = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "Weight2", false);

            int totalWeight = cItem.TotalWeight(entities).ToInt();
            int maxWeight = cItem.TotalCarryLimit().ToInt();
            if (totalWeight > maxWeight)
            {
                name.color = ColorUtils.GetColor(Globals.GetInstanceFromDB<XmlColor>("XML_COLOR-OVER_WEIGHT"));
            }
            else
            {
                name.color = ColorUtils.GetColor(Globals.GetInstanceFromDB<XmlColor>("XML_COLOR-NORMAL_WEIGHT"));
            }
            name.text = totalWeight + "/" + maxWeight;
        }
    }
}
