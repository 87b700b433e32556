/*
 * Keeps the client's single current group selection and moves it between groups on the map. A
 * selection can be made by passing a group, by tile position (preferring the local player's groups
 * and cycling through groups stacked on the same tile), or by stepping through the player's group
 * list. Each full select or unselect updates the terrain highlight, radial menu, HUD unit display,
 * portrait marking and minimap marks together, while SelectFast only sets the field.
 * EnsureSelectionValid looks the stored group up again by ID, so a stale reference is replaced or
 * another group at its old tile is chosen.
 */
using System.Collections.Generic;
using UnityEngine;
using PrinoVio;
using Thea2.Common;
using Thea2.General;

namespace Thea2.Client
{
    public class GroupSelectionManager
    {
		/// <summary>
		/// Created lazily by Get; Clear drops it so the next Get builds a fresh manager with no
		/// selection.
		/// </summary>
		static GroupSelectionManager instance = null;

		ClientGroupData selectedGroup;

		FSMCoreGame parent;

		/// <summary>
		/// One-shot flag: the next Select that does not open the radial menu centers the camera on
		/// the group and resets this to false.
		/// </summary>
		public bool forceCameraCenter;

		public GroupSelectionManager()
		{
		}

		public static GroupSelectionManager Get()
		{
			if (instance == null)
				instance = new GroupSelectionManager();
			return instance;
		}

		public static void Clear()
		{
			instance = null;
		}

		public ClientGroupData GetSelectedGroup()
		{
			return selectedGroup;
		}

		/// <summary>
		/// Unselect all Units (e.g. Select(null)).
		/// </summary>
		public void Unselect()
		{
			selectedGroup = null;
			TerrainMarkers.HideHighlight();
			HUD.Get().CloseRadialMenu();
			HUD.Get().UpdateSelectedUnit();
			ImageLibrary.Get().MarkPositionOfGroup(null);
            MinimapManager.ClearMarkLocations();
        }

        public void ReselectPosition(bool forward)
        {
            if (selectedGroup != null) Select(selectedGroup.Get().Position, false, forward);
        }

        public void EnsureSelectionValid()
        {
            if (selectedGroup != null)
            {
                // Read before the lookup by ID, because the group may be gone and its old tile is
                // still needed to pick another group there.
                Vector3i oldSelectionPos = selectedGroup.GetPos();
                ClientGroupData group = ClientGroupData.GetFor(selectedGroup.GetID());
                // GetFor may return another instance for the same ID, or null; the stored
                // reference is swapped so later calls see the current data.
                if (group != selectedGroup)
                {
                    selectedGroup = group;
                }
                if (selectedGroup != null)
                {
                    // A group left without characters is replaced by running position selection
                    // again on its tile.
                    if (!selectedGroup.HaveAnyCharacter()) Select(oldSelectionPos);
                }
                else
                {
                    Select(oldSelectionPos);
                }
            }
        }

        public void Select(ClientGroupData cg, bool openRadialMenu = true)
        {
            if (cg == null)
            {
                Unselect();
            }
            else
            {
                // Invalid groups clear the selection instead of being highlighted.
                if (!ClientGroupData.IsValid(cg))
                {
                    Unselect();
                    return;
                }

                // Highlight and minimap mark change only when the selection actually changes; the
                // HUD and marker updates below run on every call.
                if (cg != selectedGroup)
                {
                    selectedGroup = cg;

                    TerrainMarkers.Highlight(cg.Get().Position);
                    HUD.Get().CloseRadialMenu();

                    MinimapManager.MarkOneLocation(cg.Get().Position);
                }

                // The radial menu and camera centering happen only for groups owned by the local
                // player.
                if (openRadialMenu && cg != null && cg.GetOwnerID() == RootNetworkManager.GetMyPlayerID())
                {
                    CameraControler.CenterAt(cg.GetPos());
                    HUD.Get().OpenRadialMenu();
                    SelectTerrainAt(cg.GetPos());
                }
                else if (forceCameraCenter && cg != null)
                {
                    forceCameraCenter = false;
                    CameraControler.CenterAt(cg.GetPos());
                }

                // Set the selected unit and portrait
                HUD.Get().UpdateSelectedUnit();
                ImageLibrary.Get().MarkPositionOfGroup(cg);

                if (!cg.Get().Settlement)
                {//Don't need settlement to be outline
                    WorldUIMarkerManager.UpdateMarkersAt(cg.GetPos());
                    WorldUIMarkerManager.FocusMarker(cg.Get());
                }
            }
        }

        /// <summary>
        /// Select/change selection to any unit at the given position.
        /// </summary>
        public void Select(Vector3i pos, bool mayUnselect = false, bool reselectionForward = false)
		{
			// At first try to find any of our own groups to select...
			ClientGroupData groupToSelect = null;
            // Clicking the tile of the current selection either keeps it or cycles to another
            // group on that tile.
            if (selectedGroup != null && selectedGroup.GetPos() == pos)
            {
                // reselect the current group if possible. if this is done
                // with the radial menu open, continue to find groups further away...
                if (!HUD.Get().IsRadialMenuOpen() && selectedGroup.GetOwnerID() == RootNetworkManager.GetMyPlayerID())
                {
                    groupToSelect = selectedGroup;
                }
                else
                {
                    // find the NEXT group after the currently selected group, starting a search again
                    // in the beginning for wraparound.
                    List<ClientGroupData> groups = new List<ClientGroupData>(ClientGroupData.GetAll().Values);
                    // Candidates are valid groups on the current group's tile, in the order GetAll
                    // enumerates them.
                    groups = groups.FindAll((o) => { return o.GetPos() == selectedGroup.GetPos() && ClientGroupData.IsValid(o); });
                    int selectedIndex = groups.IndexOf(selectedGroup);
                    // Starting at i = 1 skips the current group. Example with 3 groups and current
                    // index 1: forward visits 2 then 0; backward visits (3-1+1)%3 = 0 then
                    // (3-2+1)%3 = 2.
                    for (int i = 1; i < groups.Count; i++)
                    {
                        int index;
                        if (reselectionForward)
                            index = (i + selectedIndex) % groups.Count;
                        else
                            index = (groups.Count - i + selectedIndex) % groups.Count;
                        ClientGroupData cg = groups[index];
                        if (cg.GetPos() == pos)
                        {
                            groupToSelect = cg;
                            break;
                        }
                    }

                    // could not find a new group, simply reselect the current one
                    if (groupToSelect == null)
                        groupToSelect = selectedGroup;
                }
            }
            else
            {
				// Own groups on the tile; one with characters ends the search at once, otherwise
				// the last own group found is kept.
				foreach (var pair in ClientGroupData.GetAll())
				{
					if (pair.Value.GetPos() == pos && pair.Value.GetOwnerID() == RootNetworkManager.GetMyPlayerID())
					{
						groupToSelect = pair.Value;
						if (pair.Value.HaveAnyCharacter())
							break;
					}
				}

				// ... if no groups of us there, try to find any shit and select that.
				if (groupToSelect == null)
				{
					// Same scan, accepting groups of any owner.
					foreach (var pair in ClientGroupData.GetAll())
					{
						if (pair.Value.GetPos() == pos)
						{
							groupToSelect = pair.Value;
							if (pair.Value.HaveAnyCharacter())
								break;
						}
					}
				}
			}

			// When nothing is found and mayUnselect is false, the current selection is left as it
			// is.
			if (groupToSelect != null)
			{
				Select(groupToSelect);
			}
			else if (mayUnselect)
			{
				Select((ClientGroupData)null);
				SelectTerrainAt(pos);
			}
		}

		public void SelectTerrainAt(Vector3i pos)
		{
			Debug.Log("TODO: Implement: sHow Terrain Info / HUD?");
        }

        /// <summary>
        /// Sets the field without the validity check and without any HUD, highlight or minimap
        /// updates.
        /// </summary>
        public void SelectFast(ClientGroupData cg)
        {
            this.selectedGroup = cg;
        }

		public void SelectNext()
        {
			List<ClientGroupData> playerGroups = ClientGroupData.GetPlayerGroups(RootNetworkManager.GetMyPlayerID(), false, false);

			// With no current selection, or one not in the list, currentIndex is -1 and the next
			// group is index 0. If the list is empty, cnt is 0 and nothing is selected.
			int currentIndex = playerGroups.FindIndex(o => selectedGroup != null && o.GetID() == selectedGroup.GetID());
			int cnt = playerGroups.Count;
			if (cnt == 0) return;
			// Example: 4 groups with the current one at index 3 gives (3+1)%4 = 0, wrapping to the
			// first.
			int nextIdx = (currentIndex + 1) % cnt;

			Select(playerGroups[nextIdx]);
        }

        public void SelectPrev()
        {
			List<ClientGroupData> playerGroups = ClientGroupData.GetPlayerGroups(RootNetworkManager.GetMyPlayerID(), false, false);

			int currentIndex = playerGroups.FindIndex(o => selectedGroup != null && o.GetID() == selectedGroup.GetID());
			int cnt = playerGroups.Count;
			if (cnt == 0) return;
			// Adding cnt keeps the left side non-negative; with the current group at index 0 and
			// cnt 4, (4+0-1)%4 = 3 wraps to the last.
			int nextIdx = (cnt + currentIndex - 1) % cnt;

			Select(playerGroups[nextIdx]);
		}
	}
}
