using System;
using System.Runtime.InteropServices;

namespace Skybound.MacLibrary
{
	/// <summary>
	/// A structure for working with CFData. Supports immutable data only.
	/// </summary>
	public struct CFDataRef : IDisposable
	{
		#region P/Invoke
		/// <summary>
		/// An unset wrapper reports a length of 0.
		/// </summary>
		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFDataGetLength")]
		static extern Int32 CFDataGetLength(IntPtr cfDataRef);

		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFDataGetBytePtr")]
		static extern IntPtr CFDataGetBytePtr(IntPtr cfDataRef);
		#endregion

		/// <summary>
		/// Gets the address of the CF object.
		/// </summary>
		public IntPtr Pointer { get; private set; }

		/// <summary>
		/// Casts a CFDataRef from an IntPtr.
		/// </summary>
		public static implicit operator CFDataRef(IntPtr ptr)
		{
			return new CFDataRef { Pointer = ptr };
		}

		/// <summary>
		/// Casts a CFDataRef to an IntPtr.
		/// </summary>
		public static implicit operator IntPtr(CFDataRef cfRef)
		{
			return cfRef.Pointer;
		}

		/// <summary>
		/// Releases the reference to the CF object.
		/// </summary>
		public void Dispose()
		{
			if (Pointer != IntPtr.Zero)
			{
				CFType.Release(Pointer);
			}
			Pointer = IntPtr.Zero;
		}

		/// <summary>
		/// Gets the length of the CFData.
		/// </summary>
		public Int32 Length
		{
			get { return Pointer != IntPtr.Zero ? CFDataGetLength(Pointer) : 0; }
		}

		/// <summary>
		/// Gets the address of the CFData content.
		/// </summary>
		public IntPtr GetBytePtr()
		{
			return Pointer != IntPtr.Zero ? CFDataGetBytePtr(Pointer) : IntPtr.Zero;
		}

		/// <summary>
		/// Returns the CFData content as a byte array.
		/// </summary>
		public byte[] ToByteArray()
		{
			// Returns null rather than an empty array when no data is wrapped, so callers can tell
			// the two cases apart.
			if (Pointer == IntPtr.Zero)
			{
				return null;
			}
			var data = new byte[Length];
			Marshal.Copy(GetBytePtr(), data, 0, data.Length);
			return data;
		}

		/// <summary>
		/// Returns the CFData content as a string, and releases the CFData.
		/// </summary>
		public string ReleaseToStringAnsi()
		{
			if (Pointer == IntPtr.Zero)
			{
				return null;
			}
			// Reads up to the first zero byte rather than using Length, so the content must be
			// zero-terminated and anything after an embedded zero is lost. The string is copied
			// before Dispose frees the buffer it points into.
			var s = Marshal.PtrToStringAnsi(GetBytePtr());
			Dispose();
			return s;
		}
	}
}
