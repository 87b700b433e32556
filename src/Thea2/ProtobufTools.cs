/*
 * Converts objects to and from protobuf bytes encoded as Base64 text, logging the exception and
 * returning null or default on any failure. Also declares a DebugProtoField attribute that holds a
 * compare flag for fields and properties.
 */
using System;
using System.IO;
using ProtoBuf;
using UnityEngine;
namespace Thea2
{
	/// <summary>
	/// Protobuf tools.
	/// </summary>
	public class ProtobufTools
	{
		public static string CreateProtobufAsBase64(object o)
		{
			try
			{
				MemoryStream ms = new MemoryStream();
				Serializer.Serialize(ms, o);
				// Encodes only the bytes written, because GetBuffer can return a larger array with
				// unused space.
				int lenght = (int)ms.Position;
				string result = Convert.ToBase64String(ms.GetBuffer(), 0, lenght);
				return result;
			}
			catch (Exception ex)
			{
				//Print error
				Debug.Log(ex);
				return null;
			}
		}

		public static T ReconstructFromProtobufAsBase64<T>(string source)
		{
			try
			{
				byte[] bytes = Convert.FromBase64String(source);
				MemoryStream ms = new MemoryStream(bytes);
				return Serializer.Deserialize<T>(ms);
			}
			catch (Exception ex)
			{
				Debug.Log(ex);
				return default(T);
			}
		}
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class DebugProtoField : System.Attribute
	{
		public bool shouldCompare;

		public DebugProtoField(bool shouldCompare)
		{
			this.shouldCompare = shouldCompare;
		}
	}
}
