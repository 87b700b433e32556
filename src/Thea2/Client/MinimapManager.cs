/*
 * Builds and drives the minimap shader. A one-time bake writes each world hex into a
 * point-filtered texture colored by biome and terrain. MinimapDataSet then fits either the whole
 * world or the island nearest the last click into the minimap rect. Static entry points reach the
 * component through the instance captured in Start and do nothing before it runs. MinimapDataSet
 * stores the shown area and view size, which MoveCameraTo reads to turn a minimap click back into
 * a hex, so it must run before clicks are handled.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Thea2.Client
{
	public class MinimapManager:MonoBehaviour
	{
		private static MinimapManager instance;

		/// <summary>
		/// Makes the bake happen once, on the first call that finds both the HUD and the FOV
		/// parameters present.
		/// </summary>
		private bool minimapInitialized = false;
		private bool focusIsland = false;

		PrinoVio.Biome chosenBiome = null;
		/// <summary>
		/// The region currently shown, either the whole world or the chosen biome; MoveCameraTo
		/// offsets from its center.
		/// </summary>
		PrinoVio.DynamicArea area;
		/// <summary>
		/// After aspect fitting, z and w hold the full view width and height, not half extents.
		/// </summary>
		Vector4 worldPosition; // (center position, extend)
		

		void Start()
		{
			instance = this;
		}
		
		void MinimapInitialization()
		{
            if (HUD.Get() == null)
            {
                return;
            }

			if(minimapInitialized || FOVShaderParams.GetInstance() == null)
				return;

			minimapInitialized = true;

			Thea2.Common.ClientFoW cFoW = FOVShaderParams.GetInstance().GetClientFoW();
			Texture2D discoveredAreaTexture = FOVShaderParams.GetInstance().GetDiscoveredAreaTexture();
			Texture2D visibleAreaTexture = FOVShaderParams.GetInstance().GetVisibleAreaTexture();

            // init world data texture
            Texture2D worldDataTexture = new Texture2D(cFoW.worldDataX,cFoW.worldDataY,TextureFormat.ARGBHalf,false,false);
			worldDataTexture.filterMode = FilterMode.Point;
			Thea2.General.MemoryManager.Register(worldDataTexture);
			
			// set pixel
			MinimapTextures minimapTextures = PrinoVio.World.GetInstance().GetComponent<MinimapTextures>();
			Dictionary<DBDef.Biome, int> biomeDictionary = new Dictionary<DBDef.Biome,int>();

			// Base indices are three apart because minimapColors holds three shades per biome:
			// base, hights at +1 and mountain at +2. Biomes other than these six get no entry.
			foreach(DBDef.Biome biome in Thea2.Common.Globals.GetTypeFromDB<DBDef.Biome>())
			{
				if(biome == (DBDef.Biome)DBDef.BIOME.DEFAULT)
				{
					biomeDictionary[biome] = 0;
				}
				else if(biome == (DBDef.Biome)DBDef.BIOME.ICY)
				{
					biomeDictionary[biome] = 3;
				}
				else if(biome == (DBDef.Biome)DBDef.BIOME.DARKNESS)
				{
					biomeDictionary[biome] = 6;
				}
				else if(biome == (DBDef.Biome)DBDef.BIOME.METALLIC)
				{
					biomeDictionary[biome] = 9;
				}
				else if(biome == (DBDef.Biome)DBDef.BIOME.VOLCANIC)
				{
					biomeDictionary[biome] = 12;
				}
				else if(biome == (DBDef.Biome)DBDef.BIOME.ANCIENT_FOREST)
				{
					biomeDictionary[biome] = 15;
				}
			}

			Color empty_color = new Color(0.0f,0.0f,0.0f,0.0f);
			
			
			// Columns past flipX wrap to negative hex x. For example, with worldDataX 100 and
			// flipX 50, column 70 reads x = -30. Rows wrap the same way using flipY.
			for(int i = 0; i < cFoW.worldDataX; i++)
			{
				int x = i;
				if(i > cFoW.flipX)
				{
					x -= cFoW.worldDataX;
				}
				for(int j = 0; j < cFoW.worldDataY ; j++)
				{
					int y = j;
					if(j > cFoW.flipY)
					{
						y -= cFoW.worldDataY;
					}
					
					PrinoVio.Vector3i worldCoord = new PrinoVio.Vector3i(x,y,-x-y);
					
					PrinoVio.DataCell cellData = PrinoVio.World.GetHex(worldCoord);
					// Missing cells and sea stay fully transparent. Mountain wins over hights when
					// both are set.
					if(cellData==null || cellData.dataCellTerrainInfo.sea)
					{
						worldDataTexture.SetPixel(i,j,empty_color);
					}
					else
					{
						int biomeType = biomeDictionary[cellData.biome.source];
						if(cellData.dataCellTerrainInfo.mountain)
						{
							worldDataTexture.SetPixel(i,j,minimapTextures.minimapColors[biomeType+2]);
						}
						else if(cellData.dataCellTerrainInfo.hights)
						{
							worldDataTexture.SetPixel(i,j,minimapTextures.minimapColors[biomeType+1]);
						}
						else
						{
							worldDataTexture.SetPixel(i,j,minimapTextures.minimapColors[biomeType]);
						}
					}
					
				}
			}
			
			// Uploads the SetPixel writes; the shader samples only uploaded data.
			worldDataTexture.Apply();
			// set to shader
			HUD.Get().minimapMaterial.SetTexture("_WorldData",worldDataTexture);
			
			// update fow texture
			HUD.Get().minimapMaterial.SetTexture("_DiscoveredAreaData",discoveredAreaTexture);
			HUD.Get().minimapMaterial.SetTexture("_VisibleAreaData",visibleAreaTexture);
		}
		
		public void MinimapDataSet(bool focusIsland)
		{
            if(HUD.Get() == null)
            {
                return;
            }

			if(FOVShaderParams.GetInstance()==null)
				return;

			this.focusIsland = focusIsland;

			MinimapInitialization();

			chosenBiome = null;
			// Picks the biome whose area center is nearest the click by squared distance, and ties
			// keep the earlier biome. With no biomes, the whole world is shown even in focus mode.
			if(focusIsland)
			{
				Vector3 clickWorldPos = PrinoVio.World.GetClickWorldPosition();
				Vector2 clickPos = new Vector2(clickWorldPos.x,clickWorldPos.z);
				
				foreach(PrinoVio.Biome biome in PrinoVio.World.worldBiomes)
				{
					if(chosenBiome == null)
					{
						chosenBiome = biome;
					}
					else
					{
						float distance1 = (chosenBiome.area.GetCenter()-clickPos).sqrMagnitude;
						float distance2 = (biome.area.GetCenter()-clickPos).sqrMagnitude;
						
						if(distance1 > distance2)
						{
							chosenBiome = biome;
						}
					}
				}
			}

			area = PrinoVio.World.GetInstance().worldSpaceArea;
			// Always the whole world padded by 5 units on each side, whichever area is displayed
			// afterwards.
			Vector4 _worldArea = new Vector4(area.min.x-5,area.min.y-5,area.max.x+5,area.max.y+5);
			// Display whole world space
			HUD.Get().minimapMaterial.SetVector("_WorldArea",_worldArea);
			
			if(chosenBiome != null)
			{
				area = chosenBiome.area;
				
				// Display One Island
				HUD.Get().minimapMaterial.SetInt("_LargeMode",0);
			}
			else
			{
				HUD.Get().minimapMaterial.SetInt("_LargeMode",1);
			}
			
			Vector2 worldMin = area.min;
			Vector2 worldMax = area.max;
			Vector2 worldCenter = area.GetCenter();
			Vector2 worldExtend = (worldMax-worldMin)/2;
			
			// calculate world data size
			float textureWidth = HUD.Get().minimap.rectTransform.rect.width;
			float textureHeight = HUD.Get().minimap.rectTransform.rect.height;
			
			float widthDivHextend = textureWidth/worldExtend.x;
			float heightDivVextend = textureHeight/worldExtend.y;
			
			float hextend = worldExtend.x*2;
			float vextend = worldExtend.y*2;
			
			// The axis with the smaller rect-to-extent ratio limits the fit, and the other view
			// extent is stretched to the rect aspect. Example: an area of 100 by 50 in a 200 by
			// 200 rect gives ratios 4 and 8, so vextend = 100*200/200 = 100 and the view is 100 by
			// 100.
			if(widthDivHextend<heightDivVextend)
			{
				vextend = hextend*textureHeight/textureWidth;
			}
			else
			{
				hextend = vextend*textureWidth/textureHeight;
			}

			Thea2.Common.ClientFoW cFoW = FOVShaderParams.GetInstance().GetClientFoW();
			
			// Reuses the vector: texture size in x and y, and the area's half extents in z and w.
			_worldArea = new Vector4(cFoW.worldDataX, cFoW.worldDataY, worldExtend.x,worldExtend.y);
			// set world data size
			HUD.Get().minimapMaterial.SetVector("_WorldDataSize",_worldArea);
			
			worldPosition = new Vector4(worldCenter.x,worldCenter.y,hextend,vextend);
			// set world area
			HUD.Get().minimapMaterial.SetVector("_WorldPosition",worldPosition);
			// set texture area
			HUD.Get().minimapMaterial.SetVector("_TextureArea",new Vector4(textureWidth,textureHeight,1.0f/textureWidth,1.0f/textureHeight));
		}
		public static void UpdateCameraPosition()
		{
            if (HUD.Get() == null)
            {
                return;
            }

            Vector3 camera = CameraControler.Get().transform.position;
			HUD.Get().minimapMaterial.SetVector("_Camera",new Vector4(camera.x,camera.z));
		}
		
		public static void UpdateForCameraToRest()
		{
			if(instance == null)
				return;

            if (HUD.Get() == null)
            {
                return;
            }

            // Re-fits only when the nearest island differs, by reference, from the one shown, so
            // calls while the camera stays near one island only rescan distances.
            if (instance.focusIsland)
			{
				PrinoVio.Biome chosenBiome = null;
				Vector3 clickWorldPos = PrinoVio.World.GetClickWorldPosition();
				Vector2 clickPos = new Vector2(clickWorldPos.x,clickWorldPos.z);
				
				foreach(PrinoVio.Biome biome in PrinoVio.World.worldBiomes)
				{
					if(chosenBiome == null)
					{
						chosenBiome = biome;
					}
					else
					{
						float distance1 = (chosenBiome.area.GetCenter()-clickPos).sqrMagnitude;
						float distance2 = (biome.area.GetCenter()-clickPos).sqrMagnitude;
						
						if(distance1 > distance2)
						{
							chosenBiome = biome;
						}
					}
				}
				
				if(chosenBiome != instance.chosenBiome)
				{
					instance.MinimapDataSet(true);
				}
			}
		}

		public void AddPOI(List<PrinoVio.Vector3i> pois)
		{
            if (HUD.Get() == null)
            {
                return;
            }

            if (pois == null)
				pois = new List<PrinoVio.Vector3i>();

			// A fixed 20-element array keeps the shader array at one length across calls. Unused
			// entries stay zero, _PoiCount marks how many are valid, and POIs past the 20th are
			// dropped. Null input sends a count of zero, which clears the markers.
			int size = 20;
			int myCount = Mathf.Min(pois.Count,size);
			Vector4[] myPoi = new Vector4[size];
			for(int i = 0; i < myCount; i++)
			{
				myPoi[i] = new Vector4(pois[i].x,pois[i].y);
			}
			
			HUD.Get().minimapMaterial.SetVectorArray("_Poi",myPoi);
			HUD.Get().minimapMaterial.SetInt("_PoiCount",myCount);
		}

		// mark one location
		public static void MarkOneLocation(PrinoVio.Vector3i p)
		{
			if(instance == null)
				return;

			instance.AddPOI(new List<PrinoVio.Vector3i>()	{p});
		}

		// clear mark locations
		public static void ClearMarkLocations()
		{
			if(instance == null)
				return;

			instance.AddPOI(null);
		}

		// move camera to the position clicked on minimap
		public static void MoveCameraTo(Vector2 pos)
		{
			if(instance==null)
				return;

			// Uses area and worldPosition from the last MinimapDataSet call.
			PrinoVio.DynamicArea area = instance.area;

			// calculate minimap texture size
			float textureWidth = HUD.Get().minimap.rectTransform.rect.width;
			float textureHeight = HUD.Get().minimap.rectTransform.rect.height;

			// click position maps to screen position, so adjust to texture position
			pos.x += textureWidth * 0.5f;
			pos.y += textureHeight * 0.5f;

			// adjust click position
			Vector2 ratio = new Vector2(pos.x/textureWidth,pos.y/textureHeight);
			// Re-centers the 0..1 ratio so it can be scaled by the view size. With width 200 and
			// pos.x 50, the shift gives 150, ratio 0.75, then 0.25, and a view width of 100 yields
			// a point 25 units right of center.
			ratio.x -= 0.5f;
			ratio.y -= 0.53f;
			
			// get distance from center position
			Vector2 diff = new Vector2(ratio.x * instance.worldPosition.z,ratio.y * instance.worldPosition.w);

			// get click position
			Vector2 clickWorldPosition = area.GetCenter() + diff;

			// convert to hexcoord
			PrinoVio.Vector3i cell = PrinoVio.HexCoordinates.GetHexCoordAt(clickWorldPosition);

			// focus camera there
			CameraControler.CenterAt(cell);
		}
	}
}
