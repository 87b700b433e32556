/*
 * Builds and refreshes the advancement screen, where four research boards (resources, items, food,
 * buildings and rituals) show database entries as nodes laid out in rings around a centre and
 * linked to their parents. PreStart registers for NOUnlocks replies, requests one from the server,
 * then waits until the first reply fills unlocksData. OnStart can then lay out every board once
 * through InitializeScreen and InitializePanel. Later replies replace unlocksData and call
 * UpdateScreen, which restyles the existing nodes held in unlockToGO and recolours the lines in
 * connectingLines. Clicking a node runs Click, which checks unlock state, parents and points and
 * opens the matching unlock popup.
 */
using DBDef;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Thea2.Common;
using Thea2.General;
using PrinoVio;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Thea2.Client
{
    /// <summary>
    /// Screen component whose public fields are scene references; each category branch in
    /// ButtonClick shows its own board and hides the other three.
    /// </summary>
    public class Advancement : ScreenBase
    {
        public Button btClose;
        public TextMeshProUGUI advancementPoints;
        public TextMeshProUGUI heading;

        public Toggle tgCategoryResources;
        public Toggle tgCategoryItems;
        public Toggle tgCategoryBuildingsAndRituals;
        public Toggle tgCategoryFood;

        /// <summary>
        /// Latest NOUnlocks reply, null until the first reply arrives, which PreStart waits for;
        /// its unlocks list holds the dbName of each unlocked entry and unlockPoints the spendable
        /// points.
        /// </summary>
        private NOUnlocks unlocksData;

        /// <summary>
        /// Each board has a child named Links that InitializeScreen hands to LineConnector before
        /// that board's panel is built.
        /// </summary>
        public GameObject boardResources, boardItem, boardBuilding, boardFood;

        public GameObject p_popupUnlockItem;
        public GameObject p_popupUnlockResource;
        public GameObject p_popupUnlockRitual;
        public GameObject p_popupUnlockBuilding;
        public GameObject p_popupUnlockFood;

        /// <summary>
        /// Assigned to a node icon's material when the node cannot be unlocked yet;
        /// PopulateNodeTyped resets the material to null first on every call.
        /// </summary>
        public Material researchGrayScale;
        public Texture2D linkTextureAliaser;

        /// <summary>
        /// Template nodes, one per board. InitializePanel clones a template for every entry of its
        /// panel under the template's parent and then destroys the template, so each template
        /// serves one layout only.
        /// </summary>
        public Button btResourceResearchItem, btItemResearchItem, btBuildingAndRitualResearchItem, btFoodResearchItem;

        /// <summary>
        /// Ring spacing in local units: layer 0 sits at circleRadius times the panel's
        /// radiusMultiplier, and each later layer i adds i times circleRadius. Example: resources
        /// (multiplier 1) put layer 0 at 160 and layer 1 at 320.
        /// </summary>
        private int circleRadius = 160;
        /// <summary>
        /// Base angle in degrees between siblings that share a parent set. It is divided by the
        /// panel's horizontalSpreadMultiplier, so items and food (1.3) use about 13.85 degrees and
        /// buildings (0.8) use 22.5.
        /// </summary>
        private float spreadAngleDistance = 18;
        /// <summary>
        /// Maps each laid-out entry to its node across all four panels; UpdateScreen walks it to
        /// restyle nodes and InitializePanel uses it to find parent nodes when drawing links.
        /// </summary>
        private Dictionary<DBClass, GameObject> unlockToGO = new Dictionary<DBClass, GameObject>();

        /// <summary>
        /// Each link line with its two end entries: t0 is the parent, or the node itself for a
        /// first-layer link to the board centre. t1 is the child, and is null for first-layer
        /// links.
        /// </summary>
        public Dictionary<Vectrosity.VectorLine, Multitype<DBClass, DBClass>> connectingLines = new Dictionary<Vectrosity.VectorLine, Multitype<DBClass, DBClass>>();
        public override IEnumerator PreStart()
        {
            // The listener is registered before the request is sent, so the reply cannot arrive
            // unheard; RecivedUnlocks stores it.
            MHEventSystem.RegisterListener<NOUnlocks>(RecivedUnlocks, this);
            PhotonManager.SendToServer(new NOCSGetUnlocks
            {
                getTechsUnlocks = true
            });
            while (unlocksData == null) yield return null;
            yield return base.PreStart();
        }

        public override void OnStart()
        {
            base.OnStart();
            boardResources.SetActive(true);
            InitializeScreen();
        }

        public override void Activated()
        {
            base.Activated();

            // Check for tutorial screen to show
            if (!PlayerProfile.TutorialState(PlayerProfile.TutorialScreens.tutorialAdvancement))
            {
                UIManager.Open<TutorialAdvancement>(UIManager.Layer.TopLayer, this);
            }
        }

        protected override bool ButtonClick(Selectable s)
        {
            // Returns true when the click was handled here or by the base screen.
            if (base.ButtonClick(s))
                return true;

            // Each category toggle acts only when it is being switched on; a toggle turning off
            // falls through and returns false. Choosing the board already showing changes nothing
            // but still reports the click as handled.
            if (s == tgCategoryResources && tgCategoryResources.isOn)
            {
                if (!boardResources.activeSelf)
                {
                    boardResources.SetActive(true);
                    boardItem.SetActive(false);
                    boardBuilding.SetActive(false);
                    boardFood.SetActive(false);
                    heading.text = Localization.Get("UI_ADVANCEMENT_RESOURCES", true, null);
                }
                return true;
            }
            if (s == tgCategoryItems && tgCategoryItems.isOn)
            {
                if (!boardItem.activeSelf)
                {
                    boardResources.SetActive(false);
                    boardItem.SetActive(true);
                    boardBuilding.SetActive(false);
                    boardFood.SetActive(false);
                    heading.text = Localization.Get("UI_ADVANCEMENT_EQUIPMENT", true, null);
                }
                return true;
            }
            if (s == tgCategoryBuildingsAndRituals && tgCategoryBuildingsAndRituals.isOn)
            {
                if (!boardBuilding.activeSelf)
                {
                    boardResources.SetActive(false);
                    boardItem.SetActive(false);
                    boardBuilding.SetActive(true);
                    boardFood.SetActive(false);
                    heading.text = Localization.Get("UI_ADVANCEMENT_BUILDINGS_AND_RITUALS", true, null);
                }
                return true;
            }
            if (s == tgCategoryFood && tgCategoryFood.isOn)
            {
                if (!boardFood.activeSelf)
                {
                    boardResources.SetActive(false);
                    boardItem.SetActive(false);
                    boardBuilding.SetActive(false);
                    boardFood.SetActive(true);
                    heading.text = Localization.Get("UI_ADVANCEMENT_FOOD", true, null);
                }
                return true;
            }
            // Closing is handled here, but the method still returns false afterwards.
            if (s == btClose)
            {
                UIManager.Close(this);
            }

            return false;
        }

        private void RecivedUnlocks(object sender, object e)
        {
            // The NOUnlocks payload arrives as the sender argument. The first reply only fills
            // unlocksData, because the nodes are built later in OnStart; each later reply replaces
            // it and restyles the built nodes.
            NOUnlocks recivedData = sender as NOUnlocks;
            if (unlocksData == null)
            {
                unlocksData = recivedData;
            }
            else
            {
                unlocksData = recivedData;
                UpdateScreen();
            }
            // With no points left, every AdvancementPoint entry is dropped from the turn summary
            // list, and the other entries keep their order.
            if (recivedData.unlockPoints == 0)
            {
                ClientManager.SetTurnSummary(ClientManager.GetTurnSummary().FindAll(o => o.tsType != ClientTurnSummaryData.TSType.AdvancementPoint));
            }
        }

        private void InitializeScreen()
        {
            tgCategoryResources.isOn = true;
            boardResources.SetActive(true);
            boardItem.SetActive(false);
            boardBuilding.SetActive(false);
            boardFood.SetActive(false);
            advancementPoints.text = unlocksData.unlockPoints.ToString();

            // Reset so that the four panels built below share one fresh map.
            unlockToGO = new Dictionary<DBClass, GameObject>();

            // Each panel is built right after LineConnector is initialised with that board's Links
            // transform, so the links drawn during a panel's layout are made after LineConnector
            // receives that board; the order of each pair matters.
            LineConnector.Initialize(GetComponentInParent<Canvas>(), boardResources.FindByName("Links", false).transform);
            InitializePanel<Resource>(btResourceResearchItem.gameObject, 1, 1);

            LineConnector.Initialize(GetComponentInParent<Canvas>(), boardItem.FindByName("Links", false).transform);
            // Items and food both come from ItemTech and are split by the ITEM_TECH-COOKING
            // prefix, which Click also uses to choose the food popup.
            InitializePanel<ItemTech>(btItemResearchItem.gameObject, 2, 1.3f, FilterNonCooking);

            LineConnector.Initialize(GetComponentInParent<Canvas>(), boardFood.FindByName("Links", false).transform);
            InitializePanel<ItemTech>(btFoodResearchItem.gameObject, 2, 1.3f, FilterCooking);

            LineConnector.Initialize(GetComponentInParent<Canvas>(), boardBuilding.FindByName("Links", false).transform);
            InitializePanel<BuildingTech>(btBuildingAndRitualResearchItem.gameObject, 1, 0.8f);

            // Runs once after all panels exist, since connectingLines then holds every board's
            // links.
            UpdateLineColoring();
        }

        private void UpdateScreen()
        {
            // Guards a call before the first reply; only nodes already built are restyled, and
            // none are added or removed.
            if (unlocksData == null)
                return;
            advancementPoints.text = unlocksData.unlockPoints.ToString();

            foreach (var p in unlockToGO)
            {
                PopulateNode(p.Value, p.Key);
            }
            UpdateLineColoring();
        }

        private Vectrosity.VectorLine DrawLink(GameObject a, GameObject b)
        {
            // Uses the world positions of both objects; for first-layer nodes the second object is
            // the node's parent, so the line runs to the board centre.
            var line = LineConnector.Connect(a.transform.position, b.transform.position);
            line.texture = linkTextureAliaser;
            return line;
        }

        private void UpdateLineColoring()
        {
            foreach (var line in connectingLines)
            {
                // A null end counts as unlocked. First-layer links have a null t1, so they are
                // white when their node is unlocked and yellow otherwise, never red. Other links
                // are white with both ends unlocked, yellow with one and red with none.
                bool a = line.Value.t0 != null ? unlocksData.unlocks.Contains(line.Value.t0.dbName) : true;
                bool b = line.Value.t1 != null ? unlocksData.unlocks.Contains(line.Value.t1.dbName) : true;
                if (a && b)
                    line.Key.color = Color.white;
                else if (a || b)
                    line.Key.color = Color.yellow;
                else
                    line.Key.color = Color.red;
            }
        }
        /// <summary>
        /// Shared by the food panel and Click; FilterNonCooking is its exact complement, so each
        /// ItemTech lands on exactly one of the two panels.
        /// </summary>
        private bool FilterCooking(ItemTech input)
        {
            return input.dbName.StartsWith("ITEM_TECH-COOKING");
        }

        private bool FilterNonCooking(ItemTech input)
        {
            return !input.dbName.StartsWith("ITEM_TECH-COOKING");
        }

        /// <summary>
        /// Lays out every database entry of type T that passes filter in rings and links each to
        /// its parents. First it sorts entries into layers: an entry joins the current layer when
        /// all its parents sit in earlier layers. Then layer 0 is spread evenly on a circle and
        /// every later node is placed outward from the average direction of its parents. Each node
        /// gets a click handler and tooltip, and the template source is destroyed at the end.
        /// </summary>
        private void InitializePanel<T>(GameObject source, float radiusMultiplier, float horizontalSpreadMultiplier, Predicate<T> filter = null) where T : DBClass
        {
            var resList = Globals.GetTypeFromDB<T>();
            if (filter != null)
                resList = resList.FindAll(filter);

            var layers = new List<List<T>>();

            var done = new HashSet<T>();
            var positions = new Dictionary<T, Vector3>();
            float radius = circleRadius * radiusMultiplier;
            var arcAngle = spreadAngleDistance / horizontalSpreadMultiplier;
            int index = 0;

            // Each pass builds one layer. Entries with a negative cost are marked done without a
            // layer, so they count as satisfied parents but get no node. The pass count is capped
            // at 10, so entries that would need later passes are never laid out.
            while (done.Count < resList.Count)
            {
                index++;
                if (index > 10)
                {
                    break;
                }

                var res = new List<T>();

                layers.Add(res);

                foreach (var r in resList)
                {
                    if (GetCost(r) < 0)
                    {
                        done.Add(r);
                        continue;
                    }

                    if (!done.Contains(r))
                    {
                        bool ready = true;


                        if (GetParents(r) != null)
                            foreach (var p in GetParents(r))
                            {
                                // A parent added in this same pass also blocks the child, so a
                                // child lands at least one layer after each of its parents.
                                // Example: with A rootless and B a child of A, the first pass puts
                                // A in layer 0 and B waits for layer 1.
                                if (!done.Contains(p) || res.Contains(p))
                                {
                                    // This resource has an unresearched resource as parent
                                    ready = false;
                                    break;
                                }
                            }

                        if (ready)
                        {
                            res.Add(r);
                            done.Add(r);
                        }
                    }
                }

                // A pass that places nothing means the remaining entries can never become ready,
                // for example through a cycle or a parent outside resList. Each stuck entry is
                // logged, and layout continues with the layers found so far.
                if (res.Count == 0)
                {
                    foreach (var r in resList)
                    {
                        if (!done.Contains(r))
                            Debug.LogError("[ERROR]Resource " + r.dbName + " should be able to be researched, but its parent(-s) is not!");
                    }
                    break;
                }
            }

            for (int i = 0; i < layers.Count; i++)
            {
                if (i == 0)
                {
                    // first layer, put evenly in circle
                    float count = layers[i].Count;
                    for (int t = 0; t < count; t++)
                    {
                        // Angles are 360*t/count degrees about Z, starting from straight up.
                        // Example: four nodes with radius 160 sit at (0,160), (-160,0), (0,-160)
                        // and (160,0).
                        var rotator = Quaternion.Euler(0, 0, (360 * t) / count);
                        var pos = rotator * (new Vector3(0, 1, 0) * radius);

                        var r = layers[i][t];
                        var go = GameObjectUtils.Instantiate(source, source.transform.parent);
                        var popGO = PopulateNode(go, r);
                        popGO.transform.localPosition = pos;

                        positions[r] = pos;
                        unlockToGO[r] = popGO;

                        // First-layer nodes link to their container and register with the node as
                        // t0 and null as t1.
                        var line = DrawLink(popGO, popGO.transform.parent.gameObject);
                        RegisterLine(r, null, line);

                        // The entry is looked up again by the node's name, which PopulateNodeTyped
                        // sets to dbName, and captured per node for the click handler.
                        var resRef = Globals.GetInstanceFromDB(popGO.name);
                        popGO.GetComponent<Button>().onClick.AddListener(() =>
                        {
                            if (resRef as Resource != null)
                                Click(resRef as Resource);
                            else if (resRef as ItemTech != null)
                                Click(resRef as ItemTech);
                            else if (resRef as BuildingTech != null)
                                Click(resRef as BuildingTech);
                        });

                        var btn = popGO.FindByNameGetComponent<Image>("Bg", false);
                        // Clicks and rollovers register only where the Bg image is at least half
                        // opaque.
                        btn.alphaHitTestMinimumThreshold = 0.5f;
                        var tooltip = btn.gameObject.GetOrAddComponent<RolloverSimpleTooltip>();

                        if (resRef as Resource != null)
                        {
                            var res = resRef as Resource;
                            tooltip.title = res.descriptionInfo.name;
                            tooltip.imageName = res.descriptionInfo.iconName;
                            tooltip.description = res.descriptionInfo.description;
                        }
                        else if (resRef as ItemTech != null)
                        {
                            var item = resRef as ItemTech;
                            tooltip.title = item.descriptionInfo.name;
                            tooltip.imageName = item.descriptionInfo.iconName;
                            tooltip.description = item.descriptionInfo.description;
                        }
                        else if (resRef as BuildingTech != null)
                        {
                            var b = resRef as BuildingTech;
                            tooltip.title = b.descriptionInfo.name;
                            tooltip.imageName = b.descriptionInfo.iconName;
                            tooltip.description = b.descriptionInfo.description;
                        }
                    }
                }
                else
                {
                    var resList2 = layers[i];

                    // Nodes are taken out group by group until the layer is empty; a first node
                    // without parents stops placement of the rest of this layer.
                    while (resList2.Count > 0)
                    {
                        T res = resList2[0];
                        if (GetParents(res) == null)
                            break;

                        // Nodes are grouped by an equal parent set, so siblings of the same
                        // parents share one arc and fan out round the parents' direction.
                        var parentSet = new HashSet<T>(GetParents(res));
                        var group = resList2.FindAll(o => GetParents(o) != null && parentSet.SetEquals(GetParents(o)));
                        // FindAll returns a new list, so layers[i] itself is left unchanged.
                        resList2 = resList2.FindAll(o => !group.Contains(o));

                        var parentRadVec = Vector3.zero;
                        var parentCount = 0;

                        foreach (var p in GetParents(res))
                        {
                            // Parent positions come from positions, which is filled as nodes of
                            // earlier layers are placed.
                            parentRadVec += positions[p];
                            parentCount++;
                        }
                        // Average parent direction, normalised to length 1; the siblings fan out
                        // around it.
                        var parentsMid = (parentRadVec / parentCount).normalized;

                        for (int r = 0; r < group.Count; r++)
                        {
                            res = group[r];

                            // With 2 siblings the offsets are -0.5 and 0.5; each offset is
                            // multiplied by arcAngle degrees.
                            var arcRotation = r - ((group.Count - 1) * 0.5f); // -1,0,1 for 3
                            var arcRotator = Quaternion.Euler(0, 0, arcRotation * arcAngle);

                            var pos = arcRotator * parentsMid; // rotate so that they are closer to the center of mass
                            // Distance from the centre is radius plus i times circleRadius.
                            // Example: items use radius 320, so layer 2 lies at 320 + 2*160 = 640.
                            pos = pos.normalized * radius + (pos.normalized * circleRadius * (float)i); // reposition to new position

                            var go = GameObjectUtils.Instantiate(source, source.transform.parent);
                            var popGO = PopulateNode(go, res);
                            popGO.transform.localPosition = pos;

                            positions[res] = pos;
                            unlockToGO[res] = popGO;

                            foreach (var p in GetParents(res))
                            {
                                // One link per parent, registered with the parent as t0 and the
                                // child as t1 for UpdateLineColoring.
                                var line = DrawLink(unlockToGO[res], unlockToGO[p]);
                                RegisterLine(p, res, line);
                            }
                            var resRef = Globals.GetInstanceFromDB(popGO.name);

                            popGO.GetComponent<Button>().onClick.AddListener(() =>
                            {
                                if (resRef as Resource != null)
                                    Click(resRef as Resource);
                                else if (resRef as ItemTech != null)
                                    Click(resRef as ItemTech);
                                else if (resRef as BuildingTech != null)
                                    Click(resRef as BuildingTech);
                            });

                            Image btn = popGO.FindByNameGetComponent<Image>("Bg", false);
                            btn.alphaHitTestMinimumThreshold = 0.5f;
                            RolloverSimpleTooltip tooltip = btn.gameObject.GetOrAddComponent<RolloverSimpleTooltip>();
                            if (resRef as Resource != null)
                            {
                                var rt = resRef as Resource;
                                tooltip.title = rt.descriptionInfo.name;
                                tooltip.imageName = rt.descriptionInfo.iconName;
                                tooltip.description = rt.descriptionInfo.description;
                            }
                            else if (resRef as ItemTech != null)
                            {
                                var item = resRef as ItemTech;
                                tooltip.title = item.descriptionInfo.name;
                                tooltip.imageName = item.descriptionInfo.iconName;
                                tooltip.description = item.descriptionInfo.description;
                            }
                            else if (resRef as BuildingTech != null)
                            {
                                var b = resRef as BuildingTech;
                                tooltip.title = b.descriptionInfo.name;
                                tooltip.imageName = b.descriptionInfo.iconName;
                                tooltip.description = b.descriptionInfo.description;
                            }
                        }
                    }
                }
            }
            // The template is removed once all clones exist, so this panel cannot be laid out
            // again from it.
            GameObject.Destroy(source);
        }

        private void RegisterLine(DBClass r, DBClass r2, Vectrosity.VectorLine v)
        {
            // Keyed by the line, so registering the same line again replaces its ends.
            connectingLines[v] = new Multitype<DBClass, DBClass>(r, r2);
        }

        /// <summary>
        /// Sends the three known entry types to PopulateNodeTyped and returns null for any other
        /// type.
        /// </summary>
        private GameObject PopulateNode(GameObject go, DBClass r)
        {
            if (r as Resource != null)
                return PopulateNodeTyped(go, r as Resource);
            if (r as ItemTech != null)
                return PopulateNodeTyped(go, r as ItemTech);
            if (r as BuildingTech != null)
                return PopulateNodeTyped(go, r as BuildingTech);

            return null;
        }

        /// <summary>
        /// Names the node after the entry and styles it from unlocksData, so it runs both at layout
        /// time and on every UpdateScreen.
        /// </summary>
        private GameObject PopulateNodeTyped(GameObject go, DBClass r)
        {
            go.name = r.dbName;
            var icon = go.GetComponentInChildren<RawImage>();
            icon.texture = AssetManager.GetTexture(TextureAtlasses.Items, GetDescriptionInfo(r).iconName);
            var txt = go.FindByNameGetComponent<TextMeshProUGUI>("Cost", false);
            var availableGlow = go.FindByName("AvailableGlow", false);
            var frame = go.FindByNameGetComponent<Image>("Frame", false);

            var improvedIcon = go.FindByNameGetComponent<RawImage>("ImprovedIcon", false);
            var wildIcon = go.FindByNameGetComponent<RawImage>("WildIcon", false);
            var rRes = r as Resource;
            if (rRes != null)
            {
                // One overlay icon at most is shown: none for Normal, ImprovedIcon for Improved
                // and WildIcon for Wild; other resource types leave both as they were.
                if (rRes.resourceType == EResourceType.Normal)
                {
                    improvedIcon.gameObject.SetActive(false);
                    wildIcon.gameObject.SetActive(false);
                }
                else if (rRes.resourceType == EResourceType.Improved)
                {
                    improvedIcon.gameObject.SetActive(true);
                    wildIcon.gameObject.SetActive(false);
                }
                else if (rRes.resourceType == EResourceType.Wild)
                {
                    improvedIcon.gameObject.SetActive(false);
                    wildIcon.gameObject.SetActive(true);
                }
            }

            // A free entry hides its cost panel and shows a tick, but the unlock check below still
            // runs and turns the tick off again unless dbName is in unlocks.
            if (GetCost(r) <= 0)
            {
                txt.gameObject.transform.parent.gameObject.SetActive(false);
                go.FindByName("Tick", false).SetActive(true);
                availableGlow.SetActive(false);
                frame.color = Color.white;
            }
            else
                txt.text = GetCost(r).ToString();

            icon.material = null;
            // Decision order: an unlocked entry shows the tick; one too expensive is greyed and
            // red; an affordable one with parents glows orange unless no parent is unlocked, which
            // greys it again; an affordable one without parents is orange with no glow. Example:
            // cost 3 with 2 points is greyed and red even if a parent is unlocked.
            if (unlocksData.unlocks != null && unlocksData.unlocks.Contains(r.dbName))
            {
                txt.gameObject.transform.parent.gameObject.SetActive(false);
                availableGlow.SetActive(false);
                frame.color = Color.white;
                go.FindByName("Tick", false).SetActive(true);
            }
            else
            {
                go.FindByName("Tick", false).SetActive(false);
                if (GetCost(r) > unlocksData.unlockPoints)
                {
                    icon.material = researchGrayScale;
                    frame.color = Color.red;
                    availableGlow.SetActive(false);
                }
                else
                {
                    if (GetParents(r) != null)
                    {
                        availableGlow.SetActive(true);
                        frame.color = new Color(1f, 0.6f, 0.25f);
                        bool haveParent = false;
                        // One unlocked parent is enough, matching the rule in Click.
                        foreach (var p in GetParents(r))
                            if (unlocksData.unlocks != null && unlocksData.unlocks.Contains(p.dbName))
                            {
                                haveParent = true;
                                break;
                            }
                        if (!haveParent)
                        {
                            icon.material = researchGrayScale;
                            frame.color = Color.red;
                            availableGlow.SetActive(false);
                        }
                    }
                    else
                    {
                        frame.color = new Color(1f, 0.6f, 0.25f);
                        availableGlow.SetActive(false);
                    }
                }
            }

            return go;
        }

        /// <summary>
        /// Returns null for entry types other than the three handled here.
        /// </summary>
        private DescriptionInfo GetDescriptionInfo(DBClass dc)
        {
            if (dc as Resource != null)
                return (dc as Resource).descriptionInfo;
            if (dc as ItemTech != null)
                return (dc as ItemTech).descriptionInfo;
            if (dc as BuildingTech != null)
                return (dc as BuildingTech).descriptionInfo;
            return null;
        }

        /// <summary>
        /// Works out whether r can be unlocked and, if not, why. It then opens the popup for r's
        /// kind with that message key and flag; the popup opens even when unlocking is refused.
        /// </summary>
        private void Click(DBClass r)
        {

            var parents = GetParents(r);
            var cost = GetCost(r);
            var rName = r.dbName;

            string errormsg = String.Empty;
            bool cont = true;
            // A null unlocks list is treated as already unlocked. Otherwise, when parents exist,
            // at least one unlocked parent is required, although layout waits for all parents.
            if (unlocksData.unlocks == null || unlocksData.unlocks.Contains(rName))
            {
                cont = false;
                errormsg = "UI_ALREADY_UNLOCKED";
            }
            else if (parents != null)
            {
                cont = false;
                foreach (var p in parents)
                {
                    if (unlocksData.unlocks != null && unlocksData.unlocks.Contains(p.dbName))
                    {
                        cont = true;
                        break;
                    }
                }
                if (cont == false)
                {
                    errormsg = "UI_PARENT_UNLOCK_REQUIRED";
                }
            }

            // Checked only while cont is still true, so a missing parent keeps its own message
            // rather than UI_NOT_ENOUGH_RP.
            if (cost > unlocksData.unlockPoints && cont) // bypass and allow "Need X" opening, even if parent not unlocked
            {
                errormsg = "UI_NOT_ENOUGH_RP";
                cont = false;
            }

            if (r as Resource != null)
            {
                PopupUnlockResource.Open(r as Resource, errormsg, cont);
            }

            else if (r as ItemTech != null)
            {
                if (r.dbName.StartsWith("ITEM_TECH-COOKING"))
                {
                    PopupUnlockFood.Open(r as ItemTech, errormsg, cont);
                }
                else
                {
                    PopupUnlockItem.Open(r as ItemTech, errormsg, cont);
                }
            }

            else if (r as BuildingTech != null)
            {
                // A BuildingTech with any recipe that has a buildingRecipe opens the building
                // popup; all others open the ritual popup.
                if (Array.Find((r as BuildingTech).unlockRecipes, o => o.buildingRecipe != null) != null)
                {
                    PopupUnlockBuilding.Open(r as BuildingTech, errormsg, cont);
                }
                else
                {
                    PopupUnlockRitual.Open(r as BuildingTech, errormsg, cont);
                }
            }
        }

        /// <summary>
        /// Reads the parent array for the entry's type and casts it to T[]; the result is null when
        /// the entry has no parents or the array cannot be viewed as T[].
        /// </summary>
        private T[] GetParents<T>(T source) where T : DBClass
        {
            if (source as Resource != null)
                return (source as Resource).parents as T[];
            else if (source as ItemTech != null)
                return (source as ItemTech).parentsItemTech as T[];
            else if (source as BuildingTech != null)
                return (source as BuildingTech).parentsBuildingTech as T[];
            return null;
        }

        /// <summary>
        /// Resources use researchCost and both tech types use upgradeCost; any other type reports
        /// 99.
        /// </summary>
        private int GetCost<T>(T source) where T : DBClass
        {
            if (source as Resource != null)
                return (source as Resource).researchCost;
            else if (source as ItemTech != null)
                return (source as ItemTech).upgradeCost;
            else if (source as BuildingTech != null)
                return (source as BuildingTech).upgradeCost;
            return 99;
        }
    }
}
