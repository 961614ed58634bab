namespace Skybound.Syntax
{
    /// <summary>
    /// Defines a set of constant <see cref="TokenClass"/> instances representing parsing
    /// constructs in the css lexer.
    /// </summary>
    public static class SyntaxTokenClass
    {
        /// <summary>
        /// A keyword beginning with an @ symbol (@media etc.).
        /// </summary>
        public static readonly TokenClass AtKeyword = new TokenClass("ATKEYWORD");

        /// <summary>
        /// A hashed keyword (#hashed).
        /// </summary>
        public static readonly TokenClass Hash = new TokenClass("HASH");

        /// <summary>
        /// A quoted string, either single or double quoting.
        /// </summary>
        public static readonly TokenClass String = new TokenClass("STRING");

        /// <summary>
        /// An operator.  In CSS, this would be "{", "(", ":", ";", and so on.
        /// </summary>
        public static readonly TokenClass Operator = new TokenClass("OPERATOR");

        /// <summary>
        /// HTML comment token for open comment spam.
        /// </summary>
        public static readonly TokenClass Cdo = new TokenClass("CDO");

        /// <summary>
        /// HTML comment token for close comment spam.
        /// </summary>
        public static readonly TokenClass Cdc = new TokenClass("CDC");

        /// <summary>
        /// A number with a % sign after it.  In CSS, usually a length.
        /// </summary>
        public static readonly TokenClass Percentage = new TokenClass("PERCENTAGE");

        /// <summary>
        /// A unit with an identifier, for example: 12px.  In CSS, this would be a length followed without
        /// an intervening space by an identifier.
        /// </summary>
        public static readonly TokenClass Dimension = new TokenClass("DIMENSION");

        /// <summary>
        /// A numeric expression.
        /// </summary>
        public static readonly TokenClass Number = new TokenClass("NUMBER");
        
        /// <summary>
        /// An identifier.
        /// </summary>
        public static readonly TokenClass Ident = new TokenClass("IDENT");

        /// <summary>
        /// A single character string.
        /// </summary>
        public static readonly TokenClass Char = new TokenClass("CHAR");

        /// <summary>
        /// A URI expression.
        /// </summary>
        public static readonly TokenClass Uri = new TokenClass("URI");

        /// <summary>
        /// A function invocation.  In "CSS", this would be the url(...) function and so on.
        /// </summary>
        public static readonly TokenClass Function = new TokenClass("FUNCTION");

        /// <summary>
        /// A double dash operator, ( -- ).  Not supported in older Netscape CSS1.
        /// </summary>
        public static readonly TokenClass DoubleDash = new TokenClass("DOUBLEDASH");

        /// <summary>
        /// An important rule keyword, (!important).
        /// </summary>
        public static readonly TokenClass Important = new TokenClass("IMPORTANT");

        /// <summary>
        /// A progid: internet explorer proprietary keyword.
        /// </summary>
        public static readonly TokenClass ProgId = new TokenClass("PROGID");

        /// <summary>
        /// Internet explorer hack, "\9".
        /// </summary>
        public static readonly TokenClass Backslash9 = new TokenClass("BACKSLASH9");

        /// <summary>
        /// Internet explorer hack, "\0".
        /// </summary>
        public static readonly TokenClass Backslash0 = new TokenClass("BACKSLASH0");

    }
}
