/*
 * Loads game data defined in external XML files under the streaming assets folder and writes such
 * files back out. Load creates a persistent GameObject carrying an XMLLoader, whose coroutine
 * reads a root XML file listing data file paths. It then fetches each listed file that exists and
 * hands each file's text to a deserializer job on an MHThreadingSideLineSystem. The results are
 * collected into a T[] and passed to the callback, after which the loader destroys itself. The
 * static Save and Remove methods write the root list and the data files that this loading path
 * reads.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace PrinoVio
{
    /// <summary>
    /// XMLで定義された外部リソースローダー
    /// ゲームデータの外部定義に使用する
    /// </summary>
    public class XMLLoader : MonoBehaviour
    {
        /// <summary>
        /// The main callback receives a T[] or null; the optional hash list callback receives a
        /// List&lt;Multitype&lt;string, int, int&gt;&gt; or null.
        /// </summary>
        public delegate void XMLLoaderCallback(object o);
        private XMLLoaderCallback callback;
        private XMLLoaderCallback hashListCallback;

        /// <summary>
        /// Returns the system as soon as the coroutine starts, so the caller holds a handle while
        /// loading is still running.
        /// </summary>
        private MHThreadingSideLineSystem StartLoading<T>(string path) where T : class
        {
            var th = MHThreadingSideLineSystem.Create();
            base.StartCoroutine(Loader<T>(path, th));
            return th;
        }

        private IEnumerator Loader<T>(string path, MHThreadingSideLineSystem th) where T : class
        {
            // The root file is read through WWW using a file URI, and the yield suspends until the
            // request completes.
            WWW loader = new WWW(new System.Uri(path).AbsoluteUri);
            yield return loader;

            XmlSerializer serializer = new XmlSerializer(typeof(XMLRoot));
            XMLRoot root = null;
            XmlReaderSettings settings = new XmlReaderSettings();
            // With DTDs prohibited and no resolver, parsing never fetches DTDs or other external
            // resources named in the root file.
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            try
            {
                using (TextReader reader = new StringReader(loader.text))
                using (XmlReader xmlReader = XmlReader.Create(reader, settings))
                {
                    var deserializedObject = serializer.Deserialize(xmlReader);
                    root = deserializedObject as XMLRoot;
                }
            }
            catch (System.Exception e)
            {
                // A parse failure is logged and then handled like a missing file list, which ends
                // in callback(null).
                Debug.LogError(e);
                root = null;
            }

            if (root != null && root.files != null)
            {
                List<WWW> result = new List<WWW>();
                List<Multitype<string, int, int>> downloadInfo = new List<Multitype<string, int, int>>();
                foreach (XMLPath file in root.files)
                {
                    // Each entry is resolved against the streaming assets root, not the root
                    // file's folder. Missing files are skipped silently, so indices in result need
                    // not match root.files.
                    string fullpath = Path.Combine(Application.streamingAssetsPath, file.path);
                    if (File.Exists(fullpath)) result.Add(new WWW(new System.Uri(fullpath).AbsoluteUri));
                }
                if (result.Count > 0)
                {
                    T[] returnData = new T[result.Count];
                    List<ITask> tasks = new List<ITask>();
                    List<JobXMLDeserializer<T>> data = new List<JobXMLDeserializer<T>>();
                    // All requests were started in the loop above and are awaited here one at a
                    // time, in list order.
                    for (int i = 0; i < result.Count; i++)
                    {
                        while (!result[i].isDone) yield return null;
                        JobXMLDeserializer<T> job = new JobXMLDeserializer<T>();
                        job.content = result[i].text;
                        // Records one entry per loaded file: its URL, the hash code of its text
                        // and the bytes downloaded.
                        downloadInfo.Add(new Multitype<string, int, int>(result[i].url, result[i].text.GetHashCode(), result[i].bytesDownloaded));
                        tasks.Add(job);
                        data.Add(job);
                    }
                    // The jobs are added to the task list in the same order as result.
                    th.Initialize(8, tasks);
                    while (!th.IsFinished()) yield return null;
                    object[] res = th.GetResults();
                    for (int i = 0; i < res.Length; i++)
                    {
                        // Results are copied by index; any result that is not a T becomes null
                        // through the as cast.
                        returnData[i] = res[i] as T;
                    }

                    // The data callback runs before the hash list callback, and both run before
                    // the loader is torn down.
                    callback(returnData);
                    if (hashListCallback != null) hashListCallback(downloadInfo);

                    th.Destroy();
                    // Removes the GameObject created in Load, which would otherwise persist
                    // because it is marked DontDestroyOnLoad.
                    Destroy(gameObject);
                    yield break;
                }
            }

            // Reached when the root file fails to parse, lists no files, or none of the listed
            // files exist.
            callback(null);
            if (hashListCallback != null) hashListCallback(null);

            th.Destroy();
            Destroy(gameObject);
        }

        /// <summary>
        /// 外部定義XMLファイルをロードする
        /// </summary>
        /// <typeparam name="T">ロードする変数の型</typeparam>
        /// <param name="path">外部定義XMLファイルのファイルパス</param>
        /// <param name="callback">ロードが完了した時に呼ばれるデリゲート</param>
        public static MHThreadingSideLineSystem Load<T>(string path, XMLLoaderCallback callback, XMLLoaderCallback hashListCallback = null) where T : class
        {
            // The caller's path is relative to the streaming assets folder.
            path = Path.Combine(Application.streamingAssetsPath, path);
            GameObject gm = new GameObject("XMLLoader");
            // The loader outlives scene unloads: at boot it is made in the active scene, the
            // loader scene that is unloaded as the boot goes on, possibly before the callback
            // has run. It destroys itself once the callback is called.
            DontDestroyOnLoad(gm);
            XMLLoader loader = gm.AddComponent<XMLLoader>();
            loader.callback = callback;
            loader.hashListCallback = hashListCallback;
            return loader.StartLoading<T>(path);
        }

        /// <summary>
        /// ロード対象のファイルパスを記載したXMLファイルを保存する
        /// </summary>
        public static void SaveRootXML(string fileName, string childDirectory, List<string> fileNames)
        {
            // For example, ("root.xml", "Enemy", ["a.xml", "b.xml"]) writes a ROOT element with
            // two FILE elements whose paths are "Enemy/a.xml" and "Enemy/b.xml".
            XMLRoot xml = new XMLRoot();
            xml.files = new XMLPath[fileNames.Count];
            for (int i = 0; i < fileNames.Count; i++)
            {
                var p = new XMLPath();
                p.path = childDirectory + "/" + fileNames[i];
                xml.files[i] = p;
            }

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(XMLRoot));
                var filePath = Path.Combine(Application.streamingAssetsPath, fileName);
                // StreamWriter replaces any existing root file with the same name.
                using (TextWriter writer = new StreamWriter(filePath))
                {
                    serializer.Serialize(writer, xml);
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError(e);
            }
        }

        /// <summary>
        /// 指定した変数のXMLファイルを保存する
        /// </summary>
        /// <param name="fileName">生成するXMLファイル名</param>
        /// <param name="childDirectory">保存先ディレクトリ名</param>
        /// <param name="data">XMLファイル化する変数</param>
        public static void SaveXML<T>(string fileName, string childDirectory, T data) where T : class
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                // The child directory is not created here, so if it is missing the write fails and
                // the error is only logged.
                var filePath = Path.Combine(Application.streamingAssetsPath, childDirectory);
                filePath = Path.Combine(filePath, fileName);

                using (MemoryStream stream = new MemoryStream())
                {
                    // Serializing into memory first means a serialization error throws before
                    // WriteAllBytes, leaving any existing file untouched.
                    serializer.Serialize(stream, data);
                    File.WriteAllBytes(filePath, stream.ToArray());
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError(e);
            }
        }

        /// <summary>
        /// 指定したXMLファイルを削除する
        /// </summary>
        /// <param name="fileName">削除するXMLファイル名</param>
        /// <param name="childDirectory">親ディレクトリ名</param>
        public static void RemoveXML(string fileName, string childDirectory)
        {
            var filePath = Path.Combine(Application.streamingAssetsPath, childDirectory);
            filePath = Path.Combine(filePath, fileName);
            // Deleting a file that does not exist is a no-op.
            if (File.Exists(filePath)) File.Delete(filePath);
        }
    }


    /// <summary>
    /// ロードの対象となるファイルのパスを記載したXML構造体
    /// XMLファイルデータを定義後、この構造体にファイルパスを記載して保存しなければならない
    /// </summary>
    [XmlRoot(ElementName = "ROOT")]
    public class XMLRoot
    {
        /// <summary>
        /// Each FILE element becomes one entry, and its path attribute is relative to the streaming
        /// assets folder.
        /// </summary>
        [XmlElement(ElementName = "FILE")]
        public XMLPath[] files;
    }

    public class XMLPath
    {
        [XmlAttribute()]
        public string path;
    }
}
