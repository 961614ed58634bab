using System;

using Skybound.TextRendering;

namespace Skybound.XApp
{
    /// <summary>
    /// Contains convenience extension methods not specific to XApp.
    /// </summary>
    public static class XTextExtensions
    {
        /// <summary>
        /// Returns a font face for the completed set of attributes using the default font engine.
        /// </summary>
        public static IFontFace GetFontFace(this FontAttributes attributes)
        {
            // Lookup needs a default text runtime; without one this throws
            // InvalidOperationException rather than a null dereference.
            if (TextRuntime.Default == null)
            {
                throw new InvalidOperationException();
            }

            return TextRuntime.Default.GetFontFace(attributes);
        }

        /// <summary>
        /// Determines if this set of attributes specifies a family and a size.
        /// </summary>
        public static Boolean IsComplete(this FontAttributes attributes)
        {
            // A family or size counts as specified only when it has been set explicitly, as
            // reported by its ShouldSerialize method.
            return attributes.ShouldSerializeFamily() && attributes.ShouldSerializeSize();
        }
    }
}
