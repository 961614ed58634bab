namespace Skybound.Syntax
{
    /// <summary>
    /// Unique identifiers for <see cref="Skybound.Css.Syntax.SyntaxLexer"/> errors.
    /// </summary>
    public static class SyntaxLexerErrors
    {
        /// <summary>
        /// Quoted string is missing end quote
        /// </summary>
        public static readonly ErrorIdentity0 UnterminatedString = new ErrorIdentity0("UnterminatedString", "String is missing closing \"");

        /// <summary>
        /// Comment is missing end comment mark.
        /// </summary>
        public static readonly ErrorIdentity0 UnterminatedComment = new ErrorIdentity0("UnterminatedComment", "Comment is missing closing */");

        /// <summary>
        /// URI is missing closing parenthesis.
        /// </summary>
        public static readonly ErrorIdentity0 UnterminatedUri = new ErrorIdentity0("UnterminateUri", "Uri is missing closing )");

        /// <summary>
        /// HTML open comment spam mark was encountered in an illegal location.
        /// </summary>
        public static readonly ErrorIdentity0 InvalidCdoLocation = new ErrorIdentity0("InvalidCdoLocation", "Invalid location for <!--");

        /// <summary>
        /// HTML close comment spam mark was encountered in an illegal location.
        /// </summary>
        public static readonly ErrorIdentity0 InvalidCdcLocation = new ErrorIdentity0("InvalidCdcLocation", "Invalid location for -->");
    }
}
