using System;
using System.Linq;

namespace Skybound.Syntax.Css {
	/// <summary>
	/// Contains specific information about a CSS property.
	/// </summary>
	[Flags]
	public enum CssPropertyFlags {
		/// <summary>
		/// The value of this property is inherited from the parent element.
		/// </summary>
		Inherited = 0x01,
		/// <summary>
		/// The property can be animated using CSS transitions.
		/// </summary>
		Animatable = 0x02,
		/// <summary>
		/// Shorthand whose value sets four sides.
		/// </summary>
		FourSideShorthand = 0x04,
		/// <summary>
		/// Indicates that a property can be applied to multiple backgrounds.
		/// </summary>
		Layered = 0x08,
		/// <summary>
		/// Property is used inside a page context.
		/// </summary>
		PageContext = 0x10,
		/// <summary>
		/// Indicates that this property is a sub-property of a shorthand property, only.
		/// </summary>
		SubPropertyOnly = 0x20,
		/// <summary>
		/// Indicates that the property accepts color values.
		/// </summary>
		AcceptsColor = 0x40
	}
}
