using System;

namespace Skybound.Syntax.Css {
	/// <summary>
	/// Provides extra information about a CSS declaration. Many of these flags are irrelevant to modern CSS code.
	/// </summary>
	[Flags]
	public enum CssDeclarationFlags {
		/// <summary>
		/// A simple, value-only declaration.
		/// </summary>
		None = 0,

		/// <summary>
		/// Denotes a !important property declaration.
		/// </summary>
		Important = 0x01,

		/// <summary>
		/// Denotes that a property declaration was prefixed with a star (*), which was used as a hack for IE6.
		/// </summary>
		PrefixStar = 0x02,
		/// <summary>
		/// Denotes that a property declaration was prefixed with a hash symbol (#), which was used as a hack for IE6.
		/// </summary>
		PrefixHash = 0x04,
		/// <summary>
		/// Denotes that a property declaration was prefixed with an equal symbol (=), which was used as a hack for IE6.
		/// </summary>
		PrefixEqual = 0x08,
		/// <summary>
		/// A mask for prefix flags.
		/// </summary>
		PrefixMask = 0x0E,

		/// <summary>
		/// Denotes that a property declaration was suffixed with a backslash (\) followed by the number 9, which was used as an IE6 and/or IE7 hack.
		/// </summary>
		SuffixBackslash9 = 0x10,
		/// <summary>
		/// Denotes that a property declaration was suffixed with a backslash (\) followed by the number 0, which was used as an IE6 and/or IE7 hack.
		/// </summary>
		SuffixBackslash0 = 0x20,
		/// <summary>
		/// A mask for suffix flags.
		/// </summary>
		SuffixMask = 0x30
	}
}
