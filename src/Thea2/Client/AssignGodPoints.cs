/*
 * Runs the screen where the player picks a god and fills that god's trait slots with unlocked
 * trait cards before starting. OnStart restores the saved god and traits, fills the filter and
 * sort dropdowns, and subscribes to drag, drop and hover events. Drops, autofill, unlocks and god
 * switches all change the shared chosenTraits array, which lines up index for index with slots.
 * They then call UpdateGrids or UpdateScreen to redraw the card grids, the point total and the
 * state of the advance button. UpdateGrids writes traitPointsCost, which the ColorAnims coroutine
 * reads every frame to tint the cost bar.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using PrinoVio;
using DBDef;
using Thea2.Common;
using Thea2.General;
using TMPro;
using System;
using System.Linq;

namespace Thea2.Client
{
    public class AssignGodPoints : GameSMScreen
    {
        public GameObject bcgRoot;

        public GridItemManager characterCardsGrid;
        public GridItemManager bonusCardsGrid;
        public GridItemManager cardSlotsGrid;

        public TextMeshProUGUI godName;
        public TextMeshProUGUI godPoints;
        public DropDownFilters dropdownFilter;
        public DropDownFilters dropdownSort;

        public TextMeshProUGUI characterCount;
        public TextMeshProUGUI traitCost;
        public Image characterIcon;

        public Button btPrevGod;
        public Button btNextGod;

        public Button btBack;
        public Button btStart;
        public Button btAutofill;

        public Slider charactersBar;

        /// <summary>
        /// The god whose slots are shown. The next and previous buttons change it, and it is saved
        /// as the profile's preferred god.
        /// </summary>
        God selectedGod = null;
        /// <summary>
        /// Every trait that has a domain, with unlocked ones sorted before locked ones. UpdateGrids
        /// draws the two card grids from this list.
        /// </summary>
        List<DBDef.Trait> traits = null;
        List<DBDef.Trait> unlockedTraits = null;
        List<DBDef.God> gods = null;
        /// <summary>
        /// Holds the god's special Trait entries first, then its CardSlot entries. Entries of both
        /// types sit in one list, and each index matches the same index in chosenTraits.
        /// </summary>
        List<object> slots = null;

        ScriptPack filtersPack;
        ScriptPack sortingPack;

        /// <summary>
        /// The trait placed in each slot, or null for an empty slot. GetUnlocks rebuilds it
        /// whenever its length differs from slots.Count.
        /// </summary>
        DBDef.Trait[] chosenTraits = null;
        /// <summary>
        /// Written only by UpdateGrids. ColorAnims reads it every frame.
        /// </summary>
        int traitPointsCost = 0;

        public override void OnStart()
        {
            base.OnStart();

            string prefferedGodName = PlayerProfile.selectedProfile.GetPrefferedGod();
            selectedGod = Globals.GetInstanceFromDB<God>(prefferedGodName);

            // Saved traits are copied with nulls kept in place, so each trait stays at its slot
            // index. GetUnlocks later keeps this array only if its length matches the current
            // god's slot count.
            if (PlayerProfile.selectedProfile.prefferedTraits != null)
            {
                var selectedTraits = new List<Trait>();
                bool checkTraits = true;
                foreach (var trait in PlayerProfile.selectedProfile.prefferedTraits)
                {
                    if ((trait == null) || (trait.Get() == null))
                    {
                        selectedTraits.Add(null);
                    }
                    else
                    {
                        selectedTraits.Add(trait.Get());
                    }
                }

                if (checkTraits == true)
                {
                    chosenTraits = selectedTraits.ToArray();
                }
            }

            // Both trait grids draw cards with TraitCardItem and redraw everything through
            // UpdateGrids. The slot grid uses SlotCardItem.
            characterCardsGrid.CustomDynamicItem(TraitCardItem, UpdateGrids);
            bonusCardsGrid.CustomDynamicItem(TraitCardItem, UpdateGrids);
            cardSlotsGrid.CustomDynamicItem(SlotCardItem, null);

            filtersPack = DBHelpers.GetDBInstance<ScriptPack>(SCRIPT_PACK.TRAITS_FILTERS);
            List<string> options = new List<string>();
            foreach (ScriptInfo script in filtersPack.script)
            {
                options.Add(script.nameString);
            }
            dropdownFilter.SetOptions(options, true);
            // Both dropdowns start on option 0. UpdateGrids uses the selected index to look up the
            // filter or sort script in its pack.
            dropdownFilter.SelectOption(0, true);
            dropdownFilter.onChange += OnFiltersChanged;

            sortingPack = DBHelpers.GetDBInstance<ScriptPack>(SCRIPT_PACK.TRAITS_SORT);
            options = new List<string>();
            foreach (ScriptInfo script in sortingPack.script)
            {
                options.Add(script.nameString);
            }
            dropdownSort.SetOptions(options, true);
            dropdownSort.SelectOption(0, true);
            dropdownSort.onChange += OnFiltersChanged;

            // UpdateScreen runs before the god name and listeners are set, because it loads slots,
            // unlockedTraits and chosenTraits, which the handlers below rely on.
            UpdateScreen();

            List<PlayerProfileUnlocks> godLockList = PlayerProfile.selectedProfile.GetUnlocks().FindAll(o => o.dbID.StartsWith("GOD-"));
            // Switching gods only makes sense when the profile has unlocked at least one god
            // entry.
            btNextGod.interactable = godLockList.Count > 0;
            btPrevGod.interactable = godLockList.Count > 0;

            godName.text = Localization.Get(selectedGod.descriptionInfo.name, true, null);

            MHEventSystem.RegisterListener(EventNames.DragDropEvent, Drop, this);
            MHEventSystem.RegisterListener(EventNames.GridItemInteractiveEnter, RollOver, this);
            MHEventSystem.RegisterListener(EventNames.GridItemInteractiveExit, RollOut, this);

            StartCoroutine(ColorAnims());

            // Autofill walks the slots in order and puts a random unlocked trait of the matching
            // domain into each CardSlot. Special Trait slots are skipped and their cost is not
            // counted. For example, with 10 group points, slot 1 may draw a cost-4 trait. Slot 2
            // then only sees traits costing 1 to 6. If no paid trait fits, a zero-cost trait is
            // used, and if there is none the slot is cleared.
            btAutofill.onClick.AddListener(delegate () {

                if (unlockedTraits == null)
                {
                    Debug.LogError("Unlocked Traits not available");
                }

                if (chosenTraits == null)
                {
                    Debug.LogError("Chosen Traits array not ready");
                }

                if (slots == null)
                {
                    Debug.LogError("slots information not avaliable");
                }

                int groupPoints = NOGameDifficultySettings.GetInt("UI_GROUP_POINTS");

                int pointsForTraitsThatAreNotCounted = 0;

                // Keeps one trait from being placed in two slots during a single autofill.
                HashSet<Trait> usedOutTraits = new HashSet<Trait>();
                for (int i = 0; i < slots.Count; i++)
                {
                    int pointsLeft = groupPoints - pointsForTraitsThatAreNotCounted;

                    if (slots[i] is CardSlot)
                    {
                        CardSlot slot = slots[i] as CardSlot;

                        List<DBDef.Trait> drawedTraits = unlockedTraits.FindAll(o =>
                        {
                            return (o.useCost > 0) && (o.useCost <= pointsLeft) && o.domainType == slot.domain && (usedOutTraits.Contains(o) == false);
                        });

                        if (drawedTraits.Count == 0)
                        {
                            drawedTraits = unlockedTraits.FindAll(o =>
                            {
                                return (o.useCost == 0) && o.domainType == slot.domain && (usedOutTraits.Contains(o) == false);
                            });
                        }

                        if (drawedTraits.Count == 0)
                        {
                            chosenTraits[i] = null;
                        }
                        else
                        {
                            Trait trait = drawedTraits[0];
                            if (drawedTraits.Count > 1)
                            {
                                // UnityEngine.Random.Range with int bounds excludes the upper
                                // bound, so every index in the list can be picked.
                                trait = drawedTraits[UnityEngine.Random.Range(0, drawedTraits.Count)];
                            }
                            chosenTraits[i] = trait;
                            usedOutTraits.Add(trait);

                            pointsForTraitsThatAreNotCounted = pointsForTraitsThatAreNotCounted + trait.useCost;
                        }
                    }
                }

                UpdateGrids();
            });
		}

        public override void Activated()
		{
			base.Activated();

			// The god points tutorial opens on the top layer each time the screen is activated
			// until the profile marks it as seen.
			if (!PlayerProfile.TutorialState(PlayerProfile.TutorialScreens.tutorialGodPoints))
			{
				UIManager.Open<TutorialGodPoints>(UIManager.Layer.TopLayer, this);
			}
		}

		void RollOut(object sender, object e)
        {
            TopLayer.CloseTooltip(false, false);
        }

		/// <summary>
		/// Shows the trait tooltip for a hovered card. Trait grid items carry the Trait as their
		/// data. A slot item's index is looked up in the grid's common extra data instead, which is
		/// chosenTraits passed in by UpdateGrids. Empty slots hold null there.
		/// </summary>
		void RollOver(object sender, object e)
		{
			GridItemInteractiveRollOver mono = sender as GridItemInteractiveRollOver;
			GridItemManager manager = e as GridItemManager;

			if (mono != null)
			{
				GameObject go = mono.gameObject;

				object obj = manager.GetDataForGameObject(go);

				if (obj is Trait)
				{
					TopLayer.ShowGodTraitInfo(obj as Trait, go);
				}
				else
				{
					int index = manager.GetIndexGameObject(go);
					Trait[] array = manager.GetCommonExtraData() as Trait[];

					if ((array != null) && (array.Length > index) && index > -1)
					{
						TopLayer.ShowGodTraitInfo(array[index], go);
					}
				}
			}
		}

		/// <summary>
		/// UpdateBackgroud and UpdatePoints only need selectedGod and the profile. GetUnlocks must
		/// run before UpdateGrids, because it sets traits, slots and chosenTraits.
		/// </summary>
		void UpdateScreen()
        {
            UpdateBackgroud();
            UpdatePoints();
            GetUnlocks();
            UpdateGrids();
        }

        void OnFiltersChanged(object obj)
        {
            UpdateGrids();
        }

        protected override bool ButtonClick(Selectable s)
        {
            if (base.ButtonClick(s))
                return true;

            // Advance is handled after the base class declines the click. It only saves the chosen
            // traits, including null slots, as the profile's preferred traits.
            if (s == advance)
            {
                List<DBReference<DBDef.Trait>> saveTraits = new List<DBReference<DBDef.Trait>>();

                for (int i = 0; i < chosenTraits.Length; i++)
                {
                    saveTraits.Add(chosenTraits[i]);
                }

                PlayerProfile.selectedProfile.SetPrefferedTraits(saveTraits);

                return true;
            }
            else if (s == btNextGod)
            {
                List<PlayerProfileUnlocks> godList = PlayerProfile.selectedProfile.GetUnlocks().FindAll(o => o.dbID.StartsWith("GOD-"));
                int currentIndex = godList.FindIndex(o => o.dbID == selectedGod.dbName);
                // Wraps forward through the unlocked gods. With 3 gods and the current one at
                // index 2, this gives (2+1)%3 = 0. If the current god is not in the list,
                // FindIndex returns -1 and the result is 0.
                int newIndex = (currentIndex + 1) % godList.Count;
                selectedGod = godList[newIndex].Get<God>();
                PlayerProfile.selectedProfile.SetPrefferedGod(selectedGod.dbName);
                // Clearing chosenTraits makes GetUnlocks build a fresh array for the new god, with
                // its special traits prefilled.
                chosenTraits = null;
                godName.text = Localization.Get(selectedGod.descriptionInfo.name, true, null);
                UpdateScreen();
            }
            else if (s == btPrevGod)
            {
                List<PlayerProfileUnlocks> godList = PlayerProfile.selectedProfile.GetUnlocks().FindAll(o => o.dbID.StartsWith("GOD-"));
                int currentIndex = godList.FindIndex(o => o.dbID == selectedGod.dbName);
                // Adding the count keeps the value from going negative. With 3 gods and the
                // current one at index 0, this gives (3+0-1)%3 = 2.
                int newIndex = (godList.Count + currentIndex - 1) % godList.Count;
                selectedGod = godList[newIndex].Get<God>();
                PlayerProfile.selectedProfile.SetPrefferedGod(selectedGod.dbName);
                chosenTraits = null;
                godName.text = Localization.Get(selectedGod.descriptionInfo.name, true, null);
                UpdateScreen();
            }

            return false;
        }

        /// <summary>
        /// The sender carries the dragged item (t0) and its manager (t1). The drop target's manager
        /// is in data.t1, and for a slot that is the Multitype&lt;CardSlot, int&gt; set in
        /// SlotCardItem. Locked traits and empty items return early, because UpdateGrids sets
        /// drag.item to null on locked cards.
        /// </summary>
        void Drop(object sender, object data)
        {
            Multitype<object, object> value = sender as Multitype<object, object>;
            Multitype<object, object> drop = data as Multitype<object, object>;

            if (value == null)
            {
                return;
            }

            DBDef.Trait trait = value.t0 as DBDef.Trait;

            if (trait == null)
            {
                return;
            }

            if (unlockedTraits.Contains(trait) == false)
            {
                return;
            }

            // This is the card we currently have
            GridItemManager manager = value.t1 as GridItemManager;

            if (drop != null && (drop.t1 is Multitype<CardSlot, int>))
            {
                // This is the card we are trying to change
                Multitype<CardSlot, int> slotInfo = drop.t1 as Multitype<CardSlot, int>;
                // A special slot is built with source as CardSlot, which gives a null t0 for a
                // Trait entry, so drops onto special slots change nothing.
                if (slotInfo.t0 == null)
                {

                }
                else
                {
                    CardSlot target = slotInfo.t0;

                    // A trait can only go into a slot of its own domain. After placing it, any
                    // copy in another slot is cleared, so each trait occupies at most one slot.
                    if (target.domain == trait.domainType)
                    {
                        chosenTraits[slotInfo.t1] = trait;

                        for (int i = 0; i < chosenTraits.Length; i++)
                        {
                            if (chosenTraits[i] == trait)
                            {
                                if (i != slotInfo.t1)
                                {
                                    chosenTraits[i] = null;
                                }
                            }
                        }
                        UpdateGrids();
                    }
                }
            }
            else
            {
                // Not dropped on a slot (Unmount the card)
                for (int i = 0; i < chosenTraits.Length; i++)
                {
                    // Dropping anywhere other than a slot removes the trait from whichever slot
                    // held it.
                    if (chosenTraits[i] == trait)
                    {
                        chosenTraits[i] = null;
                        UpdateGrids();
                    }
                }
            }
        }

        void UpdatePoints()
        {
            godPoints.text = Localization.Get("UI_GOD_POINTS", true, null) + PlayerProfile.selectedProfile.godPoints;
        }

        /// <summary>
        /// Rebuilds the gods list, the unlocked traits, the full trait list and the god's slot
        /// layout from the profile's unlock entries, using their id prefixes. Entries whose lookup
        /// returns null are skipped.
        /// </summary>
        void GetUnlocks()
        {
            var godLockList = PlayerProfile.selectedProfile.GetUnlocks().FindAll(o => o.dbID.StartsWith("GOD-"));
            var cardLockList = PlayerProfile.selectedProfile.GetUnlocks().FindAll(o => o.dbID.StartsWith("TRAIT_CARD-"));

            gods = new List<God>();
            traits = new List<DBDef.Trait>();
            unlockedTraits = new List<DBDef.Trait>();

            foreach (var god in godLockList)
            {
                var tmp = god.Get<God>();
                if (tmp != null)
                {
                    gods.Add(tmp);
                }
            }

            foreach (var trait in cardLockList)
            {
                var tmp = trait.Get<Trait>();
                if (tmp != null)
                {
                    unlockedTraits.Add(tmp);
                }
            }

            traits = Globals.GetTypeFromDB<Trait>().FindAll(o => o.domainType != null);
            // The comparer only separates unlocked from locked traits. List.Sort is unstable, so
            // the order within each group is not guaranteed to be kept.
            traits.Sort((a, b) =>
            {
                var containsA = unlockedTraits.Contains(a);
                var containsB = unlockedTraits.Contains(b);
                if (containsA == containsB)
                {
                    return 0;
                }
                else
                {
                    if (containsA == true)
                    {
                        return -1;
                    }

                    return 1;
                }
            });

            slots = new List<object>();
            // Slots.Contains skips repeated entries. Special traits are added before card slots,
            // so they take the lowest indices.
            if (selectedGod.specialSlot != null)
            {
                foreach (Trait special in selectedGod.specialSlot)
                {
                    if (slots.Contains(special) == false)
                    {
                        slots.Add(special);
                    }
                }
            }

            if (selectedGod.cardSlot != null)
            {
                foreach (CardSlot card in selectedGod.cardSlot)
                {
                    if (slots.Contains(card) == false)
                    {
                        slots.Add(card);
                    }
                }
            }
                        
            // The array is rebuilt when it is missing or sized for a different god. Special traits
            // are written to the first indices, which match where they sit in slots.
            if ((chosenTraits == null) || (slots.Count != chosenTraits.Length))
            {
                chosenTraits = new DBDef.Trait[slots.Count];
                

                if (selectedGod.specialSlot != null)
                {
                    for (int i = 0; i < selectedGod.specialSlot.Length; i++)
                    {
                        Trait value = selectedGod.specialSlot[i];
                        chosenTraits[i] = value;
                    }
                }
            }
        }

        /// <summary>
        /// Draws one trait card. The icon comes from the trait's domain when it has one. The badge
        /// flags show whether the trait adds a subrace, an item or a follower skill, and the cost
        /// badge is hidden at zero cost. Locked traits also get an overlay with an unlock button.
        /// </summary>
        void TraitCardItem(GameObject item, object source, object data, int index)
        {
            GodCardListItem card = item.GetComponent<GodCardListItem>();

            Trait trait = source as Trait;

			if (trait.domainType != null)
			{
                card.domainIcon.texture = AssetManager.GetTexture(trait.domainType.descriptionInfo);
            }
            else
			{
                card.domainIcon.texture = AssetManager.GetTexture(trait.descriptionInfo);
            }

            card.perkDescription.text = Localization.Get(trait.descriptionInfo.name, true, null);
            card.characterIcon.SetActive(trait.addSubrace != null);
            card.itemIcon.SetActive(trait.addItemCargo != null);
            card.boostIcon.SetActive(trait.skillForAllFollowers != null);

            int groupPoints = NOGameDifficultySettings.GetInt("UI_GROUP_POINTS");

            if (trait.useCost != 0)
            {
                card.costGO.SetActive(true);
                card.traitCost.text = trait.useCost.ToString();
            }
            else
			{
                card.costGO.SetActive(false);
            }

			if (card.locked != null)
            {
                bool isUnlocked = unlockedTraits.Contains(trait);
                card.locked.SetActive(isUnlocked == false);

                if (isUnlocked == false)
                {
                    card.perkDescriptionLocked.text = Localization.Get(trait.descriptionInfo.name, true, null);
                    card.unlockCost.text = Localization.Get("UI_UNLOCK", true, null) + " (" + trait.unlockCost + ")";

                    // Grid items are reused for different traits, so old handlers are removed
                    // before a new unlock handler is bound.
                    card.btUnlock.onClick.RemoveAllListeners();

                    // A locked trait with unlock cost 0 gets no handler, so its button does
                    // nothing.
                    if (trait.unlockCost > 0)
					{
                        card.btUnlock.onClick.AddListener(delegate ()
                            {
                                PlayerProfile.selectedProfile.Unlock(trait);
                                PlayerProfile.selectedProfile.godPoints -= trait.unlockCost;

                                UpdateScreen();
                            }
                        );
                    }

                    // Enable unlock button if we have enough god points
                    card.btUnlock.interactable = (PlayerProfile.selectedProfile.godPoints >= trait.unlockCost);
                }
            }
        }

        /// <summary>
        /// Draws one slot from slots[index] and chosenTraits[index]. A filled slot reuses
        /// TraitCardItem to draw the card face inside it. The drag manager stores the slot and its
        /// index, which Drop reads back to decide where a card lands.
        /// </summary>
        void SlotCardItem(GameObject item, object source, object data, int index)
        {
            var slot = item.GetComponent<CardSlotListItem>();

            if (chosenTraits == null || chosenTraits.Length <= index)
            {
                Debug.LogError("[ERROR]traits not rebuild by this point, contact Robin");
                return;
            }

            if (source is CardSlot)
            {
                CardSlot cardSlot = source as CardSlot;

                slot.domainIcon.texture = AssetManager.GetTexture(cardSlot.domain.descriptionInfo);
            }

            DBDef.Trait trait = chosenTraits[index];

            if (trait != null)
            {
                slot.traitCard.SetActive(true);
                TraitCardItem(slot.traitCard, trait, null, 0);
            }
            else if (trait == null)
            {
                slot.traitCard.SetActive(false);
            }

            var drag = item.GetComponentInChildren<DragDropItem>();

            if (drag != null)
            {
                drag.manager = new Multitype<CardSlot, int>(source as CardSlot, index);
                drag.item = trait;
            }

            // Slot 0 is shown with the deity trait background, and its card cannot be dragged.
            if (index == 0)
            {
                drag.enabled = false;
                GameObjectUtils.FindByName(item, "BgDeityTrait").SetActive(true);
            }
            else
            {
                drag.enabled = true;
                GameObjectUtils.FindByName(item, "BgDeityTrait").SetActive(false);
            }
        }

        /// <summary>
        /// Moving the god's background to the last sibling makes Unity UI draw it above the other
        /// backgrounds under bcgRoot.
        /// </summary>
        void UpdateBackgroud()
        {
            GameObject gameobj = GameObjectUtils.FindByName(bcgRoot, selectedGod.descriptionInfo.iconName);

            if (gameobj == null)
            {
                Debug.LogError("[ERROR]Missing god background called " + selectedGod.descriptionInfo.iconName);
                return;
            }

            gameobj.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Unplaced traits go to characterCardsGrid when they add at least one subrace, and to
        /// bonusCardsGrid otherwise. When chosenTraits is null or empty, every trait counts as
        /// placed, so both lists come out empty. Each list is then passed through the selected
        /// filter script and then the selected sort script.
        /// </summary>
        void UpdateGrids()
        {
            List<DBDef.Trait> positive = new List<DBDef.Trait>();
            List<DBDef.Trait> negative = new List<DBDef.Trait>();

            foreach (DBDef.Trait trait in traits)
            {
                bool selected = true;
                if (chosenTraits != null && chosenTraits.Length > 0)
                {
                    selected = Array.Find(chosenTraits, o => o == trait) != null;
                }

                if (selected == false)
                {
                    if (trait.addSubrace != null && trait.addSubrace.Length > 0)
                    {
                        positive.Add(trait);
                    }
                    else
                    {
                        negative.Add(trait);
                    }
                }
            }

            int index = dropdownFilter.GetSelectionNR();
            ScriptInfo script = filtersPack.script[index];
            positive = Globals.CallFunction(script.script, positive) as List<DBDef.Trait>;
            negative = Globals.CallFunction(script.script, negative) as List<DBDef.Trait>;

            index = dropdownSort.GetSelectionNR();
            script = sortingPack.script[index];
            positive = Globals.CallFunction(script.script, positive) as List<DBDef.Trait>;
            negative = Globals.CallFunction(script.script, negative) as List<DBDef.Trait>;

            characterCardsGrid.UpdateGrid(positive, unlockedTraits);
            bonusCardsGrid.UpdateGrid(negative, unlockedTraits);
            cardSlotsGrid.UpdateGrid(slots, chosenTraits);

			// Locked cards in the character grid lose their drag item, so dragging one reaches
			// Drop with a null trait and is ignored.
			foreach (Transform child in characterCardsGrid.transform)
			{
                GameObject gameObject = child.gameObject;
                DragDropItem drag = gameObject.GetComponent<DragDropItem>();

				if (drag != null)
				{
                    Trait trait = drag.item as Trait;

                    if (trait == null || unlockedTraits.Contains(trait) == false)
					{
                        drag.item = null;
                    }
                }
            }

            // UPDATE TRAITS VALUES
            int num = 0;
            traitPointsCost = 0;

            List<Subrace> charactersAvailable = new List<Subrace>();

            // Only placed traits that add subraces count toward the cost and the character total.
            // For example, placed traits costing 3 and 4 with 10 group points show "7 / 10" and
            // set the bar to 0.7.
            foreach (Trait trait in chosenTraits)
            {
                if (trait != null)
                {
                    if (trait.addSubrace != null)
                    {
                        foreach (Subrace subrace in trait.addSubrace)
                        {
                            charactersAvailable.Add(subrace);
                        }

                        num++;
                        traitPointsCost += trait.useCost;
                    }
                }
            }

            int groupPoints = NOGameDifficultySettings.GetInt("UI_GROUP_POINTS");

            if (charactersAvailable.Count >= 1)
            {
                characterIcon.color = Color.white;
            }
			else
			{
                characterIcon.color = Color.red;
            }

            characterCount.text = "x" + charactersAvailable.Count.ToString();

            if (traitPointsCost <= groupPoints)
            {
                traitCost.color = Color.white;
            }
			else
			{
                traitCost.color = Color.red;
            }

            traitCost.text = traitPointsCost.ToString() + " / " + groupPoints;

            charactersBar.value = (float)traitPointsCost / (float)groupPoints;

            // Advance is enabled only when the placed traits give at least one character and their
            // cost fits within the group points.
            advance.interactable = ((charactersAvailable.Count >= 1) && (traitPointsCost <= groupPoints));
        }

        /// <summary>
        /// Runs forever while the screen lives. Progress climbs from 0 to 1, then jumps to -1, so
        /// its absolute value swings 1 to 0 to 1 about every three seconds. That value blends the
        /// bar, cost and character images between white and a color set by how much of the budget
        /// is used.
        /// </summary>
        IEnumerator ColorAnims()
		{
            int groupPoints = NOGameDifficultySettings.GetInt("UI_GROUP_POINTS");

            float progress = 0;

            Image fill = charactersBar.gameObject.FindByNameGetComponent<Image>("Fill");
            Image cardCost = this.gameObject.FindByNameGetComponent<Image>("Cost");
            Image characters = this.gameObject.FindByNameGetComponent<Image>("Characters");

            while (true)
            {
                progress = progress + (Time.deltaTime / 1.5f);
                if (progress >= 1)
                    progress = progress - 2;

                float val = Mathf.Abs(progress);

                // Lets lerp between these two colors
                Color targetColor = Color.white;

                float usedShare = (float)traitPointsCost / (float)groupPoints;

                // At a share of 0.2 the target is (0.7, 0.2, 0.1). At a share of 0.6 it is (0.6,
                // 0.6, 0.5), since the blue is Clamp01((0.6 - 0.35) * 2) = 0.5.
                if (usedShare < 0.45)
                {
                    targetColor = new Color(0.9f - usedShare, usedShare, 0.1f);
				}
				else
				{
                    targetColor = new Color(usedShare, usedShare, Mathf.Clamp01((usedShare - 0.35f) * 2));
                }

                Color finalColor = Color.Lerp(Color.white, targetColor, val);

                fill.color = finalColor;
                cardCost.color = finalColor;
                characters.color = finalColor;

                yield return null;
            }
        }
    }

    /// <summary>
    /// Holds three text labels for hand, deck and grave. No member of AssignGodPoints refers to it.
    /// </summary>
    public class CardPlayerInfo
    {
        public TextMeshProUGUI hand;
        public TextMeshProUGUI deck;
        public TextMeshProUGUI grave;
    }

}
