using System;
using System.Runtime.InteropServices;

namespace Skybound.MacLibrary
{
	/// <summary>
	/// A structure for working with CFDictionary. Only supports mutable dictionaries of pointers.
	/// </summary>
	public struct CFDictionaryRef : IDisposable
	{
		#region P/Invoke
		/// <summary>
		/// Zero callbacks make the dictionary compare keys by address and neither retain nor
		/// release what it holds, so callers keep ownership of every key and value.
		/// </summary>
		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFDictionaryCreateMutable")]
		static extern IntPtr CFDictionaryCreateMutable(IntPtr allocator, Int32 capacity, IntPtr keyCallBacks, IntPtr valueCallBacks);

		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFDictionarySetValue")]
		static extern void CFDictionarySetValue(IntPtr cfDictionaryRef, IntPtr key, IntPtr value);
		#endregion

		/// <summary>
		/// Gets the address of the CF object.
		/// </summary>
		public IntPtr Pointer { get; private set; }

		public static implicit operator CFDictionaryRef(IntPtr ptr)
		{
			return new CFDictionaryRef { Pointer = ptr };
		}

		public static implicit operator IntPtr(CFDictionaryRef cfRef)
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
		/// Creates a new, mutable CFDictionaryRef pointer.
		/// </summary>
		public static CFDictionaryRef CreateMutable()
		{
			return CFDictionaryCreateMutable(IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero);
		}

		/// <summary>
		/// Sets the value for a key, replacing any value the key already has.
		/// </summary>
		public void SetValue(IntPtr key, IntPtr value)
		{
			if (Pointer != IntPtr.Zero)
			{
				CFDictionarySetValue(Pointer, key, value);
			}
		}
	}
}
