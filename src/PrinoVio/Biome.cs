/*
 * Builds one hex-grid terrain region and later turns its cells into meshes, textures and shader
 * settings. CreateBiomeInitial seeds the noise and raises a height scale until at least a third of
 * the square hex map is land, then marks sea hexes near land as shallow coast. Once chunks and
 * biomeAreaCells are filled, DefineBiomeLands groups connected non-sea cells into islands, and
 * CreateBiomeMeshObjects builds chunk meshes, packs per-cell data into a texture and adds
 * colliders. CreateForegroundMesh must run before UpdateBiomeToSeason, because it creates
 * foregroundMaterial. Destroy stops the worker thread and releases chunk objects, the material and
 * root.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PrinoVio
{
	public class Biome
	{
		public DBDef.Biome source;

		/// <summary>
		/// World-space width and height of the hex map, set at the end of CreateBiomeInitial; it
		/// converts world positions to dirt splat pixels and is sent as zw of _BiomeDataDensity.
		/// </summary>
		public Vector2 splatSizeVector;

		public Vector3 position;

		public DynamicArea area;

		/// <summary>
		/// Hex circle of radius r = (worldSize - 1) / 2 centred at cube coordinate (r, r, -2r);
		/// hexes outside it get height 0 and count as sea.
		/// </summary>
		public V3iCircle cArea;

		/// <summary>
		/// Starts as worldSize by worldSize; UpdateBiomeMaterial pads it before it sizes the data
		/// texture.
		/// </summary>
		public Vector2i xyCellMapSize;

		public Island mainIsland;

		/// <summary>
		/// Sum of the sizes of the islands found by DefineBiomeLands; it is only ever added to.
		/// </summary>
		public int landAmount;

		public Texture2D dataTexture;

		public Texture2D dirtSplat;

		public PrinoVio.TerrainTypes.TerrainTheme theme;

		public Material material;
		public Material foregroundMaterial;

		public GameObject root;
		public GameObject foreground;

		public float scaleHeight = 4f;

		public float scaleDepth = 2.5f;

		public float riverDepth = 0.6f;

		public int cellCount;

		public int treeCount;

		public int grassCount;

		public Dictionary<Vector2i, DataChunk> chunks = new Dictionary<Vector2i, DataChunk>();

		/// <summary>
		/// Cells keyed by cube hex coordinate; height lookups, the data texture, island detection
		/// and GetBiomeLand all read from it.
		/// </summary>
		public Dictionary<Vector3i, DataCell> biomeAreaCells = new Dictionary<Vector3i, DataCell>();
		public List<Island> islands = new List<Island>();

		public int initializationProgress;

		private MHThread localThread;

		public float debugTimeElapse;

		public PrinoVio.Foliage.ForegroundDefinition foregroundDefinitions;

		public List<ForegroundMeshPlan> foregroundMeshPlans;

		public List<Thea2.Server.EntityReference<Thea2.Server.Faction>> factions = new List<Thea2.Server.EntityReference<Thea2.Server.Faction>>();

		public List<List<DataVertex>> rivers = new List<List<DataVertex>>();

		public List<DataCell> riverStartOptions = new List<DataCell>();

		/// <summary>
		/// Lazy cache filled on the first GetBiomeLand call and never rebuilt afterwards.
		/// </summary>
		private List<DataCell> landCells;

		public GameObject effectRoot;

		public int maxRivers = 12;

		public int maxInitializationProgress = 11;

		/// <summary>
		/// Each entry holds a position, a tree and a flag; only entries with the flag set and above
		/// water level paint the dirt splat.
		/// </summary>
		public List<Multitype<Vector3, PrinoVio.Foliage.Tree, bool>> treeData = new List<Multitype<Vector3, PrinoVio.Foliage.Tree, bool>>();

		/// <summary>
		/// worldSize * worldSize bytes indexed x + y * worldSize: 0 is sea, 5 is coast next to
		/// land, and any other value is height * 100, so land is always at least 50.
		/// </summary>
		public byte[] hexMap;

		/// <summary>
		/// Multiplier on every terrain height, raised in steps of 0.08 until enough of the map is
		/// land.
		/// </summary>
		public float hexMapHeightScale;

		public Vector2i hexMapOffset;

		public MHRandom random;

		public PerlinMap perlinMap;

		/// <summary>
		/// Creates a biome with its own copy of the world material, a seeded noise map and the
		/// land/sea hex map, matched to its DB entry by theme name.
		/// </summary>
		public static Biome CreateBiomeInitial(PrinoVio.TerrainTypes.TerrainTheme theme, GameObject root, bool main, int seed)
		{
            World bfr = World.GetInstance();

            Biome result = new Biome();

            result.material = new Material(bfr.material);
            result.theme = theme;
            result.root = root;

			result.random = new MHRandom(seed);
			result.perlinMap = new PerlinMap();
			result.perlinMap.Initialize(result.random);

            List<DBDef.Biome> bioms = Thea2.Common.Globals.GetTypeFromDB<DBDef.Biome>();
			string themeName = theme.name;

            // List.Find gives null when no DB biome has the theme's name.
            result.source = bioms.Find((DBDef.Biome o) => o.name == themeName);

            Thea2.General.MemoryManager.Register(result.material);
			int worldSize = bfr.worldSize;
			int worldRadius = (worldSize - 1) / 2;
			// Cube coordinates keep x + y + z = 0, so the centre's z is -2r; for worldSize 21, r
			// is 10 and the centre is (10, 10, -20).
			result.cArea = new V3iCircle(new Vector3i(worldRadius, worldRadius, -worldRadius - worldRadius), worldRadius);
			result.hexMap = new byte[worldSize * worldSize];
			int totalTerrainHexes = 0;
			float heightStep = 0.08f;
			result.hexMapHeightScale = 1f;
			// Each pass rebuilds the whole map with the current scale, so the land count always
			// matches the stored bytes.
			while (true)
			{
				totalTerrainHexes = 0;
				for (int x = 0; x < worldSize; x++)
				{
					for (int y = 0; y < worldSize; y++)
					{
						float h = 0f;

                        Vector3i biomeLocalHex = new Vector3i(x, y, -x - y);
						if (result.cArea.IsWithin(biomeLocalHex))
						{
							Vector2 pos = result.GetTerrainPos(biomeLocalHex);
                            h = result.GetTerrainHeight(biomeLocalHex, pos, worldSize);
						}

                        // A hex is land at height 0.5 or more; a height of 0.73 is stored as the
                        // byte 73.
                        bool landArea = h >= 0.5f;
						if (landArea)
						{
							totalTerrainHexes++;
						}
                        result.hexMap[x + y * worldSize] = (byte)(landArea ? h * 100f : 0f);
                    }
                }

                // The third is taken of every cell in the square, including corners outside the
                // circle, which are always sea.
                int minTerrainHexes = result.hexMap.Length / 3;
				if (totalTerrainHexes < minTerrainHexes)
				{
					result.hexMapHeightScale += heightStep;
				}
				else
				{
					break;
				}
			}

			// Marks sea hexes within two steps of land as 5. The pass writes in place, but since 5
			// is not above 48 a new coast hex never spreads coast further.
			for (int i = 0; i < worldSize; i++)
			{
				for (int k = 0; k < worldSize; k++)
				{
					byte b = result.hexMap[i + k * worldSize];
					if (b == 0 && result.IsTerrainInArea(i, k, worldSize))
					{
						result.hexMap[i + k * worldSize] = 5;
					}
				}
			}
			result.xyCellMapSize = new Vector2i(worldSize, worldSize);

			// The height and width of points per biome (area)
			Vector3i widthHexPoint = new Vector3i(result.xyCellMapSize.x, -(result.xyCellMapSize.x / 2) + result.xyCellMapSize.y, 0);
			// z is recomputed so the three cube coordinates sum to zero before conversion to world
			// space.
			widthHexPoint.z = (short)(-widthHexPoint.x - widthHexPoint.y);
			Vector3 widthMapPoint = HexCoordinates.HexToWorld(widthHexPoint);

            result.splatSizeVector = new Vector2(widthMapPoint.x, widthMapPoint.y);

			return result;
		}

		/// <summary>
		/// Looks at the 19 hexes within cube distance 2 of (x, y), skipping those off the map; a
		/// byte above 48 can only be a land value, since land starts at 50.
		/// </summary>
		private bool IsTerrainInArea(int x, int y, int worldSize)
		{
			int terrainRadius = 2;
			for (int i = -terrainRadius; i <= terrainRadius; i++)
			{
				for (int k = -terrainRadius; k <= terrainRadius; k++)
				{
					int z = -i - k;
					// If the implied third coordinate is out of range, the offset lies outside
					// radius 2.
					if (z < -terrainRadius || z > terrainRadius)
					{
						continue;
					}
					int xpos = x + i;
					int ypos = y + k;
					if (xpos < 0 || xpos >= worldSize || ypos < 0 || ypos >= worldSize)
					{
						continue;
					}
					if (hexMap[xpos + ypos * worldSize] > 48)
					{
						return true;
					}
				}
			}
			return false;
		}

		public Vector2 GetTerrainPos(Vector3i p)
		{
			Vector2 result = HexCoordinates.HexToWorld(p);
			return result;
		}

		public float GetTerrainHeight(Vector3i biomeLocalHex, Vector2 pos, int worldSize)
		{
			// The fade is 1 - d / r, scaled by 5 and clamped, so only the outer fifth of the
			// circle fades: with r 10, d 9 gives 0.5 and any d up to 8 gives 1.
			int distanceToCenter = HexCoordinates.HexDistance(biomeLocalHex, cArea.center);
			float centerFade = 1f - (float)distanceToCenter / (float)cArea.radius;
			centerFade = Mathf.Clamp01(centerFade * 5f);
			float noise1 = perlinMap.ProduceValueAtLayer(PerlinMap.Layer.Height1, pos);
			float noise2 = perlinMap.ProduceValueAtLayer(PerlinMap.Layer.Height2, pos);
			float noise3 = perlinMap.ProduceValueAtLayer(PerlinMap.Layer.Height3, pos);
			// The noise mix is clamped to 0..1 before the scale applies, so the result can go
			// above 1 only through hexMapHeightScale.
			return this.hexMapHeightScale * centerFade * Mathf.Clamp01((noise1 + noise3) * noise2);
		}


		/// <summary>
		/// Frees build data on every cell of every chunk; the chunks and cells themselves stay in
		/// the dictionaries.
		/// </summary>
		public void PostBuildCleanup()
		{
            // remove unused hexes & other data
            foreach (KeyValuePair<Vector2i, DataChunk> chunk in chunks)
			{
                foreach (DataCell hex in chunk.Value.childCells)
				{
                    hex.FreeBuildData();
                }
			}
		}

        /// <summary>
        /// Fields are set to null after destruction, so a second call skips them, while the chunk
        /// dictionary keeps its entries.
        /// </summary>
        public void Destroy()
        {
            FinishThread();

            if (chunks != null)
            {
                foreach (var chunk in chunks)
                {
                    UnityEngine.Object.Destroy(chunk.Value.gameObject);
                }
            }

            if (material != null)
            {
                UnityEngine.Object.Destroy(material);
                material = null;
            }

            if (root != null)
            {
                UnityEngine.Object.Destroy(root);
                root = null;
            }
        }

        /// <summary>
        /// ProduceColliders reads the MeshFilter on each chunk object, so the chunk meshes have to
        /// be produced first.
        /// </summary>
        public void CreateBiomeMeshObjects()
		{
			FinalizeBiomeMesh();
			ProduceColliders();
		}

        private void FinalizeBiomeMesh()
        {
            int num = 0;
            foreach (KeyValuePair<Vector2i, DataChunk> chunk in this.chunks)
            {
                GameObject chunkGameObj = chunk.Value.ProduceMeshObject();
				// Chunk objects sit under root, so destroying root also removes them.
				chunkGameObj.transform.parent = root.transform;

                num += chunk.Value.childCells.Count;
            }
            Debug.Log("Biome cell size: " + num);

            // The data texture is built after all chunks exist, from every cell in biomeAreaCells.
            UpdateBiomeMaterial();
        }

		private void ProduceColliders()
		{
			Dictionary<Vector2i, DataChunk>.ValueCollection.Enumerator enumerator = this.chunks.Values.GetEnumerator();
			while (enumerator.MoveNext())
			{
				DataChunk current = enumerator.Current;
				MeshFilter component = current.gameObject.GetComponent<MeshFilter>();
				MeshCollider meshCollider = current.gameObject.AddComponent<MeshCollider>();
				meshCollider.sharedMesh = component.sharedMesh;
                current.gameObject.layer = 9;
            }
        }

		/// <summary>
		/// Adds one foreground mesh object per plan, all sharing one copy of the world's foreground
		/// material. The material is created even when there are no plans, so season updates can
		/// still set its values.
		/// </summary>
		public void CreateForegroundMesh()
		{
			foregroundMaterial = new Material(World.GetInstance().foregroundMaterial);

            if ((this.foregroundMeshPlans != null))
            {
                foreach (ForegroundMeshPlan current in this.foregroundMeshPlans)
                {
                    GameObject fgObj = new GameObject("FG");
					fgObj.transform.parent = root.transform;
                    fgObj.layer = World.GetActorsLayer();
                    MeshFilter meshFilter = fgObj.AddComponent<MeshFilter>();
                    MeshRenderer meshRenderer = fgObj.AddComponent<MeshRenderer>();
                    Mesh mesh = new Mesh();
                    meshFilter.mesh = mesh;
                    mesh.vertices = current.vertices;
                    mesh.triangles = current.indices;
                    mesh.uv = current.uv;
                    mesh.uv2 = current.uv2;
                    mesh.colors = current.colors;
                    // Normals are recalculated from the triangles because plans carry no normals.
                    mesh.RecalculateNormals();

					Thea2.General.MemoryManager.Register(mesh);
                    meshRenderer.sharedMaterial = foregroundMaterial;
                    Thea2.General.MemoryManager.Register(foregroundMaterial);
                }
            }

			effectRoot = new GameObject("Effects");
			effectRoot.transform.parent = root.transform;
		}

		/// <summary>
		/// Treats the x and z of a 3D position as the ground plane.
		/// </summary>
		public float CalculateHeightFromBiomePos(Vector3 pos)
		{
			return CalculateHeightFromBiomePos(new Vector2(pos.x, pos.z));
		}

		public float CalculateHeightFromBiomePos(Vector2 pos)
		{
			Vector3i coordAt = HexCoordinates.GetHexCoordAt(pos);
			if (biomeAreaCells.ContainsKey(coordAt))
			{
				DataCell dataCell = biomeAreaCells[coordAt];
				return dataCell.GetHeightFromDataTriangle(pos);
			}
			// Positions on no known cell get height 1.
			return 1f;
		}

		public int GetDifficulty(int inputDiff)
		{
			// Keeps a requested difficulty within the DB entry's minDiff to maxDiff range.
			return Mathf.Clamp(inputDiff, source.minDiff, source.maxDiff);
		}

		public bool IsThreadBusy()
		{
			return this.localThread.isRunning;
		}

		public void FinishThread()
		{
			if (this.localThread != null)
			{
				this.localThread.Disable();
				this.localThread = null;
			}
		}

		/// <summary>
		/// Land cells are those whose island was set by the flood fill, so the first call has to
		/// come after DefineBiomeLands; otherwise an empty list stays cached.
		/// </summary>
		public List<DataCell> GetBiomeLand()
		{
			if (this.landCells == null)
			{
				this.landCells = new List<DataCell>(this.biomeAreaCells.Values).FindAll((DataCell o) => o.island != null);
			}
			return this.landCells;
		}

		public void UpdateTreeDirtSplat()
		{
			// Resolution of the square dirt splat; fx and fy turn world units into pixels, and
			// each tree paints a disc of 0.2 world units.
			float scaleFactor = 4096f;

			if (material != null)
			{
				dirtSplat = new Texture2D((int)scaleFactor, (int)scaleFactor, TextureFormat.Alpha8, false, true);
				dirtSplat.filterMode = FilterMode.Bilinear;
				float fx = scaleFactor / splatSizeVector.x;
				float fy = scaleFactor / splatSizeVector.y;
				float rx = 0.2f * fx;
				float ry = 0.2f * fy;
				// The product of the two radii; with a splat width of 400, fx is 10.24 and rx is
				// about 2.05 pixels.
				float rSqr = rx * ry;

				foreach (Multitype<Vector3, PrinoVio.Foliage.Tree, bool> tData in treeData)
				{
					if (tData.t2 && tData.t0.y > World.waterLevel) // Trees shouldn't paint in the sea
                    {
                        float tx = (float)(tData.t0.x * fx);
						float ty = (float)(tData.t0.z * fy);

						// Scans the pixel box around the tree from the rounded lower edge to just
						// below the upper edge and keeps pixels inside the disc.
						for (int i = Mathf.RoundToInt((tx - rx)); i < tx + rx; i++)
						{
							for (int k = Mathf.RoundToInt((ty - ry)); k < ty + ry; k++)
							{
								float xx = tx - i;
								float yy = ty - k;
								if (xx * xx + yy * yy < rSqr)
								{
									// On an Alpha8 texture only the alpha of Color.red, which is
									// 1, is stored.
									dirtSplat.SetPixel(i, k, Color.red);
								}
							}
						}
					}
				}
                dirtSplat.name = "DirtSplat " + theme.name;
                dirtSplat.Apply();
				Thea2.General.MemoryManager.Register(dirtSplat);
				material.SetTexture("_DirtSplatData", dirtSplat);
			}
		}

		/// <summary>
		/// Writes one point-filtered pixel per cell with that cell's data colour, then binds the
		/// texture, theme textures and size vectors to the biome material.
		/// </summary>
		public void UpdateBiomeMaterial()
		{
			if (material != null)
			{
				// The sizes are raised to a multiple of 4; 33 becomes 36.
				xyCellMapSize.x += 4 - xyCellMapSize.x % 4;
				xyCellMapSize.y += 4 - xyCellMapSize.y % 4;
				dataTexture = new Texture2D(xyCellMapSize.x, xyCellMapSize.y, TextureFormat.ARGB32, false, true);
				dataTexture.filterMode = FilterMode.Point;

				foreach (Vector3i v3i in biomeAreaCells.Keys)
				{
					int i = v3i.x;
					// The modulo wraps negative y values into the top rows: with a height of 36, y
					// -3 maps to row 33.
					int k = (xyCellMapSize.y + v3i.y) % xyCellMapSize.y;
					Color data = biomeAreaCells[v3i].GetData();
					dataTexture.SetPixel(i, k, data);
				}
				dataTexture.name = "DataTexture " + theme.name;
				dataTexture.Apply();
				Thea2.General.MemoryManager.Register(dataTexture);

				if (theme == null)
				{
					Debug.LogError("[ERROR]cannot find terrain theme: " + theme.name);
					return;
				}
				material.SetTexture("_BiomeData", dataTexture);
				material.SetTexture("_Diffuse", theme.diffuse);
				material.SetTexture("_Normal", theme.normal);

				material.SetTexture("_RiverTexture", PrinoVio.World.GetInstance().riverDiffuse);

				Vector4 quantities;
                quantities = new Vector4();
                // xy carry the padded texel count and zw the world size, so the shader can map
                // world positions to cells.
                quantities.x = xyCellMapSize.x;
				quantities.y = xyCellMapSize.y;
                quantities.z = splatSizeVector.x;
				quantities.w = splatSizeVector.y;
				material.SetVector("_BiomeDataDensity", quantities);

				Vector4 mapData;
                mapData = new Vector4();
                // The biome's ground-plane offset, plus the theme's atlas width.
                mapData.x = position.x;
				mapData.y = position.z;
                mapData.z = theme.atlasWidthSize;
				material.SetVector("_AdditionalData", mapData);
			}
		}

		/// <summary>
		/// An icy biome always keeps the base textures with full snow on the foreground. Otherwise
		/// winter and autumn pick their own texture sets and strengths, and any other tag restores
		/// the base set with both strengths at zero. The shader property names are spelled as the
		/// shader expects.
		/// </summary>
		public void UpdateBiomeToSeason(DBDef.Tag t)
		{
			if (material != null)
			{
				if (source == (DBDef.Biome)DBDef.BIOME.ICY)
				{
					this.material.SetTexture("_Diffuse", this.theme.diffuse);
					this.material.SetTexture("_Normal", this.theme.normal);
					this.foregroundMaterial.SetFloat("_SnowStrenght", 1f);
					this.foregroundMaterial.SetFloat("_AutumnStrenght", 0f);
				}
				else if (t == (DBDef.Tag)DBDef.TAG.WINTER)
				{
					this.material.SetTexture("_Diffuse", this.theme.diffuseW);
					this.material.SetTexture("_Normal", this.theme.normalW);
					this.foregroundMaterial.SetFloat("_SnowStrenght", 1f);
					this.foregroundMaterial.SetFloat("_AutumnStrenght", 0f);
				}
				else if (t == (DBDef.Tag)DBDef.TAG.AUTUMN)
				{
					this.material.SetTexture("_Diffuse", this.theme.diffuseA);
					this.material.SetTexture("_Normal", this.theme.normalA);
					this.foregroundMaterial.SetFloat("_SnowStrenght", 0f);
					this.foregroundMaterial.SetFloat("_AutumnStrenght", 1f);
				}
				else
				{
					this.material.SetTexture("_Diffuse", this.theme.diffuse);
					this.material.SetTexture("_Normal", this.theme.normal);
					this.foregroundMaterial.SetFloat("_SnowStrenght", 0f);
					this.foregroundMaterial.SetFloat("_AutumnStrenght", 0f);
				}
			}
		}

        /// <summary>
        /// Each non-sea cell that no existing island holds starts a new island, which is
        /// flood-filled at once, so later cells of that island are skipped.
        /// </summary>
        public void DefineBiomeLands()
        {
            foreach (KeyValuePair<Vector3i, DataCell> biomeArea in biomeAreaCells)
            {
                if (biomeArea.Value.dataCellTerrainInfo.sea == false)
                {

                    bool newIsland = true;
                    foreach(Island existingIsland in islands)
                    {
                        if (existingIsland.hexes.ContainsKey(biomeArea.Key))
                        {
                            newIsland = false;
                            break;
                        }
                    }

                    if(newIsland)
                    {
                        Island land = new Island();
                        islands.Add(land);
                        FloodFillBiomeLand(biomeArea.Value, land);

                        this.landAmount += land.GetSize();
                    }
                }
            }
        }

        /// <summary>
        /// Breadth-first fill across non-sea neighbours. A cell can be queued more than once; the
        /// check on dequeue skips repeats, and null neighbours are ignored.
        /// </summary>
        private void FloodFillBiomeLand(DataCell start, Island land)
        {
            Queue<DataCell> openCells = new Queue<DataCell>();
            openCells.Enqueue(start);

            while (openCells.Count > 0)
            {
                DataCell c = openCells.Dequeue();
                if (land.hexes.ContainsKey(c.position))
                {
                    continue;
                }

                land.hexes[c.position] = c;
                // The island reference set here is what GetBiomeLand filters on.
                c.island = land;

                foreach (DataCell neighbour in c.neighbours)
                {
                    if (neighbour != null && neighbour.dataCellTerrainInfo.sea == false)
                    {
                        openCells.Enqueue(neighbour);
                    }
                }
            }
        }
    }
}
