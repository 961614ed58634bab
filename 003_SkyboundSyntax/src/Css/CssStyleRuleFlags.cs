/*
 * Bit flags for a style rule, where Clearfix is the only bit defined besides None.
 */
using System;

namespace Skybound.Syntax.Css {
	/// <exclude />
	[Flags]
	public enum CssStyleRuleFlags {
		None = 0,
		Clearfix = 0x01
	}
}
