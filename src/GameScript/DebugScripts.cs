using System.Collections.Generic;
using Thea2.Client;
using Thea2.Common;
using Thea2.General;
using Thea2.Server;
using UnityEngine;

namespace GameScript
{
    /// <summary>
    /// The scripts of the dev menu (DevMenu, HUD F2, master only), named by
    /// SCRIPT_PACK-DEBUG_SCRIPTS. The menu calls the chosen one with the text of its parameter
    /// field as it was typed.
    /// </summary>
    public class DebugScripts : ScriptBase
    {
        /// <summary>
        /// Puts the items of the item cargo named by the text (ITEM_CARGO-X) into the group
        /// selected on the map, or into the local player's first group when none is selected, and
        /// sends the group's new details to its owner. Returns the entries added, or null when the
        /// cargo or the group does not exist (logged).
        /// </summary>
        [Script(null)]
        public static List<CountEntityBase> DEBUG_SpawnItems(string itemCargo)
        {
            DBDef.ItemCargo ic = string.IsNullOrEmpty(itemCargo) ? null : Globals.GetInstanceFromDB<DBDef.ItemCargo>(itemCargo.Trim());
            if (ic == null)
            {
                Debug.LogError("[ERROR]DEBUG_SpawnItems: no item cargo named " + itemCargo);
                return null;
            }

            Group group = null;
            ClientGroupData selected = GroupSelectionManager.Get().GetSelectedGroup();
            if (selected != null)
            {
                group = EntityManager.Get<Group>(selected.GetID());
            }
            if (group == null && GameInstance.Get() != null && GameInstance.Get().GetPlayerGroups() != null)
            {
                int me = RootNetworkManager.GetMyPlayerID();
                group = GameInstance.Get().GetPlayerGroups().Find(o => o.ownerID == me);
            }
            if (group == null)
            {
                Debug.LogError("[ERROR]DEBUG_SpawnItems: no group to put the items in");
                return null;
            }

            List<CountEntityBase> added = ItemBase.InstantaiteFrom(ic, group);
            NOCSRequestGroupDetails.ServerSelfRequestOneGroup(group.ID);
            return added;
        }
    }
}
