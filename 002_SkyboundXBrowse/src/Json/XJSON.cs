/*
 * Parses a JSON-like text in two passes and reports each element to an abstract visitor. Visit
 * builds a fresh Tokenizer, which turns the whole string into a flat token list tagged with line
 * numbers. It then builds a fresh Parser, which reverses that list to use its end as a stack and
 * descends recursively. Leaves are reported first, so VisitArray and VisitObject receive results
 * already produced for their children. Besides standard JSON, the grammar accepts undefined and 0x
 * hex integers, and syntax errors surface as a JsonVisitorException carrying a line number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;

namespace Skybound.XBrowse.Json
{
	/// <summary>
	/// Validates JSON and performs actions in response to the encountered elements.
	/// </summary>
	/// <typeparam name="TResult">The result of the operation.</typeparam>
	public abstract class JsonVisitor<TResult>
	{
		/// <summary>
		/// Visits the null constant.
		/// </summary>
		protected abstract TResult VisitNull();
		/// <summary>
		/// Visits a Boolean.
		/// </summary>
		/// <param name="boolean">The Boolean value.</param>
		protected abstract TResult VisitBoolean(bool boolean);
		/// <summary>
		/// Visits a number.
		/// </summary>
		/// <param name="number">The number value.</param>
		protected abstract TResult VisitNumber(double number);
		/// <summary>
		/// Visits a string.
		/// </summary>
		/// <param name="stringValue">The string value.</param>
		protected abstract TResult VisitString(string stringValue);
		/// <summary>
		/// Visits an array.
		/// </summary>
		/// <param name="array">The array, whose elements have been <see cref="JsonVisitor{TResult}"/>-ed.</param>
		protected abstract TResult VisitArray(TResult[] array);
		/// <summary>
		/// Visits an object.
		/// </summary>
		/// <param name="keys">The keys of the object.</param>
		/// <param name="values">The values, which have been <see cref="JsonVisitor{TResult}"/>-ed.</param>
		protected abstract TResult VisitObject(string[] keys, TResult[] values);
		/// <summary>
		/// Visits the undefined constant.
		/// </summary>
		protected abstract TResult VisitUndefined();
		/// <summary>
		/// Visits a hexadecimal number.
		/// </summary>
		/// <param name="hexNumber">The hex number value.</param>
		protected abstract TResult VisitHexNumber(int hexNumber);

		/// <summary>
		/// Visits the specified JSON and parses it according to XJSON visitor semantics.
		/// </summary>
		/// <param name="json">The JSON to parse.</param>
		public TResult Visit(string json)
		{
			if (json == null)
			{
				throw new ArgumentNullException("json");
			}

			// Tokenizing finishes over the entire input before parsing starts, so a bad character
			// anywhere fails before any Visit method runs.
			return new Parser().Parse(new Tokenizer().Tokenize(json), this);
		}

		private class Tokenizer
		{
			static readonly char[]	Punctuation = new char[] { '{', '}', '[', ']', ':', ',' };
			/// <summary>
			/// EscapedChars and UnescapedChars are parallel: the letter after a backslash at index
			/// i maps to UnescapedChars[i], e.g. 'n' at index 5 gives a line feed.
			/// </summary>
			static readonly char[]	EscapedChars = new char[] { '"', '\\', '/', 'b', 'f', 'n', 'r', 't' };
			static readonly char[]	UnescapedChars = new char[] { '"', '\\', '/', '\b', '\f', '\n', '\r', '\t' };
			/// <summary>
			/// Line feed is absent because Tokenize handles it separately to count lines.
			/// </summary>
			static readonly char[]	WhiteSpace = new char[] { ' ', '\r', '\t' };
			/// <summary>
			/// The first four entries can continue a number but cannot start one; Tokenize relies
			/// on this ordering with its index test.
			/// </summary>
			static readonly char[]	Numbers = new char[] { '.', '+', 'e', 'E', '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', '-' };

			/// <summary>
			/// CurrentLine is 1-based; Column counts characters consumed on the current line, so
			/// messages add 1 to point at the next one.
			/// </summary>
			int CurrentLine = 1;
			int Column;

			/// <summary>
			/// Maps one hex digit of either case to 0–15 and anything else, including the -1 that
			/// Read returns at end of input, to -1.
			/// </summary>
			static int GetHexValue(int charCode)
			{
				switch ((char)charCode)
				{
					case '0':
						return 0;
					case '1':
						return 1;
					case '2':
						return 2;
					case '3':
						return 3;
					case '4':
						return 4;
					case '5':
						return 5;
					case '6':
						return 6;
					case '7':
						return 7;
					case '8':
						return 8;
					case '9':
						return 9;
					case 'A':
						return 10;
					case 'B':
						return 11;
					case 'C':
						return 12;
					case 'D':
						return 13;
					case 'E':
						return 14;
					case 'F':
						return 15;
					case 'a':
						return 10;
					case 'b':
						return 11;
					case 'c':
						return 12;
					case 'd':
						return 13;
					case 'e':
						return 14;
					case 'f':
						return 15;
				}

				return -1;
			}

			/// <summary>
			/// Tokenizes the specified raw JSON.
			/// </summary>
			/// <param name="raw">The raw.</param>
			public List<TokenAndValue> Tokenize(string raw)
			{
				List<TokenAndValue> tokens = new List<TokenAndValue>();
				StringReader reader = new StringReader(raw);

				// Peek returns -1 at end of input; the loop also stops on a NUL character because
				// the test is c > 0.
				for (int c = reader.Peek(); c > 0; c = reader.Peek())
				{
					char ch = (char)c;

					if (Punctuation.Contains(ch))
					{
						tokens.Add(new TokenAndValue { Token = Token.Punctuation, Value = ch.ToString(), LineNumber = CurrentLine });
						reader.Read();
						Column++;
					}
					else if (ch == '\"')
					{
						// The opening quote is consumed here, so ExpectString starts on the first
						// content character.
						reader.Read();
						Column++;
						tokens.Add(ExpectString(reader));
					}
					else if (ch == 'f')
					{
						// A keyword is chosen from its first letter alone; ExpectKeyword then
						// requires the whole word.
						tokens.Add(ExpectKeyword(reader, "false", Token.Bool));
					}
					else if (ch == 't')
					{
						tokens.Add(ExpectKeyword(reader, "true", Token.Bool));
					}
					else if (ch == 'n')
					{
						tokens.Add(ExpectKeyword(reader, "null", Token.Null));
					}
					else if (ch == 'u')
					{
						tokens.Add(ExpectKeyword(reader, "undefined", Token.Undefined));
					}
					else if (Array.IndexOf(Numbers, ch) >= 4)
					{
						tokens.Add(ExpectNumber(reader));
					}
					else if (ch == '\n')
					{
						// Line feeds become NewLine tokens that Parser.Peek discards; here they
						// advance the line count and reset the column.
						tokens.Add(new TokenAndValue { Token = Token.NewLine, Value = ch.ToString(), LineNumber = CurrentLine });
						CurrentLine++;
						reader.Read();
						Column = 0;
					}
					else if (WhiteSpace.Contains(ch))
					{
						reader.Read();
						Column++;
					}
					else
					{
						throw new JsonVisitorException(String.Format("Invalid symbol at line {0}, column {1}.", CurrentLine, Column + 1));
					}
				}

				return tokens;
			}

			/// <summary>
			/// Consumes characters after the opening quote up to and including the closing one,
			/// decoding escapes into the returned value. Reaching end of input or a raw control
			/// character below 32 ends the loop and throws.
			/// </summary>
			TokenAndValue ExpectString(StringReader reader)
			{
				string str = "";
				char c;

				while (reader.Peek() >= 0)
				{
					c = (char)reader.Read();
					Column++;

					if (c == '\\')
					{
						// At end of input Read gives -1, which casts to U+FFFF, matches no escape
						// and is reported as invalid.
						c = (char)reader.Read();
						Column++;

						int uchIndex = Array.IndexOf(EscapedChars, c);

						if (uchIndex >= 0)
						{
							str += UnescapedChars[uchIndex].ToString();
						}
						else if (c == 'u')
						{
							int hex1;

							if ((hex1 = GetHexValue(reader.Read())) >= 0)
							{
								int hex2;

								if ((hex2 = GetHexValue(reader.Read())) >= 0)
								{
									int hex3;

									if ((hex3 = GetHexValue(reader.Read())) >= 0)
									{
										int hex4;

										if ((hex4 = GetHexValue(reader.Read())) >= 0)
										{
											str += new string((char)((hex1 << 12) | (hex2 << 8) | (hex3 << 4) | hex4), 1);
											continue;
										}
									}
								}
							}

							// Control characters are shown as two hex digits, e.g. a tab (9)
							// appears as x09 after the backslash in the message.
							string esc = c < 32 ? "x" + ((int)c).ToString("X").PadLeft(2, '0') : c.ToString();
							throw new JsonVisitorException(String.Format("String contains an invalid escape sequence '\\{0}' at line {1}, column {2}.", esc, CurrentLine, Column));
						}
						else
						{
							string esc = c < 32 ? "x" + ((int)c).ToString("X").PadLeft(2, '0') : c.ToString();
							throw new JsonVisitorException(String.Format("String contains an invalid escape sequence '\\{0}' at line {1}, column {2}.", esc, CurrentLine, Column));
						}

					}
					else if (c == '"')
					{
						return new TokenAndValue { Token = Token.String, Value = str, LineNumber = CurrentLine };
					}
					else if (c < 32)
					{
						// A raw line feed or other control character may not appear inside a
						// string.
						break;
					}
					else
					{
						str += c.ToString();
					}
				}

				throw new JsonVisitorException(String.Format("String contains an invalid character at line {0}, column {1}.", CurrentLine, Column + 1));
			}

			/// <summary>
			/// Reads exactly keyword.Length characters and compares them as a whole; near end of
			/// input ReadBlock fills fewer slots, the rest stay NUL and the comparison fails.
			/// </summary>
			TokenAndValue ExpectKeyword(StringReader reader, string keyword, Token token)
			{
				char[] buf = new char[keyword.Length];
				reader.ReadBlock(buf, 0, buf.Length);

				if (new string(buf) == keyword)
				{
					return new TokenAndValue { Token = token, Value = keyword, LineNumber = CurrentLine };
				}

				throw new JsonVisitorException(String.Format("Invalid symbol at line {0}, column {1}.", CurrentLine, Column + 1));
			}

			/// <summary>
			/// Greedily collects every character from Numbers, so the text is validated only
			/// afterwards, e.g. "1-2" is read as one run and rejected by TryParse.
			/// </summary>
			TokenAndValue ExpectNumber(StringReader reader)
			{
				string numStr = "";
				double num;

				while (reader.Peek() >= 0 && Numbers.Contains((char)reader.Peek()))
				{
					numStr += (char)reader.Read();
					Column++;
				}

				if (numStr == "0")
				{
					// 120 and 88 are the codes of 'x' and 'X'; hex form is tried only when the
					// leading run is exactly "0".
					if (reader.Peek() == 120 || reader.Peek() == 88)
					{
						numStr += (char)reader.Read();

						while (reader.Peek() >= 0 && GetHexValue((ushort)reader.Peek()) >= 0)
						{
							numStr += (char)reader.Read();
							Column++;
						}

						// "0x" plus more than eight digits exceeds ten characters and is rejected,
						// keeping the value within 32 bits.
						if (numStr.Length > 10)
						{
							throw new JsonVisitorException(String.Format("Invalid hex number at line {0}, column {1}.", CurrentLine, Column + 1));
						}

						return new TokenAndValue { Token = Token.HexNumber, Value = numStr, LineNumber = CurrentLine };
					}
				}

				// TryParse here only validates; the token keeps the text and ParseValue converts
				// it again.
				if (Double.TryParse(numStr, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out num))
				{
					return new TokenAndValue { Token = Token.Number, Value = numStr, LineNumber = CurrentLine };
				}

				throw new JsonVisitorException(String.Format("Invalid number at line {0}, column {1}.", CurrentLine, Column + 1));
			}
		}

		/// <summary>
		/// Consumes the token list as a stack: Parse reverses it so the next token is the last
		/// element and Pop removes from the end.
		/// </summary>
		private class Parser
		{
			List<TokenAndValue>			Tokens;
			JsonVisitor<TResult>		Visitor;

			public TResult Parse(IEnumerable<TokenAndValue> tokens, JsonVisitor<TResult> visitor)
			{
				Tokens = tokens.ToList();
				Tokens.Reverse();
				Visitor = visitor;

				return ParseValue();
			}

			/// <summary>
			/// Dispatches on the next token. For '{' and '[' it does not pop; ParseObject and
			/// ParseArray consume their own brackets.
			/// </summary>
			TResult ParseValue()
			{
				TokenAndValue v = Peek();

				if (v.Token == Token.String)
				{
					Pop();
					return Visitor.VisitString(v.Value);
				}

				if (v.Token == Token.Number)
				{
					Pop();
					return Visitor.VisitNumber(double.Parse(v.Value, CultureInfo.InvariantCulture));
				}

				if (v.Token == Token.HexNumber)
				{
					Pop();
					// Substring(2) drops the "0x" prefix; base-16 conversion treats eight digits
					// as two's complement, e.g. 0xFFFFFFFF visits -1.
					return Visitor.VisitHexNumber(System.Convert.ToInt32(v.Value.Substring(2), 16));
				}

				if (v.Value == "{")
				{
					var obj = ParseObject();

					return Visitor.VisitObject(obj.Item1, obj.Item2);
				}

				if (v.Value == "[")
				{
					return Visitor.VisitArray(ParseArray());
				}

				// The tokenizer only creates Bool tokens for "true" or "false", so one of the two
				// branches returns.
				if (v.Token == Token.Bool)
				{
					Pop();

					if (v.Value == "true")
					{
						return Visitor.VisitBoolean(true);
					}

					if (v.Value == "false")
					{
						return Visitor.VisitBoolean(false);
					}
				}
				else if (v.Token == Token.Null)
				{
					Pop();
					return Visitor.VisitNull();
				}
				else if (v.Token == Token.Undefined)
				{
					Pop();
					return Visitor.VisitUndefined();
				}

				// Reached for punctuation where a value is expected, e.g. ':' or a ']' after a
				// trailing comma in an array.
				throw new JsonVisitorException(string.Format("Unexpected '{0}' at line {1}", Peek().Value, v.LineNumber));
			}

			/// <summary>
			/// Builds the error from the next token without consuming it, so the message names the
			/// token that broke the expected shape.
			/// </summary>
			JsonVisitorException CreateException()
			{
				return new JsonVisitorException(String.Format("Unexpected '{0}' at line {1}", Peek().Value, Peek().LineNumber));
			}

			/// <summary>
			/// Pops the '{' left by ParseValue and returns keys and visited values as parallel
			/// arrays in source order.
			/// </summary>
			Tuple<string[], TResult[]> ParseObject()
			{
				Pop();

				if (Peek().Value == "}")
				{
					Pop();

					return Tuple.Create(new string[0], new TResult[0]);
				}

				// OrderedDictionary keeps insertion order for the output arrays; its Add throws
				// ArgumentException when a key repeats.
				var keyValues = new System.Collections.Specialized.OrderedDictionary();

				if (Peek().Token == Token.String)
				{
					KeyAndValue kv = ParseKeyAndValue();
					keyValues.Add(kv.Key, kv.Value);

					// After each comma another pair is required, so a trailing comma before '}'
					// fails inside ParseKeyAndValue.
					while (Peek().Value == ",")
					{
						Pop();

						kv = ParseKeyAndValue();
						keyValues.Add(kv.Key, kv.Value);
					}

					if (Peek().Value == "}")
					{
						Pop();

						string[] keys = new string[keyValues.Count];
						TResult[] values = new TResult[keyValues.Count];
						int n = 0;

						// Enumeration follows insertion order, so keys[n] and values[n] come from
						// the same pair.
						foreach (System.Collections.DictionaryEntry e in keyValues)
						{
							keys[n] = (string)e.Key;
							values[n] = (TResult)e.Value;
							n++;
						}

						return Tuple.Create(keys, values);
					}
				}

				throw CreateException();
			}

			/// <summary>
			/// Requires a string key, then ':', then a value; the value is visited before the
			/// caller stores the pair.
			/// </summary>
			KeyAndValue ParseKeyAndValue()
			{
				var kv = new KeyAndValue();

				if (Peek().Token == Token.String)
				{
					kv.Key = Peek().Value;
					Pop();

					if (Peek().Value == ":")
					{
						Pop();
						kv.Value = ParseValue();

						return kv;
					}
				}

				throw CreateException();
			}

			TResult[] ParseArray()
			{
				// ParseValue leaves the '[' unpopped, so this check holds when called from there.
				if (Peek().Value == "[")
				{
					Pop();

					if (Peek().Value == "]")
					{
						Pop();

						return new TResult[0];
					}

					List<TResult> values = new List<TResult>();
					values.Add(ParseValue());

					while (Peek().Value == ",")
					{
						Pop();
						values.Add(ParseValue());
					}

					if (Peek().Value == "]")
					{
						Pop();

						return values.ToArray();
					}
				}

				throw CreateException();
			}

			/// <summary>
			/// Skips NewLine tokens by removing them permanently, so they never reach the grammar;
			/// running out of tokens, even after only line feeds, throws end of input.
			/// </summary>
			TokenAndValue Peek()
			{
				if (Tokens.Count > 0)
				{
					while (Tokens.Last().Token == Token.NewLine)
					{
						Tokens.RemoveAt(Tokens.Count - 1);

						if (Tokens.Count == 0)
						{
							throw new JsonVisitorException("Unexpected end of input.");
						}
					}

					return Tokens.Last();
				}

				throw new JsonVisitorException("Unexpected end of input.");
			}

			/// <summary>
			/// Calls Peek first, so trailing NewLine tokens are dropped before the real token is
			/// removed.
			/// </summary>
			TokenAndValue Pop()
			{
				var peek = Peek();
				Tokens.RemoveAt(Tokens.Count - 1);

				return peek;
			}
		}

		enum Token
		{
			Punctuation,
			Bool,
			String,
			NewLine,
			Number,
			Null,
			Undefined,
			HexNumber
		}

		/// <summary>
		/// Value holds the token's text: decoded string content, raw number text or the punctuation
		/// character.
		/// </summary>
		struct TokenAndValue
		{
			public Token	Token;
			public string	Value;
			public int		LineNumber;
		}

		struct KeyAndValue
		{
			public string Key;
			public TResult Value;
		}
	}

	/// <summary>
	/// An exception thrown by <see cref="JsonVisitor{TReturn}"/>.
	/// </summary>
	[Serializable]
	public class JsonVisitorException : Exception
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="JsonVisitorException"/> class.
		/// </summary>
		public JsonVisitorException()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="JsonVisitorException"/> class with a specified error description.
		/// </summary>
		/// <param name="message">The description of the error.</param>
		public JsonVisitorException(string message) : base(message)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="JsonVisitorException"/> class with a specified error message and an inner <see cref="Exception"/>.
		/// </summary>
		/// <param name="message">The description of the error.</param>
		/// <param name="inner">An exception that caused the current exception or, if no inner exception is specified, a null reference.</param>
		public JsonVisitorException(string message, Exception inner) : base(message, inner)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="JsonVisitorException"/> class with serialized data.
		/// </summary>
		/// <param name="info">The <see cref="System.Runtime.Serialization.SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
		/// <param name="context">The <see cref="System.Runtime.Serialization.StreamingContext"/> that contains contextual information about the source or destination.</param>
		protected JsonVisitorException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{
		}
	}
}
