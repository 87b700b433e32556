/*
 * Turns the XML text in content into an instance of T through an XmlSerializer, returning it
 * untyped from Execute. DTDs are skipped and no external resources are resolved.
 */
using DBDef;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace PrinoVio
{
      public struct JobXMLDeserializer<T> : ITask where T : class
      {
        /// <summary>
        /// Must be set before Execute; a null value makes the StringReader constructor throw.
        /// </summary>
        public string content;        

        public object Execute()
        {
          object loaded = null;
          XmlSerializer xs = new XmlSerializer(typeof(T));
          using (TextReader sr = new StringReader(content))
          {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.XmlResolver = null;
            using (XmlReader xr = XmlReader.Create(sr, settings))
            {
              // Malformed or mismatched XML makes Deserialize throw InvalidOperationException.
              loaded = xs.Deserialize(xr);
            }
          }

          return loaded;
        }
      }
}
