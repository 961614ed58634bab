using System;
namespace Skybound
{
	/// <summary>
	/// Defines an offset and color to be used in linear and radial
	/// gradient brushes.
	/// </summary>
	[Serializable]
	public struct ColorStop : IEquatable<ColorStop>
	{
		/// <summary>
		/// Gets or sets the offset.
		/// </summary>
		/// <value>The offset.</value>
		public Double Offset;
		/// <summary>
		/// Gets or sets the color.
		/// </summary>
		/// <value>The color.</value>
		public ColorD Color;

		/// <summary>
		/// Initializes a new instance of the <see cref="ColorStop"/> struct.
		/// </summary>
		/// <param name="offset">The offset.</param>
		/// <param name="color">The color.</param>
		public ColorStop(Double offset, ColorD color)
		{
			this.Offset = offset;
			this.Color = color;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ColorStop"/> struct.
		/// </summary>
		/// <param name="offset">The offset.</param>
		/// <param name="red">The red component of the color.</param>
		/// <param name="green">The green component of the color.</param>
		/// <param name="blue">The blue component of the color.</param>
		public ColorStop(Double offset, Double red, Double green, Double blue)
			: this(offset, ColorD.Rgb(red, green, blue))
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ColorStop"/> struct.
		/// </summary>
		/// <param name="offset">The offset.</param>
		/// <param name="red">The red component of the color.</param>
		/// <param name="green">The green component of the color.</param>
		/// <param name="blue">The blue component of the color.</param>
		/// <param name="alpha">The alpha component of the color.</param>
		public ColorStop(Double offset, Double red, Double green, Double blue, Double alpha)
			: this(offset, ColorD.Rgb(red, green, blue, alpha))
		{
		}

		/// <summary>
		/// Determines whether the color stop is equal to this instance.
		/// </summary>
		/// <param name="other">The color stop to which to compare.</param>
		/// <returns>
		///   <c>true</c> if the color stop is equal; otherwise, <c>false</c>.
		/// </returns>
		public Boolean Equals(ColorStop other)
		{
			return (this.Offset == other.Offset) && (this.Color == other.Color);
		}
		/// <summary>
		/// Returns the hash code value for this instance.
		/// </summary>
		/// <returns>The hash code value.</returns>
		public override Int32 GetHashCode()
		{
			// XOR of both hashes; equal stops always produce equal hashes because Equals compares
			// both fields.
			return this.Offset.GetHashCode() ^ Color.GetHashCode();
		}

		/// <summary>
		/// Determines whether the specified <see cref="Object"/> is equal to this instance.
		/// </summary>
		/// <param name="obj">The <see cref="Object"/> to compare with this instance.</param>
		/// <returns>
		///   <c>true</c> if the specified <see cref="Object"/> is equal to this instance; otherwise, <c>false</c>.
		/// </returns>
		public override Boolean Equals(Object obj)
		{
			if (!(obj is ColorStop))
				return false;
			return this.Equals((ColorStop)obj);
		}

		/// <summary>
		/// Determines whether the specified values are the same.
		/// </summary>
		/// <param name="a">The first value.</param>
		/// <param name="b">The second value.</param>
		/// <returns>
		///   <c>true</c> if the specified values are the same; otherwise, <c>false</c>.
		/// </returns>
		public static Boolean operator ==(ColorStop a, ColorStop b)
		{
			return a.Equals(b);
		}
		
		/// <summary>
		/// Determines whether the specified values are not the same.
		/// </summary>
		/// <param name="a">The first value.</param>
		/// <param name="b">The second value.</param>
		/// <returns>
		///   <c>true</c> if the specified values are not the same; otherwise, <c>false</c>.
		/// </returns>
		public static Boolean operator !=(ColorStop a, ColorStop b)
		{
			return !a.Equals(b);
		}
	}
}
