using System;

namespace Skybound.Syntax.Css {
	/// <summary>
	/// Provides granular definitions for specific CSS selector syntax.
	/// </summary>
	[Flags]
	public enum CssSelectorValidationFlags {
		/// <summary>
		/// Indicates that a selector represents a plain selector.
		/// </summary>
		None = 0x00,
		/// <summary>
		/// Indicates that a selector begins with the ampersand relative scoping indicator.
		/// </summary>
		RelativeScope = 0x01,
		/// <summary>
		/// Indicates that a parent reference dereference anywhere in the more specified selector rule.
		/// </summary>
		AllowParentReferences = 0x02,
		/// <summary>
		/// Indicates that a placeholder dereference anywhere in the more specified selector rule.
		/// </summary>
		AllowPlaceHolders = 0x04,
		/// <summary>
		/// Indicates that advanced selectors are allowed, including those that have the same effect as a multi-selector rule but in a singular selector rule.
		/// </summary>
		AllowCombinatorsAnywhere = 0x08
	}
}
