using System.Linq;

namespace Skybound.Cairo
{
	/// <summary>
	/// Defines possible return values of Cairo functions.
	/// </summary>
	public enum CairoStatus
	{
		/// <summary>
		/// No error has occurred.
		/// </summary>
		Success = 0,

		/// <summary>
		/// Out of memory.
		/// </summary>
		NoMemory,

		/// <summary>
		/// <see cref="DrawingContext.Restore"/> called without matching <see cref="DrawingContext.Save"/>.
		/// </summary>
		InvalidRestore,

		/// <summary>
		/// <see cref="DrawingContext.PopGroup"/> called without matching <see cref="DrawingContext.PushGroup(BlendMode)"/>.
		/// </summary>
		InvalidPopGroup,

		/// <summary>
		/// No current point defined.
		/// </summary>
		NoCurrentPoint,

		/// <summary>
		/// Invalid matrix (not invertible).
		/// </summary>
		InvalidMatrix,

		/// <summary>
		/// An invalid status value was given to a Cairo function.
		/// </summary>
		InvalidStatus,
		
		/// <summary>
		/// A null pointer was given to a Cairo function.
		/// </summary>
		NullPointer,
		
		/// <summary>
		/// Input string was not valid UTF-8.
		/// </summary>
		InvalidString,

		/// <summary>
		/// Input path data not valid.
		/// </summary>
		InvalidPathData,

		/// <summary>
		/// An error while reading from input stream.
		/// </summary>
		ReadError,

		/// <summary>
		/// An error while writing to an output stream.
		/// </summary>
		WriteError,

		/// <summary>
		/// Target <see cref="Surface"/> has been finished.
		/// </summary>
		SurfaceFinished,

		/// <summary>
		/// The <see cref="Surface"/> or pattern does not support the operation being performed on it.
		/// </summary>
		SurfaceTypeMismatch,

		/// <summary>
		/// The <see cref="Pattern"/> that was passed in does not support this operation.
		/// </summary>
		PatternTypeMismatch,

		/// <summary>
		/// Invalid <see cref="SurfaceContent"/> value.
		/// </summary>
		InvalidContent,

		/// <summary>
		/// Invalid <see cref="PixelFormat"/> value.
		/// </summary>
		InvalidFormat,

		/// <summary>
		/// Invalid <see cref="Surface"/> visual type.
		/// </summary>
		InvalidVisual,

		/// <summary>
		/// The file was not found.
		/// </summary>
		FileNotFound,

		/// <summary>
		/// Invalid dash value(s) in <see cref="DrawingContext.SetDash"/>.
		/// </summary>
		InvalidDash,

		/// <summary>
		/// Invalid DSC comment.
		/// </summary>
		InvalidDscComment,

		/// <summary>
		/// An invalid index was passed to a getter.
		/// </summary>
		InvalidIndex,

		/// <summary>
		/// Clip region is not representable in the target backend.
		/// </summary>
		ClipNotRepresentable,

		/// <summary>
		/// An error occurred while creating a temporary file.
		/// </summary>
		TempFileError,

		/// <summary>
		/// Invalid image buffer stride.
		/// </summary>
		InvalidStride,

		/// <summary>
		/// Method not available for the <see cref="FontType"/>.
		/// </summary>
		FontTypeMismatch,

		/// <summary>
		/// The user font is immutable.
		/// </summary>
		UserFontImmutable,

		/// <summary>
		/// An error occurred during the font implementation.
		/// </summary>
		UserFontError,

		/// <summary>
		/// The number of glyphs and clusters were negative or out of range.
		/// </summary>
		NegativeCount,

		/// <summary>
		/// The cluster array did not correspond to UTF-8 text and glyphs properly.
		/// </summary>
		InvalidClusters,

		/// <summary>
		/// Invalid font slant value.
		/// </summary>
		InvalidSlant,

		/// <summary>
		/// Invalid font weight value.
		/// </summary>
		InvalidWeight
	}
}
