namespace Skybound.Syntax
{
    // Useful inherent methods of the char type dealing only with ASCII characters.
    public static class AsciiChar
    {
        public const char Null = '\0';
        public const char CharacterTabulation = '\t';
        public const char LineFeed = '\n';
        public const char FormFeed = '\f';
        public const char CarriageReturn = '\r';
        public const char Space = ' ';
        public const char ExclamationMark = '!';
        public const char DoubleQuote = '"';
        public const char NumberSign = '#';
        public const char Ampersand = '&';
        public const char Apostrophe = '\'';
        public const char Asterisk = '*';
        public const char Hyphen = '-';
        public const char Solidus = '/';
        public const char Digit9 = '9';
        public const char Colon = ':';
        public const char Semicolon = ';';
        public const char LeftSquareBracket = '[';
        public const char Backslash = '\\';
        public const char RightSquareBracket = ']';
        public const char Underscore = '_';
        public const char RightCurlyBracket = '}';
        public const char Tilde = '~';

        // Returns whether the specified character is an uppercase character A-Z.
        public static bool IsUpper(this char ch)
        {
            // Only the exact ASCII range is accepted, so accented or other Unicode capitals return
            // false, unlike char.IsUpper.
            return ch >= 'A' && ch <= 'Z';
        }

        // Returns whether the specified character is a lowercase character a-z.
        public static bool IsLower(char ch)
        {
            return ch >= 'a' && ch <= 'z';
        }

        // Returns whether the specified character is an alphabetical character A-Z or a-z.
        public static bool IsLetter(char ch)
        {
            // Two separate ASCII ranges are tested, since the six characters between 'Z' and 'a'
            // are punctuation.
            return (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z');
        }

        // Returns whether the character at a given index in the specified string is an alphabetical
        // character A-Z or a-z.
        public static bool IsLetter(string str, int index)
        {
            // Widening to int lets the range test use plain code points; an index outside the
            // string throws rather than returning false.
            int ch = str[index];
            // 65-90 is 'A'-'Z' and 97-122 is 'a'-'z', the same ranges as the char overload.
            return (ch >= 65 && ch <= 90) || (ch >= 97 && ch <= 122);
        }

        // Returns whether the specified character is a digit 0-9.
        public static bool IsDigit(char ch)
        {
            return ch >= '0' && ch <= '9';
        }

        // Returns whether the character at a given index in the specified string is a
        // digit 0-9.
        public static bool IsDigit(string str, int index)
        {
            int ch = str[index];
            // 48-57 is '0'-'9'.
            return ch >= 48 && ch <= 57;
        }

        // Returns whether the specified character is an alphabetical character A-Z or a-z, or a
        // digit 0-9.
        public static bool IsLetterOrDigit(char ch)
        {
            return (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9');
        }

        // Returns whether the char at a given index in the specified string is an alphabetical
        // character A-Z or a-z, or a digit 0-9.
        public static bool IsLetterOrDigit(string str, int index)
        {
            int ch = str[index];
            // Same three ranges as the char overload, written as code points: 65-90, 97-122 and
            // 48-57.
            return (ch >= 65 && ch <= 90) || (ch >= 97 && ch <= 122) || (ch >= 48 && ch <= 57);
        }

        // Returns whether the specified character is a white space character according to the
        // CSS standard, i.e. tab, line feed, form feed, carriage return or space.
        public static bool IsWhiteSpace(char ch)
        {
            // Vertical tab and non-ASCII spaces are not listed, so they return false here even
            // though char.IsWhiteSpace accepts them.
            switch (ch)
            {
                default: return false;
                case '\t':
                case '\n':
                case '\r':
                case ' ':
                case '\f':
                    return true;
            }
        }

        // Returns whether the specified character is a white space character according to the
        // CSS standard, i.e. tab, line feed, form feed, carriage return or space.
        //
        // index:  The index of the character to check in str.
        //
        // This method is provided as a performance optimization on strings, avoiding the creation
        // of an intermediate char.
        public static bool IsWhiteSpace(string str, int index)
        {
            // The index is not range-checked, so an index at or past the end throws instead of
            // returning false.
            switch (str[index])
            {
                default: return false;
                case '\t':
                case '\n':
                case '\r':
                case ' ':
                case '\f':
                    return true;
            }
        }

        // Returns whether the specified character is a digit 0-9, uppercase HEX digit A-F or
        // lowercase HEX digit a-f.
        public static bool IsHexDigit(char ch)
        {
            return ch >= '0' && ch <= '9' || ch >= 'A' && ch <= 'F' || ch >= 'a' && ch <= 'f';
        }

        // Returns whether the char at a given index in the specified string is a digit 0-9,
        // uppercase HEX digit A-F or lowercase HEX digit a-f.
        public static bool IsHexDigit(string str, int index)
        {
            int ch = str[index];
            // 65-70 is 'A'-'F' and 97-102 is 'a'-'f', so 'g' (103) is rejected.
            return ch >= 48 && ch <= 57 || ch >= 65 && ch <= 70 || ch >= 97 && ch <= 102;
        }
    }
}
