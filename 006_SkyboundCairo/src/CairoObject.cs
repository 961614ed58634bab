using System;
using System.Text;
using Skybound.Interop;

namespace Skybound.Cairo
{
	/// <summary>
	/// Base class of the wrappers around reference-counted cairo objects.
	/// </summary>
	public abstract class CairoObject : HandleObject
	{
		/// <summary>
		/// Gets the error status of the native object.
		/// </summary>
		public abstract CairoStatus Status { get; }

		/// <summary>
		/// Encodes <paramref name="text"/> as the null-terminated UTF-8 string that cairo takes.
		/// </summary>
		protected static byte[] StringToUTF8(string text)
		{
			var bytes = new byte[Encoding.UTF8.GetByteCount(text) + 1];
			Encoding.UTF8.GetBytes(text, 0, text.Length, bytes, 0);
			return bytes;
		}
	}
}
