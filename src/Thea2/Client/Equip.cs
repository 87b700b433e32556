/*
 * Runs the equipment screen for the selected group. Before the screen starts it asks the server
 * for group details and waits for a ping reply. It then builds filter and sort dropdowns from DB
 * script packs and draws the inventory grid, paperdoll, character list, stats, skills and bio for
 * one current character. Drag, drop, click and rollover events arrive through MHEventSystem: drops
 * become equipment-change requests, recycle clicks become recycle requests, and name or bio edits
 * become entity-info requests, each followed by a redraw. CalculateCarry folds the item being
 * dragged into carry-weight figures so the weight display previews the result before the drop. On
 * close it saves the panel mode and the show-equipped toggle to PlayerPrefs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DBDef;
using Thea2.Common;
using Thea2.General;
using PrinoVio;
using TMPro;
using Thea2.Server;
using System.Linq;
using UnityEngine.Events;

namespace Thea2.Client
{
	/// <summary>
	/// The shared state is displayGroup and character. UpdateInventoryGrid re-resolves character
	/// from the group's current entity list, so it must run before the selection-side updates read
	/// that character.
	/// </summary>
	public class Equip : ScreenBase
	{
		/// <summary>
		/// PlayerPrefs key for which panel is visible: 1 means the paperdoll is shown, 0 means the
		/// character list. PreClose writes it and OnStart reads it.
		/// </summary>
		const string characterDisplayMode = "EQ CHARACTERS DISPLAY MODE";
		/// <summary>
		/// PlayerPrefs key for the "ToggleShowEquipped" state (1 = on). It is restored in OnStart
		/// before the first inventory draw.
		/// </summary>
		const string showEquipped = "EQ SHOW EQUIPPED";

		/// <summary>
		/// Uses InventoryEntityDisplay mode with UpdateInventoryGrid as its refresh callback. Its
		/// drag-and-drop manager is the whole group.
		/// </summary>
		public GridItemManager	inventoryGrid;
		public GridItemManager	skillsFromAttributesGrid;
		public GridItemManager	skillsFromEquipmentGrid;
		public GridItemManager	effectsFromAttributesGrid;
		/// <summary>
		/// Each cell is a (Tag, value) pair, built only from attributes whose tag is marked listed.
		/// </summary>
		public GridItemManager	tagsGrid;
		/// <summary>
		/// The option index here is used directly as an index into filtersPack.script, so the
		/// option order must match the pack's script order. The same holds for sorting and
		/// sortingPack.
		/// </summary>
		public DropDownFilters	filters;
		public DropDownFilters	sorting;
		public Button			btGroupName;
		public TextMeshProUGUI	groupName;
		/// <summary>
		/// While this is on, item clicks recycle items instead of doing nothing. A right mouse
		/// click in UpdateState turns it off.
		/// </summary>
		public Toggle			recycle;
		/// <summary>
		/// Prefab handed to RecycleOutcomePopup to show the resources a dismantle yields.
		/// </summary>
		public GameObject		p_recyclePopup;
		
		// Character stats
		public TextMeshProUGUI	statsHpPhysText;
		public TextMeshProUGUI	statsShieldPhysText;
		public Slider			statsHpPhysValue;
		public TextMeshProUGUI	statsHpMindText;
		public TextMeshProUGUI	statsShieldMindText;
		public Slider			statsHpMindValue;
		public TextMeshProUGUI	statsHpSpiritText;
		public TextMeshProUGUI	statsShieldSpiritText;
		public Slider			statsHpSpiritValue;
		public TextMeshProUGUI	statsLevel;
		/// <summary>
		/// An Image whose fillAmount shows progress towards the next level.
		/// </summary>
		public Image			statsXPValue;
		public TextMeshProUGUI	statsXp;
		/// <summary>
		/// UpdateStats gives this image a RollOverOutEvent whose identifier is the character's
		/// subrace name. StatRollOver uses that name to show the subrace tooltip.
		/// </summary>
		public RawImage			statsClassImage;
		public TextMeshProUGUI	statsMorale;
		public TextMeshProUGUI	statsMP;
		public TextMeshProUGUI	statsWits;
		public TextMeshProUGUI	statsDelay;
		public TextMeshProUGUI	statsStrength;
		public TextMeshProUGUI	statsPerception;
		public TextMeshProUGUI	statsWisdom;
		public TextMeshProUGUI	statsKnowledge;
		public TextMeshProUGUI	statsFaith;
		public TextMeshProUGUI	statsDestiny;
		public TextMeshProUGUI	statsCrafting;
		public TextMeshProUGUI	statsGathering;
		public TextMeshProUGUI	statsResearch;
		public TextMeshProUGUI	statsLuck;
		public TextMeshProUGUI	statsRituals;
		public RawImage			statsMale;
		public RawImage			statsFemale;
		public TextMeshProUGUI	statsWeight;

		// Story
		public TMP_InputField	characterBio;

		// Paperdoll
		public TextMeshProUGUI	pdCharacterName;
		public RawImage			pdCharacterImage;
		/// <summary>
		/// Its selection change replaces the current character through OnCharacterSelected.
		/// </summary>
		public GridItemManager	pdCharacterSelectionGrid;
		public Button			pdBtCharacterName;

		// Characters List
		public Button			nextCharacter;
		public Button			prevCharacter;
		/// <summary>
		/// Shows "position/count" within the sorted character list, or "0/0" when no character is
		/// selected.
		/// </summary>
		public TextMeshProUGUI	characterindexOf;
		/// <summary>
		/// Rows are drawn by CharacterListItem. Each row gets the whole entity list as data so it
		/// can resolve socketed item ids.
		/// </summary>
		public GridItemManager	clCharactersGrid;
		public DropDownFilters	clCharactersListSort;
		public DropDownFilters	clCharactersListFilter;

        /// <summary>
        /// Text colour for the weight label when the weight exceeds the carry limit. Loaded from
        /// the DB in PreStart.
        /// </summary>
        Color overWeight;
        /// <summary>
        /// Text colour for the weight label when the weight is within the carry limit.
        /// </summary>
        Color normalWeight;

		/// <summary>
		/// Script packs for the inventory filter and sort. The "C" pair below serves the character
		/// list. All four are loaded only when displayGroup is not null.
		/// </summary>
		DBDef.ScriptPack filtersPack;
		DBDef.ScriptPack sortingPack;
		DBDef.ScriptPack filtersPackC;
		DBDef.ScriptPack sortingPackC;

		/// <summary>
		/// Taken from GroupSelectionManager in PreStart. Every grid and server request on this
		/// screen refers to this group.
		/// </summary>
		ClientGroupData displayGroup;
		/// <summary>
		/// The character shown on the selection side. It is null when the group has no characters.
		/// </summary>
		ClientEntityCharacter character;

		/// <summary>
		/// Index of character within GetCharacters(), which is sorted but not filtered. A value of
		/// -1 means no character, and the prev/next buttons and the "x/y" label read it.
		/// </summary>
		int selectedCharacterIndex;

		/// <summary>
		/// Holds the outstanding ping while a coroutine waits for its reply. Ping sets it to null
		/// when the matching reply arrives, which ends the wait loops.
		/// </summary>
		NOCSPing pingData;
		/// <summary>
		/// Set after an equipment-change or recycle request. PreClose then re-requests group
		/// details before the screen closes.
		/// </summary>
		bool changesMade;

		//A new item that has yet been moved to the inventory (Payload to be added) needed for weight calculations.
		ClientEntityItem potentialyNewItem = null;

		/// <summary>
		/// Runs before OnStart. It picks the group, loads the weight colours, requests group
		/// details with attribute logs, then sends a ping and yields each frame until Ping clears
		/// pingData. If no matching reply ever arrives, this coroutine does not finish.
		/// </summary>
		public override IEnumerator PreStart ()
		{
			yield return base.PreStart();
			displayGroup = GroupSelectionManager.Get().GetSelectedGroup();
            overWeight = ColorUtils.GetColor(Globals.GetInstanceFromDB<XmlColor>("XML_COLOR-OVER_WEIGHT"));
			normalWeight = ColorUtils.GetColor(Globals.GetInstanceFromDB<XmlColor>("XML_COLOR-NORMAL_WEIGHT"));
			
            PhotonManager.SendToServer(new NOCSRequestGroupDetails() { group = displayGroup.GetID(), addAttributeLogs = true });

			// The listener is registered before the ping is sent, so a fast reply cannot arrive
			// unheard.
			MHEventSystem.RegisterListener<NOPing>(Ping, this);
			pingData = new NOCSPing();
			pingData.Initialize();
			PhotonManager.SendToServer(pingData);
			// Busy-waits one frame at a time. pingData becomes null only inside Ping.
			while(pingData != null)
			{
				yield return null;
			}
		}

		/// <summary>
		/// Wires grids and dropdowns, restores saved preferences, draws the screen once, then
		/// subscribes to the drag, drop, group, item and stat events.
		/// </summary>
		public override void OnStart()
		{
			base.OnStart();

			inventoryGrid.SetMode(DynamicItem.MODE.InventoryEntityDisplay, new SimpleCallback(UpdateInventoryGrid)); 

			// GICRollOverOut makes these grids raise ItemRollOver and ItemRollOut with the cell's
			// instanceData. ItemRollOver uses that data to pick a skill, tag or subskill tooltip.
			skillsFromAttributesGrid.AddComponent<GICRollOverOut>();
			skillsFromEquipmentGrid.AddComponent<GICRollOverOut>();
			effectsFromAttributesGrid.AddComponent<GICRollOverOut>();
			tagsGrid.AddComponent<GICRollOverOut>();

			// SkillItem draws each cell and UpdateSkills refreshes the grid. The tags grid uses
			// TagItem because its cells are (Tag, value) pairs, not skills.
			skillsFromAttributesGrid.CustomDynamicItem(SkillItem, UpdateSkills);
			skillsFromEquipmentGrid.CustomDynamicItem(SkillItem, UpdateSkills);
			effectsFromAttributesGrid.CustomDynamicItem(SkillItem, UpdateSkills);
			tagsGrid.CustomDynamicItem(TagItem, UpdateSkills);

			clCharactersGrid.CustomDynamicItem(CharacterListItem, UpdateCharacterList);

			pdCharacterSelectionGrid.SetMode(DynamicItem.MODE.InventoryEntityDisplay);
			// The paperdoll grid's handler is assigned (replacing any earlier one), while the list
			// grid's handler below is added with +=.
			pdCharacterSelectionGrid.onSelectionChange = OnCharacterSelected;
			clCharactersGrid.onSelectionChange += (obj) => {
				ClientEntityCharacter selection = clCharactersGrid.GetSelectedObject<ClientEntityCharacter>();
				// Selecting the row of the character already shown does nothing. So when
				// UpdateCharacterList selects the current character's row, no second redraw is
				// triggered.
				if(selection != null && selection != character)
				{
					SelectCharacter(selection);
				}
			};

			// All four dropdowns and their packs are set up only for a real group. Without one,
			// the pack fields stay null.
			if(displayGroup != null)
			{
				filtersPack = DBDef.DBHelpers.GetDBInstance<ScriptPack>(SCRIPT_PACK.EQ_FILTERS);

				List<string> filtersName = new List<string>();

				// Option names are added in script order, so option i runs filtersPack.script[i].
				foreach(ScriptInfo script in filtersPack.script)
				{
					filtersName.Add(script.nameString);
				}
				filters.SetOptions(filtersName);
				// The first option is selected before onChange is hooked, so this initial
				// selection does not trigger a redraw.
				filters.SelectOption(0);
				filters.onChange += OnFiltersChanged;

				sortingPack = DBDef.DBHelpers.GetDBInstance<ScriptPack>(SCRIPT_PACK.EQ_SORT);

				filtersName = new List<string>();

				foreach(ScriptInfo script in sortingPack.script)
				{
					filtersName.Add(script.nameString);
				}
				sorting.SetOptions(filtersName);
				sorting.SelectOption(0);
				sorting.onChange += OnFiltersChanged;

				//Character lists filters
				filtersPackC = DBDef.DBHelpers.GetDBInstance<ScriptPack>(SCRIPT_PACK.EQ_CLIST_FILTERS);
				sortingPackC = DBDef.DBHelpers.GetDBInstance<ScriptPack>(SCRIPT_PACK.EQ_CLIST_SORT);

				filtersName = new List<string>();
				foreach(ScriptInfo script in filtersPackC.script)
				{
					filtersName.Add(script.nameString);
				}
				clCharactersListFilter.SetOptions(filtersName);
				clCharactersListFilter.SelectOption(0);
				clCharactersListFilter.onChange += OnFiltersCLChanged;

				filtersName = new List<string>();
				foreach(ScriptInfo script in sortingPackC.script)
				{
					filtersName.Add(script.nameString);
				}
				clCharactersListSort.SetOptions(filtersName);
				clCharactersListSort.SelectOption(0);
				clCharactersListSort.onChange += OnFiltersCLChanged;

				groupName.text = displayGroup.Get().Name;
			}

			// Mode 1 activates the paperdoll and mode 0 activates the list. Any other stored value
			// leaves both panels inactive.
			if(PlayerPrefs.HasKey(characterDisplayMode))
			{
				int mode = PlayerPrefs.GetInt(characterDisplayMode);
				GameObject go = GameObjectUtils.FindByName(gameObject, "Paperdoll");
				go.SetActive(mode == 1);

				go = GameObjectUtils.FindByName(gameObject, "CharactersList");
				go.SetActive(mode == 0);
			}

			// Restored before UpdateScreen, so the first inventory draw already honours the
			// hide-equipped filter.
			if(PlayerPrefs.HasKey(showEquipped))
			{
				int mode = PlayerPrefs.GetInt(showEquipped);
				bool boolMode = mode == 1;

				var toggle = GetSelectable<Toggle>("ToggleShowEquipped");
				toggle.isOn = boolMode;
			}

			// The screen is drawn before the event listeners are registered, so events raised
			// during this first draw are not handled here.
			UpdateScreen();

			MHEventSystem.RegisterListener((EventNames)EventNames.DragDropEventStart, DragEvent, this);
			MHEventSystem.RegisterListener((EventNames)EventNames.DragDropEvent, DropEvent, this);
			MHEventSystem.RegisterListener<NOGroupDetails>(GroupUpdate, this);
			MHEventSystem.RegisterListener((EventNames)EventNames.ItemRollOver, ItemRollOver, this);
			MHEventSystem.RegisterListener((EventNames)EventNames.ItemRollOut, ItemRollOut, this);
			MHEventSystem.RegisterListener((EventNames)EventNames.ItemClick, ItemClick, this);

			MHEventSystem.RegisterListener((EventNames)EventNames.ComponentRollOver, StatRollOver, this);
			MHEventSystem.RegisterListener((EventNames)EventNames.ComponentRollOut, StatRollOut, this);

			// A bio edit updates the local CustomInfo at once and sends the change to the server.
			// It does not set changesMade.
			characterBio.onEndEdit.AddListener(s => {
				NOCSUpdateEntityInfo request = new NOCSUpdateEntityInfo();
				request.entityID = character.Id;
				request.desciptionChange = s;
				character.CustomInfo = new NetString(s);

				PhotonManager.SendToServer(request);
			});

		}

		/// <summary>
		/// Opens the equipment tutorial on the top layer every time the screen activates, as long
		/// as the profile marks that tutorial as not done.
		/// </summary>
		public override void Activated()
		{
			base.Activated();
			if(PlayerProfile.TutorialState(PlayerProfile.TutorialScreens.tutorialEquip) == false)
			{
				UIManager.Open<TutorialEquip>(UIManager.Layer.TopLayer, this);
			}
		}

		/// <summary>
		/// Resets the cursor first, because recycle mode may have left the recycle cursor on. If
		/// equipment or recycling changes were sent, it re-requests group details with entity info
		/// and waits for a ping reply. It then closes the base screen, waits for ClientManager's
		/// ping and saves the display preferences.
		/// </summary>
		public override IEnumerator PreClose ()
		{
			CursorsLibrary.SetMode(CursorsLibrary.Mode.Default);

			if(changesMade)
			{
				PhotonManager.SendToServer(new NOCSRequestGroupDetails() { group = displayGroup.GetID(), addEntityInfo = true });

				pingData = new NOCSPing();
				pingData.Initialize();
				PhotonManager.SendToServer(pingData);
				while(pingData != null)
				{
					yield return null;
				}
			}

			yield return base.PreClose();

			yield return ClientManager.WaitForPing();

			GameObject go = GameObjectUtils.FindByName(gameObject, "Paperdoll");
			// The visible panel is saved as 1 for the paperdoll and 0 for the list, matching what
			// OnStart reads.
			int mode = go.activeSelf ? 1 : 0;
			PlayerPrefs.SetInt(characterDisplayMode, mode);

			mode = GetSelectable<Toggle>("ToggleShowEquipped").isOn ? 1 : 0;
			PlayerPrefs.SetInt(showEquipped, mode);

			PlayerPrefs.Save();
		}

		/// <summary>
		/// Clears pingData only when the reply carries the same pingID. Replies to other pings do
		/// not end the wait.
		/// </summary>
		void Ping(object sender, object owner)
		{
			NOPing data = sender as NOPing;
			if(pingData != null && data != null && pingData.pingID == data.pingID)
			{
				pingData = null;
			}
		}

		public override void UpdateState ()
		{
			base.UpdateState();

			// Right mouse button 1 cancels recycle mode.
			if(Input.GetMouseButtonDown(1))
			{
				if(recycle.isOn)
				{
					recycle.isOn = false;
				}
			}
		}

		/// <summary>
		/// Closes whatever tooltip StatRollOver opened.
		/// </summary>
		void StatRollOut(object sender, object e)
		{
			TopLayer.CloseTooltip(true, false);
		}

		/// <summary>
		/// Looks up the rolled-over identifier in the DB. A Tag shows tag info for the current
		/// character, and a Subrace (set on the class image) shows its description. Other types
		/// show nothing, and a failed lookup only logs an error.
		/// </summary>
		void StatRollOver(object sender, object e)
		{
			RollOverOutEvent ev = sender as RollOverOutEvent;
			DBClass dbInstance = Globals.GetInstanceFromDB(ev.identifier);
			if(dbInstance == null)
			{
				Debug.LogError("[ERROR]Tag " + ev.identifier);
				return;
			}
			if(dbInstance is Tag)
			{
				TopLayer.ShowTagInfo(dbInstance as Tag, gameObject, character);
			}
			else if(dbInstance is Subrace)
			{
				TopLayer.ShowSimpleTooltip((dbInstance as Subrace).descriptionInfo, gameObject);
			}
		}

		void OnFiltersChanged(object obj)
		{
			UpdateInventoryGrid();
		}

		void OnFiltersCLChanged(object obj)
		{
			UpdateCharacterList();
		}

		/// <summary>
		/// The inventory is drawn first because it re-resolves character, and the selection side
		/// then reads it.
		/// </summary>
		void UpdateScreen()
		{
			UpdateInventoryGrid();
			UpdateSelectionSide();
		}

		/// <summary>
		/// Redraws everything that depends on the current character, and the character list.
		/// </summary>
		void UpdateSelectionSide()
		{
			UpdatePaperDoll();
			UpdateCharacterList();
			UpdateStats();
			UpdateSkills();
			UpdateStory();
		}

		/// <summary>
		/// Filter pipeline: all group entities pass through "UIF_EquipmentFilter", then
		/// "UIF_ForbidEquippedFilter" when the toggle is off, then the selected filter script, then
		/// the selected sort script. If any step returns something other than a
		/// List&lt;ClientEntity&gt;, the result is null and the grid is emptied.
		/// </summary>
		void UpdateInventoryGrid()
		{
			// Drops onto the inventory panel are managed by the group itself, not by a character.
			DragDropItem dragDropItem = inventoryGrid.GetComponentInParent<DragDropItem>();
			dragDropItem.manager = displayGroup;

			inventoryGrid.dragAndDropManager = displayGroup;
			//Inventory items	

			List<ClientEntity> filteredItems = new List<ClientEntity>(displayGroup.Entities); //List will have all entities, not just items, unclear if this is a useful or intentional behavior as filters will exclude most of them

			// Equipment filter by default
			filteredItems = Globals.CallFunction("UIF_EquipmentFilter", new object[] { filteredItems }) as List<ClientEntity>;
			if(filteredItems != null)
			{
				var toggle = GetSelectable<Toggle>("ToggleShowEquipped");
				if(toggle.isOn == false)
				{
					filteredItems = Globals.CallFunction("UIF_ForbidEquippedFilter", new object[] { filteredItems }) as List<ClientEntity>;
				}
				int selection = filters.GetSelectionNR();
				ScriptInfo scriptInfo = filtersPack.script[selection];
				filteredItems = Globals.CallFunction(scriptInfo.script, new object[] { filteredItems }) as List<ClientEntity>;
			}
			if(filteredItems != null)
			{
				int selection = sorting.GetSelectionNR();
				ScriptInfo scriptInfo = sortingPack.script[selection];
				filteredItems = Globals.CallFunction(scriptInfo.script, new object[] { filteredItems }) as List<ClientEntity>;
			}

			if(filteredItems == null)
			{
				inventoryGrid.UpdateGrid(new List<ClientEntity>());
			}
			else
			{
				// The group's characters go in as grid data alongside the filtered items.
				inventoryGrid.UpdateGrid(filteredItems, displayGroup.Entities.FindAll(o => o is ClientEntityCharacter));
			}

			// Update character
			if(character != null)
			{
				// Re-resolves the character by Id in the current entity list so the screen shows
				// the updated object. If that character is no longer in the group, the lookup
				// yields null.
				character = displayGroup.Entities.Find(o => o.Id == character.Id) as ClientEntityCharacter;
			}
			else
			{
				// With no current character, the first one in the sorted character order is
				// picked.
				List<ClientEntity> characters = GetCharacters();
				if(characters.Count > 0)
				{
					character = characters[0] as ClientEntityCharacter;
				}
				else
				{
					character = null;
				}
			}
		}

		/// <summary>
		/// Returns the group's characters sorted by the character-list sort script, without the
		/// list filter. Prev/next navigation and index labels therefore use the full sorted set
		/// even when the visible list is filtered.
		/// </summary>
		List<ClientEntity> GetCharacters()
		{
			List<ClientEntity> chara = displayGroup.Entities.FindAll(o => o is ClientEntityCharacter);
			if(chara != null)
			{
				int selection = clCharactersListSort.GetSelectionNR();
				ScriptInfo scriptInfo = sortingPackC.script[selection];
				chara = Globals.CallFunction(scriptInfo.script, new object[] { chara }) as List<ClientEntity>;
			}
			return chara;
		}

		/// <summary>
		/// Draws the big paperdoll for character. The DragDropItem managers are pointed at the
		/// character so drops onto it or its slots target that character.
		/// </summary>
		void UpdatePaperDoll()
		{
			GameObject paperdoll = GameObjectUtils.FindByName(gameObject, "Paperdoll");
			DragDropItem dragDropItem = paperdoll.GetComponent<DragDropItem>();
			dragDropItem.manager = character;

			if(character == null)
			{
				pdCharacterName.text = null;
				pdCharacterImage.texture = null;
				pdCharacterSelectionGrid.UpdateGrid(new List<ClientEntity>());
				// -1 marks "no character", which makes UpdateSelectedCharacterIndexAndButtons show
				// "0/0" and disable both buttons.
				selectedCharacterIndex = -1;
			}
			else
			{
				pdCharacterName.text = Thea2.General.Localization.Get(character.GetName());
				pdCharacterImage.texture = AssetManager.GetTexture(TextureAtlasses.Character, character.GetGraphicName());

				List<ClientEntity> characters = GetCharacters();
				pdCharacterSelectionGrid.UpdateGrid(characters);
				selectedCharacterIndex = characters.IndexOf(character);
			}
			UpdateSelectedCharacterIndexAndButtons();

			if(character == null || character.ItemsInSockets.IsNullOrEmpty())
			{
				// Slots 0 to 6 are found by the EInventorySlot name of each index. Slot objects
				// that do not exist are skipped.
				for(int i = 0; i < 7; ++i)
				{
					GameObject go = GameObjectUtils.FindByName(paperdoll, ((EInventorySlot)i).ToString());
					if(go != null)
					{
						DragDropItem itemLocation = go.GetComponent<DragDropItem>();
						itemLocation.manager = null;
						RawImage icon = GameObjectUtils.FindByNameGetComponent<RawImage>(go, "Holder");
						icon.texture = null;
						icon.gameObject.SetActive(false);
						itemLocation.item = null;

						Image block = GameObjectUtils.FindByNameGetComponent<Image>(go, "Blocked");
						block.gameObject.SetActive(false);
					}
				}
			}
			else
			{
				for(int i = 0; i < 7; ++i)
				{
					GameObject go = GameObjectUtils.FindByName(paperdoll, ((EInventorySlot)i).ToString());
					if(go != null)
					{
						DragDropItem itemLocation = go.GetComponent<DragDropItem>();
						itemLocation.manager = character;
						RawImage icon = GameObjectUtils.FindByNameGetComponent<RawImage>(go, "Holder");
						// Each socket entry holds an item Id, and a value of 0 or less means the
						// slot is empty. The socket index equals the EInventorySlot value.
						if(character.ItemsInSockets.value[i] > 0)
						{
							icon.gameObject.SetActive(true);
							ClientEntity item = displayGroup.Entities.Find(o => o.Id == character.ItemsInSockets.value[i]);
							icon.texture = AssetManager.GetTexture(TextureAtlasses.Items, item.GetGraphicName());
							itemLocation.item = item;
						}
						else
						{
							icon.texture = null;
							icon.gameObject.SetActive(false);
							itemLocation.item = null;
						}

						EInventorySlot slot = (EInventorySlot)i;
						// Each slot has a blocking tag. A non-zero value of that attribute on the
						// character shows the "Blocked" overlay.
						TAG blockingTag = TagUtils.inventorySlotToBlockTag[slot];
						FInt blocking = character.GetAttribute(Globals.GetInstanceFromDB<Tag>(blockingTag));

						var block = GameObjectUtils.FindByNameGetComponent<Image>(go, "Blocked");
						block.gameObject.SetActive(blocking != FInt.ZERO);
					}
				}
			}
		}

		/// <summary>
		/// Hides the stats panel when there is no character. Otherwise it fills every stat label
		/// from the character's attributes.
		/// </summary>
		void UpdateStats()
		{
			GameObject stats = GameObjectUtils.FindByName(gameObject, "Stats");
			if(character == null)
			{
				stats.SetActive(false);
			}
			else
			{
				stats.SetActive(true);

				FInt hpPhys = character.GetAttribute(TAG.HEALTH_PHYSICAL);
				FInt maxHpPhys = character.GetAttribute(TAG.MAX_HEALTH_PHYSICAL);
				FInt shieldingPhys = character.GetAttribute(TAG.SHIELDING_PHYSICAL);
				FInt hpMenta = character.GetAttribute(TAG.HEALTH_MENTAL);
				FInt maxHpMenta = character.GetAttribute(TAG.MAX_HEALTH_MENTAL);
				FInt shieldingMenta = character.GetAttribute(TAG.SHIELDING_MENTAL);
				FInt hpSpiri = character.GetAttribute(TAG.HEALTH_SPIRIT);
				FInt maxHpSpiri = character.GetAttribute(TAG.MAX_HEALTH_SPIRIT);
				FInt shieldingSpiri = character.GetAttribute(TAG.SHIELDING_SPIRIT);

				// Text is current/max, and the bar is current divided by max, clamped to 0–1. For
				// example, hp 30 of 40 gives 0.75 and hp 50 of 40 gives 1. A max of 0 gives 0 to
				// avoid dividing by zero.
				statsHpPhysText.text = hpPhys.ToInt() + "/" + maxHpPhys.ToString();
				if(maxHpPhys == 0)
				{
					statsHpPhysValue.value = 0;
				}
				else
				{
					statsHpPhysValue.value = Mathf.Clamp01(hpPhys.ToInt() / (float)maxHpPhys.ToInt());
				}
				statsShieldPhysText.text = shieldingPhys.ToString();

				statsHpMindText.text = hpMenta.ToInt() + "/" + maxHpMenta.ToString();
				if(maxHpMenta == 0)
				{
					statsHpMindValue.value = 0;
				}
				else
				{
					statsHpMindValue.value = Mathf.Clamp01(hpMenta.ToInt() / (float)maxHpMenta.ToInt());
				}
				statsShieldMindText.text = shieldingMenta.ToString();

				statsHpSpiritText.text = hpSpiri.ToInt() + "/" + maxHpSpiri.ToString();
				if(maxHpSpiri == 0)
				{
					statsHpSpiritValue.value = 0;
				}
				else
				{
					statsHpSpiritValue.value = Mathf.Clamp01(hpSpiri.ToInt() / (float)maxHpSpiri.ToInt());
				}
				statsShieldSpiritText.text = shieldingSpiri.ToString();

				statsLevel.text = character.Level.ToString();
				// Example: 50 XP with 200 required for the next level gives a fill of 0.25. The
				// label shows "50/200".
				statsXPValue.fillAmount = Mathf.Clamp01((float)character.Xp.ToFloat() / GameplayUtils.XPRequiredForNextLevel(character.Level));
				statsXp.text = character.Xp + "/" + GameplayUtils.XPRequiredForNextLevel(character.Level);
				statsClassImage.texture = AssetManager.GetTexture(TextureAtlasses.Classes, character.GetDescriptionInfo().iconName);

				RollOverOutEvent rollOver = GameObjectUtils.GetOrAddComponent<RollOverOutEvent>(statsClassImage.gameObject);
				rollOver.identifier = character.SubraceName;

				if(displayGroup == null)
				{
					statsMorale.text = character.GetAttribute(TAG.MORALE).ToString();
				}
				else
				{
					// With a group present, morale also shows the group's per-turn gain.
					statsMorale.text = character.GetAttribute(TAG.MORALE).ToInt() + " (+" + displayGroup.MoralePerTurn() + "/<sprite=100>)";
				}

				statsMP.text = character.GetAttribute(TAG.MOVEMENT_RANGE).ToString();

				statsWits.text = character.GetAttribute(TAG.WITS).ToString();

				statsDelay.text = character.GetAttribute(TAG.DELAY).ToString();

				statsStrength.text = character.GetAttribute(TAG.STRENGTH).ToString();

				statsPerception.text = character.GetAttribute(TAG.PERCEPTION).ToString();

				// statsWisdom shows INTELLIGENCE, statsKnowledge shows WISDOM and statsFaith shows
				// MYSTICISM.
				statsWisdom.text = character.GetAttribute(TAG.INTELLIGENCE).ToString();

				statsKnowledge.text = character.GetAttribute(TAG.WISDOM).ToString();

				statsFaith.text = character.GetAttribute(TAG.MYSTICISM).ToString();

				statsDestiny.text = character.GetAttribute(TAG.DESTINY).ToString();

				statsCrafting.text = character.GetAttribute(TAG.CRAFTING).ToString();

				statsGathering.text = character.GetAttribute(TAG.GATHERING).ToString();

				statsResearch.text = character.GetAttribute(TAG.RESEARCH).ToString();

				statsLuck.text = character.GetAttribute(TAG.LUCK).ToString();

				statsRituals.text = character.GetAttribute(TAG.RITUALS).ToString();

				statsMale.gameObject.SetActive(character.GetAttribute(TAG.GENDER_MALE) > 0);
				statsFemale.gameObject.SetActive(character.GetAttribute(TAG.GENDER_FEMALE) > 0);

				// With no item being dragged, CalculateCarry's t0 is simply the sum of the weights
				// of the equipped items.
				FInt carryLimit = character.TotalCarryLimit();
				FInt inventoryCarryingWeight;
				var tmp = CalculateCarry(character);
				inventoryCarryingWeight = tmp.t0;

				if(inventoryCarryingWeight > carryLimit)
				{
					statsWeight.color = overWeight;
				}
				else
				{
					statsWeight.color = normalWeight;
				}

				statsWeight.text = inventoryCarryingWeight + "/" + carryLimit;
			}
		}

		/// <summary>
		/// Each skill grid gets an empty list when its source is null or empty, which clears it.
		/// The tags grid is rebuilt only when the character has attributes, so otherwise it keeps
		/// its previous contents.
		/// </summary>
		void UpdateSkills()
		{
			if(!NetType.IsNullOrEmpty(character.LearnedSkills))
			{
				skillsFromAttributesGrid.UpdateGrid(character.LearnedSkills.value);
			}
			else
			{
				skillsFromAttributesGrid.UpdateGrid(new List<NetSkillData>());
			}

			if(!NetType.IsNullOrEmpty(character.EquipmentSkills))
			{
				skillsFromEquipmentGrid.UpdateGrid(character.EquipmentSkills.value);
			}
			else
			{
				skillsFromEquipmentGrid.UpdateGrid(new List<NetSkillData>());
			}

			if(!NetType.IsNullOrEmpty(character.EffectsSkills))
			{
				effectsFromAttributesGrid.UpdateGrid(character.EffectsSkills.value);
			}
			else
			{
				effectsFromAttributesGrid.UpdateGrid(new List<NetSkillData>());
			}

			if(!character.Attributes.IsNullOrEmpty())
			{
				List<Multitype<Tag, FInt>> attributesList = new List<Multitype<Tag, FInt>>();
				// Only tags flagged listed are shown, each paired with its final (modified) value.
				foreach(KeyValuePair<DBReference<Tag>, FInt> kvp in character.Attributes.Final)
				{
					Tag tag = kvp.Key.Get();
					if(tag.listed == true)
					{
						attributesList.Add(new Multitype<Tag, FInt>(tag, kvp.Value));
					}
				}
				tagsGrid.UpdateGrid(attributesList);
			}
		}

		void UpdateStory()
		{
			if(character.CustomInfo.IsNullOrEmpty())
			{
				characterBio.text = string.Empty;
			}
			else
			{
				characterBio.text = character.CustomInfo;
			}
		}

		/// <summary>
		/// Starts from GetCharacters (already sorted), applies the list filter, then the sort
		/// again, and draws the result. It then moves the grid's selection to the current
		/// character. Example: the character is at index 12, the page offset is 10 and the page
		/// size is 8, so row 2 is selected. If the character was filtered out, IndexOf gives -1,
		/// and the negative view index clears the selection.
		/// </summary>
		void UpdateCharacterList()
		{
			if(displayGroup != null)
			{
				List<ClientEntity> chara = GetCharacters();
				if(chara != null)
				{
					int selection = clCharactersListFilter.GetSelectionNR();
					ScriptInfo scriptInfo = filtersPackC.script[selection];
					chara = Globals.CallFunction(scriptInfo.script, new object[] { chara }) as List<ClientEntity>;
				}
				if(chara != null)
				{
					int selection = clCharactersListSort.GetSelectionNR();
					ScriptInfo scriptInfo = sortingPackC.script[selection];
					chara = Globals.CallFunction(scriptInfo.script, new object[] { chara }) as List<ClientEntity>;
				}

				// The full entity list is passed as row data so CharacterListItem can resolve the
				// socketed item ids.
				clCharactersGrid.UpdateGrid(chara, displayGroup.Entities);

				ClientEntityCharacter selection2 = clCharactersGrid.GetSelectedObject<ClientEntityCharacter>();
				if(selection2 != character)
				{
					int index = chara.IndexOf(character);
					int viewIndex = index - clCharactersGrid.GetPageIndexOffset();
					if(viewIndex >= 0 && viewIndex < clCharactersGrid.GetPageSize())
					{
						clCharactersGrid.Unselect();
						clCharactersGrid.SelectItem(viewIndex);
					}
					else
					{
						clCharactersGrid.Unselect();
					}
				}
			}
			else
			{
				clCharactersGrid.UpdateGrid(new List<ClientEntity>());
			}
		}

		/// <summary>
		/// Prev is enabled above index 0, and next is enabled below the last index. Example: with 3
		/// characters at index 2, next is disabled and the label reads "3/3".
		/// </summary>
		void UpdateSelectedCharacterIndexAndButtons()
		{
			List<ClientEntity> characters = GetCharacters();
			prevCharacter.interactable = selectedCharacterIndex > 0;
			nextCharacter.interactable = selectedCharacterIndex > -1 && selectedCharacterIndex < characters.Count - 1;
			if(selectedCharacterIndex == -1)
			{
				characterindexOf.text = "0/0";
			}
			else
			{
				characterindexOf.text = (selectedCharacterIndex + 1) + "/" + characters.Count;
			}
		}

		/// <summary>
		/// A selection that is not an entity keeps the current character, but the selection side is
		/// still redrawn.
		/// </summary>
		void OnCharacterSelected(object obj)
		{
			ClientEntity cSel = obj as ClientEntity;
			if(cSel != null)
			{
				character = cSel as ClientEntityCharacter;
			}
			UpdateSelectionSide();
		}

		/// <summary>
		/// The base class handles the click first. After that, buttons are matched by object name
		/// for close and the show-equipped toggle, and by reference for the others. The default
		/// branch returns false even when it acted.
		/// </summary>
		protected override bool ButtonClick(Selectable s)
		{
			if(base.ButtonClick(s))
			{
				return true;
			}
			switch(s.name)
			{
				case "ButtonClose":
					NavBar.Close();
					return true;
				case "ToggleShowEquipped":
					UpdateInventoryGrid();
					return true;
				default:
					if(s == nextCharacter || s == prevCharacter)
					{
						List<ClientEntity> characters = GetCharacters();
						if(s == nextCharacter)
						{
							// The index is clamped to the list ends, so next on the last character
							// and prev on the first keep the same character.
							selectedCharacterIndex = Mathf.Min(selectedCharacterIndex + 1, characters.Count - 1);
							character = characters[selectedCharacterIndex] as ClientEntityCharacter;
							UpdateSelectionSide();
						}
						else if(s == prevCharacter)
						{
							selectedCharacterIndex = Mathf.Max(selectedCharacterIndex - 1, 0);
							character = characters[selectedCharacterIndex] as ClientEntityCharacter;
							UpdateSelectionSide();
						}
					}
					if(s == recycle)
					{
						if(recycle.isOn)
						{
							CursorsLibrary.SetMode(CursorsLibrary.Mode.RecycleCursor);
						}
						else
						{
							CursorsLibrary.SetMode(CursorsLibrary.Mode.Default);
						}
					}
					else if(s == pdBtCharacterName)
					{
						// An empty or unchanged name is ignored. Otherwise the name is changed
						// locally at once, sent to the server, and the whole screen is redrawn.
						PopupRename.OpenPopup(character.GetName(), (object o) => {
							string newText = o as string;
							if(!string.IsNullOrEmpty(newText) && newText != character.GetName())
							{
								NOCSUpdateEntityInfo request = new NOCSUpdateEntityInfo();
								request.entityID = character.Id;
								request.nameChange = newText;
								character.CustomName = new NetString(newText);

								PhotonManager.SendToServer(request);

								UpdateScreen();
							}
						}, null, this);
					}
					else if(s == btGroupName)
					{
						// A group rename also updates the header text and, for a settlement, its
						// world map marker.
						PopupRename.OpenPopup(displayGroup.Get().Name, (o) => {
							string newName = o as string;
							if(!string.IsNullOrEmpty(newName) && newName != displayGroup.Get().Name)
							{
								NOCSUpdateEntityInfo request = new NOCSUpdateEntityInfo();
								request.entityID = displayGroup.GetID();
								request.nameChange = newName;
								displayGroup.Get().Name = new NetString(newName);

								PhotonManager.SendToServer(request);
								groupName.text = displayGroup.Get().Name;

								UpdateScreen();

								if(displayGroup.Get().Settlement)
								{
									WorldUIMarkerManager.Get().UpdateMarker(displayGroup.Get());
								}
							}
						}, null, this);
					}
				break;
			}

			return false;
		}

		/// <summary>
		/// The index comes from the sorted, unfiltered list. A character outside that list gives
		/// -1.
		/// </summary>
		void SelectCharacter(ClientEntityCharacter c)
		{
			List<ClientEntity> chara = GetCharacters();
			selectedCharacterIndex = chara.IndexOf(c);
			character = c;
			UpdateSelectionSide();
		}

		/// <summary>
		/// Stores the dragged item so CalculateCarry previews the weight with it. Dragging
		/// something that is not an item stores null, which clears the preview.
		/// </summary>
		private void DragEvent(object dataA, object dataB)
		{
			//Item dragged.
			Multitype<object, object> drag = dataA as Multitype<object, object>;
			if(drag == null)
			{
				return;
			}
			potentialyNewItem = drag.t0 as ClientEntityItem;
			UpdateWeight();
		}

		/// <summary>
		/// A drop onto nothing clears the preview. A drop onto a character is first checked against
		/// that character's carry limit, using the weight with the dragged item included. Example:
		/// limit 20, equipped items 15 and a non-overlapping dragged item of 6 give 21, so the drop
		/// is rejected with no request. Otherwise the item is equipped onto the target entity, or,
		/// failing that, unequipped from the source entity.
		/// </summary>
		void DropEvent(object dataA, object dataB)
		{
			Multitype<ClientEntity, object> drag = dataA as Multitype<ClientEntity, object>;
			Multitype<object, object> drop = dataB as Multitype<object, object>;

			Debug.Log("Dragged " + drag.t0.GetName() + " from " + drag.t1 + " to " + (drop != null ? drop.t1 : "NULL"));

			if(drop == null)
			{
				Debug.Log("Item dragged nowhere");
				potentialyNewItem = null;
				UpdateWeight();
				return;
			}

			//Check if drag to inventory or to paper doll. Check weigth and block new item.
			ClientEntityCharacter droppeTo = drop.t1 as ClientEntityCharacter;

			//Inventory item
			if(droppeTo != null)
			{
				var tmp = CalculateCarry(droppeTo);
				FInt weight, carryLimit;

				carryLimit = droppeTo.TotalCarryLimit();
				weight = tmp.t1;		

				if(carryLimit < weight)
				{
					potentialyNewItem = null;
					UpdateWeight();
					return;
				}
			}

			NOCSRequestChangeEquipment request = new NOCSRequestChangeEquipment();
			request.itemID = drag.t0.Id;
			if(drop.t1 is ClientEntity)
			{
				request.characterID = (drop.t1 as ClientEntity).Id;
				request.equip = true;
			}
			else if(drag.t1 is ClientEntity)
			{
				request.characterID = (drag.t1 as ClientEntity).Id;
				request.equip = false;
			}
			else
			{
				Debug.LogError("[ERROR]Missing character during equipment change!");
				return;
			}

			PhotonManager.SendToServer(request);

			// Tells PreClose to refresh group details before the screen closes.
			changesMade = true;

			potentialyNewItem = null;
			UpdateWeight();
		}

		/// <summary>
		/// Redraws only when the update is for the group this screen shows.
		/// </summary>
		private void GroupUpdate(object dataA, object clientGroup)
		{
			ClientGroupData updatedGroup = clientGroup as ClientGroupData;
			if(displayGroup != null && displayGroup.GetID() == updatedGroup.GetID())
			{
				UpdateScreen();
			}
		}

		/// <summary>
		/// Acts only in recycle mode and only on items. Resources and food are ignored. A stack of
		/// more than one opens a popup to choose the count, and a single item is recycled at once.
		/// </summary>
		private void ItemClick(object source, object data)
		{
			Multitype<GameObject, object, object> eventData = data as Multitype<GameObject, object, object>;
			if(eventData == null)
			{
				return;
			}
			if(recycle.isOn == true)
			{
				if(eventData.t1 is ClientEntityItem)
				{
					ClientEntityItem ce = eventData.t1 as ClientEntityItem;
					if(ce.IsResource() || ce.IsFood())
					{
						return;
					}
					int dismantledCount = ce.GetCount();
					if(dismantledCount > 1)
					{
						PopupRecycle.OpenPopup(this, displayGroup, ce, dismantledCount, RecycleConfirmed);
					}
					else
					{
						Recycle(displayGroup, ce, dismantledCount);
					}
				}
			}
		}

		/// <summary>
		/// The popup hands back the group, the item and the chosen count as one Multitype.
		/// </summary>
		void RecycleConfirmed(object obj)
		{
			var tmp = obj as Multitype<ClientGroupData, ClientEntityItem, int>;
			Recycle(tmp.t0, tmp.t1, tmp.t2);
		}

		/// <summary>
		/// Rolls both material percentages on the client and sends them with the request. It
		/// previews the yield as round(materialCount × percent / 100); for example, 8 of a material
		/// at 40% gives 3.2, shown as 3. A material whose description matches no resource stays
		/// null in the preview list.
		/// </summary>
		void Recycle(ClientGroupData group, ClientEntityItem ce, int dismantledCount)
		{
			NOCSRecycleRequest request = new NOCSRecycleRequest();
			request.count = dismantledCount;
			request.item = ce.Id;
			request.percentageOfRes1 = NOGameDifficultySettings.DismantleTest();
			request.percentageOfRes2 = NOGameDifficultySettings.DismantleTest();

			DescriptionInfo resInfo1 = DescriptionInfoUtils.GetDescriptionInfo(ce.Material1DescriptionInfoID, true);
			DescriptionInfo resInfo2 = DescriptionInfoUtils.GetDescriptionInfo(ce.Material2DescriptionInfoID, true);

			CountedResource result1 = null;
			CountedResource result2 = null;

			foreach(KeyValuePair<Resource, ItemResource> kvp in ItemBase.resourceToItem)
			{
				if(kvp.Key.descriptionInfo == resInfo1)
				{
					result1 = new CountedResource();
					result1.resourceName = kvp.Key;
					result1.resourceCount = Mathf.RoundToInt(ce.Material1Count * request.percentageOfRes1 * 0.01f);
				}
				if(kvp.Key.descriptionInfo == resInfo2)
				{
					result2 = new CountedResource();
					result2.resourceName = kvp.Key;
					result2.resourceCount = Mathf.RoundToInt(ce.Material2Count * request.percentageOfRes2 * 0.01f);
				}
			}

			RecycleOutcomePopup.Show(gameObject, p_recyclePopup, new List<CountedResource>() { result1, result2 });

			PhotonManager.SendToServer(request);

			// Clears any socket still holding the recycled item so the paperdoll does not keep
			// showing it before the server update arrives.
			if(ce.Owner > 0)
			{
				ClientEntity owner = displayGroup.Entities.Find(o => o.Id == ce.Owner);
                if (owner != null && owner is ClientEntityCharacter) {
				    ClientEntityCharacter character = owner as ClientEntityCharacter;
					if(character.ItemsInSockets != null && !character.ItemsInSockets.IsNullOrEmpty())
					{
						for(int d = 0; d < character.ItemsInSockets.value.Count; d++)
						{
							if(character.ItemsInSockets.value[d] == ce.Id)
							{
								character.ItemsInSockets.value[d] = 0;
							}
						}
					}
				}
			}

			// Recycling the whole stack removes the entity locally, and a partial recycle lowers
			// its count.
			if(ce.GetCount() == dismantledCount)
			{
				displayGroup.Entities.Remove(ce);
			}
			else
			{
				ce.Count -= dismantledCount;
			}

			UpdateScreen();

			changesMade = true;

			TopLayer.CloseTooltip(true, false);
		}
		/// <summary>
		/// Rollovers from the skill and tag grids pick a tooltip by their data type: skill, tag or
		/// subskill. An inventory item owned by the current character is shown on its own as
		/// equipped. Otherwise the item is compared against what the character wears in the item's
		/// first one or two slots, or shown plainly when no character is selected.
		/// </summary>
		void ItemRollOver(object source, object data)
		{
			if(source is GICRollOverOut)
			{
				GICRollOverOut rollover = source as GICRollOverOut;

				NetSkillData skill = rollover.instanceData as NetSkillData;
				if(skill != null)
				{
					TopLayer.ShowClientSkillInfo(skill, character, gameObject);
					return;
				}

				Multitype<Tag, FInt> tag = rollover.instanceData as Multitype<Tag, FInt>;
				if(tag != null)
				{
					TopLayer.ShowSimpleTooltip(tag.t0.descriptionInfo, gameObject);
					return;
				}

				Subskill effect = rollover.instanceData as Subskill;
				if(effect != null)
				{
					TopLayer.ShowSimpleTooltip(effect.descriptionInfo, gameObject);
					return;
				}

				Debug.LogWarning("Missing tooltip type ");
				return;
			}

			Multitype<GameObject, object, object> eventData = data as Multitype<GameObject, object, object>;
			if(eventData == null)
			{
				return;
			}
			else if(eventData.t1 is ClientEntityItem)
			{
				ClientEntityItem ei = eventData.t1 as ClientEntityItem;
				if(ei.Owner > 0 && character != null && character.Id == ei.Owner)
				{
					TopLayer.ShowItemCompare(null, eventData.t1 as ClientEntityItem, null, character, eventData.t0);
				}
				else
				{
					if(character == null)
					{
						TopLayer.ShowItemCompare(eventData.t1 as ClientEntityItem, null, null, character, eventData.t0);
					}
					else
					{
						ItemRecipe recipe = ei.GetRecipe() as DBDef.ItemRecipe;
						if(recipe.inventorySlot != null && recipe.inventorySlot.Length > 0)
						{
							ClientEntityItem item1;
							ClientEntityItem item2 = null;

							item1 = character.GetEquipmentAt(displayGroup, recipe.inventorySlot[0]);
							if(recipe.inventorySlot.Length > 1)
							{
								item2 = character.GetEquipmentAt(displayGroup, recipe.inventorySlot[1]);
							}
							TopLayer.ShowItemCompare(eventData.t1 as ClientEntityItem, item1, item2, character, eventData.t0);
						}
						else
						{
							TopLayer.ShowItemCompare(eventData.t1 as ClientEntityItem, null, null, character, eventData.t0);
						}
					}
				}
			}
		}

		/// <summary>
		/// Grid rollovers always close the tooltip. Other sources close it only when they carry
		/// item event data.
		/// </summary>
		void ItemRollOut(object source, object data)
		{
			if(source is GICRollOverOut)
			{
				TopLayer.CloseTooltip(true, false);
				return;
			}
			Multitype<GameObject, object, object> eventData = data as Multitype<GameObject, object, object>;
			if(eventData == null)
			{
				return;
			}
			TopLayer.CloseTooltip(true, false);
		}

		/// <summary>
		/// Computes a one-off weight preview for the given item, but only when no drag preview is
		/// active. The field is cleared again right after.
		/// </summary>
		private void UpdateWeightForItemTemp(ClientEntityItem item)
		{
			if(potentialyNewItem == null)
			{
				potentialyNewItem = item;
				UpdateWeight();
				potentialyNewItem = null;
			}
		}

		/// <summary>
		/// The colour follows the weight with the preview applied (t1) against the limit. When the
		/// dragged item has weight, the text shows "before(after)/limit". The character list is
		/// redrawn too so every row previews the drop.
		/// </summary>
		private void UpdateWeight()
		{
			FInt carryLimit = character.TotalCarryLimit();

			var result = CalculateCarry(character);

			FInt inventoryCarryingWeight = result.t0;
			FInt totalWeight = result.t1;
			FInt newItemWeight = result.t2;

			if(totalWeight > carryLimit)
			{
				statsWeight.color = overWeight;
			}
			else
			{
				statsWeight.color = normalWeight;
			}

			if(newItemWeight > 0)
			{
				statsWeight.text = inventoryCarryingWeight + "(" + totalWeight + ")" + "/" + carryLimit;
			}
			else
			{
				statsWeight.text = inventoryCarryingWeight + "/" + carryLimit;
			}

			//This is a bit lazy, but works.
			UpdateCharacterList();
		}

		/// <summary>
		/// Returns (t0, t1, t2). With no dragged item, t0 and t1 both equal the equipped weight and
		/// t2 is zero. With a dragged item that has slots, t0 is the weight of everything equipped,
		/// items in overlapping slots are dropped, and t2 is the dragged item's weight. Example:
		/// helmet 2 and armour 5 are equipped and a new armour weighing 4 is dragged, so t0 = 7, t1
		/// = 2 + 4 = 6 and t2 = 4.
		/// </summary>
		Multitype<FInt, FInt, FInt> CalculateCarry(ClientEntityCharacter character)
		{
			FInt inventoryCarryingWeight = FInt.ZERO;
			FInt weight = FInt.ZERO;
			FInt newItemWeight = FInt.ZERO;
			FInt weight1 = FInt.ZERO;
			
			// With no character, all three results are zero.
			if(character == null)
			{
					return new Multitype<FInt, FInt, FInt>() { t0 = inventoryCarryingWeight, t1 = weight, t2 = newItemWeight };
			}

			bool newItemAdded = false;

			List<ClientEntity> equipped = character.GetEquipment(displayGroup);

			//Equip/Unequip/move equipment on character:
			if(potentialyNewItem != null)
			{
				ItemRecipe itemRecipe = potentialyNewItem.GetRecipe<ItemRecipe>();
				if(itemRecipe != null && itemRecipe.inventorySlot != null)
				{
					var targetSlots = itemRecipe.inventorySlot;
					//Drop equipped items whose inventory slots overlap with the new item's slots:
					for(int i = 0; i < equipped.Count; i++)
					{
						ClientEntityItem item = equipped[i] as ClientEntityItem;
						inventoryCarryingWeight = inventoryCarryingWeight + item.Weight;
						ItemRecipe itemRecipe2 = item.GetRecipe<ItemRecipe>();
						// An equipped item always shares slots with itself. So dragging an
						// already-equipped item removes it here, and newItemAdded stops its weight
						// being added back, leaving t1 as the weight after unequipping.
						if(itemRecipe2.inventorySlot.Intersect(targetSlots).Any())
						{
							equipped.RemoveAt(i);
							i--;
						}
						//Add the weight of the item placed to the inventory if it's not already in there:
						if(item == potentialyNewItem)
						{
							newItemAdded = true;
						}
					}

					//Add the weight of new inventory item to the total regardless of if it's added to the inventory:
					newItemWeight = potentialyNewItem.Weight;
				}
			}

			foreach(ClientEntity ce in equipped)
			{
				weight1 += (ce as ClientEntityItem).Weight;
			}
			// With a dragged item present, t0 keeps the full total summed in the loop and is not
			// replaced by the reduced sum.
			if(potentialyNewItem == null)
			{
				inventoryCarryingWeight = weight1;
			}
			weight = weight1;
			if(!newItemAdded)
			{
				weight += newItemWeight;
			}
			return new Multitype<FInt, FInt, FInt>() { t0 = inventoryCarryingWeight, t1 = weight, t2 = newItemWeight };
		}

		/// <summary>
		/// Draws a skill cell by resolving its DB Skill and loading that skill's icon.
		/// </summary>
		private void SkillItem(GameObject item, object source, object data, int itemIndex = 0)
		{
			RawImage icon = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "Icon");
			NetSkillData skill = source as NetSkillData;
			Skill skillData = Globals.GetInstanceFromDB<Skill>(skill.dbRef);
			icon.texture = AssetManager.GetTexture(skillData);
		}

		/// <summary>
		/// Draws a tag cell with its icon and localised name. The value text is blank for tags that
		/// do not use a count.
		/// </summary>
		private void TagItem(GameObject item, object source, object data, int itemIndex = 0)
		{
			Multitype<Tag, FInt> attribute = source as Multitype<Tag, FInt>;

			RawImage icon = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "Icon");
			icon.texture = AssetManager.GetTexture(attribute.t0);

			TextMeshProUGUI nameText = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "TagName");
			nameText.text = Thea2.General.Localization.Get(attribute.t0.descriptionInfo.name, true);

			nameText = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "TagValue");
			if(attribute.t0.useCount == false)
			{
				nameText.text = string.Empty;
			}
			else
			{
				nameText.text = attribute.t1.ToString();
			}
		}
		/// <summary>
		/// Draws one character-list row: portraits, three health bars, equipment slots, rename
		/// button and carry weight.
		/// </summary>
		private void CharacterListItem(GameObject item, object source, object data, int index = 0)
		{
			ClientEntityCharacter c = source as ClientEntityCharacter;
			List<ClientEntity> allEntities = data as List<ClientEntity>;

			RawImage icon = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "CharacterIcon");
			RawImage classIcon = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "ClassIcon");

			GameObject statusDisplay = GameObjectUtils.FindByName(item, "HP");
			Image hp1 = GameObjectUtils.FindByNameGetComponent<Image>(statusDisplay, "Physical");
			Image hp2 = GameObjectUtils.FindByNameGetComponent<Image>(statusDisplay, "Mental");
			Image hp3 = GameObjectUtils.FindByNameGetComponent<Image>(statusDisplay, "Spiritual");

			TextMeshProUGUI charName2 = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "CharacterName");


			icon.texture = ImageLibrary.GetTexture(TextureAtlasses.CharacterIcon, c.GetGraphicName(), true);
			classIcon.texture = ImageLibrary.GetTexture(TextureAtlasses.Classes, c.GetDescriptionInfo().iconName, true);

			Button bt = GameObjectUtils.FindByNameGetComponent<Button>(item, "ButtonRenameCharacter");
			// Rows are redrawn repeatedly. Removing the old listeners first stops one click from
			// opening several rename popups.
			bt.onClick.RemoveAllListeners();
			bt.onClick.AddListener(() => {
				PopupRename.OpenPopup(c.GetName(), (object o) => {
					string newText = o as string;
					if(!string.IsNullOrEmpty(newText) && newText != c.GetName())
					{
						NOCSUpdateEntityInfo request = new NOCSUpdateEntityInfo();
						request.entityID = c.Id;
						request.nameChange = newText;
						c.CustomName = new NetString(newText);

						PhotonManager.SendToServer(request);

						UpdateScreen();
					}
				}, null, this);
			});

			int hpPhys = c.GetAttribute(TAG.HEALTH_PHYSICAL).ToInt();
			int maxHpPhys = c.GetAttribute(TAG.MAX_HEALTH_PHYSICAL).ToInt();
			int hpMenta = c.GetAttribute(TAG.HEALTH_MENTAL).ToInt();
			int maxHpMenta = c.GetAttribute(TAG.MAX_HEALTH_MENTAL).ToInt();
			int hpSpiri = c.GetAttribute(TAG.HEALTH_SPIRIT).ToInt();
			int maxHpSpiri = c.GetAttribute(TAG.MAX_HEALTH_SPIRIT).ToInt();

			// Each bar is the fraction of current to max health, clamped to 0–1, and is 0 when max
			// is 0.
			hp1.fillAmount = maxHpPhys == 0 ? 0 : Mathf.Clamp01(hpPhys / (float)maxHpPhys);
			hp2.fillAmount = maxHpMenta == 0 ? 0 : Mathf.Clamp01(hpMenta / (float)maxHpMenta);
			hp3.fillAmount = maxHpSpiri == 0 ? 0 : Mathf.Clamp01(hpSpiri / (float)maxHpSpiri);


			GameObject paperdoll = GameObjectUtils.FindByName(item, "EquipmentSlots");

			// Character Name text
			charName2.text = c.GetName();

			for(int i = 0; i < 7; ++i)
			{
				GameObject go = GameObjectUtils.FindByName(paperdoll, ((EInventorySlot)i).ToString());
				if(go != null)
				{
					DragDropItem itemLocation = go.GetComponent<DragDropItem>();
					itemLocation.manager = c;
					RawImage itemIcon = GameObjectUtils.FindByNameGetComponent<RawImage>(go, "Holder");
					// Uses the same socket rules as the paperdoll, but item ids are resolved
					// against the entity list passed in as row data.
					if(c.ItemsInSockets.value[i] > 0)
					{
						itemIcon.gameObject.SetActive(true);
						ClientEntity dbEntityItem = allEntities.Find(o => o.Id == c.ItemsInSockets.value[i]);
						itemIcon.texture = AssetManager.GetTexture(TextureAtlasses.Items, dbEntityItem.GetGraphicName());
						itemLocation.item = dbEntityItem;
					}
					else
					{
						itemIcon.texture = null;
						itemIcon.gameObject.SetActive(false);
						itemLocation.item = null;
					}

					EInventorySlot slot = (EInventorySlot)i;
					TAG blockingTag = TagUtils.inventorySlotToBlockTag[slot];
					FInt blocking = c.GetAttribute(Globals.GetInstanceFromDB<Tag>(blockingTag));

					var block = GameObjectUtils.FindByNameGetComponent<Image>(go, "Blocked");
					block.gameObject.SetActive(blocking != FInt.ZERO);
				}
			}

			// Weight
			TextMeshProUGUI weight = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "Weight2");
			FInt carryLimit = c.TotalCarryLimit();
			FInt weight1, weight2, weight3;

			var result = CalculateCarry(c);
			weight1 = result.t0;
			weight2 = result.t1;
			weight3 = result.t2;

			if(weight2 > carryLimit)
			{
				weight.color = overWeight;
			}
			else
			{
				weight.color = normalWeight;
			}

			// While an item is being dragged, the row shows "before(delta)/limit" with a "+" for
			// positive deltas. Example: t0 7 and t1 9 show "7(+2)/limit".
			if(weight3 > 0)
			{
				var deltaWeightDbg = weight2 - weight1;
				string richtext = deltaWeightDbg > 0 ? "+" : string.Empty;
				weight.text = weight1 + "(" + richtext + deltaWeightDbg + ")" + "/" + carryLimit;
			}
			else
			{
				weight.text = weight1 + "/" + carryLimit;
			}
		}
	}
}
