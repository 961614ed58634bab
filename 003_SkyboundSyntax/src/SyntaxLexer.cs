using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Skybound.Syntax
{
    /// <summary>
    /// Provides tokenization of CSS stylesheets.
    /// </summary>
    /// <remarks>
    /// The lexer uses some escape lexemes to determine browser type at runtime, such as backhacks (\9 for IE, \0/ for opera).
    /// 
    /// CSS escape sequences are valid as part of <c>ident</c>, <c>at-keyword</c>, <c>hash</c> and <c>string</c> tokens. This means
    /// that they can be used intermixed with other characters as long as the result is a valid string.
    /// 
    /// The only places escape sequences are not valid are <c>uri</c> and <c>unicode-range</c> productions.
    /// </remarks>
    public static class SyntaxLexer
    {
        /// <summary>
        /// Enumerates all possible tokens within a CSS stylesheet.
        /// </summary>
        /// <param name="css">A CSS stylesheet.</param>
        /// <returns>
        /// An <see cref="IEnumerable&lt;Token&gt;"/> that contains the raw CSS tokens returned by the CSS lexer.
        /// </returns>
        /// <remarks>
        /// The CSS lexer does not ignore whitespace or comments, leaving it to the grammar to determine how to handle
        /// those tokens. For example, the lexer must return whitespace tokens to the grammar in case of a selector such
        /// as <c>.ClassA .ClassB</c>, since whitespace is normally ignored by the grammar.
        /// </remarks>
        public static IEnumerable<Token> Enumerate(string css)
        {
            var reader = new CharReader(css);
            // Each token is tested for truth to end the loop; ReadToken returns Token.Empty only
            // at end of input, so every other token, including whitespace and comments, is
            // yielded.
            for (Token token; (bool)(token = ReadToken(reader)); )
                yield return token;
        }

		  /// <summary>
		  /// Same loop as Enumerate, but comment tokens are dropped before they reach the caller.
		  /// </summary>
		  internal static IEnumerable<Token> EnumerateNoComments(string css)
		  {
			  var reader = new CharReader(css);
			  for (Token token; (bool)(token = ReadToken(reader)); )
				  if (token.Class != TokenClass.Comment)
					  yield return token;
		  }

        /// <summary>
        /// Enumerates all possible tokens within a string containing CSS.
        /// </summary>
        /// <param name="css">A string containing a CSS stylesheet.</param>
        /// <returns>
        /// An <see cref="IEnumerable&lt;Token&gt;"/> that contains tokens enumerated by the Enumerate method.
        /// </returns>
        public static TokenReader CreateReader(string css)
        {
            // The reader wraps the lazy enumeration, so lexing runs only as fast as the reader
            // pulls tokens.
            return new TokenReader(Enumerate(css));
        }

        /// <summary>
        /// Every case that fails to match either restores the position or never moved it, then
        /// falls through to the number, URI, identifier and single-character checks below.
        /// </summary>
        private static Token ReadToken(CharReader reader)
        {
				 if (reader.EndOfStream)
					return Token.Empty;

            ErrorIdentity error = null;
            char cur = reader.Peek();
            int startPosition;
            string val;

            switch (cur)
            {
                case '@':
                    startPosition = reader.Position;
                    reader.Read();
                    val = SyntaxLexer.ReadIdent(reader);
                    if (val != null) return new Token("@" + val, SyntaxTokenClass.AtKeyword);
                    // An '@' with no identifier after it is rewound so the '@' comes out as a
                    // single Char token.
                    reader.Position = startPosition;
                    break;

                case '#':
                    startPosition = reader.Position;
                    reader.Read();
                    var hsh = SyntaxLexer.ReadName(reader);
                    if (hsh != null) return new Token("#" + hsh, SyntaxTokenClass.Hash);
                    // A '#' with no name after it is rewound in the same way and is read again
                    // below as a Char token.
                    reader.Position = startPosition;
                    break;

                // LESScript vars and parent selector script
                case '&':
                    if (reader.ReadIf("&&"))
                        return new Token("&&", SyntaxTokenClass.DoubleDash);
                    break;

                case '"':
                case '\'':
                    string sResult = SyntaxLexer.ReadString(reader, out error);
                    if (sResult != null) return new Token(sResult, SyntaxTokenClass.String, error);
                    break;

                case '$':
                case '*':
                case '^':
                case '|':
                case '~':
                    // Attribute match operators such as "~=" and "|=" are two characters, so the
                    // position skips both.
                    if (reader.PeekAhead(1) == '=')
                    {
                        reader.Position += 2;
                        return new Token(cur + "=", SyntaxTokenClass.Operator);
                    }
                    else if (reader.ReadIf("||"))
                        return new Token("||", SyntaxTokenClass.Operator);
                    break;

                case '/':
                    if (reader.PeekAhead(1) == '*')
                    {
                        reader.Position += 2;
                        string comment = "/*" + reader.ReadUntil("*/");
                        if (comment.Length < 4 || !comment.EndsWith("*/"))
                            error = SyntaxLexerErrors.UnterminatedComment;
                        return new Token(comment, TokenClass.Comment, error);
                    }
                    // A lone '/' is always an operator, so it never falls through to the number or
                    // identifier readers.
                    reader.Position++;
                    return new Token("/", SyntaxTokenClass.Operator);

                case ' ':
                case '\t':
                case '\n':
                case '\f':
                case '\r':
                    string whiteSpace = reader.ReadWhileWhitespace();
                    return new Token(whiteSpace, TokenClass.WhiteSpace);

                case '<':
                    if (reader.ReadIf("<!--"))
                        return new Token("<!--", SyntaxTokenClass.Cdo);
                    break;

                case '>':
                    if (reader.ReadIf(">>"))
                        return new Token(">>", SyntaxTokenClass.Operator);
                    break;

                // "-->" is tried before the double-dash check so that the markup close is not read
                // as an identifier.
                case '-':
                    if (reader.ReadIf("-->"))
                        return new Token("-->", SyntaxTokenClass.Cdc);

                    // Less contextual variable names
                    if (reader.Peek(2) == "--")
                    {
                        val = SyntaxLexer.ReadIdent(reader);
                        if (val != null)
                            return new Token(val, SyntaxTokenClass.DoubleDash);
                    }
                    break;

                case '!':
                    int l = "!important".Length;
                    if (reader.Peek(l).ToLower() == "!important")
                    {
                        reader.Position += l;
                        return new Token("!important", SyntaxTokenClass.Important);
                    }
                    break;

                case '\\':
                    int lnPos = reader.Position;
                    // The hack counts only when "\9" is followed by optional whitespace and then
                    // ';', '}' or the end of input. ReadIf consumes that terminator, so the
                    // position is reset afterwards to just past the two hack characters.
                    var blnTest1 = reader.ReadIf(@"\9") && reader.ReadWhileWhitespace() != null && (reader.EndOfStream || reader.ReadIf(';', '}') != 0);
                    if (blnTest1)
                    {
                        // Only "\9" is consumed; the whitespace and terminator read during the
                        // test are left for the following tokens.
                        reader.Position = lnPos + 2;
                        return new Token(@"\9", SyntaxTokenClass.Backslash9);
                    }

                    // Same test for the three-character "\0/" hack. The position is not reset
                    // between the two tests, but a failed first test can only have consumed "\9"
                    // plus trailing input, which never starts "\0/".
                    var blnTest2 = reader.ReadIf(@"\0/") && reader.ReadWhileWhitespace() != null && (reader.EndOfStream || reader.ReadIf(';', '}') != 0);
                    if (blnTest2)
                    {
                        reader.Position = lnPos + 3;
                        return new Token(@"\0/", SyntaxTokenClass.Backslash0);
                    }

                    // When neither hack matches, the backslash is left unread so that ReadIdent
                    // can treat it as the start of an escape.
                    reader.Position = lnPos;
                    break;

                case '(':
                case ')':
                case ',':
                case ':':
                case ';':
                case '[':
                case ']':
                case '{':
                case '}':
                    return new Token(reader.Read().ToString(), SyntaxTokenClass.Operator);
            }

            // Numbers are tried before identifiers, so "-5px" becomes a Dimension and not an
            // identifier that starts with a hyphen.
            string num = SyntaxLexer.ReadNum(reader);
            if (num != null)
            {
                if (reader.ReadIf('%'))
                    // Percentage
                    return new Token(num + "%", SyntaxTokenClass.Percentage);
                else
                {
                    // Dimension
                    val = SyntaxLexer.ReadIdent(reader);
                    // An empty unit means a plain Number; for "12px" the number is "12" and the
                    // unit "px", giving the Dimension "12px".
                    if (!string.IsNullOrEmpty(val))
                        return new Token(num + val, SyntaxTokenClass.Dimension);
                    // Number
                    else
                        return new Token(num, SyntaxTokenClass.Number);
                }
            }

            // URIs are tried before identifiers, or "url(" would be read as a Function token.
            val = SyntaxLexer.ReadUri(reader, out error);
            if (val != null)
                // URI
                return new Token(val, SyntaxTokenClass.Uri, error);

            // Identifier, function or IE operator
            val = SyntaxLexer.ReadIdent(reader);
            if (val != null)
            {
                if (reader.Peek() == '(')
                    return new Token(val + reader.Read(), SyntaxTokenClass.Function);
                else if (reader.Peek() == ':' && val.ToLowerInvariant() == "progid")
                {
                    // -ms-filter and filter properties
                    string progIdVal = val + reader.Read() + reader.ReadUntil(';', '(', '}');
                    if (reader.Peek() == '(')
                    {
                        bool argsClosed;
                        progIdVal += reader.ReadUntilBracketsClosed(out argsClosed);
                    }
                    return new Token(progIdVal, SyntaxTokenClass.ProgId);
                }
                return new Token(val, SyntaxTokenClass.Ident);
            }

            // Unknown token type
            return new Token(reader.Read().ToString(), SyntaxTokenClass.Char);
        }

        /// <summary>
        /// Returns <see langword="true"/> if a character is non-ASCII.
        /// </summary>
        public static bool IsNonAscii(char ch)
        {
            // Counts as non-ASCII only 0x80 to 0xD7FF and 0xE000 to 0xFFFD, so the surrogate range
            // and 0xFFFE and 0xFFFF are excluded.
            return ch >= 0x80 && ch <= 0xD7FF || ch >= 0xE000 && ch <= 0xFFFD;
        }

        /// <summary>
        /// Reads a CSS number from a <see cref="CharReader"/>.
        /// </summary>
        /// <remarks>
        /// This method should only be used by the lexer and tests to ensure consistency between the lexer and its tests.
        /// </remarks>
        public static string ReadNum(CharReader reader)
        {
            StringBuilder result = null;
            string negative = string.Empty;

            if (reader.Peek() == '-')
            {
                reader.Read();
                negative = "-";
            }

            if (AsciiChar.IsDigit(reader.Peek()))
            {
                result = new StringBuilder();
                while (AsciiChar.IsDigit(reader.Peek()))
                    result.Append(reader.Read());
            }

            // A dot counts only when a digit follows, so "5." reads as "5" and leaves the dot; the
            // fraction loop allows no second dot.
            if (reader.Peek() == '.' && char.IsDigit(reader.PeekAhead(1)))
            {
                if (result == null)
                    result = new StringBuilder();
                result.Append(reader.Read());
                while (AsciiChar.IsDigit(reader.Peek()))
                    result.Append(reader.Read());
            }

            if (result != null)
                return negative + result.ToString();

            // A '-' that turns out to start no number is given back, so identifiers such as
            // "-moz-x" can still be read.
            if (negative.Length > 0)
                reader.Position--;
            return null;
        }

        /// <summary>
        /// Reads a CSS uri from a <see cref="CharReader"/>.
        /// </summary>
        /// <remarks>
        /// This method should only be used by the lexer and tests to ensure consistency between the lexer and its tests.
        /// </remarks>
        public static string ReadUri(CharReader reader, out ErrorIdentity errorID)
        {
            errorID = null;
            if (reader.ReadIf("url(", StringComparison.OrdinalIgnoreCase))
            {
                // Copies the four characters just matched, so the original case of "url(" is kept
                // in the token.
                var result = new StringBuilder(reader.String.Substring(reader.Position - 4, 4));
                result.Append(reader.ReadWhileWhitespace());

                // Quoted form: the string must be complete; an unterminated quote returns null and
                // falls through to the unquoted loop.
                string testString = ReadString(reader);
                if (testString != null)
                {
                    result.Append(testString);
                    result.Append(reader.ReadWhileWhitespace());
                    if (reader.ReadIf(")"))
                        result.Append(")");
                    else
                        errorID = SyntaxLexerErrors.UnterminatedUri;
                    return result.ToString();
                }

                // The loop stops at ')' or at the first character that is neither a URL character
                // nor an escape, such as whitespace or a quote.
                while (reader.Peek() != ')')
                {
                    if (!SyntaxLexer.AppendUrlChar(reader, result) && !SyntaxLexer.AppendEscape(reader, result))
                    {
                        break;
                    }
                }

                result.Append(reader.ReadWhileWhitespace());

                // When ')' does not come next, the text read so far is still returned, with an
                // error attached.
                if (!reader.ReadIf(')'))
                {
                    errorID = SyntaxLexerErrors.UnterminatedUri;
                    return result.ToString();
                }

                return result.Append(')').ToString();
            }

            return null;
        }

        /// <summary>
        /// Reads a CSS identifier from a <see cref="CharReader"/>.
        /// </summary>
        /// <remarks>
        /// This method should only be used by the lexer and tests to ensure consistency between the lexer and its tests.
        /// </remarks>
        public static string ReadIdent(CharReader reader)
        {
            // Check for LESScript var notation
            var isDoubleDash = reader.ReadIf("-");

            // Check this out per the CSS grammar: {nmstart}{nmchar}*

            var sb = new StringBuilder();
            // {nmstart}
            if (SyntaxLexer.AppendNmStart(reader, sb))
            {
                // The leading hyphen is put back only after a valid name start, so for "-foo" the
                // result is "-foo" while "-5" leaves the hyphen unread.
                if (isDoubleDash)
                    sb.Insert(0, AsciiChar.Hyphen);

                // {nmchar}*
                while (SyntaxLexer.AppendNmChar(reader, sb))
                    ;

                // 5.23 Escapes for raw hack in css detection '\0/'
                // This reverts the job of the function to return to
                // the position BEFORE this hack.
                if (sb.Length >= 2 && sb[sb.Length - 1] == '0' && sb[sb.Length - 2] == '\\' &&
                   reader.Peek() == AsciiChar.Solidus && (reader.PeekAhead(1) == AsciiChar.Semicolon
                                                        || reader.PeekAhead(1) == AsciiChar.RightCurlyBracket
                                                        || reader.PeekAhead(1) == AsciiChar.Null))
                {
                    // Backs out a trailing "\0" that is really the start of the "\0/" hack, so
                    // ReadToken can read it as its own token.
                    reader.Position -= 2;
                    sb.Remove(sb.Length - 2, 2);
                }

                return sb.ToString();
            }

            // Don't reset on success
            if (isDoubleDash)
                reader.Position--;

            return null;
        }

        /// <summary>
        /// Reads a CSS name from a <see cref="CharReader"/>.
        /// </summary>
        /// <remarks>
        /// This method should only be used by the lexer and tests to ensure consistency between the lexer and its tests.
        /// </remarks>
        public static string ReadName(CharReader reader)
        {
            var sb = new StringBuilder();

            // {nmchar}+
            while (SyntaxLexer.AppendNmChar(reader, sb))
                ;

            // 5.23 Escapes for raw hack in css detection '\0/'
            // This reverts the job of the function to return to
            // the position BEFORE this hack.
            if (sb.Length >= 2 && sb[sb.Length - 1] == '0' && sb[sb.Length - 2] == '\\' &&
               reader.Peek() == '/' && (reader.PeekAhead(1) == ';' || reader.PeekAhead(1) == '}' || reader.PeekAhead(1) == '\0'))
            {
                reader.Position -= 2;
                sb.Remove(sb.Length - 2, 2);
            }

            // A name may begin with a digit or hyphen, unlike an identifier; returning null on
            // empty lets the '#' case rewind.
            return sb.Length == 0 ? null : sb.ToString();
        }

        /// <summary>
        /// Matches the CSS <c>nmstart</c> production.
        /// </summary>
        private static bool AppendNmStart(CharReader reader, StringBuilder builder)
        {
            char ch = reader.Peek();
            if (AsciiChar.IsLetter(ch) || ch == AsciiChar.Underscore || SyntaxLexer.IsNonAscii(ch))
            {
                builder.Append(reader.Read());
                return true;
            }

            return SyntaxLexer.AppendEscape(reader, builder);
        }

        /// <summary>
        /// Matches the CSS <c>nmchar</c> production.
        /// </summary>
        private static bool AppendNmChar(CharReader reader, StringBuilder builder)
        {
            char ch = reader.Peek();
            if (AsciiChar.IsLetterOrDigit(ch) || ch == AsciiChar.Hyphen || ch == AsciiChar.Underscore || SyntaxLexer.IsNonAscii(ch))
            {
                builder.Append(ch);
                reader.Position++;
                return true;
            }
            return SyntaxLexer.AppendEscape(reader, builder);
        }

        /// <summary>
        /// Matches the CSS <c>escape</c> production.
        /// </summary>
        private static bool AppendEscape(CharReader reader, StringBuilder builder)
        {
            int startPos = reader.Position;
            if (reader.ReadIf(AsciiChar.Backslash))
            {
                char ch = reader.Peek();

                // LESScript syntax;
                if (ch == AsciiChar.Colon)
                {
                    builder.Append(AsciiChar.Backslash);
                    builder.Append(reader.Read());

                    if (reader.Peek() == AsciiChar.Asterisk || reader.Peek() == AsciiChar.Ampersand)
                    {
                        builder.Append(reader.Read());
                    }

                    return true;
                }

                // "\9" before a terminator, whitespace or the end of input is the browser hack, so
                // it is refused here and left for ReadToken.
                if (ch == AsciiChar.Digit9)
                {
                    char ch2 = reader.PeekAhead(1);
                    if (ch2 == AsciiChar.Null || ch2 == AsciiChar.Semicolon || ch2 == AsciiChar.RightCurlyBracket || AsciiChar.IsWhiteSpace(ch2))
                    {
                      reader.Position = startPos;
                      return false;
                    }
                }

                if (AsciiChar.IsHexDigit(ch))
                {
                    builder.Append(AsciiChar.Backslash);

                    builder.Append(reader.Read());
                    int i = 0;
                    // At most six hex digits in total: the first one plus up to five more.
                    while (i < 5)
                    {
                        if (AsciiChar.IsHexDigit(reader.Peek()))
                            builder.Append(reader.Read());
                        else
                            break;
                        ++i;
                    }

                    // A single whitespace character ends a shorter hex escape and is kept in the
                    // text; after six digits no whitespace is taken.
                    if (i < 5 && AsciiChar.IsWhiteSpace(reader.Peek()))
                        builder.Append(reader.Read());

                    return true;
                }

                // Any other printable ASCII or non-ASCII character can be escaped; control
                // characters are refused and the position restored.
                if  (ch >= (char)0x20 && ch <= (char)0x7E || SyntaxLexer.IsNonAscii(ch))
                {
                    builder.Append(AsciiChar.Backslash);
                    builder.Append(reader.Read());
                    return true;
                }
            }
            reader.Position = startPos;
            return false;
        }

        /// <summary>
        /// Reads a CSS string from a <see cref="CharReader"/>.
        /// </summary>
        /// <remarks>
        /// This method should only be used by the lexer and tests to ensure consistency between the lexer and its tests.
        /// </remarks>
        /// <param name="reader"></param>
        /// <returns></returns>
        public static string ReadString(CharReader reader)
        {
            int startPos = reader.Position;
            if (reader.ReadIf("'"))
            {
                var result = new StringBuilder("'");

                // Due to Safari's behavior of not requiring style declarations to be seperated by semicolons, single-quoted strings
                // cannot contain newlines within the string. This must be ended with a semicolon in Safari.

                while (reader.Peek() != '\'' && reader.Peek() != '\n' && reader.Peek(2) != "\r\n"
                   && SyntaxLexer.AppendStringChar(reader, result, '"'))
                    ;
                if (reader.ReadIf("'"))
                    return result.Append("'").ToString();
            }
            else
            {
                if (reader.ReadIf("\""))
                {
                    var result = new StringBuilder("\"");

                    // For strings with a trailing \, Safari behaves oddly, and messing with the grammar for this behavior ruins
                    // several CSS components, one of which being background-position: top \9. Hence, don't give errors here.

                    while (reader.Peek() != '"' && reader.Peek() != '\n' && reader.Peek(2) != "\r\n"
                              && SyntaxLexer.AppendStringChar(reader, result, '\''))
                        ;

                    if (reader.ReadIf(AsciiChar.DoubleQuote))
                        return result.Append("\"").ToString();
                }
            }

            // default
            reader.Position = startPos;
            return null;
        }

        /// <summary>
        /// Reads a CSS string from a <see cref="CharReader"/>.
        /// </summary>
        /// <remarks>
        /// This method should only be used by the lexer and tests to ensure consistency between the lexer and its tests.
        /// </remarks>
        public static string ReadString(CharReader reader, out ErrorIdentity errorID)
        {
            // Unlike the overload above, this one always returns a token once a quote opens and
            // reports an unterminated string as an error, not null.
            var result = new StringBuilder();
            errorID = null;
            if (reader.ReadIf("'"))
            {
                result.Append(AsciiChar.Apostrophe);

                while (reader.Peek() != '\'' && SyntaxLexer.AppendStringChar(reader, result, '"'))
                    ;

                if (reader.ReadIf(AsciiChar.Apostrophe))
                    result.Append(AsciiChar.Apostrophe);
                else
                    errorID = SyntaxLexerErrors.UnterminatedString;

                return result.ToString();
            }

            if (reader.ReadIf("\""))
            {
                result.Append(AsciiChar.DoubleQuote);

                while (reader.Peek() != '"' && SyntaxLexer.AppendStringChar(reader, result, '\''))
                    ;

                if (reader.ReadIf(AsciiChar.DoubleQuote))
                    result.Append(AsciiChar.DoubleQuote);
                else
                    errorID = SyntaxLexerErrors.UnterminatedString;

                return result.ToString();
            }

            // default
            return null;

        }

        /// <summary>
        /// Matches the CSS <c>url</c> production.
        /// </summary>
        private static bool AppendUrlChar(CharReader reader, StringBuilder builder)
        {
            char ch = reader.Peek();
            // The ranges skip '"', '(', ')', '\\' and space, and also control characters other
            // than tab.
            if (ch == AsciiChar.CharacterTabulation || ch == AsciiChar.ExclamationMark ||
                ch >= AsciiChar.NumberSign && ch <= AsciiChar.Ampersand ||
                ch >= AsciiChar.Apostrophe && ch <= AsciiChar.LeftSquareBracket ||
                ch >= AsciiChar.RightSquareBracket && ch <= AsciiChar.Tilde ||
                ch >= (char)0x0080 && ch <= (char)0xFFFD)
            {
              builder.Append(reader.Read());
              return true;
            }

            return SyntaxLexer.AppendEscape(reader, builder);
        }

        /// <summary>
        /// Matches the CSS <c>stringchar</c> production.
        /// </summary>
        private static bool AppendStringChar(CharReader reader, StringBuilder builder, char allowedQuoteChar)
        {
            // The quote of the other kind may appear inside the string without an escape.
            if (reader.Peek() == allowedQuoteChar)
            {
                builder.Append(reader.Read());
                return true;
            }

            if (reader.Peek() == AsciiChar.Space)
            {
                // This is actually invalid, but the CSS spec requires validation error recovery for this
                builder.Append(reader.Read());
                return true;
            }

            // Anything written in the form of \[whatever] is valid as part of a string.
            if (reader.Peek() == AsciiChar.Backslash)
            {
                char ch = reader.PeekAhead(1);
                char ch2 = reader.PeekAhead(2);

                // An escaped line break continues the string; "\\\r\n" is consumed as one
                // three-character unit.
                if (ch == AsciiChar.CarriageReturn)
                {
                    if (ch2 == AsciiChar.LineFeed)
                    {
                        reader.Position += 3;
                        builder.Append("\\\r\n");
                        return true;
                    }

                    reader.Position += 2;
                    builder.Append("\\\r");
                    return true;
                }

                if (ch == AsciiChar.LineFeed || ch == AsciiChar.FormFeed)
                {
                    reader.Position += 2;
                    builder.Append("\\" + ch.ToString());
                    return true;
                }

                // An escaped copy of the other quote kind is taken as two characters; an escaped
                // matching quote is handled by AppendEscape through AppendUrlChar.
                if (ch == allowedQuoteChar)
                {
                    builder.Append(reader.Read()).Append(reader.Read());
                    return true;
                }
            }

            // Any other character, including the backslash of a general escape, goes through the
            // URL character rules.
            return SyntaxLexer.AppendUrlChar(reader, builder);
        }
    }
}
