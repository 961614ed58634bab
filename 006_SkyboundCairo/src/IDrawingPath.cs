using System.Linq;

namespace Skybound.Cairo
{
	/// <summary>
	/// Provides the implementation for a path that a <see cref="DrawingContext"/> can draw.
	/// </summary>
	public interface IDrawingPath
	{
		/// <summary>
		/// Begins a new subpath at the specified coordinates.
		/// </summary>
		void MoveTo(double x, double y);
		
		/// <summary>
		/// Begins a new subpath at the specified point.
		/// </summary>
		void MoveTo(PointD location);

		/// <summary>
		/// Adds a line to the subpath from the current point.
		/// </summary>
		void AddLineTo(double x, double y);
		
		/// <summary>
		/// Adds a line to the subpath from the current point.
		/// </summary>
		void AddLineTo(PointD endpoint);
		
		/// <summary>
		/// Adds a cubic Bézier curve to the subpath from the current point.
		/// </summary>
		void AddCurveTo(double control1X, double control1Y, double control2X, double control2Y, double endpointX, double endpointY);
		
		/// <summary>
		/// Adds a cubic Bézier curve to the subpath from the current point.
		/// </summary>
		void AddCurveTo(PointD control1, PointD control2, PointD endpoint);
		
		/// <summary>
		/// Adds a line to the subpath from the current point and closes the subpath.
		/// </summary>
		void ClosePath();
		
		/// <summary>
		/// Applies a translation to the path transformation matrix.
		/// </summary>
		void Translate(double tx, double ty);
		
		/// <summary>
		/// Applies a scale to the path transformation matrix.
		/// </summary>
		void Scale(double sx, double sy);
		
		/// <summary>
		/// Applies a rotation to the path transformation matrix.
		/// </summary>
		/// <param name="angle">The angle to rotate, in degrees.</param>
		void Rotate(double angle);
		
		/// <summary>
		/// Applies a transformation matrix to the path transformation matrix of the <see cref="IDrawingPath"/>.
		/// </summary>
		void Transform(Matrix matrix);
	}
}
