/*
 * Keeps two fog-of-war masks for the material on this object's MeshRenderer. One is a
 * discovered-area texture and the other a visible-area texture, each mirrored by a CPU-side array
 * indexed x + y * width. UpdateDiscoveredArea has to run first: its first call creates the
 * textures and arrays, and later calls only write cells whose ClientFoW value changed. The visible
 * mask is rebuilt from the sight of every owned client group by UpdateVisibleArea, or extended
 * along a path by AddVisiblePath. Rebuilds are held back while any owned formation is moving,
 * which the FormationMoving and FormationStopMoving events track. Newly revealed hexes go through
 * ShowHex, which spawns resource and terrain models and refreshes the groups standing there.
 */
using System.Collections.Generic;
using UnityEngine;
using PrinoVio;
using System;
using ProtoBuf;
using Thea2.Common;
using Thea2.General;

namespace Thea2.Client
{
    public class FOVShaderParams : MonoBehaviour
    {
        /// <summary>
        /// Per-renderer material taken in Start. LateUpdate and UpdateDiscoveredArea write shader
        /// parameters into it, so both need Start to have run.
        /// </summary>
        private Material fovMaterial;


        /// <summary>
        /// Public and never assigned here; LateUpdate reads its projection and view matrices every
        /// frame.
        /// </summary>
        public Camera mainCamera;


        /// <summary>
        /// Both masks are Alpha8, worldDataX by worldDataY, with point filtering, so each texel is
        /// exactly one cell whose alpha 1 means discovered or visible.
        /// </summary>
        Texture2D discoveredAreaTexture;
        Texture2D visibleAreaTexture;

        /// <summary>
        /// Formations whose group has OwnerID above zero and that are currently moving. While this
        /// list is non-empty, UpdateVisibleArea returns without touching the mask.
        /// </summary>
        List<Formation> friendlyFormationMoving = new List<Formation>();

        // Use this for initialization
        void Start()
        {
            // The static instance is only set here, so GetInstance returns null until Start has
            // run.
            fovMaterial = gameObject.GetComponent<MeshRenderer>().material;

            instance = this;
            // The listeners are registered with this component as owner, so OnDestroy can drop
            // them all in one call.
            MHEventSystem.RegisterListener(PrinoVio.EventNames.FormationMoving, FormationMoving, this);
            MHEventSystem.RegisterListener(PrinoVio.EventNames.FormationStopMoving, FormationStopMoving, this);
        }

        /// <summary>
        /// After this, IsDiscovered and IsVisible return false, and the next UpdateDiscoveredArea
        /// takes its first-call branch, allocating new textures and arrays.
        /// </summary>
        public void Clear()
        {
            currentDiscoveredData = null;
            curentVisibleArea = null;
        }

        void OnDestroy()
        {
           

            MHEventSystem.UnRegisterListenersLinkedToObject(this);
        }

        public static FOVShaderParams instance;
        public static FOVShaderParams GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// One byte per cell, 0 or 1, in the same row-major order as the discovered texture; a null
        /// value marks that no data has been received yet.
        /// </summary>
        byte[] currentDiscoveredData;
        /// <summary>
        /// Only the alpha channel is read or written; it is uploaded whole into visibleAreaTexture.
        /// </summary>
        Color[] curentVisibleArea;

        /// <summary>
        /// Grid size captured on the first UpdateDiscoveredArea. It is used as the modulus that
        /// wraps negative hex coordinates into array indices.
        /// </summary>
        int dataWidth;
        int dataHeight;
        void LateUpdate()
        {
            Matrix4x4 matrix = GL.GetGPUProjectionMatrix(mainCamera.projectionMatrix, false);
            // Zeroing [2,3] and [3,2] and setting [3,3] to 1 removes the projection's depth offset
            // and its w-from-z term. The shader's clip-space input is then shifted by -matrix[2,2]
            // along z before being mapped back through the inverse view-projection.
            matrix[2, 3] = matrix[3, 2] = 0.0f;
            matrix[3, 3] = 1.0f;

            Matrix4x4 clipToWorld = Matrix4x4.Inverse(matrix * mainCamera.worldToCameraMatrix) * Matrix4x4.TRS(new Vector3(0, 0, -matrix[2, 2]), Quaternion.identity, Vector3.one);

            fovMaterial.SetMatrix("_InverseView", clipToWorld);
        }

        /// <summary>
        /// Calls ShowHex on every cell of the grid, using cube coordinates with z = -x - y. It
        /// changes neither mask, so it spawns models regardless of discovery state.
        /// </summary>
        public void InitializeVisibleArea(ClientFoW data)
        {
            for (int i = 0; i < data.worldDataX; i++)
            {
                for (int j = 0; j < data.worldDataY; j++)
                {
                    ShowHex(new Vector3i(i, j, (short)(-i - j)));
                }
            }
        }

        public void UpdateDiscoveredArea(ClientFoW data)
        {
            byte ZERO_BYTE = 0;
            byte ONE_BYTE = 1;
            // Limits the debug log to 10 entries per call.
            int logLevel = 0;
            // Kept so GetClientFoW can return the most recent data.
            lastData = data;
            if (currentDiscoveredData == null)
            {
                discoveredAreaTexture = new Texture2D(data.worldDataX, data.worldDataY, TextureFormat.Alpha8, false, true);
                discoveredAreaTexture.filterMode = FilterMode.Point;
                MemoryManager.Register(discoveredAreaTexture);
                visibleAreaTexture = new Texture2D(data.worldDataX, data.worldDataY, TextureFormat.Alpha8, false, true);
                visibleAreaTexture.filterMode = FilterMode.Point;
                MemoryManager.Register(visibleAreaTexture);

                // Tells the shader the grid size, so it can turn positions into texel coordinates
                // of the point-filtered masks.
                fovMaterial.SetVector("_DataDensity", new Vector4(data.worldDataX, data.worldDataY, 0, 0));

                
                dataWidth = data.worldDataX;
                dataHeight = data.worldDataY;
                Color[] discoveredData = new Color[data.worldDataX * data.worldDataY];
                currentDiscoveredData = new byte[data.worldDataX * data.worldDataY];
                curentVisibleArea = new Color[data.worldDataX * data.worldDataY];
                // Runs after curentVisibleArea and visibleAreaTexture exist, because
                // UpdateVisibleArea clears and uploads them without any null check.
                UpdateVisibleArea();
                for (int x = 0; x < data.worldDataX; x++)
                {
                    for (int y = 0; y < data.worldDataY; y++)
                    {
                        // Row-major index. With worldDataX 100, cell (3, 2) lands at 203.
                        int index = x + y * data.worldDataX;
                        byte val = data.GetValueAt(x, y) ? ONE_BYTE : ZERO_BYTE;


                        currentDiscoveredData[index] = val;
                        discoveredData[index] = new Color(1, 1, 1, val);

                        if (val > 0)
                        {
                           
                            // Raw grid coordinates are passed here; ShowHex itself moves cells
                            // that lie past the playable area's maximum into negative coordinates.
                            ShowHex(new Vector3i(x, y, (short)(-x - y)));
                        }

                      
                    }
                }
                discoveredAreaTexture.SetPixels(discoveredData);
                discoveredAreaTexture.Apply();

                fovMaterial.SetTexture("_Data", discoveredAreaTexture);
                fovMaterial.SetTexture("_Data2", visibleAreaTexture);
            }
            else
            {
                // Later calls compare each cell with the cached byte, write only the texels that
                // differ, and upload once at the end with a single Apply.
                for (int i = 0; i < data.worldDataX; i++)
                    for (int j = 0; j < data.worldDataY; j++)
                    {
                        int index = i + j * data.worldDataX;
                        byte value = data.GetValueAt(i, j) ? ONE_BYTE : ZERO_BYTE;
                        if (value != currentDiscoveredData[index])
                        {
                            // Because values are only 0 or 1, this logs cells going from
                            // discovered back to undiscovered.
                            if (logLevel < 10 && currentDiscoveredData[index] > 0)
                            {
                                logLevel++;
                                Debug.Log("Change at: " + i + " " + j + ". " + index);
                            }
                            currentDiscoveredData[index] = value;
                            discoveredAreaTexture.SetPixel(i, j, new Color(1,1,1,value));

                            if (value > 0)
                            {
                                // Cells past flipX or flipY are shifted by minus the grid size
                                // before ShowHex. With worldDataX 100 and flipX 60, i = 80 becomes
                                // x = -20.
                                int x = i > data.flipX ? i - data.worldDataX : i;
                                int y = j > data.flipY ? j - data.worldDataY : j;
                                ShowHex(new Vector3i(x, y, (short)(-x - y)));
                            }

                            
                        }

                    }
                discoveredAreaTexture.Apply();
            }

        }

        public Texture2D GetDiscoveredAreaTexture()
        {
            return discoveredAreaTexture;
        }
        public Texture2D GetVisibleAreaTexture()
        {
            return visibleAreaTexture;
        }

        public ClientFoW GetClientFoW()
        {
            // Null until UpdateDiscoveredArea has been called.
            return lastData;
        }
        

        ClientFoW lastData = null;

        /// <summary>
        /// Adds sight along a path on top of the current visible mask without clearing it first.
        /// Each step contributes a visibility area whose radius is the larger of the group's
        /// ViewRadius plus the hex view bonus and 1 when the group has any character. With
        /// ViewRadius 0 and no bonus, a group with characters still sees radius 1.
        /// </summary>
        public void AddVisiblePath(List<Vector3i> path, ClientGroup cg)
        {
            if (path == null || path.Count == 0 || cg == null)

            {
                return;
            }
            int eagle = 0;
            ClientGroupData cgd = ClientGroupData.GetFor(cg.GroupID);
            if (cgd != null && cgd.HaveAnyCharacter())
            { eagle = 1; }
            HashSet<Vector3i> area = new HashSet<Vector3i>();

            foreach (Vector3i step in path)
            {
                int b = DataCell.GetViewBonusAt(step);
                area.UnionWith(GroupUtils.GetVisibilityArea(step, Mathf.Max(eagle, cg.ViewRadius + b)));
            }

            // Positions of all client groups, used as a quick filter before scanning every group
            // for an exact position match.
            HashSet<Vector3i> turnChangeGroups = new HashSet<Vector3i>();
            var cgds = ClientGroupData.GetAll();
            foreach (var pair in cgds)
            {
                turnChangeGroups.Add(pair.Value.GetPos());
            }

            bool anythingchanged = false;
            foreach (Vector3i step in area)
            {
                // Wraps coordinates between -width and the width itself into range. With dataWidth
                // 100, -3 becomes 97 and 103 becomes 3.
                int x = (step.x + dataWidth) % dataWidth;
                int y = (step.y + dataHeight) % dataHeight;

                int index = x + y * dataWidth;


                // The zero-alpha test lets each cell be revealed only once per call, so the groups
                // on it get UpdateVisibility at most once.
                if (index >= 0 && index < curentVisibleArea.Length && curentVisibleArea[index].a == 0)
                {
                    curentVisibleArea[index].a = 1;
                    anythingchanged = true;

                    // The match is made on the unwrapped step, not the wrapped index, so a group
                    // is refreshed only if its stored Position equals the step exactly.
                    if (turnChangeGroups.Contains(step))
                    {

                        foreach (var pair in cgds)
                        {
                            ClientGroup cgg = pair.Value.Get();
                            if (cgg.Position == step)
                            {
                                cgg.UpdateVisibility(false, false);
                            }
                        }
                    }
                }

               

            }

            // The texture is uploaded only when at least one cell was newly revealed.
            if (anythingchanged)
            {
                visibleAreaTexture.SetPixels(curentVisibleArea);
                visibleAreaTexture.Apply();
            }
            
          

        }

        /// <summary>
        /// Rebuilds the visible mask from scratch, using the sight of groups whose OwnerID is above
        /// zero. While formations move it leaves the mask as it is, so cells revealed through
        /// AddVisiblePath stay lit until the last one stops.
        /// </summary>
        public void UpdateVisibleArea()
        {
            if (friendlyFormationMoving.Count > 0)
                return;
            // Zeroes every cell, including alpha, so only the areas recomputed below end up
            // visible.
            Array.Clear(curentVisibleArea, 0, dataWidth * dataHeight);

            HashSet<Vector3i> turnChangeGroups = new HashSet<Vector3i>();
            var cgds = ClientGroupData.GetAll();
            foreach( var pair in cgds)
            {
                turnChangeGroups.Add(pair.Value.GetPos());
            }
            foreach (var pair in cgds)
            {

                ClientGroup cg = pair.Value.Get();


                // Only these groups give sight, but any group standing on a newly revealed cell
                // still gets UpdateVisibility.
                if (cg.OwnerID > 0)
                {
                    int eagle = 0;
                    ClientGroupData cgd = ClientGroupData.GetFor(cg.GroupID);
                    if (cgd != null && cgd.HaveAnyCharacter())
                    { eagle = 1; }

                    HashSet<Vector3i> area = new HashSet<Vector3i>();
                    int b = DataCell.GetViewBonusAt(cg.Position);
                    area.UnionWith(GroupUtils.GetVisibilityArea(cg.Position, Mathf.Max(eagle, cg.ViewRadius + b)));

                    foreach (Vector3i step in area)
                    {
                        int x = (step.x + dataWidth ) % dataWidth ;
                        int y = (step.y +  dataHeight ) % dataHeight;
                        int index = x + y * dataWidth;

                        if (index >= 0 && index < curentVisibleArea.Length && curentVisibleArea[index].a == 0)
                        {
                            curentVisibleArea[index].a = 1;
                            if (turnChangeGroups.Contains(step))
                            {

                                foreach (var pairy in cgds)
                                {
                                    ClientGroup cgg = pairy.Value.Get();
                                    if (cgg.Position == step)
                                    {
                                        cgg.UpdateVisibility(false, false);
                                    }
                                }
                            }
                        }

                    }
                    
                }
            }

            // Uploaded on every rebuild, even when no cell ended up visible.
            visibleAreaTexture.SetPixels(curentVisibleArea);
            visibleAreaTexture.Apply();
        }


        /// <summary>
        /// Handles the FormationMoving event. The sender's group data is looked up by formation,
        /// and the formation is added once, and only if that group's OwnerID is above zero.
        /// </summary>
        void FormationMoving(object sender, object arg)
        {
            if (sender is Formation)
            {
                Formation f = sender as Formation;
                ClientGroupData cgd = ClientGroupData.FindByFormation(f);
                ClientGroup cg = cgd.Get();
                if (cg.OwnerID > 0 && !friendlyFormationMoving.Contains(f))
                {
                    friendlyFormationMoving.Add(f);
                }
            }
        }

        /// <summary>
        /// Removing the formation triggers a rebuild. The rebuild does nothing until the list is
        /// empty, so in effect it happens when the last tracked formation stops.
        /// </summary>
        void FormationStopMoving(object sender, object arg)
        { 
                if(sender is Formation)
            {
                Formation f = sender as Formation;
                if (friendlyFormationMoving.Contains(f))
                {
                    friendlyFormationMoving.Remove(f);
                    UpdateVisibleArea();
                   

                }
            }
        }
        

        /// <summary>
        /// Syncs the resource model and map marker of a discovered hex with its current resource.
        /// An existing model whose name equals the resource's dbName is left alone; otherwise the
        /// old model and marker are destroyed and replaced.
        /// </summary>
        public void UpdateResourceAtHex(Vector3i pos)
        {
            if (!IsDiscovered(pos))
                return;
            DataCell dc = World.GetInstance().GetHexAt(pos);

            if (dc != null)
            {

                if (dc.resource != null)
                {
                    if (dc.resourceModelReference != null)
                    {
                        // dbName is also the name passed to InstantiateEffectModels below, and
                        // that is what this comparison checks against.
                        if (dc.resourceModelReference.name == dc.resource.dbName)
                        {
                            return;
                        }
                        UnityEngine.Object.Destroy(dc.resourceModelReference);
                        WorldUIMarkerManager.Get().RemoveMarker(dc);
                    }
                    string effectName;
                   
                    if(dc.resource.terrainModel == null)
                    {
                        effectName = "";
                    }
                    else
                    {
                        // Random.Range with int arguments excludes the maximum, so any entry of
                        // terrainModel may be picked.
                        int val = UnityEngine.Random.Range(0, dc.resource.terrainModel.Length);
                        effectName = dc.resource.terrainModel[val];
                    }
                    
                    dc.resourceModelReference = ForegroundFactory.InstantiateEffectModels(dc.biome.effectRoot, effectName, dc.resource.dbName, pos);
                    WorldUIMarkerManager.Get().SetMarker(WorldUIMarkerManager.MarkerType.markerResource, HexCoordinates.HexToWorld3D(pos), dc);
                }
                else
                {
                    if (dc.resourceModelReference != null)
                    {
                        UnityEngine.Object.Destroy(dc.resourceModelReference);
                        WorldUIMarkerManager.Get().RemoveMarker(dc);
                    }
                }
            }
        }

        /// <summary>
        /// Reveals one hex. Coordinates past the playable area's maximum are moved down by the grid
        /// size and z is recomputed so x + y + z stays 0. Then the resource model is updated, the
        /// terrain effect is spawned if one is named, and every group found at the position is
        /// refreshed.
        /// </summary>
        void ShowHex(Vector3i pos)
        {
            V3iRect vrc = World.GetInstance().playableArea;
            Vector3i p = pos;
            // With dataWidth 100 and playableArea.max.x 59, pos.x 80 becomes -20; pos.x 40 stays
            // as it is.
            p.x = (short)(vrc.max.x < pos.x ? pos.x - dataWidth : pos.x);
            p.y = (short)(vrc.max.y < pos.y ? pos.y - dataHeight : pos.y);
            p.z = (short)(-p.x - p.y);
            pos = p;
            DataCell dc = World.GetInstance().GetHexAt(pos);

            if (dc != null)
            {
                UpdateResourceAtHex(pos);
                if (!string.IsNullOrEmpty(dc.dataCellTerrainInfo.effectName))
                {
                    // Spawned at the cell's own stored position rather than the remapped pos.
                    ForegroundFactory.InstantiateEffectModels(dc.biome.effectRoot, dc.dataCellTerrainInfo.effectName, dc.dataCellTerrainInfo.effectName, dc.position);
                }
            }

            List<ClientGroupData> cgds = ClientGroupData.FindByLocation(pos);
            foreach (ClientGroupData cgd in cgds)
            {
                
                ClientGroup cg = cgd.Get();
                cg.UpdateVisibility(false, false);
            }
        }

        public bool IsDiscovered(Vector3i pos)
        {
            if (currentDiscoveredData == null)
                return false;
            // Negative coordinates are wrapped with the grid size, while non-negative ones are
            // used as given, so -5 with width 100 reads column 95.
            int x = pos.x < 0? (pos.x  + dataWidth) % dataWidth : pos.x;
            int y = pos.y < 0 ? (pos.y + dataHeight) % dataHeight : pos.y;

            return currentDiscoveredData[x+dataWidth*y] > 0;
        }

        /// <summary>
        /// Same wrapping as IsDiscovered, but read from the visible mask's alpha; it returns false
        /// before the first UpdateDiscoveredArea or after Clear.
        /// </summary>
        public bool IsVisible(Vector3i pos)
        {
            if (curentVisibleArea == null)
                return false;
            int x = pos.x < 0 ? (pos.x + dataWidth) % dataWidth : pos.x;
            int y = pos.y < 0 ? (pos.y + dataHeight) % dataHeight : pos.y;
            return curentVisibleArea[x + dataWidth * y].a > 0;
        }


    }
}
