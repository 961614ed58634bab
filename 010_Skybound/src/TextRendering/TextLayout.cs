using System;
using System.Collections.Generic;
using System.Linq;

namespace Skybound.TextRendering
{
    /// <summary>
    /// Represents a visual arrangement of characters on a one- or two-dimensional surface. This class provides information about the given text layout as well as access to information about individual lines and to selection tracking.
    /// </summary>
    public abstract class TextLayout : IDisposable
    {
        /// <summary>
        /// Gets or sets the size of the layout, a value of <c>Size32.MaxValue</c> indicates no limit. Some implementations support modifying the size of a layout post-initialization, while others only support initial size definition.
        /// </summary>
        public Size32 LayoutSize
        {
            get { return _LayoutSize; }
            set
            {
                // Negative dimensions are clamped to 0 before the comparison, so setting a
                // negative size that clamps to the current value raises no change notification.
                value.Width = Math.Max(0, value.Width);
                value.Height = Math.Max(0, value.Height);
                if (_LayoutSize != value)
                {
                    var oldLayoutSize = _LayoutSize;
                    _LayoutSize = value;
                    OnLayoutSizeChanged(oldLayoutSize);
                }
            }
        }
        private Size32 _LayoutSize = Size32.MaxValue;
        
        /// <summary>
        /// Gets or sets a value indicating whether text should wrap at the end of lines or overflow beyond them. When true, forces newlines upon the text. This content is considered when calculating the layout size.
        /// </summary>
        public bool WordWrap
        {
            get { return _WordWrap; }
            set
            {
                if (_WordWrap != value)
                {
                    _WordWrap = value;
                    // This passes the previous value, which is the negation of the new one.
                    OnWordWrapChanged(!value);
                }
            }
        }
        private bool _WordWrap;

        /// <summary>
        /// Gets or sets the alignment of paragraphs in the layout.
        /// </summary>
        public TextAlignment ParagraphAlignment
        {
            get { return _ParagraphAlignment; }
            set
            {
                if (_ParagraphAlignment != value)
                {
                    var oldParagraphAlignment = _ParagraphAlignment;
                    _ParagraphAlignment = value;
                    OnParagraphAlignmentChanged(oldParagraphAlignment);
                }
            }
        }
        private TextAlignment _ParagraphAlignment;

        /// <summary>
        /// Gets or sets the attribute map used to style characters with formatting attributes.
        /// </summary>
        public AttributeMap AttributeMap
        {
            get { return _AttributeMap ?? Skybound.TextRendering.AttributeMap.Empty; }
            set
            {
                // A reference to the shared Empty map is stored as null, so Empty and null count
                // as the same value and do not raise a change.
                if ((object)value == (object)Skybound.TextRendering.AttributeMap.Empty)
                    value = null;
                if ((object)_AttributeMap != (object)value)
                {
                    var oldAttributeMap = _AttributeMap;
                    _AttributeMap = value;
                    // Overrides never receive null for the old map; it is mapped to Empty.
                    OnAttributeMapChanged(oldAttributeMap ?? Skybound.TextRendering.AttributeMap.Empty);
                }
            }
        }
        private AttributeMap _AttributeMap;

        /// <summary>
        /// Gets or sets the default font attributes of the layout, used for characters that do not otherwise use the <see cref="TextLayout.AttributeMap"/>.
        /// </summary>
        public FontAttributes DefaultFontAttributes
        {
            get { return _DefaultFontAttributes; }
            set
            {
                if (_DefaultFontAttributes != value)
                {
                    var oldDefaultFontAttributes = _DefaultFontAttributes;
                    _DefaultFontAttributes = value;
                    OnDefaultFontAttributesChanged(oldDefaultFontAttributes);
                }
            }
        }
        private FontAttributes _DefaultFontAttributes;

        /// <summary>
        /// Gets or sets the default effects applied to the layout, used for characters that do not otherwise use the <see cref="TextLayout.AttributeMap"/>.
        /// </summary>
        public TextEffects DefaultTextEffects
        {
            get { return _DefaultTextEffects; }
            set
            {
                if (_DefaultTextEffects != value)
                {
                    var oldDefaultTextEffects = _DefaultTextEffects;
                    _DefaultTextEffects = value;
                    OnDefaultTextEffectsChanged(oldDefaultTextEffects);
                }
                // This runs whether or not the value changed.
                _DefaultTextEffects = value;
            }
        }
        private TextEffects _DefaultTextEffects = (TextEffects)Brush.Black;

        /// <summary>
        /// Replaces a number of characters in the text layout with the characters of the indicated string.
        /// </summary>
        /// <param name="startIndex">The zero-based component text position of the starting index to replace.</param>
        /// <param name="count">The number of characters to replace, the rest will be inserted.</param>
        /// <param name="text">The new string to pull the characters from to insert into the text layout.</param>
        public abstract void ReplaceText(int startIndex, int count, string text);

        /// <summary>
        /// Returns the text that this layout renders.
        /// </summary>
        public abstract string GetText();

        /// <summary>
        /// Gets the number of characters in the text layout.
        /// </summary>
        public abstract int TextLength { get; }

        /// <summary>
        /// Gets offsets of text characters.
        /// </summary>
        public abstract IReadOnlyList<TextFrame> GetClusterFrames();

        /// <summary>
        /// Gets the index of the cluster frame at the given character index.
        /// </summary>
        public abstract int GetClusterFrameIndex(int charIndex);

        /// <summary>
        /// Gets offsets of rows of text.
        /// </summary>
        public abstract IReadOnlyList<TextRowFrame> GetRowFrames();

        /// <summary>
        /// Calculates the rectangles of a character range.
        /// </summary>
        /// <param name="charIndex">Index of first character in range.</param>
        /// <param name="count">Count of characters in the range.</param>
        /// <returns>The rectangles, including empty rectangles if a character has no drawing rectangle. If the count exceeds the text length, it will be cropped at the end of the text when enumerating drawing rectangles.</returns>
        public abstract RectD[] GetDrawingRects(int charIndex, int count);

        /// <summary>
        /// Gets the total size of the laid out text. This may be different than the size of the layout. Width will not exceed layout's width if word wrapping is enabled, and the height will not exceed the layout's height regardless.
        /// </summary>
        public abstract Size32 GetSize();

        /// <summary>
        /// Gets the character index reached by making the indicated movement from the given character index.
        /// </summary>
        /// <param name="charIndex">The character index to start the movement from.</param>
        /// <param name="movement">The type of movement to make.</param>
        /// <returns>The character index after the movement.</returns>
        public int MoveCaret(int charIndex, TextCaretMovement movement)
        {
            var text = GetText();
            // The index is clamped to 0 through text length. The end-of-text index is a valid
            // caret position.
            if (charIndex < 0)
                charIndex = 0;
            else if (charIndex > text.Length)
                charIndex = text.Length;
            if (movement == TextCaretMovement.StartOfLayout)
                return 0;
            if (movement == TextCaretMovement.EndOfLayout)
                return text.Length;
            var clusterFrames = GetClusterFrames();
            var clusterFrameIndex = GetClusterFrameIndex(charIndex);
            // This assumes GetClusterFrameIndex returns a valid index into the frame list,
            // including for the end-of-text position.
            var clusterFrame = clusterFrames[clusterFrameIndex];
            switch (movement)
            {
                case TextCaretMovement.Left:
                    // A caret in the middle of a cluster first snaps to that cluster's start. Only
                    // a caret already at a cluster start moves to the previous cluster.
                    if (charIndex > clusterFrame.CharIndex)
                        return clusterFrame.CharIndex;
                    if (clusterFrameIndex > 0)
                        return clusterFrames[clusterFrameIndex - 1].CharIndex;
                    return 0;
                case TextCaretMovement.Right:
                    return clusterFrame.CharIndex + clusterFrame.CharCount;
                case TextCaretMovement.StartOfLine:
                    {
                        int rowIndex = clusterFrame.RowIndex;
                        for (int i = clusterFrameIndex - 1; i >= 0; i--)
                            if (clusterFrames[i].RowIndex != rowIndex)
                                return clusterFrames[i].CharIndex + clusterFrames[i].CharCount;
                        return 0;
                    }
                case TextCaretMovement.EndOfLine:
                    {
                        int rowIndex = clusterFrame.RowIndex;
                        for (int i = clusterFrameIndex + 1; i < clusterFrames.Count; i++)
                            if (clusterFrames[i].RowIndex != rowIndex)
                                return clusterFrames[i - 1].CharIndex;
                        return clusterFrames[clusterFrames.Count - 1].CharIndex;
                    }
                case TextCaretMovement.StartOfCurrentWord:
                case TextCaretMovement.EndOfPreviousWord:
                case TextCaretMovement.StartOfParagraph:
                case TextCaretMovement.EndOfCurrentWord:
                case TextCaretMovement.StartOfNextWord:
                case TextCaretMovement.EndOfParagraph:
                    // These movements are accepted but leave the caret where it is.
                    return charIndex;
                default:
                    throw new ArgumentException("movement");
            }
        }

        /// <summary>
        /// Gets the character index at a specific point within the layout.
        /// </summary>
        /// <param name="point">The point in the layout to measure characters at.</param>
        /// <param name="mustContainPoint">Whether or not the point is required to be directly over the character's bounding box, otherwise the closest character to the point is considered.</param>
        /// <returns>The character index at the given point, or the closest character in the line if <paramref name="mustContainPoint"/> is false and the point is within the layout's Y range.</returns>
        public int CharIndexAtPoint(Point32 point, bool mustContainPoint)
        {
            // In empty text the only caret position is 0, and no character can contain the point.
            if (TextLength == 0)
            {
                if (!mustContainPoint)
                    return 0;
                return -1;
            }
            var rowFrames = GetRowFrames();
            int rowIndex = 0;
            // With a single row, row 0 is always used; the estimate below would otherwise compute
            // the same thing.
            if (rowFrames.Count != 1)
            {
                // The row is estimated by assuming evenly sized rows. For example, with Y=50, a
                // last bottom of 100 and 4 rows, the estimate is row 2. The loops below then
                // correct the estimate against the actual bounds.
                rowIndex = Math.Min(Math.Max((int)((float)point.Y / rowFrames[rowFrames.Count - 1].Bounds.Bottom * rowFrames.Count), 0), rowFrames.Count - 1); // closest row index we can safely assume is close by the layout height
                if (point.Y < rowFrames[rowIndex].Bounds.Y)
                {
                    // Points above the first row or below the last row stay clamped to that row,
                    // so a caller not requiring containment still gets a nearest character.
                    while (rowIndex > 0 && point.Y < rowFrames[rowIndex].Bounds.Y)
                        rowIndex--; // we can fall back to searching from here
                }
                else if (point.Y >= rowFrames[rowIndex].Bounds.Bottom)
                {
                    while (rowIndex < rowFrames.Count - 1 && point.Y >= rowFrames[rowIndex].Bounds.Bottom)
                        rowIndex++; // we can fall back to searching from here
                }
            }
            if (mustContainPoint)
            {
                if (!rowFrames[rowIndex].Bounds.Contains((PointD)point))
                    return -1;
            }
            var clusterFrames = GetClusterFrames();
            int firstClusterFrameIndex = GetClusterFrameIndex(rowFrames[rowIndex].CharIndex);
            // The last character of the row is at CharIndex + CharCount - 1, capped at TextLength,
            // which may itself be the end-of-text position.
            int lastClusterFrameIndex = GetClusterFrameIndex(Math.Min(TextLength, rowFrames[rowIndex].CharIndex + rowFrames[rowIndex].CharCount - 1));
            var firstClusterFrame = clusterFrames[firstClusterFrameIndex];
            var lastClusterFrame = clusterFrames[lastClusterFrameIndex];
            // The cluster is estimated proportionally across the row width and then walked to the
            // first cluster whose horizontal center is right of X. A point past a cluster's center
            // therefore resolves to the following cluster.
            int frameIndex = firstClusterFrameIndex + Math.Min(Math.Max((int)((float)point.X / (lastClusterFrame.Bounds.Right - firstClusterFrame.Bounds.Left) * (lastClusterFrameIndex - firstClusterFrameIndex)), 0), lastClusterFrameIndex - firstClusterFrameIndex); // closest index we can safely assume is close by the row width
            while (frameIndex > firstClusterFrameIndex && clusterFrames[frameIndex - 1].Bounds.CenterX > point.X) frameIndex--;
            while (frameIndex < lastClusterFrameIndex && clusterFrames[frameIndex].Bounds.CenterX <= point.X) frameIndex++;
            if (mustContainPoint)
            {
                if (!clusterFrames[frameIndex].Bounds.Contains((PointD)point))
                    return -1;
            }
            return clusterFrames[frameIndex].CharIndex;
        }

        /// <summary>
        /// Gets the same value as <see cref="TextLayout.GetClusterFrames()"/>, but only for the given character range.
        /// </summary>
        /// <param name="charIndex">The zero-based starting character index.</param>
        /// <param name="length">The length of text to get measurements of, or <see cref="int.MaxValue"/> for all available text.</param>
        public IReadOnlyList<TextFrame> GetClusterFrames(int charIndex, int length)
        {
            int lastCharacterIndex = TextLength; // constant for the current state of the text content
            // A length of TextLength + 1 starting at 0 counts as "everything" and returns the full
            // list directly.
            if (charIndex == 0 && length == (lastCharacterIndex + 1))
                return GetClusterFrames();

            if (((long)charIndex + length) <= 0)
                return new TextFrame[0]; // no results for negative index or zero length
            if (charIndex > lastCharacterIndex)
                return new TextFrame[0]; // no results for index after the end of text

            if (charIndex < 0)
            {
                // A negative start index trims the range. For example, index -2 with length 5
                // becomes index 0 with length 3.
                length += charIndex;
                charIndex = 0;
            }
            if (((long)charIndex + length) > (lastCharacterIndex + 1))
            {
                length = (lastCharacterIndex + 1) - charIndex;
                // one more than the number of characters is a valid result to get the bounding
                // box for the entire text when passing it for charIndex = 0, length = length
            }
            if (length == 0)
                return new TextFrame[0]; // no results for zero length

            var allFrames = GetClusterFrames();
            var firstClusterFrameIndex = GetClusterFrameIndex(charIndex);
            int clusterFrameCount = 0;
            // Characters are counted per cluster, so a range ending mid-cluster still includes
            // that whole cluster.
            for (int j = 0, i = firstClusterFrameIndex; j < length && i < allFrames.Count; i++)
            {
                var frame = allFrames[i];
                clusterFrameCount++;
                j += frame.CharCount;
            }
            // The returned list is a view. It re-reads allFrames on each access and is not a copy.
            return Skybound.Responsive.Anonymous.ReadOnlyList<TextFrame>(
                () => clusterFrameCount, index => allFrames[firstClusterFrameIndex + index]);
        }

        /// <summary>
        /// Occurs when the size of the layout changes, this is in response to a change to the <see cref="TextLayout.LayoutSize"/> property or any other situation that changes the render state of the layout.
        /// </summary>
        protected virtual void OnLayoutSizeChanged(Size32 oldLayoutSize) { }
        /// <summary>
        /// Occurs when word wrapping changes, this is in response to a change to the <see cref="WordWrap"/> property or any other situation that changes the render state of the layout.
        /// </summary>
        protected virtual void OnWordWrapChanged(bool oldWordWrap) { }
        /// <summary>
        /// Occurs when the paragraph alignment changes, this is in response to a change to the <see cref="ParagraphAlignment"/> property or any other situation that changes the render state of the layout.
        /// </summary>
        protected virtual void OnParagraphAlignmentChanged(TextAlignment oldParagraphAlignment) { }
        /// <summary>
        /// Occurs when the attribute map changes, this is in response to a change to the <see cref="AttributeMap"/> property or any other situation that changes the render state of the layout.
        /// </summary>
        protected virtual void OnAttributeMapChanged(AttributeMap oldAttributeMap) { }
        /// <summary>
        /// Occurs when the default font attributes changes, this is in response to a change to the <see cref="DefaultFontAttributes"/> property or any other situation that changes the render state of the layout.
        /// </summary>
        protected virtual void OnDefaultFontAttributesChanged(FontAttributes oldDefaultFontAttributes) { }
        /// <summary>
        /// Occurs when the default text effects change, this is in response to a change to the <see cref="DefaultTextEffects"/> property or any other situation that changes the render state of the layout.
        /// </summary>
        protected virtual void OnDefaultTextEffectsChanged(TextEffects oldDefaultTextEffects) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="TextLayout"/> class.
        /// </summary>
        protected TextLayout() { }
        /// <summary>
        /// The finalizer passes false, so overrides must not touch managed objects in that path.
        /// </summary>
        ~TextLayout() { Dispose(false); }
        public void Dispose()
        {
            // Finalization is suppressed before Dispose(true) runs, so the finalizer is skipped
            // even if Dispose(true) throws.
            GC.SuppressFinalize(this);
            Dispose(true);
        }
        protected virtual void Dispose(bool disposing) { }
    }

    public static class TextFrameExtensions
    {
        /// <summary>
        /// Adjacent frames are merged while they share direction and row, and bounds are combined
        /// by union.
        /// </summary>
        public static IEnumerable<TextFrame> MergeRuns(this IEnumerable<TextFrame> frames)
        {
            TextFrame currentFrame = new TextFrame();
            foreach (var frame in frames)
            {
                // A zero CharCount marks the accumulator as empty, so an incoming frame with zero
                // characters is overwritten by the next frame rather than emitted.
                if (currentFrame.CharCount == 0)
                {
                    currentFrame = frame;
                }
                else if (currentFrame.IsRightToLeft != frame.IsRightToLeft || currentFrame.RowIndex != frame.RowIndex)
                {
                    yield return currentFrame;
                    currentFrame = frame;
                }
                else
                {
                    currentFrame.CharCount += frame.CharCount;
                    currentFrame.Bounds = currentFrame.Bounds.UnionCopy(frame.Bounds);
                }
            }
            if (currentFrame.CharCount > 0)
                yield return currentFrame;
        }

        public static RectD UnionRectangle(this IEnumerable<RectD> rectangles, RectD defaultIfEmpty = default(RectD))
        {
            // The sequence is enumerated twice, once here and once for the union. A lazy source
            // therefore runs twice.
            if (!rectangles.Any())
                return defaultIfEmpty;
            return rectangles.Aggregate((a, b) => a.UnionCopy(b));
        }
    }

    /// <summary>
    /// Represents a measurement of where a cluster of characters is.
    /// </summary>
    public struct TextFrame : IEquatable<TextFrame>
    {
        private int _CharIndex;
        private int _CharCount;
        private int _RowIndex;
        private RectD _Bounds;
        private int _Flags;

        /// <summary>
        /// Initializes a new instance of the <see cref="TextFrame"/> struct.
        /// </summary>
        public TextFrame(int charIndex, int charCount, int rowIndex, RectD bounds, bool isRightToLeft, bool isNewline)
        {
            _CharIndex = charIndex;
            _CharCount = charCount;
            _RowIndex = rowIndex;
            _Bounds = bounds;
            // Bit 0x1 is right-to-left and bit 0x2 is newline. Equality and hashing compare this
            // packed value.
            _Flags = (isRightToLeft ? 0x1 : 0x0) | (isNewline ? 0x2 : 0x0);
        }

        /// <summary>
        /// Gets or sets the character index that the fragment starts at.
        /// </summary>
        public int CharIndex { get { return _CharIndex; } set { _CharIndex = value; } }

        /// <summary>
        /// Gets or sets the number of characters the text in this frame represents.
        /// </summary>
        public int CharCount { get { return _CharCount; } set { _CharCount = value; } }
        
        /// <summary>
        /// Gets or sets the zero based index of the row that this fragment exists inside of.
        /// </summary>
        public int RowIndex { get { return _RowIndex; } set { _RowIndex = value; } }

        /// <summary>
        /// Gets or sets the draw bounds of all text in this fragment.
        /// </summary>
        public RectD Bounds { get { return _Bounds; } set { _Bounds = value; } }
        
        /// <summary>
        /// Gets or sets a value indicating whether the fragment is right-to-left or left-to-right.
        /// </summary>
        public bool IsRightToLeft { get { return (_Flags & 0x1) == 0x1; } set { if (value) _Flags |= 0x1; else _Flags &= ~0x1; } }
        
        /// <summary>
        /// Gets or sets a value indicating whether the last character in the fragment is a newline.
        /// </summary>
        public bool IsNewline { get { return (_Flags & 0x2) == 0x2; } set { if (value) _Flags |= 0x2; else _Flags &= ~0x2; } }

        public bool Equals(TextFrame other)
        {
            return this._CharIndex == other._CharIndex && this._CharCount == other._CharCount && this._RowIndex == other._RowIndex && this._Bounds == other._Bounds && this._Flags == other._Flags;
        }
        public override int GetHashCode()
        {
            return ~typeof(TextFrame).GetHashCode() ^ (_CharIndex.GetHashCode() << 1) ^ (_CharCount.GetHashCode() << 2) ^ (_RowIndex.GetHashCode() << 3) ^ (_Bounds.GetHashCode() << 4) ^ (_Flags.GetHashCode() << 5);
        }
        public override bool Equals(object obj)
        {
            return (obj is TextFrame) && Equals((TextFrame)obj);
        }
        public static bool operator ==(TextFrame a, TextFrame b) { return a.Equals(b); }
        public static bool operator !=(TextFrame a, TextFrame b) { return !a.Equals(b); }
    }

    /// <summary>
    /// Represents a measurement of where a line of text is.
    /// </summary>
    public struct TextRowFrame : IEquatable<TextRowFrame>
    {
        private int _CharIndex;
        private int _CharCount;
        private RectD _Bounds;
        private double _Baseline;

        /// <summary>
        /// Initializes a new instance of the <see cref="TextRowFrame"/> struct.
        /// </summary>
        public TextRowFrame(int charIndex, int charCount, RectD bounds, double baseline)
        {
            _CharIndex = charIndex;
            _CharCount = charCount;
            _Bounds = bounds;
            _Baseline = baseline;
        }

        /// <summary>
        /// Gets or sets the character index for where this row starts in the text content.
        /// </summary>
        public int CharIndex
        {
            get { return _CharIndex; }
            set { _CharIndex = value; }
        }
        
        /// <summary>
        /// Gets or sets the number of characters in the row.
        /// </summary>
        public int CharCount
        {
            get { return _CharCount; }
            set { _CharCount = value; }
        }

        /// <summary>
        /// Gets or sets the bounds of the row, relative to the text layout.
        /// </summary>
        public RectD Bounds
        {
            get { return _Bounds; }
            set { _Bounds = value; }
        }

        /// <summary>
        /// Gets or sets the baseline of the row.
        /// </summary>
        public double Baseline
        {
            get { return _Baseline; }
            set { _Baseline = value; }
        }

        public bool Equals(TextRowFrame other)
        {
            return this._CharIndex == other._CharIndex && this._CharCount == other._CharCount && this._Bounds == other._Bounds && this._Baseline == other._Baseline;
        }
        public override int GetHashCode()
        {
            return ~typeof(TextRowFrame).GetHashCode() ^ (_CharIndex.GetHashCode() << 1) ^ (_CharCount.GetHashCode() << 2) ^ (_Bounds.GetHashCode() << 3) ^ (_Baseline.GetHashCode() << 4);
        }
        public override bool Equals(object obj)
        {
            return (obj is TextRowFrame) && Equals((TextRowFrame)obj);
        }
        public static bool operator ==(TextRowFrame a, TextRowFrame b) { return a.Equals(b); }
        public static bool operator !=(TextRowFrame a, TextRowFrame b) { return !a.Equals(b); }
    }
}
