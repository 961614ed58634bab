/*
 * Builds the CSS property tables for style, page, font-face and media-feature contexts. Each table
 * is built from an embedded BNF grammar. Public grammar rules become CssProperty objects, and the
 * remaining rules are kept as named value expressions. Properties are added in order of descending
 * name length, so every subproperty or reset target exists before the shorthand that needs it.
 * Each shorthand's initial value is derived by walking its grammar with InitialValueVisitor.
 * Lookups fall back from a scope to its parent scope, and the static constructor fixes the order
 * in which the shared scopes are built and then extended with prefixed "+" properties.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using Skybound.Syntax.Bnf;

namespace Skybound.Syntax.Css
{
	/// <summary>
	/// One lookup context for CSS properties. It owns a BNF library and an optional parent scope,
	/// and name lookups fall back to that parent.
	/// </summary>
	public class CssPropertyScope
	{
		/// <summary>
		/// Properties keyed by the name they were added under: the rule name, a "name" attribute
		/// value, a "shorthand:sub" form, or a "+" prefixed template name.
		/// </summary>
		private readonly Dictionary<string, CssProperty> PropertyTable = new Dictionary<string, CssProperty>();
		/// <summary>
		/// Maps a subproperty's display name to the shorthand that first claimed it in this scope.
		/// FindShorthandForSubProperty reads this table.
		/// </summary>
		private readonly Dictionary<string, CssProperty> SubPropertyTable = new Dictionary<string, CssProperty>();
		/// <summary>
		/// Expressions of rules without a "public" attribute, such as value aliases, keyed by rule
		/// name. This table is never consulted in the parent scope.
		/// </summary>
		private readonly Dictionary<string, BnfExpression> NonPropertyTable = new Dictionary<string, BnfExpression>();
		private readonly BnfLibrary _Library;
		private readonly CssPropertyScope _ParentScope;
		/// <summary>
		/// Cache for PropertyNames. It is filled on first read.
		/// </summary>
		private IReadOnlyList<string> _PropertyNames;

		private static readonly CssPropertyScope _Style;
		private static readonly CssPropertyScope _Page;
		private static readonly CssPropertyScope _FontFace;
		private static readonly CssPropertyScope _MediaFeature;

		/// <summary>
		/// Added as keyword suggestions to any property whose grammar references &lt;color&gt;
		/// among its non-name expressions.
		/// </summary>
		private static string[] KnownColorKeywords = new string[]
		{
			"aqua",
			"black",
			"blue",
			"currentColor",
			"fuchsia",
			"gray",
			"green",
			"lime",
			"maroon",
			"navy",
			"olive",
			"purple",
			"red",
			"silver",
			"teal",
			"transparent",
			"white",
			"yellow",
		};

		/// <summary>
		/// Searched with Array.BinarySearch, so the entries must stay in ascending sorted order or
		/// lookups can miss. Display names listed here are never entered into SubPropertyTable.
		/// </summary>
		private static readonly string[] ExcludedSubProperties = new string[]
		{
			"border-bottom-color",
			"border-bottom-style",
			"border-bottom-width",
			"border-left-color",
			"border-left-style",
			"border-left-width",
			"border-right-color",
			"border-right-style",
			"border-right-width",
			"border-top-color",
			"border-top-style",
			"border-top-width",
		};

		private CssPropertyScope(BnfLibrary library, CssPropertyScope optionalParentScope)
		{
			_Library = library;
			_ParentScope = optionalParentScope;
		}

		/// <summary>
		/// Order matters: _Style must exist before _Page, which uses it as parent scope and parent
		/// library. CreateRepeaterProperties must run last because it looks up existing properties
		/// in Style.
		/// </summary>
		static CssPropertyScope()
		{
			_Style = CreatePropertyScope(Assembly.GetExecutingAssembly().GetManifestResourceStream("Skybound.Syntax.Resources.CssStyleRule.bnf"));
			_MediaFeature = CreatePropertyScope(Assembly.GetExecutingAssembly().GetManifestResourceStream("Skybound.Syntax.Resources.CssMediaFeature.bnf"));
			_FontFace = CreatePropertyScope(Assembly.GetExecutingAssembly().GetManifestResourceStream("Skybound.Syntax.Resources.CssFontFaceRule.bnf"));
			_Page = CreatePropertyScope(Assembly.GetExecutingAssembly().GetManifestResourceStream("Skybound.Syntax.Resources.CssPageRule.bnf"), _Style);
			CreateRepeaterProperties();
		}

		public BnfLibrary Library
		{
			get { return _Library; }
		}

		public CssPropertyScope ParentScope
		{
			get { return _ParentScope; }
		}

		/// <summary>
		/// Looks up a property by name here, then in each parent scope in turn.
		/// </summary>
		public CssProperty Find(string propertyName)
		{
			return Find(propertyName, false);
		}

		/// <summary>
		/// Returns the shorthand registered for a subproperty's display name, for example the
		/// shorthand that lists "margin-top". Parent scopes are also searched.
		/// </summary>
		public CssProperty FindShorthandForSubProperty(string subPropertyName)
		{
			return Find(subPropertyName, true);
		}

		/// <summary>
		/// Null or whitespace names return null. The query is lowercased before the dictionary
		/// lookup, and a miss falls through to the parent scope recursively; the first hit wins.
		/// </summary>
		private CssProperty Find(string propertyName, bool subProperty)
		{
			if (string.IsNullOrWhiteSpace(propertyName))
				return null;
			CssProperty result;
			if ((subProperty ? this.SubPropertyTable : this.PropertyTable).TryGetValue(propertyName.ToLowerInvariant(), out result))
				return result;
			if (this.ParentScope != null)
				return this.ParentScope.Find(propertyName, subProperty);
			return null;
		}

		/// <summary>
		/// Unlike Find, this checks only this scope's own table and never the parent.
		/// </summary>
		public BnfExpression FindNonProperty(string nonPropertyName)
		{
			BnfExpression result;
			if (!string.IsNullOrWhiteSpace(nonPropertyName) && this.NonPropertyTable.TryGetValue(nonPropertyName.ToLowerInvariant(), out result))
				return result;
			return null;
		}

		public IReadOnlyList<string> PropertyNames
		{
			get
			{
				// Computed once from PropertyTable. Properties flagged SubPropertyOnly are left
				// out, and the names are sorted case-insensitively.
				if (this._PropertyNames == null)
				{
					var topLevelPropertyNames =
						(from pair in this.PropertyTable
						 where !pair.Value.Flags.IsSubPropertyOnly()
						 select pair.Key).ToArray();
					Array.Sort(topLevelPropertyNames, StringComparer.OrdinalIgnoreCase);
					this._PropertyNames = topLevelPropertyNames;
				}
				return this._PropertyNames;
			}
		}

		public static CssPropertyScope Style
		{
			get { return _Style; }
		}

		public static CssPropertyScope Page
		{
			get { return _Page; }
		}

		public static CssPropertyScope FontFace
		{
			get { return _FontFace; }
		}

		public static CssPropertyScope MediaFeature
		{
			get { return _MediaFeature; }
		}

		/// <summary>
		/// Style and keyframe blocks share the Style scope, and page and page-margin rules share
		/// Page. Any other rule type, including media rules, yields null.
		/// </summary>
		public static CssPropertyScope GetPropertyScopeForRule(CssRule rule)
		{
			if (rule is CssStyleRule || rule is CssKeyframeBlock)
				return CssPropertyScope.Style;
			else if (rule is CssPageRule || rule is CssPageMarginRule)
				return CssPropertyScope.Page;
			else if (rule is CssFontFaceRule)
				return CssPropertyScope.FontFace;
			return null;
		}

		/// <summary>
		/// Registers a second "+"-named property for each listed property, carrying a serializer
		/// node processor. Repeater entries take a list of vendor prefixes, where string.Empty
		/// appears to stand for the unprefixed form. The flexbox entries all share the single
		/// Flexbox processor.
		/// </summary>
		private static void CreateRepeaterProperties()
		{
			CssPropertyScope.Style.AddRepeaterProperty("animation-name", new[] { "webkit", "moz", "o", string.Empty });
			CssPropertyScope.Style.AddRepeaterProperty("animation-duration", new[] { "webkit", "moz", "o", string.Empty });
			CssPropertyScope.Style.AddRepeaterProperty("animation-timing-function", new[] { "webkit", "moz", "o", string.Empty });
			CssPropertyScope.Style.AddRepeaterProperty("animation-delay", new[] { "webkit", "moz", "o", string.Empty });
			CssPropertyScope.Style.AddRepeaterProperty("animation-iteration-count", new[] { "webkit", "moz", "o", string.Empty });
			CssPropertyScope.Style.AddRepeaterProperty("animation-direction", new[] { "webkit", "moz", "o", string.Empty });
			CssPropertyScope.Style.AddRepeaterProperty("animation-fill-mode", new[] { "webkit", "moz", "o", string.Empty });
			CssPropertyScope.Style.AddRepeaterProperty("animation-play-state", new[] { "webkit", "moz", "o", string.Empty });
			CssPropertyScope.Style.AddRepeaterProperty("animation", new[] { "webkit", "moz", "o", string.Empty });
			CssPropertyScope.Style.AddRepeaterProperty("border-radius", new[] { "moz", "webkit", "khtml", string.Empty });
			CssPropertyScope.Style.AddRepeaterProperty("box-shadow", new[] { "moz", "webkit", string.Empty });
			CssPropertyScope.Style.AddRepeaterProperty("box-sizing", new[] { "webkit", "moz", "ms", string.Empty });
			CssPropertyScope.Style.AddRepeaterProperty("min-height", new[] { "-height", string.Empty });
			CssPropertyScope.Style.AddRepeaterProperty("transform", new[] { "webkit", "moz", "o", "ms", string.Empty });
			CssPropertyScope.Style.AddRepeaterProperty("transition-property", new[] { "webkit", "moz", "o", string.Empty });
			CssPropertyScope.Style.AddRepeaterProperty("transition-duration", new[] { "webkit", "moz", "o", string.Empty });
			CssPropertyScope.Style.AddRepeaterProperty("transition-timing-function", new[] { "webkit", "moz", "o", string.Empty });
			CssPropertyScope.Style.AddRepeaterProperty("transition-delay", new[] { "webkit", "moz", "o", string.Empty });
			CssPropertyScope.Style.AddRepeaterProperty("transition", new[] { "webkit", "moz", "o", string.Empty });
			CssPropertyScope.Style.AddRepeaterProperty("user-select", new[] { "webkit", "moz", "ms" });
			CssPropertyScope.Style.AddRepeaterProperty("flex-flow", new[] { "webkit", "moz", "ms", string.Empty });
			CssPropertyScope.Style.AddRepeaterProperty("flex-grow", new[] { "-webkit-box-flex", "webkit", "moz", "-ms-flex-positive", string.Empty });
			CssPropertyScope.Style.AddRepeaterProperty("flex-shrink", new[] { "webkit", "moz", "-ms-flex-negative", string.Empty });
			CssPropertyScope.Style.AddRepeaterProperty("flex-basis", new[] { "webkit", "moz", "-ms-flex-preferred-size", string.Empty });
			CssPropertyScope.Style.AddTemplateProperty("display", prop => CssStyleDeclarationProcessor.Flexbox);
			CssPropertyScope.Style.AddTemplateProperty("flex-direction", prop => CssStyleDeclarationProcessor.Flexbox);
			CssPropertyScope.Style.AddTemplateProperty("flex-wrap", prop => CssStyleDeclarationProcessor.Flexbox);
			CssPropertyScope.Style.AddTemplateProperty("order", prop => CssStyleDeclarationProcessor.Flexbox);
			CssPropertyScope.Style.AddTemplateProperty("flex", prop => CssStyleDeclarationProcessor.Flexbox);
			CssPropertyScope.Style.AddTemplateProperty("justify-content", prop => CssStyleDeclarationProcessor.Flexbox);
			CssPropertyScope.Style.AddTemplateProperty("align-items", prop => CssStyleDeclarationProcessor.Flexbox);
			CssPropertyScope.Style.AddTemplateProperty("align-self", prop => CssStyleDeclarationProcessor.Flexbox);
			CssPropertyScope.Style.AddTemplateProperty("align-content", prop => CssStyleDeclarationProcessor.Flexbox);
		}

		/// <summary>
		/// Wraps AddTemplateProperty with a processor factory that captures the prefix list for the
		/// Repeater processor.
		/// </summary>
		private void AddRepeaterProperty(string unprefixedName, string[] prefixes)
		{
			this.AddTemplateProperty(unprefixedName, prop => CssStyleDeclarationProcessor.Repeater(prop, prefixes));
		}

		/// <summary>
		/// Copies an already defined property into a template and renames it "+name", so it is
		/// stored beside the original rather than replacing it. The processor factory receives the
		/// original property. The name must already resolve through Find.
		/// </summary>
		private void AddTemplateProperty(string unprefixedName, Func<CssProperty, ICssSerializerNodeProcessor> createNodeProcessor)
		{
			CssProperty property = this.Find(unprefixedName);
			CssPropertyTemplate t = property.ToTemplate();
			t.PropertyName = "+" + unprefixedName;
			t.SerializerNodeProcessor = createNodeProcessor(property);
			this.AddProperty(t);
		}

		/// <summary>
		/// Reads the whole grammar text and builds a library that can see the parent scope's
		/// library. It then splits the rules into non-properties and property templates. Templates
		/// are sorted and added one by one, because AddProperty throws on any subproperty or reset
		/// name not yet defined.
		/// </summary>
		public static CssPropertyScope CreatePropertyScope(Stream resourceStream, CssPropertyScope parentScope = null)
		{
			// Null is rejected here because a missing embedded resource would otherwise surface
			// later as a less specific failure inside StreamReader.
			if (resourceStream == null) throw new ArgumentNullException("resourceStream");
			string bnfSource = new StreamReader(resourceStream).ReadToEnd();
			BnfLibrary library = CssSpanBnfLibrary.CreateLibraryOrThrow(bnfSource, parentScope == null ? null : parentScope.Library);
			List<CssPropertyTemplate> templates = new List<CssPropertyTemplate>();
			CssPropertyScope result = new CssPropertyScope(library, parentScope);
			// A rule counts as a property only when it carries an attribute named "public".
			// Everything else is stored as a non-property expression.
			foreach (BnfRule rule in library.Rules)
			{
				// Non public rules are simple alias rules for values such as <length>
				if (!rule.Attributes.Any(a => a.Name == "public"))
				{
					result.AddNonProperty(rule.Name, rule.Expression);
				}
				else
				{
					CssPropertyTemplate template = CssPropertyScope.CreatePropertyTemplate(rule, library);
					templates.Add(template);
				}
			}
			// Create properties in order based on their name length
			templates.Sort((a, b) =>
				{
					int comparison = b.PropertyName.Length.CompareTo(a.PropertyName.Length);
					// If the property names are the same length, consider properties to be less than
					// sub properties, shorthand properties or properties with resets
					if (comparison == 0)
						comparison = ((a.SubPropertyNames != null || a.ResetPropertyNames != null) ? 1 : -1).CompareTo((b.SubPropertyNames != null || b.ResetPropertyNames != null) ? 1 : -1);
					return comparison;
				});
			for (int i = 0; i < templates.Count; i++)
			{
				result.AddProperty(templates[i]);
			}
			return result;
		}

		/// <summary>
		/// Turns one public BNF rule into a template. It gathers keyword suggestions, applies the
		/// rule's attributes as flags and values, and, for non-shorthands only, infers value types,
		/// size direction and default unit by testing sample values against the rule.
		/// </summary>
		private static CssPropertyTemplate CreatePropertyTemplate(BnfRule rule, BnfLibrary library, string optionalPropertyName = null)
		{
			CssPropertyTemplate template = new CssPropertyTemplate();
			template.BnfRule = rule;
			template.PropertyName = optionalPropertyName ?? rule.Name;
			var keywords = new List<string>();
			// Get all non-name expressions contained in this rule
			var keywordExpressions = BnfExpressionEnumerator.EnumerateExpressions(rule, library, e => e.ExpressionType != BnfExpressionType.Name);
			// This scan includes name expressions, so referencing <color> anywhere sets
			// AcceptsColor. The colour keyword list is added only when <color> is reached without
			// going through a named property.
			if (BnfExpressionEnumerator.EnumerateExpressions(rule, library).OfType<BnfRuleExpression>().Any(r => r.RuleName == "color"))
			{
				template.Flags |= CssPropertyFlags.AcceptsColor;
				if (keywordExpressions.OfType<BnfRuleExpression>().Any(r => r.RuleName == "color"))
					keywords.AddRange(KnownColorKeywords);
			}
			// If a single keyword expression was found gather its keywords.
			var multipleKeywordExpressions = keywordExpressions.OfType<ICssKeywordExpression>().Where(e => (e.ValueTypes & CssValueTypes.Keyword) == CssValueTypes.Keyword).ToList();
			if (multipleKeywordExpressions.Count == 1)
			{
				keywords.AddRange(multipleKeywordExpressions[0].Keywords.Distinct());
			}
			// If more than one keyword expression was found, use the keywords and keyword pairs the rule accepts on their own
			else if (multipleKeywordExpressions.Count > 1)
			{
				// With n distinct keywords this evaluates n single-keyword inputs and n*(n-1)
				// ordered pairs. For example, 3 keywords cost 3 + 6 = 9 rule evaluations.
				List<string> allKeywords = multipleKeywordExpressions.SelectMany(ke => ke.Keywords).Distinct().ToList();
				foreach (string keyword in allKeywords)
				{
					// Evaluate <rule-name> 'keyword'
					BnfResult result = library.EvaluateRule(rule.Name, new TokenReader(new[] { new Token(keyword, SyntaxTokenClass.Ident) }));
					// Length 1 means the rule consumed exactly the one identifier token, so the
					// keyword is valid on its own.
					if (result.Success && result.Length == 1)
					{
						keywords.Add(keyword);
					}
					foreach (string keyword2 in allKeywords)
					{
						if (keyword2 == keyword)
							continue;
						// Evaluate <rule-name> 'keyword' 'keyword2'
						BnfResult result2 = library.EvaluateRule(rule.Name, new TokenReader(new[] { new Token(keyword, SyntaxTokenClass.Ident), new Token(" ", TokenClass.WhiteSpace), new Token(keyword2, SyntaxTokenClass.Ident) }));
						// Length 3 means the rule consumed the identifier, the whitespace and the
						// second identifier, so the ordered pair is valid as a whole value. Pairs
						// that only partly match are not offered.
						if (result2.Success && result2.Length == 3)
						{
							keywords.Add(keyword + " " + keyword2);
						}
					}
				}
			}
			// Before adding the keywords, check if this is the 'transition-property' property or the 'transition' shorthand's subproperty and tag it with all animatable property names
			if (keywords != null && keywords.Count > 0)
			{
				// The name here is still the rule name or optional argument, because a "name"
				// attribute is only applied later in the attribute loop.
				if (template.PropertyName == "transition:transition-property" || template.PropertyName == "transition-property")
				{
					// Adds the name of every rule that is public and animatable, is not a
					// subproperty and does not start with '+', which keeps the "+" template copies
					// out of the list.
					foreach (BnfRule otherRule in library.Rules)
					{
						bool isCssRule = false;
						bool isFinalPropertyName = false;
						bool isSubProperty = false;
						string name = otherRule.Name;
						foreach (BnfAttribute attribute in otherRule.Attributes)
						{
							if (attribute.Name == "public")
							{
								isCssRule = true;
							}
							else if (attribute.Name == "animatable")
							{
								isFinalPropertyName = true;
							}
							else if (attribute.Name == "subprop")
							{
								isSubProperty = true;
								// Once "subprop" is seen the rule is excluded, so the remaining
								// attributes are not read.
								break;
							}
							else if (attribute.Name == "name")
								name = attribute.Value.JoinTokenValues();
						}
						if (!isSubProperty && isCssRule && isFinalPropertyName && name[0] != '+')
						{
							keywords.Add(name);
						}
					}
				}
				keywords.Sort(StringComparer.OrdinalIgnoreCase);
				template.Keywords = keywords;
			}
			// Every attribute must be one of the cases below, or template creation throws and the
			// whole scope fails to build.
			foreach (BnfAttribute attribute in rule.Attributes)
			{
				switch (attribute.Name)
				{
					case "inherited":
						template.Flags |= CssPropertyFlags.Inherited;
						break;
					case "animatable":
						template.Flags |= CssPropertyFlags.Animatable;
						break;
					case "layered":
						template.Flags |= CssPropertyFlags.Layered;
						break;
					case "page":
						template.Flags |= CssPropertyFlags.PageContext;
						break;
					case "subprop":
						template.Flags |= CssPropertyFlags.SubPropertyOnly;
						break;
					case "name":
						template.PropertyName = attribute.Value.JoinTokenValues();
						break;
					case "init":
						// An empty init() means the initial value is an empty sequence. A
						// non-empty one must parse against the rule itself, and the parsed
						// captures become spans.
						if (attribute.Value.Count == 0)
						{
							template.InitialValueSequence = CssSpanSequence.Empty;
						}
						else
						{
							BnfResult result = library.EvaluateRule(rule.Name, new TokenReader(attribute.Value));
							if (!result.Success) throw new Exception("Failed to parse '" + attribute.Value.JoinTokenValues() + "' as the initial value for '" + rule.Name + "'");
							CssSpanSequence defaultValue = CssSpanSequence.Create(result.Captures, new TokenReader(attribute.Value));
							template.InitialValueSequence = defaultValue;
						}
						break;
					case "default":
						// The tokens are split at commas into separate default values, and each
						// must parse against the rule. For tokens a , b: at i=1 the comma yields
						// [a] and lastComma becomes 2; at i=2 (last) Skip(2).Take(1) yields [b].
						if (attribute.Value.Count == 0)
						{
							template.DefaultValueSequences = EmptyArray<CssSpanSequence>.Instance;
						}
						else
						{
							var seqTokens = new List<Token[]>();
							int lastComma = 0;
							for (int i = 0; i < attribute.Value.Count; i++)
							{
								bool last = (i == attribute.Value.Count - 1);
								// The final token closes the last segment, which is why one is
								// added to the take count when last is true.
								if (attribute.Value[i].Value == "," || last)
								{
									seqTokens.Add(attribute.Value.Skip(lastComma).Take(i - lastComma + (last ? 1 : 0)).ToArray());
									lastComma = i + 1;
								}
							}
							var seqList = new List<CssSpanSequence>();
							foreach (Token[] seq in seqTokens)
							{
								BnfResult result = library.EvaluateRule(rule.Name, new TokenReader(seq));
								if (!result.Success) throw new Exception("Failed to parse '" + seq.JoinTokenValues() + "' as a default value for '" + rule.Name + "'");
								CssSpanSequence defaultValue = CssSpanSequence.Create(result.Captures, new TokenReader(seq));
								seqList.Add(defaultValue);
							}
							template.DefaultValueSequences = seqList;
						}
						break;
					case "dir":
						// Both word orders are accepted for the diagonal directions. Any other
						// text throws.
						string dirString = attribute.Value.JoinTokenValues();
						switch (dirString)
						{
							case "up":
								template.SizeDirection = CssSizeDirection.Up;
								break;
							case "down":
								template.SizeDirection = CssSizeDirection.Down;
								break;
							case "left":
								template.SizeDirection = CssSizeDirection.Left;
								break;
							case "right":
								template.SizeDirection = CssSizeDirection.Right;
								break;
							case "up right":
							case "right up":
								template.SizeDirection = CssSizeDirection.UpRight;
								break;
							case "down right":
							case "right down":
								template.SizeDirection = CssSizeDirection.DownRight;
								break;
							case "up left":
							case "left up":
								template.SizeDirection = CssSizeDirection.UpLeft;
								break;
							case "down left":
							case "left down":
								template.SizeDirection = CssSizeDirection.DownLeft;
								break;
							case "none":
								template.SizeDirection = CssSizeDirection.None;
								break;
							default:
								throw new Exception("@dir(" + dirString + ") is not a valid.");
						}
						break;
					case "default-unit":
						string defaultUnit = attribute.Value.JoinTokenValues();
						// A percent sign or an empty value leaves DefaultUnit null.
						if (defaultUnit == "%" || defaultUnit == string.Empty)
						{
							template.DefaultUnit = null;
						}
						else
						{
							CssUnit unit = CssUnit.FromString(defaultUnit);
							if (unit != null)
								template.DefaultUnit = unit;
							else
								throw new Exception("@default-unit(" + defaultUnit + ") is not a valid.");
						}
						break;
					// trbl is a shorthand with the extra FourSideShorthand flag. It falls through
					// to the shorthand case and must then list exactly four subproperties.
					case "trbl":
						template.Flags |= CssPropertyFlags.FourSideShorthand;
						goto case "shorthand";
					case "shorthand":
						var subProperties = new List<string>();
						// Identifier tokens become subproperty names. Whitespace and comments are
						// skipped, and any other token class throws.
						foreach (Token token in attribute.Value)
						{
							if (token.Class == SyntaxTokenClass.Ident)
								subProperties.Add(token.Value);
							else if (token.Class != TokenClass.WhiteSpace && token.Class != TokenClass.Comment)
								throw new Exception("TEMPORARY INTERNAL ERROR");
						}
						if (attribute.Name == "trbl" && subProperties.Count != 4)
						{
							throw new Exception("A trbl() attribute must specify exactly 4 subproperties.");
						}
						template.SubPropertyNames = subProperties.ToArray();
						break;
					case "reset":
						var resetProperties = new List<string>();
						// Reset targets are collected with the same token rules as subproperties.
						// They are resolved into CssProperty objects later, in AddProperty.
						foreach (Token token in attribute.Value)
						{
							if (token.Class == SyntaxTokenClass.Ident)
								resetProperties.Add(token.Value);
							else if (token.Class != TokenClass.WhiteSpace && token.Class != TokenClass.Comment)
								throw new Exception("TEMPORARY INTERNAL ERROR");
						}
						template.ResetPropertyNames = resetProperties.ToArray();
						break;
					case "public":
					case "value-type":
						// valid attributes, but require no further processing.
						break;
					default:
						throw new Exception("'" + attribute.Name + "' is not a supported BNF attribute.");
				}
			}
			// Only try to infer the direction and unit if there are no subproperties.
			if (template.SubPropertyNames == null)
			{
				// The scan includes name expressions, so rules referenced through named properties
				// are checked too. Each distinct rule name is tried once.
				var ruleList = BnfExpressionEnumerator.EnumerateExpressions(rule, library).OfType<BnfRuleExpression>().Select(r => r.RuleName).Distinct();

				foreach (string ruleName in ruleList)
				{
					// Samples come from the default CSS library, not the scope's own library,
					// while validation below runs against the scope's library.
					BnfRule rrRule = CssSpanBnfLibrary.Default.GetRule(ruleName);
					if (rrRule != null)
					{
						var ruleExpressionSample = rrRule.Expression as ICssBnfExpression;
						if (ruleExpressionSample != null && !string.IsNullOrEmpty(ruleExpressionSample.SampleValue))
						{
							TokenReader sampleReader = SyntaxLexer.CreateReader(ruleExpressionSample.SampleValue);
							// Make sure the sample value is actually valid for the rule that references it.
							BnfResult validCheck = library.EvaluateRule(rule.Name, sampleReader);
							// The sample counts only if the property rule accepts it and no tokens
							// are left over. A partial match contributes nothing.
							if (validCheck.Success && sampleReader.EndOfStream)
							{
								// A sample whose types do not overlap the template's adds both its
								// types and its flags. An overlapping sample can only narrow the
								// numeric flags below.
								if ((template.ValueTypes & ruleExpressionSample.ValueTypes) == 0)
								{
									template.ValueTypes |= ruleExpressionSample.ValueTypes;
									template.ValueFlags |= ruleExpressionSample.ValueFlags;
								}
								// If the sample value has fewer number value flags than the template, allow it to change the
								// Integer, ZeroOrGreater and OneOrGreater flags since Zero and One are special values for certain properties.
								else if (((int)ruleExpressionSample.ValueFlags & 7) < ((int)template.ValueFlags & 7))
								{
									// When the sample's flags masked with 7 compare lower than the
									// template's, those three number flags are replaced by the
									// sample's. The other flags stay as they were.
									template.ValueFlags &= ~(CssValueFlags.Integer | CssValueFlags.ZeroOrGreater | CssValueFlags.OneOrGreater);
									template.ValueFlags |= (ruleExpressionSample.ValueFlags & (CssValueFlags.Integer | CssValueFlags.ZeroOrGreater | CssValueFlags.OneOrGreater));
								}
							}
						}
					}
				}
				// A rule that accepts any numeric-like type gets Down as its size direction unless
				// a dir() attribute already set one. Otherwise a declared default unit contributes
				// its value types.
				if ((template.ValueTypes & CssValueTypes.Number) == CssValueTypes.Number ||
					(template.ValueTypes & CssValueTypes.Length) == CssValueTypes.Length ||
					(template.ValueTypes & CssValueTypes.Angle) == CssValueTypes.Angle ||
					(template.ValueTypes & CssValueTypes.Time) == CssValueTypes.Time ||
					(template.ValueTypes & CssValueTypes.Resolution) == CssValueTypes.Resolution ||
					(template.ValueTypes & CssValueTypes.Percentage) == CssValueTypes.Percentage ||
					(template.ValueTypes & CssValueTypes.Fraction) == CssValueTypes.Fraction
					)
				{
					// Only set the direction to down if no direction was specified
					if (template.SizeDirection == CssSizeDirection.None)
						template.SizeDirection = CssSizeDirection.Down;
				}
				else if (template.DefaultUnit != null)
				{
					template.ValueTypes |= template.DefaultUnit.ValueTypes;
				}
				// If a size direction is specified but no unit and the value does not accept plain numbers, pick a default unit
				if (template.SizeDirection != CssSizeDirection.None && template.DefaultUnit == null && (template.ValueTypes & CssValueTypes.Number) == 0)
				{
					if ((template.ValueTypes & CssValueTypes.Length) == CssValueTypes.Length)
						template.DefaultUnit = CssUnit.Px;
					else if ((template.ValueTypes & CssValueTypes.Angle) == CssValueTypes.Angle)
						template.DefaultUnit = CssUnit.Deg;
					else if ((template.ValueTypes & CssValueTypes.Time) == CssValueTypes.Time)
						template.DefaultUnit = CssUnit.Ms;
					else if ((template.ValueTypes & CssValueTypes.Resolution) == CssValueTypes.Resolution)
						template.DefaultUnit = CssUnit.Dpi;
					else if ((template.ValueTypes & CssValueTypes.Fraction) == CssValueTypes.Fraction)
						template.DefaultUnit = CssUnit.Fr;
				}
			}
			// These two names can only match through a "name" attribute, because the template
			// copies made by AddTemplateProperty are renamed only after this method returns.
			if (template.PropertyName == "+opacity")
			{
				template.SerializerNodeProcessor = CssStyleDeclarationProcessor.Opacity;
			}
			if (template.PropertyName == "+placement")
			{
				template.SerializerNodeProcessor = CssStyleDeclarationProcessor.Placement;
			}
			return template;
		}

		/// <summary>
		/// Resolves subproperty and reset names against properties already in this scope or its
		/// parents. It merges subproperty traits into the template, derives and checks the initial
		/// value of shorthands, then stores the property and records which subproperties it can be
		/// found through.
		/// </summary>
		private void AddProperty(CssPropertyTemplate propertyTemplate)
		{
			if (propertyTemplate == null) throw new ArgumentNullException("propertyTemplate");

			// Create a temporary array to hold all subproperties.
			CssProperty[] subProperties = null;
			if (propertyTemplate.SubPropertyNames != null && propertyTemplate.SubPropertyNames.Length > 0)
			{
				subProperties = new CssProperty[propertyTemplate.SubPropertyNames.Length];
				// Go through all the subproperty names, adding them to the array.
				int i = 0;
				foreach (string subPropertyName in propertyTemplate.SubPropertyNames)
				{
					// A scoped name such as "transition:transition-property" is tried before the
					// plain subproperty name, so a shorthand can use its own version of a
					// subproperty.
					CssProperty subProperty = this.Find(propertyTemplate.PropertyName + ":" + subPropertyName) ?? this.Find(subPropertyName);
					if (subProperty == null)
						throw new ArgumentException("Property '" + subPropertyName + "' cannot be a subproperty because it has not yet been defined.");
					subProperties[i++] = subProperty;

					// If any subproperty is animatable, then the property is animatable.
					if ((subProperty.Flags & CssPropertyFlags.Animatable) != 0)
						propertyTemplate.Flags |= CssPropertyFlags.Animatable;

					// As properties are looked up in the tree, only the first found directional subproperty will
					// specify the direction for the property and its units.
					if (subProperty.SizeDirection != CssSizeDirection.None)
					{
						// Only the first subproperty with a direction supplies direction, flags
						// and unit. Later directional subproperties are ignored, and
						// non-directional ones contribute only their value types.
						if (propertyTemplate.SizeDirection == CssSizeDirection.None)
						{
							propertyTemplate.SizeDirection = subProperty.SizeDirection;
							propertyTemplate.ValueTypes |= subProperty.ValueTypes;
							propertyTemplate.ValueFlags |= subProperty.ValueFlags;
							propertyTemplate.DefaultUnit = subProperty.DefaultUnit;
						}
					}
					else
					{
						propertyTemplate.ValueTypes |= subProperty.ValueTypes;
					}
				}
				// Build the expected initial value
				var validationVisitor = new InitialValueVisitor(propertyTemplate.BnfRule, this);
				IReadOnlyList<ICssSpan> tokens = validationVisitor.Visit(propertyTemplate.BnfRule.Expression);
				CssSpanSequence initialValueSequence = CssSpanSequence.Create(tokens.ToArray());
				// An init() attribute on a shorthand is checked, not used. Its text must equal the
				// derived sequence's text exactly, or building the scope throws with both values.
				if (propertyTemplate.InitialValueSequence != null && propertyTemplate.InitialValueSequence.ToString() != initialValueSequence.ToString())
				{
					throw new Exception("Expected: \"" + propertyTemplate.InitialValueSequence.ToString() + "\"\r\nActual: \"" + initialValueSequence.ToString() + "\"");
				}
				propertyTemplate.InitialValueSequence = initialValueSequence;
			}
			List<CssProperty> resetProperties = null;
			// Each listed reset target is expanded breadth-first: the target, then its
			// subproperties and reset properties, then theirs, all going into one flat list.
			if (propertyTemplate.ResetPropertyNames != null && propertyTemplate.ResetPropertyNames.Length > 0)
			{
				resetProperties = new List<CssProperty>();
				foreach (string resetPropertyName in propertyTemplate.ResetPropertyNames)
				{
					CssProperty resetProperty = this.Find(resetPropertyName);
					if (resetProperty == null)
						throw new ArgumentException("Property '" + resetPropertyName + "' cannot be a reset property because it has not yet been defined.");
					var pendingResetProperties = new List<CssProperty> { resetProperty };
					while (pendingResetProperties.Count > 0)
					{
						resetProperty = pendingResetProperties[0];
						pendingResetProperties.RemoveAt(0);
						resetProperties.Add(resetProperty);
						pendingResetProperties.AddRange(resetProperty.SubProperties);
						pendingResetProperties.AddRange(resetProperty.ResetProperties);
					}
				}
			}
			// Create the actual property object which fixes up the subproperties
			CssProperty property = new CssProperty(
				this,
				propertyTemplate,
				subProperties,
				resetProperties == null ? null : resetProperties.ToArray());
			// Add the property to its enclosing scope.
			this.PropertyTable[propertyTemplate.PropertyName] = property;
			// Build a hashtable of non-shadowing subproperties in the enclosing scope by their real names.
			foreach (CssProperty subProperty in property.SubProperties)
			{
				if (this.Find(subProperty.DisplayName) != null && Array.BinarySearch(ExcludedSubProperties, subProperty.DisplayName) < 0 && !this.SubPropertyTable.ContainsKey(subProperty.DisplayName))
					this.SubPropertyTable[subProperty.DisplayName] = property;
			}
		}

		/// <summary>
		/// Later rules with the same name replace earlier entries.
		/// </summary>
		private void AddNonProperty(string nonPropertyName, BnfExpression validationExpression)
		{
			if (nonPropertyName == null) throw new ArgumentNullException("nonPropertyName");
			this.NonPropertyTable[nonPropertyName] = validationExpression;
		}

		/// <summary>
		/// Builds an initial value by walking a grammar expression. It takes the first choice of
		/// alternatives, initial values of named properties and fixed defaults for common value
		/// rules. Recursive rule references throw.
		/// </summary>
		private class InitialValueVisitor : BnfExpressionVisitor<IReadOnlyList<ICssSpan>>
		{
			private readonly List<BnfRule> VisitedRules;
			private readonly CssPropertyScope PropertyScope;

			public InitialValueVisitor(BnfRule rule, CssPropertyScope propertyScope)
			{
				if (rule == null) throw new ArgumentNullException("rule");
				if (propertyScope == null) throw new ArgumentNullException("propertyScope");
				// The property's own rule is seeded as visited, so a grammar that refers back to
				// it throws instead of recursing forever.
				this.VisitedRules = new List<BnfRule> { rule };
				this.PropertyScope = propertyScope;
			}

			protected override IReadOnlyList<ICssSpan> VisitSequence(BnfSequenceExpression sequenceExpression)
			{
				var result = new List<ICssSpan>();
				// Sequence and all-of operators concatenate every member. Any other operator is
				// treated as a choice, and only its first option is used.
				if (sequenceExpression.SequenceOperator == BnfSequenceOperator.Then || sequenceExpression.SequenceOperator == BnfSequenceOperator.OneOrMoreOf || sequenceExpression.SequenceOperator == BnfSequenceOperator.AllOf)
				{
					foreach (BnfExpression expression in sequenceExpression.Expressions)
					{
						result.AddRange(this.Visit(expression));
					}
				}
				else
				{
					result.AddRange(this.Visit(sequenceExpression.Expressions[0]));
				}
				return result.ToArray();
			}

			protected override IReadOnlyList<ICssSpan> VisitLookAhead(BnfLookAheadExpression lookAheadExpression)
			{
				// Look-ahead expressions add no tokens to the initial value.
				return EmptyArray<ICssSpan>.Instance;
			}

			protected override IReadOnlyList<ICssSpan> VisitRepeat(BnfRepeatExpression repeatExpression)
			{
				var result = new List<ICssSpan>();
				// A bounded repeat is emitted max(Minimum, 1) times: Minimum 0 and Maximum 1 gives
				// one copy, and Minimum 2 and Maximum 4 gives two. An unbounded repeat (Maximum
				// int.MaxValue) emits nothing.
				int iterationCount = repeatExpression.Maximum < int.MaxValue ? Math.Max(repeatExpression.Minimum, 1) : 0;
				for (int i = 0; i < iterationCount; i++)
				{
					result.AddRange(this.Visit(repeatExpression.Expression));
				}
				return result;
			}

			protected override IReadOnlyList<ICssSpan> VisitName(BnfNameExpression nameExpression)
			{
				// The name is resolved as a property through the scope and its parents. An unknown
				// name contributes nothing instead of failing.
				CssProperty target = this.PropertyScope.Find(nameExpression.Name);
				if (target == null)
					return EmptyArray<ICssSpan>.Instance;
				return target.InitialValueSequence;
			}

			protected override IReadOnlyList<ICssSpan> VisitLiteral(BnfLiteralExpression literalExpression)
			{
				// Literal text is parsed as a span that may be a keyword or a delimiter.
				return new[] { CssSpan.Parse(literalExpression.Literal, CssValueTypes.Keyword | CssValueTypes.Delimiter, CssValueFlags.None) };
			}

			protected override IReadOnlyList<ICssSpan> VisitRule(BnfRuleExpression ruleExpression)
			{
				// Common value rules map straight to fixed initial values, for example 0 for
				// lengths, 0% for percentages and 1 for positive numbers. Their definitions in the
				// library are not visited.
				switch (ruleExpression.RuleName)
				{
					case "color": return CssSpan.Parse("currentColor", CssValueTypes.Color, CssValueFlags.None).ToSequence();
					case "length":
					case "non-negative-length": return CssSpan.Parse("0", CssValueTypes.Length, CssValueFlags.None).ToSequence();
					case "percentage":
					case "non-negative-percentage": return CssSpan.Parse("0%", CssValueTypes.Percentage, CssValueFlags.None).ToSequence();
					case "number":
					case "non-negative-number": return CssSpan.Parse("0", CssValueTypes.Number, CssValueFlags.None).ToSequence();
					case "positive-number": return CssSpan.Parse("1", CssValueTypes.Number, CssValueFlags.None).ToSequence();
					case "time": return CssSpan.Parse("0s", CssValueTypes.Time, CssValueFlags.None).ToSequence();
					default: break;
				}
				BnfRule rule = this.PropertyScope.Library.GetRule(ruleExpression.RuleName);
				if (rule != null)
				{
					// The visited list acts as a path stack. A rule is removed after its visit, so
					// the same rule may appear again in a sibling branch, and only a cycle along
					// one path throws.
					if (this.VisitedRules.Contains(rule))
						throw new Exception("<" + ruleExpression.RuleName + "> was recursive.");
					this.VisitedRules.Add(rule);
					IReadOnlyList<ICssSpan> result = this.Visit(rule.Expression);
					this.VisitedRules.Remove(rule);
					return result;
				}
				// Unlike VisitName, an unknown rule name here is an error that stops the scope
				// from being built.
				throw new Exception("<" + ruleExpression.RuleName + "> was not found.");
			}

			protected override IReadOnlyList<ICssSpan> VisitCustom(BnfCustomExpression customExpression)
			{
				// Custom expressions can supply their own initial value by implementing
				// ICssInitialValueExpression. Any other custom expression contributes an empty
				// sequence.
				if (customExpression is ICssInitialValueExpression)
				{
					return ((ICssInitialValueExpression)customExpression).InitialValueSequence;
				}
				// Not supported... ignore these.
				return CssSpanSequence.Empty;
			}
		}
	}
}
