using System;

namespace Skybound.Syntax.Css {
	/// <exclude />
	[Flags]
	public enum CssValueFlags {
		/// <summary>
		/// Limits on accepted unit values; they may be combined.
		/// </summary>
		None = 0,
		/// <summary>
		/// Indicates that the unit value is an integer.
		/// </summary>
		Integer = 0x01,
		/// <summary>
		/// Indicates that the unit represents a value that is zero or greater.
		/// </summary>
		ZeroOrGreater = 0x02,
		/// <summary>
		/// Indicates that the unit represents a value that is one or greater.
		/// </summary>
		OneOrGreater = 0x04,

		/// <summary>
		/// Indicates that the unit represents a distance that are absolute (inch, cm, mm).
		/// </summary>
		AbsoluteDistanceUnit = 0x08
	}
}
