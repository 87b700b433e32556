/*
 * Holds the client's serialized view of a map group and drives how it appears in the Unity scene.
 * The server builds one with MinimumForMap from a Server.Group, copying movement, rank,
 * worker-limit and type data and resolving a display name and quest tag. On the client,
 * UpdateMapModel stores a new model list and routes it to UpdateSettlement or UpdateFormation.
 * These own either a spawned static actor in settlementModelObject or a Formation, and each clears
 * the other before spawning. UpdateVisibility then shows or hides that object and its world
 * marker, while Move and Destroy keep position, markers and scene objects in step.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ProtoBuf;
using PrinoVio;
using Thea2.General;
using Thea2.Client;

namespace Thea2.Common
{
    /// <summary>
    /// The ProtoMember numbers below are the wire identities of the members; renumbering one breaks
    /// exchange with peers that use the old number.
    /// </summary>
    [ProtoContract]
    public class ClientGroup : NetTypeAdvanced
    {
        /// <summary>
        /// Scene formation that renders a moving group's characters; UpdateFormation creates or
        /// updates it, and it is destroyed when the group camps or is destroyed.
        /// </summary>
        public Formation formation;

        public int updateIteration = 0;

        /// <summary>
        /// Spawned static actor that stands in for a settlement, camp or cargo pile; every path
        /// that replaces it destroys the previous instance first.
        /// </summary>
        public UnityEngine.GameObject settlementModelObject;

        private int ownerID;
        [ProtoMember(1)]
        public int OwnerID
        {
            get { return ownerID; }
            set { ownerID = value; }
        }

        private int groupID;
        [ProtoMember(2)]
        public int GroupID
        {
            get { return groupID; }
            set { groupID = value; }
        }

        /// <summary>
        /// Ranks and the four per-task worker caps are copied unchanged from the server group in
        /// MinimumForMap.
        /// </summary>
        [ProtoMember(40)]
        public FInt pRank;

        [ProtoMember(41)]
        public FInt mRank;

        [ProtoMember(42)]
        public FInt sRank;

        [ProtoMember(43)]
        public GroupType groupType;

        [ProtoMember(44)]
        public DBReference<DBDef.Tag> questReference;

        [ProtoMember(45)]
        public FInt maxGatheringWorkersPerTask;

        [ProtoMember(46)]
        public FInt maxCraftingWorkersPerTask;

        [ProtoMember(47)]
        public FInt maxResearchWorkersPerTask;

        [ProtoMember(48)]
        public FInt maxRitualsWorkersPerTask;

        private FInt seaMaxCarry;
        [ProtoMember(11)]
        public FInt SeaMaxCarry
        {
            get { return seaMaxCarry; }
            set { seaMaxCarry = value; }
        }

        private bool settlement;
        [ProtoMember(4)]
        public bool Settlement
        {
            get { return settlement; }
            set { settlement = value; }
        }

        private Vector3i position;
        [ProtoMember(5)]
        public Vector3i Position
        {
            get { return position; }
            set { position = value; }
        }

        private bool camping;
        [ProtoMember(6)]
        public bool Camping
        {
            get { return camping; }
            set { camping = value; }
        }

        private sbyte maxMP;
        [ProtoMember(7)]
        public sbyte MaxMP
        {
            get { return maxMP; }
            set { maxMP = value; }
        }

        private sbyte mp;
        [ProtoMember(8)]
        public sbyte Mp
        {
            get { return mp; }
            set { mp = value; }
        }

        private sbyte viewRadius;
        [ProtoMember(9)]
        public sbyte ViewRadius
        {
            get { return viewRadius; }
            set { viewRadius = value; }
        }

        /// <summary>
        /// Tag ID and value pairs copied from the server group's tags; null when the server group
        /// has none.
        /// </summary>
        private List<Multitype<int, FInt>> attributes;
        [ProtoMember(10)]
        public List<Multitype<int, FInt>> GroupAttributes
        {
            get { return attributes; }
            set { attributes = value; }
        }

        /// <summary>
        /// Builds a map snapshot from a server group. Before copying, it refreshes dirty attributes
        /// and, for owned groups that are neither camping nor settled, recalculates weight limits
        /// so the copied sea carry limit is current. It also writes back to gb: an owned group with
        /// no name gets a generated name that stays on the server group.
        /// </summary>
        public static ClientGroup MinimumForMap(Server.Group gb)
        {
            if (gb.attributesDirty)
            {
                gb.EnsureAttributes();
            }
            if (gb.ownerID > 0 && !gb.camping && !gb.settlement)
            {
                gb.CalculateWeightLimits();
            }

            ClientGroup result = new ClientGroup();
            result.OwnerID = gb.ownerID;
            result.GroupID = gb.ID;
            result.Settlement = gb.settlement;
            result.Position = gb.position;
            result.Camping = gb.camping;
            // Movement points and view radius are narrowed to sbyte, so they must lie within -128
            // to 127 to survive the cast.
            result.MaxMP = (sbyte)gb.GetCurentMaxMP(true);
            result.Mp = (sbyte)gb.currentMp.ToInt();
            result.SeaMaxCarry = gb.seaCarryLimit;
            result.ViewRadius = (sbyte)gb.viewRadius.ToInt();
            result.pRank = gb.pRank;
            result.mRank = gb.mRank;
            result.sRank = gb.sRank;
            result.maxGatheringWorkersPerTask = gb.maxGatheringWorkersPerTask;
            result.maxCraftingWorkersPerTask = gb.maxCraftingWorkersPerTask;
            result.maxResearchWorkersPerTask = gb.maxResearchWorkersPerTask;
            result.maxRitualsWorkersPerTask = gb.maxRitualsWorkersPerTask;
            
            // The first matching flag wins, so a group flagged both faction and quest is reported
            // as Faction. Faction groups also carry their faction's database name, assigned to the
            // field directly so the setter's dirty marking does not run.
            if(gb.faction)
            {
                result.groupType = GroupType.Faction;
                result.dbFaction = new NetString(gb.factionOwner.Get().source.dbName);
            }
            else if (gb.mainQuest)
            {
                result.groupType = GroupType.MainQuest;
            }
            else if (gb.quest)
            {
                result.groupType = GroupType.Quest;
            }
            else if(gb.ruins)
            {
                result.groupType = GroupType.Ruins;
            }
            else
            {
                result.groupType = GroupType.Regular;
            }

            // Unowned groups (owner ID 0 or below) without a name get an empty name rather than a
            // generated one.
            if (string.IsNullOrEmpty(gb.groupName))
            {
                if(gb.ownerID > 0)
                {
                    gb.groupName = Server.Group.GenerateName();
                    result.Name = new NetString(gb.groupName);
                }
                else
                {
                    result.Name = new NetString(string.Empty);
                }
            }
            else
            {
                result.Name = new NetString(gb.groupName);
            }

            result.Model = new NetList(gb.GetModels());
            
            if (gb.groupTags != null)
            {
                List<Multitype<int, FInt>> outList = new List<Multitype<int, FInt>>(gb.groupTags.Count);
                gb.groupTags.ForEach(o => { outList.Add(new Multitype<int, FInt>(o.t0, o.t1)); });
                result.GroupAttributes = outList;
            }
            else
            {
                result.GroupAttributes = null;
            }

            // A quest reference is set only when the group has an event with a non-empty tag;
            // otherwise it keeps its default.
            if (gb.GetEvent() != null)
            {
                AdvEvent ev = gb.GetEvent();
                if (!string.IsNullOrEmpty(ev.eventTag))
                {
                    DBDef.Tag tag = (DBDef.Tag)ev.eventTag;
                    result.questReference = (DBReference<DBDef.Tag>)tag;
                }
            }
            return result;
        }

        /// <summary>
        /// The Name, Model and DBFaction setters mark living objects dirty when the incoming value
        /// differs by != from the stored one, then store it.
        /// </summary>
        private NetString name;
        [ProtoMember(20)]
        public NetString Name
        {
            get
            {
                return name;
            }
            set
            {
                if (this.name != value)
                {
                    this.MarkLivingObjectsDirty();
                }
                this.name = value;
            }
        }

        private NetList model;
        [ProtoMember(21)]
        public NetList Model
        {
            get
            {
                return this.model;
            }
            set
            {
                if (this.model != value)
                {
                    this.MarkLivingObjectsDirty();
                }
                this.model = value;
            }
        }

        private NetString dbFaction;
        [ProtoMember(22)]
        public NetString DBFaction
        {
            get
            {
                return this.dbFaction;
            }
            set
            {
                if (this.dbFaction != value)
                {
                    this.MarkLivingObjectsDirty();
                }
                this.dbFaction = value;
            }
        }


        /// <summary>
        /// Shows or hides the model and the world marker based on ownership and group type;
        /// markersOnly leaves the model alone. Owned, Quest and MainQuest groups are always shown.
        /// Faction settlements show once their tile is discovered, while moving faction groups and
        /// Regular groups show only on currently visible tiles. Ruins keep their model shown and
        /// show the marker only when visible.
        /// </summary>
        public void UpdateVisibility(bool forcedUpdate = false, bool markersOnly = false)
        {
            if (ownerID > 0)
            {
                if(!markersOnly)
                {
                    ShowModel(true);
                }
                ShowMarker(true, forcedUpdate);
            }
            else
            {
                switch (groupType)
                {
                    case GroupType.Quest:
                    case GroupType.MainQuest:
                        if (!markersOnly)
                        {
                            ShowModel(true);
                        }
                        ShowMarker(true, forcedUpdate);
                        break;
                    case GroupType.Faction:
                    {
                        bool visible;
                        if (settlement)
                        {
                            visible = FOVShaderParams.GetInstance().IsDiscovered(position);
                        }
                        else
                        {
                            visible = FOVShaderParams.GetInstance().IsVisible(position);
                        }
                        if (!markersOnly)
                        {
                            ShowModel(visible);
                        }
                        ShowMarker(visible, forcedUpdate);
                    }
                        break;
                    case GroupType.Regular:
                    {
                        bool visible = FOVShaderParams.GetInstance().IsVisible(position);
                        if (!markersOnly)
                        {
                            ShowModel(visible);
                        }
                        ShowMarker(visible, forcedUpdate);
                    }
                        break;
                    case GroupType.Ruins:
                    {
                        bool visible = FOVShaderParams.GetInstance().IsVisible(position);
                        if (!markersOnly)
                        {
                            ShowModel(true);
                        }
                        ShowMarker(visible, forcedUpdate);
                    }
                        break;
                    default:
                        UnityEngine.Debug.Log("Group type is not support for visibility change");
                        break;
                }
            }
            
        }

        /// <summary>
        /// A settlement with a spawned object toggles that object; any other group uses its
        /// formation, and with neither present nothing happens.
        /// </summary>
        private void ShowModel(bool b)
        {
            if (settlement && settlementModelObject != null)
            {
                settlementModelObject.SetActive(b);
            }
            else if (formation != null)
            {
                formation.SetVisibility(b);
            }
        }

        /// <summary>
        /// Showing passes forcedUpdate on to the marker manager; hiding removes the marker
        /// regardless of it.
        /// </summary>
        private void ShowMarker(bool b, bool forcedUpdate)
        {
            if (b)
            {
                WorldUIMarkerManager.Get().SetMarker(this, forcedUpdate);
            }
            else
            {
                WorldUIMarkerManager.Get().RemoveMarker(this);
            }
        }

        /// <summary>
        /// Stores a clone of the incoming list, so later changes to the caller's list do not reach
        /// this group. An empty list only logs. Settlements use the first entry's string as the
        /// prefab name, and other groups rebuild their formation. In every case visibility is
        /// refreshed with a forced marker update.
        /// </summary>
        public void UpdateMapModel(NetList model)
        {
            this.Model = model.Clone2<NetList>();
            if (NetTypeAdvanced.IsNullOrEmpty(model))
            {
                UnityEngine.Debug.Log("Update to No-Model at " + this.Position);
            }
            else if (this.Settlement)
            {
                if (this.formation != null)
                {
                    UnityEngine.Debug.LogError("[ERROR]Settlement contains formation! " + this.Position);
                }
                this.UpdateSettlement((model.value[0] as NetString).value);
            }
            else
            {
                this.UpdateFormation();
            }
            this.UpdateVisibility(true, false);
        }

        /// <summary>
        /// Replaces the settlement actor with one spawned at Position. With an empty name, the size
        /// comes from how many of the group's entities carry the building tag: 0 or 1 gives the
        /// small village, 2 to 4 the normal one, and 5 or more the big one. For example, 3
        /// buildings yield the normal model.
        /// </summary>
        private void UpdateSettlement(string objectName)
        {
            if (!this.Settlement)
            {
                UnityEngine.Debug.LogError("[ERROR]Settlement Update for non-settlement group! " + this.Position);
            }
            else if(this.formation != null)
            {
                UnityEngine.Debug.LogError("[ERROR]Settlement contains formation! " + this.Position);
            }
            else
            {
                if (this.settlementModelObject != null)
                {
                    UnityEngine.Object.Destroy(this.settlementModelObject);
                    this.settlementModelObject = null;
                }
                if (string.IsNullOrEmpty(objectName))
                {
                    ClientGroupData clientGroupData = ClientGroupData.GetFor(this.groupID);
                    if (clientGroupData.Entities == null)
                    {
                        // The old actor was already destroyed, so a group whose data has no
                        // entities is left without a settlement object.
                        return;
                    }
                    string dbName = ((DBDef.Tag)DBDef.TAG.BUILDING).dbName;
                    int buildingCount = clientGroupData.Entities.FindAll((ClientEntity o) => {
                        return o.Attributes.Final.Keys.Find((DBReference<DBDef.Tag> k) => {
                            return k.Get().dbName == dbName;
                        }) != null;
                    }).Count;
                    if (buildingCount <= 1)
                    {
                        objectName = "HumanVillage1_Small";
                    }
                    else if (buildingCount <= 4)
                    {
                        objectName = "HumanVillage1_Normal";
                    }
                    else
                    {
                        objectName = "HumanVillage1_Big";
                    }
                }
                this.settlementModelObject = PrinoVio.World.GetInstance().SpawnStaticActor(this.Position, objectName);
            }
        }

        /// <summary>
        /// A camping group loses its formation and any actor, then gets a cargo pile when the first
        /// model entry names it, otherwise a camp. A moving group needs a non-empty model with no
        /// empty entries; if any entry is empty it logs and leaves the scene untouched. A valid
        /// model removes any static actor, then creates a formation on first use or updates the
        /// existing one's characters.
        /// </summary>
        public void UpdateFormation()
        {
            if (this.Camping)
            {
                if (this.formation != null)
                {
                    UnityEngine.Object.Destroy(this.formation.gameObject);
                    this.formation = null;
                }
                if (this.settlementModelObject != null)
                {
                    UnityEngine.Object.Destroy(this.settlementModelObject);
                    this.settlementModelObject = null;
                }
                if (!NetTypeAdvanced.IsNullOrEmpty(Model) && ((NetString)Model.value[0]).value == "GroundCargo")
                {
                    settlementModelObject = World.GetInstance().SpawnStaticActor(this.Position, "GroundCargo");
                }
                else
                {
                    settlementModelObject = World.GetInstance().SpawnStaticActor(this.Position, "Camp1");
                }
            }
            else
            {
                if (NetTypeAdvanced.IsNullOrEmpty(Model))
                {
                    UnityEngine.Debug.LogError("[ERROR]No model in client group ID " + groupID);
                }
                else if (model.value.Find(NetTypeAdvanced.IsNullOrEmpty) != null)
                {
                    UnityEngine.Debug.LogError("[ERROR]Null model in client group ID " + groupID);
                    if (model.value.Find(o => !NetTypeAdvanced.IsNullOrEmpty(o)) != null)
                    {
                        UnityEngine.Debug.LogError("[ERROR]But there are non-null models as well ");
                    }
                }
                else
                {
                    if (this.settlementModelObject != null)
                    {
                        UnityEngine.Object.Destroy(this.settlementModelObject);
                        this.settlementModelObject = null;
                    }
                    if (null == this.formation)
                    {
                        // CreateFormation adds the characters, so model positions can be
                        // initialized only after it returns.
                        this.CreateFormation();
                        this.formation.InitializeModelPositions(true);
                    }
                    else
                    {
                        this.formation.UpdateCharacters(this.Model);
                    }
                }
            }
        }
        
        /// <summary>
        /// Creates the formation at Position with this group as its owner and fills it from Model;
        /// the caller initializes positions afterwards.
        /// </summary>
        private void CreateFormation()
        {
            this.formation = Formation.CreateFormation("groupID", this.Position, this);
            this.formation.AddCharacters(this.Model);
        }

        /// <summary>
        /// Releases the formation, the static actor and the world marker, so call it before
        /// discarding the group.
        /// </summary>
        public void Destroy()
        {
            if (this.formation != null)
            {
                UnityEngine.Object.Destroy(this.formation.gameObject);
                this.formation = null;
            }
            if (this.settlementModelObject != null)
            {
                UnityEngine.Object.Destroy(this.settlementModelObject);
                this.settlementModelObject = null;
            }
            WorldUIMarkerManager.Get().RemoveMarker(this);
        }

        /// <summary>
        /// Applies a server move. MP is updated even when the path is rejected. A valid path lists
        /// at least the start and end tiles, and its last tile becomes Position. A formation must
        /// already exist, because it is animated along the path. Owned groups reveal fog along the
        /// path and refresh the selected-unit HUD. Markers are refreshed at both the old and the
        /// new tile, so stacks at either position update.
        /// </summary>
        public void Move(NOMove move)
        {
            List<Vector3i> path = move.path;
            this.Mp = move.newMPCount;
            if (path.Count < 2)
            {
                UnityEngine.Debug.LogError("[ERROR]server send path of length less than 2 to traverse!");
            }
            else
            {
                Vector3i oldPos = this.Position;
                this.formation.Move(path);
                this.Position = path[path.Count - 1];
                if(this.ownerID > 0)
                {
                    FOVShaderParams.GetInstance().AddVisiblePath(path, this);
                    HUD.Get().UpdateSelectedUnit();
                }
                WorldUIMarkerManager.UpdateMarkersAt(oldPos);
                WorldUIMarkerManager.UpdateMarkersAt(this.Position);
            }
        }

        /// <summary>
        /// Builds a bare group with owner, ID, position and a localized default name; every other
        /// member keeps its default.
        /// </summary>
        public static ClientGroup FactoryFake(int owner, int ID, Vector3i pos)
        {
            return new ClientGroup
                       {
                           OwnerID = owner,
                           GroupID = ID,
                           Position = pos,
                           Name =  new NetString(Localization.Get("UI-GROUP_NAME"))
                       };
        }

        /// <summary>
        /// Group kinds: MinimumForMap picks one from the server flags, and UpdateVisibility
        /// branches on it.
        /// </summary>
        public enum GroupType
        {
            Regular,
            Faction,
            Quest,
            MainQuest,
            Ruins
        }
    }
}
