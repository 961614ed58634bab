/*
 * Packs a CSS output style into one int, with each option in a fixed bit field whose position and
 * width come from its Shift/Mask constant pair. Every property reads and writes its field through
 * GetValue and SetValue. Update copies the struct and changes just the fields whose arguments are
 * non-null, so callers get variants without altering the original. The packed int travels as a
 * number through ToInt32 and FromInt32, or as text through ToString and TryParse, and equality and
 * hashing depend on that int alone.
 */
using System;

namespace Skybound.Syntax.Css
{
	public struct CssFormatting : IEquatable<CssFormatting>
	{
		/// <summary>
		/// Starts from an all-zero value and sets four fields, so the rest keep their zero-bit
		/// meaning: hex colors upper case and a selector line length of 0. The line ending is
		/// Windows when running on Win32NT and Unix otherwise.
		/// </summary>
		public static readonly CssFormatting Default = new CssFormatting
		{
			HtmlElementCase = CssFormattingCase.Upper,
			Indent = CssFormattingIndent.Tab,
			RemoveWhiteSpace = false,
			LineEnding = Environment.OSVersion.Platform.Equals(PlatformID.Win32NT) ? CssFormattingLineEnding.Windows : CssFormattingLineEnding.Unix
		};

		/// <summary>
		/// Every bit is zero, and because the RemoveWhiteSpace bit is stored inverted, this value
		/// reports RemoveWhiteSpace as true.
		/// </summary>
		public static readonly CssFormatting Compressed = new CssFormatting();

		/// <summary>
		/// Bits 0 to 9 are one-bit flags, bits 10 to 12 hold the indent and bits 13 to 15 hold the
		/// selector line length code.
		/// </summary>
		private int Value;
		private const int LineEndingShift = 0, LineEndingMask = 0x1;
		private const int HtmlElementCaseShift = 1, HtmlElementCaseMask = 0x1;
		private const int PreserveSelectorCaseShift = 2, PreserveSelectorCaseMask = 0x1;
		private const int HexColorCodeCaseShift = 3, HexColorCodeCaseMask = 0x1;
		private const int RemoveWhiteSpaceShift = 4, RemoveWhiteSpaceMask = 0x1;
		private const int OpenBraceOnSameLineShift = 5, OpenBraceOnSameLineMask = 0x1;
		private const int DeclarationsOnSameLineShift = 6, DeclarationsOnSameLineMask = 0x1;
		private const int OneSelectorPerLineShift = 7, OneSelectorPerLineMask = 0x1;
		private const int ExtraLineAfterImportsShift = 8, ExtraLineAfterImportsMask = 0x1;
		private const int ExtraLineBetweenBlockRulesShift = 9, ExtraLineBetweenBlockRulesMask = 0x1;
		/// <summary>
		/// Three-bit fields hold codes 0 to 7; larger values are truncated by SetValue's mask
		/// rather than rejected.
		/// </summary>
		private const int IndentShift = 10, IndentMask = 0x7;
		private const int SelectorLineLengthShift = 13, SelectorLineLengthMask = 0x7;

		public CssFormatting Update(CssFormattingLineEnding? lineEnding = null, CssFormattingCase? htmlElementCase = null, bool? preserveSelectorCase = null, CssFormattingCase? hexColorCodeCase = null, bool? removeWhiteSpace = null, bool? openBraceOnSameLine = null, bool? declarationsOnSameLine = null, bool? oneSelectorPerLine = null, bool? extraLineAfterImports = null, bool? extraLineBetweenBlockRules = null, CssFormattingIndent? indent = null, int? selectorLineLength = null)
		{
			// Assigning a struct copies it, so the setters below change the copy and this instance
			// stays as it was.
			var result = this;
			if (lineEnding.HasValue) result.LineEnding = lineEnding.Value;
			if (htmlElementCase.HasValue) result.HtmlElementCase = htmlElementCase.Value;
			if (preserveSelectorCase.HasValue) result.PreserveSelectorCase = preserveSelectorCase.Value;
			if (hexColorCodeCase.HasValue) result.HexColorCodeCase = hexColorCodeCase.Value;
			if (removeWhiteSpace.HasValue) result.RemoveWhiteSpace = removeWhiteSpace.Value;
			if (openBraceOnSameLine.HasValue) result.OpenBraceOnSameLine = openBraceOnSameLine.Value;
			if (declarationsOnSameLine.HasValue) result.DeclarationsOnSameLine = declarationsOnSameLine.Value;
			if (oneSelectorPerLine.HasValue) result.OneSelectorPerLine = oneSelectorPerLine.Value;
			if (extraLineAfterImports.HasValue) result.ExtraLineAfterImports = extraLineAfterImports.Value;
			if (extraLineBetweenBlockRules.HasValue) result.ExtraLineBetweenBlockRules = extraLineBetweenBlockRules.Value;
			if (indent.HasValue) result.Indent = indent.Value;
			if (selectorLineLength.HasValue) result.SelectorLineLength = selectorLineLength.Value;
			return result;
		}

		private int GetValue(int shift, int mask)
		{
			// Shifts the field down to bit 0 and masks off its neighbours; Value 0x1400 with
			// IndentShift 10 and mask 0x7 gives 5.
			return (Value >> shift) & mask;
		}

		private void SetValue(int shift, int mask, int value)
		{
			// The field must be cleared first, because OR alone can only turn bits on and would
			// leave bits from the previous setting.
			Value &= ~(mask << shift);
			// The value is masked before shifting so it cannot spill into the next field; writing
			// 9 to Indent stores 9 & 7 = 1.
			Value |= (value & mask) << shift;
		}

		public CssFormattingLineEnding LineEnding
		{
			get => (CssFormattingLineEnding)GetValue(LineEndingShift, LineEndingMask);
			set => SetValue(LineEndingShift, LineEndingMask, (int)value);
		}

		public CssFormattingCase HtmlElementCase
		{
			get => (CssFormattingCase)GetValue(HtmlElementCaseShift, HtmlElementCaseMask);
			set => SetValue(HtmlElementCaseShift, HtmlElementCaseMask, (int)value);
		}

		public bool PreserveSelectorCase
		{
			get => (GetValue(PreserveSelectorCaseShift, PreserveSelectorCaseMask) == 1);
			set => SetValue(PreserveSelectorCaseShift, PreserveSelectorCaseMask, value ? 1 : 0);
		}

		public CssFormattingCase HexColorCodeCase
		{
			// The bit is mapped explicitly, 0 for Upper and 1 for anything else, so unlike
			// HtmlElementCase this field does not depend on the enum's numeric values.
			get => (GetValue(HexColorCodeCaseShift, HexColorCodeCaseMask) == 0) ? CssFormattingCase.Upper : CssFormattingCase.Lower;
			set => SetValue(HexColorCodeCaseShift, HexColorCodeCaseMask, (value == CssFormattingCase.Upper) ? 0 : 1);
		}

		public bool RemoveWhiteSpace
		{
			// Inverted encoding: a clear bit means true.
			get => (GetValue(RemoveWhiteSpaceShift, RemoveWhiteSpaceMask) == 0);
			set => SetValue(RemoveWhiteSpaceShift, RemoveWhiteSpaceMask, value ? 0 : 1);
		}

		public bool OpenBraceOnSameLine
		{
			get => (GetValue(OpenBraceOnSameLineShift, OpenBraceOnSameLineMask) == 1);
			set => SetValue(OpenBraceOnSameLineShift, OpenBraceOnSameLineMask, value ? 1 : 0);
		}

		public bool DeclarationsOnSameLine
		{
			get => (GetValue(DeclarationsOnSameLineShift, DeclarationsOnSameLineMask) == 1);
			set => SetValue(DeclarationsOnSameLineShift, DeclarationsOnSameLineMask, value ? 1 : 0);
		}

		public bool OneSelectorPerLine
		{
			get => (GetValue(OneSelectorPerLineShift, OneSelectorPerLineMask) == 1);
			set => SetValue(OneSelectorPerLineShift, OneSelectorPerLineMask, value ? 1 : 0);
		}

		public bool ExtraLineAfterImports
		{
			get => (GetValue(ExtraLineAfterImportsShift, ExtraLineAfterImportsMask) == 1);
			set => SetValue(ExtraLineAfterImportsShift, ExtraLineAfterImportsMask, value ? 1 : 0);
		}

		public bool ExtraLineBetweenBlockRules
		{
			get => (GetValue(ExtraLineBetweenBlockRulesShift, ExtraLineBetweenBlockRulesMask) == 1);
			set => SetValue(ExtraLineBetweenBlockRulesShift, ExtraLineBetweenBlockRulesMask, value ? 1 : 0);
		}

		public CssFormattingIndent Indent
		{
			get => (CssFormattingIndent)GetValue(IndentShift, IndentMask);
			set => SetValue(IndentShift, IndentMask, (int)value);
		}

		public int SelectorLineLength
		{
			get
			{
				int value = GetValue(SelectorLineLengthShift, SelectorLineLengthMask);
				// Code n decodes to 60 + 20 × n, so codes 1 to 7 give 80, 100 and so on up to 200,
				// and code 0 gives 0.
				return value == 0 ? 0 : 60 + (value * 20);
			}
			// Anything under 80 stores 0; larger values round down to a 20-step code clamped to
			// 1..7. For example 130 stores (130 − 60) / 20 = 3 and reads back as 120, while 500
			// clamps to 7 and reads back as 200.
			set => SetValue(SelectorLineLengthShift, SelectorLineLengthMask, value < 80 ? 0 : Math.Min(Math.Max((value - 60) / 20, 1), SelectorLineLengthMask));
		}

		public int ToInt32()
		{
			return Value;
		}

		public static CssFormatting FromInt32(int value)
		{
			return new CssFormatting { Value = value };
		}

		public override string ToString()
		{
			// The hex digits come out least significant first, so the low-bit flags lead the
			// string; Value 0x1A2 becomes "2A1".
			var chars = Value.ToString("X").ToCharArray();
			Array.Reverse(chars);
			return new String(chars);
		}

		public static bool TryParse(string s, out CssFormatting formatting)
		{
			// Null, empty or blank text yields the all-zero value and counts as success.
			s = s?.Trim();
			if (string.IsNullOrEmpty(s))
			{
				formatting = new CssFormatting();
				return true;
			}
			int value;
			var chars = s.ToCharArray();
			// Undoes the reversal made by ToString before parsing as hex without a prefix; text
			// that does not parse returns false and the all-zero value.
			Array.Reverse(chars);
			s = new String(chars);
			if (int.TryParse(s, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out value))
			{
				formatting = new CssFormatting { Value = value };
				return true;
			}
			formatting = new CssFormatting();
			return false;
		}

		public bool Equals(CssFormatting other)
		{
			return Value == other.Value;
		}

		public override int GetHashCode()
		{
			// Multiplication binds tighter than XOR, so the packed value is scaled before it is
			// combined with the type's hash.
			return typeof(CssFormatting).GetHashCode() ^ 0x71045F01 * Value.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			// Null and boxed values of other types compare unequal.
			return obj is CssFormatting && Equals((CssFormatting)obj);
		}

		public static bool operator ==(CssFormatting a, CssFormatting b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(CssFormatting a, CssFormatting b)
		{
			return !a.Equals(b);
		}
	}
}
