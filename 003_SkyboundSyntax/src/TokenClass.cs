using System;

namespace Skybound.Syntax {
	/// <summary>
	/// Indicates the type or class of a token.
	/// </summary>
	public struct TokenClass : IEquatable<TokenClass> {
		/// <summary>
		/// Empty has a null name; Name reports it as an empty string, but equality still compares
		/// the null.
		/// </summary>
		public static readonly TokenClass Empty = new TokenClass(null);
		/// <summary>
		/// A single piece of whitespace.
		/// </summary>
		public static readonly TokenClass WhiteSpace = new TokenClass("WHITESPACE");
		/// <summary>
		/// A comment block.
		/// </summary>
		public static readonly TokenClass Comment = new TokenClass("COMMENT");
		/// <summary>
		/// End of line.
		/// </summary>
		public static readonly TokenClass EOL = new TokenClass("EOL");

		private readonly String _Name;

		public TokenClass(String name) {
			this._Name = name;
		}

		public String Name {
			// Never returns null, so callers can use Name without a check.
			get { return this._Name ?? String.Empty; }
		}

		public bool Equals(TokenClass other) {
			return this._Name == other._Name;
		}

		public override Int32 GetHashCode() {
			return this._Name == null ? 0 : this._Name.GetHashCode();
		}

		public override Boolean Equals(Object obj) {
			return obj is TokenClass && Equals((TokenClass)obj);
		}

		public static Boolean operator ==(TokenClass a, TokenClass b) {
			return a.Equals(b);
		}

		public static Boolean operator !=(TokenClass a, TokenClass b) {
			return !a.Equals(b);
		}

		public override String ToString() {
			return this.Name;
		}
	}
}
