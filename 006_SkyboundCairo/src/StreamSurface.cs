/*
 * Base for surfaces that stream their output: cairo calls WriteData with each chunk, which is
 * copied into a managed array and written to OutputStream.
 */
using System;
using System.IO;

namespace Skybound.Cairo {
	public abstract class StreamSurface : Surface {
		private Stream _OutputStream;

		internal StreamSurface() { }

		public Stream OutputStream {
			get { return _OutputStream; }
			protected set { _OutputStream = value; }
		}

		/// <summary>
		/// A null OutputStream throws inside the try and so is returned as WriteError.
		/// </summary>
		internal CairoStatus WriteData (IntPtr closure, IntPtr data, int length) {
			try {
				var buffer = new byte[length];
				System.Runtime.InteropServices.Marshal.Copy(data, buffer, 0, length);
				OutputStream.Write(buffer, 0, buffer.Length);
			} catch (Exception) {
				// Exceptions must not cross into native code; report a write error instead.
				return CairoStatus.WriteError;
			}

			return CairoStatus.Success;
		}
	}
}
