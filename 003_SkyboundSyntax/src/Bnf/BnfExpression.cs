using System;
using System.Collections.Generic;

namespace Skybound.Syntax.Bnf {

	/// <summary>
	/// Base class for all expression elements.
	/// </summary>
	public abstract class BnfExpression : IEquatable<BnfExpression> {

		/// <summary>
		/// Gets the type of operator that this is.
		/// </summary>
		public abstract BnfExpressionType ExpressionType { get; }

		/// <summary>
		/// Creates a new <see cref=".ctor"/>.
		/// </summary>
		protected BnfExpression () { }

		/// <summary>
		/// Creates an expression that repeats infinitely, separated by commas.
		/// </summary>
		public static BnfSequenceExpression CreateCommaDelimited (BnfExpression expression) {
			if (expression == null) throw new ArgumentNullException("expression");
			// Shape is "x (',' x)*"; IsCommaDelimted recognises exactly this layout.
			return new BnfSequenceExpression(BnfSequenceOperator.Then, new BnfExpression[] {
				expression,
				new BnfRepeatExpression(0, int.MaxValue, new BnfSequenceExpression(BnfSequenceOperator.Then, new BnfExpression[] {
					new BnfLiteralExpression(","),
					expression
				}))
			});
		}

		/// <summary>
		/// Gets if the provided expression is a comma-delimited sequence.
		/// </summary>
		public static bool IsCommaDelimted (BnfSequenceExpression sequenceExpression) {
			if (sequenceExpression == null) return false;
			if (sequenceExpression.SequenceOperator == BnfSequenceOperator.Then
				&& sequenceExpression.Expressions.Count == 2
				&& sequenceExpression.Expressions[1] is BnfRepeatExpression)
			{
				var repeater = sequenceExpression.Expressions[1] as BnfRepeatExpression;
				if (repeater.Minimum == 0
					&& repeater.Maximum == int.MaxValue
					&& repeater.Expression is BnfSequenceExpression)
				{
					var repeatedExpression = repeater.Expression as BnfSequenceExpression;
					if (repeatedExpression.Expressions.Count == 2
						&& repeatedExpression.Expressions[0] is BnfLiteralExpression
						&& (repeatedExpression.Expressions[0] as BnfLiteralExpression).Literal == ","
						&& object.Equals(repeatedExpression.Expressions[1], sequenceExpression.Expressions[0]))
					{
						return true;
					}
				}
			}
			return false;
		}

		private string _ToString;
		public override string ToString () {
			// Cached on first use; safe only because expression types are immutable after
			// construction.
			return _ToString ?? (_ToString = BnfExpressionFormatter.ConvertToString(this));
		}
		public bool Equals (BnfExpression other) {
			// Two expressions are equal when they format to the same text, regardless of type or
			// instance.
			return other != null && this.ToString() == other.ToString();
		}
		public override int GetHashCode () {
			// Includes the type so different kinds with matching text spread apart, while equal
			// ones still hash alike.
			return this.GetType().GetHashCode() ^ this.ToString().GetHashCode();
		}
		public override bool Equals (object obj) {
			return (obj is BnfExpression) ? Equals((BnfExpression)obj) : false;
		}
		public static bool operator == (BnfExpression a, BnfExpression b) {
			return object.Equals(a, b);
		}
		public static bool operator != (BnfExpression a, BnfExpression b) {
			return !object.Equals(a, b);
		}

		#region Syntax Utilities

		/// <summary>
		/// Compiles this expression into an executable form.
		/// </summary>
		/// <param name="references">Libraries this expression uses. Must include any libraries referenced in this expression tree.</param>
		public BnfCompiledFunction Compile (params BnfLibrary[] references) {
			var library = new BnfLibrary(new BnfRule[] {
				new BnfRule("$entrypoint$", this, new BnfAttribute[] { BnfAttribute.Public }, null, null)
			}, references);
			return library.GetCompiledFunction("$entrypoint$");
		}

		/// <summary>
		/// Converts a BNF expression in string form into an executable function.
		/// </summary>
		public static BnfCompiledFunction CompileString (string expressionString, params BnfLibrary[] references) {
			return BnfExpression.ParseOrThrow(expressionString).Compile(references);
		}

		/// <summary>
		/// Parses the provided BNF expression in string form.
		/// </summary>
		public static BnfExpression ParseOrThrow (string expressionString) {
			if (expressionString == null) throw new ArgumentNullException("expressionString");
			// Throws on the first parse error instead of collecting errors.
			return ParseError.ParseOrThrow<BnfExpression>(BnfParser.ParseExpression, SyntaxLexer.CreateReader(expressionString));
		}

		/// <summary>
		/// Parses the provided tokens as a BNF expression.
		/// </summary>
		public static BnfExpression Parse (IEnumerable<Token> tokens, ICollection<ParseError> errorLog) {
			if (tokens == null) throw new ArgumentNullException("tokens");
			// Errors go into errorLog; parsing continues to the end of the token stream.
			return ParseError.ParseUntilEndOfStream<BnfExpression>(BnfParser.ParseExpression, new TokenReader(tokens), errorLog);
		}


		#endregion
	}
}
