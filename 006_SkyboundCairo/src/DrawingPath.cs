using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Globalization;

namespace Skybound.Cairo
{
    /// <summary>
    /// Represents a purely vector path comprised of lines and curves.
    /// </summary>
    /// <remarks>
    /// This type collects vector geometry data into an enumerable collection of DrawingPathData structures.
    /// </remarks>
    public class DrawingPath : IDrawingPath
    {
        #region P/Invoke

        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void cairo_path_destroy
            (
            IntPtr cairo_path_t
            );

        #endregion

        #region Fields

        private List<DrawingPathData> PathData = new List<DrawingPathData>();

        #endregion

        #region Properties

        public int Length
        {
            get
            {
                return this.PathData.Count;
            }
        }

        public DrawingPathData this[int index]
        {
            get
            {
                return this.PathData[index];
            }
            set
            {
                this.PathData[index] = value;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the DrawingPath class with no associated data.
        /// </summary>
        public DrawingPath()
        {
        }

        /// <summary>
        /// Initializes a new instance of the DrawingPath class with the specified path data.
        /// </summary>
        public DrawingPath(IEnumerable<DrawingPathData> pathData)
        {
            if (pathData != null)
                PathData.AddRange(pathData);
        }

        #endregion

        #region SVG Processing

        /// <summary>
        /// Parses the specified string containing SVG path data.
        /// </summary>
        /// <param name="svg">The SVG path string to parse.</param>
        /// <returns>A new instance of the DrawingPath class created from the specified SVG data.</returns>
        /// <remarks>
        /// A subset of SVG path commands is currently parsed.
        /// </remarks>
        public static DrawingPath FromSvgString(string svg)
        {
            DrawingPath result = new DrawingPath();

            // A null token list means the text had characters the tokenizer could not consume, so
            // the whole parse fails rather than returning a partial path.
            List<SvgPathToken> tokens = Tokenize(svg);
            if (tokens == null)
                return null;

            // Leading bare numbers are read as if preceded by 'M', so "10 20" starts a sub-path at
            // (10, 20).
            char lastCommand = 'M';
            for (int i = 0; i < tokens.Count; i++)
            {
                char command = tokens[i].Command;
                // A letter token updates the remembered command (a move is remembered as the
                // matching line); a number token repeats it with implicit arguments.
                if (command != '\0')
                    lastCommand = command == 'M' ? 'L' : command == 'm' ? 'l' : command;
                else
                {
                    command = lastCommand;
                    // Only move, line and curve commands may repeat implicitly; a bare number
                    // after 'Z' or any other letter fails the parse.
                    if (command != 'M' && command != 'm' && command != 'L' && command != 'l' && command != 'C' && command != 'c')
                        return null;
                    // Stepping back one makes the number token the first argument, since each case
                    // reads its arguments starting at i + 1.
                    i--;
                }

                // Letters other than M, m, L, l, C, c, Z and z are skipped with no effect.
                switch (command)
                {
                case 'M':
                case 'm':
                case 'L':
                case 'l':
                    double[] pointXY;
                    // TryReadValues reads the Value field without checking IsValue, so a command
                    // letter in an argument slot is read as 0.
                    if (!TryReadValues(tokens, i + 1, 2, out pointXY))
                        return null;
                    if (command == 'M')
                        result.MoveTo(pointXY[0], pointXY[1]);
                    else if (command == 'm')
                        result.MoveToRel(pointXY[0], pointXY[1]);
                    else if (command == 'L')
                        result.AddLineTo(pointXY[0], pointXY[1]);
                    else
                        result.AddLineToRel(pointXY[0], pointXY[1]);
                    // Skips the two consumed arguments; the loop increment then moves past them to
                    // the next token.
                    i += 2;
                    break;

                case 'C':
                case 'c':
                    double[] pointXYZ;
                    // A curve needs six numbers: first control point, second control point, then
                    // endpoint, each as an x/y pair.
                    if (!TryReadValues(tokens, i + 1, 6, out pointXYZ))
                        return null;
                    if (command == 'C')                         
                        result.AddCurveTo(pointXYZ[0], pointXYZ[1], pointXYZ[2], pointXYZ[3], pointXYZ[4], pointXYZ[5]);
                    else
                        result.AddCurveToRel(pointXYZ[0], pointXYZ[1], pointXYZ[2], pointXYZ[3], pointXYZ[4], pointXYZ[5]);
                    i += 6;
                    break;

                case 'Z':
                case 'z':
                    result.ClosePath();
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// A token holds either a command letter or a number, never both; the NUL character marks
        /// the number form.
        /// </summary>
        private struct SvgPathToken
        {
            public readonly char Command;
            public readonly double Value;

            public SvgPathToken(char command)
            {
                Command = command;
                Value = 0;
            }
            public SvgPathToken(double value)
            {
                Command = '\0';
                Value = value;
            }

            public bool IsValue
            {
                get
                {
                    return Command == '\0';
                }
            }
            public bool IsCommand
            {
                get
                {
                    return Command != '\0';
                }
            }
        }

        private static bool TryReadValues(List<SvgPathToken> tokens, int pos, int count, out double[] values)
        {
            values = null;

            if (count <= 0)
                return false;
            // Written as pos > Count - count so the bound check holds even when pos is at the end
            // of the list; for 5 tokens, pos 4 and count 2 fails.
            if (pos > tokens.Count - count)
                return false;

            values = new double[count];
            for (int i = 0; i < count; i++)
                values[i] = tokens[pos++].Value;
            return true;
        }

        private static List<SvgPathToken> Tokenize(string svg)
        {
            List<SvgPathToken> tokens = new List<SvgPathToken>();

            SvgPathToken token;
            int pos = 0;
            // Reading stops at the first character that is neither separator, letter nor number,
            // or at a number that fails to parse.
            while (TryReadToken(svg, ref pos, out token))
                tokens.Add(token);

            // Make sure we consumed the entire string.
            if (pos < svg.Length)
                return null;

            return tokens;
        }

        /// <summary>
        /// Returns false at end of input as well as on bad input; Tokenize tells them apart by
        /// checking whether pos reached the end.
        /// </summary>
        private static bool TryReadToken(string svg, ref int pos, out SvgPathToken token)
        {
            token = new SvgPathToken();

            while (pos < svg.Length)
            {
                if (IsAsciiWhiteSpace(svg, pos) || svg[pos] == ',')
                {
                    // Discard commas and white space.
                    pos++;
                }
                else if (IsAsciiLetter(svg, pos))
                {
                    // Read command letter.
                    token = new SvgPathToken(svg[pos++]);
                    return true;
                }
                else if (svg[pos] == '-' || IsAsciiDigit(svg, pos) || svg[pos] == '.')
                {
                    // Read floating-point value.
                    int start = pos;
                    // Minus signs and dots are gathered greedily, so "1-2" or "1.5.5" form one run
                    // that fails to parse and ends the tokenizing.
                    while (pos < svg.Length && ((svg[pos] == '-') || (svg[pos] == '.') || IsAsciiDigit(svg, pos) || (pos > start && (svg[pos] == 'e' || svg[pos] == 'E' || svg[pos] == '+'))))
                        pos++;

                    double value;
                    // The invariant culture keeps '.' as the decimal separator whatever the thread
                    // culture is.
                    if (!Double.TryParse(svg.Substring(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                        return false;

                    token = new SvgPathToken(value);
                    return true;
                }
                else
                    break;
            }

            return false;
        }

        private static bool IsAsciiWhiteSpace(string str, int index)
        {
            switch (str[index])
            {
            // Horizontal tab
            case '\t':
            // Line feed
            case '\n':
            // Form feed
            case '\f':
            // Carriage return
            case '\r':
            // Space
            case ' ':
                return true;
            }

            return false;
        }

        private static bool IsAsciiLetter(string str, int index)
        {
            int c = str[index];
            return (c >= 65 && c <= 90) || (c >= 97 && c <= 122);
        }

        private static bool IsAsciiDigit(string str, int index)
        {
            int c = str[index];
            return (c >= 48 && c <= 57);
        }

        /// <summary>
        /// Writes absolute commands only and places the first number right after the letter, as in
        /// "M10 20L30 40Z"; FromSvgString reads this form back.
        /// </summary>
        public string ToSvgString()
        {
            var sb = new StringBuilder();
            var ic = CultureInfo.InvariantCulture;

            // Points beyond the third are not written, and element types other than the four shown
            // get no command letter.
            foreach (var data in this.PathData)
            {
                if (data.DataType == DrawingPathDataType.MoveTo)
                    sb.Append("M");
                else if (data.DataType == DrawingPathDataType.CurveTo)
                    sb.Append("C");
                else if (data.DataType == DrawingPathDataType.LineTo)
                    sb.Append("L");
                else if (data.DataType == DrawingPathDataType.ClosePath)
                    sb.Append("Z");

                if (data.PointCount >= 1)
                    sb.Append(data.Point1.X.ToString(ic)).Append(" ").Append(data.Point1.Y.ToString(ic));
                if (data.PointCount >= 2)
                    sb.Append(" ").Append(data.Point2.X.ToString(ic)).Append(" ").Append(data.Point2.Y.ToString(ic));
                if (data.PointCount >= 3)
                    sb.Append(" ").Append(data.Point3.X.ToString(ic)).Append(" ").Append(data.Point3.Y.ToString(ic));
            }

            return sb.ToString();
        }

        #endregion

        /// <summary>
        /// Explicit layout mirrors one record of the native path data array; the header and each
        /// point share one 16-byte slot.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        private struct cairo_path_data_t
        {
            [FieldOffset(0)]
            public DrawingPathDataType type;
            [FieldOffset(4)]
            public Int32 length;
            /// <summary>
            /// Points begins one 16-byte slot after the header, the position of the first point
            /// record after the header record.
            /// </summary>
            [FieldOffset(4 + 12)]
            public PointD points;
        }

        private struct cairo_path_t
        {
            public CairoStatus status;
            public unsafe cairo_path_data_t* data;
            public int num_data;
        }

        #region Path Manipulation

        /// <summary>
        /// Creates a new DrawingPath structuring with the same data as this instance.
        /// </summary>
        /// <returns>A new DrawingPath instance.</returns>
        public DrawingPath Clone()
        {
            // The elements are value types, so the clone's list is separate, but user points past
            // the third still share their arrays.
            return new DrawingPath(this.PathData);
        }

        /// <summary>
        /// Starts a new sub-path at the specified point on this path's current point.
        /// </summary>
        /// <param name="x">The X coordinate of the new current point.</param>
        /// <param name="y">The Y coordinat eof the new current point.</param>
        public void MoveTo(double x, double y)
        {
            this.PathData.Add(DrawingPathData.MoveTo(x, y));
        }

        /// <summary>
        /// Starts a new sub-path at the specified point from this path's current point.
        /// </summary>
        /// <param name="x">The X coordinate of the new current point.</param>
        /// <param name="y">The Y coordinat eof the new current point.</param>
        public void MoveToRel(double x, double y)
        {
            var origin = GetRelativeOrigin();
            this.PathData.Add(DrawingPathData.MoveTo(x + origin.X, y + origin.Y));
        }

        /// <summary>
        /// Starts a new sub-path at the specified point.
        /// </summary>
        /// <param name="location">The point at which to start.</param>
        public void MoveTo(PointD location)
        {
            this.PathData.Add(DrawingPathData.MoveTo(location.X, location.Y));
        }

        /// <summary>
        /// The origin for relative commands is the last point of the final element, the start of
        /// the closed sub-path when it ends with ClosePath, or (0, 0) when the path is empty.
        /// </summary>
        private PointD GetRelativeOrigin()
        {
            PointD origin = PointD.Empty;
            if (this.PathData.Count > 0)
            {
                // After ClosePath the origin is the start of the sub-path that was closed.
                DrawingPathData prev = this.PathData[this.PathData.Count - 1];
                if (prev.DataType == DrawingPathDataType.ClosePath)
                {
                    for (int j = this.PathData.Count - 2; j >= 0; j--)
                        if (this.PathData[j].DataType == DrawingPathDataType.MoveTo)
                            return this.PathData[j].Point1;
                }
                if (prev.PointCount == 3)
                    origin = prev.Point3;
                else if (prev.PointCount == 2)
                    origin = prev.Point2;
                else if (prev.PointCount == 1)
                    origin = prev.Point1;
            }

            return origin;
        }

        /// <summary>
        /// Starts a new sub-path at the specified point from this path's current point.
        /// </summary>
        /// <param name="location">The point from which to move the current point.</param>
        public void MoveToRel(PointD location)
        {
            this.MoveTo(GetRelativeOrigin() + location);
        }

        /// <summary>
        /// Attempts to draw a line from the current point to the specified point.
        /// </summary>
        /// <param name="x">The X coordinate of this line's endpoint.</param>
        /// <param name="y">The Y coordiate of this line's endpoint.</param>
        public void AddLineTo(Double x, Double y)
        {
            this.PathData.Add(DrawingPathData.LineTo(x, y));
        }

        /// <summary>
        /// Attempts to draw a line from the current point to the specified point.
        /// </summary>
        /// <param name="x">The X coordinate of this line's endpoint.</param>
        /// <param name="y">The Y coordiate of this line's endpoint.</param>
        public void AddLineToRel(Double x, Double y)
        {
            var origin = GetRelativeOrigin();
            this.PathData.Add(DrawingPathData.LineTo(x + origin.X, y + origin.Y));
        }

        /// <summary>
        /// Attempts to draw a line from the current point to the specified point.
        /// </summary>
        /// <param name="endpoint">The line's endpoint.</param>
        public void AddLineTo(PointD endpoint)
        {
            this.PathData.Add(DrawingPathData.LineTo(endpoint.X, endpoint.Y));
        }

        /// <summary>
        /// Attempts to draw a line from the current point to the specified point.
        /// </summary>
        /// <param name="endpoint">The line's endpoint.</param>
        public void AddLineToRel(PointD endpoint)
        {
            endpoint += GetRelativeOrigin();
            this.PathData.Add(DrawingPathData.LineTo(endpoint.X, endpoint.Y));
        }

        /// <summary>
        /// Draws a cubic Bézier curve from the current point to the specified enpoint,
        /// using the specified points as tangent reference points.
        /// </summary>
        /// <param name="control1X">The X coordinate of the first tangent reference point.</param>
        /// <param name="control1Y">The Y coordinate of the first tangent reference point.</param>
        /// <param name="control2X">The X coordinate of the second tangent reference point.</param>
        /// <param name="control2Y">The Y coordinate of the second tangent reference point.</param>
        /// <param name="endpointX">The X coordinate of this curve's endpoint.</param>
        /// <param name="endpointY">The Y coordinate of this curve's endpoint.</param>
        public void AddCurveTo(Double control1X, Double control1Y, Double control2X, Double control2Y, Double endpointX, Double endpointY)
        {
            this.PathData.Add(DrawingPathData.CurveTo(control1X, control1Y, control2X, control2Y, endpointX, endpointY));
        }

        /// <summary>
        /// Draws a cubic Bézier curve from the current point to the specified enpoint,
        /// using the specified points as tangent reference points.
        /// </summary>
        /// <param name="control1X">The X coordinate of the first tangent reference point.</param>
        /// <param name="control1Y">The Y coordinate of the first tangent reference point.</param>
        /// <param name="control2X">The X coordinate of the second tangent reference point.</param>
        /// <param name="control2Y">The Y coordinate of the second tangent reference point.</param>
        /// <param name="endpointX">The X coordinate of this curve's endpoint.</param>
        /// <param name="endpointY">The Y coordinate of this curve's endpoint.</param>
        public void AddCurveToRel(Double control1X, Double control1Y, Double control2X, Double control2Y, Double endpointX, Double endpointY)
        {
            PointD origin = GetRelativeOrigin();
            this.PathData.Add(DrawingPathData.CurveTo(
                control1X + origin.X,
                control1Y + origin.Y,
                control2X + origin.X,
                control2Y + origin.Y, 
                endpointX + origin.X,
                endpointY + origin.Y));
        }

        /// <summary>
        /// Draws a cubic Bézier curve from the current point to the specified enpoint,
        /// using the specified points as tangent reference points.
        /// </summary>
        /// <param name="control1">The first tangent reference point.</param>
        /// <param name="control2">The second tangent reference point.</param>
        /// <param name="endpoint">The curve's endpoint.</param>
        public void AddCurveTo(PointD control1, PointD control2, PointD endpoint)
        {
            this.PathData.Add(DrawingPathData.CurveTo(control1.X, control1.Y, control2.X, control2.Y, endpoint.X, endpoint.Y));
        }

        /// <summary>
        /// Draws a cubic Bézier curve from the current point to the specified enpoint,
        /// using the specified points as tangent reference points.
        /// </summary>
        /// <param name="control1">The first tangent reference point.</param>
        /// <param name="control2">The second tangent reference point.</param>
        /// <param name="endpoint">The curve's endpoint.</param>
        public void AddCurveToRel(PointD control1, PointD control2, PointD endpoint)
        {
            var origin = GetRelativeOrigin();
            control1 += origin; 
            control2 += origin;
            endpoint += origin;
            this.PathData.Add(DrawingPathData.CurveTo(control1.X, control1.Y, control2.X, control2.Y, endpoint.X, endpoint.Y));
        }

        /// <summary>
        /// Appends the specified path data to this path.
        /// </summary>
        public void AppendPath(DrawingPath path)
        {
            // A null path throws; appending a path to itself works because AddRange snapshots the
            // collection before adding.
            this.PathData.AddRange(path.PathData);
        }

        /// <summary>
        /// Adds a line segment that connects the iterating sub-path's current point to its starting point.
        /// </summary>
        public void ClosePath()
        {
            this.PathData.Add(DrawingPathData.ClosePath());
        }

        /// <summary>
        /// Returns a copy of the path's data elements.
        /// </summary>
        public DrawingPathData[] GetData()
        {
            return this.PathData.ToArray();
        }

        void IDrawingPath.Rotate(double radians)
        {
            this.Rotate(radians);
        }

        void IDrawingPath.Translate(double tx, double ty)
        {
            this.Translate(tx, ty);
        }

        void IDrawingPath.Scale(double sx, double sy)
        {
            this.Scale(sx, sy);
        }

        void IDrawingPath.Transform(Matrix matrix)
        {
            this.Transform(matrix);
        }

        /// <summary>
        /// Translates all coordinates in the path by the specified offsets.
        /// </summary>
        /// <param name="tx">The X translate value.</param>
        /// <param name="ty">The Y translate value.</param>
        public DrawingPath Translate(double tx, double ty)
        {
            this.Transform(new Matrix().Translate(tx, ty));
            return this;
        }

        /// <summary>
        /// Scales all coordinates in the path by the specified factors.
        /// </summary>
        /// <param name="sx">The X scale factor.</param>
        /// <param name="sy">The Y scale factor.</param>
        public DrawingPath Scale(double sx, double sy)
        {
            this.Transform(new Matrix().Scale(sx, sy));
            return this;
        }

        /// <summary>
        /// Rotates all coordinates in the path by the specified angle.
        /// </summary>
        /// <param name="radians">The rotation angle, in radians. Positive radians rotate in the direction from the X axis toward the Y axis.</param>
        public DrawingPath Rotate(double radians)
        {
            this.Transform(new Matrix().Rotate(radians));
            return this;
        }

        /// <summary>
        /// Transforms all coordinates in the path by the specified transformation matrix.
        /// </summary>
        public DrawingPath Transform(Matrix matrix)
        {
            // Elements are structs, so each one is changed on a copy and written back to the list.
            for(int i = 0; i < PathData.Count; i++)
            {
                var data = PathData[i];

                // Elements with more than three points are rebuilt, because the extra points live
                // in an array only reachable through CopyPoints.
                if (data.PointCount > 3)
                {
                    var points = data.CopyPoints();
                    for (int j = 0; j < points.Length; j++)
                        points[j] = matrix.TransformPoint(points[j]);
                    data = new DrawingPathData(data.DataType, points);
                }
                else if (data.PointCount > 0)
                {
                    data.Point1 = matrix.TransformPoint(data.Point1);
                    if (data.PointCount > 1)
                    {
                        data.Point2 = matrix.TransformPoint(data.Point2);
                        if (data.PointCount > 2)
                            data.Point3 = matrix.TransformPoint(data.Point3);
                    }
                }

                PathData[i] = data;
            }

            return this;
        }

        /// <summary>
        /// Reverses the direction of this path.
        /// </summary>
        /// <returns>This instance.</returns>
        public DrawingPath Reverse()
        {
            // Built in a new list and swapped in at the end, so the loop reads the original order
            // throughout.
            List<DrawingPathData> reversed = new List<DrawingPathData>();
            PointD start = PointD.Empty;

            for (int i = 0; i < this.Length; i++)
            {
                var prev = this.PathData[i];
                // The next element supplies the command type and the current one supplies the
                // point it ends at; the last element pairs with the first, making the first
                // element's reversed form the leading entry.
                var current = this.PathData[i == this.Length - 1 ? 0 : i + 1];
                PointD last;

                // ClosePath has no point, so its end is the start of the sub-path it closes.
                if (prev.DataType == DrawingPathDataType.ClosePath)
                    last = start;
                else if (prev.PointCount == 1)
                    last = prev.Point1;
                else if (prev.PointCount == 2)
                    last = prev.Point2;
                else
                    last = prev.Point3;

                // The start of the sub-path is recorded after computing last, so a later ClosePath
                // sees the point of the most recent MoveTo.
                if (prev.DataType == DrawingPathDataType.MoveTo)
                    start = last;

                switch (current.DataType)
                {
                case DrawingPathDataType.CurveTo:
                    // The control points are swapped and the curve ends where the previous element
                    // ended, tracing the same curve backwards.
                    reversed.Insert(0, DrawingPathData.CurveTo(current.Point2.X, current.Point2.Y, current.Point1.X, current.Point1.Y, last.X, last.Y));
                    break;
                case DrawingPathDataType.ClosePath:
                // A close turns into an explicit line, so the reversed path has no ClosePath
                // elements.
                case DrawingPathDataType.LineTo:
                    reversed.Insert(0, DrawingPathData.LineTo(last.X, last.Y));
                    break;
                case DrawingPathDataType.MoveTo:
                    reversed.Insert(0, DrawingPathData.MoveTo(last.X, last.Y));
                    break;
                }
            }

            PathData = reversed;

            return this;
        }

        /// <summary>
        /// Gets an enumerator that returns the path data of the current instance.
        /// </summary>
        /// <returns>An enumerator over the path data.</returns>
        public IEnumerator<DrawingPathData> GetEnumerator()
        {
            return PathData.GetEnumerator();
        }

        #endregion
    }
}
