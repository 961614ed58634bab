/*
 * Masks a CssDeclarationFlags value to test the Important bit or to isolate its prefix or suffix
 * bits.
 */
using System;

namespace Skybound.Syntax.Css {
    public static class CssDeclarationFlagsExtensions {
        /// <summary>Gets a value that indicates if the flags include the <see cref="CssDeclarationFlags.Important"/> flag.</summary>
        public static Boolean IsImportant(this CssDeclarationFlags flags) {
            return (flags & CssDeclarationFlags.Important) == CssDeclarationFlags.Important;
        }

        /// <summary>
        /// Drops every non-prefix bit so CssProperty.ToString can switch on single values such as
        /// PrefixHash or PrefixStar.
        /// </summary>
        public static CssDeclarationFlags GetPrefix(this CssDeclarationFlags flags) {
            return flags & CssDeclarationFlags.PrefixMask;
        }

        public static CssDeclarationFlags GetSuffix(this CssDeclarationFlags flags) {
            return flags & CssDeclarationFlags.SuffixMask;
        }
    }
}
