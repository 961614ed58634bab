/*
 * Declares the shared error identities reported for unrecognized or malformed CSS selector parts.
 * Each identity pairs its field name with a format message. ErrorIdentity1 carries one placeholder
 * and ErrorIdentity2 carries two.
 */
namespace Skybound.Syntax.Css
{
    public static class CssSelectorErrors
    {
        /// <summary>
        /// The identity name comes from nameof, so renaming a field also changes the name that
        /// error carries.
        /// </summary>
        public static readonly ErrorIdentity1
            HtmlTagUnknown = new ErrorIdentity1(nameof(HtmlTagUnknown), "'{0}' is not a known HTML tag name.");

        public static readonly ErrorIdentity1
            PseudoElementUnknown = new ErrorIdentity1(nameof(PseudoElementUnknown), "'{0}' is not a known pseudo-element.");

        public static readonly ErrorIdentity1
            PseudoClassUnknown = new ErrorIdentity1(nameof(PseudoClassUnknown), "'{0}' is not a known pseudo-class.");

        /// <summary>
        /// Placeholder {0} is the pseudo-class and {1} describes the expected argument list format.
        /// </summary>
        public static readonly ErrorIdentity2
            PseudoClassArgumentInvalid = new ErrorIdentity2(nameof(PseudoClassArgumentInvalid), "'{0}' must provide an argument list in the format ({1}).");

        public static readonly ErrorIdentity1
            PseudoClassArgumentNotAllowed = new ErrorIdentity1(nameof(PseudoClassArgumentNotAllowed), "'{0}' may not have arguments.");
    }
}
