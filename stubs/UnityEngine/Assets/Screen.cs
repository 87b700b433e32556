/*
 * SetResolution takes effect at once, unlike Unity, which switches when the current frame ends;
 * safeArea is always the whole screen, even where Unity would report a smaller area.
 */
using System.Globalization;

namespace UnityEngine
{
    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} x {1} @ {2}Hz", width, height, refreshRate);
        }
    }

    /// <summary>
    /// A virtual 1920x1080 full-screen display. SetResolution changes width/height (what a host or the game asked for);
    /// safeArea is the whole screen.
    /// </summary>
    public static class Screen
    {
        private static readonly object s_Lock = new object();
        private static int s_Width = 1920;
        private static int s_Height = 1080;
        private static bool s_FullScreen = true;

        public static int width { get { lock (s_Lock) return s_Width; } }
        public static int height { get { lock (s_Lock) return s_Height; } }

        public static bool fullScreen
        {
            get { lock (s_Lock) return s_FullScreen; }
            set { lock (s_Lock) s_FullScreen = value; }
        }

        public static Rect safeArea { get { lock (s_Lock) return new Rect(0F, 0F, s_Width, s_Height); } }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            lock (s_Lock)
            {
                s_Width = width;
                s_Height = height;
                s_FullScreen = fullscreen;
            }
        }
    }

    public static class QualitySettings
    {
        public static int antiAliasing { get; set; }
        public static int vSyncCount { get; set; } = 1;
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2F, 0.2F, 0.2F, 1F);
    }
}
