/*
 * XML data shapes for adventure logic. Each entry has a name, a public flag and an optional tagged
 * script call. Processing entries name two lists, while result actions and modifiers name one.
 * Blocks group the entries in arrays, and AdvLogic holds a filter block and a modifier block.
 */
using System.Xml.Serialization;
using System.ComponentModel;
using Thea2.Common;
using Thea2;

namespace Thea2.Common
{
    public class LogicBase
    {
		/// <summary>
		/// With DefaultValue, XmlSerializer writes these attributes only when they differ from the
		/// default, so a null name or a false makePublic is omitted.
		/// </summary>
		[XmlAttribute]
        [DefaultValue(null)]
		public string name;
		[XmlAttribute]
        [DefaultValue(false)]
		public bool makePublic;
		[XmlElement]
        [DefaultValue(null)]
        public ScriptCallWithTag scriptCallWithTag;
    }

    public class LogicFilter : LogicBase
    {

    }

    public class LogicProcessing : LogicBase
    {
        [XmlAttribute]
        [DefaultValue(null)]
        public string list1;
        [XmlAttribute]
        [DefaultValue(null)]
        public string list2;
    }

    public class LogicResultAction : LogicBase
    {
		public enum LogicGroupHint
		{
			None, G1, G2, G3, G4, G5, G6, G7, G8
		}

		[XmlAttribute]
        [DefaultValue(null)]
		public string list;
		[XmlAttribute]
        [DefaultValue(LogicGroupHint.None)]
		public LogicGroupHint resultGroup;
    }

    public class LogicModifier : LogicBase
    {
        [XmlAttribute]
        [DefaultValue(null)]
        public string list;
    }

    public class LogicBlock
    {
        /// <summary>
        /// Each array serializes as repeated elements with the given name, without a wrapping array
        /// element.
        /// </summary>
        [XmlElement("LogicFilter")]
        [DefaultValue(null)]
		public LogicFilter[] filters;

        [XmlElement("LogicProcessing")]
        [DefaultValue(null)]
        public LogicProcessing[] processing;

        [XmlElement("LogicResultAction")]
        [DefaultValue(null)]
        public LogicResultAction[] resultAction;

        [XmlElement("LogicModifiers")]
        [DefaultValue(null)]
        public LogicModifier[] resultModifiers;
    }

    public class AdvLogic
    {
        [XmlElement("FilterBlock")]
        [DefaultValue(null)]
        public LogicBlock filterBlock;
        [XmlElement("ModifierBlock")]
        [DefaultValue(null)]
        public LogicBlock modifierBlock;
    }
}
