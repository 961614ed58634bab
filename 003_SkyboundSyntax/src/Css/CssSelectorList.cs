/*
 * Parses a comma-separated CSS selector list from a token stream into an immutable value of
 * CssSelector parts, and turns it back into formatted, word-wrapped text. Read walks the tokens up
 * to an exclusive bound, building the parts of the current selector and closing it at each comma
 * or at the end. For functional pseudo-classes and the "of" clause of nth- functions it calls
 * itself, with the matching close bracket as the new bound. Tokens it cannot classify become
 * Unknown parts, merged with any Unknown part just before them, rather than errors. Reformat
 * serializes with the chosen formatting and parses that text again, and equality compares the
 * selectors in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;



namespace Skybound.Syntax.Css
{
	/// <summary>Represents a list of CSS Selectors, separated by commas (,).</summary>
	public struct CssSelectorList : IEquatable<CssSelectorList>
	{
		/// <summary>
		/// Matches, at the start of the text, "even", "odd", a bare signed integer not followed by
		/// a digit or n, or the An+B form: for "2n+1", A is "2", N is "n", s is "+" and B is "1";
		/// "-n+3" gives A "-" with B "3".
		/// </summary>
		private static readonly Regex AnBRegex = new Regex(@"^even|^odd|^((?<s>[\+\-]?)(?<B>\d+(?![\dn])))|^((?<A>[\+\-]?\d*)?(?<N>n)(\s*(?<s>[\+\-])\s*(?<B>\d+))?)", RegexOptions.IgnoreCase | RegexOptions.Compiled);



		/// <summary>The empty selector list.</summary>
		public static CssSelectorList Empty=default(CssSelectorList);



		/// <summary>
		/// Null for default instances and for lists built from a null sequence; the Selectors
		/// property below substitutes a shared empty array, so callers never see null.
		/// </summary>
		private readonly CssSelector[] _Selectors;
		/// <summary>Gets the <see cref="CssSelector"/>s contained in this list.</summary>
		public IReadOnlyList<CssSelector> Selectors { get { return _Selectors ?? EmptyArray<CssSelector>.Instance; } }



		/// <summary>Initializes a new <see cref="CssSelectorList"/> object.</summary>
		public CssSelectorList(IEnumerable<CssSelector> selectors)
		{
			// ToArray copies the input, so later changes to the caller's collection do not reach
			// this list.
			_Selectors=selectors==null ? null : selectors.ToArray();
		}
		/// <summary>
		///   Returns a new <see cref="CssSelectorList"/> that is equivilant to this one, but excludes any invalid
		///   empty <see cref="CssSelector"/>s.
		/// </summary>
		public CssSelectorList RemoveEmptySelectors()
		{
			// Keeps a selector only if at least one part is not Empty, so the Empty placeholders
			// AddSelector inserts for "a," or ",b" are dropped, along with any selector that has
			// no parts at all.
			return new CssSelectorList(Selectors.Where(s => s.Parts.Any(p => p.PartType!=CssSelectorPartType.Empty)));
		}
		/// <summary>Returns true if this <see cref="CssSelectorList"/> is equivilant to another.</summary>
		public bool Equals(CssSelectorList other)
		{
			// The reference check covers two lists sharing one array, including both null;
			// otherwise a null array and an empty one compare equal through Selectors.
			return (object)_Selectors==other._Selectors || Selectors.SequenceEqual(other.Selectors);
		}
		/// <summary>Returns the hash code for this object.</summary>
		public override int GetHashCode()
		{
			// XOR of the item hashes ignores order, which stays consistent with Equals because
			// equal sequences always produce the same value.
			return typeof(CssSelectorList).GetHashCode() ^ Selectors.Aggregate(0, (a, b) => a ^ b.GetHashCode());
		}
		/// <summary>Returns true if this object is equivilant to another.</summary>
		public override bool Equals(object obj)
		{
			// Anything that is not a boxed CssSelectorList, null included, is unequal.
			return obj is CssSelectorList ? Equals((CssSelectorList)obj) : false;
		}
		/// <summary>Returns true if a <see cref="CssSelectorList"/> equals another.</summary>
		public static bool operator ==(CssSelectorList a, CssSelectorList b)
		{
			// Both operators go through Equals, so a default list equals one built from an empty
			// sequence.
			return a.Equals(b);
		}
		/// <summary>Returns true if a <see cref="CssSelectorList"/> does not equal another.</summary>
		public static bool operator !=(CssSelectorList a, CssSelectorList b)
		{
			return !a.Equals(b);
		}



		/// <summary>
		///   Gets a formatted copy of this selector list. This does not alter the object or any objects it contains,
		///   as they are immutable.
		/// </summary>
		public CssSelectorList Reformat(CssFormatting formatting)
		{
			// The text is lexed again from scratch, so the result carries token offsets into the
			// new text rather than the old tokens.
			var reader=SyntaxLexer.CreateReader(this.ToString(formatting));
			return Read(reader);
		}



		/// <summary>Reads selectors from a <see cref="TokenReader"/>.</summary>
		public static CssSelectorList Read(TokenReader reader)
		{
			if (reader==null) throw new ArgumentNullException("reader");
			// Uses the token count as the exclusive bound, so the whole remaining stream is read.
			return Read(reader, reader.Tokens.Count);
		}
		/// <summary>Reads selectors from a <see cref="TokenReader"/>.</summary>
		public static CssSelectorList Read(TokenReader reader, int lastToken)
		{
			if (reader==null) throw new ArgumentNullException("reader");
			// An exhausted stream or a start at or past the bound gives a list with a null array,
			// equal to Empty.
			if (reader.EndOfStream || reader.Position>=lastToken) return new CssSelectorList();
			
			var selectors=new List<CssSelector>();
			var parts=new List<CssSelectorPart>();
			// Direct indexing into the tokens is used to look ahead without moving the reader; the
			// code treats reader.Position as the last consumed token, so setting it to position+1
			// consumes the tokens at position and position+1.
			var tokens=reader.Tokens;

			while (true)
			{
				// Only the peeked position is checked against the bound; each case below consumes
				// one or more tokens, so the loop always advances.
				int position=reader.PeekPosition;
				if (position>=lastToken) break;
			
				var current=reader.PeekMinor();
				switch (current.Value)
				{
					//	Parent (&)
					case "&":
						if (position<lastToken-1)
						{
							// An identifier immediately after "&" is joined to it as one
							// ParentReference part spanning two tokens; otherwise "&" stands
							// alone.
							if (tokens[position+1].Class==SyntaxTokenClass.Ident)
							{
								parts.Add(new CssSelectorPart(reader.Read().Value+reader.Read().Value, CssSelectorPartType.ParentReference, null, position, 2));
								break;
							}
						}
						parts.Add(new CssSelectorPart(reader.Read().Value, CssSelectorPartType.ParentReference, null, position, 1));
						break;
					
					//	Combinators
					case ">":
					case "+":
					case "~":
					case "||":
					case ">>":
						// Whitespace before a combinator has already become a " " descendant part;
						// dropping it lets "a > b" yield a single child combinator instead of
						// descendant followed by child.
						if (parts.Count>0)
						{
							if (parts[parts.Count-1].Value==" ") parts.RemoveAt(parts.Count-1);
						}

						parts.Add(new CssSelectorPart(reader.ReadMinor().Value, PartTypeForString(current.Value), null, position, 1));
						break;

					//	Selector separator
					case ",":
						// The comma is consumed and closes the current selector; a fresh part list
						// starts the next one, so "a,b" gives two selectors.
						reader.Position=reader.PeekPosition;
						AddSelector(selectors, parts, reader.Position);
						parts=new List<CssSelectorPart>();
						break;

					//	Class (.) or PseudoElement (%)
					case ".":
					case "%":
						// A "." or "%" followed directly by an identifier becomes a two-token
						// ClassName or PseudoElement part; otherwise the token goes to the generic
						// handling in default.
						if (position<lastToken-1 && tokens[position+1].Class==SyntaxTokenClass.Ident)
						{
							reader.Position=position+1;
							parts.Add(new CssSelectorPart(current.Value+tokens[position+1].Value, current.Value=="." ? CssSelectorPartType.ClassName : CssSelectorPartType.PseudoElement, null, position, 2));
							break;
						}
						goto default;
				
					//	PseudoClasses and PseudoElements
					case ":":
						// Single-colon identifiers go through PartTypeForPseudoClass, so ":before"
						// becomes a PseudoElement while ":hover" stays a PseudoClass.
						if (lastToken-position-1>=1 && tokens[position+1].Class==SyntaxTokenClass.Ident)
						{
							reader.Position=position+1;
							var pseudoClass=":"+tokens[position+1].Value;
							parts.Add(new CssSelectorPart(pseudoClass, PartTypeForPseudoClass(pseudoClass), null, position, 2));
							break;
						}
						else if (lastToken-position-1>=2 && tokens[position+1].Value==":")
						{
							// "::" followed by an identifier is always a PseudoElement spanning
							// three tokens.
							if (tokens[position+2].Class==SyntaxTokenClass.Ident)
							{
								reader.Position=position+2;
								parts.Add(new CssSelectorPart("::"+tokens[position+2].Value, CssSelectorPartType.PseudoElement, null, position, 3));
								break;
							}
						}
						// Functional forms such as ":not(" or "::slotted(": the function token
						// includes its opening parenthesis, which is stripped from the name below.
						if (lastToken-position-1>=1 && tokens[position+1].Class==SyntaxTokenClass.Function
							|| lastToken-position-1>=2 && tokens[position+1].Value==":" && tokens[position+2].Class==SyntaxTokenClass.Function)
						{
							// The prefix length doubles as the offset of the function token: 1
							// after ":" and 2 after "::".
							string initialString=tokens[position+1].Value==":" ? "::" : ":";
							string functionName=tokens[position+initialString.Length].Value;
							functionName=functionName.Remove(functionName.Length-1);//Remove the trailing brace

							// The search starts on the function token itself, which
							// IndexOfMatchingBrace counts as an opening bracket.
							int closeParenIndex=IndexOfMatchingBrace(tokens, position+initialString.Length, lastToken);
							if (closeParenIndex<0) goto default;//Malformed selector
							// Leaves the function token as the last consumed one, so the next
							// token read is the first one inside the parentheses.
							reader.Position=position+initialString.Length;//Skip to opening paren

							//	An+B
							if (functionName.StartsWith("nth-", StringComparison.OrdinalIgnoreCase))
							{
								int anbPosition=reader.PeekPosition;
								// Joins the text of the tokens between the function token and the
								// close parenthesis, so the regex sees for example "2n + 1 of .a".
								var inner=reader.ToArray(anbPosition, closeParenIndex-anbPosition).JoinTokenValues();

								var anbMatch=AnBRegex.Match(inner);
								if (anbMatch.Success)
								{
									// Moves the reader past the tokens covered by the regex match,
									// so what follows, such as an "of" keyword, is read next.
									reader.Position=anbPosition+tokens.Skip(anbPosition).IndexOfTokenAtCharIndex(anbMatch.Length)-1;

									CssSelector[] of=null;
									if (reader.Read("of"))
									{
										// The "of" selectors are parsed recursively, bounded by
										// the close parenthesis, and stored on the AnB part.
										var ofSelectors=Read(reader, closeParenIndex);
										of=ofSelectors._Selectors;
									}
									if (reader.Read(")"))
									{
										// The AnB value is wrapped in its own one-part selector
										// and stored as the single child of the pseudo-class part.
										var anB=new CssSelector(new CssSelectorPart[]
										{
											new CssSelectorPart(anbMatch.Value, CssSelectorPartType.AnB, of, anbPosition, reader.Position-anbPosition)
										});

										parts.Add(new CssSelectorPart(":"+functionName, CssSelectorPartType.PseudoClass, new[] { anB }, position, closeParenIndex-position+1));
										break;//From switch
									}
									// Rewinding to before the colon lets default consume ":" as
									// Unknown; the next pass then turns the function and its
									// arguments into Unknown text merged with it.
									reader.Position=position-1;
									goto default;//Fallback to Unknown
								}
							}

							// A non-nth function, or an nth- argument the regex rejects, has its
							// argument parsed as a nested selector list bounded by the close
							// parenthesis.
							var selList=Read(reader, closeParenIndex);
							if (!reader.Read(")"))
							{
								reader.Position=position-1;
								goto default;//Fallback to Unknown
							}

							// The part spans from the colon through the close parenthesis, so its
							// token count is closeParenIndex-position+1.
							parts.Add(new CssSelectorPart(initialString+functionName, initialString.Length==1 ? CssSelectorPartType.PseudoClass : CssSelectorPartType.PseudoElement, selList._Selectors, position, closeParenIndex-position+1));
							break;
						}
						goto default;

					//	Attribute
					case "[":
					{
						//Skip to '['
						reader.Position=position;
						// Moving to the "[" and then to its peek position leaves the reader on the
						// token after the bracket, which becomes Current and is tested as the
						// attribute name.
						reader.Position=reader.PeekPosition;

						//<fitsAttributeGrammar>="[" <ws>0+ <ns-prefix>0-1 <attrIdent> <ws>0+ ( ("="|"~="|"|="|"^="|"$="|"*=") <ws>0+ ( <ident> | <string> ) <ws>0+ )0-1 <i>0-1 "]" <ns-prefix> = ( <ident> | "*" )0-1 "|" <attrIdent> = <ident>
						string attrib=null;
						// Counts the tokens making up the attribute name, 1 for "href", 2 for
						// "|href" and 3 for "svg|href" or "*|href", and is added to the part's
						// token count.
						int skip=0;
						if (reader.Current.Class==SyntaxTokenClass.Ident)
						{
							if (reader.Position<lastToken-2 && tokens[reader.Position+1].Value=="|" && tokens[reader.Position+2].Class==SyntaxTokenClass.Ident)
							{
								attrib=reader.Current.Value+reader.ReadMinor().Value+reader.ReadMinor().Value;
								skip=3;
							}
							else
							{
								attrib=reader.Current.Value;//<attrIdent>
								skip=1;
							}
						}
						else
						{
							if (reader.Position<lastToken-2 && reader.Current.Value=="*" && tokens[reader.Position+1].Value=="|" && tokens[reader.Position+2].Class==SyntaxTokenClass.Ident)
							{
								attrib=reader.Current.Value+reader.ReadMinor().Value+reader.ReadMinor().Value;
								skip=3;								
							}
							else if (reader.Position<lastToken-1 && reader.Current.Value=="|" && tokens[reader.Position+1].Class==SyntaxTokenClass.Ident)
							{
								attrib=reader.Current.Value+reader.ReadMinor().Value;
								skip=2;
							}
						}

						if (attrib!=null)
						{
							// Any operator other than "=" maps to its own attribute type; "="
							// falls to AttributeEquality in PartTypeForString.
							var oper=reader.Read("=", "^=", "$=", "*=", "~=", "|=");
							if (oper)
							{
								int stringIndex=reader.Position;
								// The value may be a quoted string or a bare identifier; a
								// trailing identifier such as a case flag is kept as a second
								// node.
								var stri=reader.Read(SyntaxTokenClass.String);
								if (!stri) stri=reader.Read(SyntaxTokenClass.Ident);
								if (stri)
								{
									var i=reader.Read(SyntaxTokenClass.Ident);
									int iIndex=i ? reader.Position : 0;

									if (reader.Read("]"))
									{
										var nodes=new List<CssSelectorPart>(){new CssSelectorPart(stri.Value, CssSelectorPartType.String, null, stringIndex, 1)};
										if (i)
										{
											// A zero-length descendant part separates the value
											// from the flag inside the nested selector, so the
											// flag is written after a space.
											nodes.Add(new CssSelectorPart(" ", CssSelectorPartType.CombinatorDescendant, null, iIndex, 0));
											nodes.Add(new CssSelectorPart(i.Value, CssSelectorPartType.Ident, null, iIndex, 1));
										}

										parts.Add(new CssSelectorPart(attrib, PartTypeForString(oper.Value), new[] { new CssSelector(nodes) }, position, reader.Position-position+skip));
										break;
									}
								}
							}
							else if (reader.Read("]"))
							{
								parts.Add(new CssSelectorPart(attrib, CssSelectorPartType.AttributeExists, null, position, reader.Position-position+skip));
								break;
							}
						}
						
						// Any attribute that does not fit the grammar is rewound to before the "["
						// and handled by default, which consumes it through the matching "]" as
						// Unknown text.
						reader.Position=position-1;
						goto default;
					}
					
					//	Namespaces
					default:
						if (current.Class==SyntaxTokenClass.Ident || current.Value=="*")
						{
							// An identifier or "*" followed by "|" and an identifier or "*" forms
							// one NamespacePrefixed part, such as "svg|rect" or "*|*".
							if (position<lastToken-2 && tokens[position+1].Value=="|" && (tokens[position+2].Class==SyntaxTokenClass.Ident || tokens[position+2].Value=="*"))
							{
								parts.Add(new CssSelectorPart(reader.ReadMinor().Value+reader.ReadMinor().Value+reader.ReadMinor().Value, CssSelectorPartType.NamespacePrefixed, null, position, 3));
								break;
							}
							parts.Add(new CssSelectorPart(reader.ReadMinor().Value, CssSelectorPartType.Ident, null, position, 1));
							break;
						}
						else if (current.Value=="|" && position<lastToken-1)
						{
							// A leading "|" followed by an identifier or "*" is a two-token
							// namespace part for the no-namespace form.
							if (tokens[position+1].Class==SyntaxTokenClass.Ident || tokens[position+1].Value=="*")
							{
								parts.Add(new CssSelectorPart(reader.ReadMinor().Value+reader.ReadMinor().Value, CssSelectorPartType.NamespacePrefixed, null, position, 2));
								break;
							}
						}

						//	Colour/Size Identifiers, strings, misc
						if (current.Class==TokenClass.WhiteSpace || current.Class==TokenClass.Comment)
						{
							//Descendant combinator
							if (parts.Count>0 && !parts[parts.Count-1].IsCombinator())
								parts.Add(new CssSelectorPart(" ", CssSelectorPartType.CombinatorDescendant, null, position, 1));
							// Whitespace or a comment becomes a descendant combinator only after a
							// non-combinator part, so leading whitespace and whitespace after ">"
							// add nothing; the token is skipped either way.
							reader.Position++;
						}
						else if (current.Class==SyntaxTokenClass.Hash)
							parts.Add(new CssSelectorPart(reader.ReadMinor().Value, CssSelectorPartType.Id, null, position, 1));
						else if (current.Class==SyntaxTokenClass.String)
							parts.Add(new CssSelectorPart(reader.ReadMinor().Value, CssSelectorPartType.String, null, position, 1));

						//	Function or ([
						else if (current.Class==SyntaxTokenClass.Function || current.Value=="(" || current.Value=="[")
						{
							int closeParenIndex=IndexOfMatchingBrace(tokens, position, lastToken);
							// With no matching bracket before the bound, everything up to the
							// bound is swallowed as one Unknown part.
							reader.Position=closeParenIndex<0 ? lastToken : closeParenIndex; //Fallback to last token if selector is malformed and did not contain a close paren

							AppendUnknownPart(parts, tokens.Skip(position).Take(reader.Position-position+1).JoinTokenValues(), position, reader.Position-position+1);
						}

						//	Unknown
						else
						{
							// Any other single token is appended as Unknown, so runs of
							// unrecognized tokens merge into one part.
							var skipped=reader.ReadMinor();
							AppendUnknownPart(parts, skipped.Value, position, 1);
						}
						break;
				}
			}
			
			// Closes the final selector; input such as "a," gets an Empty selector for the
			// trailing comma, while input with no parts and no commas yields an empty list.
			if (selectors.Count>0 || parts.Count>0) AddSelector(selectors, parts, reader.Position);
			return new CssSelectorList(selectors);
		}

		

		/// <summary>
		/// Merges with a preceding Unknown part by widening its span: a last part at offset 4 with
		/// new tokens at offset 5, count 3, gives a count of 5-4+3=4.
		/// </summary>
		private static void AppendUnknownPart(List<CssSelectorPart> parts, string unknownValue, int tokenOffset, int tokenCount)
		{
			var lastPart=parts.Count>0 ? parts[parts.Count-1] : default(CssSelectorPart);

			//Extend existing unknown
			if (lastPart.PartType==CssSelectorPartType.Unknown)
				parts[parts.Count-1]=new CssSelectorPart(lastPart.Value+unknownValue, CssSelectorPartType.Unknown, null, lastPart.TokenOffset, tokenOffset-lastPart.TokenOffset+tokenCount);

			//Add unknown
			else
				parts.Add(new CssSelectorPart(unknownValue, CssSelectorPartType.Unknown, null, tokenOffset, tokenCount));
		}
		
		/// <summary>
		/// Trims a trailing descendant part left by whitespace before a comma or the end, then
		/// inserts an Empty placeholder when nothing remains, so every comma yields a selector.
		/// </summary>
		private static void AddSelector(List<CssSelector> selectors, List<CssSelectorPart> parts, int readerPosition)
		{
			if (parts.Count>0)
			{
				if (parts[parts.Count-1].Value==" ") parts.RemoveAt(parts.Count-1);
			}

			if (parts.Count==0) parts.Add(new CssSelectorPart(string.Empty, CssSelectorPartType.Empty, null, readerPosition, 1));
			selectors.Add(new CssSelector(parts));
		}
		
		/// <summary>
		/// Returns the index of the first ")" or "]" at which both depths fall to zero or below,
		/// counting function tokens as "(": for "nth-child(" "2n" ")" the depth goes to 1 then 0,
		/// giving the index of ")". Returns -1 if the bound comes first.
		/// </summary>
		private static int IndexOfMatchingBrace(IReadOnlyList<Token> tokens, int startPosition, int lastToken)
		{
			int position=startPosition;

			int sqBrackets=0;
			int rndBrackets=0;

			for (;position<lastToken;position++)
			{
				var current=tokens[position];
				switch (current.Value)
				{
					case "(": rndBrackets++; break;
					case "[": sqBrackets++; break;
					case ")":
						rndBrackets--;
						if (rndBrackets<=0 && sqBrackets<=0) return position;
						break;
					case "]":
						sqBrackets--;
						if (rndBrackets<=0 && sqBrackets<=0) return position;
						break;

					default:
						if (current.Class==SyntaxTokenClass.Function) rndBrackets++;
						break;
				}
			}
			return -1;
		}

		/// <summary>
		/// Maps combinator and attribute operator text to part types; "&gt;&gt;" is a descendant
		/// combinator, and anything else, "=" included, is AttributeEquality.
		/// </summary>
		private static CssSelectorPartType PartTypeForString(string operatorString)
		{
			switch (operatorString)
			{
				case ">": return CssSelectorPartType.CombinatorChild;
				case "+": return CssSelectorPartType.CombinatorNextSibling;
				case "~": return CssSelectorPartType.CombinatorFollowingSibling;
				case "||": return CssSelectorPartType.CombinatorGridColumn;
				case ">>": return CssSelectorPartType.CombinatorDescendant;
				case "~=": return CssSelectorPartType.AttributeWhitespaceList;
				case "|=": return CssSelectorPartType.AttributePipeList;
				case "^=": return CssSelectorPartType.AttributePrefix;
				case "$=": return CssSelectorPartType.AttributeSuffix;
				case "*=": return CssSelectorPartType.AttributeContains;

				default: return CssSelectorPartType.AttributeEquality;
			}
		}
		/// <summary>
		/// The switch is case-sensitive, so only these exact lowercase single-colon names are
		/// reclassified as pseudo-elements.
		/// </summary>
		private static CssSelectorPartType PartTypeForPseudoClass(string pseudoClass)
		{
			//	Legacy pseudo-elements (http://www.w3.org/TR/css3-selectors/#w3cselgrammar)
			switch (pseudoClass)
			{
				case ":after":
				case ":before":

				case ":first-letter":
				case ":first-line":
					return CssSelectorPartType.PseudoElement;
				
				default:
					return CssSelectorPartType.PseudoClass;
			}
		}


		
		/// <summary>
		///   Gets the CSS formatted string representation of this <see cref="CssSelectorList"/> using the default
		///   formatting rules.
		/// </summary>
		public override string ToString()
		{
			return this.ToString(CssFormatting.Default);
		}
		/// <summary>Gets the CSS formatted string representation of this <see cref="CssSelectorList"/>.</summary>
		public string ToString(CssFormatting formatting)
		{
			return this.ToString(formatting, default(CssSelectorPart));
		}
		/// <summary>Gets the CSS formatted string representation of this <see cref="CssSelectorList"/>.</summary>
		public string ToString(CssFormatting formatting, CssSelectorPart containingPart)
		{
			// A null array formats as an empty string without touching the formatting options.
			return _Selectors==null ? string.Empty : ToString(_Selectors, formatting, containingPart);
		}
		internal static string ToString(IEnumerable<CssSelector> selectors, CssFormatting formatting, CssSelectorPart containingPart)
		{
			var output=new StringBuilder();
			string newLine=formatting.LineEnding.ToSpaceString();
			int lineLength=formatting.SelectorLineLength;
			// The comma separator depends on the formatting: "," when whitespace is removed, a
			// comma plus line ending for one selector per line, and ", " otherwise.
			var delim=formatting.RemoveWhiteSpace ? "," : (formatting.OneSelectorPerLine ? ","+newLine : ", ");
			var sep=string.Empty;
			foreach (var selector in selectors)
			{
				output.Append(sep+selector.ToString(formatting, containingPart));
				sep=delim;
			}
			// Wrapping runs on the joined text, so a line may be broken inside a selector as well
			// as after a comma.
			return WordWrap(output.ToString(), lineLength, newLine);
		}



		/// <summary>
		/// Breaks lines only at spaces outside quotes; a zero length disables wrapping, and text
		/// shorter than the limit is returned unchanged.
		/// </summary>
		private static string WordWrap(string str, int maximumLineLength, string newLine)
		{
			if (maximumLineLength==0 || str.Length<maximumLineLength) return str;

			//Find quoted areas
			var whitespaceIgnore=new bool[str.Length];
			// The quote mask is built only when a quote character exists; otherwise every entry
			// stays false and all spaces can break.
			int firstQuoteIndex=str.IndexOfAny(new[] { '"', '\'' });
			if (firstQuoteIndex>=0)
			{
				//Find quote status for each letter (true = in quote, false = not in quote)			
				bool inQuote=false;
				char quoteChar='\0';
				for (int i=0;i<str.Length;i++)
				{
					char c=str[i];
					if (inQuote && c==quoteChar)
					{
						inQuote=false;
						whitespaceIgnore[i]=true;
					}
					else if (!inQuote && (c=='"' || c=='\''))
					{
						inQuote=true;
						quoteChar=c;
						whitespaceIgnore[i]=true;
					}
					else if (c=='\\' && inQuote)
					{
						// A backslash inside quotes marks itself and the escaped character, so an
						// escaped quote does not end the quoted area.
						whitespaceIgnore[i]=true;
						i++;
						if (i==str.Length) break;
						whitespaceIgnore[i]=true;
					}
					else
						whitespaceIgnore[i]=inQuote;
				}
			}


			char[] chars=str.ToCharArray();
			int lastWhiteSpaceIndex=-1;
			int lineLength=0;

			// For "aaaa bbbb cccc" with a limit of 10, the space at 9 brings the line to 10, then
			// "c" at 10 would make 11, so that space becomes a break and the count restarts at 1.
			for (int i=0;i<str.Length;i++)
			{
				char c=chars[i];
				// A space is recorded as the latest break point before the overflow test, so a
				// space itself never triggers a break.
				if (c==' ' && !whitespaceIgnore[i])//Whitespace in a quoted zone is ignored
				{
					lastWhiteSpaceIndex=i;
					lineLength++;
				}
				else if (c=='\n')
				{
					// An existing newline resets the count and forgets earlier break points; "\r"
					// is never counted.
					lastWhiteSpaceIndex=-1;
					lineLength=0;
				}
				else if (lineLength+1>maximumLineLength && lastWhiteSpaceIndex>=0)
				{
					// A marker character stands in for the break so the array length stays fixed;
					// it is swapped for newLine at the end. Without an earlier space, long text
					// keeps growing past the limit.
					chars[lastWhiteSpaceIndex]='\uBEEF';
					lineLength=i-lastWhiteSpaceIndex;
					lastWhiteSpaceIndex=-1;
				}
				else if (c!='\r')
					lineLength++;
			}

			return (new string(chars)).Replace('\uBEEF'.ToString(), newLine);
		}


		/// <summary>Validates the <see cref="CssSelector"/>s in this list.</summary>
		public IEnumerable<ParseError> Validate(ITokenSource tokenSource, CssSelectorValidationFlags flags=CssSelectorValidationFlags.None)
		{
			// SelectMany is deferred, so each selector is validated only as the result is
			// enumerated.
			return Selectors.SelectMany(s => s.Validate(tokenSource, flags));
		}
	}
}
