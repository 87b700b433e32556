using UnityEngine;
using System;
using ProtoBuf;

namespace Thea2.Common {
	/// <summary>
	/// Net color.
	/// </summary>
	[ProtoContract]
	public class NetColor : NetTypeAtomic  {

		/// <summary>
		/// R value
		/// </summary>
		[ProtoMember(1)]
		public float r = 0.0f;
		/// <summary>
		/// G value
		/// </summary>
		[ProtoMember(2)]
		public float g = 0.0f;
		/// <summary>
		/// B value
		/// </summary>
		[ProtoMember(3)]
		public float b = 0.0f;
		/// <summary>
		/// A value
		/// </summary>
		[ProtoMember(4)]
		public float a = 0.0f;

		/// <summary>
		/// Empty
		/// </summary>
		public NetColor()
		{

		}

		/// <summary>
		/// From color
		/// </summary>
		/// <param name="c">C.</param>
		public NetColor(Color c) {
			this.r = c.r;
			this.g = c.g;
			this.b = c.b;
			this.a = c.a;
		}

		/// <summary>
		/// Get color
		/// </summary>
		/// <returns>The color.</returns>
		public Color GetColor() {
			return new Color(this.r,this.g,this.b,this.a);
		}

		/// <summary>
		/// Repair From Delta
		/// </summary>
		/// <param name="type">Type.</param>
		public override void RepairFromDelta<T>(T type) {
			// A color is always sent whole, so repairing only resets the mode.
			Mode = Change.None;
		}

		/// <summary>
		/// Strip For Delta
		/// </summary>
		/// <param name="type">Type.</param>
		public override T StripForDelta<T>(T type) {
			NetColor n = type as NetColor;
			// A null previous state is never equal, so it is sent as a replacement.
			if(ValueEqual( n ) == false) {
				Mode = Change.Replace;
				return this as T;
			}
			return null;
		}

		/// <summary>
		/// Value Equal
		/// </summary>
		/// <param name="type">Type.</param>
		public override bool ValueEqual<T>(T type) {
			NetColor nc = type as NetColor;
			if(nc == null) {
				return false;
			}
			// Exact float comparison: a tiny rounding difference still counts as a change and is
			// sent.
			if(nc.r == this.r && nc.g == this.g && nc.b == this.b && nc.a == this.a) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Clone instance
		/// </summary>
		/// <returns>The clone.</returns>
		public override NetType Clone() {
			return new NetColor() {
				Mode = this.Mode,
				r = this.r,
				g = this.g,
				b = this.b,
				a = this.a
			};
		}

		/// <summary>
		/// Valid if instance has all required data
		/// </summary>
		public override bool IsValid() {
			return true;
		}

		/// <summary>
		/// Factory method
		/// </summary>
		public override void Factory() {

		}

		/// <summary>
		/// Is Null Or Empty
		/// </summary>
		/// <returns><c>true</c>, if null or empty was ised, <c>false</c> otherwise.</returns>
		public override bool IsNullOrEmpty() {
			// A color always counts as non-empty, even black with zero alpha.
			return false;
		}

		/// <summary>
		/// White color
		/// </summary>
		public static NetColor White = new NetColor(Color.white);
	}
}
