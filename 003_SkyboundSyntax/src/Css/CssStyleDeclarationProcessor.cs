using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Skybound.Syntax.Css
{
	public static class CssStyleDeclarationProcessor
	{
		/// <summary>
		/// State for one processor comment found during a collapse pass. GeneratedPropertyNames and
		/// GeneratedDeclarations are parallel lists, so index g means the same declaration in both.
		/// Entries are removed from them as matching siblings are found, and
		/// MatchingDeclarationNodes records those siblings in the order they were matched.
		/// </summary>
		private class PendingProcessorProperty
		{
			public readonly SyntaxNode ProcessorPropertyCommentNode;
			public readonly IReadOnlyList<Token> ProcessorPropertyTokens;
			public readonly List<string> GeneratedPropertyNames = new List<string>();
			public readonly List<CssStyleDeclaration> GeneratedDeclarations = new List<CssStyleDeclaration>();
			public readonly List<SyntaxNode> MatchingDeclarationNodes = new List<SyntaxNode>();

			public PendingProcessorProperty(SyntaxNode processorPropertyCommentNode, IReadOnlyList<Token> processorPropertyTokens)
			{
				this.ProcessorPropertyCommentNode = processorPropertyCommentNode;
				this.ProcessorPropertyTokens = processorPropertyTokens;
			}
		}

		/// <summary>
		/// Scans the children of node in order and recurses into each child at the end of its
		/// iteration. Each call has its own pending list, so a comment can only collapse
		/// declarations that follow it among the same siblings.
		/// </summary>
		internal static void CollapseShortcutPropertiesAfterLoad(SyntaxNode node)
		{
			List<PendingProcessorProperty> processorPropertyList = null;

			for (int i = 0; i < node.ChildNodes.Count; i++)
			{
				var child = node.ChildNodes[i];

				if (child.Tokens.Count == 1 && child.Tokens[0].Class == TokenClass.Comment)
				{
					var comment = child.Tokens[0].Value;
					if (comment.Length >= 7 &&
						comment.EndsWith(";*/", StringComparison.Ordinal) &&
						(comment[2] == '+' || AsciiChar.IsLetter(comment, 2)))
					{
						// Found a processor property!
						// Find the generated property names
						var processorPropertyTokens = SyntaxLexer.Enumerate(comment.Substring(2, comment.Length - 5)).ToList();
						var propertyDeclaration = CssStyleDeclaration.CreateDeclaration(processorPropertyTokens, CssPropertyScope.Style, true);
						// A comment becomes pending only if its text parses as a declaration whose
						// property has a serializer processor; any other comment is left alone.
						var processor = propertyDeclaration == null ? null : propertyDeclaration.SerializerNodeProcessor;
						if (processor != null)
						{
							if (processorPropertyList == null)
								processorPropertyList = new List<PendingProcessorProperty>();

							var propertyInfo = new PendingProcessorProperty(child, processorPropertyTokens);

							// The processor is rerun in Document mode to learn its output. The
							// result is either one annotated node or a container with a null
							// annotation whose children are the outputs, and the next line handles
							// both shapes.
							var processorOutput = processor.Process(CssSerializerNode.Create(propertyDeclaration, null), CssSerializerMode.Document);
							var processorOutputs = (processorOutput.NodeAnnotation == null) ? processorOutput.ChildNodes : new[] { processorOutput };
							foreach (var output in processorOutputs)
							{
								// We don't want to create property names for comments
								if (output.NodeAnnotation is CssCommentAnnotation)
									continue;
								// The name and the declaration are added together so the two lists
								// stay aligned by index.
								propertyInfo.GeneratedPropertyNames.Add((output.NodeAnnotation as CssStyleDeclaration).CssProperty.DisplayName);
								propertyInfo.GeneratedDeclarations.Add(output.NodeAnnotation as CssStyleDeclaration);
							}
							processorPropertyList.Add(propertyInfo);
						}
					}
				}

				// Search for declarations that match one of our pending processor properties
				if (processorPropertyList != null && child.ChildNodes.Count == 0 && child.Tokens.Count > 0)
				{
					// Get the first non-whitespace token
					var firstNonWhiteIndex = -1;
					for (int j = 0; j < child.Tokens.Count; j++)
					{
						if (child.Tokens[j].Class != TokenClass.WhiteSpace)
						{
							firstNonWhiteIndex = j;
							break;
						}
					}
					if (firstNonWhiteIndex >= 0)
					{
						// Check if its a property name
						if (child.Tokens[firstNonWhiteIndex].Class == SyntaxTokenClass.Ident)
						{
							IReadOnlyList<Token> tokens = child.Tokens;
							string propertyName = child.Tokens[firstNonWhiteIndex].Value;

							// Ignore the -o- prefix for box-shadow because the -filter gets thrown off
							bool isFilter = false;
							if (propertyName == "-o-box-shadow")
							{
								propertyName = "box-shadow";
								var silentTokens = tokens.ToArray();

								// The renamed token goes into a copy of the token list, so the
								// child node itself is unchanged. TakeWhile(...).Count() gives the
								// index of the first "-o-box-shadow" token.
								silentTokens[tokens.TakeWhile(t => t.Value != "-o-box-shadow").Count()] = new Token("box-shadow", SyntaxTokenClass.Ident);
								tokens = silentTokens;
								isFilter = true;
							}

							// Check if it matches and remove the possibly shortcut-ified declaration
							var found = false;

							// Both loops stop at the first match, so one candidate is credited to
							// at most one pending entry.
							for (var p = 0; !found && p < processorPropertyList.Count; p++)
							{
								for (int g = 0; !found && g < processorPropertyList[p].GeneratedPropertyNames.Count; g++)
								{
									var generatedPropertyName = processorPropertyList[p].GeneratedPropertyNames[g];

									// Special case! -filter == filter
									if (string.Equals(generatedPropertyName, propertyName, StringComparison.OrdinalIgnoreCase) ||
										(generatedPropertyName == "-filter" && propertyName == "filter"))
									{
										// Matching the name alone is not enough. The candidate is
										// reparsed and its spans, without initial values, are
										// compared one by one with the generated declaration.
										var declaration = CssStyleDeclaration.CreateDeclaration(tokens, CssPropertyScope.Style, true);

										bool isEquivalent = (declaration != null &&
											declaration.SpanSequenceNoInitialValues.EnumerateNested().SequenceEqual(
											processorPropertyList[p].GeneratedDeclarations[g].SpanSequenceNoInitialValues.EnumerateNested(), CssSpan.EqualityComparer));
										if (isEquivalent)
										{
											// A matched entry is removed so that a duplicate
											// sibling cannot satisfy it again. In the
											// "-o-box-shadow" case it is kept, so that generated
											// declaration stays pending after the match.
											if (!isFilter)
											{
												processorPropertyList[p].GeneratedDeclarations.RemoveAt(g);
												processorPropertyList[p].GeneratedPropertyNames.RemoveAt(g);
											}

											processorPropertyList[p].MatchingDeclarationNodes.Add(child);

											// Insert the new processor property where this one used to be
											if (processorPropertyList[p].GeneratedDeclarations.Count == 0)
											{
												node.ChildNodes.Insert(i + 1, new SyntaxNode(processorPropertyList[p].ProcessorPropertyTokens));

												var matchingDeclarations = processorPropertyList[p].MatchingDeclarationNodes;
												var removedCount = 0;

												for (int j = i; j >= 0; j--)
												{
													if (node.ChildNodes[j] == matchingDeclarations.LastOrDefault())
													{
														node.ChildNodes.RemoveAt(j);
														matchingDeclarations.RemoveAt(matchingDeclarations.Count - 1);
														removedCount++;
													}
													else if (node.ChildNodes[j] == processorPropertyList[p].ProcessorPropertyCommentNode)
													{
														node.ChildNodes.RemoveAt(j);
														removedCount++;
													}
												}
												// Suppose the comment and two matches sit at indices
												// 3, 4 and 5, with i = 5 and the new node at 6.
												// Removing three nodes puts the new node at 3, and i
												// becomes 2. After the recursion below, the loop
												// increment brings i to 3, so the inserted node is
												// visited next.
												i -= removedCount;

												if (processorPropertyList.Count == 0)
													processorPropertyList = null;
											}

											found = true;
										}
									}
								}
							}
						}
					}
				}
				// Each child's own children are searched with a separate pending list.
				CollapseShortcutPropertiesAfterLoad(child);
			}
		}

		/// <summary>
		/// Returns a processor that rewrites a declaration once for each prefix in the given order.
		/// </summary>
		public static ICssSerializerNodeProcessor Repeater(CssProperty unprefixedProperty, string[] prefixes)
		{
			return new CssStyleDeclarationRepeater(unprefixedProperty, prefixes);
		}

		/// <summary>
		/// Adapts the declaration-level Process to serializer nodes. It returns null when the node
		/// carries no style declaration and the original node when the subclass returns null. For
		/// one annotation it returns a single node; for several it returns a container with a null
		/// annotation and one child per annotation, which is the shape the collapse step unpacks.
		/// </summary>
		private abstract class CssStyleDeclarationProcessorBase : ICssSerializerNodeProcessor
		{
			public ICssSerializerNode Process(ICssSerializerNode node, CssSerializerMode mode)
			{
				var declaration = node.NodeAnnotation as CssStyleDeclaration;
				if (declaration != null)
				{
					var annotations = this.Process(declaration);
					if (annotations == null)
						return node;
					else if (annotations.Length == 1)
						return CssSerializerNode.Create(annotations[0], null);
					return CssSerializerNode.Create(null, annotations.Select(a => CssSerializerNode.Create(a, null)).ToArray());
				}
				return null;
			}

			public abstract CssNodeAnnotation[] Process(CssStyleDeclaration styleDeclaration);
		}

		private class CssStyleDeclarationRepeater : CssStyleDeclarationProcessorBase
		{
			private readonly CssProperty[] PrefixedProperties;

			public CssStyleDeclarationRepeater(CssProperty unprefixedProperty, string[] prefixes)
			{
				// An empty prefix keeps the unprefixed property. A prefix starting with '-' is
				// used as the whole new name. Any other prefix is wrapped, so "webkit" with
				// "transition" gives "-webkit-transition".
				PrefixedProperties = prefixes.Select(prefix => prefix == string.Empty ? unprefixedProperty :
					SetPropertyName(unprefixedProperty, prefix[0] == '-' ? prefix : "-" + prefix + "-" + unprefixedProperty.DisplayName)).ToArray();
			}

			public override CssNodeAnnotation[] Process(CssStyleDeclaration styleDeclaration)
			{
				var annotations = new List<CssNodeAnnotation>
				{
					new CssCommentAnnotation(new[] { new Token("/*" + styleDeclaration.ToString() + ";*/", TokenClass.Comment) }, null)
				};

				annotations.AddRange(PrefixedProperties.Select(property => SetCssProperty(styleDeclaration, property)));

				return annotations.ToArray();
			}

			private static CssProperty SetPropertyName(CssProperty property, string newName)
			{
				var template = property.ToTemplate();
				template.PropertyName = newName;
				return new CssProperty(property.PropertyScope, template, property.SubProperties.ToArray(), property.ResetProperties.ToArray());
			}

			/// <summary>
			/// Copies the declaration's tokens, replaces the first occurrence of the property name,
			/// and reparses the result in the original scope. A one-character token followed by a
			/// token equal to the rest of the name covers a name lexed as two tokens, such as "+"
			/// and "display" for "+display"; both are replaced by the lexed new name. Otherwise a
			/// token equal to the whole name is renamed in place, keeping its class and error
			/// identity.
			/// </summary>
			private static CssStyleDeclaration SetCssProperty(CssStyleDeclaration declaration, CssProperty newProperty)
			{
				var tokens = declaration.Tokens.ToList();
				var declarationToRemove = declaration.CssProperty;
				for (int i = 0; i < tokens.Count; i++)
				{
					if (tokens[i].ValueLength == 1)
					{
						if (declarationToRemove.DisplayName[0] == tokens[i].Value[0])
						{
							if (i < (tokens.Count - 1))
							{
								if (string.Equals(tokens[i + 1].Value, declarationToRemove.DisplayName.Substring(1), StringComparison.OrdinalIgnoreCase))
								{
									tokens.RemoveRange(i, 2);
									tokens.InsertRange(i, SyntaxLexer.Enumerate(newProperty.DisplayName));
									break;
								}
							}
						}
					}
					if (tokens[i].Value == declarationToRemove.DisplayName)
					{
						tokens[i] = new Token(newProperty.DisplayName, tokens[i].Class, tokens[i].ErrorIdentity);
						break;
					}
				}
				return CssStyleDeclaration.CreateDeclaration(tokens, declarationToRemove.PropertyScope, true);
			}
		}

		private class CssStyleDeclarationOpacityGenerator : CssStyleDeclarationProcessorBase
		{
			public static readonly CssStyleDeclarationOpacityGenerator Instance = new CssStyleDeclarationOpacityGenerator();

			private CssStyleDeclarationOpacityGenerator() { }

			public override CssNodeAnnotation[] Process(CssStyleDeclaration styleDeclaration)
			{
				var annotations = new List<CssNodeAnnotation>
				{
					new CssCommentAnnotation(new[] { new Token("/*" + styleDeclaration.ToString() + ";*/", TokenClass.Comment) }, null)
				};

				// Have to jump through some hoops to convert a percentage or number into an integer percentage
				string alphaOpacity = null;
				string subUnitOpacity = null;
				// Conversion is tried only for an error-free value that is a single numeric
				// constant.
				if (styleDeclaration.Errors.Count == 0 && styleDeclaration.SpanSequence.Count == 1)
				{
					var constant = styleDeclaration.SpanSequence[0] as ICssNumericConstantSpan;
					if (constant != null)
					{
						bool isPercentage = (constant.ValueTypes & CssValueTypes.Percentage) == CssValueTypes.Percentage;
						bool isNumber = (constant.ValueTypes & CssValueTypes.Number) == CssValueTypes.Number;
						if (isPercentage || isNumber)
						{
							// "50%" and 0.5 both give subUnit 0.5, so alpha becomes "50" and the
							// plain value "0.5". The int cast truncates, so 0.555 gives alpha
							// "55".
							var subUnit = isPercentage ? constant.Value / 100 : constant.Value;
							alphaOpacity = ((int)(subUnit * 100)).ToString();
							subUnitOpacity = subUnit.ToString(CultureInfo.InvariantCulture);
						}
					}
				}

				// Fall back to displaying the value as it was
				if (alphaOpacity == null || subUnitOpacity == null)
					alphaOpacity = subUnitOpacity = styleDeclaration.SpanSequence.ToString();

				var properties = new[]
				{
					"-filter:\u0020alpha(opacity=" + alphaOpacity + ")",
					"-ms-filter:\u0020progid:DXImageTransform.Microsoft.Alpha(Opacity=" + alphaOpacity + ")",
					"-moz-opacity:\u0020" + subUnitOpacity,
					"opacity:\u0020" + subUnitOpacity
				};

				foreach (var property in properties)
				{
					var text = styleDeclaration.Flags.IsImportant() ? property + "\u0020!important" : property;
					var tokens = SyntaxLexer.Enumerate(text).ToArray();
					annotations.Add(CssStyleDeclaration.CreateDeclaration(tokens, styleDeclaration.CssProperty.PropertyScope, true));
				}

				return annotations.ToArray();
			}
		}

		private class CssStyleDeclarationPlacementGenerator : CssStyleDeclarationProcessorBase
		{
			public static readonly CssStyleDeclarationPlacementGenerator Instance = new CssStyleDeclarationPlacementGenerator();

			private CssStyleDeclarationPlacementGenerator() { }

			public override CssNodeAnnotation[] Process(CssStyleDeclaration styleDeclaration)
			{
				var annotations = new List<CssNodeAnnotation>
				{
					new CssCommentAnnotation(new[] { new Token("/*" + styleDeclaration.ToString() + ";*/", TokenClass.Comment) }, null)
				};

				// The mode comes from the first sub-property declaration and the offsets from the
				// second; either may be missing.
				var modeDeclaration = styleDeclaration.SubPropertyDeclarations.ElementAtOrDefault(0);
				var kind = modeDeclaration != null ? modeDeclaration.SpanSequence.ToString() : string.Empty;

				var paramsDeclaration = styleDeclaration.SubPropertyDeclarations.ElementAtOrDefault(1);
				string offsetLeft, offsetTop;
				// One value is used for both offsets, two values set left and top, and anything
				// else gives "0" for both.
				if (paramsDeclaration != null && paramsDeclaration.SpanSequence.Count == 1)
				{
					offsetLeft = offsetTop = paramsDeclaration.SpanSequence[0].ToString();
				}
				else if (paramsDeclaration != null && paramsDeclaration.SpanSequence.Count == 2)
				{
					offsetLeft = paramsDeclaration.SpanSequence[0].ToString();
					offsetTop = paramsDeclaration.SpanSequence[1].ToString();
				}
				else
				{
					offsetLeft = offsetTop = "0";
				}

				var properties = new List<string>();

				// The mode is compared case-insensitively, and a missing or unknown mode falls to
				// the default relative placement. The right anchors put the first offset into
				// "right", and the bottom anchors put the second offset into "bottom".
				switch (kind.ToLowerInvariant())
				{
					default:
						properties.Add("position:\u0020relative");
						properties.Add("left:\u0020" + offsetLeft);
						properties.Add("top:\u0020" + offsetTop);
						break;
					case "displace":
						properties.Add("position:\u0020absolute");
						properties.Add("margin-left:\u0020" + offsetLeft);
						properties.Add("margin-top:\u0020" + offsetTop);
						break;
					case "anchor-top-left":
						properties.Add("position:\u0020absolute");
						properties.Add("left:\u0020" + offsetLeft);
						properties.Add("top:\u0020" + offsetTop);
						break;
					case "anchor-top-right":
						properties.Add("position:\u0020absolute");
						properties.Add("right:\u0020" + offsetLeft);
						properties.Add("top:\u0020" + offsetTop);
						break;
					case "anchor-bottom-left":
						properties.Add("position:\u0020absolute");
						properties.Add("left:\u0020" + offsetLeft);
						properties.Add("bottom:\u0020" + offsetTop);
						break;
					case "anchor-bottom-right":
						properties.Add("position:\u0020absolute");
						properties.Add("right:\u0020" + offsetLeft);
						properties.Add("bottom:\u0020" + offsetTop);
						break;
					case "float-left":
						properties.Add("float:\u0020left");
						properties.Add("position:relative");
						properties.Add("left:\u0020" + offsetLeft);
						properties.Add("top:\u0020" + offsetTop);
						break;
					case "float-right":
						properties.Add("float:\u0020right");
						properties.Add("position:relative");
						properties.Add("left:\u0020" + offsetLeft);
						properties.Add("top:\u0020" + offsetTop);
						break;
					case "margin-auto":
						properties.Add("margin-left:\u0020auto");
						properties.Add("margin-right:\u0020auto");
						properties.Add("position:relative");
						properties.Add("left:\u0020" + offsetLeft);
						properties.Add("top:\u0020" + offsetTop);
						break;
				};

				foreach (var propertyValue in properties)
				{
					var text = styleDeclaration.Flags.IsImportant() ? propertyValue + "\u0020!important" : propertyValue;
					var tokens = SyntaxLexer.Enumerate(text).ToArray();
					annotations.Add(CssStyleDeclaration.CreateDeclaration(tokens, styleDeclaration.CssProperty.PropertyScope, true));
				}

				return annotations.ToArray();
			}
		}

		private class CssStyleDeclarationFlexboxGenerator : CssStyleDeclarationProcessorBase
		{
			public static readonly CssStyleDeclarationFlexboxGenerator Instance = new CssStyleDeclarationFlexboxGenerator();

			private CssStyleDeclarationFlexboxGenerator() { }

			// Test if a keyword is a css-wide keyword according to the spec
			private static bool IsCssWideKeyword(string keyword)
			{
				var k = keyword.Trim();
				return String.Compare(k, "initial", StringComparison.OrdinalIgnoreCase) == 0
					|| String.Compare(k, "inherit", StringComparison.OrdinalIgnoreCase) == 0
					|| String.Compare(k, "unset", StringComparison.OrdinalIgnoreCase) == 0;
			}

			public override CssNodeAnnotation[] Process(CssStyleDeclaration styleDeclaration)
			{
				var annotations = new List<CssNodeAnnotation>
				{
					new CssCommentAnnotation(new[] { new Token("/*" + styleDeclaration.ToString() + ";*/", TokenClass.Comment) }, null)
				};

				var propertyValues = new List<string>();

				var origValue = styleDeclaration.SpanSequence.ToString();
				// The switch uses the property name with its '+' prefix. Any name not listed here
				// produces only the comment annotation.
				var declarationProperty = styleDeclaration.CssProperty.PropertyName;

				if (declarationProperty != null)
				{
					switch (declarationProperty)
					{
						// Values are compared as exact ordinal text, so "Flex" falls to the else
						// branch and is copied through unchanged.
						case "+display":
							if (origValue == "flex")
							{
								propertyValues.Add("display:\u0020-webkit-box");
								propertyValues.Add("display:\u0020-webkit-flex");
								propertyValues.Add("display:\u0020-moz-flex");
								propertyValues.Add("display:\u0020-ms-flexbox");
								propertyValues.Add("display:\u0020flex");
							}
							else if (origValue == "inline-flex")
							{
								propertyValues.Add("display:\u0020-webkit-inline-box");
								propertyValues.Add("display:\u0020-webkit-inline-flex");
								propertyValues.Add("display:\u0020-moz-inline-flex");
								propertyValues.Add("display:\u0020-ms-inline-flexbox");
								propertyValues.Add("display:\u0020inline-flex");
							}
							else
							{
								propertyValues.Add("display:\u0020" + origValue);
							}
							break;
						// The legacy box model describes direction as a direction/orient pair.
						// "row" and any unlisted value map to normal/horizontal, while CSS-wide
						// keywords are passed to both properties.
						case "+flex-direction":
							if (origValue == "row-reverse")
							{
								propertyValues.Add("-webkit-box-direction:\u0020reverse");
								propertyValues.Add("-webkit-box-orient:\u0020horizontal");
							}
							else if (origValue == "column")
							{
								propertyValues.Add("-webkit-box-direction:\u0020normal");
								propertyValues.Add("-webkit-box-orient:\u0020vertical");
							}
							else if (origValue == "column-reverse")
							{
								propertyValues.Add("-webkit-box-direction:\u0020reverse");
								propertyValues.Add("-webkit-box-orient:\u0020vertical");
							}
							else if (IsCssWideKeyword(origValue))
							{
								propertyValues.Add("-webkit-box-direction:\u0020" + origValue);
								propertyValues.Add("-webkit-box-orient:\u0020" + origValue);
							}
							else
							{
								propertyValues.Add("-webkit-box-direction:\u0020normal");
								propertyValues.Add("-webkit-box-orient:\u0020horizontal");
							}
							propertyValues.Add("-webkit-flex-direction:\u0020" + origValue);
							propertyValues.Add("-moz-flex-direction:\u0020" + origValue);
							propertyValues.Add("-ms-flex-direction:\u0020" + origValue);
							propertyValues.Add("flex-direction:\u0020" + origValue);
							break;
						case "+flex-wrap":
							propertyValues.Add("-webkit-flex-wrap:\u0020" + origValue);
							propertyValues.Add("-moz-flex-wrap:\u0020" + origValue);
							// Here "nowrap" is written as "none" for the -ms- property only.
							if (origValue == "nowrap")
								propertyValues.Add("-ms-flex-wrap:\u0020none");
							else
								propertyValues.Add("-ms-flex-wrap:\u0020" + origValue);
							propertyValues.Add("flex-wrap:\u0020" + origValue);
							break;
						case "+order":
							string ordinalGroup;
							// The ordinal group is one higher than order, so order 0 gives 1 and
							// order 2 gives 3; the cast truncates fractions. A value that is not a
							// single number is copied as written.
							if (styleDeclaration.SpanSequence.Count == 1 && styleDeclaration.SpanSequence[0] is ICssNumericConstantSpan)
								ordinalGroup = ((int)(styleDeclaration.SpanSequence[0] as ICssNumericConstantSpan).Value + 1).ToString();
							else
								ordinalGroup = origValue;
							propertyValues.Add("-webkit-box-ordinal-group:\u0020" + ordinalGroup);
							propertyValues.Add("-webkit-order:\u0020" + origValue);
							propertyValues.Add("-moz-order:\u0020" + origValue);
							propertyValues.Add("-ms-flex-order:\u0020" + origValue);
							propertyValues.Add("order:\u0020" + origValue);
							break;
						case "+flex":
							// The box-flex properties take only the first sub-property's value, so
							// "flex: 2 1 0%" gives a box-flex of "2" if that sub-property holds
							// "2". The whole value is used for "none", for CSS-wide keywords, or
							// when there are no sub-properties.
							var boxFlex = origValue == "none" || IsCssWideKeyword(origValue) || styleDeclaration.SubPropertyDeclarations.Count == 0
								? origValue
								: styleDeclaration.SubPropertyDeclarations[0].SpanSequence.ToString();
							propertyValues.Add("-webkit-box-flex:\u0020" + boxFlex);
							propertyValues.Add("-webkit-flex:\u0020" + origValue);
							propertyValues.Add("-moz-box-flex:\u0020" + boxFlex);
							propertyValues.Add("-moz-flex:\u0020" + origValue);
							propertyValues.Add("-ms-flex:\u0020" + origValue);
							propertyValues.Add("flex:\u0020" + origValue);
							break;
						case "+justify-content":
							if (origValue == "flex-start")
							{
								propertyValues.Add("-webkit-box-pack:\u0020start");
								propertyValues.Add("-ms-flex-pack:\u0020start");
							}
							else if (origValue == "flex-end")
							{
								propertyValues.Add("-webkit-box-pack:\u0020end");
								propertyValues.Add("-ms-flex-pack:\u0020end");
							}
							else if (origValue == "space-between")
							{
								propertyValues.Add("-webkit-box-pack:\u0020justify");
								propertyValues.Add("-ms-flex-pack:\u0020justify");
							}
							else if (origValue == "space-around")
							{
								// "space-around" produces no -webkit-box-pack line, only the -ms-
								// value "distribute".
								propertyValues.Add("-ms-flex-pack:\u0020distribute");
							}
							else
							{
								propertyValues.Add("-webkit-box-pack:\u0020" + origValue);
								propertyValues.Add("-ms-flex-pack:\u0020" + origValue);
							}
							propertyValues.Add("-webkit-justify-content:\u0020" + origValue);
							propertyValues.Add("-moz-justify-content:\u0020" + origValue);
							propertyValues.Add("justify-content:\u0020" + origValue);
							break;
						case "+align-items":
							if (origValue == "flex-start")
							{
								propertyValues.Add("-webkit-box-align:\u0020start");
								propertyValues.Add("-ms-flex-align:\u0020start");
							}
							else if (origValue == "flex-end")
							{
								propertyValues.Add("-webkit-box-align:\u0020end");
								propertyValues.Add("-ms-flex-align:\u0020end");
							}
							else
							{
								propertyValues.Add("-webkit-box-align:\u0020" + origValue);
								propertyValues.Add("-ms-flex-align:\u0020" + origValue);
							}
							propertyValues.Add("-webkit-align-items:\u0020" + origValue);
							propertyValues.Add("-moz-align-items:\u0020" + origValue);
							propertyValues.Add("align-items:\u0020" + origValue);
							break;
						case "+align-self":
							propertyValues.Add("-webkit-align-self:\u0020" + origValue);
							propertyValues.Add("-moz-align-self:\u0020" + origValue);
							if (origValue == "flex-start")
								propertyValues.Add("-ms-flex-item-align:\u0020start");
							else if (origValue == "flex-end")
								propertyValues.Add("-ms-flex-item-align:\u0020end");
							else
								propertyValues.Add("-ms-flex-item-align:\u0020" + origValue);
							propertyValues.Add("align-self:\u0020" + origValue);
							break;
						case "+align-content":
							propertyValues.Add("-webkit-align-content:\u0020" + origValue);
							propertyValues.Add("-moz-align-content:\u0020" + origValue);
							if (origValue == "flex-start")
								propertyValues.Add("-ms-flex-line-pack:\u0020start");
							else if (origValue == "flex-end")
								propertyValues.Add("-ms-flex-line-pack:\u0020end");
							else
								propertyValues.Add("-ms-flex-line-pack:\u0020" + origValue);
							propertyValues.Add("align-content:\u0020" + origValue);
							break;
					}
				}

				// Each generated string is lexed and parsed as a declaration in the original
				// property's scope, with " !important" carried over.
				foreach (var propertyValue in propertyValues)
				{
					var text = styleDeclaration.Flags.IsImportant() ? propertyValue + "\u0020!important" : propertyValue;
					var tokens = SyntaxLexer.Enumerate(text).ToArray();
					annotations.Add(CssStyleDeclaration.CreateDeclaration(tokens, styleDeclaration.CssProperty.PropertyScope, true));
				}

				return annotations.ToArray();
			}
		}

		/// <summary>
		/// Opacity, Placement and Flexbox each return one shared instance; these processors hold no
		/// per-call state.
		/// </summary>
		public static ICssSerializerNodeProcessor Opacity
		{
			get { return CssStyleDeclarationOpacityGenerator.Instance; }
		}
		public static ICssSerializerNodeProcessor Placement
		{
			get { return CssStyleDeclarationPlacementGenerator.Instance; }
		}
		public static ICssSerializerNodeProcessor Flexbox
		{
			get { return CssStyleDeclarationFlexboxGenerator.Instance; }
		}
	}
}
