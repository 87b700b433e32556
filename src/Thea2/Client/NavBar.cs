/*
 * Shows a bar of toggles that keeps one child screen open inside it, enables the toggles by the
 * selected group's state, and caches favourite recipes and group tasks from the server for
 * editing. OnStart clears the static caches, records the main group and leaves every toggle
 * disabled until the busy ping clears and BusyChanged re-runs UpdateButtons. EnsureGroupData
 * requests both data sets once and waits until RecivedFavorites and GroupUpdate have stored them.
 * PreClose sends back favourites that differ from the received copy, and tasks flagged through
 * DirtyTasks.
 */
using System.Collections;
using System.Collections.Generic;
using PrinoVio;
using ProtoBuf;
using UnityEngine;
using UnityEngine.UI;
using Thea2.Common;

namespace Thea2.Client
{
    public class NavBar : ScreenBase 
    {
        /// <summary>
        /// Each button and toggle is matched by reference in ButtonClick; the toggles are also
        /// enabled in UpdateButtons and turned on in SwitchToggle to match the open child.
        /// </summary>
        public Button prevGroup;
        public Button nextGroup;
        public ToggleGroup toggleGroup;
        public Toggle villageInfo;
        public Toggle inventory;
        public Toggle equip;
        public Toggle groupManagement;
        public Toggle gathering;
        public Toggle crafting;
        public Toggle cooking;
        public Toggle researching;
        public Toggle exploring;
        public Toggle rituals;

        /// <summary>
        /// The child screen opened by OpenChild, or null; only one child is open at a time because
        /// OpenChild closes the previous one first.
        /// </summary>
        public ScreenBase curentChild;

        /// <summary>
        /// These three flags drive EnsureGroupData: requestedData marks that the requests were
        /// sent, and the two download flags turn true in GroupUpdate and RecivedFavorites, so
        /// waiting ends only after both replies.
        /// </summary>
        private bool groupTasksDownloaded = false;
        private bool groupFavDownloaded = false;
        private bool requestedData = false;

        /// <summary>
        /// Static and read by the static GetFavouriteList; OnStart sets it to null so a new navbar
        /// starts without an earlier navbar's favourites.
        /// </summary>
        private static NOFavouriteRecipes favouriteRecipes;
        /// <summary>
        /// Deep copy of the favourites as received, kept as the baseline that PreClose compares the
        /// edited list against.
        /// </summary>
        private List<CraftingTask> initialFavourites;
        /// <summary>
        /// Shared task list handed out by GetGroupTasks and sent back whole in PreClose when
        /// dirtyTasks is set.
        /// </summary>
        private static List<GroupTask> groupTasks;
        /// <summary>
        /// Set only through DirtyTasks and cleared in OnStart; PreClose sends the tasks only while
        /// it is true.
        /// </summary>
        private static bool dirtyTasks = false;
        public int mainGroup;//This is our main group for now, we can assume we started with the main group as currently selected but maybe we should check later that was indeed the case.

        /// <summary>
        /// Opens the navbar with the given child screen open
        /// </summary>
        public static void OpenWithChild<T>() where T : ScreenBase
        {
            // Reuses a navbar that is already open if GetOrOpen finds one, then switches it to the
            // requested child.
            var screen = UIManager.GetOrOpen<NavBar>(UIManager.Layer.Popup);
            screen.OpenChild<T>();
        }

        public override void OnStart()
        {
            base.OnStart();
            // The static caches outlive a closed navbar, so they are cleared here before any data
            // is requested.
            dirtyTasks = false;
            groupTasks = null;
            favouriteRecipes = null;
            MHEventSystem.RegisterListener<ClientManager.EBusy>(BusyChanged, this);
            ClientGroupData selectedGroup = GroupSelectionManager.Get().GetSelectedGroup();
            // Stored once here; PreClose sends tasks for this group and GroupUpdate writes worker
            // limits into it, even if the selection changes later.
            mainGroup = selectedGroup.GetID();

            //this request the sever to rquest a ping and then only enable things
            ClientManager.SetBusyPing();
            // If SetBusyPing has set the ping flag, this disables every toggle; BusyChanged runs
            // it again when the ping state is reported.
            UpdateButtons();
        }
        private void BusyChanged(object sender, object e)
        {
            // The busy state arrives as the sender; states other than Ping are ignored.
            ClientManager.EBusy stat = (ClientManager.EBusy)sender;
            switch (stat)
            {
                case ClientManager.EBusy.Ping:
                    UpdateButtons();
                    break;
            }
        }

        /// <summary>
        /// Sets each toggle's interactable from three cases: no selected group or a pending ping
        /// disables all; camping or settlement enables all but exploring, with equip only when the
        /// group has characters; otherwise only inventory, group management and, with characters,
        /// equip are enabled. For example, a travelling group with 0 characters leaves just
        /// inventory and group management usable. Exploring is disabled in every case here.
        /// </summary>
        private void UpdateButtons()
        {

            var selGroup = GroupSelectionManager.Get().GetSelectedGroup();
            if (selGroup == null || ClientManager.BusyByFlag(ClientManager.EBusy.Ping))
            {
                //Don't know what group we are so don't know what to do yet. or we don't know if the user is in a battle or not
                villageInfo.interactable = false;
                inventory.interactable = false;
                equip.interactable = false;
                groupManagement.interactable = false;
                gathering.interactable = false;
                crafting.interactable = false;
                cooking.interactable = false;
                researching.interactable = false;
                exploring.interactable = false;
                rituals.interactable = false;
            }
            else if (selGroup.Get().Camping || selGroup.Get().Settlement) // Settlement or Camping.
            {
                //Allow it all
                bool unitsInThisGroup = selGroup.GetCharacterCount() > 0;
                villageInfo.interactable = true;
                inventory.interactable = true;
                equip.interactable = unitsInThisGroup;
                groupManagement.interactable = true;
                gathering.interactable = true;
                crafting.interactable = true;
                cooking.interactable = true;
                researching.interactable = true;
                exploring.interactable = false; //exploring when we moved to a new location
                rituals.interactable = true;
            }
            else
            {
                bool unitsInThisGroup = selGroup.GetCharacterCount() > 0;
                villageInfo.interactable = false;
                inventory.interactable = true;
                equip.interactable = unitsInThisGroup;
                groupManagement.interactable = true;
                gathering.interactable = false;
                crafting.interactable = false;
                cooking.interactable = false;
                researching.interactable = false;
                exploring.interactable = false;
                rituals.interactable = false;
            }
        }

        /// <summary>
        /// Closes whichever navbar is open; does nothing when none is.
        /// </summary>
        public static void Close()
        {
            NavBar nav = UIManager.GetScreenByClass<NavBar>();
            if (nav != null)
            {
                UIManager.Close(nav);
            }
        }
        public override IEnumerator PostClose()
        {
            yield return base.PostClose();
            //Update the selected Unit info. Some info displayed in hud  is changed throught the navbar.
            //The hud socket detection will interact with navbar but we dont want that at all so remove it and just update if we really closed with action.
            HUD.Get().UpdateSelectedUnit();
        }

        public override IEnumerator PreClose()
        {
            yield return base.PreClose();

            //Do we need to save the favourites? 
            // we do this in prepare close since the port sometimes is destroyed already
            List<CraftingTask> newFavourites = GetFavouriteList(); 
            // Favourites count as changed if the counts differ or any initial recipe has no
            // Similar match in the new list; for example, 3 initial and 3 new with one swapped
            // fails one lookup and sets the flag. If either list is null, nothing is sent.
            bool favsChanged = false;
            if (newFavourites != null && initialFavourites != null)
            {
                favsChanged = initialFavourites.Count != newFavourites.Count;
                if (!favsChanged)
                {
                    foreach (var task in initialFavourites)
                    {
                        if (newFavourites.Find(o => o.Similar(task)) == null)
                        {
                            favsChanged = true;
                            break;
                        }
                    }
                }
            }
            if (favsChanged)
            {
                // Sends a copy of the whole cached favourites list, not only the differences.
                PhotonManager.SendToServer(new NOCSUpdateFavoriteRecipes { favorites = new List<CraftingTask>(favouriteRecipes.favoriteRecipes) });
            }
            if (dirtyTasks)
            {
                // Sends the whole shared task list for the main group recorded in OnStart.
                PhotonManager.SendToServer(new NOCSTasksChanges { tasksData = groupTasks, groupID = mainGroup });
            }
        }

        /// <summary>
        /// Does nothing if a child of exactly the same type is open; otherwise closes the current
        /// child, opens T on the standard layer with this navbar as parent and turns on the
        /// matching toggle.
        /// </summary>
        public void OpenChild<T>() where T : ScreenBase
        {
            if (curentChild != null && curentChild.GetType() == typeof(T))
            {
                //We are already bent here.
                return;
            }

            if (curentChild != null)
            {
                UIManager.Close(curentChild);
                curentChild = null;
            }

            curentChild = UIManager.Open<T>(UIManager.Layer.Standard, this);
            SwitchToggle();
        }

        /// <summary>
        /// Turns on the toggle matching the open child's exact type, so a child opened through
        /// OpenWithChild also shows as selected; a toggle that is already on is left alone.
        /// </summary>
        public void SwitchToggle()
        {
            if (curentChild != null)
            {
                if (curentChild.GetType() == typeof(Inventory))
                {
                    if (!inventory.isOn)
                    {
                        inventory.isOn = true;
                    }
                }
                else if (curentChild.GetType() == typeof(Equip))
                {
                    if (!equip.isOn)
                    {
                        equip.isOn = true;
                    }
                }
                else if (curentChild.GetType() == typeof(GroupInfo))
                {
                    if (!groupManagement.isOn)
                    {
                        groupManagement.isOn = true;
                    }
                }
                else if (curentChild.GetType() == typeof(Gathering))
                {
                    if (!gathering.isOn)
                    {
                        gathering.isOn = true;
                    }
                }
                else if (curentChild.GetType() == typeof(Crafting))
                {
                    if (!crafting.isOn)
                    {
                        crafting.isOn = true;
                    }
                }
                else if (curentChild.GetType() == typeof(Cooking))
                {
                    if (!cooking.isOn)
                    {
                        cooking.isOn = true;
                    }
                }
                else if (curentChild.GetType() == typeof(Research))
                {
                    if (!researching.isOn)
                    {
                        researching.isOn = true;
                    }
                }
                else if (curentChild.GetType() == typeof(Exploring))
                {
                    if (!exploring.isOn)
                    {
                        exploring.isOn = true;
                    }
                }
                else if (curentChild.GetType() == typeof(Rituals))
                {
                    if (!rituals.isOn)
                    {
                        rituals.isOn = true;
                    }
                }
            }
        }

        protected override bool ButtonClick(Selectable s)
        {
            // Base handling wins; after that every selectable counts as handled, since this
            // returns true even when it matches no toggle.
            if (base.ButtonClick(s)) return true;

            //
            // We crash if you close this screen with the top left button deleting the last unit of main group in the battle.
            //     process is Inventory>CleanGrid>HiglightCharacter>CharacterButton>NavBar/CloseSummary
            // So if is the case for that,
            // We will not open the screen and will close navbar too.
            var invScreen = UIManager.GetScreenByClass<Inventory>();
            if (invScreen != null)
            {
                if (invScreen.MainGroupCleared())
                {
                    UIManager.Close(this);
                    return true;
                }
            }

            // Each toggle opens its own child type through OpenChild, which ignores a click on the
            // child already open.
            if (s == villageInfo)
            {
                OpenChild<SettlementInfo>();
            }
            else if (s == inventory)
            {
                OpenChild<Inventory>();
            }
            else if (s == equip)
            {
                OpenChild<Equip>();
            }
            else if (s == groupManagement)
            {
                OpenChild<GroupInfo>();
            }
            else if (s == gathering)
            {
                OpenChild<Gathering>();
            }
            else if (s == crafting)
            {
                OpenChild<Crafting>();
            }
            else if (s == cooking)
            {
                OpenChild<Cooking>();
            }
            else if (s == researching)
            {
                OpenChild<Research>();
            }
            else if (s == exploring)
            {
                OpenChild<Exploring>();
            }
            else if (s == rituals)
            {
                OpenChild<Rituals>();
            }

            return true;
        }

        /// <summary>
        /// Gets the navbar screen. May return null
        /// </summary>
        public static NavBar Get()
        {
            return UIManager.GetScreenByClass<NavBar>();
        }

        /// <summary>
        /// Coroutine: the first call sends the favourites and group details requests and waits
        /// frame by frame for both replies; any later call only waits on the same flags. With no
        /// selected group it stops after the favourites request and before asking for group
        /// details.
        /// </summary>
        public IEnumerator EnsureGroupData()
        {
            Debug.Log("EnsureGroupData");
            if (requestedData)
            {
                while (groupTasksDownloaded == false || groupFavDownloaded == false)
                {
                    yield return null;
                }
            }
            else
            {
                if (groupTasksDownloaded == false && groupFavDownloaded == false)
                {
                    requestedData = true;
                    MHEventSystem.RegisterListener<NOFavouriteRecipes>(RecivedFavorites, this);
                    MHEventSystem.RegisterListener<NOGroupTasks>(GroupUpdate, this);

                    var ev = new NOCSGetFavorites();
                    PhotonManager.SendToServer(ev);

                    ClientGroupData selGroup = GroupSelectionManager.Get().GetSelectedGroup();
                    if (selGroup == null)
                    {
                        UnityEngine.Debug.LogWarning("EnsureGroupData  yield break");
                        yield break;
                    }

                    //Always ask server again since here we exected to manipulate the data.
                    PhotonManager.SendToServer(new NOCSRequestGroupDetails() { addTaskInfo = true, addEntityInfo = true, group = selGroup.GetID() });

                    // Yielding null waits one frame per check, so this ends on the first frame
                    // after both listeners have set their flags.
                    while (groupTasksDownloaded == false || groupFavDownloaded == false)
                    {
                        yield return null;
                    }
                }
            }
            Debug.LogWarning("EnsureGroupData exit");
            //since we are always going to renew the data we don't need to run when we have a cache.
        }

        /// <summary>
        /// Returns null until favourites arrive; after that a null list is replaced in place by an
        /// empty one, so the caller gets the cached list itself, and its edits are what PreClose
        /// compares and sends.
        /// </summary>
        public static List<CraftingTask> GetFavouriteList()
        {
            if (favouriteRecipes == null) return null;

            //probably a check for null on the list is enough, if the list is empty
            //the server will always return it at least empty. 
            var fav = favouriteRecipes;
            if (fav.favoriteRecipes == null)
            {
                fav.favoriteRecipes = new List<CraftingTask>();
            }
            return fav.favoriteRecipes;
        }

        /// <summary>
        /// Creates the shared list on first use and returns the list itself; edits are sent on
        /// close only after DirtyTasks is called.
        /// </summary>
        public static List<GroupTask> GetGroupTasks()
        {
            var task = groupTasks;
            if (groupTasks == null)
            {
                groupTasks = new List<GroupTask>();
            }
            return groupTasks;
        }

        public static void DirtyTasks()
        {
            dirtyTasks = true;
        }

        /// <summary>
        /// Returns the open navbar's main group, or 0 when no navbar is open.
        /// </summary>
        public static int MainGroupID()
        {
            var navbar = Get();
            if (navbar != null)
            {
                return Get().mainGroup;
            }
            return 0;
        }

        /// <summary>
        /// Stores a deep copy of the message, then a second deep copy of its list as the baseline
        /// for PreClose, so edits to the cached list never reach the baseline; a missing list
        /// becomes empty.
        /// </summary>
        private void RecivedFavorites(object sender, object e)
        {
            var fr = sender as NOFavouriteRecipes;
            favouriteRecipes = Serializer.DeepClone(fr);
            initialFavourites = Serializer.DeepClone(GetFavouriteList());
            if (initialFavourites == null)
            {
                initialFavourites = new List<CraftingTask>();
            }

            groupFavDownloaded = true;
        }

        /// <summary>
        /// Keeps the previous task list when the message carries none, so groupTasks is never null
        /// afterwards, and copies the per-task worker limits into the main group's client data
        /// rather than the selected group's.
        /// </summary>
        private void GroupUpdate(object sender, object e)
        {
            var gt = sender as NOGroupTasks;
            if (gt.GroupTasks != null)
            {
                groupTasks = Serializer.DeepClone(gt.GroupTasks);
            }

            if (groupTasks == null)
            {
                groupTasks = new List<GroupTask>();
            }

            var cGData = ClientGroupData.GetFor(mainGroup);
            if (cGData != null)
            {
                var cG = cGData.Get();
                cG.maxCraftingWorkersPerTask = gt.maxCraftingWorkersPerTask;
                cG.maxGatheringWorkersPerTask = gt.maxGatheringWorkersPerTask;
                cG.maxResearchWorkersPerTask = gt.maxResearchWorkersPerTask;//Not using this.
                cG.maxRitualsWorkersPerTask = gt.maxRitualsWorkersPerTask;//Not using this.
            }
            groupTasksDownloaded = true;
        }
    }
}
