using System;
using System.Text;

namespace Skybound.Cairo
{
    /// <summary>
    /// Provides data for each element of a DrawingPath object.
    /// </summary>
    /// <seealso cref="DrawingPath" /> 
    /// <seealso cref="DrawingPathDataType" />
    public struct DrawingPathData
    {
        /// <summary>
        /// Creates a path command and associated data to begin a new sub-path at the specified location.
        /// </summary>
        /// <param name="x">The X coordinate of the new sub-path's current point.</param>
        /// <param name="y">The Y coordinate of the new sub-path's current point.</param>
        /// <returns>A new instance of the DrawingPathData structure that contains a move to command and the specified point.</returns>
        public static DrawingPathData MoveTo(double x, double y)
        {
            // Point counts set here match what Transform, Reverse and the SVG writer expect: one
            // for move and line, three for curve.
            DrawingPathData data = new DrawingPathData();
            data._DataType = DrawingPathDataType.MoveTo;
            data._PointCount = 1;
            data.Point1 = new PointD(x, y);
            return data;
        }

        /// <summary>
        /// Creates a path command and associated data to draw a line to the specified endpoint.
        /// </summary>
        /// <param name="endpointX">The X coordinate of the endpoint.</param>
        /// <param name="endpointY">The Y coordinate of the endpoint.</param>
        /// <returns>A new instance of the DrawingPathData structure that contains a line to command and the specified point.</returns>
        public static DrawingPathData LineTo(double endpointX, double endpointY)
        {
            DrawingPathData data = new DrawingPathData();
            data._DataType = DrawingPathDataType.LineTo;
            data._PointCount = 1;
            data.Point1 = new PointD(endpointX, endpointY);
            return data;
        }

        /// <summary>
        /// Creates a path command and associated data to draw a cubic Bézier curve from the current point to the specified endpoint
        /// in a record of the specified length, using the array of points as tangent reference points.
        /// </summary>
        /// <param name="control1X">The X coordinate of the first tangent reference point.</param>
        /// <param name="control1Y">The Y coordinate of the first tangent reference point.</param>
        /// <param name="control2X">The X coordinate of the second tangent reference point.</param>
        /// <param name="control2Y">The Y coordinate of the second tangent reference point.</param>
        /// <param name="endpointX">The X coordinate of the curve's endpoint.</param>
        /// <param name="endpointY">The Y coordinate of the curve's endpoint.</param>
        /// <returns>A new instance of the DrawingPathData structure that contains a Bézier curve command and the specified points.</returns>
        public static DrawingPathData CurveTo(double control1X, double control1Y, double control2X, double control2Y, double endpointX, double endpointY)
        {
            DrawingPathData data = new DrawingPathData();
            data._DataType = DrawingPathDataType.CurveTo;
            data._PointCount = 3;
            data.Point1 = new PointD(control1X, control1Y);
            data.Point2 = new PointD(control2X, control2Y);
            data.Point3 = new PointD(endpointX, endpointY);
            return data;
        }

        /// <summary>
        /// Creates a path command and associated data to add a line segment that connects the current point to the starting point of the current sub-path.
        /// </summary>
        /// <returns>A new instance of the DrawingPathData structure that contains a close path command.</returns>
        public static DrawingPathData ClosePath()
        {
            DrawingPathData data = new DrawingPathData();
            data._DataType = DrawingPathDataType.ClosePath;
            data._PointCount = 0;
            return data;
        }

        // The type of data stored in this instance.
        private DrawingPathDataType _DataType;
        // The number of points in this element. This value is always equal to or greater than System.Array.Length(Points).
        private int _PointCount;
        /// <summary>
        /// Holds the points beyond the third; null whenever the element has three or fewer points.
        /// </summary>
        private PointD[] UserPoints;
        /// <summary>
        /// When DataType is MoveTo, LineTo, and CurveTo, specifies the first coordinate.
        /// </summary>
        public PointD Point1;
        /// <summary>
        /// When DataType is CurveTo, specifies the second coordinate.
        /// </summary>
        public PointD Point2;
        /// <summary>
        /// When DataType is CurveTo, specifies the third coordinate.
        /// </summary>
        public PointD Point3;

        /// <summary>
        /// Initializes a new instance of the DrawingPathData structure with the specified path and point counts.
        /// </summary>
        /// <param name="dataType">A DrawingPathDataType value indicating the initial DataType property value.</param>
        /// <param name="count">The number of points in the new instance.</param>
        /// <remarks>
        /// When the specified number of points is one or two, the remaining points are still
        /// accessible through Point1, Point2, and Point3 but are set to Empty.
        /// </remarks>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// <paramref name="count"/> is less than zero.
        /// </exception>
        public DrawingPathData(DrawingPathDataType dataType, int count)
            : this()
        {
            // Counts above three allocate storage for the extra points; Point1 to Point3 stay at
            // their default values.
            if (count < 0)
                throw new ArgumentOutOfRangeException("count");

            this._DataType = dataType;
            this._PointCount = count;
            if (count > 3)
                UserPoints = new PointD[count - 3];
        }

        /// <summary>
        /// Initializes a new instance of the DrawingPathData structure with the specified path and point arrat.
        /// </summary>
        /// <param name="dataType">A DrawingPathDataType value indicating the initial DataType property value.</param>
        /// <param name="points">An array of points into which to copy this instance.</param>
        public DrawingPathData(DrawingPathDataType dataType, PointD[] points)
            : this()
        {
            if (points == null)
                throw new ArgumentNullException("points");

            this._DataType = dataType;
            // The count is first set from the array and adjusted below to fit the data type.
            this._PointCount = points.Length;

            if (this._PointCount > 0)
            {
                this.Point1 = points[0];
                if (this._PointCount > 1)
                {
                    this.Point2 = points[1];
                    if (this._PointCount > 2)
                    {
                        this.Point3 = points[2];
                        if (this._PointCount > 3)
                        {
                            UserPoints = new PointD[points.Length - 3];
                            Array.Copy(points, 3, UserPoints, 0, UserPoints.Length);
                        }
                    }
                }
            }

            // Move and line keep at least one point and curves at least three, so an empty array
            // gives a curve three default points.
            switch(dataType)
            {
                case DrawingPathDataType.MoveTo:
                case DrawingPathDataType.LineTo:
                    this._PointCount = Math.Max(1, points.Length);
                    break;
                // ClosePath keeps the array length, so points passed with it are counted and
                // copied.
                case DrawingPathDataType.ClosePath:
                    break;
                case DrawingPathDataType.CurveTo:
                    this._PointCount = Math.Max(3, points.Length);
                    break;
                default:
                    this._PointCount = points.Length;
                    break;
            }
        }

        /// <summary>
        /// Gets the type of data for this instance.
        /// </summary>
        public DrawingPathDataType DataType
        {
            get
            {
                return _DataType;
            }
            internal set
            {
                _DataType = value;
            }
        }

        /// <summary>
        /// Gets the number of points in this element. This value is always equal to or greater than System.Array.Length(Points).
        /// </summary>
        public int PointCount
        {
            get
            {
                return _PointCount;
            }
        }

        /// <summary>
        /// Returns a copy of points in this instance.
        /// </summary>
        /// <returns>A new array that contains the points in this instance.</returns>
        public PointD[] CopyPoints()
        {
            // The result length follows PointCount, which can exceed the number of points supplied
            // when the type forced a minimum.
            var result = new PointD[_PointCount];
            if (_PointCount > 0)
            {
                result[0] = Point1;
                if (_PointCount > 1)
                {
                    result[1] = Point2;
                    if (_PointCount > 2)
                    {
                        result[2] = Point3;
                        if (_PointCount > 3)
                            Array.Copy(UserPoints, 0, result, 3, UserPoints.Length);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The caller must supply a buffer with room for PointCount points; nothing here checks its
        /// size.
        /// </summary>
        internal unsafe void CopyPointsUnsafe(PointD *ptr)
        {
            if (PointCount > 0)
            {
                *ptr = Point1;
                if (PointCount > 1)
                {
                    ptr[1] = Point2;
                    if (PointCount > 2)
                    {
                        ptr[2] = Point3;
                        if (PointCount > 3)
                        {
                            for (int i = 0; i < UserPoints.Length; i++)
                                ptr[3 + i] = UserPoints[i];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a string representation of the current instance.
        /// </summary>
        /// <returns>A string containing the values of the current instance.</returns>
        public override string ToString()
        {
            // Shows at most three points, even for elements with more.
            var sb = new StringBuilder(this.DataType.ToString()).Append(": ");
            if (PointCount >= 1)
                sb.Append(Point1);
            if (PointCount >= 2)
                sb.Append(", ").Append(Point2);
            if (PointCount >= 3)
                sb.Append(", ").Append(Point3);
            return sb.ToString();
        }
    }
}
