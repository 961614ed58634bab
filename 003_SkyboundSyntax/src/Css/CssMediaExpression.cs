/*
 * Holds one media feature test, a property paired with its value tokens, and renders the text that
 * goes inside a media query's parentheses.
 */
namespace Skybound.Syntax.Css
{
	public sealed class CssMediaExpression : ICssFormattable
	{
		private readonly CssProperty _Property;
		private readonly CssSpanSequence _ValueSequence;

		public CssMediaExpression(CssProperty property, CssSpanSequence valueSequence)
		{
			_Property = property;
			_ValueSequence = valueSequence;
		}

		public CssProperty Property
		{
			get { return _Property; }
		}

		public CssSpanSequence ValueSequence
		{
			get { return _ValueSequence; }
		}

		public override string ToString()
		{
			return ToString(CssFormatting.Default);
		}

		public string ToString(CssFormatting formatting)
		{
			var colon = formatting.RemoveWhiteSpace ? ":" : ": ";
			// Without a property, the colon is written even when there is no value; with a
			// property, a null or empty value drops both colon and value, leaving just the name.
			return this.Property == null ? colon + (this.ValueSequence == null ? string.Empty : this.ValueSequence.ToString(formatting))
				: this.Property.PropertyName + (this.ValueSequence == null || this.ValueSequence.Count == 0 ? string.Empty : colon + this.ValueSequence.ToString(formatting));
		}
	}
}
