using System;
using System.Collections.Generic;
using System.Linq;

namespace Skybound.Syntax {
	/// <summary>
	/// Performs read-ahead analysis of a list of tokens and provides a stream-like interface.
	/// </summary>
	public sealed class TokenReader : ITokenSource {
		/// <summary>
		/// Shared empty result, so reads that match nothing allocate no array.
		/// </summary>
		private static readonly Token[] EmptyTokens = new Token[] { };

		private readonly Token[] TokenList;
		/// <summary>
		/// -1 means nothing has been read yet; the next token is at index Position + 1.
		/// </summary>
		private Int32 _Position = -1;

		public TokenReader(IEnumerable<Token> tokens) {
			this.TokenList = tokens.ToArray();
		}

		/// <summary>
		/// Gets a read-only list of all of the tokens in the current token reader.
		/// </summary>
		public IReadOnlyList<Token> Tokens {
			get { return this.TokenList; }
		}

		/// <summary>
		/// Gets the token at the specified index in the current token reader.
		/// </summary>
		public Token this[Int32 index] {
			// Out-of-range indexes give Token.Empty instead of throwing.
			get {
				if (index < 0 || index >= this.TokenList.Length)
					return Token.Empty;
				return this.TokenList[index];
			}
		}

		/// <summary>
		/// Gets or sets the position of the read cursor.
		/// </summary>
		public Int32 Position {
			get { return this._Position; }
			set {
				// Checks the current position, not the new value, so an out-of-range value is
				// stored unchecked.
				if (this._Position < -1 || this._Position > this.TokenList.Length)
					throw new InvalidOperationException();
				this._Position = value;
			}
		}
		/// <summary>
		/// Gets the current position of the peek cursor (ie: where the next token would be read from).
		/// </summary>
		public Int32 PeekPosition {
			// Example: with Position 2 and whitespace at index 3, the next significant token is at
			// 4 and this returns 4.
			get {
				Int32 advance;
				this.Peek(out advance);
				return this.Position + advance;
			}
		}

		/// <summary>
		/// Gets the number of tokens in the underlying list.
		/// </summary>
		public Int32 Length {
			get { return this.TokenList.Length; }
		}

		/// <summary>
		/// Gets a boolean value indicating whether the entire token list has been read.
		/// </summary>
		public Boolean EndOfStream {
			// True at the end or when only whitespace and comments remain.
			get { return this._Position >= this.TokenList.Length || !this.Peek(); }
		}

		/// <summary>
		/// Gets a Token object representing the last response to Read based on the current position.
		/// </summary>
		public Token Current {
			get { return this.GetToken(this.Position); }
		}

		/// <summary>
		/// Returns the token at the specified position in this reader.
		/// </summary>
		public Token GetToken(Int32 position) {
			if (position < 0 || position >= this.TokenList.Length)
				return Token.Empty;
			return this.TokenList[position];
		}
		/// <summary>
		/// Copies tokens from this reader to the specified buffer.
		/// </summary>
		public void CopyTokens(Token[] target, Int32 sourcePosition, Int32 destIndex, Int32 count) {
			// Array.Copy throws when the range runs past either array.
			Array.Copy(this.TokenList, sourcePosition, target, destIndex, count);
		}
		/// <summary>
		/// Returns an array with the tokens in the specified range.
		/// </summary>
		public Token[] ToArray(Int32 position, Int32 count) {
			var result = new Token[count];
			this.CopyTokens(result, position, 0, count);
			return result;
		}

		/// <summary>
		/// Reads the next token without advancing the token pointer.
		/// </summary>
		public Token Peek(out Int32 advance) {
			return this.Peek(out advance, false, false);
		}
		/// <summary>
		/// Reads the next minor token without advancing the token pointer.
		/// </summary>
		public Token PeekMinor() {
			Int32 advance;
			return this.Peek(out advance, true, true);
		}
		/// <summary>
		/// Reads the next minor token and advances the cursor.
		/// </summary>
		public Token ReadMinor() {
			Int32 advance;
			var token = this.Peek(out advance, true, true);
			if (token) {
				this.Position += advance;
				return token;
			}
			return Token.Empty;
		}
		/// <summary>
		/// Reads the next minor token, if it matches the specified value, and advances the cursor.
		/// </summary>
		public Token ReadMinor(String str) {
			Int32 advance;
			var token = this.Peek(out advance, true, true);
			if (token.Value == str) {
				this.Position += advance;
				return token;
			}
			return Token.Empty;
		}
		/// <summary>
		/// Reads the next minor token, if it matches the specified token class, and advances the cursor.
		/// </summary>
		public Token ReadMinor(TokenClass matchTokenClass) {
			Int32 advance;
			var token = this.Peek(out advance, true, true);
			if (token.Class == matchTokenClass) {
				this.Position += advance;
				return token;
			}
			return Token.Empty;
		}

		/// <summary>
		/// advance counts from Position to the returned token, skipped tokens included, so adding
		/// it to Position consumes them as well.
		/// </summary>
		private Token Peek(out Int32 advance, Boolean includeWhiteSpace, Boolean includeComments) {
			advance = 1;
			while (this.Position + advance < this.TokenList.Length) {
				var token = this.TokenList[this.Position + advance];
				if (includeWhiteSpace || token.Class != TokenClass.WhiteSpace) {
					if (includeComments || token.Class != TokenClass.Comment)
						return token;
				}
				advance++;
			}
			// Past the end, advance has grown beyond the last index; callers use it only when the
			// token is non-empty.
			return Token.Empty;
		}
		/// <summary>
		/// Reads the next token without advancing the token pointer.
		/// </summary>
		/// <returns>The token, if it has been read, or Empty if no more tokens are available.</returns>
		public Token Peek() {
			Int32 advance;
			return this.Peek(out advance);
		}
		/// <summary>
		/// Peeks the next token, and, if it matches the specified value, it is returned.
		/// </summary>
		public Token Peek(String matchValue) {
			var token = this.Peek();
			return token.Value == matchValue ? token : Token.Empty;
		}
		/// <summary>
		/// Peeks the next token, and, if it matches the specified value, it is returned, optionally ignoring the case.
		/// </summary>
		public Token Peek(String matchValue, Boolean ignoreCase) {
			var token = this.Peek();
			return token && matchValue.Equals(token.Value, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) ? token : Token.Empty;
		}
		/// <summary>
		/// Peeks the next token, and, if it matches one of the specified values, it is returned.
		/// </summary>
		public Token Peek(params String[] matchValues) {
			var token = this.Peek();
			return token && Array.IndexOf(matchValues, token.Value) >= 0 ? token : Token.Empty;
		}
		/// <summary>
		/// Peeks the next token, and, if it has the specified token class, it is returned.
		/// </summary>
		public Token Peek(TokenClass matchTokenClass) {
			var token = this.Peek();
			return token.Class == matchTokenClass ? token : Token.Empty;
		}

		/// <summary>
		/// Skips zero or more tokens that match the specified token class.
		/// </summary>
		public void Skip(TokenClass tokenClass) {
			// Moves one token at a time and stops at the first token of another class or at the
			// end.
			while (this.GetToken(this.Position + 1) is var token && token && token.Class == tokenClass)
				this.Position++;
		}

		/// <summary>
		/// Skips zero or more tokens that match one of the specified token classes.
		/// </summary>
		public void Skip(TokenClass tokenClass1, TokenClass tokenClass2) {
			while (this.GetToken(this.Position + 1) is var token && token && (token.Class == tokenClass1 || token.Class == tokenClass2))
				this.Position++;
		}

		/// <summary>
		/// Reads the next token, and advances the cursor, returning the token that was read.
		/// </summary>
		/// <returns>The token, if it has been read, or Empty if no more tokens are available.</returns>
		public Token Read() {
			Int32 advance;
			var token = this.Peek(out advance);
			if (token) {
				this.Position += advance;
				return token;
			}
			return Token.Empty;
		}
		/// <summary>
		/// Reads the next token, and advances the cursor, if the next token matches the specified value.
		/// </summary>
		public Token Read(String matchValue) {
			return this.Read(matchValue, false);
		}
		/// <summary>
		/// Reads the next token, and advances the cursor, if the next token matches the specified value, optionally ignoring the case.
		/// </summary>
		public Token Read(String matchValue, Boolean ignoreCase) {
			Int32 advance;
			var token = this.Peek(out advance);
			if (token && matchValue.Equals(token.Value, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) {
				this.Position += advance;
				return token;
			}
			return Token.Empty;
		}
		/// <summary>
		/// Reads the next token, and advances the cursor, if the next token matches one of the specified values.
		/// </summary>
		public Token Read(params String[] matchValues) {
			Int32 advance;
			var token = this.Peek(out advance);
			if (token && Array.IndexOf(matchValues, token.Value) >= 0) {
				this.Position += advance;
				return token;
			}
			return Token.Empty;
		}
		/// <summary>
		/// Reads the next token, and advances the cursor, if the next token has the specified token class.
		/// </summary>
		public Token Read(TokenClass matchTokenClass) {
			Int32 advance;
			var token = this.Peek(out advance);
			if (token && token.Class == matchTokenClass) {
				this.Position += advance;
				return token;
			}
			return Token.Empty;
		}

		/// <summary>
		/// Reads at least up to the specified value, but not including it, and advances the cursor.
		/// </summary>
		public Token[] ReadUntil(String matchValue, Boolean includeWhiteSpace, Boolean includeComments) {
			List<Token> list = null;
			Int32 advance;
			Token token;

			// Match is by exact ordinal value; the matching token is not consumed, and the cursor
			// ends just before it.
			while ((token = this.Peek(out advance, includeWhiteSpace, includeComments))) {
				if (matchValue.Equals(token.Value, StringComparison.Ordinal))
					break;
				if (list == null)
					list = new List<Token>();
				list.Add(token);
				this.Position += advance;
			}

			// Returns the shared empty array when the first token already matches or nothing is
			// left.
			return list == null ? EmptyTokens : list.ToArray();
		}
		/// <summary>
		/// Reads at least up to the specified value, but not including it, and advances the cursor.
		/// </summary>
		public Token[] ReadUntil(String matchValue) {
			return this.ReadUntil(matchValue, false);
		}
		/// <summary>
		/// Reads at least up to the specified value, but not including it (optionally ignoring case), and advances the cursor.
		/// </summary>
		public Token[] ReadUntil(String matchValue, Boolean ignoreCase) {
			List<Token> list = null;
			Int32 advance;
			Token token;

			while ((token = this.Peek(out advance))) {
				if (matchValue.Equals(token.Value, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
					break;
				if (list == null)
					list = new List<Token>();
				list.Add(token);
				this.Position += advance;
			}

			return list == null ? EmptyTokens : list.ToArray();
		}
		/// <summary>
		/// Reads tokens until one matches one of the specified values and advances the cursor.
		/// </summary>
		public Token[] ReadUntil(params String[] values) {
			List<Token> list = null;
			Int32 advance;
			Token token;

			while ((token = this.Peek(out advance))) {
				if (Array.IndexOf(values, token.Value) >= 0)
					break;
				if (list == null)
					list = new List<Token>();
				list.Add(token);
				this.Position += advance;
			}

			return list == null ? EmptyTokens : list.ToArray();
		}
		/// <summary>
		/// Reads all remaining tokens.
		/// </summary>
		public Token[] ReadUntilEnd() {
			if (!this.EndOfStream) {
				// Take asks for one more token than remains; Skip limits the result to what is
				// left.
				var result = this.TokenList.Skip(this.Position + 1).Take(this.TokenList.Length - this.Position).ToArray();
				this.Position = this.TokenList.Length;
				return result;
			}
			return EmptyTokens;
		}

		/// <summary>
		/// Invokes the given predicate. It should consume tokens from the reader if they match, but if it returns false, the reader
		/// will be reset to its position when this method is called.
		/// </summary>
		public Boolean Try(Predicate<TokenReader> test) {
			// The predicate may move the cursor any distance; on false it goes back to where it
			// was.
			var position = this.Position;
			if (test(this))
				return true;
			this.Position = position;
			return false;
		}

		public TokenLineInfo GetLineInfo() {
			return this.GetLineInfo(this.Position);
		}

		/// <summary>
		/// Gets the line information at the specified position.
		/// </summary>
		public TokenLineInfo GetLineInfo(Int32 position) {
			// A negative position gives an all-zero line info; lines and columns otherwise start
			// at 1.
			Int32 absolutePosition = 0, lineNumber = 0, linePosition = 0;

			if (position < 0)
				return new TokenLineInfo();
			else if (position > this.TokenList.Length)
				position = this.TokenList.Length;
			lineNumber = 1;
			linePosition = 1;
			// Counts every token before position, whitespace included. Example: "a", "\n  ", "b"
			// at position 2 gives absolute 4, line 2, column 3.
			for (Int32 i = 0; i < position; i++) {
				var token = this.TokenList[i];
				if (token.Value == null)
					continue;
				absolutePosition += token.ValueLength;
				Int32 j = 0, k = 0;
				// Each newline starts a new line; k marks the character after the last one.
				for (; (j = token.Value.IndexOf('\n', j)) >= 0; lineNumber++, linePosition = 1)
					k = (j = j + 1);
				linePosition += token.Value.Length - k;
			}

			return new TokenLineInfo(absolutePosition, lineNumber, linePosition);
		}

		public override String ToString() {
			Int32 advance;
			var nextToken = this.Peek(out advance);
			return "Read: (" + this.Position + "/" + this.Length + ") " + this.Current.ToString() + " Peek: (" + (this.Position + advance) + "/" + this.Length + ") " + (nextToken).ToString();
		}
	}
}
