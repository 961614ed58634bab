/*
 * Parses, represents, prints and rewrites one CSS property declaration ("name: value").
 * CreateDeclaration reads the property name and any hack prefix from a token list. It then either
 * stores the value as raw text or hands off to CreateDeclarationForProperty, which runs the
 * property's grammar parser and builds the span sequence, flags and errors. Sub-property
 * declarations and comma-separated layers are built lazily from the parse captures. Going the
 * other way, ShorthandSpansFromSubProperties and its MinimalShorthandVisitor rebuild a shortest
 * shorthand value from sub-property declarations. MergeShorthand uses them to fold scattered
 * longhand declarations into one shorthand text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Skybound.Syntax;
using Skybound.Syntax.Bnf;

namespace Skybound.Syntax.Css
{
	/// <summary>
	/// Immutable node for one declaration; the base class receives the tokens and errors plus a
	/// semicolon terminator. Instances come from the static factory methods, which fill a
	/// CssStyleDeclarationTemplate.
	/// </summary>
	public sealed class CssStyleDeclaration : CssNodeAnnotation
	{
		/// <summary>
		/// Copies the template's values and fills every optional part with an empty default, so the
		/// properties never return null. SpanSequenceNoInitialValues falls back to SpanSequence,
		/// and then to the empty sequence.
		/// </summary>
		public CssStyleDeclaration(CssStyleDeclarationTemplate template, IReadOnlyList<Token> tokens, IReadOnlyList<ParseError> errors)
			: base(tokens, errors, SyntaxTerminator.Semicolon)
		{
			if (template == null) throw new ArgumentNullException("template");
			if (template.CssProperty == null) throw new ArgumentNullException("template.CssProperty");

			_CssProperty = template.CssProperty;
			_SpanSequence = template.SpanSequence ?? CssSpanSequence.Empty;
			_SpanSequenceTokenOffset = template.SpanSequenceTokenOffset;
			_SpanSequenceNoInitialValues = template.SpanSequenceNoInitialValues ?? template.SpanSequence ?? CssSpanSequence.Empty;
			_Flags = template.DeclarationFlags;
			_Layers = template.Layers ?? EmptyLazyReadOnlyList<CssSpanSequence>.Instance;
			_SubPropertyDeclarations = template.SubPropertyDeclarations ?? EmptyLazyReadOnlyList<CssStyleDeclaration>.Instance;
		}

		public override bool SupportsChildNodes
		{
			get { return false; }
		}

		private readonly CssProperty _CssProperty;
		public CssProperty CssProperty { get { return _CssProperty; } }

		private readonly CssSpanSequence _SpanSequence;
		public CssSpanSequence SpanSequence { get { return _SpanSequence; } }

		private readonly int _SpanSequenceTokenOffset;
		public int SpanSequenceTokenOffset { get { return _SpanSequenceTokenOffset; } }

		private readonly CssSpanSequence _SpanSequenceNoInitialValues;
		public CssSpanSequence SpanSequenceNoInitialValues { get { return _SpanSequenceNoInitialValues; } }

		private readonly CssDeclarationFlags _Flags;
		public CssDeclarationFlags Flags { get { return _Flags; } }

		/// <summary>
		/// Built only on first read. CreateDeclarationForProperty supplies a factory here only for
		/// layered properties.
		/// </summary>
		private readonly Lazy<IReadOnlyList<CssSpanSequence>> _Layers;
		public IReadOnlyList<CssSpanSequence> Layers { get { return _Layers.Value; } }

		/// <summary>
		/// Built only on first read from the parse captures; it is empty unless the property has
		/// sub-properties.
		/// </summary>
		private readonly Lazy<IReadOnlyList<CssStyleDeclaration>> _SubPropertyDeclarations;
		public IReadOnlyList<CssStyleDeclaration> SubPropertyDeclarations { get { return _SubPropertyDeclarations.Value; } }

		/// <summary>
		/// Shared already-evaluated empty Lazy per element type, so declarations without layers or
		/// sub-properties need no factory of their own.
		/// </summary>
		private static class EmptyLazyReadOnlyList<T>
		{
			/// <summary>
			/// The Lazy is created with thread safety turned off.
			/// </summary>
			public static readonly Lazy<IReadOnlyList<T>> Instance = new Lazy<IReadOnlyList<T>>(() => EmptyArray<T>.Instance, false);

			/// <summary>
			/// Reads Value once inside the static constructor, so the empty list is already
			/// materialized before any instance can share it.
			/// </summary>
			static EmptyLazyReadOnlyList()
			{
				var x = Instance.Value;
			}
		}

		/// <summary>
		/// Writes the prefixed name, a colon (followed by a space unless white space is being
		/// removed), the value, then " !important" and any hack suffix. For example, a declaration
		/// "color: red" flagged important and with the Backslash9 suffix prints as "color: red
		/// !important \9".
		/// </summary>
		protected override string ToStringWithFormatting(CssFormatting formatting)
		{
			StringBuilder declarationString = new StringBuilder();
			declarationString.Append(CssProperty.ToString(formatting, Flags));

			if (formatting.RemoveWhiteSpace)
				declarationString.Append(":");
			else
				declarationString.Append(": ");

			declarationString.Append(SpanSequence.ToString(formatting));

			if (Flags.IsImportant())
				declarationString.Append(" !important");

			if (Flags.GetSuffix() == CssDeclarationFlags.SuffixBackslash9)
				declarationString.Append(" \\9");
			else if (Flags.GetSuffix() == CssDeclarationFlags.SuffixBackslash0)
				declarationString.Append(" \\0/");

			return declarationString.ToString();
		}

		public override ICssSerializerNodeProcessor SerializerNodeProcessor
		{
			get { return CssProperty.SerializerNodeProcessor; }
		}

		/// <summary>
		/// A declaration with errors is returned as it is. Otherwise the formatted text is compared
		/// with the original token text, and only when they differ is the text re-lexed and parsed
		/// again. Priority is allowed on that reparse so a stored !important survives.
		/// </summary>
		public override CssNodeAnnotation Reformat(CssFormatting formatting)
		{
			if (Errors.Count > 0) return this;

			var currentStyle = Tokens.JoinTokenValues();
			var reformattedStyle = ToString(formatting);

			if (currentStyle != reformattedStyle)
				return CreateDeclaration(SyntaxLexer.Enumerate(reformattedStyle).ToList(), CssProperty.PropertyScope, true);

			return this;
		}

		/// <summary>
		/// Reads "name:" from the start of the token list and picks one of three outcomes. Returns
		/// null when no name followed by a colon is found. Unknown-property hacks are kept as raw
		/// text with no errors. Unknown or disallowed properties are kept as raw text with an
		/// error. A known property is passed to CreateDeclarationForProperty with the reader
		/// positioned after the colon.
		/// </summary>
		public static CssStyleDeclaration
			CreateDeclaration(
				IReadOnlyList<Token> declarationTokens,
				CssPropertyScope scope,
				bool allowImportantPriority
			)
		{
			if (declarationTokens == null) throw new ArgumentNullException("declarationTokens");
			if (scope == null) throw new ArgumentNullException("scope");

			TokenReader reader = new TokenReader(declarationTokens);
			int errorPosition = 0;
			bool isExtendedFontSize = false;
			string name = null;
			CssDeclarationFlags declarationFlags = CssDeclarationFlags.None;

			// A hash token such as "#color" sets the hash-prefix flag; its name is the token text
			// without its first character.
			if (reader.Read(SyntaxTokenClass.Hash))
			{
				declarationFlags |= CssDeclarationFlags.PrefixHash;

				name = reader.Current.Value.Substring(1);
				errorPosition = reader.Position;

				if (!reader.Read(":"))
					return null;
			}
			else
			{
				// A leading "*", "=" or "+" counts as a prefix only when the next significant
				// token is an identifier; otherwise the whole declaration is rejected.
				if (reader.Read("*") || reader.Read("=") || reader.Read("+"))
				{
					string knownPrefix = reader.Current.Value;

					if (reader.PeekMinor().Class != SyntaxTokenClass.Ident)
						return null;

					switch (knownPrefix)
					{
						case "*": declarationFlags |= CssDeclarationFlags.PrefixStar; break;
						case "=": declarationFlags |= CssDeclarationFlags.PrefixEqual; break;
						case "+": isExtendedFontSize = true; break;
					}
				}

				if (reader.Read(SyntaxTokenClass.Ident))
				{
					errorPosition = reader.Position;
					name = reader.Current.Value;

					if (!reader.Read(":"))
						return null;
				}
				else return null;
			}

			// A "+" prefix becomes part of the name, so "+font-size" is looked up as its own
			// property. The error position moves back one token so that reported errors cover the
			// "+".
			if (isExtendedFontSize)
			{
				errorPosition--;
				name = "+" + name;
			}

			// Token index where the value starts; raw spans and offsets below are measured from
			// it.
			int startPeek = reader.PeekPosition;

			// We have an unknown property. It isn't necessarily a syntax error - 
			// it might just be extra-future or IE "*" or "_" hack, so add the
			// raw sequence instead of the actual property.

			if (name[0] == '_' || name[0] == '-' || (declarationFlags & CssDeclarationFlags.PrefixMask) != 0)
			{
				// Names starting with "_" or "-", or carrying any prefix flag, skip the property
				// lookup. Their value keeps only an "!important" at the end removed, counting the
				// white space around it.
				IEnumerable<Token> value = declarationTokens.Skip(startPeek);

				if (allowImportantPriority)
				{
					if (declarationTokens.TrimWhiteSpaceTokens().LastOrDefault().ToLowerInvariant() == "!important")
					{
						declarationFlags |= CssDeclarationFlags.Important;

						int i = 1;
						while (declarationTokens.Count >= i && declarationTokens[declarationTokens.Count - i].Class == TokenClass.WhiteSpace) i++;
						while (declarationTokens.Count >= i && declarationTokens[declarationTokens.Count - i - 1].Class == TokenClass.WhiteSpace) i++;

						value = value.Take(declarationTokens.Count - startPeek - i);
					}
				}

				return new CssStyleDeclaration(
					new CssStyleDeclarationTemplate()
					{
						DeclarationFlags = declarationFlags,
						CssProperty = new CssProperty(scope, new CssPropertyTemplate() { PropertyName = name }, null, null),
						SpanSequence = CssSpan.ToSequence(CssSpan.Raw(value.JoinTokenValues()).SetTokenOffset(startPeek)),
						SpanSequenceTokenOffset = startPeek,
					},
					declarationTokens,
					null
				);
			}

			// make sure the property is known, and is allowed in this context.

			var cssProperty = scope.Find(name);
			// Operator precedence groups the page test as one term: unknown, sub-property-only, or
			// (page scope and no page-context flag).
			if (cssProperty == null || cssProperty.Flags.IsSubPropertyOnly() || scope == CssPropertyScope.Page && (cssProperty.Flags & CssPropertyFlags.PageContext) == 0)
			{
				List<ParseError> errors = null;

				// Unknown and sub-property-only names share the unknown-property error; only a
				// known property that is missing from @page gets the not-allowed error.
				if (cssProperty == null || cssProperty.Flags.IsSubPropertyOnly())
				{
					CssStyleDeclarationErrors.PropertyUnknown.AddTo(ref errors, reader, name, errorPosition, 1);
				}
				else
				{
					CssStyleDeclarationErrors.PropertyNotAllowed.AddTo(ref errors, reader, cssProperty.DisplayName, "@page", errorPosition, 1);
				}

				// The value is kept verbatim as one raw span, so the text still prints back
				// unchanged.
				return new CssStyleDeclaration(
					new CssStyleDeclarationTemplate()
					{
						DeclarationFlags = declarationFlags,
						CssProperty = new CssProperty(scope, new CssPropertyTemplate() { PropertyName = name }, null, null),
						SpanSequence = CssSpan.ToSequence(CssSpan.Raw(declarationTokens.Skip(startPeek).JoinTokenValues()).SetTokenOffset(startPeek)),
						SpanSequenceTokenOffset = startPeek,
					},
					declarationTokens,
					errors
				);
			}

			return CreateDeclarationForProperty(cssProperty, reader, allowImportantPriority);
		}

		/// <summary>
		/// Parses the value tokens that the reader has not yet consumed against the property's
		/// grammar. Then it reads an optional "!important" and an optional hack suffix. It can also
		/// be called directly with an empty reader, as MergeShorthand does to get initial
		/// declarations, or with a reader set back to a stored value offset.
		/// </summary>
		public static CssStyleDeclaration CreateDeclarationForProperty(CssProperty cssProperty, TokenReader reader, bool allowImportantPriority)
		{
			if (cssProperty == null) throw new ArgumentNullException("cssProperty");
			if (reader == null) throw new ArgumentNullException("reader");

			List<ParseError> errors = null;
			CssDeclarationFlags qualifiers = CssDeclarationFlags.None;
			CssPropertyScope scope = cssProperty.PropertyScope;
			int startPeek = reader.PeekPosition;

			BnfResult result;
			// The CSS-wide keywords skip the property's grammar and are captured as one keyword
			// span without a qualified name.
			if (reader.Read("inherit") || reader.Read("initial") || reader.Read("unset"))
			{
				result = new BnfResult() { Success = true };
				result.AddCapture(new BnfCapture(null, CssSpan.Keyword(reader.Current.Value), reader.Position, 1));
			}
			else
			{
				result = cssProperty.ParserFunction(reader);
			}

			if (result.Success)
			{
				// When priority is not allowed, "!important" is still recorded in the flags, but
				// an error is added at its token.
				if (!reader.EndOfStream && reader.Read("!important"))
				{
					qualifiers |= CssDeclarationFlags.Important;
					if (!allowImportantPriority)
						CssStyleDeclarationErrors.ImportantNotAllowedHere.AddTo(ref errors, reader, reader.Position, 1);
				}
			}

			if (result.Success)
			{
				if (!reader.EndOfStream)
				{
					// Only one of the two hack suffixes is read, and only straight after a
					// successful value.
					if (reader.Read(SyntaxTokenClass.Backslash9))
						qualifiers |= CssDeclarationFlags.SuffixBackslash9;
					else if (reader.Read(SyntaxTokenClass.Backslash0))
						qualifiers |= CssDeclarationFlags.SuffixBackslash0;
				}
			}

			// if this declaration has errors (or if reader isn't EOF), the whole thing sequence goes into a raw property

			if (!result.Success || !reader.EndOfStream)
			{
				var span = reader.Tokens.Skip(startPeek).JoinTokenValues();
				CssSpanSequence seq;

				if (!String.IsNullOrWhiteSpace(span))
				{
					// Only the first 100 characters go into the error message; for example, a
					// 250-character value is quoted as its first 100 characters followed by "...".
					// The error range itself still covers every remaining token.
					var truncatedSpan = span.Length > 100 ? span.Substring(0, 100) + "..." : span;

					CssStyleDeclarationErrors.PropertyValueInvalid.AddTo(ref errors, reader, truncatedSpan, cssProperty.DisplayName, startPeek, reader.Length - startPeek);
					seq = CssSpan.ToSequence(CssSpan.Raw(span).SetTokenOffset(startPeek));
				}
				else
				{
					// A value that is empty or only white space produces no error and an empty
					// sequence.
					seq = CssSpanSequence.Empty;
				}

				return new CssStyleDeclaration(
					new CssStyleDeclarationTemplate() { CssProperty = cssProperty, SpanSequence = seq, SpanSequenceTokenOffset = startPeek },
					reader.Tokens,
					errors
				);
			}

			var captures = result.Captures;
			// Captures are scanned from the end. Until the first comma is met, colors belong to
			// the final layer. A color found further left, in an earlier layer, gets an error and
			// loses its qualified name, so sub-property building does not assign it to the color
			// sub-property. The capture list is copied on the first change only.
			if (cssProperty.DisplayName == "background")
			{
				BnfCapture[] capturesOverride = null;
				bool isFirstLayer = true;
				for (int i = result.Captures.Count - 1; i >= 0; i--)
				{
					var capture = result.Captures[i];
					var value = capture.Data as ICssSpan;

					if (value == null) continue;
					if (value.IsCommaDelimiter())
						isFirstLayer = false;
					else if (value is ICssColorSpan)
					{
						if (!isFirstLayer)
						{
							if (capturesOverride == null)
								capturesOverride = result.Captures.ToArray();

							capturesOverride[i].QualifiedName = null;
							capturesOverride[i].Data = value.AddErrors(new ErrorWithArguments(CssStyleDeclarationErrors.BackgroundColorNotLayered));
						}
					}
				}
				if (capturesOverride != null)
					captures = capturesOverride;
			}

			// The sequence is built from the possibly adjusted captures. The lazy factories below
			// capture the same captures and reader, so sub-properties and layers see the same data
			// when they are built later.
			CssSpanSequence spanSequence = CssSpanSequence.Create(captures, reader);
			CssStyleDeclarationTemplate template = new CssStyleDeclarationTemplate() { CssProperty = cssProperty, SpanSequence = spanSequence, SpanSequenceTokenOffset = startPeek };

			if (cssProperty.SubProperties.Any())
				template.SubPropertyDeclarations = new Lazy<IReadOnlyList<CssStyleDeclaration>>(() => CreateSubProperties(cssProperty, captures, reader));

			if (cssProperty.Flags.IsLayered())
				template.Layers = new Lazy<IReadOnlyList<CssSpanSequence>>(() => CreateLayers(spanSequence));

			template.DeclarationFlags = qualifiers;

			// Errors attached to any nested span are turned into ParseErrors that point at that
			// span's token range.
			foreach (var pair in spanSequence.EnumerateNested().SelectMany(span => span.Errors.Select(error => new { span, error })))
			{
				if (errors == null)
					errors = new List<ParseError>();

				errors.Add(new ParseError(pair.error.ErrorIdentity, reader, pair.span.TokenOffset, pair.span.TokenCount, pair.error.MessageArguments));
			}

			// Runs only when nothing else failed. Each comma-separated shadow must contain at
			// least two length values. For example, "2px red, 3px 4px" reports the first shadow. A
			// single "none" or CSS-wide keyword is exempt.
			if (cssProperty.DisplayName == "box-shadow" && errors == null)
			{
				// box-shadow: 2px 2px or 2px 2px, 4px 4px
				// verify each item has at least two lengths

				if (spanSequence.Count != 1 || !(new[] { "none", "initial", "inherit", "unset" }).Contains(spanSequence[0].ToString(), StringComparer.OrdinalIgnoreCase))
				{
					int localLengthCount = 0;
					// The first item starts at the declaration's value offset. After each comma
					// the start is reset to null and taken from the next span.
					int? localPosition = template.SpanSequenceTokenOffset;

					for (int i = 0; i < spanSequence.Count; i++)
					{
						var value = spanSequence[i];

						if (!localPosition.HasValue)
							localPosition = value.TokenOffset;

						if ((value.ValueTypes & CssValueTypes.Length) == CssValueTypes.Length)
							localLengthCount++;

						// An item closes at each comma and at the last span, so the final shadow
						// is checked without a trailing comma.
						if (value.IsCommaDelimiter() || i == spanSequence.Count - 1)
						{
							if (localLengthCount < 2)
							{
								if (errors == null)
									errors = new List<ParseError>();

								// The error runs from the item's first token to the end of the
								// comma or final span that closed it.
								errors.Add(new ParseError(CssStyleDeclarationErrors.BoxShadowOffsetMissing, reader, localPosition.Value, value.TokenOffset + value.TokenCount - localPosition.Value));
							}

							localLengthCount = 0;
							localPosition = null;
						}
					}
				}
			}

			return new CssStyleDeclaration(template, reader.Tokens, errors);
		}

		/// <summary>
		/// Splits a parsed shorthand into one declaration per sub-property. The tokens of each
		/// result are made by re-lexing its printed value, so token offsets start from zero.
		/// </summary>
		static IReadOnlyList<CssStyleDeclaration> CreateSubProperties(CssProperty cssProperty, IReadOnlyList<BnfCapture> captures, ITokenSource tokenSource)
		{
			// Side shorthands such as margin: the four values follow the 1-to-4 value rule. A
			// slash divides two such lists, and both are expanded per side.
			if ((cssProperty.Flags & CssPropertyFlags.FourSideShorthand) == CssPropertyFlags.FourSideShorthand)
			{
				var values = CssSpanSequence.Create(captures, tokenSource);
				
				Func<CssProperty, int, CssSpanSequence> subValueSelector;

				if (values.Any(CssSpan.IsSlashDelimiter))
				{
					// Number of spans before the first slash; left takes those spans and right
					// takes everything after the slash.
					var slashOffset = values.TakeWhile(v => !CssSpan.IsSlashDelimiter(v)).Count();
					var left = CssSpanSequence.Create(values.Take(slashOffset).ToArray());
					var right = CssSpanSequence.Create(values.Skip(slashOffset + 1).ToArray());

					subValueSelector = (property, index) => GetFourValueShorthandValues(property, left, right, index);
				}
				else
				{
					subValueSelector = (property, index) => GetFourValueShorthandValues(property, values, index);
				}

				// Using a side shorthand, like margin - serialize each side
				return cssProperty.SubProperties.Select((prop, index) =>
				{
					var spanSequence = subValueSelector(prop, index).ReassignTokenOffsets(0);
					var template = new CssStyleDeclarationTemplate() { CssProperty = prop, SpanSequence = spanSequence };
					return new CssStyleDeclaration(template, SyntaxLexer.Enumerate(template.SpanSequence.ToString()).ToList(), null);
				}).ToArray();
			}

			// Other shorthands: each sub-property gets two lists. One also receives initial values
			// for missing parts, and the other keeps only what was written. Layered sub-properties
			// receive a comma in both lists at each layer break.
			var subPropertySpanLists = cssProperty.SubProperties.Select(s => new List<ICssSpan>()).ToArray();
			var subPropertyNoInitSpanLists = cssProperty.SubProperties.Select(s => new List<ICssSpan>()).ToArray();

			// Called at each comma (lastLayer false) and once at the end (true). A layered
			// sub-property with nothing in the current layer gets its initial value for that
			// layer. A non-layered one gets it only at the end, if it never received a value.
			Action<bool> checkForInitialValues = lastLayer =>
			{
				for (int i = 0; i < cssProperty.SubProperties.Count; i++)
				{
					bool isLayered = (cssProperty.SubProperties[i].Flags & CssPropertyFlags.Layered) == CssPropertyFlags.Layered;

					if (isLayered || lastLayer)
					{
						// The current layer is empty when the list is empty or ends with a comma.
						if (subPropertySpanLists[i].Count == 0 || subPropertySpanLists[i][subPropertySpanLists[i].Count - 1].IsCommaDelimiter())
							subPropertySpanLists[i].AddRange(cssProperty.SubProperties[i].InitialValueSequence);
					}

					if (isLayered && !lastLayer)
					{
						subPropertySpanLists[i].Add(CssSpan.CommaDelimiterAt(0));
						subPropertyNoInitSpanLists[i].Add(CssSpan.CommaDelimiterAt(0));
					}
				}
			};

			foreach (var capture in captures)
			{
				var value = CssSpan.FromCapture(capture, tokenSource);

				if (value.ValueTypes == CssValueTypes.Delimiter)
				{
					if (value.IsCommaDelimiter())
						checkForInitialValues(false);
					continue;
				}

				// A capture is matched to a sub-property by a qualified name equal to the
				// sub-property's unprefixed display name followed by ":".
				if (capture.QualifiedName.Length > 0 && value != null)
				{
					for (int i = 0; i < cssProperty.SubProperties.Count; i++)
					{
						if (capture.QualifiedName == cssProperty.SubProperties[i].DisplayNameNoGeneratorPrefix + ":")
						{
							subPropertySpanLists[i].Add(value);
							subPropertyNoInitSpanLists[i].Add(value);
							break;
						}
					}
				}
			}

			checkForInitialValues(true);

			// Trailing commas are trimmed from the written-only lists. For example, a layered
			// sub-property that is missing from both of two layers ends with "initial, initial" in
			// the full list and an empty written-only list.
			for (int i = 0; i < cssProperty.SubProperties.Count; i++)
			{
				if ((cssProperty.SubProperties[i].Flags & CssPropertyFlags.Layered) == CssPropertyFlags.Layered)
				{
					var list = subPropertyNoInitSpanLists[i];
					for (int j = list.Count - 1; j >= 0; j--)
					{
						if (list[j].IsCommaDelimiter())
							list.RemoveAt(j);
						else
							break;
					}
				}
			}

			return cssProperty.SubProperties.Select((prop, index) =>
			{
				CssStyleDeclarationTemplate template = new CssStyleDeclarationTemplate()
				{
					CssProperty = prop,
					SpanSequence = CssSpanSequence.Create(subPropertySpanLists[index].ToArray()).ReassignTokenOffsets(0),
					SpanSequenceNoInitialValues = CssSpanSequence.Create(subPropertyNoInitSpanLists[index].ToArray()).ReassignTokenOffsets(0),
					Layers = prop.Flags.IsLayered() ? new Lazy<IReadOnlyList<CssSpanSequence>>(() => CreateLayers(subPropertySpanLists[index])) : null
				};
				// Here the tokens come from the written-only text, unlike the side-shorthand path,
				// which lexes the full sequence.
				return new CssStyleDeclaration(template, SyntaxLexer.Enumerate(template.SpanSequenceNoInitialValues.ToString()).ToList(), null);
			}).ToArray();
		}

		/// <summary>
		/// Picks one side's value out of a 1-to-4 value list by index 0 to 3. With two values,
		/// index % 2 gives a,b,a,b. With three values a,b,c, index 3 reuses b, giving a,b,c,b. An
		/// empty list yields the property's initial value, and a single-span list is returned as it
		/// is for every index.
		/// </summary>
		static CssSpanSequence GetFourValueShorthandValues(CssProperty property, CssSpanSequence values, int index)
		{
			switch (values.Count)
			{
				case 0: return property.InitialValueSequence;
				case 1: return values;
				case 2: return CssSpan.ToSequence(values[index % 2]);
				case 3: return CssSpan.ToSequence(values[index == 3 ? 1 : index]);
				default: return CssSpan.ToSequence(values[index]);
			}
		}

		/// <summary>
		/// Expands each half of a slash-divided list separately. When both halves give the same
		/// value for this side, that value is returned once; otherwise they are joined.
		/// </summary>
		static CssSpanSequence GetFourValueShorthandValues(CssProperty property, CssSpanSequence leftValues, CssSpanSequence rightValues, int index)
		{
			var v1 = GetFourValueShorthandValues(property, leftValues, index);
			var v2 = GetFourValueShorthandValues(property, rightValues, index);
			return v1.SequenceEqual(v2) ? v1 : v1.Append(v2);
		}

		/// <summary>
		/// Splits on commas, with offsets reset to zero per layer. For example, [a, b, ",", c]
		/// gives [a b] and [c]. An empty input, or a comma at either end or next to another comma,
		/// produces an empty layer in that spot.
		/// </summary>
		static IReadOnlyList<CssSpanSequence> CreateLayers(IReadOnlyList<ICssSpan> values)
		{
			List<CssSpanSequence> seq = new List<CssSpanSequence>();
			int firstIndex = 0;

			for (int i = 0; i <= values.Count; i++)
			{
				if (i == values.Count || values[i].IsCommaDelimiter())
				{
					int length = i - firstIndex;
					if (length == 0)
						seq.Add(CssSpanSequence.Empty);
					else if (length == 1)
						seq.Add(CssSpanSequence.Create(values[firstIndex].SetTokenOffset(0)));
					else if (length > 1)
						seq.Add(CssSpanSequence.Create(values.Skip(firstIndex).Take(length).ToArray()).ReassignTokenOffsets(0));

					firstIndex = i + 1;
				}
			}

			return seq;
		}

		/// <summary>
		/// Rebuilds a shorthand value from exactly one declaration per sub-property. Invalid or
		/// empty sub-properties contribute their initial values, and parts that are only initial
		/// values are left out where the grammar allows.
		/// </summary>
		public static CssSpanSequence ShorthandSpansFromSubProperties(CssProperty property, CssStyleDeclaration[] subProperties)
		{
			if (property == null) throw new ArgumentNullException("property");
			if (subProperties == null || property.SubProperties.Count != subProperties.Length) throw new ArgumentException("subProperties");

			var invalidSubProperties = property.SubProperties.Where(sp => !subProperties.Any(sp2 => sp == sp2.CssProperty)).ToList();
			if (invalidSubProperties.Count > 0)
				throw new ArgumentException("Some subproperties were required but not included: " + String.Join(", ", invalidSubProperties.Select(inv => inv.DisplayName)));

			// The four declarations are used in array order. The first span of each is reduced by
			// the 1-to-4 value rule. If any side has a different second value, a slash and the
			// second values follow, with sides lacking one repeating their first.
			if (property.Flags.IsFourSideShorthand())
			{
				var left = GetSpanSequenceForShorthand(subProperties[0]);
				var top = GetSpanSequenceForShorthand(subProperties[1]);
				var right = GetSpanSequenceForShorthand(subProperties[2]);
				var bottom = GetSpanSequenceForShorthand(subProperties[3]);

				var sequence = GetFourValueSequence(left[0], top[0], right[0], bottom[0]);

				if (left.Count > 1 && !Equals(left[0], left[1]) ||
					top.Count > 1 && !Equals(top[0], top[1]) ||
					right.Count > 1 && !Equals(right[0], right[1]) ||
					bottom.Count > 1 && !Equals(bottom[0], bottom[1]))
				{
					sequence = sequence.Concat(new ICssSpan[] { CssSpan.SlashDelimiterAt(0) }).Concat(GetFourValueSequence(left.ElementAtOrDefault(1) ?? left[0], top.ElementAtOrDefault(1) ?? top[0], right.ElementAtOrDefault(1) ?? right[0], bottom.ElementAtOrDefault(1) ?? bottom[0]));
				}

				return CssSpanSequence.Create(sequence.ToArray());
			}

			// One dictionary per comma-separated layer, mapping unprefixed sub-property names to
			// their written values. Layered sub-properties fill layers from index 0 upward.
			// Non-layered ones go into the last layer that exists when they are reached, so the
			// order of sub-properties decides which layer that is.
			List<Dictionary<string, CssSpanSequence>> valueLayers = new List<Dictionary<string, CssSpanSequence>>()
			{
				new Dictionary<string, CssSpanSequence>()
			};

			foreach (var declaration in subProperties)
			{
				if (!IsPropertyValueInvalid(declaration) && declaration.SpanSequenceNoInitialValues.Count > 0)
				{
					bool isLayered = property.Flags.IsLayered() && declaration.CssProperty.Flags.IsLayered();
					var layers = isLayered ? CreateLayers(declaration.SpanSequenceNoInitialValues) : new[] { declaration.SpanSequenceNoInitialValues };

					int index = isLayered ? 0 : Math.Max(0, valueLayers.Count - 1);
					foreach (var layer in layers)
					{
						if (valueLayers.Count <= index)
							valueLayers.Add(new Dictionary<string, CssSpanSequence>());

						if (layer.Count > 0)
							valueLayers[index][declaration.CssProperty.DisplayNameNoGeneratorPrefix] = layer;

						index++;
					}
				}
			}

			var visitor = new MinimalShorthandVisitor(property, valueLayers);
			var result = visitor.Visit(property.BnfRule.Expression);

			// A result with no required part means everything was at its initial value, which
			// gives an empty sequence.
			return result.IsRequired ? CssSpanSequence.Create(result.Spans.ToArray()) : CssSpanSequence.Empty;
		}

		/// <summary>
		/// Explicit CSS-wide keywords, invalid values and unterminated strings, comments or URLs
		/// cannot be folded into a shorthand.
		/// </summary>
		static bool IsPropertyValueInvalid(CssStyleDeclaration declaration)
		{
			return declaration.SpanSequenceNoInitialValues.IsExplicitDefaultingKeyword() ||
				declaration.Errors.Any(e =>
				e.Identity == CssStyleDeclarationErrors.PropertyValueInvalid ||
				e.Identity == SyntaxLexerErrors.UnterminatedString ||
				e.Identity == SyntaxLexerErrors.UnterminatedComment ||
				e.Identity == SyntaxLexerErrors.UnterminatedUri
			);
		}

		static CssSpanSequence GetSpanSequenceForShorthand(CssStyleDeclaration declaration)
		{
			return !IsPropertyValueInvalid(declaration) && declaration.SpanSequenceNoInitialValues.Count > 0 ? declaration.SpanSequenceNoInitialValues : declaration.CssProperty.InitialValueSequence;
		}

		/// <summary>
		/// Shortens four side values to the fewest needed, comparing by text. For example,
		/// (a,b,a,b) gives [a,b], (a,b,c,b) gives [a,b,c] and (a,a,a,a) gives [a]. When the first
		/// and fourth match but another value differs, all four are kept.
		/// </summary>
		static IEnumerable<ICssSpan> GetFourValueSequence(ICssSpan value1, ICssSpan value2, ICssSpan value3, ICssSpan value4)
		{
			if (value1.ToString() != value4.ToString())
			{
				if (value2.ToString() != value4.ToString())
					return new[] { value1, value2, value3, value4 };
				else if (value1.ToString() != value3.ToString())
					return new[] { value1, value2, value3 };
				else
					return new[] { value1, value2 };
			}
			else if (value1.ToString() != value2.ToString() || value1.ToString() != value3.ToString())
				return new[] { value1, value2, value3, value4 };
			else
				return new[] { value1 };
		}

		/// <summary>
		/// The shorthand looked up is the one named by the first sub-property declaration, not by
		/// this declaration's own property.
		/// </summary>
		public bool CanSerializeSubProperties()
		{
			return SubPropertyDeclarations.Any(sub => sub.SpanSequenceNoInitialValues.Count > 0) &&	// some sub-property must hold a value to write
				!Errors.Any() &&	// must be no errors in the declaration
				CssProperty.PropertyScope.Find(SubPropertyDeclarations[0].CssProperty.DisplayName) is var property &&
				property != null &&	// there must be a shorthand property available in the property scope to serialize to
				!property.Flags.IsSubPropertyOnly();
		}

		/// <summary>
		/// Writes each sub-property that has a written value as "name: value;", carrying over
		/// !important. An empty layer would drop a comma position, so such values use the full
		/// sequence, which includes initial values.
		/// </summary>
		public string SerializeSubProperties(CssFormatting formatting)
		{
			if (CanSerializeSubProperties())
			{
				var builder = new StringBuilder();

				foreach (var sub in SubPropertyDeclarations)
				{
					if (sub.SpanSequenceNoInitialValues.Count > 0)
					{
						var subSpanSeq = AnyEmptyLayers(sub.SpanSequenceNoInitialValues) ? sub.SpanSequence : sub.SpanSequenceNoInitialValues;

						var prop = sub.CssProperty.DisplayName + (formatting.RemoveWhiteSpace ? ":" : ": ") +
							subSpanSeq.ToString(formatting) + (Flags.IsImportant() ? " !important" : string.Empty) + ";";
						builder.Append(prop);
					}
				}

				return builder.ToString();
			}

			return string.Empty;
		}

		/// <summary>
		/// True when a comma sits at index 0 or straight after another comma. A trailing comma is
		/// not counted.
		/// </summary>
		private static bool AnyEmptyLayers(CssSpanSequence spanSequence)
		{
			var lastLayerStartIndex = -1;

			for (var i = 0; i < spanSequence.Count; i++)
			{
				if (spanSequence[i].IsCommaDelimiter())
				{
					if (lastLayerStartIndex == i - 1) return true;
					lastLayerStartIndex = i;
				}
			}

			return false;
		}

		/// <summary>
		/// Only error-free declarations can be merged; the scope decides which shorthand, if any,
		/// owns this property.
		/// </summary>
		public CssProperty GetMergeShorthandProperty()
		{
			if (Errors.Any()) return null;

			return CssProperty.PropertyScope.FindShorthandForSubProperty(CssProperty.DisplayName);
		}

		/// <summary>
		/// Gathers, for the declaration at index, the latest declarations of its sibling
		/// sub-properties that have the same importance. It then returns the shorthand text plus
		/// the indexes to remove, or null when there is nothing to merge.
		/// </summary>
		public static MergeShorthandResult MergeShorthand(CssStyleDeclaration[] declarations, int index, CssFormatting formatting)
		{
			if (declarations == null || declarations.Length == 0) return null;
			if (index < 0 || index >= declarations.Length) throw new ArgumentOutOfRangeException("index");

			var declaration = declarations[index];
			var shorthandProperty = declaration.GetMergeShorthandProperty();

			if (shorthandProperty == null) return null;

			var subPropertyNames = shorthandProperty.SubProperties.Select(sp => sp.DisplayName).ToList();
			var propertiesArray = new CssStyleDeclaration[subPropertyNames.Count];
			var indexesToRemove = new List<int>();

			// Only declarations that match this importance are merged together.
			var qualifier = declaration.Flags.IsImportant();

			// This array is a list of known subproperty declarations which will eventually help construct the shorthand string

			propertiesArray[subPropertyNames.IndexOf(declaration.CssProperty.DisplayName)] = declaration;

			// Run through the array backwards. The latest declarations win.
			// All we're doing here is finding other declarations that match the missing properties we're looking for

			for (var i = declarations.Length - 1; i >= 0; i--)
			{
				// Scanning from the end means that when a sub-property appears twice, the later
				// declaration is kept and the earlier one stays in place.
				var decl = declarations[i];
				if (decl == null || decl.Flags.IsImportant() != qualifier) continue;

				if (declarations[i] == declaration)
				{
					indexesToRemove.Add(i);
					continue;
				}

				// Names are matched ignoring case, so the declaration found may belong to a
				// different property object; that case is reparsed below.
				var loc = subPropertyNames.FindIndex(n => n.Equals(decl.CssProperty.DisplayName, StringComparison.OrdinalIgnoreCase));
				var indexLocation = loc;

				if (loc >= 0 && propertiesArray[indexLocation] == null)
				{
					propertiesArray[indexLocation] = decl;
					indexesToRemove.Add(i);
				}
			}

			// Each sub-property parsed from an empty token list; used as the filler value and
			// compared by reference at the end.
			var initialDeclarations = shorthandProperty.SubProperties.Select(prop => CssStyleDeclaration.CreateDeclarationForProperty(prop, new TokenReader(new Token[0]), false)).ToArray();
			var dependentShorthandStyles = string.Empty;

			for (var i = 0; i < propertiesArray.Length; i++)
			{
				// fill empty known spots with the initial value
				if (propertiesArray[i] == null || propertiesArray[i].SpanSequenceNoInitialValues.Count == 0)
				{
					propertiesArray[i] = initialDeclarations[i];
					continue;
				}

				var originalDeclarationAttempt = propertiesArray[i];

				// Reparses the stored value tokens under the shorthand's own sub-property,
				// starting one position before the recorded value offset.
				if (propertiesArray[i].CssProperty != shorthandProperty.SubProperties[i])
				{
					var reader = new TokenReader(propertiesArray[i].Tokens);
					reader.Position = propertiesArray[i].SpanSequenceTokenOffset - 1;
					propertiesArray[i] = CreateDeclarationForProperty(shorthandProperty.SubProperties[i], reader, true);
				}

				var partiallyUpdatedPropArray = (CssStyleDeclaration[])initialDeclarations.Clone();
				partiallyUpdatedPropArray[i] = propertiesArray[i];

				// Each sub-property is tested alone: a shorthand made from it plus initial values
				// is printed, re-lexed and parsed. An empty or failing result leaves that
				// declaration as separate text after a ";" and uses the initial value instead.
				var testSpans = ShorthandSpansFromSubProperties(shorthandProperty, partiallyUpdatedPropArray);

				// This simulates a complete re-lexing of the shorthand property, and reveals errors if any were caused by this process

				var parsedResults = CssStyleDeclaration.CreateDeclarationForProperty(shorthandProperty, SyntaxLexer.CreateReader(testSpans.ToString()), false);
				var valid = testSpans.Count > 0 && !parsedResults.Errors.Any();

				if (!valid)
				{
					dependentShorthandStyles += ";" + originalDeclarationAttempt.ToString(formatting);
					propertiesArray[i] = initialDeclarations[i];
				}
			}

			// Reference equality against the initial array means every sub-property fell back, so
			// no merge happens.
			if (propertiesArray.SequenceEqual(initialDeclarations)) return null;

			var spans = ShorthandSpansFromSubProperties(shorthandProperty, propertiesArray);
			var shorthandText = spans.ToString(formatting) + (qualifier ? " !important" : string.Empty);

			var shorthandDecl = shorthandProperty.DisplayName + (formatting.RemoveWhiteSpace ? ":" : ": ") + shorthandText +
				dependentShorthandStyles;

			// The first index is the largest, because the scan ran backwards. Removing indexes 5,
			// 3 and 1 gives an insert position of 5 - 3 + 1 = 3, where the last removed item sits
			// once the two earlier ones are gone.
			return new MergeShorthandResult(indexesToRemove, indexesToRemove[0] - indexesToRemove.Count + 1, shorthandDecl);
		}

		/// <summary>
		/// Describes an edit: the declaration indexes to delete and the text to insert at InsertAt,
		/// counted after the deletions. Null inputs become empty.
		/// </summary>
		public sealed class MergeShorthandResult
		{
			public MergeShorthandResult(IReadOnlyList<int> indexesToRemove, int insertAt, string insertText)
			{
				IndexesToRemove = indexesToRemove ?? EmptyArray<int>.Instance;
				InsertAt = insertAt;
				InsertText = insertText ?? string.Empty;
			}

			public IReadOnlyList<int> IndexesToRemove { get; private set; }

			public int InsertAt { get; private set; }

			public string InsertText { get; private set; }
		}

		/// <summary>
		/// Walks the shorthand grammar to choose which sub-property values must be written.
		/// LayerList[0] is the layer being emitted, and names are removed from it as they are used.
		/// VisitedRules is the current rule stack, used to detect recursion.
		/// </summary>
		private class MinimalShorthandVisitor : BnfExpressionVisitor<MinimalShorthandVisitor.Result>
		{
			readonly List<BnfRule> VisitedRules;
			readonly CssProperty Property;
			readonly List<Dictionary<string, CssSpanSequence>> LayerList;

			public MinimalShorthandVisitor(CssProperty property, List<Dictionary<string, CssSpanSequence>> layerList)
			{
				VisitedRules = new List<BnfRule>() { property.BnfRule };
				Property = property;
				LayerList = layerList;
			}

			/// <summary>
			/// AllOf and Then keep every child, initial values and literals included, as long as
			/// any child is required; otherwise nothing is kept. OneOrMoreOf keeps only required
			/// children. OneOf and LongestOneOf keep the first required child.
			/// </summary>
			protected override Result VisitSequence(BnfSequenceExpression sequenceExpression)
			{
				var results = new List<Result>();

				switch (sequenceExpression.SequenceOperator)
				{
					case BnfSequenceOperator.AllOf:
					case BnfSequenceOperator.Then:
						foreach (var expression in sequenceExpression.Expressions)
						{
							var result = Visit(expression);
							results.Add(result);
						}

						if (!results.Any(r => r.IsRequired))
							results.Clear();

						break;

					case BnfSequenceOperator.OneOrMoreOf:
						foreach (var expression in sequenceExpression.Expressions)
						{
							var result = Visit(expression);
							if (result.IsRequired)
								results.Add(result);
						}
						break;

					case BnfSequenceOperator.LongestOneOf:
					case BnfSequenceOperator.OneOf:
						foreach (var expression in sequenceExpression.Expressions)
						{
							var result = Visit(expression);
							if (result.IsRequired)
							{
								results.Add(result);
								break;
							}
						}
						break;
				}

				return new Result(results);
			}

			protected override Result VisitLookAhead(BnfLookAheadExpression lookAheadExpression)
			{
				return new Result(isRequired: false, span: null);
			}

			/// <summary>
			/// Keeps visits until the minimum count is reached, then keeps going while results are
			/// still required, never passing the maximum.
			/// </summary>
			protected override Result VisitRepeat(BnfRepeatExpression repeatExpression)
			{
				var results = new List<Result>();

				var result = Visit(repeatExpression.Expression);
				for (int i = 0; (i < repeatExpression.Minimum || result.IsRequired) && i < repeatExpression.Maximum; i++, result = Visit(repeatExpression.Expression))
				{
					results.Add(result);
				}

				return new Result(results);
			}

			/// <summary>
			/// A name with a written value is required and consumed from the current layer. Any
			/// other name returns its initial value, not required; a name unknown to the scope
			/// throws.
			/// </summary>
			protected override Result VisitName(BnfNameExpression nameExpression)
			{
				CssSpanSequence rightInitialValues;
				if (LayerList[0].TryGetValue(nameExpression.Name, out rightInitialValues))
					LayerList[0].Remove(nameExpression.Name);

				if (rightInitialValues != null && rightInitialValues.Count > 0)
				{
					// background-origin and background-clip are written as one pair, origin first.
					// Clip is added only when its text differs from origin's, and whichever of the
					// two is missing falls back to its initial value.
					if (nameExpression.Name == "background-clip")
					{
						CssSpanSequence leftInitialValues;
						if (!LayerList[0].TryGetValue("background-origin", out leftInitialValues))
							leftInitialValues = Property.PropertyScope.Find("background-origin").InitialValueSequence;
						else
							LayerList[0].Remove("background-origin");

						if (leftInitialValues.ToString() != rightInitialValues.ToString())
							rightInitialValues = CssSpanSequence.Create(leftInitialValues.Concat(rightInitialValues).ToArray());
					}
					else if (nameExpression.Name == "background-origin")
					{
						CssSpanSequence leftInitialValues;
						if (!LayerList[0].TryGetValue("background-clip", out leftInitialValues))
							leftInitialValues = Property.PropertyScope.Find("background-clip").InitialValueSequence;
						else
							LayerList[0].Remove("background-clip");

						if (leftInitialValues.ToString() != rightInitialValues.ToString())
							rightInitialValues = CssSpanSequence.Create(rightInitialValues.Concat(leftInitialValues).ToArray());
					}

					LayerList[0].Remove(nameExpression.Name);
					return new Result(isRequired: true, spans: rightInitialValues);
				}

				var newProperty = Property.PropertyScope.Find(nameExpression.Name);
				if (newProperty != null)
				{
					return new Result(isRequired: false, spans: newProperty.InitialValueSequence);
				}

				throw new Exception("Property not found: " + nameExpression.Name);
			}

			protected override Result VisitLiteral(BnfLiteralExpression literalExpression)
			{
				return new Result(isRequired: false, span: CssSpan.Parse(literalExpression.Literal, CssValueTypes.Keyword | CssValueTypes.Delimiter));
			}

			/// <summary>
			/// Expands a named rule in place. A rule already on the stack throws as recursive, and
			/// a rule missing from the library throws as missing.
			/// </summary>
			protected override Result VisitRule(BnfRuleExpression ruleExpression)
			{
				var rule = Property.PropertyScope.Library.GetRule(ruleExpression.RuleName);
				if (rule != null)
				{
					if (VisitedRules.Contains(rule))
						throw new Exception("<" + ruleExpression.RuleName + "> was recursive.");

					VisitedRules.Add(rule);
					var result = Visit(rule.Expression);
					VisitedRules.Remove(rule);
					return result;
				}

				throw new Exception("<" + ruleExpression.RuleName + "> was missing.");
			}

			protected override Result VisitCustom(BnfCustomExpression customExpression)
			{
				ICssInitialValueExpression customInitialValueExpression = customExpression as ICssInitialValueExpression;
				if (customInitialValueExpression != null)
				{
					var value = customInitialValueExpression.InitialValueSequence;

					// In a layered property, a lone comma initial value marks a layer boundary.
					// Emission moves to the next layer, or the current layer is emptied when it is
					// the last.
					if (Property.Flags.IsLayered() && value.Count == 1 && value[0].IsCommaDelimiter())
					{
						if (LayerList.Count > 1)
							LayerList.RemoveAt(0);
						else
							LayerList[0].Clear();
					}

					return new Result(isRequired: false, spans: value);
				}

				return new Result(isRequired: false);
			}

			/// <summary>
			/// Spans gathered for one grammar node, and whether they must appear in the output.
			/// </summary>
			public struct Result
			{
				public readonly IReadOnlyList<ICssSpan> Spans;
				public readonly bool IsRequired;

				public Result(bool isRequired)
				{
					IsRequired = isRequired;
					Spans = CssSpanSequence.Empty;
				}

				public Result(bool isRequired, ICssSpan span)
				{
					IsRequired = isRequired;
					Spans = span != null ? new[] { span } : (IReadOnlyList<ICssSpan>)CssSpanSequence.Empty;
				}

				public Result(bool isRequired, IReadOnlyList<ICssSpan> spans)
				{
					IsRequired = isRequired;
					Spans = spans ?? CssSpanSequence.Empty;
				}

				/// <summary>
				/// Required if any part is required; spans are the parts' spans joined in order.
				/// </summary>
				public Result(IEnumerable<Result> results)
				{
					IsRequired = results.Any(result => result.IsRequired);
					Spans = results.Aggregate((IEnumerable<ICssSpan>)CssSpanSequence.Empty, (a, b) => a.Concat(b.Spans)).ToList();
				}
			}
		}
	}
}
