// Stands in for UnityEngine.Networking (UnityWebRequest, DownloadHandler): file: URLs are read from disk, everything else fails as with no network.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    /// <summary>
    /// There is no network: SendWebRequest completes at once, with isNetworkError true and error
    /// set, unless the URL is a file: URL, which is read from disk like WWW does.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        private string m_Error;
        private bool m_IsNetworkError;
        private bool m_IsDone;
        private long m_ResponseCode;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri)
        {
            UnityWebRequest r = new UnityWebRequest(uri, "GET");
            r.downloadHandler = new DownloadHandlerBuffer();
            return r;
        }

        public string url { get; set; }

        public string method { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        public bool isDone { get { return m_IsDone; } }

        public bool isNetworkError { get { return m_IsNetworkError; } }

        public bool isHttpError { get { return m_ResponseCode >= 400; } }

        public string error { get { return m_Error; } }

        public long responseCode { get { return m_ResponseCode; } }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            UnityWebRequestAsyncOperation op = new UnityWebRequestAsyncOperation(this);
            string path = WWW.LocalFilePath(url);
            if (path == null)
            {
                m_IsNetworkError = true;
                m_Error = "Cannot resolve destination host (no network)";
            }
            else
            {
                try
                {
                    byte[] data = System.IO.File.ReadAllBytes(path);
                    m_ResponseCode = 200;
                    if (downloadHandler != null) downloadHandler.SetData(data);
                }
                catch (Exception e)
                {
                    m_IsNetworkError = true;
                    m_Error = "Cannot read " + path + ": " + e.Message;
                }
            }
            m_IsDone = true;
            op.Complete();
            return op;
        }

        public void Dispose()
        {
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }

        public UnityWebRequest webRequest { get; private set; }
    }

    /// <summary>Receives the body of a request.</summary>
    public abstract class DownloadHandler : IDisposable
    {
        private byte[] m_Data;

        public byte[] data { get { return m_Data; } }

        /// <summary>The body as UTF-8 text; empty when nothing arrived.</summary>
        public string text { get { return m_Data == null ? string.Empty : Encoding.UTF8.GetString(m_Data); } }

        internal void SetData(byte[] value) { m_Data = value; }

        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }
}
