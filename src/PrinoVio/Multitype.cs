/*
 * Defines protobuf-net serializable containers holding two to five values of independent types in
 * public fields t0 to t4, each numbered by its position.
 */
using ProtoBuf;
using UnityEngine;

namespace PrinoVio
{
    [ProtoContract]
    public class Multitype<T0, T1>
    {
        /// <summary>
        /// Changing these field numbers breaks reading data serialized with the old numbers.
        /// </summary>
        [ProtoMember(1)]
        public T0 t0;
        [ProtoMember(2)]
        public T1 t1;

        /// <summary>
        /// The parameterless constructor lets the deserializer create an instance before filling
        /// the fields.
        /// </summary>
        public Multitype() { }

        public Multitype(T0 t0, T1 t1)
        {
            this.t0 = t0;
            this.t1 = t1;
        }

        /// <summary>
        /// Joins the values with spaces; a null value adds an empty string.
        /// </summary>
        public override string ToString()
        {
            return "Multitype: " + t0 + " " + t1;
        }
    }

    /// <summary>
    /// Same layout with a third value numbered 3.
    /// </summary>
    [ProtoContract]
    public class Multitype<T0, T1, T2>
    {
        [ProtoMember(1)]
        public T0 t0;
        [ProtoMember(2)]
        public T1 t1;
        [ProtoMember(3)]
        public T2 t2;

        public Multitype() { }

        public Multitype(T0 t0, T1 t1, T2 t2 )
        {
            this.t0 = t0;
            this.t1 = t1;
            this.t2 = t2;
        }

        public override string ToString()
        {
            return "Multitype: " + t0 + " " + t1 + " " + t2;
        }
    }

    /// <summary>
    /// Adds a fourth value numbered 4.
    /// </summary>
    [ProtoContract]
    public class Multitype<T0, T1, T2, T3>
    {
        [ProtoMember(1)]
        public T0 t0;
        [ProtoMember(2)]
        public T1 t1;
        [ProtoMember(3)]
        public T2 t2;
        [ProtoMember(4)]
        public T3 t3;

        public Multitype() { }

        public Multitype(T0 t0, T1 t1, T2 t2, T3 t3)
        {
            this.t0 = t0;
            this.t1 = t1;
            this.t2 = t2;
            this.t3 = t3;
        }

        public override string ToString()
        {
            return "Multitype: " + t0 + " " + t1 + " " + t2 + " " + t3;
        }
    }

    /// <summary>
    /// Five-value variant; numbering continues to 5.
    /// </summary>
    [ProtoContract]
    public class Multitype<T0, T1, T2, T3, T4>
    {
        [ProtoMember(1)]
        public T0 t0;
        [ProtoMember(2)]
        public T1 t1;
        [ProtoMember(3)]
        public T2 t2;
        [ProtoMember(4)]
        public T3 t3;
        [ProtoMember(5)]
        public T4 t4;

        public Multitype() { }

        public Multitype(T0 t0, T1 t1, T2 t2, T3 t3, T4 t4)
        {
            this.t0 = t0;
            this.t1 = t1;
            this.t2 = t2;
            this.t3 = t3;
            this.t4 = t4;
        }

        public override string ToString()
        {
            return "Multitype: " + t0 + " " + t1 + " " + t2 + " " + t3 + " " + t4;
        }
    }
}
