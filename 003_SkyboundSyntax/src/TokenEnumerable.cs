using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;

namespace Skybound.Syntax
{
    /// <summary>
    /// Useful <see cref="System.Collections.Generic.IEnumerable{Token}"/> extension methods.
    /// </summary>
    public static class TokenEnumerable
    {
        /// <summary>
        /// Joins all the token values into one string.
        /// </summary>
        /// <param name="tokens">Tokens to join</param>
        /// <returns>All token values in the array, joined together.</returns>
        public static string JoinTokenValues(this IEnumerable<Token> tokens)
        {
            // Comments are included.
            return JoinTokenValues(tokens, false);
        }

        /// <summary>
        /// Joins all the token values into one string.
        /// </summary>
        /// <param name="tokens">Tokens to join</param>
        /// <param name="excludeComments">True to exclude comments, otherwise false</param>
        /// <returns>All token values in the array, joined together.</returns>
        public static string JoinTokenValues(this IEnumerable<Token> tokens, bool excludeComments)
        {
            if (tokens == null)
                throw new ArgumentNullException("tokens");
            var buffer = new StringBuilder();
            foreach (var token in tokens)
            {
                // Exclude comments if requested.
                if (!excludeComments || token.Class != TokenClass.Comment)
                {
                    buffer.Append(token.Value);
                }
            }
            return buffer.ToString();
        }

        /// <summary>
        /// Returns a token index given a character index from the resulting string value.
        /// </summary>
        /// <param name="tokens">Tokens to search.</param>
        /// <param name="charIndex">Character index in token stream.</param>
        /// <returns>The index of the token at the given char index, or -1 if not found.</returns>
        public static int IndexOfTokenAtCharIndex(this IEnumerable<Token> tokens, int charIndex)
        {
            if (tokens == null)
                throw new ArgumentNullException("tokens");
            int result = -1;
            // The callback sets the result only once, because TokenAtCharIndex returns right after
            // calling it.
            TokenAtCharIndex(tokens, charIndex, (token, index) => result = index);
            return result;
        }

        public static Token TokenAtCharIndexOrDefault(this IEnumerable<Token> tokens, int charIndex)
        {
            if (tokens == null)
                throw new ArgumentNullException("tokens");
            // Token.Empty is returned for a negative index and for an index past the last
            // character.
            Token result = Token.Empty;
            TokenAtCharIndex(tokens, charIndex, (token, index) => result = token);
            return result;
        }

        private static void TokenAtCharIndex(this IEnumerable<Token> tokens, int charIndex,
            Action<Token, int> onToken)
        {
            if (tokens == null)
                throw new ArgumentNullException("tokens");
            if (onToken == null)
                throw new ArgumentNullException("onToken");
            if (charIndex < 0)
            {
                // A negative index gives -1, as does an index past the end.
                onToken(Token.Empty, -1);
                return;
            }
            int pos = 0;
            int index = 0;
            foreach (var token in tokens)
            {
                // Each token covers the half-open range [pos, pos+ValueLength); with lengths 3 and
                // 2, char index 4 maps to token 1. Zero-length tokens are never chosen.
                if (charIndex >= pos && charIndex < pos + token.ValueLength)
                {
                    onToken(token, index);
                    return;
                }
                pos += token.ValueLength;
                index++;
            }
            // not found
            onToken(Token.Empty, -1);
            return;
        }

        /// <summary>
        /// Returns an array of tokens representing a value where starting and ending whitespace have
        /// been removed.
        /// </summary>
        /// <param name="tokens">Tokens to search.</param>
        /// <returns>Array of tokens.</returns>
        public static IEnumerable<Token> TrimWhiteSpaceTokens(this IEnumerable<Token> tokens)
        {
            if (tokens == null)
                throw new ArgumentNullException("tokens");
            // strips whitespace at the beginning and at the end of the tokens.
            List<Token> buffer = null;
            // This is an iterator, so nothing runs and the null check does not throw until
            // enumeration starts.
            bool atStart = true;
            foreach (Token token in tokens)
            {
                if (atStart)
                {
                    // at beginning, must strip whitespace
                    if (token.Class == TokenClass.WhiteSpace)
                        continue;
                    atStart = false;
                    yield return token;
                }
                else
                {
                    // hold whitespace; it is stripped only if it reaches the end of tokens.
                    if (token.Class == TokenClass.WhiteSpace)
                    {
                        // Inner whitespace is buffered until a non-whitespace token follows;
                        // whitespace still buffered when the loop ends is dropped.
                        if (buffer == null)
                            buffer = new List<Token>();
                        buffer.Add(token);
                    }
                    else
                    {
                        // comment or identifier or punctuation, commit white space held if any
                        if (buffer != null && buffer.Count > 0)
                        {
                            for (int i = 0; i < buffer.Count; i++)
                                yield return buffer[i];
                            // The list is cleared and reused for the next run of whitespace, not
                            // allocated again.
                            buffer.Clear();
                        }
                        yield return token;
                    }
                }
            }
        }

        /// <summary>
        /// Return the number of characters in all tokens in the array.
        /// </summary>
        /// <param name="tokens">Tokens to add.</param>
        /// <returns>Sum of ValueLength values for all tokens in the array.</returns>
        public static int LengthOfTokens(this IEnumerable<Token> tokens)
        {
            if (tokens == null)
                throw new ArgumentNullException("tokens");
            return tokens.Sum(t => t.ValueLength);
        }

        /// <summary>
        /// Determines whether the specified token is a Code comment; a comment whose content ends
        /// with } or ; and either begins with @ or contains { or :.
        /// </summary>
        /// <param name="token">Token to test.</param>
        public static bool IsCodeComment(this Token token)
        {
            if (token.Class != TokenClass.Comment || token.ValueLength <= 4)
                return false;
            // Ends with } or ; before the close comment?
            string value = token.Value;
            int end = value.Length - 3;
            while (end >= 2)
            {
                if (!AsciiChar.IsWhiteSpace(value[end]))
                    break;
                end--;
            }
            if (end < 2 || (value[end] != '}' && value[end] != ';'))
                return false;
            // Comment can either start with "@", or contain a "{" or ":" as in a comment which wraps a block, or
            // a CSS property.
            int index = 2;
            while (index < end)
            {
                if (!AsciiChar.IsWhiteSpace(value[index]))
                    break;
                index++;
            }
            if (index >= end) return false;
            if (value[index] == '@') return true;
            // Scan within comment for ":" or "{"
            return value.IndexOfAny(new char[] { '{', ':' }, index + 1, end - index) > 2;
        }
    }
}
