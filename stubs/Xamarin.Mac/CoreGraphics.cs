// Stand-in of the macOS host API (Xamarin.Mac) for building off the Mac: only the members that
// the project's code uses, with plain bodies. It is not a working macOS.
using System.Runtime.InteropServices;

namespace System
{
	/// <summary>
	/// A native floating point value; a double, as on 64-bit macOS.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct nfloat
	{
		readonly double Value;

		public nfloat(double value) { Value = value; }

		public static implicit operator nfloat(double value) { return new nfloat(value); }
		public static implicit operator double(nfloat value) { return value.Value; }

		public override string ToString() { return Value.ToString(); }
	}
}

namespace CoreGraphics
{
	using System;

	[StructLayout(LayoutKind.Sequential)]
	public struct CGPoint
	{
		public static readonly CGPoint Empty;

		public nfloat X { get; set; }
		public nfloat Y { get; set; }

		public CGPoint(nfloat x, nfloat y) { X = x; Y = y; }

		public static CGPoint operator +(CGPoint point, CGSize size) { return new CGPoint(point.X + size.Width, point.Y + size.Height); }
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct CGSize
	{
		public static readonly CGSize Empty;

		public nfloat Width { get; set; }
		public nfloat Height { get; set; }

		public CGSize(nfloat width, nfloat height) { Width = width; Height = height; }
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct CGRect
	{
		public static readonly CGRect Empty;

		public CGPoint Location { get; set; }
		public CGSize Size { get; set; }

		public CGRect(nfloat x, nfloat y, nfloat width, nfloat height) : this(new CGPoint(x, y), new CGSize(width, height)) { }
		public CGRect(CGPoint location, CGSize size) { Location = location; Size = size; }

		public nfloat X { get { return Location.X; } set { Location = new CGPoint(value, Y); } }
		public nfloat Y { get { return Location.Y; } set { Location = new CGPoint(X, value); } }
		public nfloat Width { get { return Size.Width; } set { Size = new CGSize(value, Height); } }
		public nfloat Height { get { return Size.Height; } set { Size = new CGSize(Width, value); } }
		public nfloat Bottom { get { return Y + Height; } }
	}

	public enum CGInterpolationQuality { Default, None }

	public enum CGBlendMode { Normal }

	public class CGImage : IDisposable
	{
		public CGImage(IntPtr handle) { Handle = handle; }

		public IntPtr Handle { get; private set; }

		/// <summary>
		/// Returns null here, where Xamarin.Mac gives an image captured from the screen.
		/// </summary>
		public static CGImage ScreenImage(int windowNumber, CGRect bounds) { return null; }

		public void Dispose() { }
	}

	public class CGPath
	{
		public void AddRect(CGRect rect) { }
	}

	public class CGContext : IDisposable
	{
		public CGContext(IntPtr handle) { Handle = handle; }

		public IntPtr Handle { get; private set; }
		public CGInterpolationQuality InterpolationQuality { get; set; }

		/// <summary>
		/// This and the other drawing and state calls have empty bodies, so nothing is drawn or
		/// clipped; in Xamarin.Mac they act on the Core Graphics context.
		/// </summary>
		public void SaveState() { }
		public void RestoreState() { }
		public void TranslateCTM(nfloat tx, nfloat ty) { }
		public void ScaleCTM(nfloat sx, nfloat sy) { }
		public void SetBlendMode(CGBlendMode mode) { }
		public void SetShouldSmoothFonts(bool shouldSmoothFonts) { }
		public void AddRect(CGRect rect) { }
		public void Clip() { }
		public void DrawImage(CGRect rect, CGImage image) { }

		public void Dispose() { }
	}
}
