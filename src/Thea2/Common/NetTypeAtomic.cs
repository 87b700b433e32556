/*
 * Declares the base for values that delta as a unit, each deciding for itself how to strip against
 * and repair from the previous value, and registers the atomic subtypes with protobuf under their
 * own tags. Ensure builds a fresh instance through the parameterless constructor and Factory when
 * the current one is null or reports itself invalid.
 */
using ProtoBuf;

namespace Thea2.Common
{
	[ProtoContract]
	[ProtoInclude(201, typeof(NetList))]
	[ProtoInclude(202, typeof(NetListBool))]
	[ProtoInclude(203, typeof(NetListInt))]
	[ProtoInclude(204, typeof(NetListFloat))]
	[ProtoInclude(206, typeof(NetDictionary<DBReference<DBDef.Tag>, FInt>))]
    [ProtoInclude(214, typeof(ClientEntityList))]
	
	[ProtoInclude(215, typeof(NetCollection))]
	[ProtoInclude(216, typeof(NetStringDictionary))]
	[ProtoInclude(217, typeof(NetIndexDictionary))]
	
	[ProtoInclude(220, typeof(NetString))]
	[ProtoInclude(221, typeof(NetStringFloat))]
	[ProtoInclude(222, typeof(NetStringFInt2))]
	[ProtoInclude(223, typeof(NetDoubleStringFloat))]
	[ProtoInclude(224, typeof(NetColor))]
    [ProtoInclude(225, typeof(NetWrapper))]
    [ProtoInclude(226, typeof(NetSkillData))]
	
	[ProtoInclude(230, typeof(ClientFoW))]
	[ProtoInclude(231, typeof(NetForbiddenUsages))]
	public abstract class NetTypeAtomic: NetType
	{
		
		public abstract T StripForDelta<T>(T type) where T:NetTypeAtomic;

		public abstract void RepairFromDelta<T>(T prev) where T:NetTypeAtomic;
		
		public static bool IsValid(NetTypeAtomic nt)
		{
			if (nt == null)
			{
				return false;
			}
			return nt.IsValid();
		}

		public abstract bool IsValid();
		
		public abstract void Factory();
		
		public static void Factory<T>(ref T instance) where T: NetTypeAtomic,new()
		{
			instance = new T();
			instance.Factory();
		}
		/// <summary>
		/// Example: a NetStringDictionary with null keys is invalid, so Ensure replaces it with one
		/// that holds empty lists.
		/// </summary>
		public static void Ensure<T>(ref T instance) where T: NetTypeAtomic,new()
		{
			if (!IsValid(instance))
			{
				Factory(ref instance);
			}
		}
}
}
