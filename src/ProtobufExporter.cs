/*
 * Walks an object graph by reflection and writes it as indented XML-like text, either to the Unity
 * log or to a file. Log, ExportSafe and Export all call ExportSingle at depth zero, with the
 * runtime type name as the root tag. ExportSingle recurses into enumerables and into properties
 * marked with ProtoMemberAttribute. The static index is shared by both file exporters: autoIndex
 * prefixes file names with it, and freezeCount keeps it from advancing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using ProtoBuf;

/// <summary>
/// Protobuf exporter. Used for outputing debugable XML files from NetMesages.
/// </summary>
public class ProtobufExporter
{
	/// <summary>
	/// Starts at -1, so the first auto-indexed export with freezeCount false is numbered 0.
	/// </summary>
	public static int index = -1;
	public static void Log(object o, bool warning = false)
	{
		StringBuilder sb = new StringBuilder();
		sb.AppendLine("-- NETWORK MESSAGE --");
		ExportSingle(o, o.GetType().ToString(), sb, 0);
		if (warning)
			UnityEngine.Debug.LogWarning(sb.ToString());
		else
			UnityEngine.Debug.Log(sb.ToString());
	}

	public static void ExportSafe(object o, string fileName, bool autoIndex = false, bool freezeCount = false)
	{
		StringBuilder sb = new StringBuilder();
		ExportSingle(o, o.GetType().ToString(), sb, 0);
		// Writes under a fixed absolute root; CreateDirectory does nothing if the folder already
		// exists.
		Directory.CreateDirectory(@"C:/ProtobufferExports/");
		if (autoIndex)
		{
			if (!freezeCount)
				index++;
			File.WriteAllText(@"C:/ProtobufferExports/" + index + fileName + ".xml", sb.ToString());
		}
		else
		{
			File.WriteAllText(@"C:/ProtobufferExports/" + fileName + ".xml", sb.ToString());
		}
	}

	public static void Export(object o, string fileName, bool autoIndex = false, bool freezeCount=false)
	{
		StringBuilder sb = new StringBuilder();
		ExportSingle(o, o.GetType().ToString(), sb, 0);
		// The output folder sits one level above Application.dataPath, next to the data folder.
		Directory.CreateDirectory(UnityEngine.Application.dataPath + "/../ProtobufferExports/");
		if (autoIndex)
		{
			if (!freezeCount)
				index++;
			File.WriteAllText(UnityEngine.Application.dataPath + "/../ProtobufferExports/" + index + fileName + ".xml", sb.ToString());
		}
		else
		{
			File.WriteAllText(UnityEngine.Application.dataPath + "/../ProtobufferExports/" + fileName + ".xml", sb.ToString());
		}
	}

	/// <summary>
	/// A null object writes nothing, not even an empty tag. Value types and strings become one leaf
	/// line, and FInt writes its storage field. Enumerables are counted, and their non-null items
	/// are written one level deeper, each tagged with its own type name. Other classes list only
	/// their ProtoMember properties.
	/// </summary>
	private static void ExportSingle(object o, string fieldName, StringBuilder sb, int indence)
	{
		if (o == null)
			return;
		Type oType = o.GetType();
		// Any struct, primitive or enum is written through ToString and is not descended into.
		if (!oType.IsClass || o is string)
		{
			AddIndent(sb, indence);
			sb.AppendLine("<" + fieldName + " type=" + oType.Name + ">" + o.ToString() + "</" + fieldName + ">");
			return;
		}
		else if (o is Thea2.Common.FInt)
		{
			AddIndent(sb, indence);
			sb.AppendLine("<" + fieldName + " type="+oType.Name + ">" + ((Thea2.Common.FInt)o).storage.ToString() + "</" + fieldName + ">");
			return;
		}
		else if (o is IEnumerable)
		{
			IEnumerable s = (IEnumerable)o;
			//Get count
			int count = 0;
			// The sequence is enumerated twice, once to count and once to write. The size
			// attribute therefore includes null items that the second pass skips.
			foreach (object oo in s)
			{
				count++;
			}
			AddIndent(sb, indence);
			sb.AppendLine("<" + fieldName + " size=" + count + ">");

			foreach (object oo in s)
			{
				if (oo != null)
				{
					Type tp = oo.GetType();
					ExportSingle(oo, tp.Name, sb, indence + 1);
				}
			}
			AddIndent(sb, indence);
			sb.AppendLine("</" + fieldName + ">");
		}
		else
		{
			AddIndent(sb, indence);
			sb.AppendLine("<" + fieldName + " type=" + oType.Name + ">");
			PropertyInfo[] props = o.GetType().GetProperties();
			foreach (PropertyInfo prop in props)
			{
				// Only protobuf-serialized properties are written; fields and unmarked properties
				// are skipped even when public.
				Attribute[] attributes = Attribute.GetCustomAttributes(prop, typeof(ProtoMemberAttribute));
				if (attributes.Length > 0) {
					object oo = prop.GetValue(o,null);
					ExportSingle(oo, prop.Name, sb, indence + 1);
				}
			}
			AddIndent(sb, indence);
			sb.AppendLine("</" + fieldName + ">");
		}
	}


	/// <summary>
	/// Four spaces per level, so depth 2 gives eight spaces.
	/// </summary>
	private static void AddIndent(StringBuilder sb, int count)
	{
		for (int i = 0; i < count; i++)
		{
			sb.Append("    ");
		}
	}
}
