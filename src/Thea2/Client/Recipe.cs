/*
 * Runs the crafting, cooking and ritual screen. It lists unlocked recipes by tab and lets the
 * player drop inventory resources into two material slots. From those materials it derives essence
 * totals, offers the skills those essences allow, and previews the result before a task is queued.
 * PreStart asks the server for unlocks and stores the reply in unlocksData, which OnStart and the
 * list builders read. Selecting a recipe runs RecipeChange, which resets the slots, builds
 * TaskProject, and then refreshes the workbench, inventory, skills and result in that order,
 * because each step reads state the one before it sets. Drag, drop and rollover events update
 * material1 and material2 and run the same refresh chain; Confirm queues a deep copy of
 * TaskProject.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using PrinoVio;
using DBDef;
using Thea2.Common;
using Thea2.General;
using Thea2.Server;
using TheraBytes.BetterUi;
using System;
using System.Linq;
using System.Collections;

namespace Thea2.Client
{
    public class Recipe : ScreenBase
    {
        public GridItemManager inventoryGrid;
        public GridItemManager recipesGrid;
        public GridItemManager assignSkillGrid;
        public GridItemManager material1Grid;
        public GridItemManager material1EssencesGrid;
        public GridItemManager material2Grid;
        public GridItemManager material2EssencesGrid;
        public GridItemManager subskills;
        public GridItemManager resourceResultEssences;
        public GridItemManager materialCraftingOptions;

        public DropDownFilters invFilter;
        public DropDownFilters invSort;
        public DropDownFilters skillsFilter;
        public DropDownFilters skillsSort;

        /// <summary>
        /// Sorting scripts for the inventory. The dropdown options are built in the same order as
        /// this pack's script array, so the selected option index is also the index into script.
        /// </summary>
        DBDef.ScriptPack sortingPack;

        public Button btCancel;
        public Button btConfirm;
        public Toggle tgSetFav;

        public Toggle tgCategoryBuildings;
        public Toggle tgCategoryEquipment;
        public Toggle tgCategoryFood;
        public Toggle tgCategoryMaterials;
        public Toggle tgCategoryRituals;
        public Toggle tgCategoryFavouritesCraft;
        public Toggle tgCategoryFavouritesCook;
        public Toggle tgCategoryFavouritesRituals;
        public Toggle tgDesign;

        public TextMeshProUGUI resultName;
        public TextMeshProUGUI recipeName;
        public TextMeshProUGUI minEssence;
        public TextMeshProUGUI maxEssence;
        public TextMeshProUGUI currentEssence;
        public Slider essenceProgressBar;

        public GameObject resultEquipment;
        public GameObject resultResource;

        public GameObject assignSkill;
        public GameObject designMode;

        public GameObject resourceResult;
        public GameObject categoryTabsCrafting;
        public GameObject categoryTabsCooking;
        public GameObject categoryTabsRituals;

        public GameObject substitutesForbidden;
        public GameObject workbenchMats;
        /// <summary>
        /// Picks which tab row, recipe kinds and result preview the screen uses. OnStart reads it
        /// to choose the first tab, so it has to be set before the screen starts.
        /// </summary>
        public Category screenCategory = Category.Crafting;

        public enum Category
        {
            Crafting,
            Cooking,
            Rituals,
        }

        /// <summary>
        /// Starts at MAX, which no branch of GetRecipeList matches, so the recipe list stays empty
        /// until a category toggle sets a real mode.
        /// </summary>
        Mode recipesMode = Mode.MAX;

        /// <summary>
        /// Essence tags present in the placed materials; the grey tag is added once material2
        /// contributes any essence. UpdateSkillList keeps only skills whose base essences are all
        /// in this set.
        /// </summary>
        HashSet<DBDef.Tag> essences = new HashSet<DBDef.Tag>();
        /// <summary>
        /// Per-tag essence totals from both materials, summed when both carry the same tag.
        /// GetTotalEssenceValue adds these up, and UpdateMaterialList sorts by them to choose e1
        /// and e2.
        /// </summary>
        Dictionary<DBDef.Tag, FInt> essenceCounts = new Dictionary<DBDef.Tag, FInt>();

        /// <summary>
        /// Latest unlock reply from the server. It is null until RecivedUnlocks runs, and the
        /// recipe list code reads it without a null check.
        /// </summary>
        NOUnlocks unlocksData = null;

        ClientGroupData displayGroup = null;

        CraftingTask taskProject = null;

        /// <summary>
        /// What the player has placed in each slot: the count the slot requires, but the resource
        /// that was actually dropped, which may be a descendant of the required one. Null means the
        /// slot is empty.
        /// </summary>
        DBDef.CountedResource material1 = null;
        DBDef.CountedResource material2 = null;

        /// <summary>
        /// Inventory item under the pointer, used to highlight the material slots it could fill. It
        /// is cleared on roll-out unless a drag is in progress.
        /// </summary>
        ClientEntityItem rolledOverItem = null;

        /// <summary>
        /// Skill chosen in the skill grid, kept across refreshes so the same choice can be selected
        /// again. assignedSkillIntance holds this skill instantiated at the level the current
        /// essence total allows.
        /// </summary>
        DBDef.Skill assignedSkill = null;
        SkillInstance assignedSkillIntance = null;

        Color redStars;
        Color goldenStars;

        /// <summary>
        /// UpdateMaterialList sets these to the two tags with the highest essence totals. Both
        /// become the grey tag when there are none, and the same tag when there is only one.
        /// UpdateSkillList passes them to the GenerateSkills script for item recipes.
        /// </summary>
        DBDef.Tag e1 = null;
        DBDef.Tag e2 = null;

        /// <summary>
        /// Set in PreStart when any hex next to the group is not land. When set, ship-tagged
        /// building recipes appear in the Buildings tab.
        /// </summary>
        bool canBuildBoat = false;
        bool isVillage = false;

        /// <summary>
        /// Source list for the inventory grid: normally the group's resources, or one entry per
        /// resource item in design mode. UpdateInventory may replace it with the list returned by
        /// the sort script.
        /// </summary>
        List<ClientEntity> inventoryItems = new List<ClientEntity>();

        public CraftingTask TaskProject
        {
            get
            {
                return taskProject;
            }

            set
            {
                taskProject = value;
            }
        }

        /// <summary>
        /// Runs before OnStart. It records whether the group borders water and whether it is a
        /// settlement, registers for the unlock reply before sending the request, and finally
        /// yields on ClientManager.WaitForPing. OnStart dereferences unlocksData without a null
        /// check, so the reply has to arrive before then.
        /// </summary>
        public override IEnumerator PreStart()
        {
            yield return base.PreStart();

            displayGroup = GroupSelectionManager.Get().GetSelectedGroup();

            if (displayGroup != null)
            {
                // Tests each neighbouring hex offset from the group's position. A single hex that
                // is not land is enough to allow boats, so the loop stops at the first one.
                foreach (Vector3i v in HexNeighbors.neighbours)
                {
                    Vector3i t = displayGroup.GetPos();

                    if (!World.IsLand(t + v))
                    {
                        canBuildBoat = true;
                        break;
                    }
                }

                // The group's settlement flag. Building recipes other than the idol and
                // ship-tagged ones are listed only when it is set.
                isVillage = displayGroup.Get().Settlement;
            }

            MHEventSystem.RegisterListener<NOUnlocks>(RecivedUnlocks, this);
            NOCSGetUnlocks order = new NOCSGetUnlocks();
            PhotonManager.SendToServer(order);

            // Colours for the skill essence labels and star bars: red while the essence total is
            // below one level's cost, golden otherwise.
            redStars = ColorUtils.GetColor(Globals.GetInstanceFromDB<XmlColor>("XML_COLOR-RED_STARS"));
            goldenStars = ColorUtils.GetColor(Globals.GetInstanceFromDB<XmlColor>("XML_COLOR-GOLDEN_STARS"));

            yield return ClientManager.WaitForPing();
        }

        public override void OnStart()
        {
            base.OnStart();

            // Builds the sort dropdown from the recipe sort script pack, one option per script
            // name. UpdateInventory calls the script at the selected index.
            sortingPack = DBHelpers.GetDBInstance<ScriptPack>(SCRIPT_PACK.RECIPE_SORT);

            List<string> sortingOptions = new List<string>();

            foreach (ScriptInfo s in sortingPack.script)
            {
                sortingOptions.Add(s.nameString);
            }

            invSort.SetOptions(sortingOptions, true);
            invSort.SelectOption(0, true);

            invSort.onChange += OnFiltersChanged;

            inventoryGrid.CustomDynamicItem(InventoryItem, UpdateInventory);

            recipesGrid.CustomDynamicItem(RecipeItem, UpdateRecipeList);

            material1Grid.CustomDynamicItem(MaterialItem, null);
            material2Grid.CustomDynamicItem(MaterialItem, null);

            material1EssencesGrid.CustomDynamicItem(EssenceItem, null);
            material2EssencesGrid.CustomDynamicItem(EssenceItem, null);

            materialCraftingOptions.CustomDynamicItem(ResourceCraftingOptionItem, null);

            assignSkillGrid.CustomDynamicItem(SkillItem, UpdateSkillList);
            // Clicks in the skill grid go through SkillSelectionChange, which stores the choice
            // and redraws the result.
            assignSkillGrid.onSelectionChange = SkillSelectionChange;

            subskills.SetMode(DynamicItem.MODE.ItemSubskillTooltipRoot);

            resourceResultEssences.CustomDynamicItem(EssenceItem, null);

            designMode.SetActive(false);

            // A tab is enabled only when GetRecipeList returns at least one entry for its mode,
            // which needs unlocksData to be set already. All three favourite tabs use the same
            // test, because GetRecipeList reads screenCategory rather than the tab.
            tgCategoryBuildings.interactable = HaveRecipes(Mode.Buildings);
            tgCategoryEquipment.interactable = HaveRecipes(Mode.Equipment);
            tgCategoryFood.interactable = HaveRecipes(Mode.Food);
            tgCategoryMaterials.interactable = HaveRecipes(Mode.Materials);
            tgCategoryRituals.interactable = HaveRecipes(Mode.Rituals);

            tgCategoryFavouritesCraft.interactable = HaveRecipes(Mode.Favorites);
            tgCategoryFavouritesCook.interactable = HaveRecipes(Mode.Favorites);
            tgCategoryFavouritesRituals.interactable = HaveRecipes(Mode.Favorites);

            // Each category listener ignores the event raised when a toggle turns off. It then
            // switches the mode, rebuilds the recipe list, and calls RecipeChange(null) to clear
            // the materials, skill and task left from the previous tab.
            tgCategoryBuildings.onValueChanged.AddListener((bool t) =>
            {
                if (!t) { return; }
                recipesMode = Mode.Buildings;
                UpdateRecipeList();
                RecipeChange(null);
            });

            tgCategoryEquipment.onValueChanged.AddListener((bool t) =>
            {
                if (!t) { return; }
                recipesMode = Mode.Equipment;
                UpdateRecipeList();
                RecipeChange(null);
            });

            tgCategoryFood.onValueChanged.AddListener((bool t) =>
            {
                if (!t) { return; }
                recipesMode = Mode.Food;
                UpdateRecipeList();
                RecipeChange(null);
            });

            tgCategoryMaterials.onValueChanged.AddListener((bool t) =>
            {
                if (!t) { return; }
                recipesMode = Mode.Materials;
                UpdateRecipeList();
                RecipeChange(null);
            });

            tgCategoryRituals.onValueChanged.AddListener((bool t) =>
            {
                if (!t) { return; }
                recipesMode = Mode.Rituals;
                UpdateRecipeList();
                RecipeChange(null);
            });

            tgCategoryFavouritesCraft.onValueChanged.AddListener((bool t) =>
            {
                if (!t) { return; }
                recipesMode = Mode.Favorites;
                UpdateRecipeList();
                RecipeChange(null);
            });

            tgCategoryFavouritesCook.onValueChanged.AddListener((bool t) =>
            {
                if (!t) { return; }
                recipesMode = Mode.Favorites;
                UpdateRecipeList();
                RecipeChange(null);
            });

            tgCategoryFavouritesRituals.onValueChanged.AddListener((bool t) =>
            {
                if (!t) { return; }
                recipesMode = Mode.Favorites;
                UpdateRecipeList();
                RecipeChange(null);
            });

            // The inventory must be built before a tab is switched on below. Turning a tab on runs
            // RecipeChange, which refreshes the inventory grid from inventoryItems.
            RebuildInventory();

            // Setting isOn to true raises onValueChanged when the value actually changes. That
            // runs the listener above and fills the recipe list for the starting tab.
            if (screenCategory == Category.Crafting)
            {
                tgCategoryEquipment.isOn = true;
            }
            else if (screenCategory == Category.Cooking)
            {
                tgCategoryFood.isOn = true;
            }
            else if (screenCategory == Category.Rituals)
            {
                tgCategoryRituals.isOn = true;
            }

            // Drag, rollover and recipe-hover listeners are registered with this screen as owner,
            // after the first fill has run.
            MHEventSystem.RegisterListener(EventNames.DragDropEvent, DropEvent, this);
            MHEventSystem.RegisterListener(EventNames.ItemRollOver, ItemRollOver, this);
            MHEventSystem.RegisterListener(EventNames.ItemRollOut, ItemRollOut, this);

            MHEventSystem.RegisterListener(EventNames.GridItemInteractiveEnter, RecipeRollOver, this);
            MHEventSystem.RegisterListener(EventNames.GridItemInteractiveExit, RecipeRollOut, this);
        }


        void RecipeRollOut(object sender, object e)
        {
            TopLayer.CloseTooltip();
        }

        /// <summary>
        /// Shows a recipe's base info only when the hovered grid entry is a CraftingRecipe;
        /// favourite tasks and resource tasks get no tooltip here. The sender is expected to be a
        /// GridItemInteractiveRollOver.
        /// </summary>
        void RecipeRollOver(object sender, object e)
        {
            GridItemInteractiveRollOver ir = sender as GridItemInteractiveRollOver;
            var cr = ir.itemDisplaySource as CraftingRecipe;

            if (cr != null)
            {
                TopLayer.ShowRecipeBaseInfo(cr.GetRecipeBase(), gameObject);
            }
        }

        /// <summary>
        /// Opens the recipe tutorial over this screen when the crafting variant is shown and the
        /// profile's tutorial state for it is not yet set.
        /// </summary>
        public override void Activated()
        {
            base.Activated();

            if (screenCategory == Category.Crafting && !PlayerProfile.TutorialState(PlayerProfile.TutorialScreens.tutorialRecipe))
            {
                UIManager.Open<TutorialRecipe>(UIManager.Layer.TopLayer, this);
            }
        }

        /// <summary>
        /// Handles Confirm, Cancel and the design toggle after the base class has had its chance.
        /// It returns true only for Confirm and Cancel, so a design toggle click still reports the
        /// click as unhandled.
        /// </summary>
        protected override bool ButtonClick(Selectable s)
        {
            bool handled = base.ButtonClick(s);

            if (handled)
            {
                return handled;
            }

            if (s == btConfirm)
            {
                // The queued task is a protobuf deep copy, so it shares no objects with the
                // screen's working task. CollectInfo then fills it from the group before it joins
                // the nav bar task list.
                CraftingTask copy = ProtoBuf.Serializer.DeepClone(TaskProject);
                copy.CollectInfo(displayGroup.Get());

                NavBar.GetGroupTasks().Add(copy);
                NavBar.DirtyTasks();
                UIManager.Close(this);

                return true;
            }
            if (s == btCancel)
            {
                UIManager.Close(this);

                return true;
            }
            if (s == tgDesign)
            {
                // Design mode swaps the inventory for a list of every resource item at count -1,
                // which InventoryItem shows with a blank quantity.
                designMode.SetActive(tgDesign.isOn);

                if (!PlayerProfile.TutorialState(PlayerProfile.TutorialScreens.tutorialDesignMode))
                {
                    UIManager.Open<TutorialDesignMode>(UIManager.Layer.TopLayer, this);
                }

                RebuildInventory();
                UpdateInventory();
            }

            return false;
        }

        void GroupUpdate(object sender, object e)
        {
            RebuildInventory();
        }

        /// <summary>
        /// The first reply only stores the data for OnStart to use. Later replies store it and
        /// redraw the recipe list, inventory, workbench and skills.
        /// </summary>
        void RecivedUnlocks(object sender, object e)
        {
            var newData = sender as NOUnlocks;

            if (unlocksData == null)
            {
                unlocksData = newData;
            }
            else
            {
                unlocksData = newData;
                UpdateScreen();
            }
        }

        /// <summary>
        /// Handles a drop that starts either in the inventory, where the sender carries the
        /// ClientEntity, or in a material slot, where the sender carries the slot's CountedResource
        /// and its grid. The target e carries the target slot's required CountedResource and its
        /// grid, or is null when the drop lands outside any target.
        /// </summary>
        void DropEvent(object sender, object e)
        {
            var s1 = sender as Multitype<ClientEntity, object>;
            var s2 = sender as Multitype<object, object>;
            var d = e as Multitype<object, object>;

            CraftingRecipe cr = GetCraftingRecipe();

            DBDef.Resource draggedResource = null;

            //Is dragging `ClientEntity` from inventory
            if (s1 != null)
            {
                draggedResource = (s1.t0 as ClientEntityItem).GetResource();
            }

            //Is dragging `CountedResource` from slot
            else if (s2 != null)
            {
                // When dragging out of a filled slot, the dragged resource is the material placed
                // there rather than the slot's required resource, because the two can differ.
                if (s2.t1 as GridItemManager == material1Grid) { draggedResource = material1.resourceName; }
                else if (s2.t1 as GridItemManager == material2Grid) { draggedResource = material2.resourceName; }
                else { draggedResource = (s2.t0 as DBDef.CountedResource).resourceName; }
            }

            // A slot dragged onto nothing is emptied: material1 or material2 is cleared depending
            // on which grid the drag came from.
            if (draggedResource != null
                && d == null
                && s2 != null)
            {
                if (s2.t1 as GridItemManager == material1Grid)
                {
                    material1 = null;
                }
                else if (s2.t1 as GridItemManager == material2Grid)
                {
                    material2 = null;
                }
            }
            else
            {
                // Any other drop needs a selected recipe and a target grid. Without them the
                // method returns and no refresh runs.
                if (cr == null
                    || d == null
                    || d.t1 == null)
                {
                    return;
                }

                if (d.t0 is CountedResource)
                {
                    if (d.t1 as GridItemManager == material1Grid)
                    {
                        var srcItemCR = d.t0 as CountedResource;
                        var reqResource = draggedResource;
                        // The drop is accepted when the dragged resource is the required one or
                        // one of its descendants. The slot keeps the required count but records
                        // the dragged resource: a slot asking for 4 of a parent resource, given a
                        // child resource, becomes 4 of the child. A rejected drop leaves the slot
                        // unchanged.
                        if ((srcItemCR.resourceName == reqResource)
                        || DBTypeUtils<Resource>.GetChildrenOf(srcItemCR.resourceName).Contains(reqResource))
                        {
                            material1 = new CountedResource();
                            material1.resourceCount = srcItemCR.resourceCount;
                            material1.resourceName = reqResource;
                        }
                    }
                    else if (d.t1 as GridItemManager == material2Grid)
                    {
                        var srcItemCR = d.t0 as CountedResource;
                        var reqResource = draggedResource;
                        if ((srcItemCR.resourceName == reqResource)
                        || DBTypeUtils<Resource>.GetChildrenOf(srcItemCR.resourceName).Contains(reqResource))
                        {
                            material2 = new CountedResource();
                            material2.resourceCount = srcItemCR.resourceCount;
                            material2.resourceName = reqResource;
                        }
                    }
                }
            }

            // The order matters. UpdateWorkbench recomputes essences and e1/e2 from the new
            // materials, UpdateSkillList filters skills by them, and UpdateResult reads the skill
            // that was chosen.
            UpdateInventory();
            UpdateWorkbench();
            UpdateSkillList();
            UpdateResult();
        }


        /// <summary>
        /// During a drag the rolled-over item stays set, so slot highlights keep following the
        /// drag. Otherwise it is cleared and the workbench is rebuilt, which turns the highlights
        /// off.
        /// </summary>
        void ItemRollOut(object sender, object e)
        {
            if (!TopLayer.DuringDrag())
            {
                rolledOverItem = null;
                UpdateWorkbench();
                TopLayer.CloseTooltip();
            }
        }

        void ItemRollOver(object sender, object e)
        {
            // e carries the hovered object, the item under it, and the grid that owns it.
            Multitype<GameObject, object, object> obj = e as Multitype<GameObject, object, object>;

            //While drag-n-dropping, do not show the default tooltip, use
            // DRAG_TYPE_CHANGE tooltip instead
            if (obj != null
                && !TopLayer.DuringDrag())
            {
                rolledOverItem = obj.t1 as ClientEntityItem;

                if (rolledOverItem != null)
                {
                    TopLayer.ShowClientEntityInfo(rolledOverItem, (sender as DragDropItem).gameObject, null, displayGroup);

                    // Only the highlight objects are updated here; the material grids are not
                    // rebuilt.
                    UpdateMaterialListFast();
                }
                else
                {
                    CountedResource cr = obj.t1 as CountedResource;
                    GridItemManager gim = obj.t2 as GridItemManager;

                    if (cr != null
                        && gim != null)
                    {
                        // For a slot, the tooltip shows the placed material only when the hovered
                        // slot belongs to that material's grid and passes the same test
                        // MaterialItem uses to draw it as filled: equal count, and the placed
                        // resource is the required one or a descendant. An empty slot shows no
                        // tooltip.
                        if (material1 != null
                            && gim == material1Grid
                            && DBTypeUtils<Resource>.GetChildrenWithSelf(cr.resourceName).Contains(material1.resourceName)
                            && cr.resourceCount == material1.resourceCount)
                        {
                            ClientEntityItem cei = new ClientEntityItem(ItemBase.resourceToItem[material1.resourceName], material1.resourceCount);
                            TopLayer.ShowClientEntityInfo(cei, (sender as DragDropItem).gameObject, null, displayGroup);
                        }

                        if (material2 != null
                            && gim == material2Grid
                            && DBTypeUtils<Resource>.GetChildrenWithSelf(cr.resourceName).Contains(material2.resourceName)
                            && cr.resourceCount == material2.resourceCount)
                        {
                            ClientEntityItem cei = new ClientEntityItem(ItemBase.resourceToItem[material2.resourceName], material2.resourceCount);
                            TopLayer.ShowClientEntityInfo(cei, (sender as DragDropItem).gameObject, null, displayGroup);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills one inventory cell. The quantity reads x plus the count, or stays blank for counts
        /// of zero or below, such as the -1 used in design mode. The improved or wild badge follows
        /// the item's resource type, and an item with no resource shows neither.
        /// </summary>
        void InventoryItem(GameObject item, object source, object data, int itemIndex = 0)
        {
            ClientEntity clientEntity = source as ClientEntity;

            if (clientEntity != null)
            {
                TextMeshProUGUI quantity = item.FindByNameGetComponent<TextMeshProUGUI>("Quantity");
                RawImage itemImage = item.FindByNameGetComponent<RawImage>("ItemImage");
                RawImage improvedIcon = item.FindByNameGetComponent<RawImage>("ImprovedIcon");
                RawImage wildIcon = item.FindByNameGetComponent<RawImage>("WildIcon");

                ClientEntityItem ei = clientEntity as ClientEntityItem;

                quantity.gameObject.SetActive(true);

                itemImage.texture = ImageLibrary.GetTexture(TextureAtlasses.Items, ei.GetGraphicName());

                if (ei.Count > 0)
                {
                    quantity.text = "x" + ei.Count;
                }
                else
                {
                    quantity.text = string.Empty;
                }

                Resource r = ei.GetResource();

                if (r == null || r.resourceType == EResourceType.Normal)
                {
                    improvedIcon.gameObject.SetActive(false);
                    wildIcon.gameObject.SetActive(false);
                }
                else if (r.resourceType == EResourceType.Improved)
                {
                    improvedIcon.gameObject.SetActive(true);
                    wildIcon.gameObject.SetActive(false);
                }
                else if (r.resourceType == EResourceType.Wild)
                {
                    improvedIcon.gameObject.SetActive(false);
                    wildIcon.gameObject.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Fills one required-resource cell of a crafting option row. data is the group's counted
        /// supply, and the first entry naming the same resource decides the result. The cell shows
        /// not-enough when that count is below the requirement or the resource is absent: a
        /// requirement of 3 against a supply entry of 2 shows it.
        /// </summary>
        void ResourceSlotItem(GameObject item, object source, object data, int itemIndex = 0)
        {
            Multitype<Resource, int> si = source as Multitype<Resource, int>;
            MaterialCraftingSlotListItem o = item.GetComponent<MaterialCraftingSlotListItem>();
            List<DBDef.CountedResource> craftingSupply = data as List<DBDef.CountedResource>;

            bool enough = false;

            if (craftingSupply != null)
            {
                foreach (DBDef.CountedResource cr in craftingSupply)
                {
                    if (cr.resourceName == si.t0)
                    {
                        if (cr.resourceCount >= si.t1)
                        {
                            enough = true;
                        }

                        break;
                    }
                }
            }

            o.notEnough.SetActive(!enough);
            // notResearched marks resources that are not yet unlocked for the player.
            o.notResearched.SetActive(!ClientManager.Unlocked(si.t0));

            o.quantity.text = si.t1.ToString();
            o.resourceIcon.texture = AssetManager.GetTexture(si.t0.descriptionInfo);
        }

        /// <summary>
        /// Fills one way of crafting the selected resource: how many packs the supply allows, the
        /// pack size, the result icon and badges, and the required resources. It returns without
        /// filling anything when no resource task is selected.
        /// </summary>
        void ResourceCraftingOptionItem(GameObject item, object source, object data, int itemIndex = 0)
        {
            ResourceRequirements ro = source as ResourceRequirements;
            ResourceCraftingTask craftedResource = recipesGrid.GetSelectedObject<ResourceCraftingTask>();
            if (craftedResource == null) { return; }
            Resource r = craftedResource.craftedResource.Get();

            List<DBDef.CountedResource> craftingSupply = data as List<DBDef.CountedResource>;
            MaterialCraftingRowListItem mcr = item.GetComponent<MaterialCraftingRowListItem>();

            mcr.packsPossible.text = "x" + ro.PossibleCraftCount(craftingSupply).ToString();

            int packSize = craftedResource.GetPackSizeClient(ro);

            // A pack size of exactly 1 gets a colour tag prefix; larger sizes are plain text.
            if (packSize == 1)
            {
                mcr.packSize.text = ColorUtils.GetColorAsTextTag("XML_COLOR-PHYSICAL") + packSize.ToString();
            }
            else
            {
                mcr.packSize.text = packSize.ToString();
            }

            mcr.resultResourceIcon.texture = AssetManager.GetTexture(r.descriptionInfo);
            mcr.wildIcon.SetActive(r.resourceType == EResourceType.Wild);
            mcr.improvedIcon.SetActive(r.resourceType == EResourceType.Improved);

            List<Multitype<Resource, int>> resourceList = ro.GetRequiredResources();
            GridItemManager gim = mcr.materialSlotsGrid.GetComponent<GridItemManager>();

            // The nested grid receives the same supply list as data, so each required-resource
            // cell can compare against it.
            gim.CustomDynamicItem(ResourceSlotItem, null);
            gim.UpdateGrid(resourceList, data);

            // Plus signs sit between resource cells: the first appears with two or more resources,
            // the second with three or more.
            mcr.plus1.SetActive(resourceList.Count > 1);
            mcr.plus2.SetActive(resourceList.Count > 2);

            // Listeners are cleared first so that filling this row again does not stack handlers.
            // Choosing the option builds a fresh ResourceCraftingTask for it, makes that task
            // TaskProject, and redraws the result.
            mcr.tgSelection.onValueChanged.RemoveAllListeners();
            mcr.tgSelection.onValueChanged.AddListener((bool b) =>
            {
                var temp = new ResourceCraftingTask();
                temp.Populate(r, ro);
                TaskProject = temp;

                UpdateResult();
            });
        }


        /// <summary>
        /// Shows one essence tag and its amount. source is the CountedTag. When data is a
        /// CountedResource, the amount is multiplied by its count, and by 1.2 for a wild resource:
        /// amount 2, count 3, wild gives 2 × 3 × 1.2 = 7.2. With no CountedResource the tag amount
        /// is shown unscaled.
        /// </summary>
        void EssenceItem(GameObject item, object source, object data, int itemIndex = 0)
        {
            RawImage essenceIcon = item.FindByNameGetComponent<RawImage>("EssenceIcon");
            TextMeshProUGUI count = item.FindByNameGetComponent<TextMeshProUGUI>("Essence");

            CountedResource cr = data as CountedResource;
            int mul = (cr != null) ? cr.resourceCount : 1;

            DBDef.Tag t = (source as CountedTag).tag;

            float wildMul = 1.0f;

            if (cr != null && cr.resourceName.resourceType == EResourceType.Wild)
            {
                wildMul = 1.2f;
            }

            FInt value = new FInt((source as CountedTag).amount * mul * wildMul);

            CraftingRecipe cr2 = GetCraftingRecipe();

            // When the selected recipe has an unlocked essence boost, the percentage is appended
            // after the unboosted amount. GetTotalEssenceValue is where the boost is actually
            // applied.
            if (cr2 != null && cr2.essenceBoostUnlocked > 0)
            {
                count.text = value.ToString() + "(+"+ cr2.essenceBoostUnlocked + "%)";
            }
            else
            {
                count.text = value.ToString();
            }

            essenceIcon.texture = AssetManager.GetTexture(TextureAtlasses.Tags, t.descriptionInfo.iconName);
        }

        /// <summary>
        /// Fills one material slot. source is the recipe's required resource; data is the material
        /// placed in that grid (material1 or material2), or null.
        /// </summary>
        void MaterialItem(GameObject item, object source, object data, int itemIndex = 0)
        {
            CountedResource sourceRes = source as CountedResource;
            CountedResource materialSlot = data as CountedResource;

            RawImage img = item.FindByNameGetComponent<RawImage>("ResourceIcon");
            RawImage improvedIcon = item.FindByNameGetComponent<RawImage>("ImprovedIcon");
            RawImage wildIcon = item.FindByNameGetComponent<RawImage>("WildIcon");

            // The highlight marks slots that would accept the dragged item or, when nothing is
            // being dragged, the item under the pointer. A slot accepts an item whose resource is
            // the required one or a descendant. With neither item present the highlight is off.
            if (TopLayer.DuringDrag())
            {
                ClientEntityItem draggedItem = TopLayer.GetDraggedItem() as ClientEntityItem;

                Resource draggedResource = draggedItem.GetResource();

                if (DBTypeUtils<Resource>.GetChildrenWithSelf(sourceRes.resourceName).Contains(draggedResource))
                {
                    item.FindByName("Highlight").SetActive(true);
                }
                else
                {
                    item.FindByName("Highlight").SetActive(false);
                }
            }
            else
            {
                if (rolledOverItem != null)
                {
                    Resource rolledOverResource = rolledOverItem.GetResource();

                    if (DBTypeUtils<Resource>.GetChildrenWithSelf(sourceRes.resourceName).Contains(rolledOverResource))
                    {
                        item.FindByName("Highlight").SetActive(true);
                    }
                    else
                    {
                        item.FindByName("Highlight").SetActive(false);
                    }
                }
                else
                {
                    item.FindByName("Highlight").SetActive(false);
                }
            }

            var dd = item.GetComponent<DragDropItem>();

            // A slot counts as filled only when the placed material has the required count and is
            // the required resource or a descendant. A filled slot shows the placed resource in
            // colour with drag group 1. An empty slot shows the required resource in greyscale
            // with drag group 0.
            if (materialSlot != null
                && materialSlot.resourceCount == sourceRes.resourceCount 
                && DBTypeUtils<Resource>.GetChildrenWithSelf(sourceRes.resourceName).Contains(materialSlot.resourceName))
            {
                img.material = null;

                string graphic = materialSlot.resourceName.descriptionInfo.iconName;

                img.texture = AssetManager.GetTexture(TextureAtlasses.Items, graphic);

                if (dd != null) { dd.dragAndDropGroup = 1; }
            }
            else
            {
                img.material = UIManager.Get().grayScale;

                string graphic = sourceRes.resourceName.descriptionInfo.iconName;

                img.texture = AssetManager.GetTexture(TextureAtlasses.Items, graphic);

                if (dd != null) { dd.dragAndDropGroup = 0; }
            }

            TextMeshProUGUI quantity = item.FindByNameGetComponent<TextMeshProUGUI>("Quantity");
            quantity.text = "x" + sourceRes.resourceCount;

            Resource r = sourceRes.resourceName;

            // The badges follow the required resource's type, not the placed material's. A slot
            // may lack the badge images, so each one is checked for null.
            if (r == null || r.resourceType == EResourceType.Normal)
            {
                if (improvedIcon != null)
                {
                    improvedIcon.gameObject.SetActive(false);
                }

                if (wildIcon != null)
                {
                    wildIcon.gameObject.SetActive(false);
                }
            }
            else if(r.resourceType == EResourceType.Improved)
            {
                if (improvedIcon != null)
                {
                    improvedIcon.gameObject.SetActive(true);
                }

                if (wildIcon != null)
                {
                    wildIcon.gameObject.SetActive(false);
                }
            }
            else if (r.resourceType == EResourceType.Wild)
            {
                if (improvedIcon != null)
                {
                    improvedIcon.gameObject.SetActive(false);
                }

                if (wildIcon != null)
                {
                    wildIcon.gameObject.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Dispatches on the entry's type. ResourceCraftingTask is tested before CraftingTask
        /// because a resource task is also a CraftingTask and would otherwise take the general task
        /// path.
        /// </summary>
        void RecipeItem(GameObject item, object source, object data, int itemIndex = 0)
        {
            CraftingRecipe cr = source as CraftingRecipe;
            ResourceCraftingTask crt = source as ResourceCraftingTask;
            CraftingTask ct = source as CraftingTask;

            if (crt != null)
            {
                RecipeItemResourceCraftingTask(item, crt, data, itemIndex);
            }
            else if (cr != null)
            {
                RecipeItemGeneral(item, cr, data, itemIndex);
            }
            else if (ct != null)
            {
                RecipeItemCraftingTaskGeneral(item, ct, data, itemIndex);
            }
        }

        /// <summary>
        /// Fills a recipe entry. When data holds a CraftingTask at this entry's index, the
        /// availability mark and icon come from that task's chosen materials. Otherwise the recipe
        /// itself checks the group's counted resources.
        /// </summary>
        void RecipeItemGeneral(GameObject root, CraftingRecipe cr, object data, int itemIndex = 0)
        {
            RawImage icon = root.FindByNameGetComponent<RawImage>("Icon");
            GameObject noResources = root.FindByName("NoResources");

            var tasks = data as List<CraftingTask>;

            string recipeIcon;

            if (tasks != null
                && tasks.Count > itemIndex)
            {
                var ct = tasks[itemIndex];

                recipeIcon = ct.GetDescriptionInfo().iconName;

                bool enough = true;
                // With two different materials, both stocks must meet their counts: a task needing
                // 3 and 2 against stocks of 3 and 1 is marked as lacking resources. When both
                // materials are the same resource, that resource's stock is compared with the
                // first count.
                if (ct.GetMaterial1() != ct.GetMaterial2())
                {
                    ClientEntity slot1Res = displayGroup.GetResources().Find(o => (o as ClientEntityItem).GetResource() == ct.GetMaterial1());
                    ClientEntity slot2Res = displayGroup.GetResources().Find(o => (o as ClientEntityItem).GetResource() == ct.GetMaterial2());

                    int slot1Count = slot1Res == null ? 0 : (slot1Res as ClientEntityItem).Count;
                    int slot2Count = slot2Res == null ? 0 : (slot2Res as ClientEntityItem).Count;

                    enough = !(slot1Count < ct.GetMaterial1Count()
                        || (slot2Count < ct.GetMaterial2Count()));
                }
                else
                {
                    ClientEntity slot1Res = displayGroup.GetResources().Find(o => (o as ClientEntityItem).GetResource() == ct.GetMaterial1());

                    int required = ct.GetMaterial1Count() + ct.GetMaterial2Count();

                    int slot1Count = slot1Res == null ? 0 : (slot1Res as ClientEntityItem).Count;

                    enough = !(slot1Count < ct.GetMaterial1Count());
                }


                noResources.SetActive(!enough);
            }
            else
            {
                recipeIcon = cr.GetDescriptionInfo().iconName;
                noResources.SetActive(!cr.CanCraftRecipe(displayGroup.GetResourcesAsCounted()));
            }

            // A starred recipe first tries an icon named with the star count appended, so two
            // stars try the icon name followed by 2. When that lookup returns no texture, the
            // plain icon is used.
            string stars = null;
            if (cr.stars > 0)
            {
                stars = recipeIcon + cr.stars;
            }

            Texture2D tex = AssetManager.GetTexture(TextureAtlasses.Items, stars);

            if (tex == null)
            {
                tex = AssetManager.GetTexture(TextureAtlasses.Items, recipeIcon);
            }

            icon.texture = tex;

            Toggle t = root.GetComponent<Toggle>();

            // Selecting the entry clears TaskProject before calling RecipeChange, which builds it
            // again from the recipe or the task.
            t.onValueChanged.RemoveAllListeners();
            t.onValueChanged.AddListener((bool b) =>
            {
                if (!b) { return; }

                TaskProject = null;

                if (tasks != null && tasks.Count > itemIndex)
                {
                    var ct = tasks[itemIndex];
                    RecipeChange(ct);
                }
                else
                {
                    RecipeChange(null);
                }
            });
        }

        /// <summary>
        /// Fills a favourite task entry by finding the unlocked recipe whose source matches the
        /// task's source. When the unlock list is missing or the recipe is not unlocked, it returns
        /// before filling and leaves the cell as it was.
        /// </summary>
        void RecipeItemCraftingTaskGeneral(GameObject root, CraftingTask ct, object data, int itemIndex = 0)
        {
            RawImage icon = root.FindByNameGetComponent<RawImage>("Icon");
            GameObject noResources = root.FindByName("NoResources");

            if (unlocksData.unlockedRecipes == null)
                return;

            CraftingRecipe cr = unlocksData.unlockedRecipes.Find(o => o.recipeSource == ct.source.Get().dbName);

            if (cr == null)
                return;

            string recipeIcon = ct.GetDescriptionInfo().iconName;

            bool enough = true;
            if (ct.GetMaterial1() != ct.GetMaterial2())
            {
                ClientEntity slot1Res = displayGroup.GetResources().Find(o => (o as ClientEntityItem).GetResource() == ct.GetMaterial1());
                ClientEntity slot2Res = displayGroup.GetResources().Find(o => (o as ClientEntityItem).GetResource() == ct.GetMaterial2());

                int slot1Count = slot1Res == null ? 0 : (slot1Res as ClientEntityItem).Count;
                int slot2Count = slot2Res == null ? 0 : (slot2Res as ClientEntityItem).Count;

                enough = !(slot1Count < ct.GetMaterial1Count()
                    || (slot2Count < ct.GetMaterial2Count()));
            }
            else
            {
                ClientEntity slot1Res = displayGroup.GetResources().Find(o => (o as ClientEntityItem).GetResource() == ct.GetMaterial1());

                int required = ct.GetMaterial1Count() + ct.GetMaterial2Count();

                int slot1Count = slot1Res == null ? 0 : (slot1Res as ClientEntityItem).Count;

                enough = !(slot1Count < ct.GetMaterial1Count());
            }


            noResources.SetActive(!enough);


            // The star count comes from the matched recipe, while the icon name comes from the
            // task.
            string stars = null;
            if (cr.stars > 0)
            {
                stars = recipeIcon + cr.stars;
            }

            Texture2D tex = AssetManager.GetTexture(TextureAtlasses.Items, stars);

            if (tex == null)
            {
                tex = AssetManager.GetTexture(TextureAtlasses.Items, recipeIcon);
            }

            icon.texture = tex;

            Toggle t = root.GetComponent<Toggle>();

            t.onValueChanged.RemoveAllListeners();
            t.onValueChanged.AddListener((bool b) =>
            {
                if (!b) { return; }

                TaskProject = null;
                RecipeChange(ct);
            });
        }

        /// <summary>
        /// Fills a resource-crafting entry. A task with no first material, as built in the
        /// Materials tab, asks the task itself whether the group's resources cover it. A task with
        /// two distinct materials checks both stocks; otherwise only the first material's stock is
        /// compared with its count. No star icon variant is tried.
        /// </summary>
        void RecipeItemResourceCraftingTask(GameObject root, ResourceCraftingTask crt, object data, int itemIndex = 0)
        {
            RawImage icon = root.FindByNameGetComponent<RawImage>("Icon");
            GameObject noResources = root.FindByName("NoResources");

            string recipeIcon = crt.GetDescriptionInfo().iconName;

            bool enough = true;
            if (crt.GetMaterial1() == null)
            {
                enough = crt.CanCraftRecipe(displayGroup.GetResourcesAsCounted());
            }
            else if (crt.GetMaterial1() != crt.GetMaterial2()
                && crt.GetMaterial2() != null)
            {
                ClientEntity slot1Res = displayGroup.GetResources().Find(o => (o as ClientEntityItem).GetResource() == crt.GetMaterial1());
                ClientEntity slot2Res = displayGroup.GetResources().Find(o => (o as ClientEntityItem).GetResource() == crt.GetMaterial2());

                int slot1Count = slot1Res == null ? 0 : (slot1Res as ClientEntityItem).Count;
                int slot2Count = slot2Res == null ? 0 : (slot2Res as ClientEntityItem).Count;

                enough = !(slot1Count < crt.GetMaterial1Count()
                    || (slot2Count < crt.GetMaterial2Count()));
            }
            else
            {
                ClientEntity slot1Res = displayGroup.GetResources().Find(o => (o as ClientEntityItem).GetResource() == crt.GetMaterial1());

                int required = crt.GetMaterial1Count() + crt.GetMaterial2Count();

                int slot1Count = slot1Res == null ? 0 : (slot1Res as ClientEntityItem).Count;

                enough = !(slot1Count < crt.GetMaterial1Count());
            }


            noResources.SetActive(!enough);

            Texture2D tex = AssetManager.GetTexture(TextureAtlasses.Items, recipeIcon);

            icon.texture = tex;

            Toggle t = root.GetComponent<Toggle>();

            t.onValueChanged.RemoveAllListeners();
            t.onValueChanged.AddListener((bool b) =>
            {
                if (!b) { return; }

                TaskProject = null;
                RecipeChange(crt);
            });
        }

        /// <summary>
        /// Fills one skill card: icon, name, up to two base essence icons, and how far the current
        /// essence total reaches. The level is the total divided by the skill's cost.
        /// </summary>
        void SkillItem(GameObject item, object source, object data, int itemIndex = 0)
        {
            DBDef.Skill ci = source as DBDef.Skill;

            RawImage skillIcon = item.FindByNameGetComponent<RawImage>("SkillIcon");
            TextMeshProUGUI skillName = item.FindByNameGetComponent<TextMeshProUGUI>("SkillName");

            RawImage essence1Icon = item.FindByNameGetComponent<RawImage>("Essence1Icon");
            RawImage essence2Icon = item.FindByNameGetComponent<RawImage>("Essence2Icon");

            skillIcon.texture = AssetManager.GetTexture(TextureAtlasses.Skills, ci.descriptionInfo.iconName);
            skillName.text = Localization.Get(ci.descriptionInfo.name);

            if (ci.baseEssence != null && ci.baseEssence.Length > 0)
            {
                essence1Icon.gameObject.SetActive(true);
                essence1Icon.texture = AssetManager.GetTexture(TextureAtlasses.Tags, ci.baseEssence[0].tag.descriptionInfo.iconName);

                if (ci.baseEssence.Length > 1)
                {
                    essence2Icon.gameObject.SetActive(true);
                    essence2Icon.texture = AssetManager.GetTexture(TextureAtlasses.Tags, ci.baseEssence[1].tag.descriptionInfo.iconName);
                }
                else
                {
                    essence2Icon.gameObject.SetActive(false);
                }
            }
            else
            {
                essence1Icon.gameObject.SetActive(false);
                essence2Icon.gameObject.SetActive(false);
            }


            FInt currentEssence = GetTotalEssenceValue();
            FInt essenceCost = SkillInstance.GetCost(ci);
            FInt level = currentEssence / essenceCost;

            TextMeshProUGUI label = item.FindByNameGetComponent<TextMeshProUGUI>("CurrentTotalEssence");

            label.text = "<sprite name=EssenceGray> " + currentEssence;

            label.color = currentEssence < essenceCost ? redStars : goldenStars;

            Image stars = item.FindByNameGetComponent<Image>("SkillLevelStars");

            // The star bar shows the level out of 5; Clamp01 keeps it full for levels above five.
            stars.fillAmount = Mathf.Clamp01(level.ToFloat() / 5f);
            stars.color = currentEssence < essenceCost ? redStars : goldenStars;

            // Five requirement labels show the cost times 1 to 5 and turn green once the total
            // reaches them. With cost 20 and total 50, the labels read 20, 40, 60, 80 and 100 with
            // the first two green, the level is 2.5, and the bar is half full.
            for (int i = 1; i <= 5; i++)
            {
                label = item.FindByNameGetComponent<TextMeshProUGUI>("SkillLevelReq" + i);
                label.text = (SkillInstance.GetCost(ci) * i).ToString();
                label.color = SkillInstance.GetCost(ci) * i <= currentEssence ? Color.green : Color.white;
            }
        }

        /// <summary>
        /// Sums every tag total in essenceCounts and applies the recipe's essence boost as a
        /// percentage: totals of 30 and 10 with a boost of 25 give 40 × 125 × 0.01 = 50. With no
        /// recipe or no boost the plain sum is returned, which is zero when no materials are
        /// placed.
        /// </summary>
        FInt GetTotalEssenceValue()
        {
            FInt total = FInt.ZERO;

            foreach (var v in essenceCounts)
            {
                total += v.Value;
            }

            CraftingRecipe cr = GetCraftingRecipe();

            if (cr != null && cr.essenceBoostUnlocked > 0)
            {
                total = total * (100 + cr.essenceBoostUnlocked) * 0.01f;
            }

            return total;
        }

        /// <summary>
        /// Chooses the inventory source. In design mode it builds one entry per resource item at
        /// count -1; otherwise it uses the list returned for the group.
        /// </summary>
        void RebuildInventory()
        {
            if (tgDesign.isOn)
            {
                inventoryItems = new List<ClientEntity>();

                foreach (var item in ItemBase.resourceToItem)
                {
                    ClientEntityItem cei = new ClientEntityItem(item.Value, -1);

                    inventoryItems.Add(cei);
                }
            }
            else
            {
                List<ClientEntity> resources = displayGroup.GetResources();

                inventoryItems = resources;
            }
        }

        /// <summary>
        /// Redraws everything that depends on unlocksData after a later unlock reply. The result
        /// panel is not redrawn here.
        /// </summary>
        void UpdateScreen()
        {
            UpdateRecipeList();
            UpdateInventory();
            UpdateWorkbench();
            UpdateSkillList();
        }

        /// <summary>
        /// Maps the selected recipe-grid entry to a CraftingRecipe. A CraftingRecipe is returned as
        /// it is. A ResourceCraftingTask gives null, so callers treat it as having no recipe. Any
        /// other CraftingTask, such as a favourite, is matched to the unlocked recipe with the same
        /// source name, and gives null if that recipe is not unlocked. The resource check has to
        /// come first, because a resource task is also a CraftingTask.
        /// </summary>
        CraftingRecipe GetCraftingRecipe()
        {
            ICraftingRecipeBase crb = recipesGrid.GetSelectedObject<ICraftingRecipeBase>();

            if (crb == null)
            {
                return null;
            }

            if (crb is CraftingRecipe)
            {
                return crb as CraftingRecipe;
            }
            else if (crb is ResourceCraftingTask)
            {
                return null;
            }
            else if (crb is CraftingTask)
            {
                CraftingTask ct = crb as CraftingTask;
                return unlocksData.unlockedRecipes.Find(k => k.recipeSource == ct.source.Get().dbName);
            }

            return null;
        }

        /// <summary>
        /// With no recipe selected, the whole inventory is shown after passing through the selected
        /// sort script. With a recipe, only items whose resource appears in either material list,
        /// or descends from one, are shown, sorted the same way.
        /// </summary>
        void UpdateInventory()
        {
            var cr = GetCraftingRecipe();

            if (cr == null)
            {
                if (inventoryItems != null)
                {
                    // The dropdown index picks the script at the same position in the sort pack.
                    // The script receives the list and its return value becomes the list shown.
                    int selectedSort = invSort.GetSelectionNR();
                    ScriptInfo func = sortingPack.script[selectedSort];

                    inventoryItems = Globals.CallFunction(func.script, new object[] { inventoryItems })
                        as List<ClientEntity>;
                }

                inventoryGrid.UpdateGrid(inventoryItems);
            }
            else
            {
                //Just pick materials required for crafting
                HashSet<DBDef.Resource> mats = new HashSet<DBDef.Resource>();

                // Each required resource adds itself and all its descendants, so a slot that needs
                // a parent resource also lists items of its children. A resource already in the
                // set is not expanded again.
                foreach (var m in cr.GetUnlockMaterial(0))
                {
                    if (mats.Contains(m.resourceName) != true)
                    {
                        foreach (Resource r in DBTypeUtils<Resource>.GetChildrenWithSelf(m.resourceName))
                        {
                            mats.Add(r);
                        }
                    }
                }

                foreach (var m in cr.GetUnlockMaterial(1))
                {
                    if (mats.Contains(m.resourceName) != true)
                    {
                        foreach (Resource r in DBTypeUtils<Resource>.GetChildrenWithSelf(m.resourceName))
                        {
                            mats.Add(r);
                        }
                    }
                }

                var resources = inventoryItems.FindAll(o => o is ClientEntityItem
                    && mats.Contains((o as ClientEntityItem).GetResource()));

                if (resources != null)
                {
                    int selectedSort = invSort.GetSelectionNR();
                    ScriptInfo func = sortingPack.script[selectedSort];

                    resources = Globals.CallFunction(func.script, new object[] { resources })
                        as List<ClientEntity>;
                }

                inventoryGrid.UpdateGrid(resources);
            }
        }

        /// <summary>
        /// Builds the entries for one mode in the current category, which is read from the
        /// screenCategory field. It returns an empty list when there are no unlocked recipes or
        /// when the mode belongs to no branch of the category, as with MAX.
        /// </summary>
        List<ICraftingRecipeBase> GetRecipeList(Category c, Mode m)
        {
            List<ICraftingRecipeBase> all = new List<ICraftingRecipeBase>();

            if (unlocksData.unlockedRecipes != null)
            {
                if (screenCategory == Category.Crafting)
                {
                    if (m == Mode.Buildings)
                    {
                        DBDef.Tag shipTag = DBDef.TAG.SHIP;

                        foreach (CraftingRecipe r in unlocksData.unlockedRecipes)
                        {
                            if (r.IsBuildingRecipe())
                            {
                                // Building recipes are listed only in a settlement, except the
                                // idol recipe, which is listed anywhere, and recipes with the ship
                                // tag, which are listed wherever the group is next to water.
                                if (!(isVillage || r.GetSource() == (DBDef.BuildingRecipe)DBDef.BUILD_REC.IDOL
                                    || (canBuildBoat &&
                                        Array.Find(r.GetRecipeBase().tags, k =>
                                            (k.tag == shipTag)) != null)))

                                {
                                    continue;
                                }

                                all.Add(r);
                            }
                        }
                    }
                    else if (m == Mode.Equipment)
                    {
                        foreach (CraftingRecipe r in unlocksData.unlockedRecipes)
                        {
                            if (r.IsEquipmentRecipe())
                            {
                                all.Add(r);
                            }
                        }
                    }
                    else if (m == Mode.Favorites)
                    {
                        List<CraftingRecipe> crs = new List<CraftingRecipe>();

                        DBDef.Tag shipTag = DBDef.TAG.SHIP;

                        foreach (CraftingRecipe r in unlocksData.unlockedRecipes)
                        {
                            if (r.IsBuildingRecipe())
                            {
                                if (!(isVillage || r.GetSource() == (DBDef.BuildingRecipe)DBDef.BUILD_REC.IDOL
                                    || (
                                        Array.Find(r.GetRecipeBase().tags, k =>
                                            (k.tag == shipTag)) != null)))

                                {
                                    continue;
                                }

                                crs.Add(r);
                            }
                        }

                        foreach (CraftingRecipe r in unlocksData.unlockedRecipes)
                        {
                            if (r.IsEquipmentRecipe())
                            {
                                crs.Add(r);
                            }
                        }

                        foreach (CraftingTask ct in NavBar.GetFavouriteList())
                        {
                            if (ct is BuildingCraftingTask
                                || ct is ItemCraftingTask)
                            {
                                all.Add(ct);
                            }
                        }
                    }
                }
                else if (screenCategory == Category.Rituals)
                {
                    // Tab visibility and the essence grids are also set here, so this already
                    // happens when HaveRecipes runs in OnStart.
                    categoryTabsCrafting.SetActive(false);
                    categoryTabsCooking.SetActive(false);
                    categoryTabsRituals.SetActive(true);

                    material1EssencesGrid.gameObject.SetActive(false);
                    material2EssencesGrid.gameObject.SetActive(false);

                    if (m == Mode.Rituals)
                    {
                        foreach (CraftingRecipe r in unlocksData.unlockedRecipes)
                        {
                            if (r.IsRitualRecipe())
                            {
                                all.Add(r);
                            }
                        }
                    }
                    else if (m == Mode.Favorites)
                    {
                        foreach (CraftingTask ct in NavBar.GetFavouriteList())
                        {
                            if (ct is RitualsTask)
                            {
                                all.Add(ct);
                            }
                        }
                    }
                }
                else if (screenCategory == Category.Cooking)
                {
                    categoryTabsCrafting.SetActive(false);
                    categoryTabsCooking.SetActive(true);
                    categoryTabsRituals.SetActive(false);

                    material1EssencesGrid.gameObject.SetActive(false);
                    material2EssencesGrid.gameObject.SetActive(false);

                    if (m == Mode.Food)
                    {
                        foreach (CraftingRecipe r in unlocksData.unlockedRecipes)
                        {
                            // Cooking recipes are selected by the prefix of their source name.
                            if (r.recipeSource.StartsWith("ITEM_REC-COOKING"))
                            {
                                all.Add(r);
                            }
                        }
                    }
                    else if (m == Mode.Materials)
                    {
                        // Materials tab: each unlocked name with the resource prefix is looked up
                        // as a resource. Only resources flagged as crafted become entries, each
                        // one a ResourceCraftingTask with no crafting option chosen yet.
                        var resources = unlocksData.unlocks.FindAll(o => o.StartsWith("RES-"));

                        foreach (string s in resources)
                        {
                            Resource r = Globals.GetInstanceFromDB<Resource>(s);

                            if (!r.craftedRes)
                            {
                                continue;
                            }

                            var resourceTask = new ResourceCraftingTask();
                            resourceTask.Populate(r, null);

                            all.Add(resourceTask);
                        }
                    }
                    else if (m == Mode.Favorites)
                    {
                        foreach (CraftingTask ct in NavBar.GetFavouriteList())
                        {
                            if (ct is ResourceCraftingTask
                                || ct is CookingCraftingTask)
                            {
                                all.Add(ct);
                            }
                        }
                    }
                }
            }

            return all;
        }

        /// <summary>
        /// Shows the tab row for the current category and refills the recipe grid from
        /// GetRecipeList. When there are no unlocked recipes the grid is refilled with an empty
        /// list.
        /// </summary>
        void UpdateRecipeList()
        {
            var craftingRecipes = new List<ICraftingRecipeBase>();
            var favouriteRecipes = new List<CraftingTask>();

            if (unlocksData.unlockedRecipes != null)
            {
                if (screenCategory == Category.Crafting)
                {
                    categoryTabsCrafting.SetActive(true);
                    categoryTabsCooking.SetActive(false);
                    categoryTabsRituals.SetActive(false);
                }
                else if (screenCategory == Category.Rituals)
                {
                    categoryTabsCrafting.SetActive(false);
                    categoryTabsCooking.SetActive(false);
                    categoryTabsRituals.SetActive(true);

                    material1EssencesGrid.gameObject.SetActive(false);
                    material2EssencesGrid.gameObject.SetActive(false);
                }
                else if (screenCategory == Category.Cooking)
                {
                    categoryTabsCrafting.SetActive(false);
                    categoryTabsCooking.SetActive(true);
                    categoryTabsRituals.SetActive(false);

                    material1EssencesGrid.gameObject.SetActive(false);
                    material2EssencesGrid.gameObject.SetActive(false);
                }

                craftingRecipes = GetRecipeList(screenCategory, recipesMode);
            }

            recipesGrid.UpdateGrid<ICraftingRecipeBase>((ICraftingRecipeBase)null, craftingRecipes, favouriteRecipes);
        }

        /// <summary>
        /// Runs the full list build for a mode and reports whether it produced any entry.
        /// </summary>
        bool HaveRecipes(Mode mode)
        {
            var list = GetRecipeList(screenCategory, mode);

            return list.Count > 0;
        }

        /// <summary>
        /// A selected resource task shows the crafting option rows in place of the two material
        /// slots. Every other entry uses the slots, which also recomputes the essence state.
        /// </summary>
        void UpdateWorkbench()
        {
            var craftingResult = recipesGrid.GetSelectedObject<ResourceCraftingTask>();

            if (craftingResult != null)
            {
                workbenchMats.SetActive(true);

                //Crafting resource show result options
                UpdateWokbenchCraftingList();
            }
            else
            {
                workbenchMats.SetActive(false);

                //All other recipes need material supply
                UpdateMaterialList();
            }
        }

        /// <summary>
        /// Updates only the highlight objects in both material grids, using the same rule as
        /// MaterialItem, without rebuilding the grids or recomputing essences. Each highlight's
        /// parent is expected to carry a DragDropItem whose item is the slot's required
        /// CountedResource; parents without a DragDropItem are skipped.
        /// </summary>
        void UpdateMaterialListFast()
        {
            var cr = GetCraftingRecipe();

            if (cr != null)
            {
                CountedTag[] es1 = null;
                if (material1 != null)
                {
                    es1 = material1.resourceName.essences;
                }

                CountedTag[] es2 = null;
                if (material2 != null)
                {
                    es2 = material2.resourceName.essences;
                }

                var hls = material1Grid.gameObject.FindAllByName("Highlight");
                hls.AddRange(material2Grid.gameObject.FindAllByName("Highlight"));

                foreach (GameObject v in hls)
                {
                    GameObject g = v.transform.parent.gameObject;
                    DragDropItem ddi = g.GetComponent<DragDropItem>();

                    if (!ddi)
                        continue;

                    var req = ddi.item as CountedResource;

                    if (TopLayer.DuringDrag())
                    {
                        ClientEntityItem draggedItem = TopLayer.GetDraggedItem() as ClientEntityItem;

                        Resource draggedResource = draggedItem.GetResource();

                        if (DBTypeUtils<Resource>.GetChildrenWithSelf(req.resourceName).Contains(draggedResource))
                        {
                            v.SetActive(true);
                        }
                        else
                        {
                            v.SetActive(false);
                        }
                    }
                    else
                    {
                        if (rolledOverItem == null)
                        {
                            v.SetActive(false);
                        }
                        else
                        {
                            Resource rolledOverResource = rolledOverItem.GetResource();

                            if (DBTypeUtils<Resource>.GetChildrenWithSelf(req.resourceName).Contains(rolledOverResource))
                            {
                                v.SetActive(true);
                            }
                            else
                            {
                                v.SetActive(false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lists the ways to craft the selected resource, passing the group's counted resources so
        /// each row can show what the stock allows. It selects the first option when none is
        /// selected.
        /// </summary>
        void UpdateWokbenchCraftingList()
        {
            ResourceCraftingTask selectedCraftingTask = recipesGrid.GetSelectedObject<ResourceCraftingTask>();

            if (selectedCraftingTask == null)
            {
                materialCraftingOptions.UpdateGrid(new List<ResourceRequirements>());
            }
            else
            {
                //Find possible crafting methods
                List<ResourceRequirements> options = ResourceCraftingTask.GetCraftingOptions(selectedCraftingTask.craftedResource);

                materialCraftingOptions.UpdateGrid(options, displayGroup.GetResourcesAsCounted());

                if (materialCraftingOptions.GetSelectedObject<ResourceRequirements>() == null)
                {
                    materialCraftingOptions.SelectItem(0);
                }
            }
        }

        /// <summary>
        /// Redraws both slot grids and their essence grids, and recomputes the essence state that
        /// the skill list and result read: essences, essenceCounts, e1 and e2. With no recipe it
        /// empties the slots, clears the essence collections, and sets both essence tags to grey.
        /// </summary>
        void UpdateMaterialList()
        {
            CraftingRecipe cr = GetCraftingRecipe();

            if (cr == null)
            {
                material1 = null;
                material2 = null;

                material1Grid.UpdateGrid(new List<CountedResource>(), material1);
                material1EssencesGrid.UpdateGrid(new List<CountedTag>(), material1);
                material2Grid.UpdateGrid(new List<CountedResource>(), material2);
                material2EssencesGrid.UpdateGrid(new List<CountedTag>(), material2);

                essences.Clear();
                essenceCounts.Clear();

                e1 = TAG.ESSENCE_GRAY;
                e2 = e1;
            }
            else
            {
                CountedTag[] es1 = null;
                if (material1 != null)
                {
                    es1 = material1.resourceName.essences;
                }

                CountedTag[] es2 = null;
                if (material2 != null)
                {
                    es2 = material2.resourceName.essences;
                }

                material1Grid.UpdateGrid(cr.GetUnlockMaterialSorted(0), material1);
                // An empty slot shows no essences. A filled slot lists its resource's essence
                // tags, and EssenceItem scales them using the material passed as data.
                material1EssencesGrid.UpdateGrid(material1 == null ? null : es1, material1);
                material2Grid.UpdateGrid(cr.GetUnlockMaterialSorted(1), material2);
                material2EssencesGrid.UpdateGrid(material2 == null ? null : es2, material2);

                //Update progress bar
                essences.Clear();
                essenceCounts.Clear();

                // Each essence total is the tag amount × the placed count, × 1.2 for a wild
                // resource, and totals of zero or less are dropped: amount 3, count 5, wild gives
                // 18.
                if (material1 != null)
                {
                    foreach (CountedTag t in material1.resourceName.essences)
                    {
                        float wildMul = 1.0f;

                        if (material1.resourceName.resourceType == EResourceType.Wild)
                        {
                            wildMul = 1.2f;
                        }

                        FInt fTotal = new FInt(t.amount) * material1.resourceCount * wildMul;

                        if (fTotal <= 0)
                        {
                            continue;
                        }

                        essences.Add(t.tag);
                        essenceCounts[t.tag] = fTotal;
                    }
                }

                // The second material's totals are added to any the first material already gave,
                // so a tag carried by both sums the two amounts.
                if (material2 != null)
                {
                    foreach (CountedTag t in material2.resourceName.essences)
                    {
                        float wildMul = 1.0f;

                        if (material2.resourceName.resourceType == EResourceType.Wild)
                        {
                            wildMul = 1.2f;
                        }

                        FInt fTotal = new FInt(t.amount) * material2.resourceCount * wildMul;

                        if (fTotal <= 0)
                        {
                            continue;
                        }

                        if (!essences.Contains(t.tag))
                        {
                            essences.Add(t.tag);
                        }

                        if (!essenceCounts.ContainsKey(t.tag))
                        {
                            essenceCounts[t.tag] = fTotal;
                        }
                        else
                        {
                            essenceCounts[t.tag] += fTotal;
                        }
                    }

                    // Once material2 is placed and at least one essence exists, the grey tag joins
                    // the essences set, so skills that need it pass the filter. It gets no entry
                    // in essenceCounts, so it never adds to the total and never becomes e1 or e2.
                    if (essences.Count > 0)
                    {
                        DBDef.Tag greyTag = DBDef.TAG.ESSENCE_GRAY;
                        essences.Add(greyTag);
                    }
                }

                // Tags are ordered by total, largest first, with ties broken by dbName, and the
                // first two become e1 and e2. Totals of 18 for one tag and 6 for another make the
                // first e1 and the second e2; a single tag fills both.
                var copy = new List<DBDef.Tag>(essenceCounts.Keys);
                copy.Sort
                (
                    delegate(DBDef.Tag a, DBDef.Tag b)
                    {
                        FInt v1 = essenceCounts[a];
                        FInt v2 = essenceCounts[b];

                        if (v1 > v2)
                        {
                            return -1;
                        }
                        else if (v2 > v1)
                        {
                            return 1;
                        }

                        return a.dbName.CompareTo(b.dbName);
                    }
                );

                if (copy.Count == 0)
                {
                    e1 = TAG.ESSENCE_GRAY;
                    e2 = e1;
                }
                else if (copy.Count == 1)
                {
                    e1 = copy[0];
                    e2 = e1;
                }
                else
                {
                    e1 = copy[0];
                    e2 = copy[1];
                }
            }

            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(material1EssencesGrid.transform as RectTransform);
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(material2EssencesGrid.transform as RectTransform);

            // The working task receives its materials only when both slots are filled.
            if (TaskProject != null
                && material1 != null
                && material2 != null)
            {
                TaskProject.Populate(material1, material2);
            }

            // The essence bar is shown only on the cooking screen, and only when some essence is
            // present.
            bool showEssence = (screenCategory == Category.Cooking) && essences.Count > 0;

            essenceProgressBar.gameObject.SetActive(showEssence);

            if (showEssence)
            {
                if (cr.GetSource() is DBDef.ResourceRecipe)
                {
                    var rr = cr.GetSource() as DBDef.ResourceRecipe;

                    // Each material's number of steps to its root resource indexes the recipe's
                    // result chart, and a missing material gets index -1 and contributes 0. The
                    // bar's maximum label is the sum of the two amounts found.
                    int index1 = material1 != null ? DBTypeUtils<Resource>.StepsToRoot(material1.resourceName) : -1;
                    int index2 = material2 != null ? DBTypeUtils<Resource>.StepsToRoot(material2.resourceName) : -1;

                    FInt v1 = FInt.ZERO;

                    if (index1 > -1)
                    {
                        v1 = new FInt(rr.resChart.resResults[index1].amount);
                    }

                    FInt v2 = FInt.ZERO;

                    if (index2 > -1)
                    {
                        v2 = new FInt(rr.resChart.resResults[index2].amount);
                    }

                    FInt maxInt = v1 + v2;

                    TextMeshProUGUI label;

                    label = essenceProgressBar.gameObject.FindByNameGetComponent<TextMeshProUGUI>("MinEssence");
                    label.text = "0";

                    label = essenceProgressBar.gameObject.FindByNameGetComponent<TextMeshProUGUI>("MaxEssence");
                    label.text = maxInt.ToInt().ToString();

                    label = essenceProgressBar.gameObject.FindByNameGetComponent<TextMeshProUGUI>("CurrentEssence");
                    label.text = string.Empty;

                    FInt currentEssence = GetTotalEssenceValue();

                    // The bar value reflects how many slots are filled, not the essence total: 0
                    // with both empty, 0.5 with one filled, 1 with both filled.
                    if (index1 + index2 == -2)
                    {
                        essenceProgressBar.value = 0f;
                    }
                    else if(index1 == -1 || index2 == -1)
                    {
                        essenceProgressBar.value = 0.5f;
                    }
                    else
                    {
                        essenceProgressBar.value = 1f;
                    }
                }
                else
                {
                    Debug.LogError("[ERROR]Progress for non-resource recipe");
                }
            }
        }

        /// <summary>
        /// Works only on the crafting screen. With a recipe and both materials, it lists the skills
        /// from the recipe's skill pack whose base essences are all present; for item tasks it also
        /// adds skills from the GenerateSkills script built from e1 and e2. Any other state empties
        /// the grid and clears the skill. It then selects the earlier skill if it is still listed,
        /// or the first skill, and instantiates it at the level the essence allows.
        /// </summary>
        void UpdateSkillList()
        {
            assignSkill.SetActive(screenCategory == Category.Crafting);

            if (screenCategory != Category.Crafting) { return; }

            CraftingRecipe cr = GetCraftingRecipe();

            if (cr != null && material1 != null && material2 != null)
            {
                SkillPack skillPack;

                // Item tasks read the pack from the item recipe; any other task is treated as a
                // building recipe.
                if (taskProject is ItemCraftingTask)
                {
                    var ir = cr.GetSourceAsRecipe<DBDef.ItemRecipe>();

                    skillPack = ir.skills;
                }
                else
                {
                    var br = cr.GetSourceAsRecipe<DBDef.BuildingRecipe>();

                    skillPack = br.skills;
                }

                List<DBDef.Skill> available = new List<DBDef.Skill>();

                if (skillPack != null)
                {
                    // A pack that is not among the loaded packs logs an error and returns before
                    // the grid, the selection or the skill instance are updated.
                    if (!SkillInstance.skillPacks.ContainsKey(skillPack))
                    {
                        Debug.LogError("[ERROR]Missing skillpack " + skillPack);
                        return;
                    }

                    var availableSkills = SkillInstance.skillPacks[skillPack];

                    foreach (DBDef.Skill orderSkill in availableSkills)
                    {
                        bool haveEssences = true;

                        foreach (CountedTag orderSkillTag in orderSkill.baseEssence)
                        {
                            if (!essences.Contains(orderSkillTag.tag))
                            {
                                haveEssences = false;
                                break;
                            }
                        }

                        if (!haveEssences)
                        {
                            continue;
                        }

                        available.Add(orderSkill);
                    }
                }

                if (material1 != null && taskProject is ItemCraftingTask)
                {
                    var ir = cr.GetSourceAsRecipe<DBDef.ItemRecipe>();

                    available.AddRange(Globals.CallFunction("GenerateSkills", new object[] { ir, e1, e2, (short)0 }) as List<DBDef.Skill>);
                }

                assignSkillGrid.UpdateGrid(available);

                DBDef.Skill currentlyAssignedSkill;

                // With no prior choice, the first skill is selected. Otherwise the prior choice is
                // selected again when it is still listed.
                if (assignedSkill == null)
                {
                    assignSkillGrid.SelectItem(0);
                    currentlyAssignedSkill = assignSkillGrid.GetSelectedObject<DBDef.Skill>();

                    assignedSkill = currentlyAssignedSkill;
                }
                else
                {
                    int assignedSkillIndex = available.IndexOf(assignedSkill);

                    if (assignedSkillIndex >= 0)
                    {
                        // SelectItem takes a position on the current page, so the page offset is
                        // subtracted from the list index. When the earlier skill is no longer
                        // listed, whatever the grid has selected is taken instead.
                        assignSkillGrid.SelectItem(assignedSkillIndex - assignSkillGrid.GetPageIndexOffset());
                    }

                    assignSkillGrid.onSelectionChange = SkillSelectionChange;

                    currentlyAssignedSkill = assignSkillGrid.GetSelectedObject<DBDef.Skill>();

                    assignedSkill = currentlyAssignedSkill;
                }

                //Instantiate selected skill
                if (currentlyAssignedSkill != null)
                {
                    // The level is the essence total divided by the skill's cost, so 50 over 20
                    // gives 2.5.
                    FInt currentEssence = GetTotalEssenceValue();
                    FInt level = currentEssence / SkillInstance.GetCost(assignedSkill);
                    assignedSkillIntance = SkillInstance.Instantiate(currentlyAssignedSkill, level);
                }
                else
                {
                    assignedSkillIntance = null;
                }
            }
            else
            {
                assignSkillGrid.UpdateGrid(new List<DBDef.Skill>());
                assignedSkill = null;
                assignedSkillIntance = null;
            }
        }

        /// <summary>
        /// Runs when the sort dropdown changes and re-sorts the inventory with the chosen script.
        /// </summary>
        void OnFiltersChanged(object obj)
        {
            UpdateInventory();
        }

        /// <summary>
        /// Shows the item preview for an equipment recipe. With no skill it hides the panel and
        /// disables Confirm. Otherwise it writes the materials and skill into the task, then reads
        /// the resulting item for name, icon, hand slots, description, weight, cost, value with the
        /// skill applied, pack size and failure chance.
        /// </summary>
        void UpdateEquipmentResult()
        {
            resultEquipment.SetActive(true);
            resultResource.SetActive(false);

            if (assignedSkill == null)
            {
                resultName.text = string.Empty;
                resultEquipment.SetActive(false);
                btConfirm.interactable = false;
            }
            else
            {
                CraftingRecipe cr = GetCraftingRecipe();

                taskProject.Populate(material1, material2);

                (taskProject as ItemCraftingTask).SetSkill(assignedSkill);

                resultEquipment.SetActive(true);

                ItemCrafted item = taskProject.GetLibrarySource() as ItemCrafted;
                resultName.text = Localization.Get(item.GetDescriptionInfo().name);

                RawImage itemImage = resultEquipment.FindByNameGetComponent<RawImage>("Result");
                itemImage.texture = AssetManager.GetTexture(TextureAtlasses.Items, item.GetDescriptionInfo().iconName);

                Image oneHanded = resultEquipment.FindByNameGetComponent<Image>("1Handed");
                Image twoHanded = resultEquipment.FindByNameGetComponent<Image>("2Handed");

                //Setup weapon slot images
                if (item is ItemCraftedEquipment)
                {
                    ItemCraftedEquipment ice = item as ItemCraftedEquipment;

                    int slotsNeeded = ice.HandSlots();

                    oneHanded.gameObject.SetActive(slotsNeeded == 1);
                    twoHanded.gameObject.SetActive(slotsNeeded == 2);
                }
                else
                {
                    oneHanded.gameObject.SetActive(false);
                    twoHanded.gameObject.SetActive(false);
                }

                ClientEntityItem cei = new ClientEntityItem(item, 1);

                FInt currentEssence = GetTotalEssenceValue();

                FInt skillCost = SkillInstance.GetCost(assignedSkill);


                FInt level = currentEssence / skillCost;

                TextMeshProUGUI label;

                label = resultEquipment.FindByNameGetComponent<TextMeshProUGUI>("Description");
                label.text = Localization.Get(item.GetDescriptionInfo().description);

                label = resultEquipment.FindByNameGetComponent<TextMeshProUGUI>("ItemWeight");
                label.text = item.weight.ToString();

                label = resultEquipment.FindByNameGetComponent<TextMeshProUGUI>("ProdutionCost");
                label.text = item.GetCraftingCost().ToString();

                label = resultEquipment.FindByNameGetComponent<TextMeshProUGUI>("ItemValue");
                cei.CalculateValueIncludingSkill(SkillInstance.Instantiate(assignedSkill, level));
                label.text = cei.GetValue(null).ToString();

                label = resultEquipment.FindByNameGetComponent<TextMeshProUGUI>("PackSize");
                label.text = taskProject.packSize.ToString();
                label = resultEquipment.FindByNameGetComponent<TextMeshProUGUI>("FailureChance");
                // The failure chance is a fraction shown as a rounded percentage: 0.15 is shown as
                // 15%.
                label.text = Mathf.RoundToInt(item.GetResourceType().chanceToFail * 100f) + "%";

                // The skill data carries the level (essence total over cost) and the resource
                // type's delay, and fills both the skill and the subskill tooltips.
                NetSkillData nd = new NetSkillData(assignedSkill.dbName, level, 0, item.GetResourceType().delay);

                GameObject temp = resultEquipment.FindByName("Skill");
                GameObject temp2 = resultEquipment.FindByName("Subskills");

                temp.SetActive(true);
                temp2.SetActive(true);

                DynamicItem.Fill(temp, nd, DynamicItem.MODE.ItemSkillTooltip);
                DynamicItem.Fill(temp2, nd, DynamicItem.MODE.ItemSubskillTooltipRoot);

                // Confirm needs at least one full level, meaning an essence total at or above the
                // skill's cost.
                btConfirm.interactable = currentEssence >= skillCost;
            }
        }

        /// <summary>
        /// Same preview for a building recipe, with no hand-slot icons and the building's base
        /// value in place of a skill-adjusted value. The failure chance label is filled only when
        /// it exists.
        /// </summary>
        void UpdateBuildingResult()
        {
            resultEquipment.SetActive(true);
            resultResource.SetActive(false);

            if (assignedSkill == null)
            {
                resultName.text = string.Empty;
                resultEquipment.SetActive(false);
                btConfirm.interactable = false;
            }
            else
            {
                CraftingRecipe cr = GetCraftingRecipe();

                taskProject.Populate(material1, material2);

                (taskProject as BuildingCraftingTask).SetSkill(assignedSkill);

                resultEquipment.SetActive(true);

                ItemCrafted building = taskProject.GetLibrarySource() as ItemCrafted;
                resultName.text = Localization.Get(building.GetDescriptionInfo().name);

                RawImage result = resultEquipment.FindByNameGetComponent<RawImage>("Result");
                result.texture = AssetManager.GetTexture(TextureAtlasses.Items, building.GetDescriptionInfo().iconName);

                Image oneHanded = resultEquipment.FindByNameGetComponent<Image>("1Handed");
                Image twoHanded = resultEquipment.FindByNameGetComponent<Image>("2Handed");
                oneHanded.gameObject.SetActive(false);
                twoHanded.gameObject.SetActive(false);

                TextMeshProUGUI label;

                label = resultEquipment.FindByNameGetComponent<TextMeshProUGUI>("Description");
                label.text = Localization.Get(building.GetDescriptionInfo().description);

                label = resultEquipment.FindByNameGetComponent<TextMeshProUGUI>("ItemWeight");
                label.text = building.weight.ToString();

                label = resultEquipment.FindByNameGetComponent<TextMeshProUGUI>("ProdutionCost");
                label.text = building.GetCraftingCost().ToString();

                label = resultEquipment.FindByNameGetComponent<TextMeshProUGUI>("ItemValue");
                label.text = building.GetBaseValue().ToString();

                label = resultEquipment.FindByNameGetComponent<TextMeshProUGUI>("PackSize");
                label.text = taskProject.packSize.ToString();

                label = resultEquipment.FindByNameGetComponent<TextMeshProUGUI>("FailureChance");
                if (label != null)
                {
                    label.text = Mathf.RoundToInt(building.GetResourceType().chanceToFail * 100f) + "%";
                }

                GameObject skill = resultEquipment.FindByName("Skill");

                result = skill.FindByNameGetComponent<RawImage>("SkillIcon");
                result.texture = AssetManager.GetTexture(TextureAtlasses.Skills, assignedSkill.descriptionInfo.iconName);

                FInt currentEssence = GetTotalEssenceValue();
                FInt skillCost = SkillInstance.GetCost(assignedSkill);

                FInt level = currentEssence / skillCost;

                NetSkillData nd = new NetSkillData(assignedSkill.dbName, level, 0, building.GetResourceType().delay);

                GameObject temp = resultEquipment.FindByName("Skill");
                GameObject temp2 = resultEquipment.FindByName("Subskills");

                temp.SetActive(true);
                temp2.SetActive(true);

                DynamicItem.Fill(temp, nd, DynamicItem.MODE.ItemSkillTooltip);
                DynamicItem.Fill(temp2, nd, DynamicItem.MODE.ItemSubskillTooltipRoot);

                btConfirm.interactable = currentEssence >= skillCost;
            }
        }

        /// <summary>
        /// Ritual preview. It writes the materials into the task and shows the recipe's name with
        /// the task's icon, description and required work. The pack size, weight and type elements
        /// are hidden and the weight text is cleared.
        /// </summary>
        void UpdateRitualResult()
        {
            resultEquipment.SetActive(false);
            resultResource.SetActive(true);

            resourceResultEssences.gameObject.SetActive(false);

            CraftingRecipe cr = GetCraftingRecipe();

            taskProject.Populate(material1, material2);
            resultName.text = Localization.Get(cr.GetDescriptionInfo().name);

            RawImage img = resultResource.FindByNameGetComponent<RawImage>("Result");
            img.texture = AssetManager.GetTexture(taskProject.GetDescriptionInfo().iconName);

            TextMeshProUGUI label = resultResource.FindByNameGetComponent<TextMeshProUGUI>("Description");
            label.text = Localization.Get(taskProject.GetDescriptionInfo().description);

            resourceResult.SetActive(true);

            ItemRecipe ir = cr.GetSource() as ItemRecipe;

            GameObject packSizeIcon = resultResource.FindByName("PackSizeIcon");
            packSizeIcon.SetActive(false);

            GameObject weightIcon = resultResource.FindByName("WeightIcon");
            weightIcon.SetActive(false);

            GameObject tipeListItem = resultResource.FindByName("TypeWrapper");
            tipeListItem.SetActive(false);


            GameObject divider = resultResource.FindByName("Divider");
            divider.SetActive(false);

            label = resultResource.FindByNameGetComponent<TextMeshProUGUI>("ProdutionCost");
            label.text = taskProject.requiredWork.ToString();

            label = resultResource.FindByNameGetComponent<TextMeshProUGUI>("ItemWeight");
            label.text = string.Empty;
        }

        /// <summary>
        /// Cooking preview built from the item the task produces: name, icon, description, pack
        /// size, required work, weight, and a type icon.
        /// </summary>
        void UpdateCookingResult()
        {
            resultEquipment.SetActive(false);
            resultResource.SetActive(true);

            resourceResultEssences.gameObject.SetActive(false);

            CraftingRecipe cr = GetCraftingRecipe();

            taskProject.Populate(material1, material2);

            ItemBase item = taskProject.GetLibrarySource();

            resultName.text = Localization.Get(item.GetDescriptionInfo().name);

            RawImage img = resultResource.FindByNameGetComponent<RawImage>("Result");
            img.texture = AssetManager.GetTexture(TextureAtlasses.Items, item.GetDescriptionInfo().iconName);

            TextMeshProUGUI label = resultResource.FindByNameGetComponent<TextMeshProUGUI>("Description");
            label.text = Localization.Get(item.GetDescriptionInfo().description);

            resourceResult.SetActive(true);

            ItemRecipe ir = cr.GetSource() as ItemRecipe;

            label = resultResource.FindByNameGetComponent<TextMeshProUGUI>("PackSize");
            label.text = taskProject.packSize.ToString();
            label = resultResource.FindByNameGetComponent<TextMeshProUGUI>("ProdutionCost");
            label.text = taskProject.requiredWork.ToString();

            label = resultResource.FindByNameGetComponent<TextMeshProUGUI>("ItemWeight");
            label.text = item.weight.ToString();

            RawImage type = resultResource.FindByNameGetComponent<RawImage>("TypeListItem");
            // The food icon wins when an item has both attributes; with neither, the type icon is
            // hidden.
            if (item.attributes.GetFinal(TAG.FOOD) > 0)
            {
                type.texture = AssetManager.GetTexture(TextureAtlasses.Tags, ((DBDef.Tag)TAG.FOOD).descriptionInfo.iconName);
            }
            else if (item.attributes.GetFinal(TAG.FUEL) > 0)
            {
                type.texture = AssetManager.GetTexture(TextureAtlasses.Tags, ((DBDef.Tag)TAG.FUEL).descriptionInfo.iconName);
            }
            else
            {
                type.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Preview for a resource task. The resource panel stays hidden unless TaskProject is a
        /// ResourceCraftingTask, as it is after a crafting option row is chosen. The pack size is
        /// read with no option given.
        /// </summary>
        void UpdateResourceResult()
        {
            resultEquipment.SetActive(false);

            if (taskProject == null
                || !(taskProject is ResourceCraftingTask))
            {
                resultResource.SetActive(false);
            }
            else
            {
                resultResource.SetActive(true);

                var rt = taskProject as ResourceCraftingTask;
                var r = rt.craftedResource.Get();
                ItemBase item = ItemBase.resourceToItem[r];

                resultName.text = Localization.Get(item.GetDescriptionInfo().name);

                RawImage img = resultResource.FindByNameGetComponent<RawImage>("Result");
                img.texture = AssetManager.GetTexture(TextureAtlasses.Items, item.GetDescriptionInfo().iconName);

                TextMeshProUGUI label = resultResource.FindByNameGetComponent<TextMeshProUGUI>("Description");
                label.text = Localization.Get(item.GetDescriptionInfo().description);

                label = resultResource.FindByNameGetComponent<TextMeshProUGUI>("PackSize");
                label.text = rt.GetPackSizeClient(null).ToString();
                label = resultResource.FindByNameGetComponent<TextMeshProUGUI>("ProdutionCost");
                label.text = rt.requiredWork.ToString();

                label = resultResource.FindByNameGetComponent<TextMeshProUGUI>("ItemWeight");
                label.text = item.weight.ToString();

                RawImage type = resultResource.FindByNameGetComponent<RawImage>("TypeListItem");
                if (item.attributes.GetFinal(TAG.FOOD) > 0)
                {
                    type.texture = AssetManager.GetTexture(TextureAtlasses.Tags, ((DBDef.Tag)TAG.FOOD).descriptionInfo.iconName);
                }
                else if (item.attributes.GetFinal(TAG.FUEL) > 0)
                {
                    type.texture = AssetManager.GetTexture(TextureAtlasses.Tags, ((DBDef.Tag)TAG.FUEL).descriptionInfo.iconName);
                }
                else
                {
                    type.gameObject.SetActive(false);
                }

                // The essence grid receives a one-unit counted resource, so EssenceItem scales
                // each amount by 1, and by 1.2 for a wild resource.
                CountedResource cr = new CountedResource();
                cr.resourceName = r;
                cr.resourceCount = 1;

                resourceResultEssences.UpdateGrid(r.essences, cr);
            }
        }

        /// <summary>
        /// Refreshes the result panel, Confirm and the favourite toggle. The title comes from the
        /// recipe, then from the resource task, then from a prompt. A resource task always gets the
        /// resource preview. Other entries need a recipe and both materials, and then dispatch on
        /// category and recipe kind.
        /// </summary>
        void UpdateResult()
        {
            ICraftingRecipeBase crb = recipesGrid.GetSelectedObject<ICraftingRecipeBase>();

            ResourceCraftingTask resCraftTask = crb as ResourceCraftingTask;
            CraftingRecipe recipe = GetCraftingRecipe();

            if (recipe != null)
            {
                resultName.text = Localization.Get(recipe.GetDescriptionInfo().name);
            }
            else if (resCraftTask != null)
            {
                resultName.text = Localization.Get(resCraftTask.GetDescriptionInfo().name);
            }
            else
            {
                resultName.text = Localization.Get("UI_SELECT_RECIPE");
            }

            // Confirm starts enabled for any resource task, or for a task that has both materials.
            // The previews below can disable it again when no skill is chosen or the essence total
            // falls short.
            btConfirm.interactable = taskProject is ResourceCraftingTask || (taskProject != null
                && taskProject.GetMaterial1() != null
                && taskProject.GetMaterial2() != null);

            if (resCraftTask != null)
            {
                UpdateResourceResult();
            }
            else if (recipe == null || material1 == null || material2 == null)
            {
                resultEquipment.SetActive(false);
                resultResource.SetActive(false);
            }
            else
            {
                // Crafting splits into the building and equipment previews; a recipe that is
                // neither leaves both panels as they were.
                if (screenCategory == Category.Crafting)
                {
                    if (recipe.IsBuildingRecipe())
                    {
                        UpdateBuildingResult();
                    }
                    else if (recipe.IsEquipmentRecipe())
                    {
                        UpdateEquipmentResult();
                    }
                }
                else if (screenCategory == Category.Cooking)
                {
                    // The cooking preview runs only when the task was built from an item recipe.
                    if (taskProject.GetRecipe<ItemRecipe>() != null)
                    {
                        UpdateCookingResult();
                    }
                }
                else if (screenCategory == Category.Rituals)
                {
                    UpdateRitualResult();
                }
            }

            // Listeners are removed before isOn is set, so that showing the stored state does not
            // add or remove a favourite. The toggle is on when some favourite is Similar to the
            // current task.
            tgSetFav.onValueChanged.RemoveAllListeners();
            tgSetFav.isOn = NavBar.GetFavouriteList().Find(o => o.Similar(taskProject)) != null;

            // Turning the toggle on stores a deep copy of the task when no similar favourite
            // exists; turning it off removes the matching favourite.
            tgSetFav.onValueChanged.AddListener((bool b) =>
            {
                var found = NavBar.GetFavouriteList().Find(o => o.Similar(taskProject));

                if (b && found == null)
                {
                    NavBar.GetFavouriteList().Add(ProtoBuf.Serializer.DeepClone(taskProject));
                }
                else if (!b && found != null)
                {
                    NavBar.GetFavouriteList().Remove(found);

                }

                // Favourite tab availability is recomputed for each favourite in turn, so the last
                // entry in the list sets the final state. An entry without a source enables only
                // the cooking favourites tab, and an empty list leaves the tabs unchanged.
                foreach (var ct in NavBar.GetFavouriteList())
                {
                    if (ct.source != null)
                    {
                        var crecipe = unlocksData.unlockedRecipes.Find(o => (ct.source != null) && o.recipeSource == ct.source.dbName);

                        tgCategoryFavouritesCraft.interactable = crecipe != null;
                        tgCategoryFavouritesCook.interactable = crecipe != null;
                        tgCategoryFavouritesRituals.interactable = crecipe != null;
                    }
                    else
                    {
                        tgCategoryFavouritesCraft.interactable = false;
                        tgCategoryFavouritesCook.interactable = true;
                        tgCategoryFavouritesRituals.interactable = false;
                    }
                }

                // While the favourites tab is open, its list is rebuilt at once to show the
                // change.
                if (recipesMode == Mode.Favorites)
                {
                    UpdateRecipeList();
                }

            });

            // Favouriting is allowed exactly when confirming is.
            tgSetFav.interactable = btConfirm.interactable;
        }

        /// <summary>
        /// Tabs of the recipe list. MAX is the starting value and matches no tab.
        /// </summary>
        enum Mode
        {
            Buildings,
            Equipment,
            Food,
            Materials,
            Rituals,
            Favorites,
            MAX,
        }

        /// <summary>
        /// Fills a subskill row: challenge type image, icon, name, targeting, trigger and damage
        /// icons with their tooltips, attack text, attribute icons and delay. The attack text and
        /// attribute icons are computed from assignedSkillIntance, so a skill has to be
        /// instantiated first.
        /// </summary>
        void SubskillItem(GameObject item, object source, object data, int itemIndex = 0)
        {
            Subskill ci = source as Subskill;
            RawImage skillIcon;

            Image challengeType = item.FindByNameGetComponent<Image>("ChallengeType");
            challengeType.sprite = ImageLibrary.GetChallengeImage(ci);

            // The challenge image is hidden when the subskill lists no challenge types.
            if (ci.challengeTypes == null || ci.challengeTypes.Length == 0)
            {
                challengeType.gameObject.SetActive(false);
            }
            else
            {
                challengeType.gameObject.SetActive(true);
            }

            skillIcon = item.FindByNameGetComponent<RawImage>("SubskillIcon");
            skillIcon.texture = AssetManager.GetTexture(TextureAtlasses.Skills, ci.descriptionInfo.iconName);

            TextMeshProUGUI subskillName = item.FindByNameGetComponent<TextMeshProUGUI>("SubskillName");
            subskillName.text = Localization.Get(ci.descriptionInfo.name);

            skillIcon = item.FindByNameGetComponent<RawImage>("TargetIcon");
            skillIcon.texture = TagUtils.GetTargetingTexture(ci as DBDef.Subskill);
            TagUtils.ApplyTargetingTagTooltip(ci as DBDef.Subskill, skillIcon.gameObject);

            skillIcon = item.FindByNameGetComponent<RawImage>("TriggerTypeIcon");
            skillIcon.texture = TagUtils.GetTriggerTexture(ci as DBDef.Subskill);
            TagUtils.ApplyTriggerTagTooltip(ci as DBDef.Subskill, skillIcon.gameObject);

            skillIcon = item.FindByNameGetComponent<RawImage>("DamageTypeIcon");
            skillIcon.texture = TagUtils.GetDamageTexture(ci as DBDef.Subskill);
            TagUtils.ApplyDamageTagTooltip(ci as DBDef.Subskill, skillIcon.gameObject);

            subskillName = item.FindByNameGetComponent<TextMeshProUGUI>("AttackPower");
            Multitype<SkillInstance, DBDef.Subskill, ClientEntityCharacter> dh = new Multitype<SkillInstance, DBDef.Subskill, ClientEntityCharacter>(assignedSkillIntance, ci, null);

            if (ci.shortInfo != null)
            {
                subskillName.text = Localization.Get(ci.shortInfo.attackInfo, true, dh);
            }

            skillIcon = item.FindByNameGetComponent<RawImage>("Attribute1Icon");
            skillIcon.texture = dh.t0.GetCurrentSkillAttributes()[ci, true].GetMainAttributeTexture(ci);

            skillIcon = item.FindByNameGetComponent<RawImage>("Attribute2Icon");
            skillIcon.texture = dh.t0.GetCurrentSkillAttributes()[ci, true].GetSecondaryAttributeTexture(ci);

            subskillName = item.FindByNameGetComponent<TextMeshProUGUI>("Delay");

            // The delay shows as a number only for skills that use delay; otherwise it shows two
            // dashes.
            if (TagUtils.IsSkillUsingDelay(ci))
            {
                subskillName.text = new FInt(ci.delay).ToString();
            }
            else
            {
                subskillName.text = "--";
            }
        }

        /// <summary>
        /// Resets the slots and the skill, then rebuilds TaskProject for the new selection. In the
        /// favourites tab the chosen task is deep copied so edits do not alter the stored
        /// favourite, and a general task also restores its materials and skill. In other tabs a new
        /// task is made from the selected recipe's source. The refresh order follows the same
        /// reasoning as in DropEvent.
        /// </summary>
        void RecipeChange(object o)
        {
            CraftingRecipe cr = GetCraftingRecipe();

            assignedSkill = null;
            material1 = null;
            material2 = null;
            material1Grid.UpdateGrid(new List<CountedResource>(), material1);
            material2Grid.UpdateGrid(new List<CountedResource>(), material2);

            if (recipesMode == Mode.Favorites)
            {
                if (o is ResourceCraftingTask)
                {
                    // Clears any option row still selected from a previous resource.
                    materialCraftingOptions.Unselect();

                    TaskProject = ProtoBuf.Serializer.DeepClone(o as CraftingTask);
                }
                else if (o is CraftingTask)
                {
                    TaskProject = ProtoBuf.Serializer.DeepClone(o as CraftingTask);

                    material1 = new CountedResource();
                    material1.resourceCount = TaskProject.GetMaterial1Count();
                    material1.resourceName = TaskProject.GetMaterial1();

                    material2 = new CountedResource();
                    material2.resourceCount = TaskProject.GetMaterial2Count();
                    material2.resourceName = TaskProject.GetMaterial2();

                    if (TaskProject.skill != null)
                    {
                        assignedSkill = TaskProject.skill.Get();
                    }
                }
            }
            else if (cr != null)
            {
                TaskProject = CraftingTask.FactoryFrom(cr.GetSource());
            }

            UpdateWorkbench();
            UpdateInventory();
            UpdateSkillList();
            UpdateResult();
        }

        /// <summary>
        /// Handles clicks in the skill grid. It stores the selected skill, selecting the first one
        /// when none was assigned, instantiates it at the essence-derived level or clears the
        /// instance, and redraws the result.
        /// </summary>
        void SkillSelectionChange(object o)
        {
            //Choose first skill by default
            if (assignedSkill == null)
            {
                assignSkillGrid.SelectItem(0);
            }

            DBDef.Skill currentlyAssignedSkill = assignSkillGrid.GetSelectedObject<DBDef.Skill>();

            assignedSkill = currentlyAssignedSkill;

            if (currentlyAssignedSkill != null)
            {
                FInt currentEssence = GetTotalEssenceValue();
                FInt level = currentEssence / SkillInstance.GetCost(assignedSkill);
                assignedSkillIntance = SkillInstance.Instantiate(currentlyAssignedSkill, level);
            }
            else
            {
                assignedSkillIntance = null;
            }

            UpdateResult();
        }
    }
}
