using System;

namespace Skybound.TextRendering
{
    /// <summary>
    /// Specifies dimensional characteristics of a string.
    /// </summary>
    /// <seealso cref="TextLine.GetMetrics()"/>
    /// <seealso cref="TextLine.GetMetrics(CharacterRange)"/>
    /// <seealso cref="TextLine.GetMetrics(int, int)"/>
    /// <seealso cref="TextLine.GetMetrics(int, int, ReadingDirection, FlowDirection)"/>
    /// <seealso cref="TextStyle.GetMetrics(String)"/>
    [Serializable]
    public struct TextMetrics : IEquatable<TextMetrics>
    {
        private float _Width;
        private float _Height;
        private float _LeftBearing;
        private float _RightBearing;

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="width">The horizontal advance to the last displayed glyph in the string--not including left or right bearing.</param>
        /// <param name="height">The vertical advance after laying out the string.</param>
        /// <param name="leftBearing">The vertical from top-left drawing origin to the end of all black pixels.</param>
        /// <param name="rightBearing">The horizontal difference between the end of the black pixels for the last character, and the advance width.</param>
        public TextMetrics(float width, float height, float leftBearing, float rightBearing)
        {
            _Width = width;
            _Height = height;
            _LeftBearing = leftBearing;
            _RightBearing = rightBearing;
        }

        /// <summary>
        /// Gets or sets the horizontal advance to the last displayed glyph in the string--not including left or right bearing.
        /// </summary>
        public float Width
        {
            get { return _Width; }
            set { _Width = value; }
        }

        /// <summary>
        /// Gets or sets the height of the string.
        /// </summary>
        public float Height
        {
            get { return _Height; }
            set { _Height = value; }
        }

        /// <summary>
        /// Gets or sets the horizontal difference between the left drawing origin and the end of all back pixels of the bearing.
        /// </summary>
        public float LeftBearing
        {
            get { return _LeftBearing; }
            set { _LeftBearing = value; }
        }

        /// <summary>
        /// Gets or sets the horizontal difference between the end of the black pixels of the last character and the advance width.
        /// </summary>
        public float RightBearing
        {
            get { return _RightBearing; }
            set { _RightBearing = value; }
        }

        /// <summary>
        /// Gets a SizeD which does not include left and right bearing.
        /// </summary>
        public SizeD Size { get { return new SizeD(Width, Height); } }

        /// <summary>
        /// Gets a SizeD which includes left and right bearing.
        /// </summary>
        public SizeD SizeIncludingBearing { get { return new SizeD(LeftBearing + Width + RightBearing, Height); } }

        /// <summary>
        /// Gets the width of the string including left and right bearing.
        /// </summary>
        public Single WidthIncludingBearing { get { return LeftBearing + Width + RightBearing; } }

        #region Equality, Cloning

        public bool Equals(TextMetrics other)
        {
            // Float equality applies here too, so NaN fields never compare equal.
            return _Height == other._Height && _Width == other._Width && _LeftBearing == other._LeftBearing && _RightBearing == other._RightBearing;
        }

        public override int GetHashCode()
        {
            return typeof(TextMetrics).GetHashCode() ^ _Width.GetHashCode() ^ (_Height.GetHashCode() << 7) ^ (_LeftBearing.GetHashCode() << 14) ^ (_RightBearing.GetHashCode() << 21);
        }

        public override bool Equals(Object obj)
        {
            return obj is TextMetrics && Equals((TextMetrics)obj);
        }

        public static bool operator ==(TextMetrics a, TextMetrics b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(TextMetrics a, TextMetrics b)
        {
            return !a.Equals(b);
        }
        #endregion

        public override string ToString()
        {
            return "Width=" + Width + ", Height=" + Height + ", LeftBearing=" + LeftBearing + ", RightBearing=" + RightBearing;
        }
    }
}
