namespace UnityEngine.Video
{
    /// <summary>
    /// Video playback as state only (nothing is decoded): Prepare makes it prepared at once and gives it a
    /// 16x16 black target texture; Play/Stop/Pause set isPlaying.
    /// </summary>
    public sealed class VideoPlayer : Behaviour
    {
        private Texture2D m_Texture;

        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }

        /// <summary>The frame texture (null until prepared).</summary>
        public Texture texture { get { return m_Texture; } }

        public void Prepare()
        {
            if (isPrepared) return;
            m_Texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            Color32[] black = new Color32[16 * 16];
            for (int i = 0; i < black.Length; i++) black[i] = new Color32(0, 0, 0, 255);
            m_Texture.SetPixels32(black);
            isPrepared = true;
        }

        /// <summary>Prepares first if needed, as Unity.</summary>
        public void Play()
        {
            Prepare();
            isPlaying = true;
        }

        public void Stop()
        {
            isPlaying = false;
            isPrepared = false;
            m_Texture = null;
        }
    }
}
