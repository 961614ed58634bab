/*
 * Turns CSS value text or a token stream into ICssSpan trees, and also builds such spans directly
 * from .NET values. Read looks at the class of the next token, picks a reader from
 * ClassToFunctionMap, and each reader checks the requested CssValueTypes bitmask before consuming,
 * returning null when no requested type fits. Function tokens are routed by their unprefixed,
 * lowercased name to colour, gradient, transform, filter, shape and timing readers. Those readers
 * validate parameters with BNF grammars compiled in the static constructor, and fall back to
 * ReadUnknownFunction, which keeps the raw tokens. Problems are attached to spans as errors rather
 * than thrown, and spans change only through cloning methods such as SetTokenOffset and AddErrors.
 * A shared, case-insensitive keyword cache supplies named colours and other keywords and grows as
 * unknown keywords are read.
 */
using Skybound.Syntax.Bnf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Skybound.Syntax.Css
{
	/// <summary>
	/// <see cref="ICssSpan"/> factory methods and String/Token extensions.
	/// </summary>
	public static class CssSpan
	{
		/// <summary>
		/// Dispatch table used by Read: the token class of the next token selects the reader. A
		/// token whose class has no entry makes Read return null without consuming anything.
		/// </summary>
		private static readonly Dictionary<TokenClass, ReadMethod> ClassToFunctionMap = new Dictionary<TokenClass, ReadMethod>
		{
			{ SyntaxTokenClass.Operator, ReadOPERATOR },
			{ SyntaxTokenClass.Dimension, ReadDIMENSION },
			{ SyntaxTokenClass.Function, ReadFUNCTION },
			{ SyntaxTokenClass.Hash, ReadHASH },
			{ SyntaxTokenClass.Ident, ReadIDENT },
			{ SyntaxTokenClass.Number, ReadNUMBER },
			{ SyntaxTokenClass.Percentage, ReadPERCENTAGE },
			{ SyntaxTokenClass.ProgId, ReadPROGID },
			{ SyntaxTokenClass.String, ReadSTRING },
			{ SyntaxTokenClass.Uri, ReadURI }
		};

		/// <summary>
		/// Compiles the BNF grammar libraries that the image, transform, filter, shape and timing
		/// readers look up. Static field initializers, including the keyword cache and the colour
		/// parameter parser, have already run when this body executes, and no function reader can
		/// run before it finishes.
		/// </summary>
		static CssSpan()
		{
			InitializeReadImageFunction();
			InitializeReadTransformFunction();
			InitializeReadFilterFunction();
			InitializeReadShapeFunction();
			InitializeReadTimingFunction();
			InitializeReadFilterFunction();
		}

		#region Read methods

		/// <summary>
		/// An equality comparer for result comparison.
		/// </summary>
		public static readonly IEqualityComparer<ICssSpan> EqualityComparer = new CssSpanEqualityComparer();

		#region Custom CSS values.

		/// <summary>
		/// Parses the comma-separated parameter list of a color function.
		/// </summary>
		private static readonly BnfCompiledFunction ColorFunctionParameterListParser = CssSpanBnfLibrary.RewriteExpression(BnfExpression.ParseOrThrow("[<number> | <percentage>]#"), CssValueTypes.Keyword).Compile(new BnfLibrary[] { CssSpanBnfLibrary.Default });

		/// <summary>
		/// This reads rgb(a)/hsl(a) parameters and range-checks them. The result is null if colours
		/// are not wanted or the list does not parse, and the reader is rewound in that case.
		/// </summary>
		private static ICssSpan ReadColorFunction(TokenReader reader, CssValueTypes types, CssValueFlags flags, string functionName, string unprefixedName)
		{
			// Colour functions are accepted only when the caller asked for Color; returning null
			// here leaves the reader where it was.
			if ((types & CssValueTypes.Color) == 0)
				return null;

			if (reader == null)
				throw new ArgumentNullException("reader");
			CssColorFormat colorFormat;
			// functionName keeps any vendor prefix and its original case, and TryGetColorFormat
			// strips and lowercases it, so "-WEBKIT-RGBA" maps to RgbaFunction; ReadFUNCTION only
			// routes the four rgb/hsl names here.
			if (!TryGetColorFormat(functionName, out colorFormat))
				throw new ArgumentException("functionName");

			// tokenOffset is the function token's index and sizes the returned span;
			// restorePosition is where the reader goes back to if the parameters do not parse.
			var tokenOffset = reader.PeekPosition;
			int restorePosition = reader.Position;
			// Consumes the function-name token, which carries the opening parenthesis, so the BNF
			// parser starts at the first parameter.
			reader.Read();
			// Remember where we are, then validate the function parameters.
			int paramStart = reader.PeekPosition;
			// The grammar accepts a comma-separated list of numbers or percentages and stops
			// before the closing parenthesis.
			var result = ColorFunctionParameterListParser.Invoke(reader);
			if (!result.Success)
			{
				// An unparsable list produces no span and no error at all.
				reader.Position = restorePosition;
				return null;
			}

			// If the result was successful, we should now have a list of color components with commas as separators (delimiters).
			var captures = result.Captures.Where(c => c.Data is ICssSpan && (c.Data as ICssSpan).ValueTypes != CssValueTypes.Delimiter).ToList();

			// Now we need to check for errors in the parameters.
			List<ErrorWithArguments> errors = null;
			// Records an error only while none has been recorded, so each colour span reports at
			// most the first range problem found below.
			Action<ErrorIdentity0> AddError = identity =>
				{
					if (errors == null)
						identity.AddTo(ref errors);
				};

			// The expected parameter count is the length of the unprefixed name: "rgb" and "hsl"
			// need 3 values, "rgba" and "hsla" need 4. For rgb(1, 2) there are 2 captures, so
			// FunctionParameterCountMismatch is raised with the function name and "3", and no
			// range checks run.
			if (captures.Count != unprefixedName.Length)
			{
				CssSpanErrors.FunctionParameterCountMismatch.AddTo(ref errors, functionName, unprefixedName.Length.ToString());
			}
			else if (captures.Count > 0)
			{
				if (colorFormat == CssColorFormat.RgbFunction || colorFormat == CssColorFormat.RgbaFunction)
				{
					// The type of the first component decides which range the first three values
					// must meet; because IsNumericBetween also checks the type, every one of them
					// must share that type.
					var components = captures[0].Data as ICssSpan;
					if ((components.ValueTypes & CssValueTypes.Percentage) != 0)
					{
						// Each of the first three must be a percentage from 0 to 100, so rgb(50%,
						// 10, 10) fails on the second value's type and raises
						// RgbComponentsOutOfRange.
						if (!captures.Take(3).All(p => IsNumericBetween(p, CssValueTypes.Percentage, 0, 100, false)))
							AddError(CssSpanErrors.RgbComponentsOutOfRange);
					}
					if ((components.ValueTypes & CssValueTypes.Number) != 0)
					{
						// Numbers must be whole values from 0 to 255: 255 passes, while 256 and
						// 12.5 fail.
						if (!captures.Take(3).All(p => IsNumericBetween(p, CssValueTypes.Number, 0, 255, true)))
							AddError(CssSpanErrors.RgbComponentsOutOfRange);
					}
				}
				else if (colorFormat == CssColorFormat.HslFunction || colorFormat == CssColorFormat.HslaFunction)
				{
					// Hue is a plain number within ±36000, and saturation and lightness must be
					// percentages from 0 to 100. So hsl(120, 50, 50%) fails on the unitless
					// saturation.
					if (captures.Count >= 1 && !IsNumericBetween(captures[0], CssValueTypes.Number, -36000, 36000, false))
						AddError(CssSpanErrors.HslComponentsOutOfRange);
					if (captures.Count >= 2 && !IsNumericBetween(captures[1], CssValueTypes.Percentage, 0, 100, false))
						AddError(CssSpanErrors.HslComponentsOutOfRange);
					if (captures.Count >= 3 && !IsNumericBetween(captures[2], CssValueTypes.Percentage, 0, 100, false))
						AddError(CssSpanErrors.HslComponentsOutOfRange);
				}

				// Double-check alpha channel.
				if (captures.Count >= 4 && !IsNumericBetween(captures[3], CssValueTypes.Number, 0, 1, false))
					AddError(CssSpanErrors.AlphaComponentOutOfRange);
			}

			// A missing closing parenthesis adds Expected only when no other error was recorded,
			// and the span is still returned so parsing can go on.
			if (!reader.Read(")"))
			{
				if (errors == null)
					ParseErrors.Expected.AddTo(ref errors, ")");
			}

			// Counts the tokens from the function token through the current position, including
			// the closing parenthesis when it was read.
			var tokenCount = reader.Position - tokenOffset + 1;
			// The parameters keep every capture, comma delimiters included, so the span serialises
			// back in order; GetComponents filters the delimiters out again.
			return new CssColorFunction(tokenOffset, tokenCount, functionName, colorFormat, CssSpanSequence.Create(result.Captures, reader), errors);
		}

		/// <summary>
		/// Tries to identify a named color or color format based on a function name.
		/// </summary>
		/// <param name="maybePrefixedFunctionName">The function name (including any browser prefix).</param>
		/// <param name="colorFormat">The color format.</param>
		private static bool TryGetColorFormat(string maybePrefixedFunctionName, out CssColorFormat colorFormat)
		{
			// Lowercasing after unprefixing makes the match case-insensitive. Unknown names report
			// false, and they are given Hex6 only because an out parameter must be assigned.
			switch (UnprefixIdentifier(maybePrefixedFunctionName).ToLowerInvariant())
			{
				case "rgb": colorFormat = CssColorFormat.RgbFunction; return true;
				case "rgba": colorFormat = CssColorFormat.RgbaFunction; return true;
				case "hsl": colorFormat = CssColorFormat.HslFunction; return true;
				case "hsla": colorFormat = CssColorFormat.HslaFunction; return true;
				default: colorFormat = CssColorFormat.Hex6; return false;
			}
		}

		/// <summary>
		/// Maps a numeric capture onto 0..1. A number is clamped to [numberMinimum, numberMaximum],
		/// shifted by numberMinimum and divided by numberMaximum: with 0 and 255, 300 becomes 1 and
		/// 51 becomes 0.2. A percentage is clamped to 0..100 and divided by 100, and anything that
		/// is not a numeric constant yields 0.
		/// </summary>
		private static decimal GetColorComponent(BnfCapture capture, decimal numberMinimum, decimal numberMaximum)
		{
			var numeric = capture.Data as ICssNumericConstantSpan;
			if (numeric != null)
			{
				if ((numeric.ValueTypes & CssValueTypes.Number) == CssValueTypes.Number)
					return (Math.Min(Math.Max(numeric.Value, numberMinimum), numberMaximum) - numberMinimum) / numberMaximum;
				if ((numeric.ValueTypes & CssValueTypes.Percentage) == CssValueTypes.Percentage)
					return Math.Min(Math.Max(numeric.Value, 0), 100) / 100;
			}
			return 0;
		}

		/// <summary>
		/// Checks a captured value against a type bit and an inclusive range. The type test comes
		/// first, so a percentage never satisfies a Number check. A span of the right type that is
		/// not a numeric constant skips the range test and passes. With noDecimals, 12.5 fails
		/// while 12.0 passes because it equals its truncation.
		/// </summary>
		private static bool IsNumericBetween(BnfCapture capture, CssValueTypes requiredType, decimal minimum, decimal maximum, bool noDecimals)
		{
			var cssSpan = capture.Data as ICssSpan;
			if (cssSpan == null || (cssSpan.ValueTypes & requiredType) == 0)
				return false;

			var numeric = cssSpan as ICssNumericConstantSpan;
			if (numeric != null)
			{
				if (numeric.Value < minimum || numeric.Value > maximum)
					return false;
			}
			if (noDecimals && numeric != null && numeric.Value != Math.Truncate(numeric.Value))
				return false;
			return true;
		}

		#region Image and gradient functions

		/// <summary>
		/// Reads gradient functions into structured gradient spans when the grammar accepts them,
		/// and otherwise keeps the raw tokens as an Image-typed unknown function.
		/// </summary>
		private static ICssSpan ReadImageFunction(TokenReader reader, CssValueTypes types, CssValueFlags flags, string functionName, string unprefixedName)
		{
			if ((types & CssValueTypes.Image) == 0)
				return null;
			BnfCompiledFunction compiledFunction = null;
			Func<BnfResult, TokenReader, string, ICssGradientSpan> convert = null;

			// The name arrives here in its original case, so only lowercase gradient names get
			// structured parsing. "gradient" and other spellings leave compiledFunction null and
			// go straight to ReadUnknownFunction with no parse error.
			switch (unprefixedName)
			{
				case "linear-gradient":
				case "repeating-linear-gradient":
					compiledFunction = ParseLinearGradient;
					convert = LinearGradientFromResult;
					break;
				case "radial-gradient":
				case "repeating-radial-gradient":
					compiledFunction = ParseRadialGradient;
					convert = RadialGradientFromResult;
					break;
			}

			ErrorIdentity1 parseError = null;
			if (compiledFunction != null)
			{
				// Remembers the position before the function token, so both a grammar failure and
				// a converter returning null can rewind and let ReadUnknownFunction rescan the
				// whole call.
				int restorePosition = reader.Position;

				reader.Read();
				var result = compiledFunction.Invoke(reader);
				if (result.Success)
				{
					// The closing parenthesis is consumed if present; its absence is not recorded
					// as an error on this path.
					reader.Read(")");
					var function = convert(result, reader, functionName);
					if (function != null)
						return function;
				}
				reader.Position = restorePosition;
				// Setting this makes the fallback span report FunctionParametersInvalid with the
				// function name.
				parseError = CssSpanErrors.FunctionParametersInvalid;
			}
			// If all fails, just read it as an unknown function.
			return ReadUnknownFunction(reader, CssValueTypes.Image, flags, functionName, unprefixedName, parseError);
		}

		/// <summary>
		/// Compiles the gradient grammar into one library. Its capture labels (angle:, to:,
		/// side-or-corner:, shape:, extent:, at:, color-stop:) are the QualifiedName values that
		/// LinearGradientFromResult and RadialGradientFromResult switch on, so renaming a label in
		/// the grammar needs the matching case label changed as well.
		/// </summary>
		private static void InitializeReadImageFunction()
		{
			BnfLibrary library = CssSpanBnfLibrary.CreateLibraryOrThrow(
				@"linear-gradient:
					[ [ angle:<angle> | to:to? side-or-corner:<side-or-corner> ] ,]? 
					<color-stop> [ , <color-stop> ]+
					;
				
				'side-or-corner':
					[ left | right ] || [ top | bottom ];
				
				radial-gradient: [
					[ shape:circle		|| extent:[ <length> | <extent-keyword> ] ]								[ at at:<bg-position> ]? , |
					[ shape:ellipse		|| extent:[ [ <length> | <percentage> ]{2} | <extent-keyword> ] ]		[ at at:<bg-position> ]? , |
					at at:<bg-position> ,
					]?
					<color-stop> [ , <color-stop> ]+
					;
				
				'extent-keyword':
					closest-corner | closest-side | farthest-corner | farthest-side;
				
				'color-stop':
					color-stop:[ <color> [ <percentage> | <length> ]? ];
				
				'bg-position':
					[ left | center | right | top | bottom | <percentage> | <length> ] ^
					[ left | center | right | <percentage> | <length> ] [ top | center | bottom | <percentage> | <length> ] ^
					[ center ![ left | right ] | [ left | right ] [ <percentage> | <length> ]? ] && 
					[ center ![ top | bottom ] | [ top | bottom ] [ <percentage> | <length> ]? ];"
				);
			// Only the two top-level rules are looked up by name; the quoted helper rules are
			// referenced from them inside the grammar.
			ParseLinearGradient = library.GetCompiledFunction("linear-gradient");
			ParseRadialGradient = library.GetCompiledFunction("radial-gradient");
		}

		/// <summary>
		/// Gets the parsed linear gradient function BnfCompiledFunction.
		/// </summary>
		private static BnfCompiledFunction ParseLinearGradient;

		/// <summary>
		/// Gets the parsed radial gradient function BnfCompiledFunction.
		/// </summary>
		private static BnfCompiledFunction ParseRadialGradient;

		/// <summary>
		/// Walks the BNF captures in order. It collects the angle or the side-or-corner direction
		/// and groups colour-stop captures into stops, split at comma tokens. Every capture
		/// carrying an ICssSpan also goes into parameters, which becomes the stored parameter list.
		/// For linear-gradient(to top left, red, blue 50%), direction gains Top and Left, and two
		/// stops are built: red, then blue at 50%.
		/// </summary>
		private static ICssLinearGradientSpan LinearGradientFromResult(BnfResult result, TokenReader reader, string functionName)
		{
			// Starts as Angle and has side bits ORed in, so a corner such as bottom right ends up
			// with both Bottom and Right set.
			var direction = CssLinearGradientDirection.Angle;
			var colorStops = new List<ICssColorStopSpan>();
			var parameters = new List<ICssSpan>();

			ICssSpan colorStopColor = null;
			ICssSpan colorStopLength = null;
			ICssSpan angle = null;

			// Positions of the 'to' keyword and the side-or-corner, used to report misuse of the 'to' keyword.
			int toIndex = -1, sideOrCornerIndex = -1;

			for (int i = 0; i < result.Captures.Count; i++)
			{
				var c = result.Captures[i];
				// Text of the capture's first token, through which side keywords and comma
				// separators are recognised.
				string value = reader[c.Index].Value;
				switch (c.QualifiedName)
				{
					case "angle:":
						angle = c.Data as ICssSpan;
						break;
					case "to:":
						toIndex = i;
						break;
					case "side-or-corner:":
						// Lowercased first so LEFT matches; the grammar admits only the four side
						// keywords here, and any other value throws.
						switch (value.ToLowerInvariant())
						{
							case "left": direction |= CssLinearGradientDirection.Left; break;
							case "right": direction |= CssLinearGradientDirection.Right; break;
							case "top": direction |= CssLinearGradientDirection.Top; break;
							case "bottom": direction |= CssLinearGradientDirection.Bottom; break;
							default: throw new Exception("side-or-corner not found: " + value.ToLowerInvariant());
						}
						sideOrCornerIndex = i;
						break;
					case "color-stop:":
						// A colour-stop capture is either the colour or its optional position;
						// whichever arrives is held until the next comma or the end of the list
						// completes the stop.
						if (c.Data is ICssColorSpan)
							colorStopColor = c.Data as ICssColorSpan;
						else if (c.Data is ICssSpan)
							colorStopLength = c.Data as ICssSpan;
						break;
					default:
						// An unlabelled comma closes the pending colour stop; the comma after the
						// angle or direction finds no colour pending and adds nothing.
						if (value == ",")
							AppendColorStop(colorStops, ref colorStopColor, ref colorStopLength);
						break;
				}

				if (c.Data is ICssSpan)
					parameters.Add(c.Data as ICssSpan);
			}

			// Flushes the final stop, which has no trailing comma.
			AppendColorStop(colorStops, ref colorStopColor, ref colorStopLength);
			// Prefixed gradients (other than -moz-) don't allow 'to'; unprefixed gradients require it.
			if (functionName[0] == '-')
			{
				// For -webkit-linear-gradient(to left, ...) the 'to' capture is flagged
				// GradientToKeywordNotAllowed, and a -moz- prefix is exempt. AddErrors returns a
				// clone, so the flagged span is written back into parameters.
				if (toIndex >= 0 && !functionName.StartsWith("-moz-", StringComparison.OrdinalIgnoreCase))
					parameters[toIndex] = parameters[toIndex].AddErrors(CssSpanErrors.GradientToKeywordNotAllowed.SetArguments());
			}
			else if (toIndex == -1 && sideOrCornerIndex >= 0)
			{
				// An unprefixed gradient that names a side without 'to', such as
				// linear-gradient(left, red, blue), gets GradientToKeywordRequired on the side
				// capture.
				parameters[sideOrCornerIndex] = parameters[sideOrCornerIndex].AddErrors(CssSpanErrors.GradientToKeywordRequired.SetArguments());
			}

			// Repeating is detected by suffix, so prefixed names such as
			// -webkit-repeating-linear-gradient also count. The span itself gets no errors because
			// problems were attached to individual parameters.
			return new CssLinearGradientSpan(result.Index, result.Length, functionName, functionName.EndsWith("repeating-linear-gradient", StringComparison.Ordinal), colorStops, angle, direction, CssSpanSequence.Create(parameters.ToArray()), null);
		}

		/// <summary>
		/// Uses the same capture walk as the linear case. Here, shape keywords set the ending
		/// shape, and extent and at-position captures are converted through FromCapture into their
		/// own sequences so that ToString can rebuild the prefix. The shape match is
		/// case-sensitive: only lowercase circle or ellipse change the shape.
		/// </summary>
		private static CssRadialGradientSpan RadialGradientFromResult(BnfResult result, TokenReader reader, string functionName)
		{
			var colorStops = new List<ICssColorStopSpan>();
			var shape = CssRadialGradientEndingShape.Unspecified;
			var extentParameters = new List<ICssSpan>();
			var atPositionParameters = new List<ICssSpan>();

			ICssSpan colorStopColor = null;
			ICssSpan colorStopLength = null;

			for (int i = 0; i < result.Captures.Count; i++)
			{
				var c = result.Captures[i];
				string value = reader[c.Index].Value;
				switch (c.QualifiedName)
				{
					case "shape:":
						switch (value)
						{
							case "circle": shape = CssRadialGradientEndingShape.Circle; break;
							case "ellipse": shape = CssRadialGradientEndingShape.Ellipse; break;
						}
						break;
					case "extent:":
						// FromCapture reuses the span a capture already carries, or builds one
						// from a single-token capture.
						extentParameters.Add(FromCapture(c, reader));
						break;
					case "at:":
						atPositionParameters.Add(FromCapture(c, reader));
						break;
					case "color-stop:":
						if (c.Data is ICssColorSpan)
							colorStopColor = c.Data as ICssColorSpan;
						else if (c.Data is ICssSpan)
							colorStopLength = c.Data as ICssSpan;
						break;
					default:
						if (value == ",")
							AppendColorStop(colorStops, ref colorStopColor, ref colorStopLength);
						break;
				}
			}

			AppendColorStop(colorStops, ref colorStopColor, ref colorStopLength);
			// Unlike the linear case, the full capture list, delimiters included, becomes the
			// parameter sequence.
			return new CssRadialGradientSpan(result.Index, result.Length, functionName, functionName.EndsWith("repeating-radial-gradient", StringComparison.Ordinal), colorStops, shape, CssSpanSequence.Create(extentParameters.ToArray()), CssSpanSequence.Create(atPositionParameters.ToArray()), CssSpanSequence.Create(result.Captures, reader), null);
		}

		/// <summary>
		/// Turns the pending colour and optional position into a CssColorStopSpan, then clears both
		/// refs so the next stop starts empty. Nothing is added while no colour is pending, so a
		/// position seen without a colour stays pending.
		/// </summary>
		private static void AppendColorStop(List<ICssColorStopSpan> colorStops, ref ICssSpan colorStopColor, ref ICssSpan colorStopLength)
		{
			if (colorStopColor != null)
			{
				var colorSpan = colorStopColor ?? colorStopLength;
				var lengthSpan = colorStopLength ?? colorStopColor;
				var tokenOffset = colorSpan.TokenOffset;
				// The offset is the colour's token offset; the second argument is the token index
				// just past the position span, or just past the colour when no position was
				// captured.
				colorStops.Add(new CssColorStopSpan(colorSpan.TokenOffset, lengthSpan.TokenOffset + lengthSpan.TokenCount, colorStopColor, colorStopLength, null));
				colorStopColor = null;
				colorStopLength = null;
			}
		}

		#endregion

		#region Simple namespace methods

		/// <summary>
		/// Creates a CSS keyword with safety checks.
		/// </summary>
		/// <param name="keyword">CSS keyword.</param>
		public static ICssSpan Keyword(string keyword)
		{
			// Whitespace-only text is rejected as well as null or empty text.
			if (string.IsNullOrWhiteSpace(keyword))
				throw new ArgumentException("keyword");

			// Comma and slash become delimiter spans, so Keyword(",") serialises as ", " just like
			// a parsed comma.
			if (keyword == ",")
				return CommaDelimiterAt(0);
			if (keyword == "/")
				return SlashDelimiterAt(0);

			// A known keyword comes back as the shared cached instance. Any other text is wrapped
			// in a CssKeywordSpan and added to the shared cache, so later requests for the same
			// word in any case return that instance. Because the lookup ignores case,
			// Keyword("RED") returns the red colour span, which prints as "red".
			return KnownKeywords.GetOrAdd(keyword, str => new CssKeywordSpan(0, 1, str));
		}

		/// <summary>
		/// Creates a CSS identifier with safety checks.
		/// </summary>
		/// <param name="unescapedIdentifier">Unescaped CSS identifier.</param>
		public static ICssSpan Identifier(string unescapedIdentifier)
		{
			if (string.IsNullOrEmpty(unescapedIdentifier))
				throw new ArgumentException("unescapedIdentifier");
			// The text is escaped before it is stored, so Identifier("1st") holds and prints \31
			// st.
			return new CssIdentifierSpan(0, 1, EscapeIdentifier(unescapedIdentifier));
		}

		/// <summary>
		/// Creates a CSS string with safety checks.
		/// </summary>
		/// <param name="unquotedString">Text to be automatically quoted.</param>
		public static ICssSpan String(string unquotedString)
		{
			// Uses double quotes. QuoteString escapes embedded quotes, backslashes and control
			// characters, and null yields an empty quoted string "".
			return new CssStringSpan(0, 1, QuoteString(unquotedString), null);
		}

		/// <summary>
		/// Creates a CSS string with safety checks.
		/// </summary>
		/// <param name="unquotedString">Text to be automatically quoted.</param>
		public static ICssSpan String(string unquotedString, char quoteChar)
		{
			return new CssStringSpan(0, 1, QuoteString(unquotedString, quoteChar), null);
		}

		/// <summary>
		/// Creates a CSS font family with safety checks.
		/// </summary>
		/// <param name="unquotedFontFamily">Text to be automatically quoted or escaped.</param>
		public static ICssSpan FontFamily(string unquotedFontFamily)
		{
			// Names that are empty or contain whitespace are quoted: Times New Roman becomes a
			// string span, while Arial becomes an escaped identifier. Punctuation alone does not
			// trigger quoting; it is handled by escaping.
			if (string.IsNullOrEmpty(unquotedFontFamily) || unquotedFontFamily.Any(AsciiChar.IsWhiteSpace))
				return new CssStringSpan(0, 1, QuoteString(unquotedFontFamily), null);
			return new CssIdentifierSpan(0, 1, EscapeIdentifier(unquotedFontFamily));
		}

		/// <summary>
		/// Creates a CSS number with safety checks.
		/// </summary>
		/// <param name="value">Number as a <see cref="decimal"/>.</param>
		public static ICssSpan Number(decimal value)
		{
			// Zero becomes CssZeroSpan, which also carries the length, angle, time, frequency and
			// resolution types. The result matches a bare 0 read from text and passes those type
			// checks too.
			return value == 0 ? (ICssSpan)new CssZeroSpan(0, 1, null) : new CssNumberSpan(0, 1, value, null);
		}

		/// <summary>
		/// Creates a CSS distance or other unit-based number with safety checks.
		/// </summary>
		/// <param name="unit">CSS unit.</param>
		/// <param name="value">Number of <paramref name="unit"/> as a <see cref="decimal"/>.</param>
		public static ICssSpan Distance(decimal value, CssUnit unit)
		{
			// The span's value types come from the unit, so the same number counts as a length or
			// an angle depending on unit.
			return new CssDistanceSpan(0, 1, value, unit, null);
		}

		/// <summary>
		/// Creates a CSS percentage with safety checks.
		/// </summary>
		/// <param name="value">Percent value as a <see cref="decimal"/> where 100 equals 100%.</param>
		public static ICssSpan Percentage(decimal value)
		{
			// Stored as given, so 50 serialises as 50%.
			return new CssPercentageSpan(0, 1, value, null);
		}

		/// <summary>
		/// Creates a CSS color with safety checks.
		/// </summary>
		/// <param name="colorFormat">CSS color format. This affects which name is used to represent this color.</param>
		/// <param name="components">Exactly 4 floating-point numbers between 0 and 1 that represent red, green, blue, and alpha respective. Values outside of the range are automatically clipped.</param>
		public static ICssSpan Color(CssColorFormat colorFormat, decimal[] components, string optionalVendorPrefix = null)
		{
			// Components are fractions of full intensity in red, green, blue, alpha order; the HSL
			// branch reads the same first three slots as hue, saturation and lightness fractions.
			if (components == null || components.Length != 4)
				throw new ArgumentException("'components' must not be null and must have exactly 4 elements.");
			// A null prefix becomes empty so it can be concatenated onto the function name.
			if (optionalVendorPrefix == null)
				optionalVendorPrefix = string.Empty;

			if (colorFormat == CssColorFormat.Hex6 || colorFormat == CssColorFormat.Hex3 || colorFormat == CssColorFormat.RgbFunction || colorFormat == CssColorFormat.RgbaFunction)
			{
				// Each channel is scaled to 0..255, clamped, and rounded with decimal's default
				// rounding, which sends .5 to the even neighbour: {1, 0.5, 0, 1} gives 255, 128
				// and 0.
				var redByte = (uint)Math.Round(Math.Min(Math.Max(components[0] * 255, 0), 255));
				var greenByte = (uint)Math.Round(Math.Min(Math.Max(components[1] * 255, 0), 255));
				var blueByte = (uint)Math.Round(Math.Min(Math.Max(components[2] * 255, 0), 255));
				if (colorFormat == CssColorFormat.Hex6 || colorFormat == CssColorFormat.Hex3)
				{
					// Packs an opaque ARGB value and ignores the alpha component, so {1, 0.5, 0,
					// 1} as Hex6 becomes 0xFFFF8000 and prints as #ff8000, with letter case set by
					// the formatting.
					var hexValue = (uint)0xFF000000 | (uint)(redByte << 16) | (uint)(greenByte << 8) | (uint)blueByte;
					return new CssHexColorSpan(0, 1, hexValue, colorFormat, null);
				}
				else if (colorFormat == CssColorFormat.RgbFunction)
				{
					// Comma delimiter spans sit between the numbers so the sequence serialises as
					// "255, 128, 0"; every delimiter has token offset 0 because these spans are
					// not tied to any source text.
					ICssSpan[] parameters = new ICssSpan[]
					{
						Number(redByte), CommaDelimiterAt(0), Number(greenByte), CommaDelimiterAt(0), Number(blueByte)
					};
					return new CssColorFunction(0, 9, optionalVendorPrefix + "rgb", CssColorFormat.RgbFunction, CssSpanSequence.Create(parameters), null);
				}
				else
				{
					// Alpha stays a fraction clamped to 0..1 rather than being scaled, so 0.5
					// prints as 0.5.
					decimal alphaValue = Math.Min(Math.Max(components[3], 0), 1);
					ICssSpan[] parameters = new ICssSpan[]
					{
						Number(redByte), CommaDelimiterAt(0), Number(greenByte), CommaDelimiterAt(0), Number(blueByte), CommaDelimiterAt(0), Number(alphaValue)
					};
					return new CssColorFunction(0, 12, optionalVendorPrefix + "rgba", CssColorFormat.RgbaFunction, CssSpanSequence.Create(parameters), null);
				}
			}
			else if (colorFormat == CssColorFormat.HslFunction || colorFormat == CssColorFormat.HslaFunction)
			{
				// The hue fraction becomes whole degrees, and saturation and lightness become
				// whole percentages: {0.5, 1, 0.25, 1} gives hsl(180, 100%, 25%).
				var hueDegrees = (uint)Math.Round(Math.Min(Math.Max(components[0] * 360, 0), 360));
				var saturationPercent = (uint)Math.Round(Math.Min(Math.Max(components[1] * 100, 0), 100));
				var lightnessPercent = (uint)Math.Round(Math.Min(Math.Max(components[2] * 100, 0), 100));
				if (colorFormat == CssColorFormat.HslFunction)
				{
					ICssSpan[] parameters = new ICssSpan[]
					{
						Number(hueDegrees), CommaDelimiterAt(0), Percentage(saturationPercent), CommaDelimiterAt(0), Percentage(lightnessPercent)
					};
					return new CssColorFunction(0, 9, optionalVendorPrefix + "hsl", CssColorFormat.HslFunction, CssSpanSequence.Create(parameters), null);
				}
				else
				{
					decimal alphaNumber = Math.Min(Math.Max(components[3], 0), 1);
					ICssSpan[] parameters = new ICssSpan[]
					{
						Number(hueDegrees), CommaDelimiterAt(0), Percentage(saturationPercent), CommaDelimiterAt(0), Percentage(lightnessPercent), CommaDelimiterAt(0), Number(alphaNumber)
					};
					return new CssColorFunction(0, 12, optionalVendorPrefix + "hsla", CssColorFormat.HslaFunction, CssSpanSequence.Create(parameters), null);
				}
			}
			else
			{
				// Other formats, such as named colours, cannot be built from components.
				throw new ArgumentOutOfRangeException("colorFormat");
			}
		}

		/// <summary>
		/// Creates a CSS comma delimiter with the specified token offset.
		/// </summary>
		/// <param name="tokenOffset">Number of tokens to the comma.</param>
		public static ICssSpan CommaDelimiterAt(int tokenOffset)
		{
			return new CssCommaDelimiterSpan(tokenOffset);
		}

		/// <summary>
		/// Determines whether a <see cref="ICssSpan"/> is an instance of <see cref="CssCommaDelimiterSpan"/>.
		/// </summary>
		/// <param name="span">CSS span.</param>
		public static bool IsCommaDelimiter(this ICssSpan span)
		{
			// Recognises a comma by its serialised text, so any delimiter whose compressed form is
			// "," counts; null gives false.
			return span != null && span.ValueTypes == CssValueTypes.Delimiter && span.ToString(CssFormatting.Compressed) == ",";
		}

		/// <summary>
		/// Creates a CSS slash delimiter with the specified token offset.
		/// </summary>
		/// <param name="tokenOffset">Number of tokens to the slash.</param>
		public static ICssSpan SlashDelimiterAt(int tokenOffset)
		{
			return new CssSlashDelimiterSpan(tokenOffset);
		}

		/// <summary>
		/// Determines whether a <see cref="ICssSpan"/> is an instance of <see cref="CssSlashDelimiterSpan"/>.
		/// </summary>
		/// <param name="span">CSS span.</param>
		public static bool IsSlashDelimiter(this ICssSpan span)
		{
			// Same text test as IsCommaDelimiter, using "/".
			return span != null && span.ValueTypes == CssValueTypes.Delimiter && span.ToString(CssFormatting.Compressed) == "/";
		}

		/// <summary>
		/// Determines whether a <see cref="ICssSpan"/> is an instance of <see cref="CssFunctionDelimiterSpan"/>.
		/// </summary>
		/// <param name="span">CSS span.</param>
		public static bool IsFunctionDelimiter(this ICssSpan span)
		{
			if (span == null || span.ValueTypes != CssValueTypes.Delimiter)
				return false;

			var text = span.ToString(CssFormatting.Compressed);
			// A delimiter qualifies when its compressed text ends in a parenthesis. That covers a
			// bare ")" and a function-name token such as "rgb(" read as a delimiter. Empty text is
			// compared as '\0' and fails.
			var lastChar = text.Length > 0 ? text[text.Length - 1] : '\0';
			return lastChar == ')' || lastChar == '(';
		}

		/// <summary>
		/// Creates a CSS raw text.
		/// </summary>
		/// <param name="raw">
		/// There are <i>no guarantees</i> that this does not contain invalid tokens. 
		/// This is the equivalent of using string concatenation without any explicit formatting.
		/// </param>
		public static ICssSpan Raw(string raw)
		{
			// The text is printed verbatim by ToString, and the span reports the Unknown value
			// type.
			return new CssRawSpan(raw);
		}

		/// <summary>
		/// Enumerates the <see cref="ICssSpan"/> and child <see cref="ICssSpan"/>s of a <see cref="ICssSpan"/>.
		/// </summary>
		public static IEnumerable<ICssSpan> Enumerate(this ICssSpan span)
		{
			// Yields the span first and then only its direct parameters; a nested function among
			// them is yielded but not descended into. Functions kept as raw tokens have no
			// parameters to yield.
			yield return span;
			var functionSpan = span as ICssFunctionSpanWithParameters;
			if (functionSpan != null)
				foreach (var parameter in functionSpan.Parameters)
					yield return parameter;
		}

		/// <summary>
		/// Determines whether two <see cref="ICssSpan"/>s are equivalent by comparing the string values.
		/// </summary>
		/// <param name="value1">First CSS span.</param>
		/// <param name="value2">Second CSS span.</param>
		public static bool Equals(ICssSpan value1, ICssSpan value2)
		{
			// Two nulls are equal, and a null and a span are not. Otherwise spans match when their
			// default-formatted text and error counts agree. So spans of different types with the
			// same text compare equal, while a span with errors differs from its clean twin.
			if (value1 == null)
				return value2 == null;
			if (value2 == null)
				return false;
			return value1.ToString() == value2.ToString() && value1.Errors.Count == value2.Errors.Count;
		}

		#endregion

		#region Escaping and related static methods

		/// <summary>
		/// Escapes a CSS identifier.
		/// </summary>
		/// <param name="unescapedIdentifier">Unescaped CSS identifier.</param>
		public static string EscapeIdentifier(string unescapedIdentifier)
		{
			// A null or empty identifier escapes to an empty string.
			if (string.IsNullOrEmpty(unescapedIdentifier))
				return string.Empty;

			var sb = new StringBuilder();
			int i = -1;
			// firstChar is needed because a digit or a second dash after a leading dash is escaped
			// differently.
			char firstChar = unescapedIdentifier[0];
			// Letters, digits, dash, underscore and characters from 0x80 up (except the 0x80–0x9F
			// range handled below) pass through unchanged. A second leading dash and all other
			// ASCII punctuation get a backslash, so "a.b" becomes "a\.b".
			while ((++i) < unescapedIdentifier.Length)
			{
				char c = unescapedIdentifier[i];
				// NUL becomes "\0 ". Control characters, 0x7F through 0x9F, a leading digit, and a
				// digit right after a leading dash become uppercase hex escapes ended by a space,
				// so that following hex-looking letters are not absorbed: "1a" becomes "\31 a" and
				// "-2x" becomes "-\32 x".
				if (c == 0x0)
					sb.Append(@"\0 ");
				else if ((c >= 0x1 && c <= 0x1F) || (c >= 0x7F && c <= 0x9F) || (i == 0 && (c >= '0' && c <= '9') || ((i == 1 && (c >= '0' && c <= '9') && firstChar == '-'))))
					sb.Append('\\').Append(((int)c).ToString("X")).Append(' ');
				else if (i == 1 && c == '-' && firstChar == '-')
					sb.Append('\\').Append(c);
				else if (c >= 0x80 || c == '-' || c == '_' || (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
					sb.Append(c);
				else
					sb.Append('\\').Append(c);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Unescapes a CSS identifier.
		/// </summary>
		/// <param name="escapedIdentifier">Escaped CSS identifier.</param>
		public static string UnescapeIdentifier(string escapedIdentifier)
		{
			// Text without a backslash is returned unchanged, and null becomes empty.
			if (string.IsNullOrWhiteSpace(escapedIdentifier) || escapedIdentifier.IndexOf('\\') < 0)
				return escapedIdentifier ?? string.Empty;
			// Replaces two forms. A backslash followed by one to six hex digits and one optional
			// space is decoded as a character code. A backslash before any other character, except
			// newline, carriage return, form feed or a hex digit, yields that character. So "\31
			// a" becomes "1a" and "a\.b" becomes "a.b".
			return Regex.Replace(escapedIdentifier, @"\\((?<unicode>[0-9A-Fa-f]{1,6})[ ]?)|\\(?<direct>[^\n\r\f0-9A-Fa-f])", m =>
			{
				var unicode = m.Groups["unicode"].Value;
				var direct = m.Groups["direct"].Value;
				// Five or six digits are split into the digits before the last four and the last
				// four, and each part is parsed as a 16-bit value. Convert.ToInt16 returns four
				// hex digits above 7FFF as a negative short, and the char cast restores the same
				// bit pattern.
				if (unicode.Length > 4)
				{
					// Hack because the BNF tokenizer/reader doesn't load 7 or 8 character strings that begin with zero properly and it's more important to be able to view files exported from Google Fonts than to fix the CSS parser tokenizer/reader.
					return new string(new[] { (char)Convert.ToInt16(unicode.Substring(0, unicode.Length - 4), 16), (char)Convert.ToInt16(unicode.Substring(unicode.Length - 4), 16) });
				}
				if (unicode.Length > 0)
					return ((char)Convert.ToInt16(unicode, 16)).ToString();
				if (direct.Length > 0)
					return direct;
				return m.Value;
			});
		}

		/// <summary>
		/// Unprefixes a CSS indentifier.
		/// </summary>
		/// <param name="identifier">Vendor-prefixed CSS identifier.</param>
		public static string UnprefixIdentifier(string identifier)
		{
			if (string.IsNullOrEmpty(identifier))
				return string.Empty;
			var offset = 0;
			// A leading dash starts a vendor prefix that runs to the next dash:
			// "-webkit-linear-gradient" gives "linear-gradient" and "-moz-rgba" gives "rgba". A
			// name such as "-foo", with a leading dash but no second one, is returned whole.
			if (identifier[0] == '-')
			{
				var dashPos = identifier.IndexOf('-', 1);
				if (dashPos > 0)
				{
					offset = dashPos + 1;
					return identifier.Substring(offset, identifier.Length - offset);
				}
			}
			return identifier;
		}

		/// <summary>
		/// Quotes a string while escaping characters as needed.
		/// </summary>
		/// <param name="unquoted">Unescaped unquoted string.</param>
		public static string QuoteString(string unquoted)
		{
			return QuoteString(unquoted, '"');
		}

		/// <summary>
		/// Quotes a string while escaping characters as needed.
		/// </summary>
		/// <param name="unquoted">Unescaped unquoted string.</param>
		/// <param name="quoteChar">Quote character, typically single or double quotes.</param>
		public static string QuoteString(string unquoted, char quoteChar)
		{
			// A short path applies when every char is in the range 32 to 255 and none is the
			// quote or a backslash: the text is just wrapped in quotes.
			if (string.IsNullOrEmpty(unquoted) || unquoted.All(q => (q >= 32 && q <= 255) && q != quoteChar && q != '\\'))
				return new StringBuilder().Append(quoteChar).Append(unquoted).Append(quoteChar).ToString();

			StringBuilder sb = new StringBuilder().Append(quoteChar);
			bool lastEscape = false;
			// Characters above 255 also send the text down this path, but the final branch copies
			// them unchanged.
			for (int i = 0; i < unquoted.Length; i++)
			{
				char c = unquoted[i];
				// A control character becomes a backslash plus unpadded uppercase hex, so a
				// newline becomes \A; lastEscape records that the next character may need a
				// separating space.
				if (c < 32)
				{
					sb.Append('\\').Append(((int)c).ToString("X"));
					lastEscape = true;
				}
				else if (c == quoteChar || c == '\\')
				{
					// An embedded quote or backslash is backslash-escaped and ends any pending hex escape.
					sb.Append('\\').Append(c);
					lastEscape = false;
				}
				else
				{
					// A space is inserted only when the next character is a hex digit that would
					// otherwise extend the escape: "a\nb" quotes to "a\A b", while "a\nx" quotes
					// to "a\Ax".
					if (lastEscape)
					{
						if (AsciiChar.IsHexDigit(c))
							sb.Append(' ');
						lastEscape = false;
					}
					sb.Append(c);
				}
			}
			return sb.Append(quoteChar).ToString();
		}

		/// <summary>
		/// Unquotes <see cref="QuoteString(string, char)"/>.
		/// </summary>
		/// <param name="quoted">Quoted string.</param>
		public static string UnquoteString(string quoted)
		{
			// Null and whitespace-only text are returned as they are, with null turned into empty.
			if (string.IsNullOrWhiteSpace(quoted))
				return quoted ?? string.Empty;
			char firstChar = quoted[0];
			if (firstChar == '"' || firstChar == '\'')
			{
				if (quoted.Length == 1)
					return string.Empty;
				// Matching quotes at both ends are removed; text with only an opening quote loses
				// just that quote, so 'abc gives abc.
				if (quoted[quoted.Length - 1] == firstChar)
					quoted = quoted.Substring(1, quoted.Length - 2);
				else
					quoted = quoted.Substring(1);
			}
			// Escapes are then decoded with the identifier rules, which turn \" back into a quote
			// and "\A " back into a newline, undoing QuoteString.
			return UnescapeIdentifier(quoted);
		}

		#endregion

		#region Simple internal methods

		/// <summary>
		/// Converts a BNF capture into a span. A capture that already carries a span is returned as
		/// is, and a single-token capture is rebuilt from its token. The capture index is used as
		/// the token offset for delimiters and program ids. Anything else gives null.
		/// </summary>
		public static ICssSpan FromCapture(BnfCapture capture, ITokenSource tokenSource)
		{
			if (capture.Data is ICssSpan)
				return capture.Data as ICssSpan;
			if (capture.Length == 1)
			{
				var token = tokenSource.Tokens[capture.Index];
				if (token.Value == ",")
					return CommaDelimiterAt(capture.Index);
				if (token.Value == "/")
					return SlashDelimiterAt(capture.Index);
				// Identifier and number tokens are re-parsed as keywords: a number only yields a
				// span when it is one of the 100 to 900 weight keywords. Spans from Parse carry
				// offsets from their own one-token reader, not the capture index.
				if (token.Class == SyntaxTokenClass.Ident || token.Class == SyntaxTokenClass.Number)
					return Parse(token.Value, CssValueTypes.Keyword);
				if (token.Class == SyntaxTokenClass.String)
					return Parse(token.Value, CssValueTypes.String);
				if (token.Class == SyntaxTokenClass.Uri)
					return Parse(token.Value, CssValueTypes.Url);
				if (token.Class == SyntaxTokenClass.ProgId)
					return new CssProgId(capture.Index, capture.Length, token.Value);
			}
			return null;
		}

		public static CssSpanSequence ToSequence(this ICssSpan span)
		{
			// Null becomes the empty sequence rather than a sequence holding null.
			return span == null ? CssSpanSequence.Empty : CssSpanSequence.Create(span);
		}

		#endregion

		#endregion

		#endregion

		#region Parse and Read methods

		/// <summary>
		/// Parses CSS value text.
		/// </summary>
		/// <param name="cssValueString">CSS value text.</param>
		/// <param name="types">Expected CSS data types.</param>
		public static ICssSpan Parse(string cssValueString, CssValueTypes types, CssValueFlags flags = CssValueFlags.None)
		{
			// Null or empty text returns null without lexing.
			if (string.IsNullOrEmpty(cssValueString))
				return null;
			var reader = SyntaxLexer.CreateReader(cssValueString);
			var span = Read(reader, types, flags);
			// The whole text must form a single value: when tokens remain after the first value,
			// as with "10px 5px", the result is null.
			return reader.EndOfStream ? span : null;
		}

		/// <summary>
		/// Reads CSS value.
		/// </summary>
		/// <param name="reader">Token reader.</param>
		/// <param name="types">Expected CSS data types.</param>
		public static ICssSpan Read(TokenReader reader, CssValueTypes types, CssValueFlags flags = CssValueFlags.None)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			ReadMethod readMethod;
			// Only the next token's class is inspected. Each reader tests the requested types
			// before consuming anything, and returns null when none apply.
			if (ClassToFunctionMap.TryGetValue(reader.Peek().Class, out readMethod))
				return readMethod(reader, types, flags);
			// If it goes through all of this junk, it's not a valid CSS value. >_<
			return null;
		}

		private static ICssSpan ReadOPERATOR(TokenReader reader, CssValueTypes types, CssValueFlags flags)
		{
			// Delimiters take precedence over line names when both are requested; an operator
			// other than comma, slash or a closing parenthesis then yields null.
			if ((types & CssValueTypes.Delimiter) == CssValueTypes.Delimiter)
			{
				if (reader.Read(","))
					return CommaDelimiterAt(reader.Position);
				if (reader.Read("/"))
					return SlashDelimiterAt(reader.Position);
				if (reader.Read(")"))
					return new CssFunctionDelimiterSpan(")", reader.Position);
			}
			else if ((types & CssValueTypes.LineNames) == CssValueTypes.LineNames)
			{
				// Reads a bracketed list of identifiers such as [first second] into a line-names
				// span. Empty brackets, a non-identifier inside, or a missing closing bracket
				// rewind to pos and give null.
				var pos = reader.Position;
				if (reader.Read("["))
				{
					var tokenOffset = reader.Position;
					List<string> names = null;
					while (reader.Read(SyntaxTokenClass.Ident))
					{
						if (names == null)
							names = new List<string>();
						names.Add(reader.Current.Value);
					}
					if (names != null && reader.Read("]"))
						return new CssLineNamesSpan(tokenOffset, reader.Position - tokenOffset + 1, names, null);
				}
				reader.Position = pos;
			}
			return null;
		}

		#region Distances

		private static ICssSpan ReadDIMENSION(TokenReader reader, CssValueTypes types, CssValueFlags flags)
		{
			// Only requests for one of the unit-bearing types are read as dimensions.
			if ((types & (CssValueTypes.Length | CssValueTypes.Angle | CssValueTypes.Time | CssValueTypes.Frequency | CssValueTypes.Resolution | CssValueTypes.Fraction)) != 0)
			{
				string dimension = reader.Read().Value;
				// Scans back from the end over ASCII letters to find where the unit starts; the
				// last character always belongs to the unit. For "12px" splitPos ends at 2, giving
				// "12" and "px"; for "1.5em" it gives "1.5" and "em".
				int splitPos = dimension.Length - 1;
				while (splitPos > 0 && AsciiChar.IsLetter(dimension[splitPos - 1]))
					splitPos--;
				if (splitPos > 0)
				{
					List<ErrorWithArguments> errors = null;
					// Flags such as Integer or ZeroOrGreater apply to the number part; a parse
					// failure leaves the value 0 with OutOfRangeNumber.
					decimal value = ParseDecimalNumber(dimension.Substring(0, splitPos), flags, reader, ref errors);
					string unitName = dimension.Substring(splitPos);
					var unit = CssUnit.FromString(unitName);
					// An unknown unit is still kept, wrapped in a new CssUnit that claims the
					// requested types, so the value round-trips with an UnknownUnit error. A known
					// unit of the wrong kind, such as an angle where only Length was asked, gets
					// UnitNotAlowed.
					if (unit == null)
					{
						CssSpanErrors.UnknownUnit.AddTo(ref errors, unitName);
						unit = new CssUnit(unitName, types, true, 1);
					}
					else if ((unit.ValueTypes & types) == 0)
					{
						CssSpanErrors.UnitNotAlowed.AddTo(ref errors, unitName);
					}
					return new CssDistanceSpan(reader.Position, 1, value, unit, errors);
				}
			}
			// types don't match CssDistance and CssUnit Types, so do not process as a distance.
			return null;
		}

		#endregion

		#region Functions

		private static ICssSpan ReadFUNCTION(TokenReader reader, CssValueTypes types, CssValueFlags flags)
		{
			// When only delimiters are wanted, the whole function-name token, parenthesis
			// included, becomes a delimiter span, which IsFunctionDelimiter recognises by its
			// trailing '('.
			if (types == CssValueTypes.Delimiter)
				return new CssFunctionDelimiterSpan(reader.Read().Value, reader.Position);

			string functionName = reader.Peek().Value;
			// Function tokens end with '(', which is dropped here: "-webkit-linear-gradient("
			// gives functionName "-webkit-linear-gradient" and unprefixedName "linear-gradient".
			functionName = functionName.Substring(0, functionName.Length - 1);
			string unprefixedName = UnprefixIdentifier(functionName);
			// Dispatch ignores case, but the readers receive unprefixedName in its original case.
			switch (unprefixedName.ToLowerInvariant())
			{
				#region Colors

				case "hsl":
				case "hsla":
				case "rgb":
				case "rgba": return ReadColorFunction(reader, types, flags, functionName, unprefixedName);

				#endregion
				#region Transforms

				case "matrix3d":
				case "perspective":
				case "rotate":
				case "rotate3d":
				case "rotatex":
				case "rotatey":
				case "rotatez":
				case "scale":
				case "scale3d":
				case "scalex":
				case "scaley":
				case "scalez":
				case "skew":
				case "skewx":
				case "skewy":
				case "translate":
				case "translate3d":
				case "translatex":
				case "translatey":
				case "translatez":
				case "matrix": return ReadTransformFunction(reader, types, flags, functionName, unprefixedName);

				#endregion
				#region Images

				case "linear-gradient":
				case "radial-gradient":
				case "repeating-linear-gradient":
				case "repeating-radial-gradient":
				case "gradient": return ReadImageFunction(reader, types, flags, functionName, unprefixedName);

				#endregion
				#region Filters

				case "alpha":
				case "blur":
				case "brightness":
				case "chrome":
				case "contrast":
				case "drop-shadow":
				case "grayscale":
				case "hue-rotate":
				case "invert":
				case "opacity":
				case "saturate":
				case "sepia": return ReadFilterFunction(reader, types, flags, functionName, unprefixedName);

				#endregion
				#region Shapes

				case "rect": return ReadShapeFunction(reader, types, flags, functionName, unprefixedName);

				#endregion
				#region Timing Functions

				case "cubic-bezier":
				case "steps": return ReadTimingFunction(reader, types, flags, functionName, unprefixedName);

				#endregion
				#region Various other methods

				case "counter":
				case "counters": return ReadStringFunction(reader, types, flags, functionName, unprefixedName);


				case "calc": return ReadCalcFunction(reader, types, flags, functionName, unprefixedName);
				case "attr": return ReadAttrFunction(reader, types, flags, functionName, unprefixedName);

				case "minmax":
				case "fit-content":
				case "repeat":
					// These functions are read only when Identifier is requested, and are then
					// kept as raw tokens without validation.
					if ((types & CssValueTypes.Identifier) != CssValueTypes.Identifier)
						return null;
					return ReadUnknownFunction(reader, types, flags, functionName, unprefixedName, null);

				#endregion
				#region Not-implemented

				case "expression":
					return ReadUnknownFunction(reader, types, flags, functionName, unprefixedName, null);

				// Font function in CSS Fonts. Non-SVG only.
				case "format":
				// Returns null without consuming the function token.
				case "local": return null;

				#endregion
				#region Unknown function handling

				default:
					// Any unrecognised name is kept as raw tokens with an UnknownFunction error,
					// whatever types were requested.
					return ReadUnknownFunction(reader, types, flags, functionName, unprefixedName, CssSpanErrors.UnknownFunction);

					#endregion
			}
		}

		private static ICssSpan ReadTransformFunction(TokenReader reader, CssValueTypes types, CssValueFlags flags, string functionName, string unprefixedName)
		{
			// Each of these wrappers checks its own type bit, then validates against its grammar
			// library. If no rule has the name or the grammar fails, the call falls back to raw
			// tokens.
			if ((types & CssValueTypes.TransformFunction) == 0)
				return null;
			return ReadValidatedFunction(reader, types, flags, functionName, unprefixedName, TransformFunctionLibrary);
		}

		private static void InitializeReadTransformFunction()
		{
			// ReadValidatedFunction looks rules up by the unprefixed name as ReadFUNCTION passes
			// it, so rule names must match those names. matrix takes exactly 6 numbers and
			// matrix3d exactly 16, comma-separated.
			TransformFunctionLibrary = CssSpanBnfLibrary.CreateLibraryOrThrow(
				@"matrix: <number> [, <number> ]{5,5};
				translate: <translation-value>#;
				translateX: <translation-value>;
				translateY: <translation-value>;
				scale: <number>#;
				scaleX: <number>#;
				scaleY: <number>#;
				rotate: <angle>#;
				skew: <angle>#;
				skewX: <angle>;
				skewY: <angle>;
				matrix3d: <number> [, <number> ]{15,15};
				translate3d: <translation-value> , <translation-value> , <length>;
				translateZ: <length>;
				scale3d: <number> , <number> , <number>;
				scaleZ: <number>;
				rotate3d: <number> , <number> , <number> , <angle>;
				rotateX: <angle>;
				rotateY: <angle>;
				rotateZ: <angle>;
				perspective: <length>;
				'translation-value': <length> | <number> | <percentage>;");
		}

		/// <summary>
		/// Gets the parsed transform function library.
		/// </summary>
		private static BnfLibrary TransformFunctionLibrary;

		private static ICssSpan ReadFilterFunction(TokenReader reader, CssValueTypes types, CssValueFlags flags, string functionName, string unprefixedName)
		{
			if ((types & CssValueTypes.FilterFunction) == 0)
				return null;
			return ReadValidatedFunction(reader, types, flags, functionName, unprefixedName, FilterFunctionLibrary);
		}

		private static void InitializeReadFilterFunction()
		{
			// Names routed here that have no rule in this library, such as alpha and chrome, find
			// no compiled function and are kept as raw tokens.
			FilterFunctionLibrary = CssSpanBnfLibrary.CreateLibraryOrThrow(
				@"blur: <length>;
				brightness: <number> | <percentage>;
				contrast: <number> | <percentage>;
				custom: <IDENT> [ , <value> ]*;
				drop-shadow: <length>{2,3} <color>?;
				grayscale: <number> | <percentage>;
				hue-rotate: <angle>;
				invert: <number> | <percentage>;
				opacity: <number> | <percentage>;
				saturate: <number> | <percentage>;
				sepia: <number> | <percentage>;");
		}

		/// <summary>
		/// Gets the parsed filter function library.
		/// </summary>
		private static BnfLibrary FilterFunctionLibrary;

		private static ICssSpan ReadShapeFunction(TokenReader reader, CssValueTypes types, CssValueFlags flags, string functionName, string unprefixedName)
		{
			if ((types & CssValueTypes.ShapeFunction) == 0)
				return null;
			return ReadValidatedFunction(reader, types, flags, functionName, unprefixedName, ShapeFunctionLibrary);
		}

		private static void InitializeReadShapeFunction()
		{
			// Four values, each a length or auto, with every comma optional, so both space- and
			// comma-separated lists fit this rule.
			ShapeFunctionLibrary = CssSpanBnfLibrary.CreateLibraryOrThrow(
				@"clip: [ <length> | auto ] ,? [ <length> | auto ] ,? [ <length> | auto ] ,? [ <length> | auto ];");
		}

		/// <summary>
		/// Gets the parsed shape function library.
		/// </summary>
		private static BnfLibrary ShapeFunctionLibrary;

		private static ICssSpan ReadTimingFunction(TokenReader reader, CssValueTypes types, CssValueFlags flags, string functionName, string unprefixedName)
		{
			if ((types & CssValueTypes.TimingFunction) == 0)
				return null;
			return ReadValidatedFunction(reader, types, flags, functionName, unprefixedName, TimingFunctionLibrary);
		}

		private static void InitializeReadTimingFunction()
		{
			// steps takes an integer with an optional start or end keyword; cubic-bezier takes
			// exactly four comma-separated numbers.
			TimingFunctionLibrary = CssSpanBnfLibrary.CreateLibraryOrThrow(
				@"steps: <integer> [, [ start | end ] ]?;
				cubic-bezier: <number>, <number>, <number>, <number>;");
		}

		/// <summary>
		/// Gets the parsed timing function library.
		/// </summary>
		private static BnfLibrary TimingFunctionLibrary;

		private static ICssSpan ReadStringFunction(TokenReader reader, CssValueTypes types, CssValueFlags flags, string functionName, string unprefixedName)
		{
			// counter() and counters() are accepted only where String is requested, and are kept
			// as raw tokens typed String.
			if ((types & CssValueTypes.String) == CssValueTypes.String)
				return ReadUnknownFunction(reader, CssValueTypes.String, flags, functionName, unprefixedName, null);
			return null;
		}

		private static ICssSpan ReadCalcFunction(TokenReader reader, CssValueTypes types, CssValueFlags flags, string functionName, string unprefixedName)
		{
			// calc() is kept unevaluated as raw tokens when any numeric type was requested, and
			// the span reports the full requested type mask.
			if ((types & (CssValueTypes.Number | CssValueTypes.Percentage | CssValueTypes.Length | CssValueTypes.Angle | CssValueTypes.Time | CssValueTypes.Frequency | CssValueTypes.Resolution | CssValueTypes.Fraction)) != 0)
				return ReadUnknownFunction(reader, types, flags, functionName, unprefixedName, null);
			return null;
		}

		private static ICssSpan ReadAttrFunction(TokenReader reader, CssValueTypes types, CssValueFlags flags, string functionName, string unprefixedName)
		{
			// attr() is accepted only where String is requested, and is kept as raw tokens typed
			// String.
			if ((types & CssValueTypes.String) == CssValueTypes.String)
				return ReadUnknownFunction(reader, CssValueTypes.String, flags, functionName, unprefixedName, null);
			return null;
		}

		private static ICssSpan ReadToggleFunction(TokenReader reader, CssValueTypes types, CssValueFlags flags, string functionName, string unprefixedName)
		{
			// Keeps the function as raw tokens with no validation and no error.
			return ReadUnknownFunction(reader, types, flags, functionName, unprefixedName, null);
		}

		/// <summary>
		/// Validates a function's parameters against the rule named after it. On success the span
		/// keeps the parsed parameter spans. When the rule is missing or the grammar fails, the
		/// reader is rewound to the function token, and ReadUnknownFunction keeps raw tokens with
		/// no error.
		/// </summary>
		private static ICssSpan ReadValidatedFunction(TokenReader reader, CssValueTypes types, CssValueFlags flags, string functionName, string unprefixedName, BnfLibrary library)
		{
			BnfCompiledFunction compiledFunction = null;
			if (library.TryGetCompiledFunction(unprefixedName, out compiledFunction))
			{
				int restorePosition = reader.Position;
				reader.Read();
				int tokenOffset = reader.Position;
				var result = compiledFunction.Invoke(reader);
				if (result.Success)
				{
					ErrorWithArguments[] errors;
					// If we don't have valid function close, it's an error, but we'll continue anyway since there's probably a missing semicolon.
					if (reader.Read(")"))
						errors = null;
					else
						errors = new ErrorWithArguments[] { CssSpanErrors.MissingClosingBrace.SetArguments() };

					// The count runs from tokenOffset to the current position, which includes the
					// closing parenthesis when it was read.
					return new CssFunctionSpanWithParameters(tokenOffset, reader.Position - tokenOffset + 1, functionName, types, CssSpanSequence.Create(result.Captures, reader), errors);
				}

				reader.Position = restorePosition;
			}
			return ReadUnknownFunction(reader, types, flags, functionName, unprefixedName, null);
		}

		/// <summary>
		/// Consumes a function call as raw tokens by tracking parenthesis depth. The first token
		/// read is the function token, which raises the depth to 1. Each nested function token or
		/// '(' adds one, each ')' removes one, and the loop stops when the depth returns to 0. For
		/// foo(1, (2)) the depth goes 1, 2, 1, 0, and the stored tokens are 1 , ( 2 ).
		/// </summary>
		private static ICssSpan ReadUnknownFunction(TokenReader reader, CssValueTypes types, CssValueFlags flags, string functionName, string unprefixedName, ErrorIdentity1 errorToReport)
		{
			// Store the current position and the number of child functions we're in.
			int tokenOffset = reader.PeekPosition;
			int functionLevel = 0;
			Token token;
			while ((token = reader.Read()))
			{
				if (token.Value == "(" || token.Class == SyntaxTokenClass.Function)
				{
					functionLevel++;
					continue;
				}
				if (token.Value == ")")
				{
					if (--functionLevel == 0)
						break;
				}
			}

			int tokenCount = reader.Position - tokenOffset + 1;
			List<ErrorWithArguments> errors = null;

			// Error only occurs if we're allowed to report unknown functions (depends on error assignment in caller).
			if (errorToReport != null)
				errorToReport.AddTo(ref errors, functionName);
			// If no token returned, then we're at the end of the input but missing a closing bracket for the last function.
			if (token.Value == null)
			{
				CssSpanErrors.MissingClosingBrace.AddTo(ref errors);
				// Tricky because we faked the position of the last token, and do not want to send back "fake" tokens.
				tokenCount++;
			}
			// Parameter tokens skip the function token at the front and the closing parenthesis at
			// the end, hence offset + 1 and count - 2.
			return new CssFunctionSpanWithTokens(tokenOffset, tokenCount, functionName, types, reader.ToArray(tokenOffset + 1, tokenCount - 2), errors);
		}

		#endregion

		#region Hex colors

		private static ICssSpan ReadHASH(TokenReader reader, CssValueTypes types, CssValueFlags flags)
		{
			if ((types & CssValueTypes.Color) == CssValueTypes.Color)
			{
				// The token text includes the leading '#'.
				var hexColor = reader.Read().Value;
				var colorFormat = CssColorFormat.Hex6;
				ErrorWithArguments[] errors = null;
				// #abc expands to #aabbcc and is marked Hex3 so it prints in short form again. Any
				// length other than 4 or 7 characters, such as #abcd, is flagged InvalidColorCode.
				if (hexColor.Length == 4)
				{
					colorFormat = CssColorFormat.Hex3;
					hexColor = new string(new[] { '#', hexColor[1], hexColor[1], hexColor[2], hexColor[2], hexColor[3], hexColor[3] });
				}
				else if (hexColor.Length != 7)
				{
					errors = new ErrorWithArguments[] { CssSpanErrors.InvalidColorCode.SetArguments(hexColor) };
				}

				// Clip less than 6 hex digits, don't clip more than 6 hex digits.
				var hexString = hexColor.Substring(1, Math.Min(hexColor.Length - 1, 6));
				// Non-hex digits are flagged only when the length was acceptable, so a span
				// carries at most one InvalidColorCode.
				if (!hexString.All(AsciiChar.IsHexDigit) && errors == null)
					errors = new ErrorWithArguments[] { CssSpanErrors.InvalidColorCode.SetArguments(hexColor) };

				// Any error leaves the value at 0, which is opaque black. Otherwise up to six
				// digits are converted and alpha is forced to FF, so #ff8000 becomes 0xFFFF8000.
				var hexValue = errors == null ? Convert.ToUInt32(hexColor.Substring(1, Math.Min(hexColor.Length - 1, 6)), 16) : 0;
				return new CssHexColorSpan(reader.Position, 1, 0xFF000000 | hexValue, colorFormat, errors);
			}
			return null;
		}

		#endregion

		#region Keywords and Identifiers

		private static ICssSpan ReadIDENT(TokenReader reader, CssValueTypes types, CssValueFlags flags)
		{
			// Cached keywords are tried first, but only when their own types overlap the request.
			// inherit is returned for a Keyword request, while under an Identifier-only request
			// this block is skipped and the identifier branch below handles it.
			if ((types & (CssValueTypes.Keyword | CssValueTypes.Color | CssValueTypes.TimingFunction)) != 0)
			{
				ICssSpan formatter;
				// The cache compares case-insensitively, so RED also hits.
				if (KnownKeywords.TryGetValue(reader.Peek().Value, out formatter))
				{
					if ((formatter.ValueTypes & types) != 0)
					{
						reader.Read();
						// Cached instances are shared, so the offset is set on a clone and the
						// cached span is left as it was.
						return formatter.SetTokenOffset(reader.Position);
					}
				}
			}
			// Font family names made of several identifiers are joined into one span: Times New
			// Roman becomes a single CssFontFamilySpan holding the words and the whitespace
			// between them. A lone identifier becomes a plain CssIdentifierSpan.
			if ((types & CssValueTypes.FontFamily) == CssValueTypes.FontFamily)
			{
				var keyword = reader.Read().Value;
				var offset = reader.Position;
				if (reader.Peek().Class != SyntaxTokenClass.Ident)
					return new CssIdentifierSpan(reader.Position, 1, keyword);

				var sb = new StringBuilder(keyword);
				Token token;
				// PeekMinor is used so whitespace and comment tokens between the words are seen
				// and copied into the name; any other token ends it.
				while ((token = reader.PeekMinor()))
				{
					// Whitespace and comments between the words are kept.
					if (token.Class == TokenClass.WhiteSpace || token.Class == TokenClass.Comment)
					{
						reader.Position++;
						sb.Append(token.Value);
					}
					else if (token.Class == SyntaxTokenClass.Ident)
					{
						reader.Position++;
						sb.Append(token.Value);
					}
					else
						break;
				}
				// The count spans every token from the first word through the last one consumed.
				return new CssFontFamilySpan(offset, reader.Position - offset + 1, sb.ToString());
			}
			if ((types & CssValueTypes.Keyword) == CssValueTypes.Keyword)
			{
				var keyword = reader.Read().Value;
				// Unknown words are added to the shared keyword cache and then cloned with the
				// current offset.
				return KnownKeywords.GetOrAdd(keyword, str => new CssKeywordSpan(0, 1, str)).SetTokenOffset(reader.Position);
			}
			if ((types & CssValueTypes.Identifier) == CssValueTypes.Identifier)
			{
				// The token text is stored as it appears, escapes included.
				var identifier = reader.Read().Value;
				return new CssIdentifierSpan(reader.Position, 1, identifier);
			}
			return null;
		}

		/// <summary>
		/// Known CSS keywords, including named colors, system colors, timing functions and font weights.
		/// </summary>
		private static readonly ConcurrentDictionary<string, ICssSpan> KnownKeywords = new ConcurrentDictionary<string, ICssSpan>(new Dictionary<string, ICssSpan>(StringComparer.OrdinalIgnoreCase)
		{
			#region CSS Color Constants

			{ "aliceblue", new CssNamedColorConstantSpan("aliceblue", 0xfff0f8ff) },
			{ "antiquewhite", new CssNamedColorConstantSpan("antiquewhite", 0xfffaebd7) },
			{ "aqua", new CssNamedColorConstantSpan("aqua", 0xff00ffff) },
			{ "aquamarine", new CssNamedColorConstantSpan("aquamarine", 0xff7fffd4) },
			{ "azure", new CssNamedColorConstantSpan("azure", 0xfff0ffff) },
			{ "beige", new CssNamedColorConstantSpan("beige", 0xfff5f5dc) },
			{ "bisque", new CssNamedColorConstantSpan("bisque", 0xffffe4c4) },
			{ "black", new CssNamedColorConstantSpan("black", 0xff000000) },
			{ "blanchedalmond", new CssNamedColorConstantSpan("blanchedalmond", 0xffffebcd) },
			{ "blue", new CssNamedColorConstantSpan("blue", 0xff0000ff) },
			{ "blueviolet", new CssNamedColorConstantSpan("blueviolet", 0xff8a2be2) },
			{ "brown", new CssNamedColorConstantSpan("brown", 0xffa52a2a) },
			{ "burlywood", new CssNamedColorConstantSpan("burlywood", 0xffdeb887) },
			{ "cadetblue", new CssNamedColorConstantSpan("cadetblue", 0xff5f9ea0) },
			{ "chartreuse", new CssNamedColorConstantSpan("chartreuse", 0xff7fff00) },
			{ "chocolate", new CssNamedColorConstantSpan("chocolate", 0xffd2691e) },
			{ "coral", new CssNamedColorConstantSpan("coral", 0xffff7f50) },
			{ "cornflowerblue", new CssNamedColorConstantSpan("cornflowerblue", 0xff6495ed) },
			{ "cornsilk", new CssNamedColorConstantSpan("cornsilk", 0xfffff8dc) },
			{ "crimson", new CssNamedColorConstantSpan("crimson", 0xffdc143c) },
			{ "currentColor", new CssNamedColorSpan("currentColor") },
			{ "cyan", new CssNamedColorConstantSpan("cyan", 0xff00ffff) },
			{ "darkblue", new CssNamedColorConstantSpan("darkblue", 0xff00008b) },
			{ "darkcyan", new CssNamedColorConstantSpan("darkcyan", 0xff008b8b) },
			{ "darkgoldenrod", new CssNamedColorConstantSpan("darkgoldenrod", 0xffb8860b) },
			{ "darkgray", new CssNamedColorConstantSpan("darkgray", 0xffa9a9a9) },
			{ "darkgrey", new CssNamedColorConstantSpan("darkgrey", 0xffa9a9a9) },
			{ "darkgreen", new CssNamedColorConstantSpan("darkgreen", 0xff006400) },
			{ "darkkhaki", new CssNamedColorConstantSpan("darkkhaki", 0xffbdb76b) },
			{ "darkmagenta", new CssNamedColorConstantSpan("darkmagenta", 0xff8b008b) },
			{ "darkolivegreen", new CssNamedColorConstantSpan("darkolivegreen", 0xff556b2f) },
			{ "darkorange", new CssNamedColorConstantSpan("darkorange", 0xffff8c00) },
			{ "darkorchid", new CssNamedColorConstantSpan("darkorchid", 0xff9932cc) },
			{ "darkred", new CssNamedColorConstantSpan("darkred", 0xff8b0000) },
			{ "darksalmon", new CssNamedColorConstantSpan("darksalmon", 0xffe9967a) },
			{ "darkseagreen", new CssNamedColorConstantSpan("darkseagreen", 0xff8fbc8f) },
			{ "darkslateblue", new CssNamedColorConstantSpan("darkslateblue", 0xff483d8b) },
			{ "darkslategray", new CssNamedColorConstantSpan("darkslategray", 0xff2f4f4f) },
			{ "darkslategrey", new CssNamedColorConstantSpan("darkslategrey", 0xff2f4f4f) },
			{ "darkturquoise", new CssNamedColorConstantSpan("darkturquoise", 0xff00ced1) },
			{ "darkviolet", new CssNamedColorConstantSpan("darkviolet", 0xff9400d3) },
			{ "deeppink", new CssNamedColorConstantSpan("deeppink", 0xffff1493) },
			{ "deepskyblue", new CssNamedColorConstantSpan("deepskyblue", 0xff00bfff) },
			{ "dimgray", new CssNamedColorConstantSpan("dimgray", 0xff696969) },
			{ "dimgrey", new CssNamedColorConstantSpan("dimgrey", 0xff696969) },
			{ "dodgerblue", new CssNamedColorConstantSpan("dodgerblue", 0xff1e90ff) },
			{ "firebrick", new CssNamedColorConstantSpan("firebrick", 0xffb22222) },
			{ "floralwhite", new CssNamedColorConstantSpan("floralwhite", 0xfffffaf0) },
			{ "forestgreen", new CssNamedColorConstantSpan("forestgreen", 0xff228b22) },
			{ "fuchsia", new CssNamedColorConstantSpan("fuchsia", 0xffff00ff) },
			{ "gainsboro", new CssNamedColorConstantSpan("gainsboro", 0xffdcdcdc) },
			{ "ghostwhite", new CssNamedColorConstantSpan("ghostwhite", 0xfff8f8ff) },
			{ "gold", new CssNamedColorConstantSpan("gold", 0xffffd700) },
			{ "goldenrod", new CssNamedColorConstantSpan("goldenrod", 0xffdaa520) },
			{ "gray", new CssNamedColorConstantSpan("gray", 0xff808080) },
			{ "grey", new CssNamedColorConstantSpan("grey", 0xff808080) },
			{ "green", new CssNamedColorConstantSpan("green", 0xff008000) },
			{ "greenyellow", new CssNamedColorConstantSpan("greenyellow", 0xffadff2f) },
			{ "honeydew", new CssNamedColorConstantSpan("honeydew", 0xfff0fff0) },
			{ "hotpink", new CssNamedColorConstantSpan("hotpink", 0xffff69b4) },
			{ "indianred", new CssNamedColorConstantSpan("indianred", 0xffcd5c5c) },
			{ "indigo", new CssNamedColorConstantSpan("indigo", 0xff4b0082) },
			{ "ivory", new CssNamedColorConstantSpan("ivory", 0xfffffff0) },
			{ "khaki", new CssNamedColorConstantSpan("khaki", 0xfff0e68c) },
			{ "lavender", new CssNamedColorConstantSpan("lavender", 0xffe6e6fa) },
			{ "lavenderblush", new CssNamedColorConstantSpan("lavenderblush", 0xfffff0f5) },
			{ "lawngreen", new CssNamedColorConstantSpan("lawngreen", 0xff7cfc00) },
			{ "lemonchiffon", new CssNamedColorConstantSpan("lemonchiffon", 0xfffffacd) },
			{ "lightblue", new CssNamedColorConstantSpan("lightblue", 0xffadd8e6) },
			{ "lightcoral", new CssNamedColorConstantSpan("lightcoral", 0xfff08080) },
			{ "lightcyan", new CssNamedColorConstantSpan("lightcyan", 0xffe0ffff) },
			{ "lightgoldenrodyellow", new CssNamedColorConstantSpan("lightgoldenrodyellow", 0xfffafad2) },
			{ "lightgray", new CssNamedColorConstantSpan("lightgray", 0xffd3d3d3) },
			{ "lightgrey", new CssNamedColorConstantSpan("lightgrey", 0xffd3d3d3) },
			{ "lightgreen", new CssNamedColorConstantSpan("lightgreen", 0xff90ee90) },
			{ "lightpink", new CssNamedColorConstantSpan("lightpink", 0xffffb6c1) },
			{ "lightsalmon", new CssNamedColorConstantSpan("lightsalmon", 0xffffa07a) },
			{ "lightseagreen", new CssNamedColorConstantSpan("lightseagreen", 0xff20b2aa) },
			{ "lightskyblue", new CssNamedColorConstantSpan("lightskyblue", 0xff87cefa) },
			{ "lightslategray", new CssNamedColorConstantSpan("lightslategray", 0xff778899) },
			{ "lightslategrey", new CssNamedColorConstantSpan("lightslategrey", 0xff778899) },
			{ "lightsteelblue", new CssNamedColorConstantSpan("lightsteelblue", 0xffb0c4de) },
			{ "lightyellow", new CssNamedColorConstantSpan("lightyellow", 0xffffffe0) },
			{ "lime", new CssNamedColorConstantSpan("lime", 0xff00ff00) },
			{ "limegreen", new CssNamedColorConstantSpan("limegreen", 0xff32cd32) },
			{ "linen", new CssNamedColorConstantSpan("linen", 0xfffaf0e6) },
			{ "magenta", new CssNamedColorConstantSpan("magenta", 0xffff00ff) },
			{ "maroon", new CssNamedColorConstantSpan("maroon", 0xff800000) },
			{ "mediumaquamarine", new CssNamedColorConstantSpan("mediumaquamarine", 0xff66cdaa) },
			{ "mediumblue", new CssNamedColorConstantSpan("mediumblue", 0xff0000cd) },
			{ "mediumorchid", new CssNamedColorConstantSpan("mediumorchid", 0xffba55d3) },
			{ "mediumpurple", new CssNamedColorConstantSpan("mediumpurple", 0xff9370db) },
			{ "mediumseagreen", new CssNamedColorConstantSpan("mediumseagreen", 0xff3cb371) },
			{ "mediumslateblue", new CssNamedColorConstantSpan("mediumslateblue", 0xff7b68ee) },
			{ "mediumspringgreen", new CssNamedColorConstantSpan("mediumspringgreen", 0xff00fa9a) },
			{ "mediumturquoise", new CssNamedColorConstantSpan("mediumturquoise", 0xff48d1cc) },
			{ "mediumvioletred", new CssNamedColorConstantSpan("mediumvioletred", 0xffc71585) },
			{ "midnightblue", new CssNamedColorConstantSpan("midnightblue", 0xff191970) },
			{ "mintcream", new CssNamedColorConstantSpan("mintcream", 0xfff5fffa) },
			{ "mistyrose", new CssNamedColorConstantSpan("mistyrose", 0xffffe4e1) },
			{ "moccasin", new CssNamedColorConstantSpan("moccasin", 0xffffe4b5) },
			{ "navajowhite", new CssNamedColorConstantSpan("navajowhite", 0xffffdead) },
			{ "navy", new CssNamedColorConstantSpan("navy", 0xff000080) },
			{ "oldlace", new CssNamedColorConstantSpan("oldlace", 0xfffdf5e6) },
			{ "olive", new CssNamedColorConstantSpan("olive", 0xff808000) },
			{ "olivedrab", new CssNamedColorConstantSpan("olivedrab", 0xff6b8e23) },
			{ "orange", new CssNamedColorConstantSpan("orange", 0xffffa500) },
			{ "orangered", new CssNamedColorConstantSpan("orangered", 0xffff4500) },
			{ "orchid", new CssNamedColorConstantSpan("orchid", 0xffda70d6) },
			{ "palegoldenrod", new CssNamedColorConstantSpan("palegoldenrod", 0xffeee8aa) },
			{ "palegreen", new CssNamedColorConstantSpan("palegreen", 0xff98fb98) },
			{ "paleturquoise", new CssNamedColorConstantSpan("paleturquoise", 0xffafeeee) },
			{ "palevioletred", new CssNamedColorConstantSpan("palevioletred", 0xffdb7093) },
			{ "papayawhip", new CssNamedColorConstantSpan("papayawhip", 0xffffefd5) },
			{ "peachpuff", new CssNamedColorConstantSpan("peachpuff", 0xffffdab9) },
			{ "peru", new CssNamedColorConstantSpan("peru", 0xffcd853f) },
			{ "pink", new CssNamedColorConstantSpan("pink", 0xffffc0cb) },
			{ "plum", new CssNamedColorConstantSpan("plum", 0xffdda0dd) },
			{ "powderblue", new CssNamedColorConstantSpan("powderblue", 0xffb0e0e6) },
			{ "purple", new CssNamedColorConstantSpan("purple", 0xff800080) },
			{ "red", new CssNamedColorConstantSpan("red", 0xffff0000) },
			{ "rosybrown", new CssNamedColorConstantSpan("rosybrown", 0xffbc8f8f) },
			{ "royalblue", new CssNamedColorConstantSpan("royalblue", 0xff4169e1) },
			{ "saddlebrown", new CssNamedColorConstantSpan("saddlebrown", 0xff8b4513) },
			{ "salmon", new CssNamedColorConstantSpan("salmon", 0xfffa8072) },
			{ "sandybrown", new CssNamedColorConstantSpan("sandybrown", 0xfff4a460) },
			{ "seagreen", new CssNamedColorConstantSpan("seagreen", 0xff2e8b57) },
			{ "seashell", new CssNamedColorConstantSpan("seashell", 0xfffff5ee) },
			{ "sienna", new CssNamedColorConstantSpan("sienna", 0xffa0522d) },
			{ "silver", new CssNamedColorConstantSpan("silver", 0xffc0c0c0) },
			{ "skyblue", new CssNamedColorConstantSpan("skyblue", 0xff87ceeb) },
			{ "slateblue", new CssNamedColorConstantSpan("slateblue", 0xff6a5acd) },
			{ "slategray", new CssNamedColorConstantSpan("slategray", 0xff708090) },
			{ "slategrey", new CssNamedColorConstantSpan("slategrey", 0xff708090) },
			{ "snow", new CssNamedColorConstantSpan("snow", 0xfffffafa) },
			{ "springgreen", new CssNamedColorConstantSpan("springgreen", 0xff00ff7f) },
			{ "steelblue", new CssNamedColorConstantSpan("steelblue", 0xff4682b4) },
			{ "tan", new CssNamedColorConstantSpan("tan", 0xffd2b48c) },
			{ "teal", new CssNamedColorConstantSpan("teal", 0xff008080) },
			{ "thistle", new CssNamedColorConstantSpan("thistle", 0xffd8bfd8) },
			{ "tomato", new CssNamedColorConstantSpan("tomato", 0xffff6347) },
			{ "transparent", new CssNamedColorConstantSpan("transparent", 0x00000000) },
			{ "turquoise", new CssNamedColorConstantSpan("turquoise", 0xff40e0d0) },
			{ "violet", new CssNamedColorConstantSpan("violet", 0xffee82ee) },
			{ "wheat", new CssNamedColorConstantSpan("wheat", 0xfff5deb3) },
			{ "white", new CssNamedColorConstantSpan("white", 0xffffffff) },
			{ "whitesmoke", new CssNamedColorConstantSpan("whitesmoke", 0xfff5f5f5) },
			{ "yellow", new CssNamedColorConstantSpan("yellow", 0xffffff00) },
			{ "yellowgreen", new CssNamedColorConstantSpan("yellowgreen", 0xff9acd32) },

			#endregion
			#region CSS System Color Keywords

			{ "ActiveBorder", new CssNamedColorSpan("ActiveBorder") },
			{ "ActiveCaption", new CssNamedColorSpan("ActiveCaption") },
			{ "AppWorkspace", new CssNamedColorSpan("AppWorkspace") },
			{ "Background", new CssNamedColorSpan("Background") },
			{ "ButtonFace", new CssNamedColorSpan("ButtonFace") },
			{ "ButtonHighlight", new CssNamedColorSpan("ButtonHighlight") },
			{ "ButtonShadow", new CssNamedColorSpan("ButtonShadow") },
			{ "ButtonText", new CssNamedColorSpan("ButtonText") },
			{ "CaptionText", new CssNamedColorSpan("CaptionText") },
			{ "GrayText", new CssNamedColorSpan("GrayText") },
			{ "Highlight", new CssNamedColorSpan("Highlight") },
			{ "HighlightText", new CssNamedColorSpan("HighlightText") },
			{ "InactiveBorder", new CssNamedColorSpan("InactiveBorder") },
			{ "InactiveCaption", new CssNamedColorSpan("InactiveCaption") },
			{ "InactiveCaptionText", new CssNamedColorSpan("InactiveCaptionText") },
			{ "InfoBackground", new CssNamedColorSpan("InfoBackground") },
			{ "InfoText", new CssNamedColorSpan("InfoText") },
			{ "Menu", new CssNamedColorSpan("Menu") },
			{ "MenuText", new CssNamedColorSpan("MenuText") },
			{ "Scrollbar", new CssNamedColorSpan("Scrollbar") },
			{ "ThreeDDarkShadow", new CssNamedColorSpan("ThreeDDarkShadow") },
			{ "ThreeDFace", new CssNamedColorSpan("ThreeDFace") },
			{ "ThreeDHighlight", new CssNamedColorSpan("ThreeDHighlight") },
			{ "ThreeDLightShadow", new CssNamedColorSpan("ThreeDLightShadow") },
			{ "ThreeDShadow", new CssNamedColorSpan("ThreeDShadow") },
			{ "Window", new CssNamedColorSpan("Window") },
			{ "WindowFrame", new CssNamedColorSpan("WindowFrame") },
			{ "WindowText", new CssNamedColorSpan("WindowText") },

			#endregion
			#region CSS Browser-Speicfic System Color Keywords

			// WebKit-specific
			{ "-webkit-activelink", new CssNamedColorSpan("-webkit-activelink") },
			{ "-webkit-focus-ring-color", new CssNamedColorSpan("-webkit-focus-ring-color") },
			{ "-webkit-link", new CssNamedColorSpan("-webkit-link") },
			{ "-webkit-text", new CssNamedColorSpan("-webkit-text") },

			// Gecko-specific
			{ "-moz-activehyperlinktext", new CssNamedColorSpan("-moz-activehyperlinktext") },
			{ "-moz-hyperlinktext", new CssNamedColorSpan("-moz-hyperlinktext") },
			{ "-moz-visitedhyperlinktext", new CssNamedColorSpan("-moz-visitedhyperlinktext") },
			{ "-moz-buttondefault", new CssNamedColorSpan("-moz-buttondefault") },
			{ "-moz-buttonhoverface", new CssNamedColorSpan("-moz-buttonhoverface") },
			{ "-moz-buttonhovertext", new CssNamedColorSpan("-moz-buttonhovertext") },
			{ "-moz-cellhighlight", new CssNamedColorSpan("-moz-cellhighlight") },
			{ "-moz-cellhighlighttext", new CssNamedColorSpan("-moz-cellhighlighttext") },
			{ "-moz-field", new CssNamedColorSpan("-moz-field") },
			{ "-moz-fieldtext", new CssNamedColorSpan("-moz-fieldtext") },
			{ "-moz-dialog", new CssNamedColorSpan("-moz-dialog") },
			{ "-moz-dialogtext", new CssNamedColorSpan("-moz-dialogtext") },
			{ "-moz-dragtargetzone", new CssNamedColorSpan("-moz-dragtargetzone") },
			{ "-moz-mac-accentdarkestshadow", new CssNamedColorSpan("-moz-mac-accentdarkestshadow") },
			{ "-moz-mac-accentdarkshadow", new CssNamedColorSpan("-moz-mac-accentdarkshadow") },
			{ "-moz-mac-accentface", new CssNamedColorSpan("-moz-mac-accentface") },
			{ "-moz-mac-accentlightesthighlight", new CssNamedColorSpan("-moz-mac-accentlightesthighlight") },
			{ "-moz-mac-accentlightshadow", new CssNamedColorSpan("-moz-mac-accentlightshadow") },
			{ "-moz-mac-accentregularhighlight", new CssNamedColorSpan("-moz-mac-accentregularhighlight") },
			{ "-moz-mac-accentregularshadow", new CssNamedColorSpan("-moz-mac-accentregularshadow") },
			{ "-moz-mac-focusring", new CssNamedColorSpan("-moz-mac-focusring") },
			{ "-moz-mac-menuselect", new CssNamedColorSpan("-moz-mac-menuselect") },
			{ "-moz-mac-menushadow", new CssNamedColorSpan("-moz-mac-menushadow") },
			{ "-moz-mac-menutextselect", new CssNamedColorSpan("-moz-mac-menutextselect") },
			{ "-moz-menuhover", new CssNamedColorSpan("-moz-menuhover") },
			{ "-moz-menuhovertext", new CssNamedColorSpan("-moz-menuhovertext") },

			#endregion
			#region Keywords

			// Timing Functions
			{ "linear", new CssTimingFunctionKeywordSpan("linear") },
			{ "ease", new CssTimingFunctionKeywordSpan("ease") },
			{ "ease-in", new CssTimingFunctionKeywordSpan("ease-in") },
			{ "ease-in-out", new CssTimingFunctionKeywordSpan("ease-in-out") },
			{ "ease-out", new CssTimingFunctionKeywordSpan("ease-out") },
			{ "step-start", new CssTimingFunctionKeywordSpan("step-start") },
			{ "step-end", new CssTimingFunctionKeywordSpan("step-end") },

			// Property Values
			{ "inherit", new CssNonIdentifierKeywordSpan("inherit") },
			{ "initial", new CssNonIdentifierKeywordSpan("initial") },
			{ "unset", new CssNonIdentifierKeywordSpan("unset") },

			// Fonts
			{ "100", new CssKeywordSpan(0, 1, "100") },
			{ "200", new CssKeywordSpan(0, 1, "200") },
			{ "300", new CssKeywordSpan(0, 1, "300") },
			{ "400", new CssKeywordSpan(0, 1, "400") },
			{ "500", new CssKeywordSpan(0, 1, "500") },
			{ "600", new CssKeywordSpan(0, 1, "600") },
			{ "700", new CssKeywordSpan(0, 1, "700") },
			{ "800", new CssKeywordSpan(0, 1, "800") },
			{ "900", new CssKeywordSpan(0, 1, "900") }

			#endregion
		}, StringComparer.OrdinalIgnoreCase);

		#endregion

		#region Numeric methods

		private static ICssSpan ReadNUMBER(TokenReader reader, CssValueTypes types, CssValueFlags flags)
		{
			var number = reader.Peek().Value;
			// Only the exact text "0" is treated as zero, for any numeric or dimension request, so
			// "0.0" goes through the number branch instead. With OneOrGreater, the zero carries
			// ZeroNotAllowed.
			if (number == "0" && (types & (CssValueTypes.Number | CssValueTypes.Length | CssValueTypes.Angle | CssValueTypes.Time | CssValueTypes.Frequency | CssValueTypes.Resolution | CssValueTypes.Fraction)) != 0)
			{
				reader.Read();
				return new CssZeroSpan(reader.Position, 1, (flags & CssValueFlags.OneOrGreater) == 0 ? null : new[] { CssSpanErrors.ZeroNotAllowed.SetArguments() });
			}
			// When Ratio is wanted, a number followed by '/' is read as a ratio such as 16/9.
			// Without the slash the reader is rewound and the token is tried as a plain number.
			if ((types & CssValueTypes.Ratio) != 0)
			{
				// Ratio requirement: integer / integer , where first digit is non-zero.
				int ratioOffset = reader.Position;
				var numerator = reader.Read().Value;
				if (!reader.Read("/"))
				{
					// Don't send back an error because this might not be a number. Assume it's a number instead.
					reader.Position = ratioOffset;
				}
				else
				{
					// Assume ratio because of '/' delimiter
					var tokenCount = reader.Position + 1 - ratioOffset;
					// A slash that is not followed by a number gives a ratio with denominator 0
					// and InvalidRatio.
					if (!reader.Read(SyntaxTokenClass.Number))
					{
						List<ErrorWithArguments> errors = null;
						var ratio = ParseDecimalNumber(numerator, CssValueFlags.Integer | CssValueFlags.OneOrGreater, reader, ref errors);
						return new CssRatioSpan(ratioOffset, tokenCount, ratio, 0, new[] { CssSpanErrors.InvalidRatio.SetArguments() });
					}
					else
					{
						var denominator = reader.Current.Value;
						List<ErrorWithArguments> errors = null;
						// Both parts must be integers of at least 1. Any problem, such as 16/0 or
						// 1.5/1, produces a single InvalidRatio instead of the detailed errors.
						decimal numeratorValue = ParseDecimalNumber(numerator, CssValueFlags.Integer | CssValueFlags.OneOrGreater, reader, ref errors);
						decimal denominatorValue = ParseDecimalNumber(denominator, CssValueFlags.Integer | CssValueFlags.OneOrGreater, reader, ref errors);
						if (errors != null)
							return new CssRatioSpan(ratioOffset, tokenCount, numeratorValue, denominatorValue, new[] { CssSpanErrors.InvalidRatio.SetArguments() });
						return new CssRatioSpan(ratioOffset, tokenCount, numeratorValue, denominatorValue, null);
					}
				}
			}

			// The caller's flags apply here, so "-1" with ZeroOrGreater gets
			// NegativeValuesNotAllowed.
			if ((types & CssValueTypes.Number) != 0)
			{
				var numberString = reader.Read().Value;
				List<ErrorWithArguments> errors = null;
				var number2 = ParseDecimalNumber(numberString, flags, reader, ref errors);
				return new CssNumberSpan(reader.Position, 1, number2, errors);
			}
			if ((types & CssValueTypes.Keyword) == CssValueTypes.Keyword)
			{
				// Keyword comprised of a single nonzero digit number and two zeroes, i.e. 100 through 900.
				var keyword = reader.Peek().Value;
				// Accepts exactly the three-character texts 100 through 900 as font-weight
				// keywords; 150 or 1000 give null.
				if (keyword.Length == 3 && keyword[1] == '0' && keyword[2] == '0' && AsciiChar.IsDigit(keyword[0]) && keyword[0] != '0')
				{
					reader.Read();
					return Keyword(keyword);
				}
			}

			// Not a number..
			return null;
		}

		/// <summary>
		/// Parses with the invariant culture and allows surrounding whitespace, a sign and a
		/// decimal point, but no exponent or thousands separators, so "1e3" fails. A failure
		/// records OutOfRangeNumber and returns 0.
		/// </summary>
		private static decimal ParseDecimalNumber(string numberString, CssValueFlags flags, TokenReader reader, ref List<ErrorWithArguments> errors)
		{
			decimal number;
			if (decimal.TryParse(numberString, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number))
			{
				// With Integer, values outside the int range or with a fraction are flagged: 1.5
				// gives FractionalValuesNotAllowed.
				if ((flags & CssValueFlags.Integer) != 0)
				{
					if (number < int.MinValue || number > int.MaxValue)
						CssSpanErrors.OutOfRangeNumber.AddTo(ref errors);
					else if (number != Math.Truncate(number))
						CssSpanErrors.FractionalValuesNotAllowed.AddTo(ref errors);
				}
				// The sign and minimum checks run only while the list is empty, including errors
				// the caller passed in. ZeroOrGreater is tested before OneOrGreater, and 0.5 under
				// OneOrGreater gives ZeroNotAllowed.
				if (errors == null)
				{
					if (number < 0 && (flags & CssValueFlags.ZeroOrGreater) != 0)
						CssSpanErrors.NegativeValuesNotAllowed.AddTo(ref errors);
					else if (number < 1 && (flags & CssValueFlags.OneOrGreater) != 0)
						CssSpanErrors.ZeroNotAllowed.AddTo(ref errors);
				}
			}
			else
				CssSpanErrors.OutOfRangeNumber.AddTo(ref errors);
			return number;
		}

		private static ICssSpan ReadPERCENTAGE(TokenReader reader, CssValueTypes types, CssValueFlags flags)
		{
			if ((types & CssValueTypes.Percentage) != 0)
			{
				var number = reader.Read().Value;
				// Drops the trailing '%' so "50%" parses as 50; the value is stored as 50, not
				// 0.5.
				number = number.Substring(0, number.Length - 1);
				List<ErrorWithArguments> errors = null;
				var percent = ParseDecimalNumber(number, flags, reader, ref errors);
				return new CssPercentageSpan(reader.Position, 1, percent, errors);
			}
			return null;
		}

		#endregion

		#region Misc value methods

		private static ICssSpan ReadPROGID(TokenReader reader, CssValueTypes types, CssValueFlags flags)
		{
			// Program ids are accepted only when FilterFunction is requested.
			if ((types & CssValueTypes.FilterFunction) == CssValueTypes.FilterFunction)
			{
				var progId = reader.Read().Value;
				return new CssProgId(reader.Position, 1, progId);
			}
			return null;
		}

		private static ICssSpan ReadSTRING(TokenReader reader, CssValueTypes types, CssValueFlags flags)
		{
			// Strings are also accepted as font family names.
			if ((types & (CssValueTypes.String | CssValueTypes.FontFamily)) != CssValueTypes.None)
			{
				var token = reader.Read();
				// Any error identity the lexer attached to the token is copied onto the span; the
				// text keeps its quotes.
				var errors = token.ErrorIdentity == null ? null : new[] { new ErrorWithArguments(token.ErrorIdentity) };
				return new CssStringSpan(reader.Position, 1, token.Value, errors);
			}
			return null;
		}

		private static ICssSpan ReadURI(TokenReader reader, CssValueTypes types, CssValueFlags flags)
		{
			// A URL token also satisfies an Image request.
			if ((types & (CssValueTypes.Url | CssValueTypes.Image)) != CssValueTypes.None)
			{
				var token = reader.Read();
				var errors = token.ErrorIdentity == null ? null : new[] { new ErrorWithArguments(token.ErrorIdentity) };
				return new CssUrlSpan(reader.Position, 1, token.Value, errors);
			}
			return null;
		}

		/// <summary>
		/// Splits an ARGB value into red, green, blue and alpha components between 0 and 1.
		/// </summary>
		private static decimal[] GetColorComponents(uint hexValue)
		{
			// Each channel is divided by 256, except a full 255, which maps to exactly 1:
			// 0xFF808080 gives 0.5, 0.5, 0.5 and 1, and 0x00000000 gives four zeros.
			uint blue = hexValue & 0xFF;
			uint green = hexValue >> 8 & 0xFF;
			uint red = hexValue >> 16 & 0xFF;
			uint alpha = hexValue >> 24 & 0xFF;
			return new[]
			{
				red == 255 ? 1m : red / 256m,
				green == 255 ? 1m : green / 256m,
				blue == 255 ? 1m : blue / 256m,
				alpha == 255 ? 1m : alpha / 256m
			};
		}

		#endregion

		#endregion

		#region Private classes

		/// <summary>
		/// Colour built from an rgb or hsl function. It keeps the original parameter spans for
		/// serialisation and converts them to 0..1 components on demand.
		/// </summary>
		private class CssColorFunction : CssFunctionSpanWithParameters, ICssColorConstantSpan
		{
			private readonly CssColorFormat _ColorFormat;

			public CssColorFunction(int tokenOffset, int tokenCount, string functionName, CssColorFormat colorFormat, CssSpanSequence parameters, IReadOnlyList<ErrorWithArguments> errors = null)
				: base(tokenOffset, tokenCount, functionName, CssValueTypes.Color, parameters, errors)
			{
				_ColorFormat = colorFormat;
			}

			public decimal[] GetComponents()
			{
				// Delimiters are dropped so that positions 0 to 3 hold the values; a missing or
				// non-numeric value becomes null and takes a default below.
				var components = Parameters.Where(p => (p.ValueTypes & CssValueTypes.Delimiter) == 0).ToArray();
				var red = components.ElementAtOrDefault(0) as ICssNumericConstantSpan;
				var green = components.ElementAtOrDefault(1) as ICssNumericConstantSpan;
				var blue = components.ElementAtOrDefault(2) as ICssNumericConstantSpan;
				var alpha = components.ElementAtOrDefault(3) as ICssNumericConstantSpan;
				var redTypePercentage = red != null && (red.ValueTypes & CssValueTypes.Percentage) == CssValueTypes.Percentage;
				var greenTypePercentage = green != null && (green.ValueTypes & CssValueTypes.Percentage) == CssValueTypes.Percentage;
				var blueTypePercentage = blue != null && (blue.ValueTypes & CssValueTypes.Percentage) == CssValueTypes.Percentage;

				switch (ColorFormat)
				{
					case CssColorFormat.RgbFunction:
						// Numbers are clamped to 0..255 and divided by 255, and percentages are
						// clamped to 0..100 and divided by 100: rgb(255, 50%, 0) gives 1, 0.5, 0,
						// with alpha 1.
						return new[]
						{
							// If numbers, values must be offset against 255, i.e. 255 == 1, 128 == ~0.5, etc. Percentages are straightforward, i.e. 50% == 0.5, 25% == 0.25, etc.
							red == null ? 0 : Math.Min(Math.Max(red.Value, 0), redTypePercentage ? 100 : 255) / (redTypePercentage ? 100 : 255),
							green == null ? 0 : Math.Min(Math.Max(green.Value, 0), greenTypePercentage ? 100 : 255) / (greenTypePercentage ? 100 : 255),
							blue == null ? 0 : Math.Min(Math.Max(blue.Value, 0), blueTypePercentage ? 100 : 255) / (blueTypePercentage ? 100 : 255),
							1
						};
					case CssColorFormat.RgbaFunction:
						return new[]
						{
							// If numbers, values must be offset against 255, i.e. 255 == 1, 128 == ~0.5, etc. Percentages are straightforward, i.e. 50% == 0.5, 25% == 0.25, etc.
							red == null ? 0 : Math.Min(Math.Max(red.Value, 0), redTypePercentage ? 100 : 255) / (redTypePercentage ? 100 : 255),
							green == null ? 0 : Math.Min(Math.Max(green.Value, 0), greenTypePercentage ? 100 : 255) / (greenTypePercentage ? 100 : 255),
							blue == null ? 0 : Math.Min(Math.Max(blue.Value, 0), blueTypePercentage ? 100 : 255) / (blueTypePercentage ? 100 : 255),
							alpha == null ? 1 : Math.Min(Math.Max(alpha.Value, 0), 1)
						};
					case CssColorFormat.HslFunction:
						// The hue wraps into 0..360 before dividing: -90 gives (-90 % 360 + 360) %
						// 360 = 270, which is 0.75. Saturation and lightness are clamped to 0..100
						// and divided by 100.
						return new[]
						{
							// Use 360 degree value.
							red == null ? 0 : (red.Value % 360 + 360) % 360 / 360,
							// Use percentage value.
							green == null ? 100 : Math.Min(Math.Max(green.Value, 0), 100) / 100,
							// Use percentage value.
							blue == null ? 50 : Math.Min(Math.Max(blue.Value, 0), 100) / 100,
							1
						};
					case CssColorFormat.HslaFunction:
						// Same as hsl, plus alpha clamped to 0..1; a missing alpha gives 1.
						return new[]
						{
							// Use 360 degree value.
							red == null ? 0 : (red.Value % 360 + 360) % 360 / 360,
							// use percentage value.
							green == null ? 100 : Math.Min(Math.Max(green.Value, 0), 100) / 100,
							// use percentage value.
							blue == null ? 50 : Math.Min(Math.Max(blue.Value, 0), 100) / 100,
							alpha == null ? 1 : Math.Min(Math.Max(alpha.Value, 0), 1)
						};
					default: // not possible
						return new decimal[4];
				}
			}

			public CssColorFormat ColorFormat { get { return _ColorFormat; } }

			/// <summary>
			/// Only the two rgb formats report Rgb; every other format reports Hsl.
			/// </summary>
			public CssColorModel ColorModel { get { return ColorFormat == CssColorFormat.RgbFunction || ColorFormat == CssColorFormat.RgbaFunction ? CssColorModel.Rgb : CssColorModel.Hsl; } }

			public override CssValueTypes ValueTypes { get { return CssValueTypes.Color; } }
		}

		#region Gradients

		/// <summary>
		/// Base for parsed gradients. It is fixed to the Image type and stores the repeating flag
		/// and colour stops next to the inherited parameters.
		/// </summary>
		private abstract class CssGradientSpan : CssFunctionSpanWithParameters, ICssGradientSpan
		{
			private readonly bool _Repeating;
			private readonly IReadOnlyList<ICssColorStopSpan> _ColorStops;

			protected CssGradientSpan(int tokenOffset, int tokenCount, string functionName, bool repeating, IReadOnlyList<ICssColorStopSpan> colorStops, CssSpanSequence parameters, IReadOnlyList<ErrorWithArguments> errors)
				: base(tokenOffset, tokenCount, functionName, CssValueTypes.Image, parameters, errors)
			{
				// The name must end with -gradient, case-sensitively, so prefixed names pass and a
				// non-gradient name throws.
				if (string.IsNullOrEmpty(functionName) || !functionName.EndsWith("-gradient"))
					throw new ArgumentException("functionName must end with -gradient");
				_Repeating = repeating;
				// A null stop list becomes a shared empty array.
				_ColorStops = colorStops ?? EmptyArray<CssColorStopSpan>.Instance;
			}

			public bool Repeating { get { return _Repeating; } }

			public IReadOnlyList<ICssColorStopSpan> ColorStops { get { return _ColorStops; } }
		}

		/// <summary>
		/// One colour stop: a colour with an optional position, serialised as "red 50%", or as
		/// empty text when there is no colour.
		/// </summary>
		private sealed class CssColorStopSpan : AbstractCssSpan, ICssColorStopSpan
		{
			private readonly ICssSpan _Color;
			private readonly ICssSpan _Position;

			public CssColorStopSpan(int tokenOffset, int tokenCount, ICssSpan color, ICssSpan length, IReadOnlyList<ErrorWithArguments> errors)
				: base(tokenOffset, tokenCount, errors)
			{
				_Color = color;
				_Position = length;
			}

			public ICssSpan Color { get { return _Color; } }

			public ICssSpan Position { get { return _Position; } }

			public override CssValueTypes ValueTypes { get { return CssValueTypes.Image; } }

			public override string ToString(CssFormatting formatting)
			{
				if (Color == null)
					return string.Empty;
				var sb = new StringBuilder(Color.ToString(formatting));
				if (Position != null)
					sb.Append(" ").Append(Position.ToString(formatting));
				return sb.ToString();
			}
		}

		private sealed class CssLinearGradientSpan : CssGradientSpan, ICssLinearGradientSpan
		{
			private readonly ICssSpan _Angle;
			private readonly CssLinearGradientDirection _Direction;

			public CssLinearGradientSpan(int tokenOffset, int tokenCount, string functionName, bool repeating, IReadOnlyList<ICssColorStopSpan> colorStops, ICssSpan angle, CssLinearGradientDirection direction, CssSpanSequence parameters, IReadOnlyList<ErrorWithArguments> errors)
				: base(tokenOffset, tokenCount, functionName, repeating, colorStops, parameters, errors)
			{
				_Angle = angle;
				_Direction = direction;
			}

			public ICssSpan Angle { get { return _Angle; } }

			public CssLinearGradientDirection Direction { get { return _Direction; } }

			/// <summary>
			/// Rebuilds the text from the structured parts, not the stored parameters: the angle or
			/// side keywords first, then the colour stops joined by commas.
			/// </summary>
			public override string ToString(CssFormatting formatting)
			{
				var sb = new StringBuilder(FunctionName).Append("(");

				// [ angle | to side-or-corner ]
				if (Angle != null)
				{
					sb.Append(Angle.ToString(formatting));
					// Compressed formatting drops the space after each comma.
					sb.Append(formatting.RemoveWhiteSpace ? "," : ", ");
				}
				else if (Direction != CssLinearGradientDirection.Angle)
				{
					// side-or-corner
					var sideOrCorner = Direction;
					// "to " is written only for the exact lowercase unprefixed names. Prefixed
					// forms print the bare side.
					if (FunctionName == "linear-gradient" || FunctionName == "repeating-linear-gradient")
						sb.Append("to ");
					switch (Direction)
					{
						case CssLinearGradientDirection.Left: sb.Append("left"); break;
						case CssLinearGradientDirection.Right: sb.Append("right"); break;
						case CssLinearGradientDirection.Top: sb.Append("top"); break;
						case CssLinearGradientDirection.Bottom: sb.Append("bottom"); break;
						// Corners print the vertical side first: Top with Left gives "top left",
						// and Bottom with Right gives "bottom right".
						default:
							if ((Direction & CssLinearGradientDirection.Top) == CssLinearGradientDirection.Top)
								sb.Append("top ");
							else if ((Direction & CssLinearGradientDirection.Bottom) == CssLinearGradientDirection.Bottom)
								sb.Append("bottom ");
							if ((Direction & CssLinearGradientDirection.Left) == CssLinearGradientDirection.Left)
								sb.Append("left");
							else if ((Direction & CssLinearGradientDirection.Right) == CssLinearGradientDirection.Right)
								sb.Append("right");
							break;
					}
					sb.Append(formatting.RemoveWhiteSpace ? "," : ", ");
				}
				bool first = true;
				foreach (ICssColorStopSpan colorStop in ColorStops)
				{
					if (first)
						first = false;
					else
						sb.Append(formatting.RemoveWhiteSpace ? "," : ", ");
					sb.Append(colorStop.ToString(formatting));
				}
				return sb.Append(")").ToString();
			}
		}

		private sealed class CssRadialGradientSpan : CssGradientSpan, ICssRadialGradientSpan
		{
			private readonly CssRadialGradientEndingShape _EndingShape;
			private readonly CssSpanSequence _Extent;
			private readonly CssSpanSequence _AtPosition;

			public CssRadialGradientSpan(int tokenOffset, int tokenCount, string functionName, bool repeating, IReadOnlyList<ICssColorStopSpan> colorStops, CssRadialGradientEndingShape endingShape, CssSpanSequence extent, CssSpanSequence atPosition, CssSpanSequence parameters, IReadOnlyList<ErrorWithArguments> errors)
				: base(tokenOffset, tokenCount, functionName, repeating, colorStops, parameters, errors)
			{
				_EndingShape = endingShape;
				_Extent = extent ?? CssSpanSequence.Empty;
				_AtPosition = atPosition ?? CssSpanSequence.Empty;
			}

			public CssRadialGradientEndingShape EndingShape { get { return _EndingShape; } }

			public CssSpanSequence Extent { get { return _Extent; } }

			public CssSpanSequence AtPosition { get { return _AtPosition; } }

			/// <summary>
			/// Writes the extent, shape and "at" position separated by spaces, then the stops. flag
			/// records whether anything has been written yet, so a comma precedes the first stop
			/// only when a prefix exists: closest-side, circle and center give
			/// "radial-gradient(closest-side circle at center, red, blue)".
			/// </summary>
			public override string ToString(CssFormatting formatting)
			{
				var sb = new StringBuilder(FunctionName).Append("(");
				bool flag = false;
				if (Extent.Count > 0)
				{
					sb.Append(Extent.ToString(formatting));
					flag = true;
					if (AtPosition.Count > 0 || EndingShape != CssRadialGradientEndingShape.Unspecified)
						sb.Append(" ");
				}
				if (EndingShape != CssRadialGradientEndingShape.Unspecified)
				{
					if (EndingShape == CssRadialGradientEndingShape.Circle)
						sb.Append("circle");
					else if (EndingShape == CssRadialGradientEndingShape.Ellipse)
						sb.Append("ellipse");
					flag = true;
					if (AtPosition.Count > 0)
						sb.Append(" ");
				}
				if (AtPosition.Count > 0)
				{
					flag = true;
					sb.Append("at ").Append(AtPosition.ToString(formatting));
				}
				foreach (var colorStop in ColorStops)
				{
					if (!flag)
						flag = true;
					else
						sb.Append(formatting.RemoveWhiteSpace ? "," : ", ");
					sb.Append(colorStop.ToString(formatting));
				}
				return sb.Append(")").ToString();
			}
		}

		#endregion

		/// <summary>
		/// Delimiters always cover one token and report only the Delimiter type.
		/// </summary>
		private abstract class AbstractCssDelimiter : AbstractCssSpan
		{
			protected AbstractCssDelimiter(int tokenOffset)
				: base(tokenOffset, 1)
			{ }

			public override CssValueTypes ValueTypes { get { return CssValueTypes.Delimiter; } }
		}

		private class CssCommaDelimiterSpan : AbstractCssDelimiter
		{
			public CssCommaDelimiterSpan(int tokenOffset)
				: base(tokenOffset)
			{ }

			public override string ToString(CssFormatting formatting)
			{
				// Compressed formatting drops the space after the comma.
				return formatting.RemoveWhiteSpace ? "," : ", ";
			}
		}

		private class CssSlashDelimiterSpan : AbstractCssDelimiter
		{
			public CssSlashDelimiterSpan(int tokenOffset)
				: base(tokenOffset)
			{ }

			public override string ToString(CssFormatting formatting)
			{
				// Default formatting puts spaces on both sides of the slash; compressed formatting
				// puts none.
				return formatting.RemoveWhiteSpace ? "/" : " / ";
			}
		}

		private class CssFunctionDelimiterSpan : AbstractCssDelimiter
		{
			private readonly string Delimiter;

			public CssFunctionDelimiterSpan(string delimiter, int tokenOffset)
				: base(tokenOffset)
			{
				Delimiter = delimiter ?? string.Empty;
			}

			public override string ToString(CssFormatting formatting)
			{
				// Prints exactly the token text it was built from, such as ")" or "rgb(".
				return Delimiter;
			}
		}

		private class CssRawSpan : AbstractCssSpan
		{
			private readonly string _RawText;

			public CssRawSpan(string rawText)
				: base(0, 1)
			{
				_RawText = rawText ?? string.Empty;
			}

			public string RawText { get { return _RawText; } }

			/// <summary>
			/// Text is printed verbatim with no escaping or formatting.
			/// </summary>
			public override string ToString(CssFormatting formatting) { return RawText; }

			public override CssValueTypes ValueTypes { get { return CssValueTypes.Unknown; } }
		}

		private class CssSpanEqualityComparer : IEqualityComparer<ICssSpan>
		{
			/// <summary>
			/// Checks equality by comparing ToString() responses and checking error count.
			/// </summary>
			public bool Equals(ICssSpan x, ICssSpan y)
			{
				return CssSpan.Equals(x, y);
			}

			/// <summary>
			/// Gets hash via XOR of the comparer type hash, the ToString() hash and the error count hash.
			/// </summary>
			public int GetHashCode(ICssSpan obj)
			{
				// Equal spans share their default text and error count, so this hash agrees with
				// Equals; null hashes to 0.
				return obj == null ? 0 : typeof(CssSpanEqualityComparer).GetHashCode() ^ obj.ToString().GetHashCode() ^ obj.Errors.Count.GetHashCode();
			}
		}

		private class CssNone : AbstractCssSpan
		{
			private readonly string _Value;

			public CssNone(int tokenOffset, int tokenCount, string value)
				: base(tokenOffset, tokenCount)
			{
				_Value = value;
			}

			public string Value { get { return _Value; } }

			/// <summary>
			/// Prints the stored text unchanged and reports the None type.
			/// </summary>
			public override string ToString(CssFormatting formatting) { return _Value; }
			public override CssValueTypes ValueTypes { get { return CssValueTypes.None; } }
		}

		private class CssLineNamesSpan : AbstractCssSpan
		{
			private readonly IReadOnlyList<string> _Names;

			public CssLineNamesSpan(int tokenOffset, int tokenCount, IReadOnlyList<string> names, IReadOnlyList<ErrorWithArguments> errors)
				: base(tokenOffset, tokenCount, errors)
			{
				_Names = names;
			}

			public IReadOnlyList<string> Names { get { return _Names; } }

			/// <summary>
			/// Names are joined by single spaces inside brackets, so [a   b] reads back as [a b].
			/// </summary>
			public override string ToString(CssFormatting formatting) { return "[" + string.Join(" ", Names) + "]"; }
			public override CssValueTypes ValueTypes { get { return CssValueTypes.LineNames; } }
		}

		private class CssDistanceSpan : CssNumberSpan, ICssDistanceConstantSpan
		{
			private readonly CssUnit _Unit;

			public CssDistanceSpan(int tokenOffset, int tokenCount, decimal value, CssUnit unit, IReadOnlyList<ErrorWithArguments> errors)
				: base(tokenOffset, tokenCount, value, errors)
			{
				_Unit = unit;
			}

			public CssUnit Unit { get { return _Unit; } }

			/// <summary>
			/// Value in the invariant culture followed by the unit's text; the value types come
			/// from the unit, so an angle unit makes the span an Angle.
			/// </summary>
			public override string ToString(CssFormatting formatting) { return Value.ToString(CultureInfo.InvariantCulture) + Unit; }
			public override CssValueTypes ValueTypes { get { return Unit.ValueTypes; } }
		}

		/// <summary>
		/// Function kept as the raw tokens between its parentheses. ToString joins those tokens
		/// again, and the value types are whatever mask the reader was asked for.
		/// </summary>
		private class CssFunctionSpanWithTokens : AbstractCssSpan, ICssFunctionSpanWithTokens
		{
			private readonly string _FunctionName;
			private readonly IReadOnlyList<Token> _ParameterTokens;
			private CssValueTypes _ValueTypes;

			public CssFunctionSpanWithTokens(int tokenOffset, int tokenCount, string functionName, CssValueTypes dataTypes, IReadOnlyList<Token> parameterTokens, IReadOnlyList<ErrorWithArguments> errors)
				: base(tokenOffset, tokenCount, errors)
			{
				_FunctionName = functionName;
				_ValueTypes = dataTypes;
				_ParameterTokens = parameterTokens;
			}

			public string FunctionName { get { return _FunctionName; } }
			public IReadOnlyList<Token> ParameterTokens { get { return _ParameterTokens; } }

			public override string ToString(CssFormatting formatting)
			{
				return FunctionName + "(" + ParameterTokens.JoinTokenValues() + ")";
			}

			public override CssValueTypes ValueTypes { get { return _ValueTypes; } }
		}

		private class CssFunctionSpanWithParameters : AbstractCssSpan, ICssFunctionSpanWithParameters
		{
			private readonly string _FunctionName;
			/// <summary>
			/// Not readonly because ReassignTokenOffset replaces it on a clone.
			/// </summary>
			private CssSpanSequence _Parameters;
			private CssValueTypes _ValueTypes;

			public CssFunctionSpanWithParameters(int tokenOffset, int tokenCount, string functionName, CssValueTypes valueTypes, CssSpanSequence parameters, IReadOnlyList<ErrorWithArguments> errors)
				: base(tokenOffset, tokenCount, errors)
			{
				_FunctionName = functionName;
				_ValueTypes = valueTypes;
				_Parameters = parameters ?? CssSpanSequence.Empty;
			}

			public string FunctionName { get { return _FunctionName; } }

			public CssSpanSequence Parameters { get { return _Parameters; } }

			public override ICssSpan ReassignTokenOffset(int offset)
			{
				// Child offsets are renumbered to start right after the function token.
				var parameters = Parameters.ReassignTokenOffsets(offset + 1);
				// offset := number of initial tokens in front of function.
				// 1 := function start token.
				// parameters.Last := important because Parameters is a rolling sum.
				// Plus 1 for function end token, note that parens are included in all Parameters as delimiters.
				int tokenCount = 2 + (parameters.Count == 0 ? 0 : parameters.Last().TokenOffset + parameters.Last().TokenCount);
				var cssFunction = (CssFunctionSpanWithParameters)SetTokenOffsetAndCount(offset, tokenCount);
				// The clone comes from MemberwiseClone, so this write leaves the original span
				// unchanged.
				cssFunction._Parameters = parameters;
				return cssFunction;
			}

			public override string ToString(CssFormatting formatting)
			{
				return FunctionName + "(" + _Parameters.ToString(formatting) + ")";
			}

			public override CssValueTypes ValueTypes { get { return _ValueTypes; } }
		}

		private class CssHexColorSpan : AbstractCssSpan, ICssColorConstantSpan
		{
			private readonly uint _HexValue;
			private readonly CssColorFormat _ColorFormat;

			public CssHexColorSpan(int tokenOffset, int tokenCount, uint hexValue, CssColorFormat colorFormat, IReadOnlyList<ErrorWithArguments> errors)
				: base(tokenOffset, tokenCount, errors)
			{
				_HexValue = hexValue;
				_ColorFormat = colorFormat;
			}

			public uint HexValue { get { return _HexValue; } }

			public decimal[] GetComponents() { return GetColorComponents(HexValue); }

			public CssColorModel ColorModel { get { return CssColorModel.Rgb; } }

			public CssColorFormat ColorFormat { get { return _ColorFormat; } }

			public override string ToString(CssFormatting formatting)
			{
				// Letter case of the hex digits follows the formatting option.
				var upperOrLower = formatting.HexColorCodeCase == CssFormattingCase.Upper ? "X" : "x";
				if (ColorFormat == CssColorFormat.Hex6)
					return "#" + (_HexValue & 0x00FFFFFF).ToString(upperOrLower).PadLeft(6, '0');
				// The short form packs three nibbles. For a value whose digits come in pairs, as
				// with every #abc read by ReadHASH, 0xFFAABBCC gives 0xABC and prints #abc.
				var value = (_HexValue >> 0x00C & 0x00000F00) + (_HexValue >> 0x004 & 0x000000F0) + (_HexValue >> 0x004 & 0x0000000F);
				return "#" + value.ToString(upperOrLower).PadLeft(3, '0');
			}

			public override CssValueTypes ValueTypes { get { return CssValueTypes.Color; } }
		}

		private sealed class CssFontFamilySpan : CssIdentifierSpan
		{
			public CssFontFamilySpan(int tokenOffset, int tokenCount, string escapedFontFamily)
				: base(tokenOffset, tokenCount, escapedFontFamily)
			{ }

			/// <summary>
			/// Reports only FontFamily, unlike a plain identifier, which also counts as Identifier.
			/// </summary>
			public override CssValueTypes ValueTypes { get { return CssValueTypes.FontFamily; } }
		}

		// Simple wrapper class that provides CSS serialization, token offsets, and error reporting.
		private abstract class AbstractCssSpan : ICssSpan
		{
			private int _TokenOffset;
			private int _TokenCount;

			/// <summary>
			/// Gets the errors that were generated when this span was parsed.
			/// </summary>
			public IReadOnlyList<ErrorWithArguments> Errors { get { return _Errors; } }
			private IReadOnlyList<ErrorWithArguments> _Errors;

			protected AbstractCssSpan(int tokenOffset, int tokenCount, IReadOnlyList<ErrorWithArguments> errors = null)
			{
				_TokenOffset = tokenOffset;
				_TokenCount = tokenCount;
				// Errors are never null; a shared empty array stands for none.
				_Errors = errors ?? EmptyArray<ErrorWithArguments>.Instance;
			}

			/// <summary>
			/// Returns a canonical representation of the token.
			/// </summary>
			public sealed override string ToString()
			{
				// Uses default formatting, which is the text that Equals and GetHashCode compare.
				return ToString(CssFormatting.Default);
			}

			public abstract string ToString(CssFormatting formatting);

			public abstract CssValueTypes ValueTypes { get; }

			public override bool Equals(object obj)
			{
				return CssSpan.Equals(this, obj as ICssSpan);
			}

			public override int GetHashCode()
			{
				// The hash uses the text only; spans that differ only in errors share a hash but
				// still compare unequal.
				int hash = 408381828;
				return hash ^ ToString().GetHashCode();
			}

			/// <summary>
			/// Index of the underlying token in the token stream or token enumeration that was used to derive this span.
			/// </summary>
			public int TokenOffset { get { return _TokenOffset; } }

			/// <summary>
			/// Number of tokens used to derive this span.
			/// </summary>
			public int TokenCount { get { return _TokenCount; } }

			/// <summary>
			/// Assigns a new token offset and returns a new CSS span.
			/// </summary>
			/// <param name="offset">New token offset.</param>
			public ICssSpan SetTokenOffset(int offset)
			{
				// Spans are treated as immutable: an offset change returns a shallow clone, which
				// is what lets the shared cached keyword spans be reused at many positions.
				return SetTokenOffsetAndCount(offset, _TokenCount);
			}

			/// <summary>
			/// Like SetTokenOffset, but this adjusts the token offsets of any child spans as well.
			/// </summary>
			/// <param name="offset">New token offset.</param>
			public virtual ICssSpan ReassignTokenOffset(int offset)
			{
				// The base version has no children, so only this span's offset moves.
				return SetTokenOffsetAndCount(offset, _TokenCount);
			}

			protected ICssSpan SetTokenOffsetAndCount(int offset, int count)
			{
				var clone = (AbstractCssSpan)MemberwiseClone();
				clone._TokenOffset = offset;
				clone._TokenCount = count;
				return clone;
			}

			public ICssSpan AddErrors(params ErrorWithArguments[] errors)
			{
				if (errors == null || errors.Length == 0)
					return this;
				var clone = (AbstractCssSpan)MemberwiseClone();
				// Builds a new array for the clone instead of changing the original's list.
				clone._Errors = clone._Errors.Count == 0 ? errors : clone._Errors.Concat(errors).ToArray();
				return clone;
			}
		}

		private class CssKeywordSpan : AbstractCssSpan
		{
			private readonly string _Keyword;

			public CssKeywordSpan(int tokenOffset, int tokenCount, string keyword)
				: base(tokenOffset, tokenCount)
			{
				_Keyword = keyword;
			}

			public string Keyword { get { return _Keyword; } }

			public override string ToString(CssFormatting formatting) { return Keyword; }
			/// <summary>
			/// A keyword also counts as an identifier and as a font family name.
			/// </summary>
			public override CssValueTypes ValueTypes { get { return CssValueTypes.Keyword | CssValueTypes.Identifier | CssValueTypes.FontFamily; } }
		}

		private class CssIdentifierSpan : AbstractCssSpan
		{
			private readonly string _EscapedIdentifier;

			public CssIdentifierSpan(int tokenOffset, int tokenCount, string escapedIdentifier)
				: base(tokenOffset, tokenCount)
			{
				_EscapedIdentifier = escapedIdentifier;
			}

			public string EscapedIdentifier { get { return _EscapedIdentifier; } }

			/// <summary>
			/// Prints the stored escaped text unchanged.
			/// </summary>
			public override string ToString(CssFormatting formatting) { return this.EscapedIdentifier; }
			public override CssValueTypes ValueTypes { get { return CssValueTypes.Identifier | CssValueTypes.FontFamily; } }
		}

		private class CssRatioSpan : AbstractCssSpan, ICssRatioConstantSpan
		{
			private readonly decimal _Numerator;
			private readonly decimal _Denominator;

			public CssRatioSpan(int tokenOffset, int tokenCount, decimal numerator, decimal denominator, IReadOnlyList<ErrorWithArguments> errors)
				: base(tokenOffset, tokenCount, errors)
			{
				_Numerator = numerator;
				_Denominator = denominator;
			}

			public decimal Numerator { get { return _Numerator; } }

			public decimal Denominator { get { return _Denominator; } }

			/// <summary>
			/// Prints numerator and denominator around a slash, spaced unless compressed: 16 / 9 or
			/// 16/9.
			/// </summary>
			public override string ToString(CssFormatting formatting) { return this._Numerator + (formatting.RemoveWhiteSpace ? "/" : " / ") + this._Denominator; }
			public override CssValueTypes ValueTypes { get { return CssValueTypes.Ratio; } }
		}

		private class CssNumberSpan : AbstractCssSpan, ICssNumericConstantSpan
		{
			private readonly decimal _Value;

			public CssNumberSpan(int tokenOffset, int tokenCount, decimal value, IReadOnlyList<ErrorWithArguments> errors = null)
				: base(tokenOffset, tokenCount, errors)
			{
				_Value = value;
			}

			public decimal Value { get { return _Value; } }

			/// <summary>
			/// The invariant culture keeps '.' as the decimal separator.
			/// </summary>
			public override string ToString(CssFormatting formatting) { return Value.ToString(CultureInfo.InvariantCulture); }
			public override CssValueTypes ValueTypes { get { return CssValueTypes.Number; } }
		}

		private class CssZeroSpan : AbstractCssSpan, ICssNumericConstantSpan, ICssDistanceConstantSpan
		{
			public CssZeroSpan(int tokenOffset, int tokenCount, IReadOnlyList<ErrorWithArguments> errors)
				: base(tokenOffset, tokenCount, errors)
			{ }

			public override string ToString(CssFormatting formatting) { return "0"; }

			/// <summary>
			/// Serialises as a plain 0 and matches every numeric and dimension type listed here, so
			/// one zero can fill a Number or a Length slot alike.
			/// </summary>
			public override CssValueTypes ValueTypes { get { return CssValueTypes.Number | CssValueTypes.Length | CssValueTypes.Angle | CssValueTypes.Time | CssValueTypes.Frequency | CssValueTypes.Resolution; } }

			public decimal Value { get { return 0; } }

			public CssUnit Unit { get { return CssUnit.Zero; } }
		}

		private class CssPercentageSpan : CssNumberSpan
		{
			public CssPercentageSpan(int tokenOffset, int tokenCount, decimal value, IReadOnlyList<ErrorWithArguments> errors)
				: base(tokenOffset, tokenCount, value, errors)
			{ }

			/// <summary>
			/// Adds the '%' sign back after the stored value.
			/// </summary>
			public override string ToString(CssFormatting formatting) { return Value.ToString(CultureInfo.InvariantCulture) + "%"; }
			public override CssValueTypes ValueTypes { get { return CssValueTypes.Percentage; } }
		}

		private sealed class CssProgId : AbstractCssSpan
		{
			private readonly string _ProgID;

			public CssProgId(int tokenOffset, int tokenCount, string progId)
				: base(tokenOffset, tokenCount)
			{
				_ProgID = progId;
			}

			public string ProgID { get { return _ProgID; } }

			public override string ToString(CssFormatting formatting) { return ProgID; }
			/// <summary>
			/// Reported as FilterFunction, matching the only request type ReadPROGID accepts.
			/// </summary>
			public override CssValueTypes ValueTypes { get { return CssValueTypes.FilterFunction; } }
		}

		private sealed class CssStringSpan : AbstractCssSpan
		{
			private readonly string _QuotedString;

			public CssStringSpan(int tokenOffset, int tokenCount, string quotedString, IReadOnlyList<ErrorWithArguments> errors)
				: base(tokenOffset, tokenCount, errors)
			{
				_QuotedString = quotedString;
			}

			public string QuotedString { get { return _QuotedString; } }

			/// <summary>
			/// Keeps the quotes, so serialising returns the text as read or as produced by
			/// QuoteString.
			/// </summary>
			public override string ToString(CssFormatting formatting) { return QuotedString; }
			public override CssValueTypes ValueTypes { get { return CssValueTypes.String | CssValueTypes.FontFamily; } }
		}

		private sealed class CssUrlSpan : AbstractCssSpan
		{
			private readonly string _QuotedUrl;

			public CssUrlSpan(int tokenOffset, int tokenCount, string quotedUrl, IReadOnlyList<ErrorWithArguments> errors)
				: base(tokenOffset, tokenCount, errors)
			{
				_QuotedUrl = quotedUrl;
			}

			public string QuotedUrl { get { return _QuotedUrl; } }

			public override string ToString(CssFormatting formatting) { return QuotedUrl; }
			/// <summary>
			/// Satisfies both Url and Image requests, matching ReadURI.
			/// </summary>
			public override CssValueTypes ValueTypes { get { return CssValueTypes.Url | CssValueTypes.Image; } }
		}

		private class CssTimingFunctionKeywordSpan : CssKeywordSpan
		{
			public CssTimingFunctionKeywordSpan(string keyword)
				: base(0, 1, keyword)
			{ }

			/// <summary>
			/// Keyword and TimingFunction only, so a timing-function request finds these in the
			/// cache.
			/// </summary>
			public override CssValueTypes ValueTypes { get { return CssValueTypes.Keyword | CssValueTypes.TimingFunction; } }
		}

		private class CssNonIdentifierKeywordSpan : CssKeywordSpan
		{
			public CssNonIdentifierKeywordSpan(string keyword)
				: base(0, 1, keyword)
			{ }

			/// <summary>
			/// Lacks the Identifier bit that plain keywords carry.
			/// </summary>
			public override CssValueTypes ValueTypes { get { return CssValueTypes.Keyword | CssValueTypes.FontFamily; } }
		}

		/// <summary>
		/// Most CSS system colors are rarely used and have no constant representation in RGBA.
		/// This class encapsulates these keywords.
		/// </summary>
		private class CssNamedColorSpan : AbstractCssSpan, ICssColorSpan
		{
			private readonly string _Name;

			public CssNamedColorSpan(string name)
				: base(0, 1)
			{
				_Name = name;
			}

			public string Name { get { return _Name; } }

			public override string ToString(CssFormatting formatting) { return Name; }
			/// <summary>
			/// Counts as keyword, identifier, font family and colour, so a cached colour name
			/// satisfies any of those requests.
			/// </summary>
			public override CssValueTypes ValueTypes { get { return CssValueTypes.Keyword | CssValueTypes.Identifier | CssValueTypes.FontFamily | CssValueTypes.Color; } }

			public CssColorModel ColorModel { get { return CssColorModel.Rgb; } }

			/// <summary>
			/// Reports the Name format and carries no RGB value of its own.
			/// </summary>
			public CssColorFormat ColorFormat { get { return CssColorFormat.Name; } }
		}

		/// <summary>
		/// All CSS color keywords have constant representations in RGBA.
		/// This class encapsulates these keywords, which include alice blue, black, transparent, and other colors.
		/// </summary>
		private class CssNamedColorConstantSpan : CssNamedColorSpan, ICssColorConstantSpan
		{
			private readonly uint _HexValue;

			public CssNamedColorConstantSpan(string name, uint hexValue)
				: base(name)
			{
				_HexValue = hexValue;
			}

			public uint HexValue { get { return _HexValue; } }

			/// <summary>
			/// Splits the stored ARGB value into 0..1 components through GetColorComponents.
			/// </summary>
			public decimal[] GetComponents() { return GetColorComponents(_HexValue); }
		}

		#region Reader Delegate

		/// <summary>
		/// Signature shared by the per-token-class readers in ClassToFunctionMap.
		/// </summary>
		private delegate ICssSpan ReadMethod(TokenReader reader, CssValueTypes types, CssValueFlags flags);

		#endregion

		#endregion
	}
}
