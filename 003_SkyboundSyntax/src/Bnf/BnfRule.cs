using System;
using System.Collections.Generic;
using System.Linq;

namespace Skybound.Syntax.Bnf
{
	/// <summary>
	/// A named grammar rule with its expression, attributes, and the tokens and errors it was
	/// parsed from.
	/// </summary>
	public class BnfRule : SyntaxAnnotation
	{
		private readonly string _Name;
		private readonly BnfExpression _Expression;
		private readonly IReadOnlyList < BnfAttribute > _Attributes;

		public BnfRule(string name, BnfExpression expression, IReadOnlyList < BnfAttribute > attributes, IReadOnlyList < Token > tokens = null, IReadOnlyList < ParseError > errors = null)
			: base(tokens, errors)
		{
			if (expression == null)
				throw new ArgumentNullException("expression");
			// A null name becomes an empty string, so Name is never null.
			_Name = name ?? String.Empty;
			_Expression = expression;
			// Missing attributes become an empty list, so attribute checks never see null.
			_Attributes = attributes ?? EmptyArray < BnfAttribute > .Instance;
		}

		/// <summary>
		/// Parses and returns a <see cref="BnfRule"/> from a string.
		/// </summary>
		/// <param name="ruleString">
		/// The string containing the rule to parse.
		/// </param>
		/// <returns>
		/// Returns a new <see cref="BnfRule"/> instance.
		/// </returns>
		/// <exception cref="System.ArgumentNullException">
		/// <paramref name="ruleString"/> is null.
		/// </exception>
		/// <exception cref="ArgumentException">
		/// <paramref name="ruleString"/> could not be fully parsed.
		/// </exception>
		public static BnfRule ParseOrThrow(string ruleString)
		{
			if (ruleString == null)
				throw new ArgumentNullException("ruleString");
			var reader = SyntaxLexer.CreateReader(ruleString);
			return ParseError.ParseOrThrow(BnfParser.ParseRule, reader);
		}

		/// <summary>
		/// Parses and returns a <see cref="BnfRule"/>
		/// from an <see cref="IEnumerable{Token}"/>
		/// </summary>
		/// <param name="tokens">
		/// The tokens containing the rule to parse.
		/// </param>
		/// <returns>
		/// Returns a new <see cref="BnfRule"/> instance.
		/// </returns>
		/// <exception cref="System.ArgumentNullException">
		/// <paramref name="tokens"/> is null.
		/// </exception>
		/// <exception cref="ArgumentException">
		/// <paramref name="tokens"/> could not be fully parsed.
		/// </exception>
		public static BnfRule Parse(IEnumerable < Token > tokens, ICollection < ParseError > errorLog)
		{
			if (tokens == null)
				throw new ArgumentNullException("tokens");
			var reader = new TokenReader(tokens);
			// Errors go into errorLog; a null log is not checked here.
			return ParseError.ParseUntilEndOfStream(BnfParser.ParseRule, reader, errorLog);
		}

		public string Name
		{
			get
			{
				return _Name;
			}
		}

		public BnfExpression Expression
		{
			get
			{
				return _Expression;
			}
		}

		public IReadOnlyList < BnfAttribute > Attributes
		{
			get
			{
				return _Attributes;
			}
		}

		public override string ToString()
		{
			// Writes back the "name: expression attributes;" form, each attribute preceded by a
			// space.
			return Name + ": " + Expression.ToString() + Attributes.Aggregate(String.Empty, (str, attr) => str + " " + attr.ToString()) + ";";
		}
	}
}
