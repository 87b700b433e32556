/*
 * Gives one scene-wide access point for textures, sprites and effect prefabs, and moves a
 * selection marker to whichever group is chosen. Start stores the component in a static field that
 * Get and the static lookups read, so those lookups throw on a null reference before Start runs or
 * after RemoveLibrary. Texture lookups try the AssetManager atlas first, then a local
 * atlas-to-name map, then the fallback texture. MarkPositionOfGroup creates the marker once and
 * starts MoveMarker, which glides it to the newest target.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PrinoVio
{
    public class ImageLibrary : MonoBehaviour
    {
        /// <summary>
        /// Returned when a requested name is empty or not found, so callers get a texture instead
        /// of null in those cases.
        /// </summary>
        public Texture2D missingTextureFallback;
        public GameObject groupSelectionMarker = null;
        public GameObject eventStartedEffect = null;
        public GameObject secondaryTargetEffect = null;
        /// <summary>
        /// Indexed by a three-bit challenge mask in GetChallengeImage, so it needs at least eight
        /// entries, indices 0 to 7.
        /// </summary>
        public Sprite[] challengeTypesIcons;

        private static ImageLibrary instance;
        public List<Texture2D> textureStorage = new List<Texture2D>();
        /// <summary>
        /// Second lookup level after AssetManager: atlas, then texture name, then texture.
        /// </summary>
        private Dictionary<TextureAtlasses, Dictionary<string, Texture2D>> collectionToNameAndImage = new Dictionary<TextureAtlasses, Dictionary<string, Texture2D>>();

        private GameObject groupSelectInstance;
        /// <summary>
        /// Latest requested marker position; MoveMarker compares its own target against it to tell
        /// whether a newer request has replaced it.
        /// </summary>
        private Vector3i targetPos;

        private void Start()
        {
            instance = this;
        }

        public static ImageLibrary Get()
        {
            return instance;
        }

        public static void RemoveLibrary()
        {
            instance = null;
        }

        /// <summary>
        /// Coroutine that yields one frame at a time until the game database reports itself
        /// initialized.
        /// </summary>
        public IEnumerator Initialize()
        {
            while (!Thea2.Common.Globals.IsDataBaseInitialized())
            {
                yield return null;
            }
        }

        public static Texture2D GetFallbackTexture()
        {
            return Get().missingTextureFallback;
        }

        public static Texture2D GetTerrainTexture(string name)
        {
            if (instance.textureStorage != null)
            {
                // Linear search by name; List.Find gives the first match or null when none
                // matches.
                return instance.textureStorage.Find(o => o.name == name);
            }
            else
            {
                return null;
            }
        }

        public static Texture2D GetTexture(TextureAtlasses collectionName, string name, bool useFallback = true)
        {
            if (string.IsNullOrEmpty(name))
            {
                return Get().missingTextureFallback;
            }

            // When AssetManager holds the atlas, the local map is skipped and a missing name
            // yields the fallback whatever useFallback is.
            if (AssetManager.HaveAtlas(collectionName))
            {
                var tex = AssetManager.GetTexture(collectionName, name);
                if (tex == null)
                {
                    return Get().missingTextureFallback;
                }

                return tex;
            }

            if (Get().collectionToNameAndImage.ContainsKey(collectionName) && Get().collectionToNameAndImage[collectionName].ContainsKey(name))
            {
                return Get().collectionToNameAndImage[collectionName][name];
            }

            if (useFallback)
            {
                return Get().missingTextureFallback;
            }
            return null;
        }

        public static List<Texture2D> GetAllTextures(TextureAtlasses collectionName)
        {
            if (AssetManager.HaveAtlas(collectionName))
            {
                var texs = AssetManager.GetTextures(collectionName);
                if (texs == null)
                {
                    return null;
                }
                return new List<Texture2D>(texs);
            }

            if (Get().collectionToNameAndImage.ContainsKey(collectionName))
            {
                return new List<Texture2D>(Get().collectionToNameAndImage[collectionName].Values);
            }
            return null;
        }

        public static Sprite GetChallengeImage(DBDef.Subskill ss)
        {
            if(ss.challengeTypes == null || ss.challengeTypes.Length < 1)
            {
                return Get().challengeTypesIcons[0];
            }
            // Exactly three entries go straight to icon 7, the index with all three bits set.
            if(ss.challengeTypes.Length == 3)
            {
                return Get().challengeTypesIcons[7];
            }
            // Each type sets one bit: physical 1, mental 2, spirit 4. Physical plus spirit gives 1
            // | 4 = 5; a duplicate sets the same bit again, and other types add nothing.
            int flag = 0;
            foreach(var t in ss.challengeTypes)
            {
                switch (t)
                {
                    case DBDef.EChallengeType.TypePhysical:
                        flag = flag | (1 << 0);
                        break;
                    case DBDef.EChallengeType.TypeMental:
                        flag = flag | (1 << 1);
                        break;
                    case DBDef.EChallengeType.TypeSpirit:
                        flag = flag | (1 << 2);
                        break;
                    default:
                        break;
                }
            }
            return Get().challengeTypesIcons[flag];
        }

        public void MarkPositionOfGroup(Thea2.Common.ClientGroupData cg)
        {
            // Once the marker is destroyed, Unity's null comparison on the field succeeds, so a
            // later call creates a fresh marker.
            if (cg == null)
            {
                if (groupSelectInstance != null)
                {
                    Destroy(groupSelectInstance);
                }
            }
            else
            {
                if (groupSelectInstance == null)
                {
                    // The first time, the marker is placed directly on the group; later calls keep
                    // it and let MoveMarker glide it from where it is.
                    groupSelectInstance = GameObjectUtils.Instantiate(groupSelectionMarker, World.GetInstance().actorsRoot);

                    Vector3 setPos = HexCoordinates.HexToWorld3D(cg.GetPos());
                    setPos.y = World.GetWorldHeightAt(setPos, false);
                    groupSelectInstance.transform.localPosition = setPos;
                }

                // Set before the coroutine starts, so any older MoveMarker still running sees the
                // change and stops.
                targetPos = cg.GetPos();


                Thea2.Client.MinimapManager.MarkOneLocation(cg.GetPos());

                StartCoroutine(MoveMarker(targetPos));
            }
        }

        /// <summary>
        /// Interpolates the marker from its current local position to the hex's world position at
        /// terrain height over 0.25 seconds of frame time, about 15 frames at 60 per second. It
        /// ends when the marker is gone, when the targetPos field changes, or when time is up; the
        /// last step is clamped so the marker lands exactly on the target.
        /// </summary>
        IEnumerator MoveMarker(Vector3i targetPos)
        {
            Vector3 pos = HexCoordinates.HexToWorld3D(targetPos);
            pos.y = World.GetWorldHeightAt(pos, false);
            Vector3 prev = groupSelectInstance.transform.localPosition;

            float max = 0.25f;
            float steps = 0;
            while (groupSelectInstance != null && targetPos == this.targetPos)
            {
                steps += Time.deltaTime;
                if (steps > max)
                {
                    steps = max;
                }
                groupSelectInstance.transform.localPosition = Vector3.Lerp(prev, pos, steps / max);

                if (steps >= max)
                {
                    break;
                }

                yield return null;
            }
        }
    }
}
