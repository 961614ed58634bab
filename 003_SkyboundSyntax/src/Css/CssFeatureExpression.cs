/*
 * Builds and prints a tree of CSS feature conditions: negations, "and"/"or" junctions of child
 * conditions, and parenthesized "property: value" declarations. Printing is recursive. Each node's
 * ToString(formatting) asks its children for their text through ToParenthesizedString, which
 * decides whether each child must be wrapped in parentheses. The constructor is internal, so only
 * the three sealed classes in this assembly derive from the base.
 */
using System.Linq;

namespace Skybound.Syntax.Css
{
    public abstract class CssFeatureExpression : ICssFormattable
    {
        public abstract string ToString(CssFormatting formatting);

        internal CssFeatureExpression()
        {
        }

        /// <summary>
        /// Sealed so that every subclass prints through the formatting overload with default
        /// formatting, and the two forms cannot drift apart.
        /// </summary>
        public sealed override string ToString()
        {
            return this.ToString(CssFormatting.Default);
        }

        /// <summary>
        /// Adds parentheses around a child's text unless the text already begins with '(' and ends
        /// with ')'. For example, "(width: 10px)" is returned unchanged, but "not (width: 10px)"
        /// becomes "(not (width: 10px))".
        /// </summary>
        internal static string ToParenthesizedString(CssFeatureExpression e, CssFormatting formatting)
        {
            var text = e.ToString(formatting);

            // A junction is always wrapped, because "(a: 1) or (b: 2)" starts and ends with
            // parentheses without being enclosed by one pair. Empty text is checked first so that
            // indexing text[0] cannot throw.
            var needsParens = e is CssFeatureJunctionExpression || text.Length == 0 || text[0] != '(' || text[text.Length - 1] != ')';

            return needsParens ? "(" + text + ")" : text;
        }
    }

    public sealed class CssFeatureNotExpression : CssFeatureExpression
    {
        private readonly CssFeatureExpression _Expression;

        public CssFeatureNotExpression(CssFeatureExpression expression)
        {
            // Null is rejected here because ToString reads the inner expression without checking
            // it.
            if (expression == null)
                throw new System.ArgumentNullException(nameof(expression));

            this._Expression = expression;
        }

        public CssFeatureExpression Expression
        {
            get { return this._Expression; }
        }

        public override string ToString(CssFormatting formatting)
        {
            return "not " + ToParenthesizedString(this.Expression, formatting);
        }
    }

    public sealed class CssFeatureJunctionExpression : CssFeatureExpression
    {
        private readonly CssFeatureJunctionOperator _JunctionOperator;
        private readonly System.Collections.Generic.IReadOnlyList<CssFeatureExpression> _Expressions;

        public CssFeatureJunctionExpression(CssFeatureJunctionOperator junctionOperator, System.Collections.Generic.IReadOnlyList<CssFeatureExpression> expressions)
        {
            this._JunctionOperator = junctionOperator;
            // A null list becomes the shared empty list, so ToString then returns an empty string.
            // A non-null list reference is kept as given, not copied.
            this._Expressions = expressions ?? EmptyArray<CssFeatureExpression>.Instance;
        }

        public CssFeatureJunctionOperator JunctionOperator
        {
            get { return this._JunctionOperator; }
        }

        public System.Collections.Generic.IReadOnlyList<CssFeatureExpression> Expressions
        {
            get { return this._Expressions; }
        }

        public override string ToString(CssFormatting formatting)
        {
            var connector = this.JunctionOperator == CssFeatureJunctionOperator.And ? " and " : " or ";

            // Example: an And junction of "(a: 1)" and "(b: 2)" prints "(a: 1) and (b: 2)". A
            // junction nested inside another junction gains its own parentheses.
            return string.Join(connector, this.Expressions.Select(e => ToParenthesizedString(e, formatting)));
        }
    }

    public sealed class CssFeatureDeclarationExpression : CssFeatureExpression
    {
        private readonly string _Property;
        private readonly string _Value;

        public CssFeatureDeclarationExpression(string property, string value)
        {
            // Null inputs are normalized to empty strings here, so ToString never meets null.
            // Example: property "min-width" with value "100px" prints "(min-width: 100px)", or
            // "(min-width:100px)" when RemoveWhiteSpace is set.
            this._Property = property ?? string.Empty;
            this._Value = value ?? string.Empty;
        }

        public string Property
        {
            get { return this._Property; }
        }

        public string Value
        {
            get { return this._Value; }
        }

        public override string ToString(CssFormatting formatting)
        {
            return (this.Property == null ? "(" : "(" + this.Property)
                + (formatting.RemoveWhiteSpace ? ":" : ": ")
                + (this.Value == null ? ")" : this.Value + ")");
        }
    }
}
