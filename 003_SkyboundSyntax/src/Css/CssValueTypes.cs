namespace Skybound.Syntax.Css
{
	/// <summary>
	/// Represents a CSS value type. 
	/// </summary>
	/// <remarks>
	/// Source of type definitions: http://www.w3.org/TR/css3-values/#value-defs.
	/// </remarks>
	[System.Flags]
	public enum CssValueTypes
	{
		/// <summary>
		/// No value type.
		/// </summary>
		None = 0,

		/// <summary>
		/// A CSS keyword.
		/// </summary>
		Keyword = 1,

		/// <summary>
		/// A CSS identifier.
		/// </summary>
		Identifier = 2,

		/// <summary>
		/// A CSS character string.
		/// </summary>
		String = 4,

		/// <summary>
		/// A CSS URL.
		/// </summary>
		Url = 8,

		/// <summary>
		/// A CSS font family value.
		/// </summary>
		FontFamily = 16,

		/// <summary>
		/// A CSS delimiter token (for example, /, or ,).
		/// </summary>
		Delimiter = 32,

		/// <summary>
		/// A ratio value.
		/// </summary>
		Ratio = 64,

		/// <summary>
		/// A number.
		/// </summary>
		Number = 0x100,

		/// <summary>
		/// A percentage value.
		/// </summary>
		Percentage = 0x200,

		/// <summary>
		/// A length value.
		/// </summary>
		Length = 0x400,

		/// <summary>
		/// An angle value.
		/// </summary>
		Angle = 0x800,

		/// <summary>
		/// A time value.
		/// </summary>
		Time = 0x1000,

		/// <summary>
		/// A frequency value.
		/// </summary>
		Frequency = 0x2000,

		/// <summary>
		/// A resolution value.
		/// </summary>
		Resolution = 0x4000,

		/// <summary>
		/// A fraction value.
		/// </summary>
		Fraction = 0x08000,

		/// <summary>
		/// A CSS color value.
		/// </summary>
		Color = 0x10000,

		/// <summary>
		/// A CSS <see cref="Image"/> (<see cref="string"/>).
		/// </summary>
		/// <remarks>
		/// Defined in http://www.w3.org/TR/css3-images/.
		/// </remarks>
		Image = 0x20000,

		/// <summary>
		/// A CSS <c>&lt;filter-function></c>.
		/// </summary>
		FilterFunction = 0x40000,

		/// <summary>
		/// A CSS <c>&lt;basic-shape></c>
		/// </summary>
		ShapeFunction = 0x80000,

		/// <summary>
		/// A CSS <c>&lt;timing-function></c>
		/// </summary>
		TimingFunction = 0x100000,

		/// <summary>
		/// A CSS <c>&lt;transform-function></c>
		/// </summary>
		TransformFunction = 0x200000,

		/// <summary>
		/// One or more '[' CSS <c>&lt;custom-ident></c> ']' sequences.
		/// </summary>
		LineNames = 0x400000,

		/// <summary>
		/// An unknown or unspecified type.
		/// </summary>
		Unknown = 0x800000,
	}
}
