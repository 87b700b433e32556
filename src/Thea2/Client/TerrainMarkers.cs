using System.Collections.Generic;
using PrinoVio;
using UnityEngine;

namespace Thea2.Client
{
    /// <summary>
    /// The map markers drawn by the terrain and water shaders: the highlighted hex, the planned
    /// path, the movement area and the embark hexes. The marks are kept per type; dataTexture
    /// holds them for the shaders, one pixel per hex of the world's playable area, one channel
    /// per MarkerType (r movement area, g path, b highlight, a embark; 1 marked, 0 not).
    /// merkerResolutionTexture tells the shaders where the texture lies: (x, y) of its first hex,
    /// then its width and height in hexes; pixel (i, j) is hex (x + i, y + j).
    /// Initialize (by World, once the playable area is known) sizes the texture and clears every
    /// mark. Marks outside the area are kept but not drawn. Changes reach the texture at once and
    /// are uploaded by UpdateMarkers (every frame, by FSMCoreGame).
    /// GetInstance creates the object when the scene has none.
    /// </summary>
    public class TerrainMarkers : MonoBehaviour
    {
        public enum MarkerType
        {
            MovementArea,
            Path,
            Highlight,
            Embark
        }

        private static TerrainMarkers instance;

        public Texture2D dataTexture;
        public Vector4 merkerResolutionTexture;

        private readonly Dictionary<MarkerType, HashSet<Vector3i>> marks = new Dictionary<MarkerType, HashSet<Vector3i>>();
        private Vector3i origin;
        private int width;
        private int height;
        private bool dirty;

        void Awake()
        {
            instance = this;
        }

        void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        public static TerrainMarkers GetInstance()
        {
            if (instance == null)
            {
                GameObject go = new GameObject("TerrainMarkers");
                instance = go.AddComponent<TerrainMarkers>();
            }
            return instance;
        }

        public void Initialize()
        {
            foreach (HashSet<Vector3i> set in marks.Values)
            {
                set.Clear();
            }

            V3iRect area = World.GetInstance() != null ? World.GetInstance().playableArea : new V3iRect(Vector3i.zero, Vector3i.zero);
            origin = area.min;
            width = Mathf.Max(1, area.max.x - area.min.x + 1);
            height = Mathf.Max(1, area.max.y - area.min.y + 1);

            if (dataTexture != null)
            {
                UnityEngine.Object.Destroy(dataTexture);
            }
            dataTexture = new Texture2D(width, height, TextureFormat.ARGB32, false, true);
            dataTexture.name = "TerrainMarkers";
            dataTexture.filterMode = FilterMode.Point;
            dataTexture.wrapMode = TextureWrapMode.Clamp;
            dataTexture.SetPixels(new Color[width * height]);
            merkerResolutionTexture = new Vector4(origin.x, origin.y, width, height);
            dirty = true;
            UpdateMarkers();
        }

        /// <summary>
        /// Uploads the marks changed since the last call.
        /// </summary>
        public void UpdateMarkers()
        {
            if (dirty && dataTexture != null)
            {
                dataTexture.Apply();
            }
            dirty = false;
        }

        public void SetBasicMarker(Vector3i position, MarkerType type, bool value)
        {
            HashSet<Vector3i> set = GetMarks(type);
            bool changed = value ? set.Add(position) : set.Remove(position);
            if (changed)
            {
                Draw(position, type, value);
            }
        }

        /// <summary>
        /// Marks one hex as highlighted, replacing the previous one.
        /// </summary>
        public static void Highlight(Vector3i position)
        {
            TerrainMarkers tm = GetInstance();
            HashSet<Vector3i> set = tm.GetMarks(MarkerType.Highlight);
            if (set.Count == 1 && set.Contains(position))
            {
                return;
            }
            tm.ClearType(MarkerType.Highlight);
            tm.SetBasicMarker(position, MarkerType.Highlight, true);
        }

        public static void HideHighlight()
        {
            GetInstance().ClearType(MarkerType.Highlight);
        }

        /// <summary>
        /// Marks the hexes of the path, replacing the previous path.
        /// </summary>
        public static void ShowPath(List<Vector3i> path)
        {
            TerrainMarkers tm = GetInstance();
            tm.ClearType(MarkerType.Path);
            if (path == null)
            {
                return;
            }
            foreach (Vector3i p in path)
            {
                tm.SetBasicMarker(p, MarkerType.Path, true);
            }
        }

        /// <summary>
        /// Clears the path marks; with uploadNow the texture is uploaded at once instead of at
        /// the next UpdateMarkers.
        /// </summary>
        public static void HidePath(bool uploadNow)
        {
            TerrainMarkers tm = GetInstance();
            tm.ClearType(MarkerType.Path);
            if (uploadNow)
            {
                tm.UpdateMarkers();
            }
        }

        /// <summary>
        /// Marks the hexes of the area, replacing the previous area.
        /// </summary>
        public static void ShowMovementArea(List<Vector3i> area)
        {
            TerrainMarkers tm = GetInstance();
            tm.ClearType(MarkerType.MovementArea);
            if (area == null)
            {
                return;
            }
            foreach (Vector3i p in area)
            {
                tm.SetBasicMarker(p, MarkerType.MovementArea, true);
            }
        }

        public static void HideMovementArea()
        {
            GetInstance().ClearType(MarkerType.MovementArea);
        }

        private HashSet<Vector3i> GetMarks(MarkerType type)
        {
            HashSet<Vector3i> set;
            if (!marks.TryGetValue(type, out set))
            {
                set = new HashSet<Vector3i>();
                marks[type] = set;
            }
            return set;
        }

        private void ClearType(MarkerType type)
        {
            HashSet<Vector3i> set = GetMarks(type);
            foreach (Vector3i p in set)
            {
                Draw(p, type, false);
            }
            set.Clear();
        }

        private void Draw(Vector3i position, MarkerType type, bool value)
        {
            if (dataTexture == null)
            {
                return;
            }
            int x = position.x - origin.x;
            int y = position.y - origin.y;
            if (x < 0 || y < 0 || x >= width || y >= height)
            {
                return;
            }
            Color c = dataTexture.GetPixel(x, y);
            float v = value ? 1f : 0f;
            switch (type)
            {
                case MarkerType.MovementArea: c.r = v; break;
                case MarkerType.Path: c.g = v; break;
                case MarkerType.Highlight: c.b = v; break;
                default: c.a = v; break;
            }
            dataTexture.SetPixel(x, y, c);
            dirty = true;
        }
    }
}
