using System;

namespace Skybound.Cairo
{
	/// <summary>
	/// Represents the extents of glyphs rendered from a font.
	/// </summary>
	[Serializable]
	public struct TextExtents : IEquatable<TextExtents>
	{
		/// <summary>
		/// Gets or sets the horizontal distance from the origin to viewable image of the <see cref="TextExtents"/> the leftmost part of the glyphs.
		/// </summary>
		public double XBearing
		{ get; set; }
		
		/// <summary>
		/// Gets or sets the vertical distance from the origin to viewable image of the <see cref="TextExtents"/> the topmost part of the glyphs.
		/// </summary>
		public double YBearing
		{ get; set; }
		
		/// <summary>
		/// Gets or sets the width of the <see cref="TextExtents"/>.
		/// </summary>
		public double Width
		{ get; set; }
		
		/// <summary>
		/// Gets or sets the height of the <see cref="TextExtents"/>.
		/// </summary>
		public double Height
		{ get; set; }
		
		/// <summary>
		/// Gets or sets the horizontal distance to advance after rendering the glyphs (to position the next glyph).
		/// </summary>
		public double XAdvance
		{ get; set; }
		
		/// <summary>
		/// Gets or sets the vertical distance to advance after rendering the glyphs (to position the next glyph).
		/// </summary>
		public double YAdvance
		{ get; set; }
		
		/// <summary>
		/// Gets the size of the <see cref="TextExtents"/>.
		/// </summary>
		public SizeD Size { get { return new SizeD(Width, Height); } }

		/// <summary>
		/// Returns a value indicating whether the current instance is equal to another instance of the same type.
		/// </summary>
		/// <param name="other">An object to compare with this instance.</param>
		/// <returns><c>true</c> if the current instance is equal to the other instance; otherwise, <c>false</c>.</returns>
		public bool Equals(TextExtents other)
		{
			// Exact double comparison, so NaN fields make two instances unequal, even to
			// themselves.
			return XBearing == other.XBearing && YBearing == other.YBearing && Width == other.Width && Height == other.Height && XAdvance == other.XAdvance && YAdvance == other.YAdvance;
		}
		
		/// <summary>
		/// Returns a value indicating whether this instance is equal to a specified object.
		/// </summary>
		/// <param name="obj">An object to compare with this instance.</param>
		/// <returns><c>true</c> if the current instance is equal to the specified object; otherwise, <c>false</c>.</returns>
		public override bool Equals(object obj)
		{
			return obj is TextExtents && Equals((TextExtents)obj);
		}
		
		/// <summary>
		/// Returns the hash code for this instance.
		/// </summary>
		/// <returns>A 32-bit signed integer that is the hash code for this instance.</returns>
		public override int GetHashCode()
		{
			// XOR of the field hashes: equal instances hash equally, but swapping two fields'
			// values gives the same hash.
			return XBearing.GetHashCode() ^ YBearing.GetHashCode() ^ Width.GetHashCode() ^ Height.GetHashCode() ^ XAdvance.GetHashCode() ^ YAdvance.GetHashCode();
		}
		
		/// <summary>
		/// Determines whether two specified instances of <see cref="TextExtents"/> are equal.
		/// </summary>
		/// <param name="a">The first object to compare.</param>
		/// <param name="b">The second object to compare.</param>
		/// <returns><c>true</c> if <paramref name="a"/> and <paramref name="b"/> are equal; otherwise, <c>false</c>.</returns>
		public static bool operator==(TextExtents a, TextExtents b)
		{
			return a.Equals(b);
		}
		
		/// <summary>
		/// Determines whether two specified instances of <see cref="TextExtents"/> are not equal.
		/// </summary>
		/// <param name="a">The first object to compare.</param>
		/// <param name="b">The second object to compare.</param>
		/// <returns><c>true</c> if <paramref name="a"/> and <paramref name="b"/> are not equal; otherwise, <c>false</c>.</returns>
		public static bool operator!=(TextExtents a, TextExtents b)
		{
			return !a.Equals(b);
		}
	}
}
