/*
 * Loads Unity asset bundles from StreamingAssets/AssetBundles and serves textures, models, terrain
 * effects and audio through static methods. Those methods all go through one instance that Start
 * assigns. Start must run before InitializeManager, and InitializeManager before any getter;
 * otherwise the static calls hit a null instance. Textures can be found by atlas, by bare name
 * through a lowercase name-to-bundle index, or built from several names joined by '|' into one
 * vertical strip, which is cached in memory.
 */
namespace PrinoVio
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Thea2.Common;
    using UnityEngine;
    using UnityEngine.Events;

    public class AssetManager : MonoBehaviour
    {
        /// <summary>
        /// This is assigned only in Start; every static method dereferences it.
        /// </summary>
        private static AssetManager instance;

        //Bundles
        Dictionary<TextureAtlasses, AssetBundle> bundles = new Dictionary<TextureAtlasses, AssetBundle>();
        /// <summary>
        /// Initialize fills only the CharacterModels, TerrainEffects, ObjectModels and SFX keys,
        /// and the getters index them without checking.
        /// </summary>
        Dictionary<BundleType, AssetBundle> otherBundles = new Dictionary<BundleType, AssetBundle>();

        //memory cache for multitexture
        Dictionary<string, Texture2D> multiTextures = new Dictionary<string, Texture2D>();

        private enum BundleType
        {
	        Texture2d = 0,
            CharacterModels,
            TerrainEffects,
            ObjectModels,
            SFX,
            MAX
        }


        ////////////////////////////////////////////////////////////////////

        //new system
        Dictionary<string, AssetBundle> textureContainers = new Dictionary<string, AssetBundle>();



        void Start()
        {
            instance = this;
        }

        public static void InitializeManager()
        {
            instance.Initialize();
        }

        private void Initialize()
        {
            string path = Path.Combine(Application.streamingAssetsPath, "AssetBundles");
            bundles[TextureAtlasses.Character] = AssetBundle.LoadFromFile(Path.Combine(path, "ab_characters"));
            bundles[TextureAtlasses.CharacterIcon] = AssetBundle.LoadFromFile(Path.Combine(path, "ab_charportraits"));
            bundles[TextureAtlasses.Event] = AssetBundle.LoadFromFile(Path.Combine(path, "ab_events"));
            bundles[TextureAtlasses.Items] = AssetBundle.LoadFromFile(Path.Combine(path, "ab_items"));
            bundles[TextureAtlasses.Skills] = AssetBundle.LoadFromFile(Path.Combine(path, "ab_skills"));
            bundles[TextureAtlasses.AttackIcons] = AssetBundle.LoadFromFile(Path.Combine(path, "ab_attackicons"));
            bundles[TextureAtlasses.Tags] = AssetBundle.LoadFromFile(Path.Combine(path, "ab_tags"));
            bundles[TextureAtlasses.Classes] = AssetBundle.LoadFromFile(Path.Combine(path, "ab_classes"));

            //to be integrared with enum
            otherBundles[BundleType.CharacterModels] = AssetBundle.LoadFromFile(Path.Combine(path, "ab_3dcharacters"));
            otherBundles[BundleType.TerrainEffects] = AssetBundle.LoadFromFile(Path.Combine(path, "ab_3dterraineffects"));
            otherBundles[BundleType.ObjectModels] = AssetBundle.LoadFromFile(Path.Combine(path, "ab_3dobjects"));
            otherBundles[BundleType.SFX] = AssetBundle.LoadFromFile(Path.Combine(path, "ab_sfx"));

            // The loop walks enum values from this number down to 0 and skips the ones not loaded.
            // Because lower values are written last, a name found in two atlases maps to the
            // lower-numbered atlas.
            int lastIndex = 12;
            //fill texture containers names
            for (int ai = lastIndex; ai >= 0; --ai)
            {
                if (!bundles.ContainsKey((TextureAtlasses)ai))
                    continue;

                var ab = bundles[(TextureAtlasses)ai];

                foreach (string str in ab.GetAllAssetNames())
                {
                    // For "assets/items/sword.png" the start is just after the last '/' and the
                    // end is at the last '.', giving "sword". A name with no dot, or with its dot
                    // before the last slash, fails the check below and is skipped.
                    int slashIndex = str.LastIndexOf('/') + 1;
                    int dotIndex = str.LastIndexOf('.');
                    if (dotIndex <= slashIndex)
                    {
                        Debug.LogError("[ERROR]Name is incorrect: " + str);
                        continue;
                    }
                    string name = str.Substring(slashIndex, dotIndex - slashIndex).ToLower();
                    textureContainers[name] = ab;
                }
            }

            // Runs after every bundle is loaded, because it reads the TerrainEffects bundle.
            CustomInitializators();
        }

        private void CustomInitializators()
        {
            var array = instance.otherBundles[BundleType.TerrainEffects].GetAllAssetNames();

            //search for all objects with sun_ prefix
            List<GameObject> toSend = new List<GameObject>();

            foreach (string name in array)
            {
                // Only the file name part is tested for the prefix, but the full asset path is
                // what gets loaded.
                if (Path.GetFileName(name).StartsWith("sun_"))
                {
                    var newmodel = GetTerrainEffect(name);

                    if (newmodel == null)
                    {
                        Debug.LogError("[ERROR]model missing for :" + name);
                    }
                    else
                    {
                        toSend.Add(newmodel);
                    }
                }
            }

            // Terrain effects that fail to load are logged and left out of the list handed on.
            SunControlledEmissions.Initialize(toSend);
        }

        ////////////////////////////////////////////////////
        //common
        ////////////////////////////////////////////////////
        public static AudioClip GetSFX(string name)
        {
            // Unlike the model getters, this passes the name straight to the bundle with no empty
            // check.
            return instance.otherBundles[BundleType.SFX].LoadAsset<AudioClip>(name);
        }
        public static GameObject GetCharacterModel(string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                return instance.otherBundles[BundleType.CharacterModels].LoadAsset<GameObject>(name);
            }
            return null;
        }
        public static GameObject GetObjectModel(string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                return instance.otherBundles[BundleType.ObjectModels].LoadAsset<GameObject>(name);
            }
            return null;
        }
        public static GameObject GetTerrainEffect(string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                return instance.otherBundles[BundleType.TerrainEffects].LoadAsset<GameObject>(name);
            }
            return null;
        }


        ///////////////////////////////////////////////////
        //2d textures
        ///////////////////////////////////////////////////



        ///////////////////////////////////////////////
        //single texture manipulation
        ///////////////////////////////////////////////
        public static bool HaveAtlas(TextureAtlasses collectionName)
        {
            // True only for the eight atlases that Initialize put in the dictionary.
            if (instance.bundles.ContainsKey(collectionName))
            {
                return true;
            }
            return false;
        }

        public static Texture2D[] GetTextures(TextureAtlasses collectionName)
        {
            if (instance.bundles.ContainsKey(collectionName))
            {
                // Loads every Texture2D in the atlas bundle; an atlas that was not loaded yields
                // null.
                return instance.bundles[collectionName].LoadAllAssets<Texture2D>();
            }
            return null;
        }

        public static Texture2D GetTexture(TextureAtlasses collectionName, string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            // Lookup order: a direct load from the atlas, then the composite cache, then building
            // a composite when the name contains '|'. A plain name that misses the atlas returns
            // null.
            if (instance.bundles.ContainsKey(collectionName))
            {
                Texture2D tex = instance.bundles[collectionName].LoadAsset<Texture2D>(name);
                if (tex != null)
                {
                    return tex;
                }
            }

            if (instance.multiTextures.ContainsKey(name))//gratuitous caching
            {
                return instance.multiTextures[name];
            }

            string[] fallname = name.Split('|');
            if (fallname.Length > 1)
            {
                //multi texture constructor. this will merge multi entries.
                var tex = new List<Texture2D>(fallname.Length);
                foreach (string piece in fallname)
                {
                    // Each piece goes through this same method with the same atlas, so a piece can
                    // come from the atlas or the cache.
                    tex.Add(GetTexture(collectionName, piece));
                }

                // Only the first piece sets the size. For "a|b|c" with a 64x64 first piece, the
                // result is 64x192. When the first piece is missing, nothing is cached, so the
                // next call repeats the lookups.
                if (tex[0] != null)
                {
                    Texture2D ret = new Texture2D(tex[0].width, tex[0].height * fallname.Length, TextureFormat.ARGB32, true);

                    ret = MultiTextureConstructor(ret, tex);
                    instance.multiTextures[name] = ret;
                    return ret;
                }
            }

            return null;
        }

        public static Texture2D GetTexture(DBDef.DescriptionInfo di)
        {
            if (di == null) return null;

            return GetTexture(di.iconName);
        }
        public static Texture2D GetTexture(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }

            string s2 = s.ToLower();
            if (instance.textureContainers.ContainsKey(s2))
            {
                // The key is lowercased, but the asset is loaded with the name as passed.
                var get = instance.textureContainers[s2].LoadAsset<Texture2D>(s);
                if (get != null)
                {
                    return get;
                }
            }

            // MAX is not among the keys Initialize loads, so this call skips the atlas step and
            // goes on to the cache and the '|' handling.
            return GetTexture(TextureAtlasses.MAX, s);
        }

        public static Texture2D GetTexture(DBDef.Resource v)
        {
            if (v.descriptionInfo == null)
            {
                Debug.LogError("[ERROR]Missing DescriptionInfo for " + v.dbName);
                return null;
            }
            // Resources and recipes look in the Items atlas, tags in Tags and skills in Skills; a
            // missing descriptionInfo is logged and returns null.
            return GetTexture(TextureAtlasses.Items, v.descriptionInfo.iconName);
        }
        public static Texture2D GetTexture(DBDef.Tag v)
        {
            if (v.descriptionInfo == null)
            {
                Debug.LogError("[ERROR]Missing DescriptionInfo for " + v.dbName);
                return null;
            }
            return GetTexture(TextureAtlasses.Tags, v.descriptionInfo.iconName);
        }
        public static Texture2D GetTexture(DBDef.Skill v)
        {
            if (v.descriptionInfo == null)
            {
                Debug.LogError("[ERROR]Missing DescriptionInfo for " + v.dbName);
                return null;
            }
            return GetTexture(TextureAtlasses.Skills, v.descriptionInfo.iconName);
        }

        public static Texture2D GetTexture(DBDef.ItemRecipe v)
        {
            // Recipes take their icon from recipeBase's descriptionInfo, not from their own.
            if (v.recipeBase.descriptionInfo == null)
            {
                Debug.LogError("[ERROR]Missing DescriptionInfo for " + v.dbName);
                return null;
            }
            return GetTexture(TextureAtlasses.Items, v.recipeBase.descriptionInfo.iconName);
        }

        private static Texture2D MultiTextureConstructor(Texture2D t, List<Texture2D> ts)
        {
            if (ts == null || ts[0] == null)
            {
                return null;
            }

            int aw = ts[0].width;
            int ah = ts[0].height;

            for (int i = 0; i < ts.Count; i++)
            {
                // Pieces that are missing or sized differently from the first are skipped, leaving
                // their band unfilled.
                if (ts[i] == null || ts[i].width != aw || ts[i].height != ah)
                    continue;
                Color32[] pixels = ts[i].GetPixels32();
                // Piece i is written at y = height × i, so with Unity's bottom-left origin the
                // first piece ends up at the bottom of the strip.
                t.SetPixels32(0, (ah * i), aw, ah, pixels, 0);
            }

            // Mipmaps are regenerated and the texture is made no longer readable, so its pixels
            // cannot be read back afterwards.
            t.Apply(true, true);

            return t;
        }
    }
}
