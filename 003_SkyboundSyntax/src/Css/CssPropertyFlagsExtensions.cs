using System;

namespace Skybound.Syntax.Css {
    public static class CssPropertyFlagsExtensions {
        /// <summary>Gets a value that indicates if the CSS property doesn’t automatically revert back to its initial value when unspecified.</summary>
        public static bool IsInherited(this CssPropertyFlags flags) {
            // Each helper tests that every bit of its named flag is present. Other set bits are
            // ignored.
            return (flags & CssPropertyFlags.Inherited) == CssPropertyFlags.Inherited;
        }

        /// <summary>Gets a value that indicates if the CSS property can be animated over time.</summary>
        public static Boolean IsAnimatable(this CssPropertyFlags flags) {
            return (flags & CssPropertyFlags.Animatable) == CssPropertyFlags.Animatable;
        }

        /// <summary>
        /// Tests for the FourSideShorthand flag. It does not look at sub-properties or their count.
        /// </summary>
        public static Boolean IsFourSideShorthand(this CssPropertyFlags flags) {
            return (flags & CssPropertyFlags.FourSideShorthand) == CssPropertyFlags.FourSideShorthand;
        }

        /// <summary>
        /// Tests only the Layered flag bit. It is separate from the Layers list on declaration
        /// templates.
        /// </summary>
        public static Boolean IsLayered(this CssPropertyFlags flags) {
            return (flags & CssPropertyFlags.Layered) == CssPropertyFlags.Layered;
        }

        /// <summary>
        /// Tests only the SubPropertyOnly flag, without checking any other flags.
        /// </summary>
        public static Boolean IsSubPropertyOnly(this CssPropertyFlags flags) {
            return (flags & CssPropertyFlags.SubPropertyOnly) == CssPropertyFlags.SubPropertyOnly;
        }
    }
}
