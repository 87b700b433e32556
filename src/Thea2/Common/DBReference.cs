/*
 * Wraps a database record so that only its name, dbName, is serialized with protobuf. The record
 * is resolved through Globals on the first Get and then kept in reference. Implicit conversions
 * run both ways between wrapper and record, and equality compares the resolved records.
 */
using System.Linq;
using ProtoBuf;

using Thea2.Common;
using DBDef;

namespace Thea2.Common
{
    // This class forever caches the DB object- this means if the DB object is loaded
    // from disk, setting one of these to it will cache it forever.
    // Please try not to use this.
    [ProtoContract]
    public class DBReference<T> where T : DBClass
    {
        /// <summary>
        /// Only this field is a ProtoMember, so a deserialized or deep-cloned wrapper starts with
        /// reference null and looks the record up again on its first Get.
        /// </summary>
        [ProtoMember(1)] public string dbName;
        public T reference;

        public T Get()
        {
            if (reference == null)
                reference = Globals.GetInstanceFromDB<T>(dbName);
            return reference;
        }

        public static implicit operator T(DBReference<T> d)
        {
            if (d == null)
                return null;
            return d.Get();
        }

        public static implicit operator DBReference<T>(T d)
        {
            if (d == null)
                return null;
            // Copies dbName and keeps d itself, so Get returns d at once without a lookup.
            return new DBReference<T> { dbName = d.dbName, reference = d };
        }

        public override bool Equals(object obj)
        {
            return CustomEqual(this, obj);
        }

        public static bool operator ==(DBReference<T> a, object b)
        {
            return CustomEqual(a, b);
        }

        public static bool operator !=(DBReference<T> a, object b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Two nulls are equal, and a null with a non-null is not. Two wrappers compare their
        /// resolved records with T's ==, so separately built wrappers for one dbName match when the
        /// lookup yields the same record. Any other b, including a bare T, gives false.
        /// </summary>
        public static bool CustomEqual(DBReference<T> a, object b)
        {
            bool a_null = ReferenceEquals(a, null);
            bool b_null = (b is DBReference<T>) == false && b == null;

            if (a_null && b_null)
                return true;
            if (a_null != b_null)
                return false;
            if (!ReferenceEquals(a, null) && b is DBReference<T>)
            {
                var A = a as DBReference<T>;
                var B = b as DBReference<T>;
                return A.Get() == B.Get();
            }
            return false;
        }

        public override int GetHashCode()
        {
            return Get().GetHashCode();
        }

        public override string ToString()
        {
            if (dbName != null)
                return dbName;
            else
                return base.ToString();
        }
    }

    class DBRef
    {
        /// <summary>
        /// True only for a non-null wrapper whose Get resolves to a record.
        /// </summary>
        public static bool Valid<T>(DBReference<T> inst) where T : DBClass
        {
            if (inst == null)
                return false;
            if (inst.Get() != null)
                return true;
            return false;
        }
    }

}
