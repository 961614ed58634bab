using System;

namespace Skybound.Syntax {
	/// <summary>
	/// Represents a single syntax token.
	/// </summary>
	public struct Token : IEquatable<Token> {
		/// <summary>
		/// A token with a null value is the empty token: it converts to false and equals
		/// Token.Empty.
		/// </summary>
		private readonly String _Value;
		private readonly ErrorIdentity _ErrorIdentity;
		private readonly TokenClass _Class;

		/// <summary>
		/// Creates a new token.
		/// </summary>
		public Token(String value, TokenClass tokenClass, ErrorIdentity errorIdentity) {
			this._Value = value;
			this._Class = tokenClass;
			this._ErrorIdentity = errorIdentity;
		}
		/// <summary>
		/// Creates a new token with no error identity.
		/// </summary>
		public Token(String value, TokenClass tokenClass)
			: this(value, tokenClass, null) { }
		/// <summary>
		/// Creates a new major token with no error identity.
		/// </summary>
		public Token(String value)
			: this(value, TokenClass.Empty, null) { }

		/// <summary>
		/// Gets the literal text of this token.
		/// </summary>
		public String Value {
			get { return this._Value; }
		}
		/// <summary>
		/// Returns the token value, converted to lower-case using the invariant culture.
		/// </summary>
		public String ToLowerInvariant() {
			return this._Value == null ? String.Empty : this._Value.ToLowerInvariant();
		}

		/// <summary>
		/// Gets extended information about the position of the token in the source.
		/// </summary>
		public ErrorIdentity ErrorIdentity {
			get { return this._ErrorIdentity; }
		}

		/// <summary>
		/// Gets the token class.
		/// </summary>
		public TokenClass Class {
			get { return this._Class; }
		}

		/// <summary>
		/// Returns the length of the Value property.
		/// </summary>
		public Int32 ValueLength {
			get { return this._Value == null ? 0 : this._Value.Length; }
		}

		/// <summary>
		/// Returns true if this token is not a null token.
		/// </summary>
		public static implicit operator Boolean(Token token) {
			// Lets tokens be tested directly in conditions; an empty-string value is still true.
			return token.Value != null;
		}

		/// <summary>
		/// A constant null token.
		/// </summary>
		public static Token Empty {
			get { return default(Token); }
		}

		public override String ToString() {
			return (this.Value == null ? "<NULL>" : "\"" + this.Value.Replace("\"", "\\\"") + "\"") + " (" + this.Class.Name + ")";
		}

		public override Int32 GetHashCode() {
			// A null value and an empty value hash alike, but Equals tells them apart.
			return typeof(Token).GetHashCode() ^ (this._Value ?? String.Empty).GetHashCode() ^ (this._ErrorIdentity == null ? 0 : this._ErrorIdentity.GetHashCode()) ^ this._Class.GetHashCode();
		}

		public bool Equals(Token other) {
			// Error identities are compared by reference, so equal-looking identities from
			// different sources differ.
			return this._Value == other._Value && (Object)this._ErrorIdentity == (Object)other._ErrorIdentity && this._Class == other._Class;
		}

		public override Boolean Equals(Object obj) {
			return obj is Token && Equals((Token)obj);
		}

		public static Boolean operator ==(Token a, Token b) {
			return a.Equals(b);
		}

		public static Boolean operator !=(Token a, Token b) {
			return !a.Equals(b);
		}
	}
}
