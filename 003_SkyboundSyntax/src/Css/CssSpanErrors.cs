/*
 * Names the errors found while checking the spans of a declaration's property values: numeric
 * range and sign, units, color codes, function arity and gradient keywords. Most templates take no
 * argument or one {0} argument, and the function-arity entry takes two.
 */
namespace Skybound.Syntax.Css {
    /// <summary>Provides information about each error message that may be encountered while the spans of a CSS declaration's
    /// property values are processed.</summary>
    public class CssSpanErrors {

        public static readonly ErrorIdentity0 NegativeValuesNotAllowed = new ErrorIdentity0("NegativeValuesNotAllowed", "Negative values may not be used here.");
        /// <summary>
        /// Stricter than NegativeValuesNotAllowed, because zero is rejected as well.
        /// </summary>
        public static readonly ErrorIdentity0 ZeroNotAllowed = new ErrorIdentity0("ZeroNotAllowed", "Value must be greater than zero.");
        public static readonly ErrorIdentity0 OutOfRangeNumber = new ErrorIdentity0("OutOfRangeNumber", "Number is out of range.");
        public static readonly ErrorIdentity0 FractionalValuesNotAllowed = new ErrorIdentity0("FractionalValuesNotAllowed", "Fractional values may not be used here.");
        public static readonly ErrorIdentity1 UnknownUnit = new ErrorIdentity1("UnknownUnit", "'{0}' is not a known CSS unit.");
        /// <summary>
        /// The identifier string is spelled exactly like the field, so code that matches on either
        /// one must use this spelling.
        /// </summary>
        public static readonly ErrorIdentity1 UnitNotAlowed = new ErrorIdentity1("UnitNotAlowed", "'{0}' units may not be used here.");
        /// <summary>
        /// The message requires six hexadecimal digits, with the offending code in {0}.
        /// </summary>
        public static readonly ErrorIdentity1 InvalidColorCode = new ErrorIdentity1("InvalidColorCode", "'{0}' must have 6 hexadecimal digits to represent a valid color.");
        /// <summary>
        /// {0} is the function name and {1} is the number of parameters it requires.
        /// </summary>
        public static readonly ErrorIdentity2 FunctionParameterCountMismatch = new ErrorIdentity2("FunctionParameterCountMismatch", "The '{0}' function requires {1} parameters.");
        /// <summary>
        /// The message accepts three integers from 0 to 255 or three percentages from 0% to 100%.
        /// </summary>
        public static readonly ErrorIdentity0 RgbComponentsOutOfRange = new ErrorIdentity0("RgbComponentsOutOfRange", "RGB functions must contain three integers between 0 and 255 or three percentages between 0% and 100%.");
        /// <summary>
        /// The message expects a hue number followed by two percentages.
        /// </summary>
        public static readonly ErrorIdentity0 HslComponentsOutOfRange = new ErrorIdentity0("HslComponentsOutOfRange", "HSL functions must contain a number (hue) followed by two percentages (saturation and luminance).");
        /// <summary>
        /// The alpha component must fall between 0.0 and 1.0.
        /// </summary>
        public static readonly ErrorIdentity0 AlphaComponentOutOfRange = new ErrorIdentity0("AlphaComponentOutOfRange", "The alpha component of a color must be a number between 0.0 and 1.0.");
        /// <summary>
        /// A ratio is two positive integers separated by a slash, for example 16/9.
        /// </summary>
        public static readonly ErrorIdentity0 InvalidRatio = new ErrorIdentity0("InvalidRatio", "A valid ratio is two positive integers delimited by a slash (/).");
        public static readonly ErrorIdentity1 UnknownFunction = new ErrorIdentity1("UnknownFunction", "'{0}' is not a known CSS function.");
        public static readonly ErrorIdentity1 FunctionParametersInvalid = new ErrorIdentity1("FunctionParametersInvalid", "Parameters specified for '{0}' are not valid.");
        public static readonly ErrorIdentity0 MissingClosingBrace = new ErrorIdentity0("MissingClosingBrace", "Closing brace ')' missing after function.");
        /// <summary>
        /// The 'to' keyword is rejected in vendor-prefixed gradient functions.
        /// </summary>
        public static readonly ErrorIdentity0 GradientToKeywordNotAllowed = new ErrorIdentity0("GradientToKeywordNotAllowed", "The 'to' keyword is illegal in a vendor-prefixed gradient function.");
        /// <summary>
        /// In unprefixed gradients, the reverse holds: direction keywords need 'to' in front of
        /// them.
        /// </summary>
        public static readonly ErrorIdentity0 GradientToKeywordRequired = new ErrorIdentity0("GradientToKeywordRequired", "The 'to' keyword is required before direction keywords in an unprefixed gradient function.");

    }

}
