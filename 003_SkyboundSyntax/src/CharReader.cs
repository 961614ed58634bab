using System;
using System.Linq;
using System.Text;

namespace Skybound.Syntax
{
    /// <summary>
    /// Encapsulates a string and allows reading portions of it in sequence.
    /// </summary>
    public class CharReader
    {
        // String to be read.
        private string _String;

        // Position of string into stream.
        private int _Position;

        /// <summary>
        /// Initializes a new instance of the <see cref="CharReader"/> class.
        /// </summary>
        /// <param name="str">String to encapsulate.</param>
        public CharReader(string str)
        {
            // A null string is read as empty, so every later member can use _String without a null
            // check.
            _String = str ?? string.Empty;
            _Position = 0;
        }

        /// <summary>
        /// Gets the underling string encapsulated by the reader.
        /// </summary>
        public string String => _String;

        /// <summary>
        /// Gets the total length of the string.
        /// </summary>
        public int Length => _String.Length;

        /// <summary>
        /// Gets or sets the position of the reader within the string.
        /// </summary>
        public int Position
        {
            get { return _Position; }
            // Negative positions clamp to 0, but there is no upper clamp, so a position past the
            // end is allowed and shows up as EndOfStream.
            set { _Position = Math.Max(value, 0); }
        }

        /// <summary>
        /// Returns the character at the given index; index is unrelated to the character position.
        /// </summary>
        /// <param name="index">Index to peek.</param>
        /// <returns>The character at the given index.</returns>
        public char CharAtIndex(int index)
        {
            // Any index outside the string returns '\0' rather than throwing, so '\0' doubles as
            // the end marker for all peeks.
            return index >= 0 && index < _String.Length ? _String[index] : '\0';
        }

        /// <summary>
        /// Returns the character at the current position in the reader without advancing the
        /// position.
        /// </summary>
        /// <returns>Character at the current position in the reader.</returns>
        public char Peek() => CharAtIndex(_Position);

        /// <summary>
        /// Returns the next up to the specified number of charachers starting at the current
        /// position.
        /// </summary>
        /// <param name="maxChars">Maximum number of characters to return from the starting position.</param>
        public string Peek(int maxChars) =>
            EndOfStream ? string.Empty : _String.Substring(Position, Math.Min(_String.Length - Position, maxChars));

        /// <summary>
        /// Returns the character skipping ahead of the current position by the specified number of characters
        /// without advancing the position.
        /// </summary>
        /// <param name="skipChars">Number of characters to advance from the starting position.</param>
        /// <returns>The character at the specified number of characters from the starting position.</returns>
        public char PeekAhead(int skipChars) =>
            Position + skipChars >= String.Length ? '\0' : String[Position + skipChars];

        // Used primarily for debugging.
        internal string DebugPeek => Peek(256);

        /// <summary>
        /// Gets a value whether the position is at the end of the string, or past it.
        /// </summary>
        public bool EndOfStream => Position >= String.Length;

        /// <summary>
        /// Returns the character at the current position and advances the position if not at the end of
        /// the stream.
        /// </summary>
        public char Read()
        {
            char ch = Peek();
            // At the end the position stays put and '\0' comes back, so repeated reads past the
            // end never overrun the string.
            if (_Position < _String.Length) _Position++;
            return ch;
        }

        /// <summary>
        /// Returns the character at the current position and advances the position if it matches
        /// the specified character.
        /// </summary>
        /// <param name="match">Character to check.</param>
        /// <returns>True if match was found, otherwise false.</returns>
        public bool ReadIf(char match)
        {
            // The EndOfStream check stops a match of '\0' from succeeding against the end marker
            // Peek returns.
            if (!EndOfStream && Peek() == match)
            {
                Position++;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Advances the position a single place as specified by a set of characters provided it matches
        /// a character in the set.
        /// </summary>
        /// <param name="match">Array of characters to check.</param>
        /// <returns>The matched character, or null character ('\0').</returns>
        public char ReadIf(params char[] match)
        {
            // Without the EndOfStream check, a set containing '\0' would match at the end and Read
            // would return '\0' as if it had matched.
            if (!EndOfStream && Array.IndexOf(match, Peek()) >= 0)
            {
                return Read();
            }
            return '\0';
        }

        /// <summary>
        /// Advances the position by the specified number of characters if the specified string is
        /// found at the current position.
        /// </summary>
        /// <param name="match">String match item.</param>
        /// <param name="comparisonType">String comparison type.</param>
        /// <returns>True if match found, otherwise false.</returns>
        public bool ReadIf(string match, StringComparison comparisonType = StringComparison.Ordinal)
        {
            // An empty or null match never matches, so the position cannot advance by zero and
            // count as a success. The length check lets Substring run without going past the end.
            if (!string.IsNullOrEmpty(match) &&
                Length - Position >= match.Length &&
                string.Compare(String.Substring(Position, match.Length), match, comparisonType) == 0)
            {
                Position += match.Length;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first match from the specified set of strings.  If found, the position is
        /// advanced by the number of characters of the matched string.
        /// </summary>
        /// <param name="match">String match items.</param>
        /// <returns>Matched string, or empty.</returns>
        public string ReadIf(params string[] match)
        {
            // Candidates are tried in array order and the first hit wins, so a longer string must
            // come before a shorter prefix of it; for "--" and "-" on input "--", only "--" listed
            // first reads both characters.
            foreach (string name in match)
            {
                if (!string.IsNullOrEmpty(name) && ReadIf(name, StringComparison.Ordinal))
                {
                    return name;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns a string ending before the first instance of the specified character.  If no
        /// instance of the character is found, the rest of the string is returned.
        /// </summary>
        /// <param name="match">Character to search.</param>
        /// <returns>
        /// String ending before the first instance of the specified character.
        /// </returns>
        public string ReadUntil(char match)
        {
            var result = new StringBuilder();
            // The match character is left unread, so the next Read returns it.
            while (!EndOfStream && Peek() != match)
            {
                result.Append(Read());
            }
            return result.ToString();
        }

        /// <summary>
        /// Returns a string ending with, and including the first instance of the specified
        /// string.  If no instance of the string is found, the rest of the string is
        /// returned.
        /// </summary>
        /// <param name="match">String to search.</param>
        /// <returns>
        /// String ending with, and including the first instance of the specified string.
        /// </returns>
        public string ReadUntil(string match)
        {
            // An empty terminator would match at once, so it returns nothing and does not advance.
            if (string.IsNullOrEmpty(match))
                return string.Empty;
            var result = new StringBuilder();
            while (!EndOfStream)
            {
                char ch = Read();
                result.Append(ch);
                // Check for end match.
                if (result.Length >= match.Length && match[match.Length - 1] == ch)
                {
                    bool matched = true;
                    // Compare backwards.
                    for (int i = 0; i < match.Length - 1; i++)
                    {
                        if (result[result.Length - 2 - i] != match[match.Length - 2 - i])
                        {
                            matched = false;
                            break;
                        }
                    }
                    // The terminator has been consumed and stays in the result.
                    if (matched)
                        break; // match found.
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Returns a string ending before the first instance of any of the characters in the
        /// array specified.  If no instance of any of the characters is found, the rest of the
        /// string is returned.
        /// </summary>
        /// <param name="match">Array of characters to search.</param>
        public string ReadUntil(params char[] match)
        {
            if (match == null)
                throw new ArgumentNullException(nameof(match));
            var result = new StringBuilder();
            // Unlike the string overload, the stop character stays unread.
            while (!EndOfStream && Array.IndexOf(match, Peek()) < 0)
            {
                result.Append(Read());
            }
            return result.ToString();
        }

        /// <summary>
        /// Returns the portion of text enclosed in brackets as a string.
        /// </summary>
        /// <param name="closed">True if brackets included were closed, otherwise false.</param>
        /// <returns>Text enclosed in brackets as a string.</returns>
        public string ReadUntilBracketsClosed(out bool closed)
        {
            var result = new StringBuilder();
            int bracketCount = 0;
            while (!EndOfStream)
            {
                // Reading starts at the current position, so the first character is expected to be
                // '('; if it is anything else the count stays 0 and the loop stops after one
                // character.
                char ch = Read();
                result.Append(ch);
                if (ch == '(')
                {
                    bracketCount++;
                }
                if (ch == ')')
                {
                    bracketCount--;
                }
                // A ')' with no earlier '(' drives the count to -1, so the loop runs to the end
                // and closed comes back false.
                if (bracketCount == 0)
                {
                    break;
                }
            }
            closed = bracketCount == 0;
            return result.ToString();
        }

        /// <summary>
        /// Returns a string consisting only of the specified character starting at the current
        /// position.
        /// </summary>
        /// <param name="match">Character to test.</param>
        /// <returns>String consisting only of the specified character.</returns>
        public string ReadWhile(char match)
        {
            var position = Position;
            while (!EndOfStream && Peek() == match)
            {
                Read();
            }
            // Only the advance is needed, since every consumed character equals match; "aaab" with
            // 'a' gives "aaa".
            return new string(match, Position - position);
        }

        /// <summary>
        /// Returns a string consisting only of characters in the specified set starting at
        /// the current position.
        /// </summary>
        /// <param name="match">Characters to test.</param>
        /// <returns>
        /// String consisting only of the specified characters.
        /// </returns>
        public string ReadWhile(params char[] match)
        {
            if (match == null)
                throw new ArgumentNullException(nameof(match));
            var result = new StringBuilder();
            // The EndOfStream check keeps a '\0' in the set from matching the end marker forever.
            for (char ch = Peek(); !EndOfStream && Array.IndexOf(match, ch) >= 0; ch = Peek())
            {
                result.Append(Read());
            }
            return result.ToString();
        }

        /// <summary>
        /// Returns a string consisting only of whitespace characters starting at the current
        /// position.
        /// </summary>
        public string ReadWhileWhitespace()
        {
            var result = new StringBuilder();
            // This loop needs no EndOfStream check because the '\0' peeked at the end is not
            // whitespace.
            for (char ch = Peek(); ch == ' ' || ch == '\t' || ch == '\r' || ch == '\n' || ch == '\f'; ch = Peek())
            {
                result.Append(Read());
            }
            return result.ToString();
        }

        /// <summary>
        /// Returns the characters until reaching whitespace starting at the current position.
        /// </summary>
        public string ReadUntilWhitespace()
        {
            var result = new StringBuilder();
            for (
                char ch = Peek();
                !EndOfStream && ch != ' ' && ch != '\t' && ch != '\r' && ch != '\n' && ch != '\f';
                ch = Peek())
            {
                result.Append(Read());
            }
            return result.ToString();
        }

        /// <summary>
        /// Advances the position past any block of whitespace characters.
        /// </summary>
        public CharReader Skip()
        {
            for (char ch = Peek();
                !EndOfStream && ch == ' ' || ch == '\t' || ch == '\r' || ch == '\n'  || ch == '\f';
                ch = Peek())
            {
                Position++;
            }
            // Returns the reader so calls can be chained.
            return this;
        }

        /// <summary>
        /// Performs an implicit conversion from <see cref="System.String"/> to <see cref="CharReader"/>.
        /// </summary>
        /// <param name="self">String to convert.</param>
        /// <returns>Instance of the <see cref="CharReader"/> class.</returns>
        public static implicit operator CharReader(string self) => new CharReader(self);
    }
}
