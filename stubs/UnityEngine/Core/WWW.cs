// Stands in for UnityEngine.WWW: file:// downloads (read from disk); there is no network.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// new WWW(url) with a file: URL (any case, any number of slashes, the path possibly escaped
    /// with EscapeURL) reads the file at once, so isDone is true straight away and yielding it
    /// resumes at once. A missing file sets error. Any other URL fails with the error "no network".
    /// </summary>
    public class WWW : CustomYieldInstruction, IDisposable
    {
        private readonly string m_Url;
        private byte[] m_Bytes;
        private string m_Error;
        private string m_Text;
        private Texture2D m_Texture;
        private string m_LocalPath;

        public WWW(string url)
        {
            m_Url = url;
            string path = LocalFilePath(url);
            if (path == null)
            {
                m_Error = "no network";
                m_Bytes = new byte[0];
                return;
            }
            m_LocalPath = path;
            try
            {
                m_Bytes = File.ReadAllBytes(path);
            }
            catch (FileNotFoundException)
            {
                m_Error = "Couldn't open file " + path;
            }
            catch (DirectoryNotFoundException)
            {
                m_Error = "Couldn't open file " + path;
            }
            catch (Exception e)
            {
                m_Error = "Couldn't read file " + path + ": " + e.Message;
            }
            if (m_Bytes == null) m_Bytes = new byte[0];
        }

        public override bool keepWaiting { get { return !isDone; } }

        public bool isDone { get { return true; } }

        public float progress { get { return 1f; } }

        public string url { get { return m_Url; } }

        public string error { get { return m_Error; } }

        public byte[] bytes { get { return m_Bytes; } }

        public int bytesDownloaded { get { return m_Bytes.Length; } }

        /// <summary>The bytes as UTF-8 text (a byte order mark is dropped).</summary>
        public string text
        {
            get
            {
                if (m_Text == null)
                {
                    int skip = m_Bytes.Length >= 3 && m_Bytes[0] == 0xEF && m_Bytes[1] == 0xBB && m_Bytes[2] == 0xBF ? 3 : 0;
                    m_Text = Encoding.UTF8.GetString(m_Bytes, skip, m_Bytes.Length - skip);
                }
                return m_Text;
            }
        }

        /// <summary>The downloaded image as a texture (decoded once), or null if the download failed.</summary>
        public Texture2D texture
        {
            get
            {
                if (m_Error != null) return null;
                if (m_Texture == null)
                {
                    Texture2D t = new Texture2D(2, 2);
                    t.LoadImage(m_Bytes);
                    t.name = m_LocalPath != null ? Path.GetFileNameWithoutExtension(m_LocalPath) : string.Empty;
                    m_Texture = t;
                }
                return m_Texture;
            }
        }

        public AudioClip GetAudioClip(bool threeD, bool stream)
        {
            return GetAudioClip(threeD, stream, AudioType.UNKNOWN);
        }

        /// <summary>A clip named after the file, with the length read from a WAV or Ogg Vorbis header (no samples are decoded).</summary>
        public AudioClip GetAudioClip(bool threeD, bool stream, AudioType audioType)
        {
            if (m_Error != null) return null;
            int samples = 0, channels = 1, frequency = 44100;
            AudioHeader.Read(m_Bytes, ref samples, ref channels, ref frequency);
            string clipName = m_LocalPath != null ? Path.GetFileNameWithoutExtension(m_LocalPath) : string.Empty;
            return AudioClip.Create(clipName, samples, channels, frequency, stream);
        }

        public void Dispose()
        {
            m_Texture = null;
            m_Text = null;
        }

        // ---- URL escaping -------------------------------------------------------------------------

        /// <summary>Escapes every character but ASCII letters, digits and -_.!*'() as %xx of its UTF-8 bytes; space becomes '+'.</summary>
        public static string EscapeURL(string s)
        {
            if (s == null) return null;
            StringBuilder sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(s))
            {
                char c = (char)b;
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || "-_.!*'()".IndexOf(c) >= 0) sb.Append(c);
                else if (c == ' ') sb.Append('+');
                else sb.Append('%').Append(((int)b).ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>Undoes EscapeURL: '+' is a space, %xx a UTF-8 byte.</summary>
        public static string UnEscapeURL(string s)
        {
            if (s == null) return null;
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '+') bytes.Add((byte)' ');
                else if (c == '%' && i + 2 < s.Length && IsHex(s[i + 1]) && IsHex(s[i + 2]))
                {
                    bytes.Add(Convert.ToByte(s.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else bytes.AddRange(Encoding.UTF8.GetBytes(c.ToString()));
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        private static bool IsHex(char c)
        {
            return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
        }

        /// <summary>The local path of a file: URL ("file:", any case, any slashes, escaped or not), or null for other URLs.</summary>
        internal static string LocalFilePath(string url)
        {
            if (url == null || !url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return null;
            string rest = url.Substring(5).TrimStart('/', '\\');
            // escaped paths (as EscapeURL makes them) always hold a %xx; plain ones are taken as they are
            string path = rest.IndexOf('%') >= 0 ? UnEscapeURL(rest) : rest;
            if (!Path.IsPathRooted(path)) path = "/" + path;
            return path;
        }
    }

    /// <summary>Reads sample count, channels and rate from a WAV or Ogg Vorbis file header.</summary>
    internal static class AudioHeader
    {
        internal static void Read(byte[] d, ref int samples, ref int channels, ref int frequency)
        {
            try
            {
                if (d.Length >= 12 && Tag(d, 0, "RIFF") && Tag(d, 8, "WAVE")) ReadWav(d, ref samples, ref channels, ref frequency);
                else if (d.Length >= 28 && Tag(d, 0, "OggS")) ReadOgg(d, ref samples, ref channels, ref frequency);
            }
            catch (Exception)
            {
                // a damaged header leaves the defaults
            }
        }

        private static void ReadWav(byte[] d, ref int samples, ref int channels, ref int frequency)
        {
            int bits = 16;
            int pos = 12;
            while (pos + 8 <= d.Length)
            {
                int size = BitConverter.ToInt32(d, pos + 4);
                if (Tag(d, pos, "fmt "))
                {
                    channels = Math.Max(1, (int)BitConverter.ToUInt16(d, pos + 10));
                    frequency = Math.Max(1, BitConverter.ToInt32(d, pos + 12));
                    bits = Math.Max(8, (int)BitConverter.ToUInt16(d, pos + 22));
                }
                else if (Tag(d, pos, "data"))
                {
                    int dataSize = Math.Min(size, d.Length - pos - 8);
                    samples = dataSize / (channels * (bits / 8));
                    return;
                }
                pos += 8 + size + (size & 1);
            }
        }

        private static void ReadOgg(byte[] d, ref int samples, ref int channels, ref int frequency)
        {
            int segments = d[26];
            int packet = 27 + segments;
            if (packet + 16 <= d.Length && d[packet] == 1 && Tag(d, packet + 1, "vorbis"))
            {
                channels = Math.Max(1, (int)d[packet + 11]);
                frequency = Math.Max(1, BitConverter.ToInt32(d, packet + 12));
            }
            for (int i = d.Length - 14; i >= 0; i--)
            {
                if (Tag(d, i, "OggS"))
                {
                    long granule = BitConverter.ToInt64(d, i + 6);
                    if (granule > 0 && granule < int.MaxValue) samples = (int)granule;
                    return;
                }
            }
        }

        private static bool Tag(byte[] d, int at, string tag)
        {
            if (at < 0 || at + tag.Length > d.Length) return false;
            for (int i = 0; i < tag.Length; i++)
                if (d[at + i] != tag[i]) return false;
            return true;
        }
    }
}
