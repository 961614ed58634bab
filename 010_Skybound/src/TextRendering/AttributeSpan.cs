/*
 * A value type that pairs a run length with an attribute value. Two spans are equal only when both
 * the length and the value match under the default comparer for T.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Skybound.TextRendering
{
	[DebuggerDisplay("({Length}) {Value}")]
	public struct AttributeSpan<T> : System.IEquatable<AttributeSpan<T>>
	{
		int _Length;
		T _Value;

		public AttributeSpan(int length, T value)
		{
			_Length = length;
			_Value = value;
		}

		public int Length
		{
			get { return _Length; }
			set { _Length = value; }
		}

		public T Value
		{
			get { return _Value; }
			set { _Value = value; }
		}

		public bool Equals(AttributeSpan<T> other)
		{
			return this._Length == other._Length && EqualityComparer<T>.Default.Equals(this._Value, other._Value);
		}

		public override int GetHashCode()
		{
			// Combines the type's hash and the length hash with the value's hash shifted left by
			// three bits, so that length and value bits are less likely to cancel out.
			return typeof(AttributeSpan<T>).GetHashCode() ^
				Length.GetHashCode() ^ EqualityComparer<T>.Default.GetHashCode(Value) << 3;
		}

		public override bool Equals(object obj)
		{
			if (!(obj is AttributeSpan<T>))
				return false;

			return Equals((AttributeSpan<T>)obj);
		}

		public static bool operator ==(AttributeSpan<T> a, AttributeSpan<T> b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(AttributeSpan<T> a, AttributeSpan<T> b)
		{
			// Calls Equals on b instead of a, which gives the same result because the comparison
			// is symmetric.
			return !b.Equals(a);
		}
	}
}
