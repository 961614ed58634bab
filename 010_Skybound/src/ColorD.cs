namespace Skybound
{
	using System;

	/// <summary>
	/// Defines color in either RGB, HSB or HSL format.
	/// </summary>
	[System.Diagnostics.DebuggerStepThrough]
	public struct ColorD :
		IEquatable<ColorD>,
		IDrawingSource
	{
		/// <summary>
		/// X, Y and Z hold the three channels of whichever model CM names, each scaled so that
		/// 0..256 maps to 0..Int32.MaxValue.
		/// </summary>
		private Int32 X;
		private Int32 Y;
		private Int32 Z;
		/// <summary>
		/// The low two bits of A_CM hold the color model (0 RGB, 1 HSL, 2 HSB, as the factory
		/// methods add them); the upper 30 bits hold alpha.
		/// </summary>
		private Int32 A_CM;

		/// <summary>
		/// Full alpha with the model bits cleared; adding 1 or 2 selects HSL or HSB without
		/// carrying into the alpha bits.
		/// </summary>
		private const Int32 AlphaMax01 = 0x7ffffffc;

		/// <summary>
		/// Represents a color that is null. On GPU side, the alpha value
		/// will be 0.0, i.e. entirely transparent.
		/// </summary>
		public static ColorD Empty
		{
			// All four fields are zero, so this is the same value as default(ColorD) and IsEmpty
			// is true for it.
			get { return ColorD.Rgb(0, 0, 0, 0); }
		}

		/// <summary>
		/// Represents a color that has RGB = [256, 256, 256].
		/// The alpha value is 0.0 so the color is transparent.
		/// </summary>
		public static ColorD Transparent
		{
			// Differs from Empty only in its channels, so the two compare unequal although both
			// are fully transparent.
			get { return ColorD.Rgb(256, 256, 256, 0); }
		}

		/// <summary>
		/// Represents a color that has the RGB value of [0,0,0]
		/// </summary>
		public static ColorD Black
		{
			get { return ColorD.Rgb(0, 0, 0); }
		}

		/// <summary>
		/// Represents a color that has the RGB value of [64,64,64]
		/// </summary>
		public static ColorD Gray25
		{
			get { return ColorD.Rgb(64, 64, 64); }
		}

		/// <summary>
		/// Represents a color that has the RGB value of [128,128,128]
		/// </summary>
		public static ColorD Gray50
		{
			get { return ColorD.Rgb(128, 128, 128); }
		}

		/// <summary>
		/// Represents a color that has the RGB value of [192,192,192]
		/// </summary>
		public static ColorD Gray75
		{
			get { return ColorD.Rgb(192, 192, 192); }
		}

		/// <summary>
		/// Represents a color that has the RGB value of [256,256,256]
		/// </summary>
		public static ColorD White
		{
			get { return ColorD.Rgb(256, 256, 256); }
		}

		/// <summary>
		/// Determines whether the specified <see cref="Object"/> equals the current <see cref="ColorD"/>.
		/// </summary>
		/// <param name="obj">The object to compare against.</param>
		/// <returns>true if the objects are equal; otherwise, false.</returns>
		public override bool Equals(object obj)
		{
			return obj is ColorD && this == (ColorD)obj;
		}

		/// <summary>
		/// Determines whether the specified <see cref="ColorD"/> equals the current <see cref="ColorD"/>.
		/// </summary>
		/// <param name="color">The color to compare against.</param>
		/// <returns>true if the objects are equal; otherwise, false.</returns>
		public bool Equals(ColorD color)
		{
			return this == color;
		}

		/// <summary>
		/// Returns the hash code for the current instance.
		/// </summary>
		/// <returns>A 32-bit signed integer hash code.</returns>
		public override int GetHashCode()
		{
			// XOR of the four fields; colors whose fields are permutations of each other share a
			// hash, which is allowed because equality still compares each field.
			return X.GetHashCode() ^ Y.GetHashCode() ^ 
				Z.GetHashCode() ^ A_CM.GetHashCode();
		}

		/// <summary>
		/// Determines whether two color values are the same.
		/// </summary>
		/// <param name="a">The first color to compare.</param>
		/// <param name="b">The second color to compare.</param>
		/// <returns>true if the color values are the same. otherwise, false.</returns>
		public static bool operator ==(ColorD a, ColorD b)
		{
			// Compares stored fields, not rendered colors: the same visible color held in RGB and
			// in HSB compares unequal.
			return
				a.X == b.X &&
				a.Y == b.Y &&
				a.Z == b.Z &&
				a.A_CM == b.A_CM;
		}

		/// <summary>
		/// Determines whether two color values are not the same.
		/// </summary>
		/// <param name="a">The first color to compare.</param>
		/// <param name="b">The second color to compare.</param>
		/// <returns>true if the color values are not the same. otherwise, false.</returns>
		public static bool operator !=(ColorD a, ColorD b)
		{
			return !(a == b);
		}

		/// <summary>
		/// Indicates whether this color has empty color values.
		/// </summary>
		/// <returns>true if this color has empty color values. otherwise, false.</returns>
		public bool IsEmpty
		{
			get
			{
				return 
					X == 0 &&
					Y == 0 &&
					Z == 0 &&
					A_CM == 0;
			}
		}

		/// <summary>
		/// Checks to see if the specified colors share the same color model.
		/// </summary>
		public static bool SameColorModel(ColorD color1, ColorD color2, ColorD color3, ColorD color4)
		{
			// Compares only the two model bits of each color; alpha and channel values are
			// ignored.
			return
				(color1.CM == color2.CM) &&
				(color2.CM == color3.CM) &&
				(color3.CM == color4.CM);
		}

		/// <summary>
		/// Gets the color model that a color channel belongs to.
		/// </summary>
		/// <param name="channel">Color channel.</param>
		/// <returns>
		/// <see cref="ColorModel.Rgb"/>, <see cref="ColorModel.Hsb"/>
		/// or <see cref="ColorModel.Hsl"/>
		/// </returns>
		public static ColorModel GetColorModel(ColorChannel channel)
		{
			switch (channel)
			{
				case ColorChannel.Red:
				case ColorChannel.Green:
				case ColorChannel.Blue:
					return ColorModel.Rgb;

				case ColorChannel.HsbHue:
				case ColorChannel.HsbSaturation:
				case ColorChannel.HsbBrightness:
					return ColorModel.Hsb;

				case ColorChannel.HslHue:
				case ColorChannel.HslSaturation:
				case ColorChannel.HslLuminance:
					return ColorModel.Hsl;
			}
			// ColorChannel.None and any undefined value reach here.
			throw new ArgumentException();
		}


		/// <summary>
		/// Creates a color with the color components set to the specified color values.
		/// </summary>
		public static ColorD Rgb(double red256, double green256, double blue256)
		{
			// Opaque alpha with model bits 0, i.e. RGB.
			return new ColorD
			{
				X = FromDouble256(red256),
				Y = FromDouble256(green256),
				Z = FromDouble256(blue256),
				A_CM = int.MaxValue - 3
			};
		}

		/// <summary>
		/// Creates a color with the specified color
		/// components and alpha component set to the specified values.
		/// </summary>
		public static ColorD Rgb(double red256, double green256, double blue256, double alpha256)
		{
			return new ColorD
			{
				X = FromDouble256(red256),
				Y = FromDouble256(green256),
				Z = FromDouble256(blue256),
				A_CM = AlphaFromDouble256(alpha256)
			};
		}

		/// <summary>
		/// Model bits 2 mark HSB; full alpha is 0x7ffffffc, so the sum stays below int.MaxValue.
		/// </summary>
		public static ColorD Hsb(double hue256, double saturation256, double brightness256)
		{
			return new ColorD
			{
				X = FromDouble256(hue256),
				Y = FromDouble256(saturation256),
				Z = FromDouble256(brightness256),
				A_CM = (int.MaxValue - 3) + 2
			};
		}


		/// <summary>
		/// Creates a color with the specified color components and alpha component set to the specified values.
		/// </summary>
		public static ColorD Hsb(double hue256, double saturation256, double brightness256, double alpha256)
		{
			return new ColorD
			{
				X = FromDouble256(hue256),
				Y = FromDouble256(saturation256),
				Z = FromDouble256(brightness256),
				A_CM = AlphaFromDouble256(alpha256) + 2
			};
		}

		/// <summary>
		/// Creates a color with the color components set to the specified color values.
		/// </summary>
		public static ColorD Hsl(double hue256, double saturation256, double luminance256)
		{
			return new ColorD
			{
				X = FromDouble256(hue256),
				Y = FromDouble256(saturation256),
				Z = FromDouble256(luminance256),
				A_CM = (int.MaxValue - 3) + 1
			};
		}

		/// <summary>
		/// Creates a color with the specified color
		/// components and alpha component set to the specified values.
		/// </summary>
		public static ColorD Hsl(double hue256, double saturation256, double luminance256, double alpha256)
		{
			return new ColorD
			{
				X = FromDouble256(hue256),
				Y = FromDouble256(saturation256),
				Z = FromDouble256(luminance256),
				A_CM = AlphaFromDouble256(alpha256) + 1
			};
		}

		/// <summary>
		/// Creates a color from a 32bit ARGB integer.
		/// </summary>
		public static ColorD FromArgb32(Int32 argb32)
		{
			// Despite the name, bits 0-7 go to red and bits 16-23 to blue; for example 0x80FF0000
			// gives red 0, blue 256 and alpha about 128.
			return new ColorD
			{
				X = FromDouble255((argb32      ) & 0xff),
				Y = FromDouble255((argb32 >>  8) & 0xff),
				Z = FromDouble255((argb32 >> 16) & 0xff),
				A_CM = AlphaFromDouble255((argb32 >> 24) & 0xff),
			};
		}

		/// <summary>
		/// Channels are divided by alpha to undo the premultiplication, giving a 0..1
		/// fraction; for example r = 128, a = 128 gives 1.0. Zero alpha gives zero channels.
		/// </summary>
		public static ColorD FromPBgra32(Int32 pbgra32)
		{
			var b = pbgra32 & 0xff;
			var g = (pbgra32 >> 8) & 0xff;
			var r = (pbgra32 >> 16) & 0xff;
			var a = (pbgra32 >> 24) & 0xff;
			return new ColorD
			{
				X = a == 0 ? 0 : FromDouble01(r / (double)a),
				Y = a == 0 ? 0 : FromDouble01(g / (double)a),
				Z = a == 0 ? 0 : FromDouble01(b / (double)a),
				A_CM = AlphaFromDouble255(a)
			};
		}

		/// <summary>
		/// Replaces only the alpha; the channels and model are kept, and the model is added back
		/// into the low two bits.
		/// </summary>
		public ColorD MakeTransparent(double alpha256)
		{
			ColorD color = this;
			color.A_CM = AlphaFromDouble256(alpha256) + (int)this.ColorModel;
			return color;
		}

		/// <summary>
		/// 2^31 as a double, so a fraction of 1.0 maps exactly to the top of the Int32 range before
		/// the cast.
		/// </summary>
		const double Int32MaxDouble = Int32.MaxValue + 1.0;
		/// <summary>
		/// 2^29; the 30-bit alpha range is built at this scale and then shifted left by two to
		/// clear room for the model bits.
		/// </summary>
		const double Int32MaxAlphaDouble = (Int32.MaxValue >> 2) + 1.0;

		private Int32 A
		{
			get { return A_CM & ~3; }
			// Only the upper 30 bits of the value are kept, so the model bits survive any alpha
			// write.
			set { A_CM = (A_CM & 3) | (value & ~3); }
		}
		private ColorModel CM
		{
			get { return (ColorModel)(A_CM & 3); }
			set { A_CM = (A_CM & ~3) | ((byte)value & 3); }
		}

		private static Int32 FromDouble256(double number)
		{
			// 256.0 is special-cased because 256 / 256 * 2^31 would overflow Int32 when cast; for
			// example 128.0 maps to 2^30.
			return number == 256.0 ? Int32.MaxValue : (Int32)(number / 256.0 * Int32MaxDouble);
		}
		private static Int32 FromDouble255(int number)
		{
			return number == 255 ? Int32.MaxValue : (Int32)(number / 255.0 * Int32MaxDouble);
		}

		private static Double ToDouble256(Int32 value)
		{
			// Inverse of FromDouble256; Int32.MaxValue is returned as exactly 256.0 rather than a
			// value just below it.
			return value == Int32.MaxValue ? 256.0 : value / Int32MaxDouble * 256.0;
		}

		private static Int32 FromDouble01(double value)
		{
			return value == 1.0 ? Int32.MaxValue : (Int32)(value * Int32MaxDouble);
		}

		private static Double ToDouble01(Int32 value)
		{
			return value == Int32.MaxValue ? 1.0 : value / (Int32MaxDouble - 1.0);
		}

		private static Int32 AlphaFromDouble256(double number)
		{
			// Scales into 0..2^29 and shifts left two bits; for example 128.0 gives 2^28 << 2 =
			// 2^30 with the model bits zero.
			return number == 256.0 ? 0x7ffffffc : (Int32)(number / 256.0 * Int32MaxAlphaDouble) << 2;
		}

		private static Int32 AlphaFromDouble255(int number)
		{
			return number == 255 ? 0x7ffffffc : (Int32)(number / 255.0 * Int32MaxAlphaDouble) << 2;
		}
		private static Double AlphaToDouble256(Int32 value)
		{
			// The shift drops the model bits before scaling back to 0..256.
			return value == 0x7ffffffc ? 256.0 : (value >> 2) / Int32MaxAlphaDouble * 256.0;
		}

		/// <summary>
		/// Gets the alpha (i.e. opaqueness) component value of this color.
		/// 0.0 is fully transparent, while 256.0 is fully opaque.
		/// </summary>
		public Double Alpha
		{
			get { return AlphaToDouble256(A); }
		}

		/// <summary>
		/// Gets the color model of this color.
		/// </summary>
		public ColorModel ColorModel
		{
			get { return CM; }
		}

		/// <summary>
		/// Gets the red (in RGB) component value of this color, from [0.0..256.0]
		/// </summary>
		public Double Red
		{
			// Non-RGB colors are converted on every read, so each access to Red, Green or Blue
			// runs a full model conversion.
			get { return ToDouble256(this.CM == ColorModel.Rgb ? X : MakeRgb().X); }
		}

		/// <summary>
		/// Gets the green (in RGB) component value of this color, from [0.0..256.0]
		/// </summary>
		public Double Green
		{
			get { return ToDouble256(this.CM == ColorModel.Rgb ? Y : MakeRgb().Y); }
		}

		/// <summary>
		/// Gets the blue (in RGB) component value of this color, from [0.0..256.0]
		/// </summary>
		public Double Blue
		{
			get { return ToDouble256(this.CM == ColorModel.Rgb ? Z : MakeRgb().Z); }
		}

		/// <summary>
		/// Gets the hue (in HSB) component value of this color, from [0.0..256.0]
		/// </summary>
		public Double HsbHue
		{
			get { return ToDouble256(this.CM == ColorModel.Hsb ? X : MakeHsb().X); }
		}

		/// <summary>
		/// Gets the saturation (in HSB) component value of this color, from [0.0..256.0]
		/// </summary>
		public Double HsbSaturation
		{
			get { return ToDouble256(this.CM == ColorModel.Hsb ? Y : MakeHsb().Y); }
		}

		/// <summary>
		/// Gets the brightness (in HSB) component value of this color, from [0.0..256.0]
		/// </summary>
		public Double HsbBrightness
		{
			get { return ToDouble256(this.CM == ColorModel.Hsb ? Z : MakeHsb().Z); }
		}

		/// <summary>
		/// Gets the hue (in HSL) component value of this color, from [0.0..256.0]
		/// </summary>
		public Double HslHue
		{
			get { return ToDouble256(this.CM == ColorModel.Hsl ? X : MakeHsl().X); }
		}

		/// <summary>
		/// Gets the saturation (in HSL) component value of this color, from [0.0..256.0]
		/// </summary>
		public Double HslSaturation
		{
			get { return ToDouble256(this.CM == ColorModel.Hsl ? Y : MakeHsl().Y); }
		}

		/// <summary>
		/// Gets the luminance (in HSL) component value of this color, from [0.0..256.0]
		/// </summary>
		public Double HslLuminance
		{
			get { return ToDouble256(this.CM == ColorModel.Hsl ? Z : MakeHsl().Z); }
		}

		/// <summary>
		/// Returns the color value as a string.
		/// </summary>
		public override String ToString()
		{
			String description;
			if (this.CM == ColorModel.Rgb)
			{
				description = String.Format("RGB: Red={0}, Green={1}, Blue={2}, Alpha={3}",
					this.Red, this.Green, this.Blue, this.Alpha
				);
			}
			else if (this.CM == ColorModel.Hsb)
			{
				description = String.Format("HSB: Hue={0} Saturation={1} Brightness={2}, Alpha={3}",
					this.HsbHue, this.HsbSaturation, this.HsbBrightness, this.Alpha
				);
			}
			else
			{
				description = String.Format("HSL: Hue={0} Saturation={1} Luminance={2}, Alpha={3}",
					this.HslHue, this.HslSaturation, this.HslLuminance, this.Alpha
				);
			}
			return "{" + description + "}";
		}

		/// <summary>
		/// Converts the color to a 32bit BGR integer.
		/// </summary>
		/// <remarks>The resulting color is not premultiplied.</remarks>
		public Int32 ToBgr32()
		{
			// Red lands in bits 16-23 and blue in bits 0-7.
			ColorD color = this.CM == ColorModel.Rgb ? this : MakeRgb();
			return 
				((color.X >>  7) & 0xff0000) |
				((color.Y >> 15) &   0xff00) |
				((color.Z >> 23) &     0xff);
		}

		/// <summary>
		/// Converts the color to a 32bit ARGB integer.
		/// </summary>
		/// <remarks>The resulting color is not premultiplied.</remarks>
		public Int32 ToArgb32()
		{
			// The RGB path uses + to combine bytes; the masks keep the ranges disjoint, so this
			// equals the | used in the other branch.
			if ((A_CM & 3) == (int)ColorModel.Rgb)
			{
				return
					((A_CM & 0x7f800000) << 1) +
					((Z >>  7) & 0xff0000) +
					((Y >> 15) &   0xff00) +
					((X >> 23) &     0xff);
			}
			else
			{
				ColorD color = MakeRgb();
				return
					((color.A_CM & 0x7f800000) << 1) |
					((color.Z >>  7) & 0xff0000) |
					((color.Y >> 15) &   0xff00) |
					((color.X >> 23) &     0xff);
			}
		}

		/// <summary>
		/// Converts the color to a 32bit premultiplied ARGB integer,
		/// used widely in the Windows GDI and Windows Bitmap format,
		/// caution must be taken with it as it's hard to work with.
		/// </summary>
		/// <remarks>The resulting color is premultiplied.</remarks>
		public Int32 ToPArgb32()
		{
			// The top eight bits of alpha as 0..255, for example full alpha 0x7ffffffc gives 255.
			Int32 alpha = (A_CM & 0x7f800000) >> 23;
			if ((A_CM & 3) == (int)ColorModel.Rgb)
			{
				// Each 0..255 channel is multiplied by alpha and the product's high byte is kept,
				// which approximates channel * alpha / 256.
				return
					((alpha) << 24) |
					((((Z >> 23) & 0xff) * alpha) >> 8) |
					((((Y >> 23) & 0xff) * alpha) &   0xff00) |
					((((X >> 23) * alpha) &   0xff00) << 8);
			}
			else
			{
				ColorD color = MakeRgb();
				return
					((alpha) << 24) |
					((((color.Z >> 23) & 0xff) * alpha) >> 8) |
					((((color.Y >> 23) & 0xff) * alpha) &   0xff00) |
					((((color.X >> 23) * alpha) &   0xff00) << 8);
			}
		}

		/// <summary>
		/// Converts the color to a 32bit BGR integer.
		/// </summary>
		/// <remarks>The resulting color is not premultiplied.</remarks>
		public Int32 ToRgb32()
		{
			// Same byte order as ToArgb32 without alpha: blue in bits 16-23, red in bits 0-7.
			ColorD color = this.CM == ColorModel.Rgb ? this : MakeRgb();
			return
				((color.Z >> 7) & 0xff0000) +
				((color.Y >> 15) & 0xff00) +
				((color.X >> 23) & 0xff)
				;
		}

		/// <summary>
		/// Converts the color to the specified <paramref name="model"/>.
		/// </summary>
		/// <seealso cref="MakeHsb"/>
		/// <seealso cref="MakeHsl"/>
		/// <seealso cref="MakeRgb"/>
		public ColorD MakeColorModel(ColorModel model)
		{
			if (model == ColorModel.Rgb)
			{
				return MakeRgb();
			}
			else if (model == ColorModel.Hsb)
			{
				return MakeHsb();
			}
			else
			{
				return MakeHsl();
			}
		}

		/// <summary>
		/// Gets the specfied <paramref name="channel"/> of this color.
		/// </summary>
		public Double GetComponent(ColorChannel channel)
		{
			switch (channel)
			{
				case ColorChannel.None: return 0.0;
				case ColorChannel.Red: return Red;
				case ColorChannel.Green: return Green;
				case ColorChannel.Blue: return Blue;
				case ColorChannel.HsbHue: return HsbHue;
				case ColorChannel.HsbSaturation: return HsbSaturation;
				case ColorChannel.HsbBrightness: return HsbBrightness;
				case ColorChannel.HslHue: return HslHue;
				case ColorChannel.HslSaturation: return HslSaturation;
				case ColorChannel.HslLuminance: return HslLuminance;
			}
			throw new ArgumentException();
		}

		/// <summary>
		/// Sets the specified color <paramref name="channel"/> to the specified <paramref name="value256"/>.
		/// </summary>
		public void SetComponent(ColorChannel channel, double value256)
		{
			// When the channel belongs to another model, the color is converted, the channel
			// set there, and converted back.
			if (channel != ColorChannel.None && GetColorModel(channel) != this.CM)
			{
				ColorD color = MakeColorModel(GetColorModel(channel));
				color.SetComponent(channel, value256);
				color = color.MakeColorModel(this.CM);
				// Only X, Y and Z are copied back, so this color's alpha and model bits are kept
				// unchanged.
				X = color.X;
				Y = color.Y;
				Z = color.Z;
				return;
			}
			// When the channel belongs to this model, its slot is written directly; None and
			// unknown channels fall through and change nothing.
			switch (channel)
			{
				case ColorChannel.Red:
				case ColorChannel.HslHue:
				case ColorChannel.HsbHue:
					X = FromDouble256(value256);
					break;

				case ColorChannel.Green:
				case ColorChannel.HslSaturation:
				case ColorChannel.HsbSaturation:
					Y = FromDouble256(value256);
					break;

				case ColorChannel.Blue:
				case ColorChannel.HslLuminance:
				case ColorChannel.HsbBrightness:
					Z = FromDouble256(value256);
					break;
			}
		}

		public void SetAlpha(double value256)
		{
			this.A = AlphaFromDouble256(value256);
		}

		/// <summary>
		/// Makes a color transparent by setting its alpha to zero.
		/// </summary>
		/// <remarks>
		/// The color becomes transparent:
		/// <![CDATA[
		/// Color transparent = color.MakeTransparent();
		/// ]]>
		/// </remarks>
		public ColorD MakeTransparent()
		{
			ColorD color = this;
			color.A = 0;
			return color;
		}

		/// <summary>
		/// Makes a color opaque by setting its alpha to 256.
		/// </summary>
		/// <remarks>
		/// The color becomes opaque:
		/// <![CDATA[
		/// Color opaque = color.MakeOpaque();
		/// ]]>
		/// </remarks>
		public ColorD MakeOpaque()
		{
			ColorD color = this;
			// Same as the full-alpha constant; the A setter keeps the current model bits.
			color.A = int.MaxValue - 3;
			return color;
		}

		/// <summary>
		/// Subtracts a color from another.
		/// </summary>
		/// <remarks>
		/// Subtracts the colors:
		/// <![CDATA[
		/// Color color2 = (color - color);
		/// ]]>
		/// </remarks>
		public static ColorD operator -(ColorD a, ColorD b)
		{
			// a is a copy, so the caller's left operand is not changed by Subtract.
			a.Subtract(b);
			return a;
		}

		/// <summary>
		/// Adds a color to another.
		/// </summary>
		/// <remarks>
		/// Adds the colors:
		/// <![CDATA[
		/// Color color2 = (color + color);
		/// ]]>
		/// </remarks>
		public static ColorD operator +(ColorD a, ColorD b)
		{
			a.Add(b);
			return a;
		}

		/// <summary>
		/// Multiplies a color by a number.
		/// </summary>
		/// <remarks>
		/// Multiplies the color:
		/// <![CDATA[
		/// Color half = (color * 0.5);
		/// ]]>
		/// </remarks>
		public static ColorD operator *(ColorD a, double b)
		{
			a.Multiply(b);
			return a;
		}

		/// <summary>
		/// Multiplies a color by a number.
		/// </summary>
		/// <remarks>
		/// Multiplies the color:
		/// <![CDATA[
		/// Color half = (color * 2);
		/// ]]>
		/// </remarks>
		public static ColorD operator *(ColorD a, int b)
		{
			a.Multiply(b);
			return a;
		}

		/// <summary>
		/// Divides a color by a number.
		/// </summary>
		/// <remarks>
		/// Divides the color:
		/// <![CDATA[
		/// Color half = (color / 2.0);
		/// ]]>
		/// </remarks>
		public static ColorD operator /(ColorD a, double b)
		{
			a.Divide(b);
			return a;
		}

		/// <summary>
		/// Divides a color by a number.
		/// </summary>
		/// <remarks>
		/// Divides the color:
		/// <![CDATA[
		/// Color half = (color / 2);
		/// ]]>
		/// </remarks>
		public static ColorD operator /(ColorD a, int b)
		{
			a.Divide(b);
			return a;
		}

		public void Add(ColorD color)
		{
			// Channels are added as raw integers without clamping; sums above Int32.MaxValue wrap
			// around to negative values.
			X += color.X;
			Y += color.Y;
			Z += color.Z;
			// Alpha bits are summed with the model bits masked out of the result, then this
			// color's model is restored.
			A_CM = ((A_CM & 3) ^ ((A_CM + color.A_CM) & ~3));
		}

		public void Subtract(ColorD color)
		{
			X -= color.X;
			Y -= color.Y;
			Z -= color.Z;
			// Subtracts alpha with both model bit pairs cleared, so this color keeps its own
			// model.
			A_CM = (A_CM & 3) + (((A_CM & ~3) - (color.A_CM & ~3)) & ~3);
		}

		public void Divide(int value)
		{
			// Integer division of each raw field; a zero value throws DivideByZeroException.
			X /= value;
			Y /= value;
			Z /= value;
			A /= value;
		}

		public void Divide(double value)
		{
			// Divides through the 0..1 form; FromDouble01 does not clamp, so divisors below 1 can
			// overflow.
			X = FromDouble01(ToDouble01(X) / value);
			Y = FromDouble01(ToDouble01(Y) / value);
			Z = FromDouble01(ToDouble01(Z) / value);
			A = FromDouble01(ToDouble01(A) / value);
		}

		public void Multiply(int value)
		{
			X *= value;
			Y *= value;
			Z *= value;
			A *= value;
		}

		public void Multiply(double value)
		{
			// The factor is mapped with the 0..256 scale to 64-bit so the product does not
			// overflow.
			Int64 f = FromDouble256(value);
			// The product is shifted right by 23 bits, scaling the result by the mapped factor /
			// 2^23.
			X = (int)((X * f) >> 23);
			Y = (int)((Y * f) >> 23);
			Z = (int)((Z * f) >> 23);
			A = (int)((A * f) >> 23);
		}

		/// <summary>
		/// Returns a color represented as a [red, green, blue] sequence of bytes.
		/// </summary>
		public ColorD MakeRgb()
		{
			if (this.CM == ColorModel.Rgb)
			{
				return this;
			}
			else if (this.CM == ColorModel.Hsb)
			{
				return ConvertHsbToRgb();
			}
			else
			{
				return ConvertHslToRgb();
			}
		}

		/// <summary>
		/// Returns the color represented as [hue, saturation, brightness]
		/// each as a sequence of bytes, where [0, 256].
		/// </summary>
		public ColorD MakeHsb()
		{
			if (this.CM == ColorModel.Hsb)
			{
				return this;
			}
			else if (this.CM == ColorModel.Hsl)
			{
				return ConvertHslToHsb();
			}
			else
			{
				return ConvertRgbToHsb();
			}
		}

		/// <summary>
		/// Returns the color represented as [hue, saturation, luminance]
		/// each as a sequence of bytes, where [0, 256].
		/// </summary>
		public ColorD MakeHsl()
		{
			if (this.CM == ColorModel.Hsl)
			{
				return this;
			}
			else if (this.CM == ColorModel.Hsb)
			{
				return ConvertHsbToHsl();
			}
			else
			{
				return ConvertRgbToHsl();
			}
		}

		private ColorD ConvertHslToHsb()
		{
			return
				ConvertHslToRgb().
				ConvertRgbToHsb();
		}

		private ColorD ConvertHsbToHsl()
		{
			return
				ConvertHsbToRgb().
				ConvertRgbToHsl();
		}

		private ColorD ConvertHsbToRgb()
		{
			// The result starts at all zeros; the model and alpha are set before the channels.
			ColorD color = new ColorD();
			color.CM = ColorModel.Rgb;
			color.A = this.A;

			double hue = ToDouble01(this.X);
			double saturation = ToDouble01(this.Y);
			double brightness = ToDouble01(this.Z);

			// Wraps a hue of one full turn or more back into 0..1 so that the sector index h stays
			// in 0..5.
			while (hue >= 1.0)
			{
				hue -= 1.0;
			}
			// With no saturation every channel equals the brightness, so a gray is produced and
			// hue is ignored.
			if (saturation == 0)
			{
				Int32 value = FromDouble01(brightness);
				color.X = value;
				color.Y = value;
				color.Z = value;
			}
			else
			{
				// Splits the hue circle into six 60-degree sectors; h is the sector and H - h is
				// the position within it.
				double H = hue * 6;
				double h = Math.Floor(H);
				double p = (1.0 * brightness) - ((1.0 * brightness) * (1.0 * saturation));
				double q = (1.0 * brightness) - ((1.0 * brightness) * (1.0 * saturation) * (H - h));
				double t = (1.0 * brightness) - ((1.0 * brightness) * (1.0 * saturation) * (1.0 - (H - h)));
				double r, g, b;
				if (h == 0)
				{
					r = brightness; g = t; b = p;
				}
				else if (h == 1)
				{
					r = q; g = brightness; b = p;
				}
				else if (h == 2)
				{
					r = p; g = brightness; b = t;
				}
				else if (h == 3)
				{
					r = p; g = q; b = brightness;
				}
				else if (h == 4)
				{
					r = t; g = p; b = brightness;
				}
				else
				{
					r = brightness; g = p; b = q;
				}
				color.X = FromDouble01(r);
				color.Y = FromDouble01(g);
				color.Z = FromDouble01(b);
			}

			return color;
		}

		private ColorD ConvertHslToRgb()
		{
			double hue = ToDouble01(this.X);
			double saturation = ToDouble01(this.Y);
			double luminance = ToDouble01(this.Z);
			// Hue is changed to degrees so the sectors below can be tested in steps of 60.
			hue = hue * 360.0;
			ColorD color = new ColorD();
			color.CM = ColorModel.Rgb;
			color.A = this.A;
			double red = 0.0;
			double green = 0.0;
			double blue = 0.0;

			if (hue < 0.0)
				hue = 360 + hue;

			if (hue > 360.0)
				hue = hue - 360;

			double x, y;

			// y is the low channel level and x the high one; for example l = 0.5, s = 1 gives y =
			// 0 and x = 1.
			if (luminance <= 0.5)
			{
				y = luminance * (1.0 - saturation);
			}
			else
			{
				y = luminance - saturation + luminance * saturation;
			}
			x = 2.0 * luminance - y;

			// Gray case: checked after x and y are computed, but only the luminance is used.
			if (saturation == 0.0)
			{
				int val = FromDouble01(luminance);
				color.X = color.Y = color.Z = val;
				return color;
			}

			// The six sector tests are separate ifs; hue ranges do not overlap, so at most one
			// branch sets the channels.
			if (hue < 60.0)
			{
				red = x;
				green = y + (x - y) * hue / 60.0;
				blue = y;
			}

			if (hue >= 60.0 && hue < 120.0)
			{
				red = y + (x - y) * (2.0 - hue / 60.0);
				green = x;
				blue = y;
			}

			if (hue >= 120.0 && hue < 180.0)
			{
				red = y;
				green = x;
				blue = y + (x - y) * (hue / 60.0 - 2.0);
			}

			if (hue >= 180.0 && hue < 240.0)
			{
				red = y;
				green = y + (x - y) * (240.0 - hue) / 60.0;
				blue = x;
			}

			if (hue >= 240.0 && hue < 300.0)
			{
				red = y + (x - y) * (-4.0 + hue / 60.0);
				green = y;
				blue = x;
			}

			if (hue >= 300.0 && hue <= 360.0)
			{
				red = x;
				green = y;
				blue = y + (x - y) * (6.0 - hue / 60.0);
			}
			color.X = FromDouble01(red);
			color.Y = FromDouble01(green);
			color.Z = FromDouble01(blue);
			return color;
		}

		private ColorD ConvertRgbToHsb()
		{
			double r = ToDouble256(this.X);
			double g = ToDouble256(this.Y);
			double b = ToDouble256(this.Z);
			double h, s;
			double max = (r > g ? (r > b ? r : b) : (b > g ? b : g));
			// Black returns HSB black with this color's alpha.
			if (max == 0)
			{
				ColorD black = Hsb(0.0, 0.0, 0.0);
				black.A = this.A;
				return black;
			}
			double min = (r < g ? (r < b ? r : b) : (g < b ? g : b));
			double diff = max - min;
			// S = diff/max
			s = diff / max;
			// diff == 0, H == 0
			if (diff == 0)
			{
				h = 0;
			}
			else
			{
				// diff is replaced by its reciprocal so each distance below is a multiplication.
				diff = (double)1.0 / diff;
				double r_dist = (max - r) * diff;
				double g_dist = (max - g) * diff;
				double b_dist = (max - b) * diff;
				if (r == max)
				{
					// h is in sixths of a turn, 0..6, and divided by 6 when stored; for example
					// pure green, max = g and b = min, gives h = 1 + 1 = 2, a hue of one third.
					h = (g == min ? 5 + b_dist : 1 - g_dist);
				}
				else if (max == g)
				{
					h = (b == min ? 1 + r_dist : 3 - b_dist);
				}
				else
				{
					h = (r == min ? 3 + g_dist : 5 - r_dist);
				}
			}
			// Starting from this keeps alpha; only the model bits and channels are rewritten.
			var result = this;
			result.CM = ColorModel.Hsb;
			result.X = FromDouble01(h / 6.0);
			result.Y = FromDouble01(s);
			// Brightness is stored from the 0..256 maximum, unlike hue and saturation which are
			// stored as 0..1 fractions.
			result.Z = FromDouble256(max);
			return result;
		}

		private ColorD ConvertRgbToHsl()
		{
			double r = ToDouble256(this.X);
			double g = ToDouble256(this.Y);
			double b = ToDouble256(this.Z);

			double h = 0.0,
				s,
				l,
				var_max, var_min;
			double rc, gc, bc;

			// var_max and var_min are 0..1 fractions.
			var_max = (r > g ? (r > b ? r : b) : (b > g ? b : g)) / 256.0;
			var_min = (r < g ? (r < b ? r : b) : (g < b ? g : b)) / 256.0;
			l = ((var_max + var_min) / 2.0);

			if (var_max == var_min)
			{
				s = 0.0;
			}
			else
			{
				if (l <= 0.5)
				{
					s = (var_max - var_min) / (var_max + var_min);
				}
				else
				{
					s = (var_max - var_min) / (2.0 - (var_max + var_min));
				}
				rc = (var_max - r / 256.0) / (var_max - var_min);
				gc = (var_max - g / 256.0) / (var_max - var_min);
				bc = (var_max - b / 256.0) / (var_max - var_min);

				// The three tests are separate ifs, so when two channels share the maximum the
				// later test wins: blue over green over red.
				if (r / 256.0 == var_max)
				{
					h = bc - gc;
				}

				if (g / 256.0 == var_max)
				{
					h = 2.0 + rc - bc;
				}

				if (b / 256.0 == var_max)
				{
					h = 4.0 + gc - rc;
				}

				h = 60d * h;

				// Hues from the red sector can be negative; adding 360 moves them into 0..360.
				if (h < 0)
				{
					h = h + 360;
				}
			}

			var result = this;
			result.CM = ColorModel.Hsl;
			result.X = FromDouble01(h / 360.0);
			result.Y = FromDouble01(s);
			result.Z = FromDouble01(l);
			return result;
		}
	}
}
