namespace Skybound.XBrowse
{
    /// <summary>
    /// Extension methods for the XScriptValue class.
    /// </summary>
    public static class XScriptValueExtensions
    {
        /// <summary>
        /// Returns whether a script value is null or undefined.
        /// </summary>
        public static bool IsNullOrUndefined(this XScriptValue scriptValue)
        {
            if (scriptValue == null)
                return true;

            switch (scriptValue.Kind)
            {
                case XScriptValueKind.Null:
                case XScriptValueKind.Undefined:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Detcts if a script value is a particular kind.
        /// </summary>
        public static bool IsKind(this XScriptValue scriptValue, XScriptValueKind kind)
        {
            return scriptValue != null && scriptValue.Kind == kind;
        }
    }

}
