/*
 * Lets the player pick a god, view its slot summary and spend god points from the selected profile
 * to unlock it. PreStart loads the profile's preferred god into selected and registers SlotItem as
 * the slot grid renderer. OnStart wires the unlock and difficulty buttons, and PostStart switches
 * on the preferred god's toggle and refreshes the view. Turning a toggle on reaches GodSelected
 * through ButtonClick, which fills the texts, tallies the slots and calls UpdateButtonsAndGraphic.
 * The `selected` field and the `animators` cache are the state these methods share.
 */
using UnityEngine;
using UnityEngine.UI;

using System;
using System.Collections;
using System.Collections.Generic;

using TMPro;
using PrinoVio;
using Thea2.Common;
using Thea2.General;

using DBDef;

namespace Thea2.Client
{
	public class SelectGod : GameSMScreen {
		
		public TextMeshProUGUI godName;
		public TextMeshProUGUI godDescription;
		public TextMeshProUGUI godPoints;
        public Button btBack;
        public Button btNext;
        public Button btUnlock;
        public Button btDifficulty;

        public GridItemManager domainsGrid;
        public GridItemManager slotsGrid;

        /// <summary>
        /// God currently shown. GodSelected replaces it, and ButtonNext writes its dbName back as
        /// the profile's preferred god.
        /// </summary>
        God selected = null;
		/// <summary>
		/// One Animator per god, found under the "GodArt" object by the god's dbName and filled the
		/// first time UpdateButtonsAndGraphic meets that god.
		/// </summary>
		Dictionary<God,Animator> animators = new Dictionary<God, Animator>();

		public override System.Collections.IEnumerator PreStart() {
			yield return base.PreStart ();
			var selectedName = PlayerProfile.selectedProfile.GetPrefferedGod ();
            selected = Globals.GetInstanceFromDB<God> (selectedName);

			// SlotItem renders each slot row; the counts list that GodSelected passes to
			// UpdateGrid reaches it as its data argument.
			slotsGrid.CustomDynamicItem (SlotItem);
        }

        public override void OnStart() {
			base.OnStart ();

            btUnlock.onClick.AddListener(() => {
                // The cost is subtracted before IncreaseNextGodCost raises it, so the player pays
                // the current price rather than the next one.
                if (PlayerProfile.selectedProfile.godPoints >= PlayerProfile.selectedProfile.GetNextGodCost()) {
                    PlayerProfile.selectedProfile.godPoints -= PlayerProfile.selectedProfile.GetNextGodCost();

                    PlayerProfile.selectedProfile.Unlock(selected);
                    PlayerProfile.selectedProfile.IncreaseNextGodCost();
                    PlayerProfile.Save();

                    // Refreshes the lock overlays, the unlock button and the points label so they
                    // show the spent points and the new unlock.
                    UpdateButtonsAndGraphic();
                    UpdateGodPoints();
                }
            });

            // The connection mode comes from the global FSM enum, and the difficulty button is
            // shown only in single player.
            HutongGames.PlayMaker.FsmEnum featureA = GameFSM.GetGlobals().FindFsmEnum("ConnectionMode");
            PhotonManager.ConnectionMode connectionMode = (PhotonManager.ConnectionMode)featureA.Value;
            btDifficulty.gameObject.SetActive(connectionMode == PhotonManager.ConnectionMode.SinglePlayer);
            btDifficulty.onClick.AddListener(() =>
            {
                GameFSM.SendEvent("DifficultySettings");
            });

            // The label reads the UI_DIFFICULTY text followed by the current score multiplier as a
            // percent; a multiplier of 120 gives "<text> 120%".
            TextMeshProUGUI difficultyLbl = btDifficulty.gameObject.GetComponentInChildren<TextMeshProUGUI>(true);
            int curent = NOGameDifficultySettings.GetCurentScoreMultiplier();
            difficultyLbl.text = Localization.Get("UI_DIFFICULTY") +" "+ curent +"%";
        }
		
		public override System.Collections.IEnumerator PostStart () {
			yield return base.PostStart ();
            var preferredGod = PlayerProfile.selectedProfile.GetPrefferedGod ();
            // Selectables are keyed by god name, so the toggle whose key matches the preferred god
            // is switched on.
            foreach (var item in GetSelectables()) {
                if (item.Key == preferredGod) {
                    (item.Value as Toggle).isOn = true;
                }
            }
			UpdateButtonsAndGraphic ();
            UpdateGodPoints();
        }

        public void UpdateButtonsAndGraphic() {
            // Only unlock records with a dbID starting "GOD-" count here; a god is locked when
            // none of them has a dbID equal to its selectable key.
            var unlocks = PlayerProfile.selectedProfile.GetUnlocks().FindAll(o => o.dbID.StartsWith("GOD-"));
            var curentGod = selected.dbName;
            GameObject godGraphics = GameObjectUtils.FindByName(this.gameObject, "GodArt");           

            foreach (var item in GetSelectables()) {
                // Non-toggle selectables, such as the buttons, are skipped.
                if (!(item.Value is Toggle)) continue;

                Toggle godToggle = (item.Value as Toggle);
                var god = item.Key;

                Image locked = GameObjectUtils.FindByNameGetComponent<Image>(item.Value.gameObject, "Locked");
                bool isLocked = unlocks.Find(o => o.dbID == god) == null;
                locked.gameObject.SetActive(isLocked);

                God godDb = Globals.GetInstanceFromDB<God>(god);

                if (!animators.ContainsKey(godDb)) {
                    animators[godDb] = GameObjectUtils.FindByNameGetComponent<Animator>(godGraphics, godDb.dbName);
				}

                // Because && binds tighter than ||, this reads (no current name and no selection)
                // or (this god is the current one). Only that branch drives the unlock and next
                // buttons.
                if (string.IsNullOrEmpty(curentGod) && selected == null || god == curentGod) {
                    // These two gods never show the unlock button, even while locked.
                    var hardcodedUnlock = 
                       godDb == (God)GOD.TRIGLAV 
                    || godDb == (God)GOD.NYIA;
                       
                    var canUnlock = PlayerProfile.selectedProfile.GetNextGodCost() <= PlayerProfile.selectedProfile.godPoints;

                    // The unlock button stays visible when the player cannot afford it but is not
                    // clickable; Next appears only for an unlocked god.
                    btUnlock.interactable = isLocked && !hardcodedUnlock && canUnlock;
                    btUnlock.gameObject.SetActive(isLocked && !hardcodedUnlock);
                    btNext.gameObject.SetActive(!isLocked);

                   
                    var uiunlock = Localization.Get("UI_UNLOCK");
                    // The price is appended only when an unlock is possible, so a cost of 3 gives
                    // "<UI_UNLOCK text> (3)".
                    if (isLocked && !hardcodedUnlock) {
                        uiunlock = uiunlock + " (" + PlayerProfile.selectedProfile.GetNextGodCost() + ")";
                    }
                    btUnlock.gameObject.GetComponentInChildren<TextMeshProUGUI>(true).text = uiunlock;
                    animators[godDb].SetBool("Locked", isLocked);
                    // Only the current god's art gets Show true. Every other god gets Show false
                    // in the else branch, so one god is displayed at a time.
                    animators[godDb].SetBool("Show", true);
                } else {
                    animators[godDb].SetBool("Locked", isLocked);
                    animators[godDb].SetBool("Show", false);
                }
            }
		}
        public void UpdateGodPoints() {
            godPoints.text = Localization.Get("UI_GOD_POINTS") +" "+ PlayerProfile.selectedProfile.godPoints;
        }

		public override void UpdateState() {
			base.UpdateState ();
            // testing
            if (Input.GetKeyDown(KeyCode.H)) {
                foreach (var item in GetSelectables()) {
                    if (!(item.Value is Toggle)) continue;

                    Toggle godToggle = (item.Value as Toggle);
                    // The toggle key is upper-cased before it is compared with selected.dbName,
                    // and the matching toggle is clicked from script.
                    var god = item.Key.ToUpper();
                    if (god == selected.dbName) {
                        UIManager.ClickFromScript(godToggle);
                    }
                }
            }

		}

		public God GetSelected (){
			return selected;
		}

		/// <summary>
		/// Fills the name and description, then groups the god's slots by their DescriptionInfo so
		/// the grid shows each kind once with its count.
		/// </summary>
		void GodSelected (God god) {
			godName.text = Localization.Get (god.descriptionInfo.name);
			godDescription.text = Localization.Get (god.descriptionInfo.description);

			selected = god;

			// Parallel lists: counts[i] is the number of slots sharing slots[i]. Two special slots
			// with info A plus one card slot from domain D give slots [A, D] and counts [2, 1].
			var slots = new List<DescriptionInfo> ();
            var counts = new List<int>();

            if (selected.specialSlot != null) {
                foreach (var t in selected.specialSlot) {
                    int indx = slots.IndexOf(t.descriptionInfo);
                    if (indx > -1) {
                        counts[indx] += 1;
                    } else {
                        slots.Add(t.descriptionInfo);
                        counts.Add(1);
                    }
                }
            } 
            
            // Card slots are grouped by their domain's DescriptionInfo, so cards from the same
            // domain merge into one row, and so does a special slot that shares that info.
            if (selected.cardSlot != null) {
                foreach (var t in selected.cardSlot) {
                    int indx = slots.IndexOf(t.domain.descriptionInfo);
                    if (indx > -1) {
                        counts[indx] += 1;
                    } else {
                        slots.Add(t.domain.descriptionInfo);
                        counts.Add(1);
                    }
                }
            }

			slotsGrid.UpdateGrid (slots, counts);
            UpdateButtonsAndGraphic();
        }

		/// <summary>
		/// The base result is kept unless ButtonNext overrides it to true.
		/// </summary>
		protected override bool ButtonClick (Selectable s) {
			bool handled = base.ButtonClick(s);

			switch (s.name) {
			case "ButtonNext":
				handled = true;
				if (selected == null) {
					Debug.LogError ("[ERROR]No god selected!");
				} else {
					PlayerProfile.selectedProfile.SetPrefferedGod (selected.dbName);
				}
				break;
			default:
                // Only a toggle being turned on selects a god; a toggle turning off is ignored.
                // The toggle's name must equal a God dbName.
                if (s is UnityEngine.UI.Toggle && ((s as Toggle).isOn)) {
                    God newSelected = Globals.GetTypeFromDB<God>().Find((o) => o.dbName == s.name);
                    if (newSelected == null) {
                        Debug.LogError("[ERROR]no god with description icon called " + s.name);
                    } else {
                        GodSelected(newSelected);
                    }
                }
                    break;
			}

			return handled;
		}

        /// <summary>
        /// Fills a row from a Tag source with its texture and localized name.
        /// </summary>
        void DomainItem (GameObject item, object source, object data, int itemIndex = 0) {

			var tag = source as Tag;
			DomainSlotListItem listItem = item.GetComponent<DomainSlotListItem> ();
			listItem.icon.texture = AssetManager.GetTexture (tag);
			listItem.label.text = Localization.Get (tag.descriptionInfo.name);
		}

		/// <summary>
		/// The data argument is the counts list, and itemIndex picks this row's count; a count of 2
		/// gives "2x &lt;localized name&gt;". The tooltip is added only if the item lacks one, and
		/// it gets the unlocalized name, description and icon keys.
		/// </summary>
		void SlotItem (GameObject item, object source, object data, int itemIndex = 0) {
			var tag = source as DescriptionInfo;
            List<int> count = data as List<int>;

            DomainSlotListItem listItem = item.GetComponent<DomainSlotListItem> ();
			listItem.icon.texture = AssetManager.GetTexture (tag);
			listItem.label.text = count[itemIndex] + "x " + Localization.Get (tag.name);

            var tooltip = GameObjectUtils.GetOrAddComponent<RolloverSimpleTooltip>(item);
            tooltip.title = tag.name;
            tooltip.description = tag.description;
            tooltip.imageName = tag.iconName;
        }
	}
}
