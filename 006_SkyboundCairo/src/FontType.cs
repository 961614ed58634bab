using System.Linq;

namespace Skybound.Cairo
{
	/// <summary>
	/// Defines the types of a <see cref="FontFace"/>.
	/// </summary>
	public enum FontType
	{
		/// <summary>
		/// Font from the toy font API.
		/// </summary>
		Toy,
		
		/// <summary>
		/// Free type font.
		/// </summary>
		FreeType,
		
		/// <summary>
		/// Font obtained from Windows GDI/DirectWrite.
		/// </summary>
		Win32,

		/// <summary>
		/// Font obtained from Apple’s Advanced Typography Support.
		/// </summary>
		Atsui,
		
		/// <summary>
		/// A user font.
		/// </summary>
		User
	}
}
