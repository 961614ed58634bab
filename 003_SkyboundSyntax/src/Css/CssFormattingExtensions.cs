/*
 * Turns formatting option values into the literal strings the serializer emits, and applies case
 * and line-ending conversion to text.
 */
using System;

namespace Skybound.Syntax.Css
{
	public static class CssFormattingExtensions
	{
		public static string ToSpaceString(this CssFormattingIndent indent)
		{
			switch (indent)
			{
				case CssFormattingIndent.Spaces1: return " ";
				case CssFormattingIndent.Spaces2: return "  ";
				case CssFormattingIndent.Spaces3: return "   ";
				case CssFormattingIndent.Spaces4: return "    ";
				case CssFormattingIndent.Spaces5: return "     ";
				case CssFormattingIndent.Spaces6: return "      ";
				case CssFormattingIndent.Tab: return "\t";
				// Any indent value not listed, such as one from an unused bit pattern, gives no
				// indentation.
				default: return string.Empty;
			}
		}

		public static string ToSpaceString(this CssFormattingLineEnding newLine)
		{
			return (newLine == CssFormattingLineEnding.Windows) ? "\r\n" : "\n";
		}

		public static string ToCaseUnvariant(this CssFormattingCase formattingCase, string str)
		{
			// Null or empty input yields an empty string.
			return string.IsNullOrEmpty(str) ? string.Empty : ((formattingCase == CssFormattingCase.Upper) ? str.ToUpperInvariant() : str.ToLowerInvariant());
		}

		public static string ConvertLineEndings(this CssFormattingLineEnding lineEnding, string str)
		{
			var builder = new System.Text.StringBuilder(str);
			var changed = false;
			// Walking from the end means an insert or removal at i shifts only characters already
			// visited; for Windows, "a\nb" gets a CR inserted at 1, giving "a\r\nb".
			for (var i = builder.Length - 1; i >= 0; i--)
			{
				switch (lineEnding)
				{
					case CssFormattingLineEnding.Unix:
						// A carriage return is removed only when a line feed directly follows it.
						if (builder[i] == '\r' && i < builder.Length - 1 && builder[i + 1] == '\n')
						{
							builder.Remove(i, 1);
							changed = true;
						}
						break;
					case CssFormattingLineEnding.Windows:
						if (builder[i] == '\n' && (i == 0 || builder[i - 1] != '\r'))
						{
							builder.Insert(i, '\r');
							changed = true;
						}
						break;
				}
			}
			// Input that needs no change is returned as the same instance.
			return (changed ? builder.ToString() : str);
		}
	}
}
