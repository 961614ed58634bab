/*
 * Turns a byte buffer into text by reading its UTF-16, UTF-8 or UTF-32 byte-order mark, skipping
 * that mark, and falling back to plain UTF-8.
 */
using System.Text;

namespace Skybound.Responsive.DocumentModel
{
	/// <summary>
	/// Extensions to byte arrays.
	/// </summary>
	public static class ByteArrayExtensions
	{
		/// <summary>
		/// Converts the specified buffer to a string.
		/// </summary>
		public static string DecodeToString(this byte[] buffer)
		{
			if (buffer == null || buffer.Length == 0)
				return "";
			// FF FE also begins the UTF-32 mark FF FE 00 00, so that pattern is excluded here and
			// left to the later check.
			if (buffer.Length > 2 && buffer[0] == 0xFF && buffer[1] == 0xFE && !(buffer.Length > 4 && buffer[2] == 0 && buffer[3] == 0))
				return Encoding.Unicode.GetString(buffer, 2, buffer.Length - 2);
			if (buffer.Length > 3 && buffer[0] == 0xEF && buffer[1] == 0xBB && buffer[2] == 0xBF)
				return Encoding.UTF8.GetString(buffer, 3, buffer.Length - 3);
			if (buffer.Length > 4 && buffer[0] == 0xFF && buffer[1] == 0xFE && buffer[2] == 0 && buffer[3] == 0)
				return Encoding.UTF32.GetString(buffer, 4, buffer.Length - 4);
			return Encoding.UTF8.GetString(buffer, 0, buffer.Length);
		}
	}
}
