/*
 * Parses the selector of an @page rule, an optional page name followed by colon-prefixed
 * pseudo-pages. Problems are kept with the result as parse errors rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Skybound.Syntax.Css
{
	public static class CssPageSelectorErrors
	{
		public static readonly ErrorIdentity1 PageSelectorUnknownPsuedoClass = new ErrorIdentity1(
			"PageSelectorUnknownPsuedoClass",
			"'{0}' is not a recognized @page pseudo-class."
		);
	}

	public sealed class CssPageSelector : CssAnnotation
	{
		/// <summary>
		/// Matched case-sensitively against the text read, colon included.
		/// </summary>
		private readonly static string[] KnownPseudoPages = new string[] { ":left", ":right", ":first", ":blank" };
		private readonly string _Name;
		private readonly IReadOnlyList<string> _PseudoPages;

		public CssPageSelector(string name, IReadOnlyList<string> pseudoPages, IReadOnlyList<Token> tokens, IReadOnlyList<ParseError> errors)
			: base(tokens, errors)
		{
			_Name = name ?? string.Empty;
			_PseudoPages = pseudoPages ?? EmptyArray<string>.Instance;
		}

		public string Name
		{
			get { return _Name; }
		}

		public IReadOnlyList<string> PseudoPages
		{
			get { return _PseudoPages; }
		}

		protected override string ToStringWithFormatting(CssFormatting formatting)
		{
			// Formatting options have no effect here; name "narrow" with ":first" gives
			// "narrow:first".
			return this.Name + string.Join(string.Empty, this.PseudoPages);
		}

		public static CssPageSelector Read(TokenReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			string name = null;
			var pseudoPages = new List<string>();
			List<ParseError> errors = null;

			// At end of stream no error is recorded and the selector comes back empty.
			if (!reader.EndOfStream)
			{
				reader.Position = reader.PeekPosition - 1;
				if (reader.Peek(SyntaxTokenClass.Ident))
					name = reader.Read().Value;
				if (reader.PeekMinor().Value == ":")
				{
					do
					{
						reader.Read();
						var t = reader.PeekMinor();
						if (t.Class == SyntaxTokenClass.Ident)
						{
							string pseudoPage = ":" + reader.Read().Value;
							pseudoPages.Add(pseudoPage);
							// An unrecognized pseudo-page is still added to the list; it is only
							// flagged.
							if (Array.IndexOf(KnownPseudoPages, pseudoPage) == -1)
								CssPageSelectorErrors.PageSelectorUnknownPsuedoClass.AddTo(ref errors, reader, pseudoPage, reader.Position - 1, 2);
						}
						else
						{
							// The loop stops at the first colon not followed by an identifier.
							ParseErrors.Expected.AddTo(ref errors, reader, "@page pseudo-class", reader.Position, 1);
							break;
						}
					}
					while (reader.PeekMinor().Value == ":");
				}
				// An empty selector is reported only when no more specific error was recorded.
				if (name == null && pseudoPages.Count == 0 && errors == null)
					ParseErrors.Expected.AddTo(ref errors, reader, "page selector", reader.Position, reader.Length - reader.Position);
			}
			return new CssPageSelector(name, pseudoPages, reader.Tokens, errors);
		}
	}
}
