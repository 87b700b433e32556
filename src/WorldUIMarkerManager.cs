/*
 * Keeps one screen-space UI marker per world object, keyed by the owner object, and reprojects
 * every visible marker onto the UI layers each frame in LateUpdate. For a ClientGroup, SetMarker
 * picks a marker type from the group's state. The generic SetMarker records a MarkerData entry and
 * takes a display object from a per-type pool or clones a prefab; HideMarker returns display
 * objects to that pool and keeps the entry. Stackable markers that end up at the same world
 * position are moved into a shared stacker container. LateUpdate builds and breaks these stacks
 * using the change flags that the Position setter raises, so moving a marker takes at least two
 * frames to settle. Start must run before anything else, because it sets the static instance, the
 * two layers and the pools that every other method dereferences.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using PrinoVio;
using Thea2;
using Thea2.Common;
using Thea2.Client;
using Thea2.General;
using DBDef;


public class WorldUIMarkerManager : MonoBehaviour
{
    /// <summary>
    /// Declaration order matters: LateUpdate lifts every type declared before markerResource upward
    /// on screen, and Start builds one pool for each value below MAX.
    /// </summary>
    public enum MarkerType
    {
        markerAllyCamp,
        markerAllyGroup,
        markerAllySettlement,
        markerEnemyGroup,
        markerEnemySettlement,
        markerFactionGroup,
        markerFactionSettlement,
        markerMainQuest,
        markerQuest,
        markerRuins,
        markerResource,
        markerStacker,
        markerUnknown,
        /// <summary>
        /// MAX is a count of the real types, not a marker; it bounds the pool-creation loop in
        /// Start.
        /// </summary>
        MAX,
    }
	/// <summary>
	/// Assigned in Start and returned by Get(); the static helpers MovementMode, FocusMarker and
	/// UpdateMarkersAt dereference it without a null check, so they need Start to have run first.
	/// </summary>
	private static WorldUIMarkerManager instance;
	/// <summary>
	/// Prefab templates cloned by GetInstance for the matching MarkerType; markerStacker is cloned
	/// directly in LateUpdate as the parent container for stacked markers.
	/// </summary>
	public GameObject markerAllyCamp;
	public GameObject markerAllyGroup;
	public GameObject markerAllySettlement;
	public GameObject markerEnemyGroup;
	public GameObject markerEnemySettlement;
    public GameObject markerFactionGroup;
    public GameObject markerFactionSettlement;
	public GameObject markerMainQuest;
	public GameObject markerQuest;
	public GameObject markerRuins;
    public GameObject markerResource;
    public GameObject markerStacker;
    public GameObject markerUnknown;

    

    /// <summary>
    /// When false, LateUpdate returns at once, so markers keep their last screen positions and no
    /// stacking or unstacking happens.
    /// </summary>
    public bool doUpdate = true;

    /// <summary>
    /// Parent for group, settlement, quest and ruins markers and for stacker containers; Start
    /// makes it ignore pointer input. markerResourceLayer parents resource and unknown markers and
    /// does receive raycasts.
    /// </summary>
    GameObject markerLayer;
    GameObject markerResourceLayer;

    /// <summary>
    /// Per-owner marker state. cellPosition is the hex derived from the last position given to
    /// SetMarker; a non-forced SetMarker compares against it, and ShowResources uses it for the
    /// discovery check. container is non-null while the marker sits inside a stacker.
    /// </summary>
    class MarkerData
    {
        public Vector3i cellPosition;
        /// <summary>
        /// Kept private so every write goes through the Position setter, which raises
        /// positionChanged.
        /// </summary>
        Vector3 position;
        public GameObject displayObject;
        public MarkerType markerType;
        public object owner;
        public GameObject container;
        /// <summary>
        /// positionChanged and positionRecentlyChanged form a two-frame handshake. In the frame
        /// after a move, LateUpdate takes the marker out of its container; in a later frame it
        /// tries to join a stack at the new spot.
        /// </summary>
        public bool positionChanged;
        public bool positionRecentlyChanged;
        /// <summary>
        /// Set only for group-like types in SetMarker; only stackable markers are ever placed in a
        /// stacker.
        /// </summary>
        public bool stackable;
        /// <summary>
        /// One-shot request set by FocusMarker and cleared by LateUpdate after the marker is
        /// brought to the front.
        /// </summary>
        public bool focusMarker;
        public Vector3 Position
        {
            get
            {
                return position;
            }

            set
            {
                // Only a real change raises the flag, so repeated SetMarker calls with the same
                // position leave a marker's stack membership alone.
                if (position != value)
                {
                    positionChanged = true;
                    position = value;
                }
            }
        }
    }

    /// <summary>
    /// Entries can exist without a display object, for example hidden resource markers or markers
    /// hidden by ShowResources(false); only RemoveMarker and Clear delete entries.
    /// </summary>
    Dictionary<object, MarkerData> markers = new Dictionary<object, MarkerData>();
    /// <summary>
    /// One stack of deactivated display objects per MarkerType. HideMarker pushes to it,
    /// GetInstance pops from it, and Clear destroys what is left.
    /// </summary>
    Dictionary<MarkerType, Stack<GameObject>> markerPool = new Dictionary<MarkerType, Stack<GameObject>>();
    


	void Start()
	{
	    instance = this;
	    markerLayer = UIManager.GetLayer(UIManager.Layer.UIMarkers);
        markerResourceLayer = UIManager.GetLayer(UIManager.Layer.UIMarkersResources);
        // Every type gets a stack, stacker and unknown included, so markerPool[type] works for any
        // value below MAX.
        for (int i = 0; i < (int)MarkerType.MAX; i++)
        {
            markerPool[(MarkerType)i] = new Stack<GameObject>();
        }
	   
        //enable resource icons (top layer) to be able to get rollovers
        CanvasGroup resLayerGroup = markerResourceLayer.GetComponent<CanvasGroup>();
        resLayerGroup.interactable = true;
        resLayerGroup.blocksRaycasts = true;

        // The main marker layer neither blocks raycasts nor is interactable, so its markers do not
        // catch pointer input the way the resource layer does.
        CanvasGroup markerLayerGroup = markerLayer.GetComponent<CanvasGroup>();
        markerLayerGroup.interactable = false;
        markerLayerGroup.blocksRaycasts = false;

    }

    /// <summary>
    /// While on, the resource layer lets pointer input pass through and fades to 40% alpha; turning
    /// it off restores full opacity and raycast blocking.
    /// </summary>
    public static void MovementMode(bool on)
    {
        CanvasGroup resLayerGroup = WorldUIMarkerManager.Get().markerResourceLayer.GetComponent<CanvasGroup>();
        if (on)
        {
            resLayerGroup.blocksRaycasts = false;
            resLayerGroup.alpha = 0.4f;
        }
        else
        {
            resLayerGroup.blocksRaycasts = true;
            resLayerGroup.alpha = 1;
        }
    }

    /// <summary>
    /// Runs after all Update calls, so projections use the camera and object positions for this
    /// frame. The order per marker is: project, handle leaving or joining a stack, apply focus,
    /// then write the position.
    /// </summary>
    void LateUpdate()
    {
        if (!doUpdate)
        {
            return;
        }

        // Viewport coordinates times screen size give pixels, and dividing by this object's world
        // scale turns them into canvas units. For example, viewport x 0.25 at width 1920 with
        // scale 0.5 gives 960.
        Vector3 scale = transform.lossyScale;
        // Two world units up; scaled below to lift markers above the object they belong to.
        Vector3 move = Vector3.up * 2;

        // Debug aid: pressing F5 logs each group whose marker position maps to a different hex
        // than the group's own Position.
        if (Input.GetKeyUp(KeyCode.F5))
        {
            foreach (var data in markers)
            {
                if (data.Key is ClientGroup)
                {
                    ClientGroup g = data.Key as ClientGroup;
                    Vector3i hcpos = HexCoordinates.GetHexCoordAt(data.Value.Position);
                    if (g.Position != hcpos)
                        Debug.LogWarning("Group "+g.Name+" is at "+g.Position+" but marker at "+hcpos);
                }
            }
        }

        foreach (var data in markers)
        {
            // Hidden markers keep their entry but have nothing to move.
            if (data.Value.displayObject == null) continue;

            Vector3 pos = data.Value.Position;
            ClientGroup cg = data.Key as ClientGroup;
            Vector3 wp = Camera.main.WorldToViewportPoint(pos);

            // x is taken from the unlifted position, so the lift below changes only the screen y.
            float UIX = wp.x * Screen.width / scale.x;
            
            
            // Lift = (0.5 + clamp01(1 - viewport y) * 0.35) * 2 world units. An object at the top
            // of the view (y = 1) is lifted 1.0 unit and one at the bottom (y = 0) 1.7 units, so
            // markers nearer the camera sit higher above their object.
            if (data.Value.markerType < MarkerType.markerResource)
            {
                Vector3 offset = (0.5f + Mathf.Clamp01(1 - wp.y) *0.35f)* move;
                pos = data.Value.Position + offset;
                wp = Camera.main.WorldToViewportPoint(pos);
            }
           
            // z keeps the viewport depth from the projection and is written into localPosition
            // unchanged.
            wp.x = UIX;
            wp.y *= Screen.height / scale.y;

            // First frame after a move: the marker leaves its stacker and goes back to the
            // stacker's parent. It becomes topmost and is flagged so that a later frame tries to
            // stack it at the new position.
            if (data.Value.positionChanged)
            {
                if (data.Value.container != null && data.Value.displayObject != null)
                {
                    data.Value.displayObject.transform.SetParent(data.Value.container.transform.parent);
                    Debug.Log("positionChanged leave container");
                    // The container is destroyed only when no children remain; a single leftover
                    // marker stays inside its container.
                    if (data.Value.container.transform.childCount == 0)
                    {
                        GameObject.Destroy(data.Value.container);
                    }
                    data.Value.container = null;
                    data.Value.displayObject.transform.SetAsLastSibling();

                }
                data.Value.positionChanged = false;
                data.Value.positionRecentlyChanged = true;
            }
            else if (data.Value.positionRecentlyChanged)
            {
                // Joining runs at the earliest in the frame after the leave step. The marker scans
                // the other stackable markers for one within 0.01 world units (squared distance <
                // 0.0001) and stops at the first match.
                if (data.Value.stackable && data.Value.container == null)
                {

                    foreach (var subdata in markers)
                    {
                        if (subdata.Value.stackable)
                        {
                            if (data.Value != subdata.Value)
                            {
                                if ((data.Value.Position - subdata.Value.Position).sqrMagnitude < 0.0001f)
                                {
                                    // A marker that has no display object cannot anchor or share a
                                    // stack.
                                    if (subdata.Value == null || subdata.Value.displayObject == null)
                                    {
                                        continue;
                                    }
                                    // If the match is already stacked, this marker joins that
                                    // container; otherwise a fresh stacker is created under
                                    // markerLayer and both markers move into it.
                                    if (subdata.Value.container != null)
                                    {
                                        data.Value.displayObject.transform.SetParent(subdata.Value.container.transform);
                                        data.Value.container = subdata.Value.container;
                                    }
                                    else
                                    {
                                        //set new parent
                                        GameObject newContainer = GameObjectUtils.Instantiate(markerStacker, markerLayer.transform);
                                        subdata.Value.displayObject.transform.SetParent(newContainer.transform);
                                        subdata.Value.container = newContainer;
                                        data.Value.displayObject.transform.SetParent(newContainer.transform);
                                        data.Value.container = newContainer;
                                    }

                                    Debug.Log("positionChanged join container");
                                    // The joined container and this marker are brought to the
                                    // front so the newest arrival draws on top.
                                    data.Value.container.transform.SetAsLastSibling();
                                    data.Value.displayObject.transform.SetAsLastSibling();
                                    break;
                                }
                            }
                        }
                    }
                }
                // Cleared whether or not a match was found; no further stacking attempt happens
                // until the position changes again.
                data.Value.positionRecentlyChanged = false;
            }


            // Brings the marker to the front among its siblings, inside its container if it is
            // stacked.
            if (data.Value.focusMarker)
            {
                data.Value.displayObject.transform.SetAsLastSibling();
                data.Value.focusMarker = false;
            }
            // A stacked marker moves its container instead of itself. Every member writes the
            // container position, and since they lie within 0.01 units of each other the last
            // write of the frame wins with almost the same value.
            if (data.Value.container != null && data.Value.displayObject != null)
            {
                data.Value.container.transform.localPosition = wp;
            }
            else if (data.Value.displayObject != null)
            {
                Transform dispTrans = data.Value.displayObject.transform;
                dispTrans.localPosition = wp;
            }
        }
    }

    /// <summary>
    /// Returns null until Start has run.
    /// </summary>
    public static WorldUIMarkerManager Get()
    {
        return instance;
    }

    /// <summary>
    /// Settlements and groups without a marker entry are ignored; the reorder happens in the next
    /// LateUpdate.
    /// </summary>
    public static void FocusMarker(ClientGroup o)
    {
        if (o == null || o.Settlement) return;

        if (Get().markers.ContainsKey(o))
        {
            Get().markers[o].focusMarker = true;
        }
    }

    /// <summary>
    /// SetMarker populates only newly created display objects, so this extra PopulateWithData
    /// refreshes colour, icons, difficulty and names on an existing marker.
    /// </summary>
    public void UpdateMarker(ClientGroup o)
    {
        SetMarker(o);

        //update
        if (this.markers.ContainsKey(o))
        {
            MarkerData data = this.markers[o];

            PopulateWithData(data);
        }
    }

    /// <summary>
    /// With forcedUpdate false, the call is skipped when the group already has a marker recorded on
    /// its current hex. The position comes from the settlement model if one exists; otherwise from
    /// the first formation storage slot while the formation animates; otherwise from the hex
    /// centre.
    /// </summary>
    public void SetMarker(ClientGroup o, bool forcedUpdate = true)
    {
        if (!forcedUpdate && markers.ContainsKey(o) && markers[o].cellPosition == o.Position)
        {
            return;
        }

        // Any camping group gets the ally camp marker, whatever its owner or group type.
        if (o.Camping)
        {
            Vector3 pos;
            if (o.settlementModelObject != null)
            {
                pos = o.settlementModelObject.transform.position;
            }
            else
            {
                pos = HexCoordinates.HexToWorld3D(o.Position);
            }

            SetMarker(MarkerType.markerAllyCamp, pos, o);
        }
        else
        {
            Vector3 pos;
            if (o.settlementModelObject != null)
            {
                pos = o.settlementModelObject.transform.position;
            }
            else if (o.formation != null && o.formation.storagePosition != null && o.formation.storagePosition.Count > 0 && o.formation.IsAnimating())
            {
                pos = o.formation.storagePosition[0];
            }
            else
            {
                pos = HexCoordinates.HexToWorld3D(o.Position);
            }
           
            
            // Any positive OwnerID selects the ally types; other groups are classified by
            // groupType, and unlisted types get no marker.
            if (o.OwnerID > 0)
            {
                if (o.Settlement)
                    SetMarker(MarkerType.markerAllySettlement, pos, o);
                else
                    SetMarker(MarkerType.markerAllyGroup, pos, o);
            }
            else
            {
                switch (o.groupType)
                {
                    case ClientGroup.GroupType.Faction:
                        if (o.Settlement)
                            SetMarker(MarkerType.markerFactionSettlement, pos, o);
                        else
                            SetMarker(MarkerType.markerFactionGroup, pos, o);
                        break;
                    case ClientGroup.GroupType.Quest:
                        SetMarker(MarkerType.markerQuest, pos, o);
                        break;
                    case ClientGroup.GroupType.MainQuest:
                        SetMarker(MarkerType.markerMainQuest, pos, o);
                        break;
                    case ClientGroup.GroupType.Ruins:
                        SetMarker(MarkerType.markerRuins, pos, o);
                        break;
                    case ClientGroup.GroupType.Regular:
                        if (o.Settlement)
                            SetMarker(MarkerType.markerEnemySettlement, pos, o);
                        else
                            SetMarker(MarkerType.markerEnemyGroup, pos, o);
                        break;
                    default:
                        Debug.LogError("[ERROR] unexpected group type will not receive marker!");
                        break;
                }
            }
        }
    }

    /// <summary>
    /// A type change first removes the old entry, which pools the old display object under the old
    /// type, and a fresh entry is built. A ClientGroup gets a marker only if it is the instance
    /// currently registered for its GroupID; a stale one returns early, and by then any old marker
    /// of a different type is already gone.
    /// </summary>
    public void SetMarker(MarkerType type, Vector3 pos, object o)
    {
        MarkerData md = null;

        if (markers.ContainsKey(o))
        {
            md = markers[o];
            if (md.markerType != type)
            {
                RemoveMarker(o);
            }
        }

        if (o is ClientGroup)
        {
            ClientGroupData cgData = ClientGroupData.GetFor((o as ClientGroup).GroupID);
            if (cgData == null || cgData.Get() != o)
            {
                return;
            }
        }

        if (!markers.ContainsKey(o)) {
            md = new MarkerData();
            markers[o] = md;
        }


        md.markerType = type;
        md.owner = o;
        // The setter flags a move only if pos differs from the stored one.
        md.Position = pos;
        md.cellPosition = HexCoordinates.GetHexCoordAt(pos);

        switch (type)
        {
            case MarkerType.markerResource:
                // Resource markers get an entry even while resources are hidden, so
                // ShowResources(true) can show them later.
                if (!showResources) return;
                break;
            case MarkerType.markerAllyCamp:
            case MarkerType.markerAllyGroup:
            case MarkerType.markerEnemyGroup:
            case MarkerType.markerFactionGroup:
            case MarkerType.markerMainQuest:
            case MarkerType.markerQuest:
            case MarkerType.markerRuins:
                md.stackable = true;
                break;
        }

        // Only a marker without a display object gets one here. positionChanged is forced because
        // a new entry starting at the zero vector would not be flagged by the setter when pos is
        // zero. The hex's group counters are then recomputed.
        if (md.displayObject == null)
        {
            md.displayObject = GetInstance(type);
            PopulateWithData(md);
            md.positionChanged = true;
            UpdateMarkersAt(md.cellPosition);
        }
    }

    /// <summary>
    /// Pools the display object, if any, and deletes the entry; unknown owners are ignored.
    /// </summary>
    public void RemoveMarker(object o)
    {
        if (markers.ContainsKey(o))
        {
            MarkerData data = markers[o];
            if (data.displayObject != null)
                HideMarker(data);
            markers.Remove(o);
        }
    }

    /// <summary>
    /// Unlike RemoveMarker, the entry is kept so the marker can be shown again.
    /// </summary>
    void HideMarker(object o)
    {
        if (markers.ContainsKey(o))
        {
            HideMarker(markers[o]);
        }
    }

    /// <summary>
    /// Leaves the stacker as LateUpdate does, deactivates the display object and pushes it onto the
    /// pool for the current markerType. The type must still be the one the object was created for,
    /// which is why SetMarker removes before retyping.
    /// </summary>
    void HideMarker(MarkerData data)
    {
        if (data.displayObject != null)
        {
            if (data.container != null)
            {
                Debug.Log("Remove Marker leave container");

                data.displayObject.transform.SetParent(data.container.transform.parent);
                if (data.container.transform.childCount == 0)
                {
                    GameObject.Destroy(data.container);
                }
                data.container = null;
                data.displayObject.transform.SetAsLastSibling();
            }
            data.displayObject.SetActive(false);
            markerPool[data.markerType].Push(data.displayObject);
            data.displayObject = null;
        }
    }

    /// <summary>
    /// An existing entry gets its display object back; a ClientGroup without an entry goes through
    /// a forced SetMarker; any other unknown owner is logged as an error.
    /// </summary>
    public void ShowMarker(object o)
    {
        if (markers.ContainsKey(o))
        {
            ShowMarker(markers[o]);
        }
        else if (o is ClientGroup)
        {
            SetMarker((o as ClientGroup), true);
        }
        else
        {
            Debug.LogError("[ERROR]marker expected to be on the list were trying to be set to visible mode");
        }
    }

    /// <summary>
    /// True for hidden markers as well, since it checks only for an entry.
    /// </summary>
    public bool HasMarker(object o)
    {
        if (markers.ContainsKey(o))
        {
            return true;
        }
        return false;
    }

    public static void UpdateMarkersAt(Vector3i position)
    {
        Get().UpdateGroupMarkersAt(position);
    }

   

    /// <summary>
    /// Only non-settlement groups at the hex are counted. A lone group has its count badge hidden.
    /// With several, the markers are reordered so the last one in sort order is drawn on top and
    /// carries the badge.
    /// </summary>
    void UpdateGroupMarkersAt(Vector3i position)
    {
        List<ClientGroupData> cgList = ClientGroupData.FindByLocation(position);


        List<ClientGroupData> cgs = cgList.FindAll(o => !o.Get().Settlement);

        if (cgs.Count == 0)
        {
            return;
        }
        if (cgs.Count == 1)
        {
            if (markers.ContainsKey(cgs[0].Get()))
            {
                if (markers[cgs[0].Get()].displayObject != null)
                {
                    MarkerData md = markers[cgs[0].Get()];
                    GameObject root = GameObjectUtils.FindByName(md.displayObject, "GroupCountBg", false);
                    root.SetActive(false);
                }
            }
        }
        else
        {
            int thisOwner = RootNetworkManager.GetMyPlayerID();
            int selectedGroup = -1;
            if (GroupSelectionManager.Get().GetSelectedGroup() != null)
            {
                selectedGroup = GroupSelectionManager.Get().GetSelectedGroup().GetID();
            }

            List<ClientGroupData> cgsOrder = new List<ClientGroupData>(cgs);
            // Sort order, last drawn on top: the selected group sorts last; groups with equal
            // owners are ordered by ID; the local player's groups sort after other owners; the
            // rest are ordered by GroupID.
            cgsOrder.Sort((a, b) =>
            {
                if (a.GetID() == selectedGroup)
                {
                    return 1;
                }
                else if (b.GetID() == selectedGroup)
                {
                    return -1;
                }
                else if (a.GetOwnerID() == b.GetOwnerID())
                {
                    return a.GetID().CompareTo(b.GetID());
                }
                else if (a.GetOwnerID() == thisOwner)
                {
                    return 1;
                }
                else if (b.Get().OwnerID == thisOwner)
                {
                    return -1;
                }
                else
                {
                    return a.Get().GroupID.CompareTo(b.Get().GroupID);
                }

            });

            for (int i = 0; i < cgsOrder.Count; i++)
            {
                ClientGroupData o = cgsOrder[i];
                
                // True only for the last entry, which is raised last and so ends up topmost; every
                // other marker has its badge turned off.
                bool bottom = i + 1 == cgsOrder.Count;
                if (markers.ContainsKey(o.Get()))
                {
                    if (markers[o.Get()].displayObject != null)
                    {
                        MarkerData md = markers[o.Get()];
                        GameObject root = GameObjectUtils.FindByName(md.displayObject, "GroupCountBg", false);
                        md.displayObject.transform.SetAsLastSibling();
                        root.SetActive(bottom);

                        if (bottom)
                        {
                            // The badge index comes from the unsorted cgs list, so the counter and
                            // buttons step through FindByLocation order. For example, with 3
                            // groups at index 0, prev selects index 2 and next selects index 1,
                            // and each press recomputes this hex.
                            int ind = cgs.IndexOf(o);

                            TextMeshProUGUI text = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(root, "GroupCount", false);
                            text.text = ((ind + 1) + "/" + (cgs.Count));

                            Button b = GameObjectUtils.FindByNameGetComponent<Button>(root, "ButtonPrevGroup", false);
                            b.onClick.RemoveAllListeners();
                            b.onClick.AddListener(() =>
                            {
                                int nextInd = (cgs.Count + ind - 1) % cgs.Count;
                                GroupSelectionManager.Get().Select(cgs[nextInd], false);
                                UpdateGroupMarkersAt(position);
                            });
                            Button bn = GameObjectUtils.FindByNameGetComponent<Button>(root, "ButtonNextGroup", false);
                            bn.onClick.RemoveAllListeners();
                            bn.onClick.AddListener(() =>
                           {
                               int nextInd = (ind + 1) % cgs.Count;
                               GroupSelectionManager.Get().Select(cgs[nextInd], false);
                               UpdateGroupMarkersAt(position);
                           });
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reuses or creates a display object and fills it. It does not raise positionChanged, so a
    /// re-shown marker joins no stack until its position next changes.
    /// </summary>
    void ShowMarker(MarkerData md)
    {
        if (md.displayObject != null)
            return;

        md.displayObject = GetInstance(md.markerType);
        PopulateWithData(md);
    }

    /// <summary>
    /// A pooled object is reactivated with the parent it had when hidden. New objects go under
    /// markerLayer, except resource and unknown markers, which go under markerResourceLayer. Types
    /// with no case here log an error and return null.
    /// </summary>
    GameObject GetInstance(MarkerType m)
    {
        if (markerPool[m].Count > 0)
        {
            GameObject o = markerPool[m].Pop();
            o.SetActive(true);
            return o;
        }
        else
        {
            switch (m)
            {
                case MarkerType.markerAllyCamp:
                    return GameObjectUtils.Instantiate(markerAllyCamp, markerLayer.transform);
                case MarkerType.markerAllyGroup:
                    return GameObjectUtils.Instantiate(markerAllyGroup, markerLayer.transform);
                case MarkerType.markerAllySettlement:
                    return GameObjectUtils.Instantiate(markerAllySettlement, markerLayer.transform);
                case MarkerType.markerEnemyGroup:
                    return GameObjectUtils.Instantiate(markerEnemyGroup, markerLayer.transform);
                case MarkerType.markerEnemySettlement:
                    return GameObjectUtils.Instantiate(markerEnemySettlement, markerLayer.transform);
                case MarkerType.markerFactionGroup:
                    return GameObjectUtils.Instantiate(markerFactionGroup, markerLayer.transform);
                case MarkerType.markerFactionSettlement:
                    return GameObjectUtils.Instantiate(markerFactionSettlement, markerLayer.transform);
                case MarkerType.markerRuins:
                    return GameObjectUtils.Instantiate(markerRuins, markerLayer.transform);
                case MarkerType.markerQuest:
                    return GameObjectUtils.Instantiate(markerQuest, markerLayer.transform);
                case MarkerType.markerMainQuest:
                    return GameObjectUtils.Instantiate(markerMainQuest, markerLayer.transform);
                case MarkerType.markerResource:
                    return GameObjectUtils.Instantiate(markerResource, markerResourceLayer.transform);
                case MarkerType.markerUnknown:
                    return GameObjectUtils.Instantiate(markerUnknown, markerResourceLayer.transform);
                default:
                    Debug.LogError("[ERROR] Unknown type of marker!");
                    break;
            }
            return null;
        }
    }

    /// <summary>
    /// Group markers get the owner's colour, a faction icon and a difficulty star, followed by
    /// type-specific content. Difficulty uses the largest of the three ranks with a floor of 1:
    /// ranks 2, 5 and 3 give 5, and all zeros give 1.
    /// </summary>
    void PopulateWithData(MarkerData m)
    {
        if (m.displayObject == null) return;

        if (m.owner is ClientGroup)
        {
            ClientGroup cg = m.owner as ClientGroup;
            MarkerColour mc = m.displayObject.GetComponent<MarkerColour>();
            if (mc != null)
            {
                mc.PColor = GameplayManager.GetPlayerColor(cg.OwnerID);
            }

            if (cg.groupType == ClientGroup.GroupType.Faction)
            {
                RawImage bImg = GameObjectUtils.FindByNameGetComponent<RawImage>(m.displayObject, "FactionIcon", false);
                Faction f = (Faction)cg.DBFaction.ToString();
                if (f != null)
                {
                    bImg.texture = AssetManager.GetTexture(f.descriptionInfo);
                }
            }

            TextMeshProUGUI diff = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(m.displayObject, "Difficulty", false);
            if (diff != null)
            {
                int maxPowerToShow = Mathf.Max(cg.pRank.ToInt(), cg.mRank.ToInt(), cg.sRank.ToInt(), 1);
                diff.text = GameplayUtils.ConvertPowerToStar(new FInt(maxPowerToShow)).ToString();
            }
        }
        switch (m.markerType)
        {
            case MarkerType.markerResource:
                {

                    // Resource markers must be owned by a DataCell; a missing resource stops the
                    // fill early.
                    if (!(m.owner is DataCell))
                    {
                        Debug.LogError("[ERROR]Resource type marker does not have information about datacell for it");
                    }
                    else
                    {
                        DataCell cell = m.owner as DataCell;
                        if (cell.resource == null)
                        {
                            Debug.LogError("[ERROR]Missing resource");
                            return;
                        }
                        // Locked resources get a grayscale icon material.
                        bool resUnavaliable = !ClientManager.Unlocked(cell.resource);

                        //resource icon
                        RawImage resImg = GameObjectUtils.FindByNameGetComponent<RawImage>(m.displayObject, "Icon", false);
                        resImg.texture = AssetManager.GetTexture(cell.resource);

                        Color normalResourceColour = ColorUtils.GetColor(Thea2.Common.Globals.GetInstanceFromDB<XmlColor>(XML_COLOR.RESOURCE_AVALIABLE));

                        //resource availability
                        Image resAvail = GameObjectUtils.FindByNameGetComponent<Image>(m.displayObject, "Remaining", false);
                        
                        if (resUnavaliable)
                        {
                            resImg.material = UIManager.Get().grayScale;
                            
                            resAvail.color = ColorUtils.GetColor(Thea2.Common.Globals.GetInstanceFromDB<XmlColor>(XML_COLOR.RESOURCE_UNAVALIABLE));
                        }
                        else
                        {
                            resImg.material = null;
                            
                            resAvail.color = normalResourceColour;

                        }

                        // Fill is the seasonal gather value for the current turn. The bar colour
                        // is then blended from red toward the normal resource colour by that fill:
                        // 1 gives the normal colour and 0.5 gives the midpoint.
                        resAvail.fillAmount = GameplayUtils.GetSeasonalGather(cell.resource, FSMCoreGame.GetTurnData().turnNumber);
                        resAvail.color = Color.Lerp(Color.red, normalResourceColour, resAvail.fillAmount);
                        //rollover
                        RolloverSimpleTooltip rst = GameObjectUtils.FindByNameGetComponent<RolloverSimpleTooltip>(m.displayObject, "Resource1", false);
                        rst.title = cell.resource.descriptionInfo.name;
                        rst.description = cell.resource.descriptionInfo.description;
                        rst.imageName = cell.resource.descriptionInfo.iconName;
                    }
                }
                break;
            case MarkerType.markerAllySettlement:
			case MarkerType.markerEnemySettlement:
            case MarkerType.markerFactionSettlement:
                {

                    // Settlement markers show the localized group name and the settlement count
                    // badge for the hex.
                    if (!(m.owner is ClientGroup))
                    {
                        Debug.LogError("[ERROR]settlement groups missing group data");
                    }
                    else
                    {
                        ClientGroup g = m.owner as ClientGroup;
                        if (NetType.IsNullOrEmpty(g.Name))
                        {
                            Debug.LogError("[ERROR]group which have no name");
                        }
                        TextMeshProUGUI text = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(m.displayObject, "SettlementName", false);
                        text.text = Localization.SimpleGet(((ClientGroup)g).Name.ToString(), true);
                        UpdateGroupCount(m);
                    }


                }
                break;
        }

    }

    /// <summary>
    /// Counts groups at the owner's hex that share its settlement flag, sorted by GroupID, and
    /// shows this group's place, such as 2/3. A single match hides the badge.
    /// </summary>
    void UpdateGroupCount(MarkerData m)
    {
        if (m.owner is ClientGroup)
        {
            ClientGroup cg = (m.owner as ClientGroup);
            ClientGroupData cgData = ClientGroupData.GetFor(cg.GroupID);
            List<ClientGroupData> cgd = ClientGroupData.FindByLocation(cg.Position);
            cgd = cgd.FindAll(o => o.Get().Settlement == cg.Settlement);

            GameObject root = GameObjectUtils.FindByName(m.displayObject, "GroupCountBg", false);
            if (cgd.Count == 1)
            {
                root.SetActive(false);

            }
            else
            {
                root.SetActive(true);
                cgd.Sort((x,y)=>x.Get().GroupID.CompareTo(y.Get().GroupID));
                int ind = cgd.IndexOf(cgData);

                TextMeshProUGUI text = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(root, "GroupCount", false);
                text.text = ((ind + 1) + "/" + (cgd.Count));

                Button b = GameObjectUtils.FindByNameGetComponent<Button>(root, "ButtonPrevGroup", false);
                b.onClick.RemoveAllListeners();
                // The handlers capture the list and index as they were at populate time and wrap
                // around. For example, with 3 groups at index 0, prev selects 2 and next selects
                // 1. Unlike UpdateGroupMarkersAt, they do not recompute the badge afterwards.
                b.onClick.AddListener(() =>
                {
                    int nextInd = (cgd.Count + ind - 1) % cgd.Count;
                    GroupSelectionManager.Get().Select(cgd[nextInd], true);
                });

                Button bn = GameObjectUtils.FindByNameGetComponent<Button>(root, "ButtonNextGroup", false);
                bn.onClick.RemoveAllListeners();
                bn.onClick.AddListener(() =>
                {
                    int nextInd = (ind + 1) % cgd.Count;
                    GroupSelectionManager.Get().Select(cgd[nextInd], true);
                });
            }
        }
    }

    /// <summary>
    /// Read by SetMarker to decide whether resource markers get a display object; written only by
    /// ShowResources.
    /// </summary>
    bool showResources = false;

    /// <summary>
    /// Showing gives a display object only to resource markers without one whose cell is
    /// discovered. Hiding pools every resource marker's object but keeps the entries.
    /// </summary>
    public void ShowResources(bool b)
    {
        showResources = b;
        foreach (var md in markers)
        {
            MarkerData data = md.Value;

            if (data.markerType != MarkerType.markerResource)
                continue;

            if (b)
            {
                DataCell cell = data.owner as DataCell;
                if (cell == null)
                {
                    Debug.LogError("[ERROR]Data cell not found");
                }

                if (data.displayObject == null && FOVShaderParams.GetInstance().IsDiscovered(data.cellPosition))
                    ShowMarker(data);
            }
            else
            {
                HideMarker(data);
            }
        }
    }

    /// <summary>
    /// Hiding and re-showing reruns PopulateWithData, which picks up the current turn's gather
    /// value and unlock state; it does nothing while resources are hidden.
    /// </summary>
    public void UpdateResources()
    {
        if (showResources)
        {
            ShowResources(false);
            ShowResources(true);
        }
    }

    /// <summary>
    /// Keys are copied first because RemoveMarker deletes from the dictionary during the loop.
    /// Pooled objects are then destroyed, leaving empty stacks so the pools stay usable; the
    /// instance itself stays set.
    /// </summary>
    public static void Clear()
    {
        if (Get() == null)
            return;

        //remove all markers;
        List<object> all = new List<object>(Get().markers.Keys);
        foreach (object o in all)
        {
            Get().RemoveMarker(o);
        }

        //destroy pooled objects
        foreach (var p in Get().markerPool)
        {
            if (p.Value != null)
            {
                while (p.Value.Count > 0)
                {
                    GameObject.Destroy(p.Value.Pop());
                }
            }
        }

    }
}
