/*
 * Declares named error identities for rule-level checks in CSS annotation. Each pairs a string
 * identifier with a message template. The ErrorIdentity1 entries use a single {0} placeholder for
 * the offending text or rule name, and the ErrorIdentity0 entries take no arguments.
 */
namespace Skybound.Syntax.Css {
    public static class CssAnnotatorErrors {

        /// <summary>
        /// Reported with the URL text filled into {0}.
        /// </summary>
        public static readonly ErrorIdentity1 InvalidUrl = new ErrorIdentity1("InvalidUrl", "'{0}' is not a valid URL.");
        public static readonly ErrorIdentity1 InvalidMediaQuery = new ErrorIdentity1("InvalidMediaQuery", "'{0}' is not a valid CSS media type or query.");
        public static readonly ErrorIdentity1 InvalidFeatureQuery = new ErrorIdentity1("InvalidFeatureQuery", "'{0}' is not a valid CSS feature query.");
        public static readonly ErrorIdentity1 InvalidNestedRule = new ErrorIdentity1("InvalidNestedRule", "An '{0}' rule may only be nested within @media, @supports or @document rules.");
        /// <summary>
        /// Applies to rules that take no child block, with the rule name in {0}.
        /// </summary>
        public static readonly ErrorIdentity1 NoChildNodesAllowed = new ErrorIdentity1("NoChildNodesAllowed", "An '{0}' rule may not have child rules.");

        public static readonly ErrorIdentity0 CharsetInvalidPosition = new ErrorIdentity0("CharsetInvalidPosition", "Only one @charset rule is allowed, and it must be the first rule in a style sheet and not preceded by comments or whitespace.");
        public static readonly ErrorIdentity1 CharsetInvalid = new ErrorIdentity1("CharsetInvalid", "'{0}' not a valid character encoding.");
        public static readonly ErrorIdentity0 ImportRuleExpectedUrl = new ErrorIdentity0("ImportRuleExpectedUrl", "An @import rule must specify a URL.");
        public static readonly ErrorIdentity0 ImportRuleInvalidPosition = new ErrorIdentity0("ImportRuleInvalidPosition", "An @import rule must precede all other rules in a style sheet, except @charset.");
        public static readonly ErrorIdentity0 MediaRuleExpectsQuery = new ErrorIdentity0("MediaRuleExpectsQuery", "An @media rule must specify a media type or media query.");
        /// <summary>
        /// The identifier string is "UnknownMediaFeature", which differs from the field name, so
        /// anything matching on the identifier must use that string.
        /// </summary>
        public static readonly ErrorIdentity1 MediaFeatureUnknown = new ErrorIdentity1("UnknownMediaFeature", "'{0}' is not a known media feature.");
        public static readonly ErrorIdentity0 StyleRuleExpectsSelector = new ErrorIdentity0("StyleRuleExpectsSelector", "A style rule must specify one or more element selectors.");
        public static readonly ErrorIdentity1 PageMarginRuleInvalidPosition = new ErrorIdentity1("PageMarginRuleInvalidPosition", "'{0}' may only be a direct child of @page.");
        public static readonly ErrorIdentity0 KeyframesRuleNameMissing = new ErrorIdentity0("KeyframesRuleNameMissing", "An @keyframes rule must specify an animation name.");
        public static readonly ErrorIdentity1 KeyframesRuleNameInvalid = new ErrorIdentity1("KeyframesRuleNameInvalid", "'{0}' is not a valid animation name.");
        /// <summary>
        /// The message lists the accepted keyframe selectors: from, to, or a percentage.
        /// </summary>
        public static readonly ErrorIdentity0 KeyframeSelectorMissing = new ErrorIdentity0("KeyframeSelectorMissing", "A keyframe block must specify at least one keyframe selector ('from', 'to', or a percentage).");
        public static readonly ErrorIdentity1 KeyframeSelectorInvalid = new ErrorIdentity1("KeyframeSelectorInvalid", "'{0}' is not a valid keyframe selector.");
        /// <summary>
        /// Covers the expected form: an optional prefix identifier followed by a required namespace
        /// URL.
        /// </summary>
        public static readonly ErrorIdentity0 NamespaceRuleInvalid = new ErrorIdentity0("NamespaceRuleInvalid", "An @namespace rule is followed by an optional identifier prefix and a required XML namespace URL.");
        public static readonly ErrorIdentity0 NamespaceRuleInvalidPosition = new ErrorIdentity0("NamespaceRuleInvalidPosition", "An @namespace rule must precede all other rules in a style sheet, except @charset and @import.");
        public static readonly ErrorIdentity0 SupportsRuleExpectsQuery = new ErrorIdentity0("SupportsRuleExpectsQuery", "An @supports rule must specify a feature query.");
        /// <summary>
        /// Raised when and, or and not appear together in a feature query without parentheses
        /// grouping them.
        /// </summary>
        public static readonly ErrorIdentity0 FeatureParensRequired = new ErrorIdentity0("FeatureParensRequired", "The 'and', 'or', and 'not' operators may not be mixed without using parentheses.");
        /// <summary>
        /// Applies to a declaration inside a feature query that has a property but no value.
        /// </summary>
        public static readonly ErrorIdentity0 FeatureValueRequired = new ErrorIdentity0("FeatureValueRequired", "A feature query declaration must specify a property value.");

    }
}
