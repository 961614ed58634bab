// Stand-in of the macOS host API (Xamarin.Mac) for building off the Mac: only the members that
// the project's code uses, with plain bodies. It is not a working macOS.
using System;
using CoreGraphics;
using Foundation;

namespace CoreText
{
	[Flags]
	public enum CTFontSymbolicTraits : uint { None = 0 }

	[Flags]
	public enum CTRunStatus { NoStatus = 0, RightToLeft = 1 }

	public class CTFontDescriptorAttributes
	{
		public CTFontDescriptorAttributes(NSDictionary dictionary) { }
	}

	public class CTFontDescriptor
	{
		public CTFontDescriptor(CTFontDescriptorAttributes attributes) { }
	}

	public class CTFont
	{
		public CTFont(string name, nfloat size) { FullName = PostScriptName = name; Size = size; }
		/// <summary>
		/// A font made from a descriptor leaves FullName and PostScriptName null here, where Core
		/// Text names the matched font.
		/// </summary>
		public CTFont(CTFontDescriptor descriptor, nfloat size) { Size = size; }

		public IntPtr Handle { get { return IntPtr.Zero; } }
		public string FullName { get; private set; }
		public string PostScriptName { get; private set; }
		public nfloat Size { get; private set; }
		public nfloat AscentMetric { get { return 0; } }
		public CTFontSymbolicTraits SymbolicTraits { get { return CTFontSymbolicTraits.None; } }
	}

	public class CTFrameAttributes
	{
	}

	public class CTStringAttributes
	{
		public CTFont Font { get; set; }
	}

	public class CTRun
	{
		public nint GlyphCount { get { return 0; } }
		public NSRange StringRange { get { return new NSRange(); } }
		public CTRunStatus Status { get { return CTRunStatus.NoStatus; } }

		public CTStringAttributes GetAttributes() { return new CTStringAttributes(); }
		public CGPoint[] GetPositions() { return new CGPoint[0]; }
		public CGSize[] GetAdvances() { return new CGSize[0]; }
		public nint[] GetStringIndices() { return new nint[0]; }
	}

	public class CTLine
	{
		public NSRange StringRange { get { return new NSRange(); } }

		public double GetTypographicBounds(out nfloat ascent, out nfloat descent, out nfloat leading) { ascent = descent = leading = 0; return 0; }
		public CTRun[] GetGlyphRuns() { return new CTRun[0]; }
		public nfloat GetOffsetForStringIndex(nint charIndex) { return 0; }
	}

	public class CTFrame
	{
		/// <summary>
		/// No lines come back, so laid-out text holds no lines or runs here, unlike Core Text.
		/// </summary>
		public CTLine[] GetLines() { return new CTLine[0]; }
	}

	public class CTFramesetter : IDisposable
	{
		public CTFramesetter(NSAttributedString str) { }

		public CTFrame GetFrame(NSRange stringRange, CGPath path, CTFrameAttributes frameAttributes) { return new CTFrame(); }

		public void Dispose() { }
	}
}
