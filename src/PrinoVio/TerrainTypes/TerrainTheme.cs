using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace PrinoVio.TerrainTypes
{
    /// <summary>
    /// One terrain set (a "Definitions" file of Terrain Sources) as the world uses it: its terrains,
    /// the exported atlases (base, winter and autumn diffuse/normal) and the two data maps read
    /// from the atlases by world generation.
    /// TerrainExporter.LoadExportedToDictionary fills name, terrainInfoArray, atlasWidthSize and
    /// the textures. Before biomes are made the world calls, once IsLoaded is true:
    /// BuildDictionary (atlas indices and the type/humidity lookup), ProduceDataMaps (mixerMap and
    /// heightMap) and AddTerrainSettings (links every terrain to its database Terrain).
    /// Terrain i of the set sits in atlas tile (i % atlasWidthSize, i / atlasWidthSize).
    /// </summary>
    public class TerrainTheme
    {
        private const string DATA_FOLDER = "Terrain";
        private const string MIXER_DATA_SUFFIX = "_m.data";
        private const string HEIGHT_DATA_SUFFIX = "_h.data";
        /// <summary>
        /// Mid grey: height 0.5 is the water line (DataCell.SetVertexHeight subtracts 0.5).
        /// </summary>
        private const byte FLAT_HEIGHT = 128;
        private const byte FULL_MIX = 255;

        public string name;
        /// <summary>
        /// Tiles per atlas row (the definition's density).
        /// </summary>
        public int atlasWidthSize;
        public TerrainInfo[] terrainInfoArray;

        public Texture2D diffuse;
        public Texture2D normal;
        public Texture2D diffuseW;
        public Texture2D normalW;
        public Texture2D diffuseA;
        public Texture2D normalA;

        /// <summary>
        /// Blend weight per atlas pixel (the alpha of the diffuse atlas).
        /// </summary>
        public HeightTexture mixerMap;
        /// <summary>
        /// Surface height per atlas pixel (the red of the height atlas); 0.5 is the water line.
        /// </summary>
        public HeightTexture heightMap;

        private Dictionary<TerrainInfo.Type, Dictionary<TerrainInfo.Humidity, List<TerrainInfo>>> terrainsByType;

        /// <summary>
        /// True once the set's definition has been read, which is all the later steps need; the
        /// atlases are optional.
        /// </summary>
        public bool IsLoaded()
        {
            return terrainInfoArray != null;
        }

        /// <summary>
        /// Gives every terrain its atlas index and groups the terrains by type and humidity for
        /// FindTerrainOfType.
        /// </summary>
        public void BuildDictionary()
        {
            terrainsByType = new Dictionary<TerrainInfo.Type, Dictionary<TerrainInfo.Humidity, List<TerrainInfo>>>();
            if (terrainInfoArray == null)
            {
                return;
            }
            for (int i = 0; i < terrainInfoArray.Length; i++)
            {
                TerrainInfo ti = terrainInfoArray[i];
                if (ti == null)
                {
                    continue;
                }
                ti.indexInArray = i;

                Dictionary<TerrainInfo.Humidity, List<TerrainInfo>> byHumidity;
                if (!terrainsByType.TryGetValue(ti.type, out byHumidity))
                {
                    byHumidity = new Dictionary<TerrainInfo.Humidity, List<TerrainInfo>>();
                    terrainsByType[ti.type] = byHumidity;
                }
                List<TerrainInfo> list;
                if (!byHumidity.TryGetValue(ti.humidity, out list))
                {
                    list = new List<TerrainInfo>();
                    byHumidity[ti.humidity] = list;
                }
                list.Add(ti);
            }
        }

        /// <summary>
        /// Loads mixerMap and heightMap from StreamingAssets/Terrain/[name]_m.data and _h.data
        /// (written by TerrainExporter). Without a file the map is taken from the atlas texture
        /// (diffuse alpha, or the "[name]_h" texture of the ImageLibrary), and without that too it
        /// is flat (no relief, every terrain blended alike), which is logged.
        /// </summary>
        public void ProduceDataMaps()
        {
            mixerMap = LoadDataMap(MIXER_DATA_SUFFIX);
            if (mixerMap == null && diffuse != null)
            {
                mixerMap = HeightTexture.Create(diffuse, 3);
            }
            if (mixerMap == null)
            {
                Debug.LogWarning("[WARNING]Terrain theme " + name + " has no blend data; terrains blend evenly");
                mixerMap = HeightTexture.CreateUniform(FULL_MIX);
            }

            heightMap = LoadDataMap(HEIGHT_DATA_SUFFIX);
            if (heightMap == null && ImageLibrary.Get() != null)
            {
                Texture2D heights = ImageLibrary.GetTerrainTexture(name + "_h");
                if (heights != null)
                {
                    heightMap = HeightTexture.Create(heights, 0);
                }
            }
            if (heightMap == null)
            {
                Debug.LogWarning("[WARNING]Terrain theme " + name + " has no height data; its terrain is flat");
                heightMap = HeightTexture.CreateUniform(FLAT_HEIGHT);
            }
        }

        private HeightTexture LoadDataMap(string suffix)
        {
            string path = Path.Combine(Path.Combine(Application.streamingAssetsPath, DATA_FOLDER), name + suffix);
            if (!File.Exists(path))
            {
                return null;
            }
            return HeightTexture.FromByteSource(File.ReadAllBytes(path));
        }

        /// <summary>
        /// Links every terrain to the database Terrain with its ID (or, failing that, its dbName),
        /// which carries the movement cost and the resources. A terrain with no match is logged
        /// and keeps a null terrainData.
        /// </summary>
        public void AddTerrainSettings()
        {
            if (terrainInfoArray == null)
            {
                return;
            }
            List<DBDef.Terrain> terrains = Thea2.Common.Globals.GetTypeFromDB<DBDef.Terrain>();
            foreach (TerrainInfo ti in terrainInfoArray)
            {
                if (ti == null)
                {
                    continue;
                }
                DBDef.Terrain found = null;
                if (terrains != null)
                {
                    found = terrains.Find(o => o != null && o.ID == ti.ID);
                    if (found == null)
                    {
                        found = terrains.Find(o => o != null && o.dbName == ti.ID);
                    }
                }
                if (found == null)
                {
                    Debug.LogError("[ERROR]Terrain " + ti.ID + " of theme " + name + " has no database Terrain");
                }
                ti.terrainData = found;
            }
        }

        /// <summary>
        /// A random terrain of the type and humidity; Humidity.UNKNOWN accepts any humidity. When
        /// the set has none of that humidity any humidity of the type is taken, and when it has
        /// none of a land type (normal, hill, mountain) the nearest other land type is. Returns
        /// null when nothing fits. Draws exactly one number from random whenever it returns a
        /// terrain.
        /// </summary>
        public TerrainInfo FindTerrainOfType(MHRandom random, TerrainInfo.Type type, TerrainInfo.Humidity humidity)
        {
            if (terrainsByType == null)
            {
                BuildDictionary();
            }

            List<TerrainInfo> options = FindOptions(type, humidity);
            if (options == null)
            {
                TerrainInfo.Type[] fallback = null;
                switch (type)
                {
                    case TerrainInfo.Type.normal:
                        fallback = new[] { TerrainInfo.Type.hill, TerrainInfo.Type.mountain };
                        break;
                    case TerrainInfo.Type.hill:
                        fallback = new[] { TerrainInfo.Type.normal, TerrainInfo.Type.mountain };
                        break;
                    case TerrainInfo.Type.mountain:
                        fallback = new[] { TerrainInfo.Type.hill, TerrainInfo.Type.normal };
                        break;
                }
                if (fallback != null)
                {
                    for (int i = 0; i < fallback.Length && options == null; i++)
                    {
                        options = FindOptions(fallback[i], humidity);
                    }
                }
            }
            if (options == null)
            {
                return null;
            }
            return options[random.GetInt(0, options.Count)];
        }

        /// <summary>
        /// The terrains of the type with the humidity, else with any humidity; null for none.
        /// </summary>
        private List<TerrainInfo> FindOptions(TerrainInfo.Type type, TerrainInfo.Humidity humidity)
        {
            Dictionary<TerrainInfo.Humidity, List<TerrainInfo>> byHumidity;
            if (!terrainsByType.TryGetValue(type, out byHumidity) || byHumidity.Count == 0)
            {
                return null;
            }
            List<TerrainInfo> exact;
            if (humidity != TerrainInfo.Humidity.UNKNOWN && byHumidity.TryGetValue(humidity, out exact))
            {
                return exact;
            }
            // Any humidity: the lists are merged in humidity order so the pick does not depend on
            // dictionary order.
            List<TerrainInfo> all = new List<TerrainInfo>();
            for (int h = (int)TerrainInfo.Humidity.UNKNOWN; h <= (int)TerrainInfo.Humidity.wet; h++)
            {
                List<TerrainInfo> list;
                if (byHumidity.TryGetValue((TerrainInfo.Humidity)h, out list))
                {
                    all.AddRange(list);
                }
            }
            return all.Count > 0 ? all : null;
        }
    }
}
