using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Skybound.Syntax.Css
{
	/// <summary>Represents one CSS selector: a sequence of <see cref="CssSelectorPart"/>s joined by combinators.</summary>
	public struct CssSelector : IEquatable<CssSelector>
	{
		/// <summary>HTML element names, sorted for a case-insensitive binary search.</summary>
		public static readonly string[] KnownTagNames = CreateSortedArray(
			"a", "abbr", "acronym", "address", "applet", "area", "article", "aside", "audio", "b", "base", "basefont",
			"bdi", "bdo", "big", "blink", "blockquote", "body", "br", "button", "canvas", "caption", "center", "cite",
			"code", "col", "colgroup", "data", "datalist", "dd", "del", "details", "dfn", "dialog", "dir", "div", "dl",
			"dt", "em", "embed", "fieldset", "figcaption", "figure", "font", "footer", "form", "frame", "frameset",
			"h1", "h2", "h3", "h4", "h5", "h6", "head", "header", "hgroup", "hr", "html", "i", "iframe", "img", "input",
			"ins", "isindex", "kbd", "keygen", "label", "legend", "li", "link", "main", "map", "mark", "marquee", "menu",
			"menuitem", "meta", "meter", "nav", "nobr", "noframes", "noscript", "object", "ol", "optgroup", "option",
			"output", "p", "param", "picture", "pre", "progress", "q", "rp", "rt", "ruby", "s", "samp", "script",
			"section", "select", "small", "source", "span", "strike", "strong", "style", "sub", "summary", "sup", "svg",
			"table", "tbody", "td", "template", "textarea", "tfoot", "th", "thead", "time", "title", "tr", "track", "tt",
			"u", "ul", "var", "video", "wbr");

		private static readonly string[] KnownPseudoClasses = CreateSortedArray(
			":active", ":any-link", ":checked", ":default", ":disabled", ":empty", ":enabled", ":first", ":first-child",
			":first-of-type", ":focus", ":focus-visible", ":focus-within", ":fullscreen", ":hover", ":in-range",
			":indeterminate", ":invalid", ":last-child", ":last-of-type", ":left", ":link", ":only-child",
			":only-of-type", ":optional", ":out-of-range", ":placeholder-shown", ":read-only", ":read-write",
			":required", ":right", ":root", ":scope", ":target", ":valid", ":visited");

		private static readonly string[] KnownPseudoElements = CreateSortedArray(
			":after", ":before", ":first-letter", ":first-line",
			"::after", "::backdrop", "::before", "::first-letter", "::first-line", "::marker", "::placeholder", "::selection");

		/// <summary>Functional pseudo-classes and the format of their argument list.</summary>
		private static readonly Dictionary<string, string> PseudoClassArgumentFormats = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ ":not", "selector list" },
			{ ":matches", "selector list" },
			{ ":is", "selector list" },
			{ ":where", "selector list" },
			{ ":has", "selector list" },
			{ ":nth-child", "An+B" },
			{ ":nth-last-child", "An+B" },
			{ ":nth-of-type", "An+B" },
			{ ":nth-last-of-type", "An+B" },
			{ ":lang", "language code" },
			{ ":dir", "ltr | rtl" },
		};

		private static string[] CreateSortedArray(params string[] values)
		{
			Array.Sort(values, StringComparer.OrdinalIgnoreCase);
			return values;
		}

		/// <summary>Returns true if the pseudo-class (with its colon) takes a list of selectors as its argument.</summary>
		public static bool PseudoClassAcceptsSelectorList(string pseudoClass)
		{
			string format;
			return pseudoClass != null && PseudoClassArgumentFormats.TryGetValue(pseudoClass, out format) && format == "selector list";
		}

		private readonly CssSelectorPart[] _Parts;

		/// <summary>Initializes a new <see cref="CssSelector"/> from its parts.</summary>
		public CssSelector(IEnumerable<CssSelectorPart> parts)
		{
			_Parts = parts == null ? null : parts.ToArray();
		}

		/// <summary>Gets the parts of this selector, in order.</summary>
		public IReadOnlyList<CssSelectorPart> Parts { get { return _Parts ?? EmptyArray<CssSelectorPart>.Instance; } }

		/// <summary>Returns true if this <see cref="CssSelector"/> is equivalent to another.</summary>
		public bool Equals(CssSelector other)
		{
			return (object)_Parts == other._Parts || Parts.SequenceEqual(other.Parts);
		}

		/// <summary>Returns the hash code for this object.</summary>
		public override int GetHashCode()
		{
			return Parts.Aggregate(typeof(CssSelector).GetHashCode(), (a, b) => a * 31 + b.GetHashCode());
		}

		/// <summary>Gets the CSS formatted string representation of this selector using the default formatting rules.</summary>
		public override string ToString()
		{
			return ToString(CssFormatting.Default);
		}

		/// <summary>
		/// Gets the CSS formatted string representation of this selector; containingPart is the part whose
		/// argument list holds this selector, or the default value for a top-level selector.
		/// </summary>
		public string ToString(CssFormatting formatting, CssSelectorPart containingPart = default(CssSelectorPart))
		{
			var output = new StringBuilder();
			foreach (var part in Parts)
			{
				var text = part.ToString(formatting, containingPart);
				// Combinators other than the descendant space are set off by spaces unless white
				// space is removed.
				if (part.IsCombinator() && text != " " && !formatting.RemoveWhiteSpace)
					output.Append(' ').Append(text).Append(' ');
				else
					output.Append(text);
			}
			return output.ToString();
		}

		/// <summary>
		/// Validates this selector. Structural faults are reported as <see cref="ParseErrors.Missing"/> or
		/// <see cref="ParseErrors.Invalid"/>; unknown names are reported with <see cref="CssSelectorErrors"/>.
		/// </summary>
		public IEnumerable<ParseError> Validate(ITokenSource tokenSource, CssSelectorValidationFlags flags = CssSelectorValidationFlags.None)
		{
			var errors = new List<ParseError>();
			var parts = Parts;
			for (int i = 0; i < parts.Count; i++)
			{
				var part = parts[i];
				switch (part.PartType)
				{
					case CssSelectorPartType.Empty:
						ParseErrors.Missing.AddTo(errors, tokenSource, "selector", part.TokenOffset, part.TokenCount);
						break;

					case CssSelectorPartType.Unknown:
						ParseErrors.Invalid.AddTo(errors, tokenSource, part.Value, part.TokenOffset, part.TokenCount);
						break;

					case CssSelectorPartType.ParentReference:
						if ((flags & CssSelectorValidationFlags.AllowParentReferences) == 0)
							ParseErrors.Invalid.AddTo(errors, tokenSource, part.Value, part.TokenOffset, part.TokenCount);
						break;

					case CssSelectorPartType.PlaceHolder:
						if ((flags & CssSelectorValidationFlags.AllowPlaceHolders) == 0)
							ParseErrors.Invalid.AddTo(errors, tokenSource, part.Value, part.TokenOffset, part.TokenCount);
						break;

					case CssSelectorPartType.Ident:
						if (part.Value != "*" && Array.BinarySearch(KnownTagNames, part.Value, StringComparer.OrdinalIgnoreCase) < 0)
							CssSelectorErrors.HtmlTagUnknown.AddTo(errors, tokenSource, part.Value, part.TokenOffset, part.TokenCount);
						break;

					case CssSelectorPartType.PseudoElement:
						if (!IsVendorSpecific(part.Value) && Array.BinarySearch(KnownPseudoElements, part.Value, StringComparer.OrdinalIgnoreCase) < 0)
							CssSelectorErrors.PseudoElementUnknown.AddTo(errors, tokenSource, part.Value, part.TokenOffset, part.TokenCount);
						break;

					case CssSelectorPartType.PseudoClass:
						ValidatePseudoClass(part, tokenSource, flags, errors);
						break;

					default:
						if (part.IsCombinator())
						{
							// A combinator needs a compound selector after it, and before it unless
							// the selector is relative.
							bool atStart = i == 0 && (flags & (CssSelectorValidationFlags.RelativeScope | CssSelectorValidationFlags.AllowCombinatorsAnywhere)) == 0;
							if (atStart || (i > 0 && parts[i - 1].IsCombinator()))
								ParseErrors.Invalid.AddTo(errors, tokenSource, part.Value.Trim(), part.TokenOffset, part.TokenCount);
							else if (i == parts.Count - 1)
								ParseErrors.Missing.AddTo(errors, tokenSource, "selector after '" + part.Value.Trim() + "'", part.TokenOffset, part.TokenCount);
						}
						break;
				}
			}
			return errors;
		}

		private static bool IsVendorSpecific(string pseudo)
		{
			return pseudo.StartsWith(":-", StringComparison.Ordinal) || pseudo.StartsWith("::-", StringComparison.Ordinal);
		}

		private static void ValidatePseudoClass(CssSelectorPart part, ITokenSource tokenSource, CssSelectorValidationFlags flags, List<ParseError> errors)
		{
			string format;
			if (!PseudoClassArgumentFormats.TryGetValue(part.Value, out format))
			{
				if (part.ArgumentList != null && !IsVendorSpecific(part.Value))
					CssSelectorErrors.PseudoClassArgumentNotAllowed.AddTo(errors, tokenSource, part.Value, part.TokenOffset, part.TokenCount);
				else if (!IsVendorSpecific(part.Value) && Array.BinarySearch(KnownPseudoClasses, part.Value, StringComparer.OrdinalIgnoreCase) < 0)
					CssSelectorErrors.PseudoClassUnknown.AddTo(errors, tokenSource, part.Value, part.TokenOffset, part.TokenCount);
				return;
			}

			var arguments = part.ArgumentList;
			bool valid = arguments != null && arguments.Count > 0;
			if (valid && format == "An+B")
				valid = arguments.Count == 1 && arguments[0].Parts.Count == 1 && arguments[0].Parts[0].PartType == CssSelectorPartType.AnB;
			else if (valid && format != "selector list")
				valid = arguments.Count == 1 && arguments[0].Parts.Count == 1 && arguments[0].Parts[0].PartType == CssSelectorPartType.Ident;

			if (!valid)
			{
				CssSelectorErrors.PseudoClassArgumentInvalid.AddTo(errors, tokenSource, part.Value, format, part.TokenOffset, part.TokenCount);
				return;
			}

			// Nested selectors, including the "of" list of An+B, are validated in turn.
			if (format == "selector list")
				errors.AddRange(arguments.SelectMany(s => s.Validate(tokenSource, flags)));
			else if (format == "An+B" && arguments[0].Parts[0].ArgumentList != null)
				errors.AddRange(arguments[0].Parts[0].ArgumentList.SelectMany(s => s.Validate(tokenSource, flags)));
		}
	}
}
