/*
 * Plain XML records that name a script and its parameter, the second one also carrying a tag; null
 * values are left out when serialized.
 */
using System.Xml.Serialization;
using System.ComponentModel;

namespace Thea2
{
    public class ScriptCall
    {
        [XmlAttribute]
        [DefaultValue(null)]
        public string scriptName;
        [XmlAttribute]
        [DefaultValue(null)]
        public string parameter;
    }

    public class ScriptCallWithTag
    {
        [XmlAttribute]
        [DefaultValue(null)]
        public string scriptName;
        [XmlAttribute]
        [DefaultValue(null)]
        public string parameter;
        [XmlAttribute]
        [DefaultValue(null)]
        public string tag;
    }
}
