/*
 * Defines the error identities reported when style declarations are checked. Each pairs an
 * identifier with a message template, and the 0, 1 or 2 in the type name matches the number of
 * placeholders in the template.
 */
namespace Skybound.Syntax.Css
{
	public static class CssStyleDeclarationErrors
	{
		public static readonly ErrorIdentity1 PropertyUnknown = new ErrorIdentity1(
			"PropertyUnknown",
			"'{0}' is not a recognized CSS property or is not valid in this location."
		);

		/// <summary>
		/// {0} is the property and {1} the place it appeared.
		/// </summary>
		public static readonly ErrorIdentity2 PropertyNotAllowed = new ErrorIdentity2(
			"PropertyNotAllowed",
			"'{0}' is not allowed in {1}."
		);

		/// <summary>
		/// {0} is the value and {1} the property it was given for.
		/// </summary>
		public static readonly ErrorIdentity2 PropertyValueInvalid = new ErrorIdentity2(
			"PropertyValueInvalid",
			"'{0}' is not a recognized value for '{1}'."
		);

		public static readonly ErrorIdentity0 ImportantNotAllowedHere = new ErrorIdentity0(
			"ImportantNotAllowedHere",
			"!important is not allowed here."
		);

		public static readonly ErrorIdentity0 BackgroundColorNotLayered = new ErrorIdentity0(
			"BackgroundColorNotLayered",
			"A color is only permitted in the final background layer."
		);

		public static readonly ErrorIdentity0 BoxShadowOffsetMissing = new ErrorIdentity0(
			"BoxShadowOffsetMissing",
			"Each layer of 'box-shadow' must include at least two lengths."
		);
	}
}
