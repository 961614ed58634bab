namespace Skybound.Syntax
{
    /// <summary>
    /// Unique identifiers identifying errors in a LexYacc parse operation.
    /// </summary>
    public static class ParseErrors
    {
        /// <summary>
        /// Expected message argument.
        /// </summary>
        public static readonly ErrorIdentity1 Expected = new ErrorIdentity1("Expected", "Expected {0}");
        /// <summary>
        /// Unexpected message argument.
        /// </summary>
        public static readonly ErrorIdentity1 Unexpected = new ErrorIdentity1("Unexpected", "Unexpected '{0}'");
        /// <summary>
        /// Missing message argument.
        /// </summary>
        public static readonly ErrorIdentity1 Missing = new ErrorIdentity1("Missing", "Missing {0}");
        /// <summary>
        /// Invalid message argument.
        /// </summary>
        public static readonly ErrorIdentity1 Invalid = new ErrorIdentity1("Invalid", "'{0}' is invalid");
    }
}
