using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace Skybound
{
	/// <summary>Specifies a set of brush properties, such as a solid color, a gradient, or a bitmap pattern.</summary>
	/// <remarks>This class is immutable.</remarks>
	public struct Brush : IEquatable<Brush>, IDrawingSource
	{
		/// <summary>
		/// For a solid brush this is the fill colour; for a gradient it mirrors the colour of the
		/// first stop; for a dynamic brush it is unused.
		/// </summary>
		private ColorD _FirstColor;
		/// <summary>
		/// When this is set the brush is dynamic, and every query forwards to the brush this
		/// function returns.
		/// </summary>
		private Func<object, Brush> _BrushFunc;
		/// <summary>
		/// Holds GradientData for a gradient, the user data passed to the function for a dynamic
		/// brush, or null for a solid colour.
		/// </summary>
		private object _DataObject;

		#region Construction
		private Brush(ColorD firstColor) // solid color
		{
			_FirstColor = firstColor;
			_DataObject = null;
			_BrushFunc = null;
		}
		private Brush(ColorD firstColor, ColorStop[] colorStops, double angle)
		{
			_FirstColor = firstColor;
			var gdata = new GradientData();
			gdata.ColorStops = colorStops;
			// Every gradient is stored as an end point in the unit square rather than as an angle.
			gdata.SetAngle(angle);
			_DataObject = gdata;
			_BrushFunc = null;
		}

		/// <summary>Gets a new Brush of the specified color.</summary>
		/// <param name="argb32">The 32-bit color value packed with ARGB components.</param>
		public static Brush FromArgb32(int argb32) { return new Brush(ColorD.FromArgb32(argb32)); }
		/// <summary>Gets a new Brush of the specified color.</summary>
		/// <param name="color">The solid color that this Brush should be.</param>
		public static Brush FromColor(ColorD color) { return new Brush(color); }

		/// <summary>Gets a new Brush of the specified color.</summary>
		/// <param name="red">The closeness of the color red (in 256ths), where 0 is low and 256 is full.</param>
		/// <param name="green">The closeness of the color green (in 256ths), where 0 is low and 256 is full.</param>
		/// <param name="blue">The closeness of the color blue (in 256ths), where 0 is low and 256 is full.</param>
		public static Brush FromRgb(double red256, double green256, double blue256)
		{ return FromColor(ColorD.Rgb(red256, green256, blue256)); }
		/// <summary>Gets a new Brush of the specified color with the specified alpha (opacity).</summary>
		/// <param name="red">The closeness of the color red (in 256ths), where 0 is low and 256 is full.</param>
		/// <param name="green">The closeness of the color green (in 256ths), where 0 is low and 256 is full.</param>
		/// <param name="blue">The closeness of the color blue (in 256ths), where 0 is low and 256 is full.</param>
		/// <param name="alpha">The closeness of the alpha (in 256ths), where 0 fully transparent and 256 is fully opaque.</param>
		public static Brush FromRgb(double red256, double green256, double blue256, double alpha256)
		{ return FromColor(ColorD.Rgb(red256, green256, blue256, alpha256)); }

		/// <summary>Gets a new Brush of the specified color, given in the HSL color model.</summary>
		/// <param name="hue">The hue to use (in 256ths).</param>
		/// <param name="sat">The saturation to use (in 256ths).</param>
		/// <param name="lum">The lightness (luminance) to use (in 256ths), where 0 is black 256 is white.</param>
		public static Brush FromHsl(double hue256, double sat256, double lum256)
		{ return FromColor(ColorD.Hsl(hue256, sat256, lum256, 256)); }

		/// <summary>Gets a new Brush of the specified color, given in the HSL color model.</summary>
		/// <param name="hue">The hue to use (in 256ths).</param>
		/// <param name="sat">The saturation to use (in 256ths).</param>
		/// <param name="lum">The amount of lightness (luminance) to use (in 256ths), where 0 is black 256 is white.</param>
		/// <param name="alpha">The closeness of the alpha (in 256ths), where 0 fully transparent and 256 is fully opaque.</param>
		public static Brush FromHsl(double hue256, double sat256, double lum256, double alpha256)
		{ return FromColor(ColorD.Hsl(hue256, sat256, lum256, alpha256)); }

		/// <summary>Gets a new Brush having a specified gray value.</summary>
		/// <param name="gray256">The closeness to black and white (in 256ths) at which to set the grayscale appearance, where 0 is black 256 is white.</param>
		/// <remarks>This is a convenience method for <b>FromHsl(0, 0, gray)</b>.</remarks>
		public static Brush FromGray(double gray256)
		{ return FromHsl(0, 0, gray256, 256); }
		/// <summary>Gets a new Brush having a specified value and alpha (opacity).</summary>
		/// <param name="gray256">The closeness to black and white (in 256ths) at which to set the grayscale appearance, where 0 appears black and 256 appears white.</param>
		/// <param name="alpha256">The closeness of the alpha (in 256ths), where 0 fully transparent and 256 is fully opaque.</param>
		/// <remarks>This is a convenience method for <b>FromHsl(0, 0, gray, alpha)</b>.</remarks>
		public static Brush FromGray(double gray256, double alpha256)
		{ return FromHsl(0, 0, gray256, alpha256); }

		/// <summary>Gets a Brush which can dynamically change, such as a environment-dependent color like "text" or "button".</summary>
		public static Brush MakeDynamic(Func<object, Brush> getBrush, object userData)
		{
			return new Brush {
				_BrushFunc = getBrush,
				_DataObject = (getBrush == null) ? null : userData,
			};
		}
		private Brush CallBrushFunc()
		{
			// A non-dynamic brush resolves to itself, which lets callers resolve any brush without
			// checking first.
			if (_BrushFunc == null)
				return this;
			// The function may itself return a dynamic brush; only one level is resolved here.
			return _BrushFunc(_DataObject);
		}

		/// <summary>Gets a Brush whose 2-stop gradient is composed of the specified two colors in the same Brush.</summary>
		/// <param name="color1">The brush at offset 0.0 in the 2-stop gradient.</param>
		/// <param name="color2">The brush at offset 1.0 in the 2-stop gradient.</param>
		public static Brush MakeGradient(Brush color1, Brush color2)
		{
			if (color1.IsDynamic || color2.IsDynamic)
				return MakeDynamic(t => MakeGradient(((Tuple<Brush, Brush>)t).Item1.CallBrushFunc(), ((Tuple<Brush, Brush>)t).Item2.CallBrushFunc()), Tuple.Create(color1, color2));

			// Create 2-stop gradient.
			ColorStop[] colorStops = new ColorStop[] { new ColorStop {
				// Only the first colour of each input brush is used, so a gradient passed in
				// contributes just its first stop.
				Offset = 0,
				Color = color1._FirstColor,
			}, new ColorStop {
				Offset = 1,
				Color = color2._FirstColor,
			}};
			// An angle of 270 puts the end point at the bottom centre, giving a top-to-bottom
			// gradient.
			return new Brush(color1._FirstColor, colorStops, 270);
		}
		/// <summary>Gets a Brush whose 3-stop gradient is composed of the specified three brushes in the same Brush.</summary>
		/// <param name="color1">The brush at offset 0.0 in the 3-stop gradient.</param>
		/// <param name="position2">The position along the length of the gradient (0 to 1) where color2 is located.</param>
		/// <param name="color2">The brush at position <paramref name="position2"/> in the 3-stop gradient.</param>
		/// <param name="color3">The brush at offset 1.0 in the 3-stop gradient.</param>
		public static Brush MakeGradient(Brush color1,
			double position2, Brush color2,
			Brush color3)
		{
			// Unlike the two-stop overload, dynamic inputs are not wrapped here; they are resolved
			// once to their current first colour. Stop offsets are used as given, with no range or
			// order check.
			color1 = FromColor(color1.FirstColor); color2 = FromColor(color2.FirstColor); color3 = FromColor(color3.FirstColor);
			ColorStop[] colorStops = new ColorStop[] { new ColorStop {
				Offset = 0,
				Color = color1._FirstColor,
			}, new ColorStop {
				Offset = position2,
				Color = color2._FirstColor,
			}, new ColorStop {
				Offset = 1,
				Color = color3._FirstColor,
			}};
			return new Brush(color1._FirstColor, colorStops, 270);
		}
		/// <summary>Gets a Brush whose 4-stop gradient is composed of the specified four brushes in the same Brush.</summary>
		/// <param name="color1">The brush at offset 0.0 in the 4-stop gradient.</param>
		/// <param name="position2">The position along the length of the gradient (0 to 1) where color2 is located.</param>
		/// <param name="color2">The brush at position <paramref name="position2"/> in the 4-stop gradient.</param>
		/// <param name="position3">The position along the length of the gradient (0 to 1) where color3 is located.</param>
		/// <param name="color3">The brush at position <paramref name="position3"/> in the 4-stop gradient.</param>
		/// <param name="color4">The brush at offset 1.0 in the 4-stop gradient.</param>
		public static Brush MakeGradient(Brush color1,
			double position2, Brush color2,
			double position3, Brush color3,
			Brush color4)
		{
			color1 = FromColor(color1.FirstColor); color2 = FromColor(color2.FirstColor); color3 = FromColor(color3.FirstColor); color4 = FromColor(color4.FirstColor);
			ColorStop[] colorStops = new ColorStop[] { new ColorStop {
				Offset = 0,
				Color = color1._FirstColor,
			}, new ColorStop {
				Offset = position2,
				Color = color2._FirstColor,
			}, new ColorStop {
				Offset = position3,
				Color = color3._FirstColor,
			}, new ColorStop {
				Offset = 1,
				Color = color4._FirstColor,
			}};
			return new Brush(color1._FirstColor, colorStops, 270);
		}
		/// <summary>Gets a Brush whose 5-stop gradient is composed of the specified five brushes in the same Brush.</summary>
		/// <param name="color1">The brush at offset 0.0 in the 5-stop gradient.</param>
		/// <param name="position2">The position along the length of the gradient (0 to 1) where color2 is located.</param>
		/// <param name="color2">The brush at position <paramref name="position2"/> in the 5-stop gradient.</param>
		/// <param name="position3">The position along the length of the gradient (0 to 1) where color3 is located.</param>
		/// <param name="color3">The brush at position <paramref name="position3"/> in the 5-stop gradient.</param>
		/// <param name="position4">The position along the length of the gradient (0 to 1) where color4 is located.</param>
		/// <param name="color4">The brush at position <paramref name="position4"/> in the 5-stop gradient.</param>
		/// <param name="color5">The brush at offset 1.0 in the 5-stop gradient.</param>
		public static Brush MakeGradient(Brush color1,
			double position2, Brush color2,
			double position3, Brush color3,
			double position4, Brush color4,
			Brush color5)
		{
			color1 = FromColor(color1.FirstColor); color2 = FromColor(color2.FirstColor); color3 = FromColor(color3.FirstColor); color4 = FromColor(color4.FirstColor); color5 = FromColor(color5.FirstColor);
			ColorStop[] colorStops = new ColorStop[] { new ColorStop {
				Offset = 0,
				Color = color1._FirstColor,
			}, new ColorStop {
				Offset = position2,
				Color = color2._FirstColor,
			}, new ColorStop {
				Offset = position3,
				Color = color3._FirstColor,
			}, new ColorStop {
				Offset = position4,
				Color = color4._FirstColor,
			}, new ColorStop {
				Offset = 1,
				Color = color5._FirstColor,
			}};
			return new Brush(color1._FirstColor, colorStops, 270);
		}
		/// <summary>Gets a Brush whose 6-stop gradient is composed of the specified six brushes in the same Brush</summary>
		/// <param name="color1">The brush at offset 0.0 in the 6-stop gradient.</param>
		/// <param name="position2">The position along the length of the gradient (0 to 1) where color2 is located.</param>
		/// <param name="color2">The brush at position <paramref name="position2"/> in the 6-stop gradient.</param>
		/// <param name="position3">The position along the length of the gradient (0 to 1) where color3 is located.</param>
		/// <param name="color3">The brush at position <paramref name="position3"/> in the 6-stop gradient.</param>
		/// <param name="position4">The position along the length of the gradient (0 to 1) where color4 is located.</param>
		/// <param name="color4">The brush at position <paramref name="position4"/> in the 6-stop gradient.</param>
		/// <param name="position5">The position along the length of the gradient (0 to 1) where color5 is located.</param>
		/// <param name="color5">The brush at position <paramref name="position5"/> in the 6-stop gradient.</param>
		/// <param name="color6">The brush at offset 1.0 in the 6-stop gradient.</param>
		public static Brush MakeGradient(Brush color1,
			double position2, Brush color2,
			double position3, Brush color3,
			double position4, Brush color4,
			double position5, Brush color5,
			Brush color6)
		{
			color1 = FromColor(color1.FirstColor); color2 = FromColor(color2.FirstColor); color3 = FromColor(color3.FirstColor); color4 = FromColor(color4.FirstColor); color5 = FromColor(color5.FirstColor); color6 = FromColor(color6.FirstColor);
			ColorStop[] colorStops = new ColorStop[] { new ColorStop {
				Offset = 0,
				Color = color1._FirstColor,
			}, new ColorStop {
				Offset = position2,
				Color = color2._FirstColor,
			}, new ColorStop {
				Offset = position3,
				Color = color3._FirstColor,
			}, new ColorStop {
				Offset = position4,
				Color = color4._FirstColor,
			}, new ColorStop {
				Offset = position5,
				Color = color5._FirstColor,
			}, new ColorStop {
				Offset = 1,
				Color = color6._FirstColor,
			}};
			return new Brush(color1._FirstColor, colorStops, 270);
		}
		#endregion Construction
		#region Constants

		/// <summary>Gets a black brush.</summary>
		public static Brush Black { get { return _Black; } }
		/// <summary>Gets a white brush.</summary>
		public static Brush White { get { return _White; } }
		/// <summary>Gets a red brush.</summary>
		public static Brush Red { get { return FromRgb(256, 0, 0); } }
		/// <summary>Gets a green brush.</summary>
		public static Brush Green { get { return FromRgb(0, 256, 0); } }
		/// <summary>Gets a blue brush.</summary>
		public static Brush Blue { get { return FromRgb(0, 0, 256); } }
		/// <summary>Gets a yellow brush.</summary>
		public static Brush Yellow { get { return FromRgb(256, 256, 0); } }
		/// <summary>Gets a cyan brush.</summary>
		public static Brush Cyan { get { return FromRgb(0, 256, 256); } }
		/// <summary>Gets a purple brush.</summary>
		public static Brush Purple { get { return FromRgb(256, 0, 256); } }

		/// <summary>Gets a brush which is 50% responsible for the red appearance.</summary>
		public static Brush DarkRed { get { return FromRgb(128, 0, 0); } }
		/// <summary>Gets a brush which is 50% responsible for the green appearance.</summary>
		public static Brush DarkGreen { get { return FromRgb(0, 128, 0); } }
		/// <summary>Gets a brush which is 50% responsible for the blue appearance.</summary>
		public static Brush DarkBlue { get { return FromRgb(0, 0, 128); } }
		/// <summary>Gets a brush which is 50% responsible for a brown appearance (combination of red and green).</summary>
		public static Brush Brown { get { return FromRgb(128, 128, 0); } }
		/// <summary>Gets a brush which is 50% responsible for a dark cyan appearance (green and blue).</summary>
		public static Brush DarkCyan { get { return FromRgb(0, 128, 128); } }
		/// <summary>Gets a brush which is 50% responsible for a dark gray appearance (red, green, and blue).</summary>
		public static Brush DarkGray { get { return FromRgb(128, 128, 128); } }
		/// <summary>Gets a brush which is 75% responsible for a gray appearance (red, green, or blue).</summary>
		public static Brush Silver { get { return FromRgb(192, 192, 192); } }
		/// <summary>Gets a brush which is 87.5% responsible for a gray appearance (red, green, or blue).</summary>
		public static Brush LightSilver { get { return FromRgb(224, 224, 224); } }
		#endregion Constants
		#region Appearance
		/// <summary>Reports whether the current instance is equal to the supplied instance.</summary>
		/// <param name="other">brush to compare with the current instance</param>
		/// <returns>true if the objects are equal, else false</returns>
		public bool Equals(Brush other)
		{
			// A dynamic brush is compared through the brush it currently resolves to, so equality
			// can change over time.
			if (this.IsDynamic || other.IsDynamic)
				return this.CallBrushFunc().Equals(other.CallBrushFunc());

			if (_FirstColor != other._FirstColor)
				return false;

			// Gradient data is compared stop by stop through GradientData.Equals.
			return (_DataObject == null ? other._DataObject == null : other._DataObject is GradientData && (_DataObject as GradientData).Equals(other._DataObject as GradientData));
		}
		/// <summary>Reports whether the current instance is equal to the supplied instance.</summary>
		/// <param name="obj">object to compare with the current instance</param>
		/// <returns>true if the the object is a Brush and the objects are equal, else false</returns>
		public override bool Equals(object obj)
		{
			if (!(obj is Brush)) return false;
			return Equals((Brush)obj);
		}
		/// <summary>The hash code for the current instance.</summary>
		/// <remarks>A gradient hashes by its first colour, as equal gradients may hold separate gradient data.</remarks>
		public override int GetHashCode() { return _DataObject is GradientData ? _FirstColor.GetHashCode() : base.GetHashCode(); }
		/// <summary>Reports whether two instances are equal.</summary>
		public static bool operator ==(Brush a, Brush b) { return a.Equals(b); }
		/// <summary>Reports whether two instances are not equal.</summary>
		public static bool operator !=(Brush a, Brush b) { return !a.Equals(b); }

		/// <summary>Gets a view of this color without any transparency.</summary>
		/// <returns>The solid color view of this color.</returns>
		public ColorD OpaqueColor
		{
			get
			{
				if (this.IsDynamic)
					return CallBrushFunc().OpaqueColor;

				// Assigning the field changes only this copy of the struct, because the getter
				// works on a copy; the stored brush is not altered for the caller.
				_FirstColor = _FirstColor.MakeRgb();
				// The colour is rebuilt from RGB alone, so the alpha from the brush is discarded.
				return ColorD.Rgb(_FirstColor.Red, _FirstColor.Green, _FirstColor.Blue);
			}
		}

		/// <summary>Gets the solid color represented by this brush.</summary>
		public ColorD SolidColor
		{
			get
			{
				if (this.IsDynamic)
					return CallBrushFunc().SolidColor;
				// For a gradient this returns the first colour, not an error.
				return _FirstColor;
			}
		}

		/// <summary>Gets the first color represented by this brush.</summary>
		/// <remarks>If this brush is a gradient, this returns the first color in the gradient.</remarks>
		public ColorD FirstColor
		{
			get
			{
				if (this.IsDynamic)
					return CallBrushFunc().FirstColor;
				return _FirstColor;
			}
		}
		/// <summary>Gets the last color represented by this brush.</summary>
		/// <remarks>If this brush is a gradient, this returns the last color in the gradient.
		/// If this is not a gradient, calling this is the same as calling <see cref="FirstColor"/></remarks>
		public ColorD LastColor
		{
			get
			{
				if (this.IsDynamic)
					return CallBrushFunc().LastColor;

				if (!IsGradient)
					return _FirstColor;
				var gdata = _DataObject as GradientData;
				// Relies on a gradient always having at least one stop.
				return gdata.ColorStops[gdata.ColorStops.Length - 1].Color;
			}
		}

		/// <summary>Gets an enumerator of each value in the current instance of this gradient.</summary>
		/// <returns>The enumerator of color stops.</returns>
		public IEnumerable<ColorD> EnumerateColors()
		{
			if (this.IsDynamic)
			{
				foreach (var color in this.CallBrushFunc().EnumerateColors())
					yield return color;
			}
			else if (this.IsGradient)
			{
				var gdata = _DataObject as GradientData;
				foreach (var stop in gdata.ColorStops)
					yield return stop.Color;
			}
			else
				yield return _FirstColor;
		}

		/// <summary>Gets an enumerator of each stop in the current instance of this gradient.</summary>
		/// <returns>The enumerator of color stops.</returns>
		public IEnumerable<ColorStop> EnumerateColorStops()
		{
			if (this.IsDynamic)
				return this.CallBrushFunc().EnumerateColorStops();

			if (IsGradient)
				return (_DataObject as GradientData).ColorStops;
			// A solid brush is presented as a single stop at offset 0.
			return new ColorStop[] { new ColorStop(0, FirstColor) };
		}

		/// <summary>Gets the point, relative to the unit square, at which the gradient ends.</summary>
		/// <returns>The end point of the gradient, or an empty point if this is not a gradient.</returns>
		public PointD GradientEndPoint
		{
			get
			{
				if (this.IsDynamic)
					return CallBrushFunc().GradientEndPoint;
				if (!IsGradient)
					return PointD.Empty;
				return (_DataObject as GradientData).EndPoint;
			}
		}

		/// <summary>Gets a color which is the average of all of the current instances gradient stops.</summary>
		/// <returns>The average color.</returns>
		public ColorD AverageColor
		{
			get
			{
				if (this.IsDynamic)
					return CallBrushFunc().AverageColor;

				if (IsSolidColor)
					return SolidColor;

				// Starts from an empty colour in the RGB model; every stop is converted to RGB,
				// scaled by 1 over the stop count and summed. With two stops of red 256 and 0, the
				// result has red 128.
				var retVal = ColorD.Empty.MakeColorModel(ColorModel.Rgb);
				foreach (var stop in (_DataObject as GradientData).ColorStops)
				{
					var thisColor = stop.Color;
					var colorBit = thisColor.MakeRgb();
					// Dividing each stop before adding keeps the partial sums small, instead of
					// dividing the total at the end.
					colorBit.Divide((_DataObject as GradientData).ColorStops.Length);
					retVal.Add(colorBit);
				}
				return retVal;
			}
		}

		/// <summary>Blends the current instance with the supplied color by the specified percentage.</summary>
		/// <param name="blend">The color to blend with.</param>
		/// <param name="ratio">The amount of feedback from 0 to 1 where 0 is none from the supplied color and 1 is full feedback from the supplied color.</param>
		/// <returns>The blended brush.</returns>
		public Brush Blend(ColorD blend, float ratio)
		{
			if (this.IsDynamic)
			{
				var value = this.CallBrushFunc();
				return value.Blend(blend, ratio);
			}

			if (IsSolidColor)
				return new Brush(Blend(SolidColor, blend.MakeColorModel(SolidColor.ColorModel), ratio));

			// The stops are cloned because ColorStop is copied by value into the clone, so the
			// source brush's array is left alone.
			var colorStops = (_DataObject as GradientData).ColorStops.Clone() as ColorStop[];
			for (int i = 0; i < colorStops.Length; i++)
			{
				var currentColor = colorStops[i].Color;
				colorStops[i].Color = Blend(currentColor, blend, ratio);
			}
			var gdata = new GradientData {
				ColorStops = colorStops,
				EndPoint = (_DataObject as GradientData).EndPoint,
			};
			// The first colour is blended separately so it stays in step with the first stop.
			return new Brush { _FirstColor = Blend(_FirstColor, blend, ratio), _DataObject = gdata };
		}

		private static ColorD Blend(ColorD a, ColorD b, float ratio)
		{
			// A ratio of 0 returns the input untouched, which avoids a round trip through RGB and
			// back.
			if (ratio == 0)
				return a;

			var prevColorModel = a.ColorModel;
			a = a.MakeRgb();
			b = b.MakeRgb();
			// When both alphas match, that alpha is put back after mixing, so rounding from the
			// weighted sum cannot drift it.
			var isAlphaEqual = (a.Alpha == b.Alpha);
			double preservedAlpha = 0;
			if (isAlphaEqual)
				preservedAlpha = a.Alpha;

			// Linear mix: with a ratio of 0.25, a red of 200 and 40 gives 200 × 0.75 + 40 × 0.25 =
			// 160.
			a.Multiply(1 - ratio);
			b.Multiply(ratio);
			a.Add(b);

			if (isAlphaEqual)
				a.SetAlpha(preservedAlpha);
			// The result is returned in the colour model the input had, not in RGB.
			return a.MakeColorModel(prevColorModel);
		}

		/// <summary>Reports whether the current instance is a solid color.</summary>
		/// <returns>True if the current instance is a solid color; otherwise, false.</returns>
		public bool IsSolidColor
		{
			get
			{
				if (this.IsDynamic)
					return this.CallBrushFunc().IsSolidColor;
				return _DataObject == null && _BrushFunc == null;
			}
		}

		/// <summary>Reports whether the current instance is a solid color which is opaque.</summary>
		/// <returns>True if the current instance is an opaque solid color; otherwise, false.</returns>
		public bool IsSolidColorOpaque
		{
			get
			{
				if (this.IsDynamic)
					return this.CallBrushFunc().IsSolidColorOpaque;
				// Alpha runs from 0 to 256, so only full alpha counts as opaque.
				return _DataObject == null && _FirstColor.Alpha >= 256;
			}
		}

		/// <summary>Reports whether the current instance is a gradients color which is opaque.</summary>
		/// <returns>True if the current instance is an opaque gradient; otherwise, false.</returns>
		public bool IsOpaque
		{
			get
			{
				if (this.IsDynamic)
					return this.CallBrushFunc().IsOpaque;

				if (_DataObject is GradientData)
				{
					// A gradient is opaque only if every stop has full alpha.
					foreach (var stop in (_DataObject as GradientData).ColorStops)
					{
						var thisColor = stop.Color;
						if (thisColor.Alpha < 256)
							return false;
					}
					return true;
				}
				if (IsSolidColorOpaque) return true;
				return false;
			}
		}

		/// <summary>Returns a copy of the current instance with its color channel values adjusted.</summary>
		/// <param name="hueAdjustment">Overrides the Hue channel value.</param>
		/// <param name="saturationAdjustment">Overrides the Saturation channel value.</param>
		/// <param name="luminanceAdjustment">Overrides the Luminance channel value.</param>
		/// <param name="alphaAdjustment">Overrides the Alpha channel value.</param>
		/// <returns>The current instance with all its color channel values adjusted individually.</returns>
		public Brush AdjustHsl(Func<double, double> hueAdjustment, Func<double, double> saturationAdjustment, Func<double, double> luminanceAdjustment, Func<double, double> alphaAdjustment)
		{
			// The four adjustments are applied in this order, each one to the colour the previous
			// one produced.
			return AdjustComponents(new BrushComponent[] { BrushComponent.Hue, BrushComponent.Saturation, BrushComponent.Luminance, BrushComponent.Alpha },
				new Func<double, double>[] { hueAdjustment, saturationAdjustment, luminanceAdjustment, alphaAdjustment });
		}

		/// <summary>Returns a copy of the current instance with its hue set to a specified value; the other brush values remain unchanged.</summary>
		/// <param name="hue256">The closeness of the hue (in 256ths) amount to set in the new color instance.</param>
		/// <returns>The current instance with the hue set to a specified value; the other brush values remain unchanged.</returns>
		public Brush SetHue(double hue256)
		{
			return this.SetComponent(BrushComponent.Hue, hue256);
		}
		/// <summary>Returns a copy of the current instance with its hue adjusted with the specified function.</summary>
		/// <param name="hueAdjustment256">A function which is given the 256ths closeness of the current hue color value. The function returns the 256ths closeness of the new hue amount to set in the new color instance.</param>
		/// <returns>The current instance with its hue adjusted with the specified function.</returns>
		public Brush AdjustHue(Func<double, double> hueAdjustment256)
		{
			if (hueAdjustment256 == null) return this;
			return this.AdjustComponent(BrushComponent.Hue, hueAdjustment256);
		}

		/// <summary>Returns a copy of the current instance with its saturation set to a specified value; the other brush values remain unchanged.</summary>
		/// <param name="saturation">The closeness of the saturation (in 256ths) amount to set in the new color instance.</param>
		/// <returns>The current instance with the saturation set to a specified value; the other brush values remain unchanged.</returns>
		public Brush SetSaturation(double saturation256)
		{
			return SetComponent(BrushComponent.Saturation, saturation256);
		}
		/// <summary>Returns a copy of the current instance with its saturation adjusted with the specified function.</summary>
		/// <param name="saturationAdjustment256">A function which is given the 256ths closeness of the current saturation color value. The function returns the 256ths closeness of the new saturation amount to set in the new color instance.</param>
		/// <returns>The current instance with its saturation adjusted with the specified function.</returns>
		public Brush AdjustSaturation(Func<double, double> saturationAdjustment256)
		{
			if (saturationAdjustment256 == null) return this;
			return this.AdjustComponent(BrushComponent.Saturation, saturationAdjustment256);
		}

		/// <summary>Returns a copy of the current instance with its luminance set to a specified value; the other brush values remain unchanged.</summary>
		/// <param name="luminance">The closeness of the luminance (in 256ths, where 0.5 being the "normal" luminance) amount to set in the new brush instance.</param>
		/// <returns>The current instance with the luminance set to a specified value; the other brush values remain unchanged.</returns>
		public Brush SetLuminance(double luminance256)
		{
			return SetComponent(BrushComponent.Luminance, luminance256);
		}
		/// <summary>Returns a copy of the current instance with its luminance adjusted with the specified function.</summary>
		/// <param name="luminanceAdjustment256">A function which is given the 256ths closeness of the current luminance brush value. The function returns the 256ths closeness of the new luminance amount to set in the new brush instance.</param>
		/// <returns>The current instance with its luminance adjusted with the specified function.</returns>
		public Brush AdjustLuminance(Func<double, double> luminanceAdjustment256)
		{
			if (luminanceAdjustment256 == null) return this;
			return this.AdjustComponent(BrushComponent.Luminance, luminanceAdjustment256);
		}
		/// <summary>Returns a copy of the current instance with its luminance increased by the specified amount.</summary>
		/// <param name="luminance">The closeness to increase the luminance (in 256ths).</param>
		/// <returns>The current instance with its luminance increased by the specified amount.</returns>
		public Brush AdjustLuminance(double luminance256)
		{
			// A zero delta returns the same brush, which for a dynamic brush keeps it dynamic
			// instead of resolving it.
			if (luminance256 == 0) return this;
			return this.AdjustComponent(BrushComponent.Luminance, lum => lum + luminance256);
		}

		/// <summary>Returns a copy of the current instance with its saturation increased by the specified amount.</summary>
		/// <param name="saturation">The closeness to increase the saturation (in 256ths).</param>
		/// <returns>The current instance with its saturation increased by the specified amount.</returns>
		public Brush AdjustSaturation(double saturation256)
		{
			if (saturation256 == 0) return this;
			return this.AdjustComponent(BrushComponent.Saturation, sat => sat + saturation256);
		}

		/// <summary>Returns a copy of the current instance with its hue increased by the specified amount.</summary>
		/// <param name="hue">The closeness to increase the hue (in 256ths).</param>
		/// <returns>The current instance with its hue increased by the specified amount.</returns>
		public Brush AdjustHue(double hue256)
		{
			if (hue256 == 0) return this;
			return this.AdjustComponent(BrushComponent.Hue, hue => hue + hue256);
		}

		/// <summary>Returns a copy of the current instance with its alpha increased by the specified amount.</summary>
		/// <param name="alpha">The closeness to increase the alpha (in 256ths where 0 is transparent and 256 is opaque).</param>
		/// <returns>The current instance with its alpha increased by the specified amount.</returns>
		public Brush AdjustAlpha(double alpha256)
		{
			if (alpha256 == 0) return this;
			return this.AdjustComponent(BrushComponent.Alpha, alpha => alpha + alpha256);
		}

		/// <summary>Returns a copy of the current instance with its alpha set to a specified value; the other brush values remain unchanged.</summary>
		/// <param name="alpha">The closeness of the alpha (in 256ths, where 0 is transparent and 256 is opaque) amount to set in the new brush instance.</param>
		/// <returns>The current instance with the alpha set to a specified value; the other brush values remain unchanged.</returns>
		public Brush SetAlpha(double alpha256)
		{
			return SetComponent(BrushComponent.Alpha, alpha256);
		}
		/// <summary>Returns a copy of the current instance with its alpha adjusted with the specified function.</summary>
		/// <param name="alphaAdjustment256">A function which is given the 256ths closeness of the current alpha brush value. The function returns the 256ths closeness of the new alpha amount to set in the new brush instance.</param>
		/// <returns>The current instance with its alpha adjusted with the specified function.</returns>
		public Brush AdjustAlpha(Func<double, double> alphaAdjustment256)
		{
			if (alphaAdjustment256 == null) return this;
			return this.AdjustComponent(BrushComponent.Alpha, alphaAdjustment256);
		}

		/// <summary>Returns a copy of the current instance with its angle set to a specified value.</summary>
		/// <param name="degreesCounterClockwise">The counter-clockwise degrees rotation to use for the returned brush.</param>
		/// <returns>The current instance with its angle set to a specified value.</returns>
		public Brush SetAngle(double degreesCounterClockwise)
		{
			if (this.IsDynamic)
				return this.CallBrushFunc().SetAngle(degreesCounterClockwise);

			if (!IsGradient) return this;

			// The new gradient shares its stop array with this brush; only the end point is
			// recomputed.
			var c = new Brush {
				_FirstColor = this._FirstColor,
			};
			var gdata = new GradientData();
			gdata.ColorStops = (_DataObject as GradientData).ColorStops;
			gdata.SetAngle(degreesCounterClockwise);
			c._DataObject = gdata;
			return c;
		}

		/// <summary>Reports whether the current instance is a gradient.</summary>
		/// <returns>True if the current instance is a gradient; otherwise, false.</returns>
		public bool IsGradient { get { return _DataObject is GradientData; } }
		/// <summary>Reports whether the current instance is empty (has not been initialized).</summary>
		/// <returns>True if the current instance is empty; otherwise, false.</returns>
		/// <remarks>While the empty (default) brush is not considered transparent, it is treated specially to indicate an unset brush.</remarks>
		public bool IsEmpty {
			get {
				if (this.IsDynamic)
					return this.CallBrushFunc().IsEmpty;
				// Equals the default struct only when the colour is also empty; a brush whose
				// stops or function are set is never empty.
				return _FirstColor.IsEmpty && _DataObject == null;
			}
		}

		/// <summary>Reports whether the current instance is totally transparent.</summary>
		/// <returns>True if the current instance is totally transparent; otherwise, false.</returns>
		public bool IsTransparent {
			get {
				if (this.IsDynamic)
					return this.CallBrushFunc().IsTransparent;
				// Gradients are never reported as transparent, even when all their stops have zero
				// alpha.
				return _DataObject == null && _FirstColor.Alpha == 0;
			}
		}

		/// <summary>Reports whether the current instance is a dynamic brush.</summary>
		/// <returns>True if the current instance is a dynamic brush; otherwise, false.</returns>
		public bool IsDynamic { get { return _BrushFunc != null; } }

		/// <summary>Gets a brush which is an empty brush.</summary>
		/// <returns>The static empty brush: an uninitialized brush.</returns>
		public static Brush Empty { get { return _Empty; } }

		/// <summary>Gets a transparent brush.</summary>
		/// <returns>The static transparent brush.</returns>
		public static Brush Transparent { get { return _Transparent; } }
		#endregion Appearance
		#region Adjustments

		/// <summary>Inverts the color channels of the current instance and returns the result.</summary>
		/// <returns>The inverted current instance.</returns>
		public Brush Invert()
		{
			// Each channel is mirrored around 256, so 0 becomes 256 and 64 becomes 192. The colour
			// is left in the RGB model afterwards.
			var newVal = this.AdjustComponent(BrushComponent.Red, value => 256 - value);
			newVal = newVal.AdjustComponent(BrushComponent.Green, green => 256 - green);
			return newVal.AdjustComponent(BrushComponent.Blue, blue => 256 - blue);
		}

		/// <summary>Gets a copy of this gradient with the color stops reversed.</summary>
		/// <returns>The reversed gradient.</returns>
		/// <example>The 50% yellow appearance is a gradient of green, yellow and red. If you were to reverse that gradient, you would get red, yellow, and green.</example>
		public Brush ReverseGradient()
		{
			if (IsSolidColor)
				return this;
			// A dynamic brush that resolves to a gradient is reversed through that gradient.
			if (this.IsDynamic)
				return this.CallBrushFunc().ReverseGradient();
			var colorStops = (_DataObject as GradientData).ColorStops.Clone() as ColorStop[];
			for (int i = 0; i < colorStops.Length; i++)
			{
				// Offsets are mirrored before the array is reversed, so the stops stay in
				// ascending order: offsets 0, 0.3, 1 become 0, 0.7, 1.
				colorStops[i].Offset = 1 - colorStops[i].Offset;
			}
			Array.Reverse(colorStops);
			return new Brush {
				_FirstColor = colorStops[0].Color,
				_DataObject = new GradientData {
					ColorStops = colorStops,
					EndPoint = (_DataObject as GradientData).EndPoint,
				}
			};
		}

		/// <summary>Returns a copy of the current instance with a brush component value amount set to a specified value; all other brush values remain unchanged.</summary>
		/// <param name="component">The component identifying the color channel to change.</param>
		/// <param name="value">The closeness (in 256ths) amount to set in the new brush instance.</param>
		/// <returns>The current instance with the component set to a specified value; all other brush values remain unchanged.</returns>
		public Brush SetComponent(BrushComponent component, double value256)
		{
			return this.AdjustComponent(component, v => value256);
		}

		/// <summary>Returns a copy of the current instance with a color channel adjusted with the specified function.</summary>
		/// <param name="component">The component identifying the color channel to change.</param>
		/// <param name="valueAdjustment256">A function which is given the 256ths closeness of the current specified channel value. The function returns the 256ths closeness of the new channel amount to set in the new color instance.</param>
		/// <returns>The current instance with its channel adjusted with the specified function.</returns>
		public Brush AdjustComponent(BrushComponent component, Func<double, double> valueAdjustment256)
		{
			if (this.IsDynamic)
				return this.CallBrushFunc().AdjustComponent(component, valueAdjustment256);

			// A new brush starts with no data and no function, so a solid input stays solid.
			var newVal = new Brush();
			AdjustComponent(component, valueAdjustment256, this._FirstColor, out newVal._FirstColor);
			if (this.IsGradient)
			{
				var gdata = new GradientData();
				var oldData = _DataObject as GradientData;
				gdata.EndPoint = oldData.EndPoint;
				gdata.ColorStops = new ColorStop[oldData.ColorStops.Length];
				for (int i = 0; i < oldData.ColorStops.Length; i++)
				{
					// Offsets are copied unchanged; only the colours pass through the adjustment.
					gdata.ColorStops[i].Offset = oldData.ColorStops[i].Offset;
					AdjustComponent(component, valueAdjustment256, oldData.ColorStops[i].Color, out gdata.ColorStops[i].Color);
				}
				newVal._DataObject= gdata;
			}
			return newVal;
		}
		private Brush AdjustComponents(BrushComponent[] components, Func<double, double>[] valueAdjustments256)
		{
			if (this.IsDynamic)
				return this.CallBrushFunc().AdjustComponents(components, valueAdjustments256);

			var newVal = new Brush();
			for (int i = 0; i < components.Length; i++)
			{
				// The first pass reads the original first colour; each later pass reads the
				// colour the previous pass produced.
				AdjustComponent(components[i], valueAdjustments256[i], i == 0 ? this._FirstColor : newVal._FirstColor, out newVal._FirstColor);
			}
			if (this.IsGradient)
			{
				var gdata = new GradientData();
				var oldData = _DataObject as GradientData;
				gdata.EndPoint = oldData.EndPoint;
				gdata.ColorStops = new ColorStop[(_DataObject as GradientData).ColorStops.Length];
				for (int i = 0; i < oldData.ColorStops.Length; i++)
				{
					for (int j = 0; j < components.Length; j++)
					{
						// Each component pass after the first starts from the stop colour the
						// previous pass produced.
						gdata.ColorStops[i].Offset = oldData.ColorStops[i].Offset;
						AdjustComponent(components[j], valueAdjustments256[j], j == 0 ? oldData.ColorStops[i].Color : gdata.ColorStops[i].Color, out gdata.ColorStops[i].Color);
					}
				}
				newVal._DataObject = gdata;
			}
			return newVal;
		}

		private static void AdjustComponent(BrushComponent component, Func<double, double> valueAdjustment256, ColorD inputColor, out ColorD outputColor)
		{
			// A null adjustment leaves the colour unchanged, including its colour model.
			if (valueAdjustment256 == null) { outputColor = inputColor; return; }

			if (component == BrushComponent.Alpha)
			{
				outputColor = inputColor;
				// Alpha is changed without converting the colour model, so an HSL colour stays
				// HSL.
				outputColor = outputColor.MakeTransparent(valueAdjustment256(inputColor.Alpha));
				return;
			}
			else if (component == BrushComponent.Red || component == BrushComponent.Green || component == BrushComponent.Blue)
				inputColor = inputColor.MakeRgb();
			else
				inputColor = inputColor.MakeHsl(); // if we don't yet have the HSL color model...
			// The cast relies on BrushComponent values matching ColorChannel values one to one.
			var valueAdjustment = inputColor.GetComponent((ColorChannel)component);
			inputColor.SetComponent((ColorChannel)component, valueAdjustment256(valueAdjustment));
			outputColor = inputColor;
		}
		#endregion Adjustments

		private class GradientData
		{
			public ColorStop[] ColorStops;
			public PointD EndPoint;

			public bool Equals(GradientData other)
			{
				if (this.EndPoint != other.EndPoint)
					return false;

				// The same array instance means the stops are equal without comparing them element
				// by element.
				if (this.ColorStops != other.ColorStops)
				{
					if (this.ColorStops.Length != other.ColorStops.Length)
						return false;
					for (int i = 0; i < this.ColorStops.Length; i++)
					{
						if (!this.ColorStops[i].Equals(other.ColorStops[i]))
							return false;
					}
				}
				return true;
			}

			public void SetAngle(double angle)
			{
				// Exact matches for the four axis angles avoid tiny floating-point errors from the
				// trigonometry.
				if (angle == 270 || angle == -90)
				{
					this.EndPoint = new PointD(.5, 1);
				}
				else if (angle == 180 || angle == -180)
				{
					this.EndPoint = new PointD(0, .5);
				}
				else if (angle == 90 || angle == -270)
				{
					this.EndPoint = new PointD(.5, 0);
				}
				else if (angle == 0)
				{
					this.EndPoint = new PointD(1, .5);
				}
				else
				{
					PointD newEnd = default(PointD);

					// General case: the ray from the centre at this angle is followed until it
					// meets the edge of a unit square centred on the origin, and the point is then
					// shifted into 0 to 1 space.
					double rads = (angle / 180) * Math.PI;
					bool posAngle = angle > 0 && angle < 180;
					if (posAngle)
						newEnd.X = Math.Round(.5 * (Math.Cos(rads) / Math.Sin(rads)), 10);
					else
						newEnd.X = .5 * (Math.Cos(Math.PI - rads) / Math.Sin(Math.PI - rads));

					// When x lies within the square, the ray meets the top or bottom edge;
					// otherwise it meets a side edge and x is clamped to ±0.5.
					if (newEnd.X >= -.5 && newEnd.X <= .5)
						newEnd.Y = posAngle ? -.5 : .5;
					else
					{
						if (newEnd.X > 0)
							newEnd.Y = -.5 * Math.Tan(rads);
						else
							newEnd.Y = -.5 * Math.Tan(Math.PI - rads);

						if (newEnd.X < 0)
							newEnd.X = -.5;
						else
							newEnd.X = .5;

					}
					// Shifts the centred result into the unit square: 45 degrees gives (0.5, -0.5)
					// + (0.5, 0.5) = (1, 0).
					this.EndPoint = newEnd + new SizeD(.5, .5);
				}
			}
		}

		private static Brush _Black = Brush.FromRgb(0, 0, 0);
		private static Brush _White = Brush.FromRgb(256, 256, 256);
		private static Brush _Empty = default(Brush);
		private static Brush _Transparent = new Brush(ColorD.Transparent);

		#region Parsing

		/// <summary>
		/// A cache filled lazily by name lookups; it is a plain Dictionary with no locking.
		/// </summary>
		private static Dictionary<string, Brush> KnownBrushes = new Dictionary<string, Brush>();

		/// <summary>Parses a color from a string.</summary>
		/// <param name="str">The string to parse.</param>
		/// <param name="brush">The brush resulting from the invocation.</param>
		/// <returns>True if the string <paramref name="str"/> could be parsed.</returns>
		/// <remarks>Supports a hex value string (3, 4, 6, or 8 digits) led by a # symbol,
		/// or the name of one of the Brush's static brush properties.</remarks>
		public static bool TryParse(string str, out Brush brush)
		{
			if (String.IsNullOrEmpty(str)) { brush = Empty; return false; }

			// Lower-casing happens before the prefix checks, so hex digits and names are matched
			// without regard to case.
			str = str.ToLowerInvariant().Trim();
			if (str.StartsWith("#"))
			{
				// Short forms double each digit; the 3-digit form adds full alpha "ff". The digits
				// are read in the order red, green, blue, alpha.
				if (str.Length == 4) // 3-digit color
					str = new string(new char[] { str[1], str[1], str[2], str[2], str[3], str[3], 'f', 'f' });
				else if (str.Length == 5) // 4-digit solor
					str = new string(new char[] { str[1], str[1], str[2], str[2], str[3], str[3], str[4], str[4] });
				else if (str.Length == 7) // 6-digit color
					str = str.Substring(1) + "ff";
				else if (str.Length == 9) // 8-digit color
					str = str.Substring(1);
				// A hex string of any other length returns false, like an unknown name.
				if (str.Length != 8) { brush = Empty; return false; }

				var debugColorComponents = new int[4];
				for (int i = 0; i < 4; i++)
					if (!int.TryParse(str.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out debugColorComponents[i])) { brush = Empty; return false; }

				// Components run from 0 to 255 and are scaled to 256ths, so "ff" gives the 256
				// that counts as fully opaque in IsOpaque.
				brush = FromRgb(debugColorComponents[0] * 256.0 / 255, debugColorComponents[1] * 256.0 / 255, debugColorComponents[2] * 256.0 / 255, debugColorComponents[3] * 256.0 / 255);
			}
			else if (str.StartsWith("rgb("))
			{
				throw new NotImplementedException();
			}
			else return TryGetKnownBrush(str, out brush);
			return true;
		}

		private static bool TryGetKnownBrush(string name, out Brush brush)
		{
			name = name ?? "";
			name = name.ToLowerInvariant();
			if (!KnownBrushes.TryGetValue(name, out brush))
			{
				// Any public static property whose name matches, ignoring case, counts as a brush
				// name, such as "red" or "transparent".
				var translator = typeof(Brush).GetProperty(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
				if (translator == null) return false;
				// The check rejects properties whose type cannot hold a Brush, so non-Brush
				// statics are not returned as colours.
				if (!translator.PropertyType.IsAssignableFrom(typeof(Brush))) return false;
				// The value is read once and cached; properties that build a new brush on each
				// call are not called again for the same name.
				KnownBrushes[name] = brush = (Brush)translator.GetValue(null, null);
			}
			return true;
		}

		#endregion Parsing
	}

}
