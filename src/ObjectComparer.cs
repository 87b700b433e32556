/*
 * Finds and logs where two objects differ in their protobuf-serialized members, for debugging. The
 * public Compare handles nulls first, then serializes both objects with protobuf-net and compares
 * the bytes. Identical bytes end the call silently. Otherwise the private Compare walks both
 * object graphs by reflection and writes one line per differing member into a StringBuilder, which
 * is logged as a single warning. The static excluded table is filled lazily by InitializeExclude
 * before any walk and skips bookkeeping members.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using static Thea2.Common.NetType;

public class ObjectComparer
{
    /// <summary>
    /// Maps a member name to the exact type it must have to be skipped, so a "Mode" member of some
    /// other type is still compared.
    /// </summary>
    static Dictionary<string, Type> excluded;

    static void InitializeExclude()
    {
        if (excluded == null)
        {
            excluded = new Dictionary<string, Type>();
            excluded["Mode"] = typeof(Change);
            excluded["useDelta"] = typeof(bool);
        }
    }

    public static void Compare(string prefix, object a, object b)
    {
        InitializeExclude();

        if (a == null && b == null)
            return;
        
        if (a == null && b != null)
        {
            UnityEngine.Debug.LogWarning(prefix + " DIFFERENT null and not-null comparison");
            return;
        }

        if(b == null && a != null)
        {
            UnityEngine.Debug.LogWarning(prefix + " DIFFERENT null and not-null comparison");
            return;
        }

        // Serializing first gives a cheap whole-object equality test, so the reflection walk runs
        // only when the bytes differ.
        MemoryStream msa = new MemoryStream();
        MemoryStream msb = new MemoryStream();
        Serializer.Serialize(msa, a);
        Serializer.Serialize(msb, b);
        byte[] arra = msa.ToArray();
        byte[] arrb = msb.ToArray();

        StringBuilder sb = new StringBuilder();
        // The prefix line is written before the equality test, but it is only logged when a
        // difference is found.
        sb.AppendLine(prefix + " ");

        if (arra.SequenceEqual(arrb))
        {
            return;
        }

        // Paths start at "root" and grow by "->member", so a differing nested name reads like
        // "root->group->name value A vs B".
        Compare(sb, "root", a, b);
        UnityEngine.Debug.LogWarning(sb);
    }
        

    private static void Compare(StringBuilder sb, string path, object a, object b)
    {
        if (a == null && b == null)
            return;

        if (a == null && b != null)
        {
            sb.AppendLine(path + " DIFFERENT null and not-null comparison");
            return;
        }

        if (b == null && a != null)
        {
            sb.AppendLine(path + " DIFFERENT null and not-null comparison");
            return;
        }

        if (a.GetType() != b.GetType())
        {
            sb.AppendLine(path + " DIFFERENT they are not the same type "+a.GetType()+" vs "+b.GetType());
            return;
        }

        // Only public fields and properties carrying ProtoMember are visited. A class with no such
        // members, such as a collection, adds no lines even if its contents differ.
        FieldInfo[] fields = a.GetType().GetFields();

        foreach (FieldInfo finfo in fields)
        {
            ProtoMemberAttribute attr = Attribute.GetCustomAttribute(finfo, typeof(ProtoMemberAttribute)) as ProtoMemberAttribute;

            if (attr == null)
                continue;

            // A member is skipped only when both its name and its type match the exclusion entry.
            if(excluded.ContainsKey(finfo.Name))
            {
                if (excluded[finfo.Name] == finfo.FieldType)
                    continue;
            }


            object oa = finfo.GetValue(a);
            object ob = finfo.GetValue(b);

            // Reference types other than string recurse, and null handling happens at the top of
            // the recursive call. Value types and strings are compared with object.Equals and
            // printed with their ToString text.
            if(finfo.FieldType.IsClass && finfo.FieldType != typeof(string))
            {
                Compare(sb, path + "->" + finfo.Name, oa, ob);
            }
            else
            {
                if(!object.Equals(oa, ob))
                {
                    sb.AppendLine(path + "->" + finfo.Name + " value " + oa + " vs " + ob);
                }
            }
        }

        PropertyInfo[] props = a.GetType().GetProperties();

        foreach (PropertyInfo prop in props)
        {

            ProtoMemberAttribute attr = Attribute.GetCustomAttribute(prop, typeof(ProtoMemberAttribute)) as ProtoMemberAttribute;

            if (attr == null)
                continue;

            if (excluded.ContainsKey(prop.Name))
            {
                if (excluded[prop.Name] == prop.PropertyType)
                    continue;
            }

            object oa = prop.GetValue(a, null);
            object ob = prop.GetValue(b, null);

            if (prop.PropertyType.IsClass && prop.PropertyType != typeof(string))
            {
                Compare(sb, path + "->" + prop.Name, oa, ob);
            }
            else
            {
                if (!object.Equals(oa, ob))
                {
                    sb.AppendLine(path + "->" + prop.Name + " value " + oa + " vs " + ob);
                }
            }


        }
    }
}
