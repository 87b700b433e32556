// Stand-in for Unity's Cursor: there is no window, so it only keeps the cursor last set.
namespace UnityEngine
{
    public enum CursorMode { Auto, ForceSoftware }

    public static class Cursor
    {
        public static Texture2D current { get; private set; }

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
            current = texture;
        }
    }
}
