/*
 * Generates and meshes one hex cell of the world map. ProduceCellTypeData runs first: it picks
 * terrain, foliage, grass, effect, resource and a random rotation from Perlin noise and the random
 * generator. CalculateTriangulateDivision then sets a subdivision count for each of the six
 * sectors. SubdivideCell, which needs this cell's and its neighbours' counts, builds vertices and
 * triangles. Edge vertex lists are cached on the DataVertex objects, so adjacent sectors and cells
 * reuse the same vertices. SetVertexHeight blends heights sampled from up to three parent cells,
 * and FreeBuildData then drops the build-only structures. DataCellTerrainInfo holds the terrain
 * choice and packs it into a Color.
 */
using System;
using System.Collections.Generic;
using Thea2.Common;
using PrinoVio.Foliage;
using PrinoVio.TerrainTypes;
using UnityEngine;

namespace PrinoVio
{
	public class DataCell
	{
		/// <summary>
		/// Six hex directions; MAX (6) is used throughout as the direction count, and the opposite
		/// of direction d is (d + 3) % 6.
		/// </summary>
		public enum CellDir
		{
			N = 0,
			NE,
			SE,
			S,
			SW,
			NW,
			MAX
		}

		/// <summary>
		/// Names the two ends of a sector's outer edge, turned into corner indices by
		/// GetCellCorner.
		/// </summary>
		public enum CellDirVertex
		{
			Left = 0,
			Right
		}

		/// <summary>
		/// Minimum subdivision counts that CalculateTriangulateDivision applies to sectors with a
		/// river, sea/land border or nearby hills.
		/// </summary>
		public const int SubdivideFor_River = 10;
		public const int SubdivideFor_SeaBorder = 6;
		public const int SubdivideFor_NearMountain = 4;
		/// <summary>
		/// GetUV divides hex-local coordinates by this, so a 0..1 hex lands in the middle two
		/// thirds of its atlas tile.
		/// </summary>
		public const float hexModelAreaScalar = 1.5f;

		public bool[] viaRiver;
		public Vector3i position;
		public Vector3 worldSpace3DPosition;
		public Biome biome;
		public Island island;
		public DataCell[] neighbours = new DataCell[6];
		public DataCellTerrainInfo dataCellTerrainInfo;
		public List<DataCell> mountainRangeNeighbours;
		public Quaternion inverseRotation;
		public DBDef.Resource resource;
		public GameObject resourceModelReference;

		/// <summary>
		/// Keyed by sector index 0..5; each list holds that sector's vertices in creation order, so
		/// row-boundary vertices can appear in more than one sector list.
		/// </summary>
		public Dictionary<int, List<DataVertex>> regionalizedVertices = new Dictionary<int, List<DataVertex>> ();
		/// <summary>
		/// Set of every vertex used by this cell's triangles; shared vertices appear once, and
		/// SetVertexHeight walks this set.
		/// </summary>
		public HashSet<DataVertex> cellVertices;
		/// <summary>
		/// Per-sector subdivision count, read both here and by neighbouring cells through
		/// GetDivisionFor.
		/// </summary>
		public int[] triangleSubDivision = new int[(int)CellDir.MAX];
		public List<DataTriangle> cellTriangles = new List<DataTriangle> ();
		public DataVertex[] corners = new DataVertex[(int)CellDir.MAX];
		public DataVertex center;
		public bool seaBorder;
		public bool deepSeaBorder;

		public DataCell() : base()
		{
		}

		/// <summary>
		/// Keeps cellTriangles, so GetHeightFromDataTriangle still works afterwards; SubdivideCell
		/// and CalculateTriangulateDivision must not run again after this, and SetVertexHeight
		/// returns early.
		/// </summary>
		public void FreeBuildData()
		{
			cellVertices = null;
			regionalizedVertices = null;
			triangleSubDivision = null;
			corners = null;
			center = null;
		}

		#region CELLS
		public static int GetCellIndex(CellDir dir)
		{
			return (int)dir;
		}

		public static int GetCellCorner(CellDir dir, CellDirVertex side)
		{
			int d = (int)dir;
			int s = (int)side;
			// Sector d spans corners d-1 and d, wrapped. Example: N (0) gives Left 5 and Right 0;
			// NE (1) gives Left 0 and Right 1, so neighbouring sectors share a corner.
			return (d + s + (int)CellDir.MAX - 1) % (int)CellDir.MAX;
		}

		public void SetPosition(Vector3i pos)
		{
			position = pos;
			worldSpace3DPosition = HexCoordinates.HexToWorld3D (pos);
		}

		public void LinkWithCell(DataCell dc, int direction, bool bothDirections = false)
		{
			neighbours [direction] = dc;
			if (bothDirections && dc != null)
			{
				// Opposite direction: N (0) links back from S (3), SW (4) from NE (1).
				int compDir = (direction + 0x3) % (int)CellDir.MAX;
				dc.neighbours [compDir] = this;
			}
		}

		public void AddCorner(DataVertex dv, int indexPosition)
		{
			corners [indexPosition] = dv;
		}

		/// <summary>
		/// Finds the corner.
		/// </summary>
		/// <returns>The corner.</returns>
		/// <param name="v1">neighbouring point</param>
		/// <param name="v2">neighbouring point</param>
		/// <param name="v3">opposite point</param>
		public static Vector3 FindCorner(Vector3 v1, Vector3 v2, Vector3 v3)
		{
			// v1 + 2/3 of the way to the midpoint of v2 and v3 equals (v1 + v2 + v3) / 3, the
			// centroid, so the argument order does not change the result.
			Vector3 edgeMiddle = v2 + (v3 - v2) * 0.5f;
			Vector3 centerPoint = v1 + (edgeMiddle - v1) * 2f / 3f;
			return centerPoint;
		}


		public void SubdivideCell()
		{
			cellVertices = new HashSet<DataVertex> ();

			for (int i = 0; i < (int)CellDir.MAX; i++)
			{
				regionalizedVertices [i] = new List<DataVertex> ();
			}

			// Each sector is a triangle fan: center to left corner, center to right corner, and
			// left to right along the outer edge. It is filled row by row from the center outward.
			for (int i = 0; i < (int)CellDir.MAX; i++)
			{
				// Each count is the larger of this sector's and the sector sharing that edge, plus
				// one segment. Border 0 is the previous sector (shared center-left arm), border 1
				// the next sector (shared center-right arm), border 2 the neighbouring cell
				// (shared outer edge). Both sides therefore cut a shared edge into the same number
				// of pieces.
				int div = GetDivisionFor (i, 0) + 0x1;
				int divLeft = GetDivisionFor (i, 1) + 0x1;
				int divRight = GetDivisionFor (i, 2) + 0x1;

				DataVertex left = corners [GetCellCorner ((CellDir)i, CellDirVertex.Left)];
				DataVertex right = corners [GetCellCorner ((CellDir)i, CellDirVertex.Right)];

				List<DataVertex> vertLeft = null;
				List<DataVertex> vertRight = null;
				List<DataVertex> vertMiddle = null;

				// Arms are cached on the start vertex keyed by the end vertex, so the other sector
				// using this arm reuses the same DataVertex objects. A new arm has div + 1
				// entries: with div 3, center, points at 1/3 and 2/3, then the corner.
				if (center.pointsTowardVertex.ContainsKey (left))
				{
					vertLeft = center.pointsTowardVertex [left];
				}
				else
				{
					vertLeft = new List<DataVertex> ();
					vertLeft.Add (center);
					for (int k = 0x1; k < div; ++k)
					{
						Vector3 baseLoc = Vector3.Lerp (center.GetInBiomePosition(), left.GetInBiomePosition(), (float)k / (float)div);

						DataVertex dv = new DataVertex (baseLoc);
						vertLeft.Add (dv);
						dv.parentCells = left.parentCells;
						dv.locationType = DataVertex.LocationType.FromCenterArm;
					}
					vertLeft.Add (left);

					center.pointsTowardVertex [left] = vertLeft;
				}

				if (center.pointsTowardVertex.ContainsKey (right))
				{
					vertRight = center.pointsTowardVertex [right];
				}
				else
				{
					vertRight = new List<DataVertex> ();
					vertRight.Add (center);
					for (int k = 0x1; k < divLeft; ++k)
					{
						Vector3 baseLoc = Vector3.Lerp (center.GetInBiomePosition(), right.GetInBiomePosition(), (float)k / (float)divLeft);

						DataVertex dv = new DataVertex (baseLoc);
						vertRight.Add (dv);
						dv.parentCells = right.parentCells;
						dv.locationType = DataVertex.LocationType.FromCenterArm;
					}
					vertRight.Add (right);
					center.pointsTowardVertex [right] = vertRight;
				}

				// The outer edge may already have been built by the neighbouring cell from either
				// end. A copy built from the right end is reversed so it runs left to right,
				// leaving the cached list untouched.
				if (left.pointsTowardVertex.ContainsKey (right))
				{
					vertMiddle = left.pointsTowardVertex [right];
				}
				else if (right.pointsTowardVertex.ContainsKey (left))
				{
					vertMiddle = new List<DataVertex> (right.pointsTowardVertex [left]);	// Copy for direction change.
					vertMiddle.Reverse ();
				}
				else
				{
					vertMiddle = new List<DataVertex> ();
					vertMiddle.Add (left);

					// Interior vertices get a river index only when both corners are river
					// vertices.
					int riverIndex = left.IsRiver && right.IsRiver ? left.riverIndex : -1;
					for (int k = 0x1; k < divRight; ++k)
					{
						Vector3 baseLoc = Vector3.Lerp (left.GetInBiomePosition(), right.GetInBiomePosition(), (float)k / (float)divRight);

						DataVertex dv = new DataVertex (baseLoc);
						vertMiddle.Add (dv);
						dv.riverIndex = riverIndex;
						dv.locationType = DataVertex.LocationType.CornerToCornerArm;
						// The first half of interior vertices inherit the left corner's parent
						// cells, the rest the right's. Example divRight 4: k=1 goes left; k=2 (4 <
						// 4 fails) and k=3 go right.
						if ((k * 0x2) < divRight)
						{
							dv.parentCells = left.parentCells;
						}
						else
						{
							dv.parentCells = right.parentCells;
						}
					}
					vertMiddle.Add (right);
					left.pointsTowardVertex [right] = vertMiddle;
				}

				// vRow1 is the previous row (initially only the center), and vRow2 is the row
				// being built between vertLeft[spreadIndex1] and vertRight[spreadIndex2].
				List<DataVertex> vRow1 = new List<DataVertex> ();
				List<DataVertex> vRow2 = new List<DataVertex> ();
				vRow1.Add (center);
				cellVertices.Add (center);
				regionalizedVertices [i].Add (center);

				int spreadIndex1 = 1;
				int spreadIndex2 = 1;

				while (true)
				{
					// Once both arm indices reach their corners, the last row is the shared outer
					// edge itself, so no new vertices are made there.
					if ((spreadIndex1 == div) && (spreadIndex2 == divLeft))
					{
						for (int k = 0x0; k < vertMiddle.Count; ++k)
						{
							DataVertex v = vertMiddle [k];
							vRow2.Add (v);
							cellVertices.Add (v);
							regionalizedVertices [i].Add (v);
						}
					}
					else
					{
						// Row length follows the average progress along both arms. Example with
						// div, divLeft and divRight all 4: at index 1 this gives round(1)-1 = 0
						// inserted (2 vertices), and at index 2 round(2)-1 = 1 (3 vertices). The
						// final row is the 5-vertex outer edge.
						float createMiddle = 0.5f * ((float)spreadIndex1 / (float)div + (float)spreadIndex2 / (float)divLeft);
						int insertSize = Mathf.RoundToInt (createMiddle * divRight) - 0x1;

						DataVertex startLeft = vertLeft [spreadIndex1];
						DataVertex endRight = vertRight [spreadIndex2];

						vRow2.Add (startLeft);
						cellVertices.Add (startLeft);
						regionalizedVertices [i].Add (startLeft);
						for (int k = 0; k < insertSize; ++k)
						{
							float lerpZ = (float)(k + 1) / (float)(insertSize + 2);
							Vector3 baseLoc = Vector3.Lerp (startLeft.GetInBiomePosition(), endRight.GetInBiomePosition(), lerpZ);

							// Body vertices are created fresh for each row and are not cached, so
							// only this cell's collections hold them.
							DataVertex dv = new DataVertex (baseLoc);
							dv.locationType = DataVertex.LocationType.Body;

							if (lerpZ < 0.5f)
							{
								dv.parentCells = startLeft.parentCells;
							}
							else
							{
								dv.parentCells = endRight.parentCells;
							}

							vRow2.Add (dv);
							cellVertices.Add (dv);
							regionalizedVertices [i].Add (dv);
						}
						vRow2.Add (endRight);
						cellVertices.Add (endRight);
						regionalizedVertices [i].Add (endRight);
					}

					int triProgress2 = 0;
					int triProgress3 = 0;

					// Zips the two rows into triangles, one per step, advancing whichever row's
					// next vertex has the smaller normalised position (index+1)/count. The 0.001
					// bias advances vRow2 on near ties. Example: rows [center] and [a, b] give 1/2
					// < 1/1, so vRow2 advances and one triangle (a, b, center) is emitted before
					// both pointers sit on their last entries.
					while ((vRow1.Count - 1 != triProgress2) || (vRow2.Count - 1 != triProgress3))
					{
						DataVertex p2 = vRow1 [triProgress2];
						DataVertex p3 = vRow2 [triProgress3];
						DataVertex p1;
						float nextHeight3 = (float)(triProgress3 + 1) / (float)vRow2.Count;
						float nextHeight2 = (float)(triProgress2 + 1) / (float)vRow1.Count;
						if (nextHeight3 < (nextHeight2 + 0.001f))
						{
							++triProgress3;
							p1 = vRow2 [triProgress3];
						}
						else
						{
							++triProgress2;
							p1 = vRow1 [triProgress2];
						}

						DataTriangle dataTriangle = new DataTriangle (p3, p1, p2);
						cellTriangles.Add (dataTriangle);
					}

					if ((spreadIndex1 == div) && (spreadIndex2 == divLeft))
					{
						break;
					}

					vRow1 = vRow2;
					vRow2 = new List<DataVertex> ();

					// Advances the arm whose next step is fractionally lower, or both on a tie.
					// Example div 2, divLeft 4: 2/2 versus 2/4 advances only spreadIndex2. Once
					// one arm reaches its corner, its next height exceeds 1, so only the other arm
					// moves and neither index runs past its list.
					float row1Height = (float)(spreadIndex1 + 1) / (float)div;
					float row2Height = (float)(spreadIndex2 + 1) / (float)divLeft;
					if (row1Height == row2Height)
					{
						++spreadIndex1;
						++spreadIndex2;
					}
					else if (row1Height < row2Height)
					{
						++spreadIndex1;
					}
					else
					{
						++spreadIndex2;
					}
				}
			}
		}

		public int GetDivisionFor(int localTrianglePart, int border)
		{
			// Example for sector 0: border 0 compares with sector 5, border 1 with sector 1, and
			// border 2 with neighbours[0]'s sector 3. A missing neighbour contributes 0, leaving
			// this sector's own count.
			int div = triangleSubDivision [localTrianglePart];
			int neiDiv = 0x0;

			if (border == 0)
			{
				neiDiv = triangleSubDivision [(localTrianglePart + 0x5) % (int)CellDir.MAX];
			}
			else if (border == 1)
			{
				neiDiv = triangleSubDivision [(localTrianglePart + 0x1) % (int)CellDir.MAX];
			}
			else if (neighbours [localTrianglePart] != null)
			{
				neiDiv = neighbours [localTrianglePart].triangleSubDivision [(localTrianglePart + 0x3) % (int)CellDir.MAX];
			}

			return neiDiv > div ? neiDiv : div;
		}

		public void CalculateTriangulateDivision()
		{
			// Requires dataCellTerrainInfo on this cell and its neighbours, plus corners and
			// center. Sectors without a neighbour keep the terrain's plain meshDensity.
			for (int i = 0; i < (int)CellDir.MAX; i++)
			{
				DataVertex left = corners [GetCellCorner ((CellDir)i, CellDirVertex.Left)];
				DataVertex right = corners [GetCellCorner ((CellDir)i, CellDirVertex.Right)];
				TerrainInfo terInfo = dataCellTerrainInfo.terrainInfo;

				int calcDens = terInfo.meshDensity;

				DataCell nei = neighbours [i];
				if (nei != null)
				{
					// Find sea & none sea next to each other.
					bool nextSea = false;
					bool nextNone = false;
					bool nextHigh = false;
					// The left corner's parent cells are the cells meeting at that corner; null
					// entries are skipped.
					foreach (DataCell c in left.parentCells)
					{
						if (c != null)
						{
							if (c.dataCellTerrainInfo.sea)
								nextSea = true;
							if (!c.dataCellTerrainInfo.sea)
								nextNone = true;
							if (c.dataCellTerrainInfo.hights)
								nextHigh = true;
						}
					}

					if (nei.dataCellTerrainInfo.sea != dataCellTerrainInfo.sea)
					{
						calcDens = Mathf.Max (SubdivideFor_SeaBorder, calcDens);
					}
					if (left.IsRiver || right.IsRiver || center.IsRiver)
					{
						// Takes meshDensity rather than calcDens, but max(10, meshDensity) is
						// never below the sea-border result max(6, meshDensity), so no earlier
						// raise is lost.
						calcDens = Mathf.Max (SubdivideFor_River, terInfo.meshDensity);
					}
					if (nextSea && nextNone)
					{
						calcDens = Mathf.Max (0x6, calcDens);
					}
					if (nextHigh && !nei.dataCellTerrainInfo.sea)
					{
						calcDens = Mathf.Max (SubdivideFor_NearMountain, calcDens);
					}
				}

				triangleSubDivision [i] = calcDens;
			}
		}

		#endregion

		#region TERRAIN

		public void ProduceCellTypeData(PerlinMap perlinMap, MHRandom random, int worldSize)
		{
			// Expects biome.theme to be set: without it CellBackgroundType leaves ti null, and the
			// reads of ti below would throw. Every random draw here and in CellBackgroundType
			// comes from the same generator, so reordering or adding draws changes every later
			// outcome.
			TerrainTheme theme = biome.theme;
			TerrainInfo ti;
			TerrainInfo seabed;
			string foreground;
			float foregroundDensity;
			CellBackgroundType (perlinMap, random, theme, worldSize, out ti, out seabed, out foreground, out foregroundDensity);

			dataCellTerrainInfo = new DataCellTerrainInfo ();
			dataCellTerrainInfo.terrainInfo = ti;
			// Tile count of a square atlas; GetColor divides the background index by it.
			dataCellTerrainInfo.atlasMaxSize = theme.atlasWidthSize * theme.atlasWidthSize;
			dataCellTerrainInfo.background = ti.indexInArray;
			// Placeholder; GetData overwrites top from seaBorder each time it is called.
			dataCellTerrainInfo.top = -1;
			dataCellTerrainInfo.order = random.GetFloat (0, 1);
			if (ti.rotation != 0)
			{
				// Stored as a fraction of a full turn (for example 90 degrees becomes 0.25);
				// ProduceRotationMatrix multiplies it back by 360.
				dataCellTerrainInfo.rotation = ti.rotation / 360f;
			}
			else
			{
				dataCellTerrainInfo.rotation = random.GetFloat (0, 1);
			}

			if (ti.type == TerrainInfo.Type.sea)
			{
				dataCellTerrainInfo.seabed = seabed;
			}
			else if (foreground != null)
			{
				// Foliage is matched by name; the index is stored shifted by one, so an unmatched
				// name leaves the foreground unset.
				for (int i = 0x0; i < World.GetInstance ().foregroundDefinitions.foliageSet.Length; ++i)
				{
					FoliageInfo fi = World.GetInstance ().foregroundDefinitions.foliageSet [i];
					if (fi.name == foreground)
					{
						dataCellTerrainInfo.SetForegroundIndex(i);
						if (biome.source == DBDef.BIOME.ANCIENT_FOREST)
						{
							// Ancient forest doubles density, capped at 1: 0.3 becomes 0.6, while
							// 1.0 stays 1.0.
							dataCellTerrainInfo.foregroundDensity = Mathf.Min(1f, foregroundDensity * 2f);
						}
						else
						{
							dataCellTerrainInfo.foregroundDensity = foregroundDensity;
						}
						break;
					}
				}
			}

			// Random resource.
			List<DBDef.Terrain> terrains = Globals.GetTypeFromDB<DBDef.Terrain> ();
			DBDef.Terrain ter = terrains.Find (delegate(DBDef.Terrain t) {
				return t.ID == ti.terrainData.ID;
			});
			if (ter.resourcesSpawnChance != null)
			{
                // The difficulty setting acts as a percentage gate against a draw from 1 to 100
                // before any resource is rolled.
                if (NOGameDifficultySettings.GetInt("UI_RESOURCE_AVAILABILITY") >= random.GetInt(1, 100))
                {
                    // The first resource that passes its own chance roll ends the loop even when
                    // the forest-tag check then rejects it, so such a cell gets no resource rather
                    // than trying the next entry.
                    foreach (DBDef.ResourceChance rc in ter.resourcesSpawnChance)
                    {
						if (biome.source == DBDef.BIOME.DEFAULT && NOGameDifficultySettings.GetInt("UI_COAL_REMOVED_FROM_FIRST_ISLAND") > 0 && rc.resource == DBDef.RES.COAL)
						{
							continue;
						}
                            if (rc.chanceToSpawn >= random.GetInt(0, 100))
						{
							DBDef.Tag forestTag = Globals.GetInstanceFromDB<DBDef.Tag> ("TAG-FOREST_TYPE");

							// Forest-tagged resources need local foregroundDensity above 0.5,
							// which only the 1.0 tier meets. This is the unscaled value, so an
							// ancient forest cell at 0.3 (stored as 0.6) still fails.
							if (Array.IndexOf (rc.resource.tags, forestTag) < 0x0 || foregroundDensity > 0.5)
							{
								resource = rc.resource;
							}
							break;
						}
					}
				}
			}

			if (ti.grass != null)
			{
				for (int i = 0; i < ti.grass.Length; i++)
				{
					TerrainFgAddon gras = ti.grass [i];

					// The first addon that passes its roll ends the search, even if its foliage
					// name matches nothing.
					if (gras.chance >= random.GetFloat (0, 1))
					{
						for (int j = 0x0; j < World.GetInstance().foregroundDefinitions.foliageSet.Length; ++j)
						{
							FoliageInfo fi = World.GetInstance().foregroundDefinitions.foliageSet[j];
							if(fi.name == gras.foliageSet)
							{
								dataCellTerrainInfo.SetGrassIndex(j);
								break;
							}
						}

						break;
					}
				}
			}

			if (ti.effect != null)
			{
				for (int i = 0; i < ti.effect.Length; i++)
				{
					TerrainFgAddon gras = ti.effect [i];

					if (gras.chance >= random.GetFloat (0, 1))
					{
						dataCellTerrainInfo.effectName = gras.foliageSet;
						break;
					}
				}
			}

			// Create rotatin matrix.
			ProduceRotationMatrix ();
		}

		private void ProduceRotationMatrix()
		{
			float circle2pi = 360f;
			// Rotation about the Y axis only; the result is applied to cell-relative offsets in
			// both GetUV overloads and GetHeightFor.
			inverseRotation = Quaternion.Euler (0, dataCellTerrainInfo.rotation * circle2pi, 0);
		}

		private Vector2 GetUV(Vector3 inBiomeWorldPosition)
		{
			// Offset from the cell centre, rotated and reduced to its X/Z components.
			Vector3 deScale = inBiomeWorldPosition - worldSpace3DPosition;
			deScale = inverseRotation * deScale;

			return new Vector2 (deScale.x, deScale.z);
		}

		public Color GetData()
		{
			if (dataCellTerrainInfo != null)
			{
				// top is 1 for sea-border cells and 0 otherwise. A cell with no terrain info
				// yields an all-zero Color.
				dataCellTerrainInfo.top = seaBorder ? 0x1 : 0x0;
				return dataCellTerrainInfo.GetColor ();
			}
			return new Color ();
		}

		#endregion

		public void CellBackgroundType(PerlinMap perlinMap, MHRandom random, TerrainTheme theme, int worldSize, out TerrainInfo ti, out TerrainInfo seabed, out string foreground, out float foregroundDensity)
		{
			ti = null;
			seabed = null;
			foreground = null;
			foregroundDensity = 0f;

			if (theme != null)
			{
				//   Find value.
				int x = position.x - biome.hexMapOffset.x;
				// Biome-local cube coordinate: z = -x - y keeps x + y + z at zero.
				int y = position.y - biome.hexMapOffset.y;
				Vector3i grid = new Vector3i (x, y, -x - y);

				Vector2 terPos = biome.GetTerrainPos (grid);
				float terrainHeight = biome.GetTerrainHeight (grid, terPos, worldSize);
				float perValA = perlinMap.ProduceValueAtLayer (PerlinMap.Layer.Humidity1, terPos);
				float perValB = perlinMap.ProduceValueAtLayer (PerlinMap.Layer.Humidity2, terPos);
				float perValC = perlinMap.ProduceValueAtLayer (PerlinMap.Layer.Humidity3, terPos);
				float hillA = perlinMap.ProduceValueAtLayer (PerlinMap.Layer.HillAr1, terPos);
				float hillB = perlinMap.ProduceValueAtLayer (PerlinMap.Layer.HillAr2, terPos);
				float hillC = perlinMap.ProduceValueAtLayer (PerlinMap.Layer.HillMini, terPos);
				float forestA = perlinMap.ProduceValueAtLayer (PerlinMap.Layer.Forest1, terPos);
				float forestB = perlinMap.ProduceValueAtLayer (PerlinMap.Layer.Forest2, terPos);

				// Average of three humidity layers: below 0.44 is dry, below 0.66 medium,
				// otherwise wet; 0.5 gives medium.
				float averageHumidity = (perValA + perValB + perValC) / 3f;
				TerrainInfo.Humidity humidity = TerrainInfo.Humidity.UNKNOWN;
				if (averageHumidity < 0.44f)
				{
					humidity = TerrainInfo.Humidity.dry;
				}
				else if (averageHumidity < 0.66f)
				{
					humidity = TerrainInfo.Humidity.med;
				}
				else
				{
					humidity = TerrainInfo.Humidity.wet;
				}

				if (terrainHeight < 0.5f)
				{
					// Sea
					ti = theme.FindTerrainOfType (random, TerrainInfo.Type.sea, TerrainInfo.Humidity.sea);

					// Only sea cells with height above 0.42 can get a mountain seabed, with
					// probability (height - 0.4) * 8: 0.45 gives 0.4, and just under 0.5
					// approaches 0.8. The random draw happens only inside that band.
					if (terrainHeight > 0.42f && random.GetFloat (0, 1) < (terrainHeight - 0.4f) * 8f)
					{
						seabed = theme.FindTerrainOfType (random, TerrainInfo.Type.mountain, TerrainInfo.Humidity.UNKNOWN);
					}
				}
				else
				{
					// Land
					float hill = hillA * hillB;
					if (hill < 0.37f && hillC < 0.70f)
					{
						ti = theme.FindTerrainOfType (random, TerrainInfo.Type.normal, humidity);
					}
					else if (hill < 0.6f && hillC < 0.93f)
					{
						ti = theme.FindTerrainOfType (random, TerrainInfo.Type.hill, humidity);
					}
					else
					{
						ti = theme.FindTerrainOfType (random, TerrainInfo.Type.mountain, humidity);
					}
				}

				// Product above 0.35 gives density 1.0, above 0.25 gives 0.3, above 0.20 gives
				// 0.1, otherwise 0 and no foreground.
				float forest = forestA * forestB;
				if (forest > 0.35f)
				{
					foregroundDensity = 1.0f;
				}
				else if (forest > 0.25f)
				{
					foregroundDensity = 0.3f;
				}
				else if (forest > 0.20f)
				{
					foregroundDensity = 0.1f;
				}

				if (foregroundDensity > 0 && ti.forest != null && ti.forest.Length > 0)
				{
					foreach (TerrainFgAddon addon in ti.forest)
					{
						if (random.GetFloat (0, 1) < addon.chance)
						{
							foreground = addon.foliageSet;
							break;
						}
					}
					// When every addon roll fails, the first forest entry is used, so any cell
					// with density and forest entries gets a foreground.
					if (foreground == null)
					{
						foreground = ti.forest [0].foliageSet;
					}
				}
			}
		}

		/// <summary>
		/// Needs SubdivideCell's vertex set and ProduceRotationMatrix to have run on every parent
		/// cell involved.
		/// </summary>
		public void SetVertexHeight()
		{
			if (cellVertices == null)
				return;
			
			foreach (DataVertex vert in cellVertices)
			{
				// A vertex shared with another cell keeps the height set by whichever cell got
				// there first, scaled by that cell's biome. A computed height of exactly 0 is
				// recomputed.
				if (vert.GetHeight() != 0)
				{
					// Already calculated
					continue;
				}

				float magic113 = 0.57735f;

				// Reads three parent-cell slots; a null slot contributes a zero sample and rank
				// weight 0.
				DataCell dc1 = vert.parentCells [0];
				DataCell dc2 = vert.parentCells [1];
				DataCell dc3 = vert.parentCells [2];

				Vector2 baseCoord =  vert.GetBasePosition ();

				Vector4 heightMap1 = (Vector4) GetHeightFor (dc1, baseCoord);
				Vector4 heightMap2 = (Vector4) GetHeightFor (dc2, baseCoord);
				Vector4 heightMap3 = (Vector4) GetHeightFor (dc3, baseCoord);

				heightMap1.w = dc1 != null ? dc1.GetMeshCreationOrder() : 0f;
				heightMap2.w = dc2 != null ? dc2.GetMeshCreationOrder() : 0f;
				heightMap3.w = dc3 != null ? dc3.GetMeshCreationOrder() : 0f;

				// sort DC in highest weight
				Vector4 v4;
				// Three compare-and-swap steps rank the samples by the cells' random creation
				// order, highest first.
				if (heightMap1.w < heightMap2.w)
				{
					v4 = heightMap1;
					heightMap1 = heightMap2;
					heightMap2 = v4;
				}

				if (heightMap2.w < heightMap3.w)
				{
					v4 = heightMap2;
					heightMap2 = heightMap3;
					heightMap3 = v4;

					if (heightMap1.w < heightMap2.w)
					{
						v4 = heightMap1;
						heightMap1 = heightMap2;
						heightMap2 = v4;
					}
				}

				// Weights are the sampled mixer value times 2, 1 or 0.5 by rank, fading linearly
				// with distance from that cell's centre until distance × 0.57735 reaches 1.
				heightMap1.y = 2f * heightMap1.y * (1f - heightMap1.z * magic113);
				heightMap2.y = 1f * heightMap2.y * (1f - heightMap2.z * magic113);
				heightMap3.y = 0.5f * heightMap3.y * (1f - heightMap3.z * magic113);

				// Normalize values so the weight is equal to 1.
				float sum = heightMap1.y + heightMap2.y + heightMap3.y;
				// If the weights sum to zero, the top-ranked weight is set to 1 and the others are
				// left as they are.
				if (sum == 0f)
				{
					heightMap1.y = 1f;
				}
				else
				{
					heightMap1.y = heightMap1.y / sum;
					heightMap2.y = heightMap2.y / sum;
					heightMap3.y = heightMap3.y / sum;
				}

				// Move height data to a -0.5 to 0.0/0.5 state.
				float height1 = heightMap1.x - 0.5f;
				float height2 = heightMap2.x - 0.5f;
				float height3 = heightMap3.x - 0.5f;

				// Create surface by calculate height from all cells.
				float calcSurf = height1 * heightMap1.y +
				                   height2 * heightMap2.y +
				                   height3 * heightMap3.y;

				// Scale heightas lower or higher.
				if (calcSurf < 0f)
				{
					calcSurf *= biome.scaleDepth;
				}
				else
				{
					calcSurf *= biome.scaleHeight;
				}

				// Return as height.
				vert.SetHeight (calcSurf);
			}
		}

		private bool AreInMountainRange(DataCell dc1, DataCell dc2, DataCell dc3)
		{
			// True when any pair of the three cells is linked in a mountain range, checked through
			// one side's list with both lists present. Any null cell gives false.
			if (dc1 == null || dc2 == null || dc3 == null)
				return false;

			if (dc1.mountainRangeNeighbours != null)
			{
				if (dc2.mountainRangeNeighbours != null && dc1.mountainRangeNeighbours.Contains(dc2))
					return true;

				if (dc3.mountainRangeNeighbours != null && dc1.mountainRangeNeighbours.Contains(dc3))
					return true;
			}
			
			if (dc2.mountainRangeNeighbours != null && dc3.mountainRangeNeighbours != null && dc2.mountainRangeNeighbours.Contains(dc3))
			{
				return true;
			}

			return false;
		}

		public static Vector3 GetHeightFor(DataCell dc, Vector2 biomeCoord)
		{
			if (dc != null)
			{
				return dc.GetHeightFor(biomeCoord);
			}
			else
			{
				// A missing cell samples as height 0, mixer 0 and distance 0.
				return Vector3.zero;
			}
		}
		private Vector3 GetHeightFor(Vector2 biomeCoord)
		{
			int indx = dataCellTerrainInfo.background;
			// Tile column and row in the atlas: with width 4, index 6 gives column 2, row 1.
			int x = indx % biome.theme.atlasWidthSize;
			int y = indx / biome.theme.atlasWidthSize;

			// HexCoordinates/HexGridView is Y-Z plain. (screen is X-Y plane screen 2 view)
			// So 2d planes, but used beside each other (like the floor an the wall of a room).
			Vector3 c3 = new Vector3 (biomeCoord.x, 0f, biomeCoord.y);
			Vector3 scaleDe = c3 - worldSpace3DPosition;
			scaleDe = inverseRotation * scaleDe;
	
			Vector2 localCoord = new Vector2 (scaleDe.x, scaleDe.z);

			// Scale the localCoord to a 1.0f x 1.0f hex.
			float circle3rt = 0.57735f;
			// Scales to a unit hex and centres it at 0.5, 0.5 before GetUV maps it into the tile.
			Vector2 hexLocalCoord = localCoord * circle3rt * 0.5f;

			// Place the middle at X:0.5f Y:0.5f
			hexLocalCoord.x += 0.5f;
			hexLocalCoord.y += 0.5f;

			Vector2 uv = GetUV (x, y, hexLocalCoord);

			// Calculate the surface and store.
			float mixer = biome.theme.mixerMap.SampleTexture (uv);
			float height = biome.theme.heightMap.SampleTexture (uv);

			// Shallows sea depth toward 0.5. Example: height 0.2 becomes 0.38 on a sea border, or
			// 0.35 with a seabed; the border case takes precedence.
			if(height < 0.5f && dataCellTerrainInfo.terrainInfo.type == TerrainInfo.Type.sea)
			{
				if (seaBorder)
				{
					height = (height - 0.5f) * 0.4f + 0.5f;
				}
				else if (dataCellTerrainInfo.seabed != null)
				{
					height = (height - 0.5f) * 0.5f + 0.5f;
				}
			}

			// z is the unscaled distance from the cell centre, used by SetVertexHeight to fade the
			// weight.
			return new Vector3 (height, mixer, localCoord.magnitude);
		}

			
		public float GetHeightFromDataTriangle(Vector2 pos)
		{
			// Returns the first triangle containing the point, checked by bounding box before the
			// exact test, or 0 when no triangle covers it.
			foreach (DataTriangle dt in cellTriangles)
			{
				if (dt.IsWithinAABB (pos) &&
				    dt.WithinTriangle (pos))
				{
					Vector3 worldPos = new Vector3 (pos.x, 0, pos.y);
					return dt.GetHeightOnTriangleSurface (worldPos);
				}
			}

			return 0;
		}

		private Vector2 GetUV(int typeIDx, int typeIDy, Vector2 biomeCoord)
		{
			const float circle = 0.16666667f;
			// Maps 0..1 to 1/6..5/6 inside the tile: 0.5 stays 0.5. Tile column 2 in a width-4
			// atlas then gives (2 + 0.5) / 4 = 0.625.
			biomeCoord = new Vector2 (circle, circle) + biomeCoord / hexModelAreaScalar;
			
			// Finding the corresponding uv.
			Vector2 result;
			result.x = ((float)typeIDx + biomeCoord.x) / (float)biome.theme.atlasWidthSize;
			result.y = ((float)typeIDy + biomeCoord.y) / (float)biome.theme.atlasWidthSize;

			return result;
		}

		public float GetMeshCreationOrder()
		{
			return dataCellTerrainInfo.order;
		}

		/// <summary>
		/// Links both cells symmetrically and ignores null. Duplicates are not checked, so repeated
		/// calls add the pair again.
		/// </summary>
		public void ConnectIntoMountainRange(DataCell dc)
		{
			if (dc == null)
			{
				return;
			}

			if (dc.mountainRangeNeighbours == null)
			{
				dc.mountainRangeNeighbours = new List<DataCell> ();
			}
			if (mountainRangeNeighbours == null)
			{
				mountainRangeNeighbours = new List<DataCell> ();
			}
			dc.mountainRangeNeighbours.Add (this);
			mountainRangeNeighbours.Add (dc);
		}

		public int MovementCost()
		{
			// Every sea cell costs 1 regardless of its terrain data.
			if(dataCellTerrainInfo.sea)
				return 1;
			
			return dataCellTerrainInfo.terrainInfo.terrainData.movementCost;
		}

		public Vector2 PostReindexBasePosition()
		{
			return HexCoordinates.HexToWorld (position);
		}

		public int ViewObstruction()
		{
			// Ranges 0..3. Hill or mountain adds 1, and mountain (including a mountain seabed)
			// adds a second. Only density exactly 1 adds the forest point, so a dense-forest
			// mountain scores 3.
			int obstruction = 0;

			if (dataCellTerrainInfo.hights)
			{
				obstruction += 1;
			}
			if (dataCellTerrainInfo.mountain)
			{
				obstruction += 1;
			}
			if (dataCellTerrainInfo.foregroundDensity == 1f)
			{
				obstruction += 1;
			}

			return obstruction;
		}

		public int ViewHeight()
		{
			// Same as ViewObstruction without the forest point: 0 for flat, 1 for hill, 2 for
			// mountain.
			int height = 0;

			if (dataCellTerrainInfo.hights)
			{
				height += 1;
			}
			if (dataCellTerrainInfo.mountain)
			{
				height += 1;
			}

			return height;
		}

		public int ViewBonus()
		{
			if (dataCellTerrainInfo.hights)
			{
				return 1;
			}
			else
			{
				return 0;
			}
		}

		public static int GetViewObstructionAt(Vector3i pos)
		{
			// Positions with no cell count as 0 in all three lookups.
			DataCell dc = World.GetInstance ().GetHexAt (pos);
			if (dc == null)
				return 0;
			return dc.ViewObstruction ();
		}

		public static int GetViewHeightAt(Vector3i pos)
		{
			DataCell dc = World.GetInstance ().GetHexAt (pos);
			if (dc == null)
				return 0;
			return dc.ViewHeight ();
		}

		public static int GetViewBonusAt(Vector3i pos)
		{
			DataCell dc = World.GetInstance ().GetHexAt (pos);
			if (dc == null)
				return 0;
			return dc.ViewBonus ();
		}
	}

	/// <summary>
	/// Per-cell terrain choice. background indexes the theme's terrain array, rotation is a
	/// fraction of a turn, and order is a random 0..1 rank used in height blending.
	/// </summary>
	public class DataCellTerrainInfo
	{
		public int atlasMaxSize;

		public int background;
		public int top;
		public float rotation;
		public float order;
		/// <summary>
		/// The grass and foreground indices are stored plus one, so the default 0 reads back as -1,
		/// meaning none.
		/// </summary>
		public int grassIndexStorage;
		public int fgIndexStorage;
		public float foregroundDensity;
		public string effectName;
		public bool nextToRiver;

		public TerrainInfo terrainInfo;
		public TerrainInfo seabed;

		public DataCellTerrainInfo() : base()
		{
		}

		public bool sea
		{
			get
			{
				return terrainInfo.type == TerrainInfo.Type.sea;
			}
		}

		public bool mountain
		{
			get
			{
				// Counts a mountain seabed under a sea cell as mountain.
				return terrainInfo.type == TerrainInfo.Type.mountain ||
				(seabed != null && seabed.type == TerrainInfo.Type.mountain);
			}
		}

		public bool hights
		{
			get
			{
				return terrainInfo.type == TerrainInfo.Type.mountain ||
				terrainInfo.type == TerrainInfo.Type.hill ||
				(seabed != null && (seabed.type == TerrainInfo.Type.mountain || seabed.type == TerrainInfo.Type.hill));
			}
		}

		public Color GetColor()
		{
			// Packs the choice as r = background / atlasMaxSize, g = top flag, b = rotation and a
			// = order.
			return new Color ((float)background / (float)atlasMaxSize, (float)top, rotation, order);
		}

		public int GetGrassIndex()
		{
			return grassIndexStorage - 1;
		}

		public void SetGrassIndex(int value)
		{
			grassIndexStorage = value + 1;
		}

		public int GetForegroundIndex()
		{
			return fgIndexStorage - 1;
		}

		public void SetForegroundIndex(int value)
		{
			fgIndexStorage = value + 1;
		}
	}
}
