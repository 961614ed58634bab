using System;
using System.Runtime.InteropServices;

namespace Skybound.Cairo
{
	/// <summary>
	/// An affine transformation, laid out as cairo's cairo_matrix_t so that it is passed to cairo
	/// directly. A point (x, y) becomes (Xx * x + Xy * y + X0, Yx * x + Yy * y + Y0).
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public sealed class Matrix
	{
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_matrix_init_identity(Matrix matrix);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_matrix_translate(Matrix matrix, double tx, double ty);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_matrix_scale(Matrix matrix, double sx, double sy);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_matrix_rotate(Matrix matrix, double radians);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_matrix_transform_point(Matrix matrix, ref double x, ref double y);

		/// <summary>
		/// Initializes a new identity matrix.
		/// </summary>
		public Matrix()
		{
			cairo_matrix_init_identity(this);
		}

		public double Xx { get; set; }

		public double Yx { get; set; }

		public double Xy { get; set; }

		public double Yy { get; set; }

		public double X0 { get; set; }

		public double Y0 { get; set; }

		/// <summary>
		/// Applies a translation before the current transformation, and returns this matrix.
		/// </summary>
		public Matrix Translate(double tx, double ty)
		{
			cairo_matrix_translate(this, tx, ty);
			return this;
		}

		/// <summary>
		/// Applies a scale before the current transformation, and returns this matrix.
		/// </summary>
		public Matrix Scale(double sx, double sy)
		{
			cairo_matrix_scale(this, sx, sy);
			return this;
		}

		/// <summary>
		/// Applies a rotation by <paramref name="radians"/> before the current transformation, and
		/// returns this matrix.
		/// </summary>
		public Matrix Rotate(double radians)
		{
			cairo_matrix_rotate(this, radians);
			return this;
		}

		/// <summary>
		/// Returns <paramref name="point"/> transformed by this matrix.
		/// </summary>
		public PointD TransformPoint(PointD point)
		{
			double x = point.X, y = point.Y;
			cairo_matrix_transform_point(this, ref x, ref y);
			return new PointD(x, y);
		}
	}
}
