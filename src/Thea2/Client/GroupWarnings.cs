/*
 * Builds the list of resource and condition warnings for a client group, and lets a chosen warning
 * take the player to that group. GetWarnings checks one group and appends one GroupWarnings per
 * problem it finds to the caller's list. Each entry keeps only the group's ID and its WarningType.
 * ActivateFromWarning later turns the ID back into the group, centres the camera on it, selects it
 * and opens the inventory.
 */
using UnityEngine;
using System.Collections.Generic;
using Thea2.Common;

namespace Thea2.Client {
    public class GroupWarnings {

        public enum WarningType {
            LowFood,
            NoFood,
            LowFuel,
            NoFuel,
            CharEncumbered,
            GroupEncumbered,
            LowHealth,
            LowSanity,
            LowSpirit,
            LowMorale,
        }

        /// <summary>
        /// Turned back into the group on demand by GetGroup; IDs of zero or below give null.
        /// </summary>
        public int groupID;
        public WarningType warning;

        public GroupWarnings(ClientGroupData cg, WarningType warning) {
            this.groupID = cg.GetID();
            this.warning = warning;
        }


        public ClientGroupData GetGroup() {
            if (groupID > 0) {
                return ClientGroupData.GetFor(groupID);
            }
            return null;
        }

        /// <summary>
        /// Does nothing when GetGroup returns null; otherwise it centres the camera, then selects
        /// the group, then opens the inventory.
        /// </summary>
        public void ActivateFromWarning() {
            ClientGroupData cg = GetGroup();
            if (cg != null) {
                CameraControler.CenterAt(cg.GetPos());
                GroupSelectionManager.Get().Select(cg, true);
                NavBar.OpenWithChild<Inventory>();
            }
        }

        /// <summary>
        /// Appends to targetList without clearing it, so one list can gather warnings for several
        /// groups; a null group adds nothing. GetWarnings never adds a LowMorale entry.
        /// </summary>
        public static void GetWarnings(ClientGroupData cg, List<GroupWarnings> targetList) {

            if (cg == null) { return; }

            int charCount = cg.GetCharacterCount();

            // Settlements skip the whole-group weight check but still get the per-character check
            // below.
            if (!cg.Get().Settlement && cg.TotalWeight() > cg.TotalCarryLimit()) {
                targetList.Add(new GroupWarnings(cg, WarningType.GroupEncumbered));
            }

            if (cg.CharactersOverweight()) {
                targetList.Add(new GroupWarnings(cg, WarningType.CharEncumbered));
            }

            if (cg.CharactersHealthInDanger()) {
                targetList.Add(new GroupWarnings(cg, WarningType.LowHealth));
            }

            if (cg.CharactersSanityInDanger()) {
                targetList.Add(new GroupWarnings(cg, WarningType.LowSanity));
            }

            if (cg.CharactersSpiritInDanger()) {
                targetList.Add(new GroupWarnings(cg, WarningType.LowSpirit));
            }

            int fuleCount = cg.ValidFuelCount();
            // Fuel tiers: 0 gives NoFuel, 1 to 3 gives LowFuel, and 4 or more gives nothing.
            if (fuleCount == 0) {
                targetList.Add(new GroupWarnings(cg, WarningType.NoFuel));
            } else if (fuleCount <= 3) {
                targetList.Add(new GroupWarnings(cg, WarningType.LowFuel));
            }

            int foodCount = cg.ValidFoodCount();

            // Food is judged per character: with 2 characters, 1 food gives NoFood, 2 to 6 give
            // LowFood, and 7 or more give nothing.
            if (foodCount < charCount)
            {
                targetList.Add(new GroupWarnings(cg, WarningType.NoFood));
            }
            else if (foodCount <= 3 * charCount)
            {
                targetList.Add(new GroupWarnings(cg, WarningType.LowFood));
            }
        }
    }
}
