using System;
using System.Runtime.InteropServices;
using Skybound.MacLibrary.CoreServices;

namespace Skybound.MacLibrary
{
	/// <summary>
	/// A structure for working with CFString.
	/// </summary>
	public struct CFStringRef : IDisposable
	{
		#region P/Invoke

		/// <summary>
		/// Passes the managed UTF-16 characters directly, with str.Length as the count of 16-bit
		/// units, so surrogate pairs count as two.
		/// </summary>
		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", 
			EntryPoint = "CFStringCreateWithCharacters", CharSet = CharSet.Unicode)]
		static extern IntPtr CFStringCreateWithCharacters(IntPtr allocatorRef, string chars, Int32 numChars);

		/// <summary>
		/// Constant strings created here are never freed and must not be passed to Dispose or
		/// Release.
		/// </summary>
		[DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "__CFStringMakeConstantString")]
		static extern IntPtr MakeConstant(string cString);

		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFStringGetLength")]
		static extern Int32 CFStringGetLength(IntPtr stringRef);

		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFStringGetCharacters", CharSet = CharSet.Unicode)]
		static extern void CFStringGetCharacters(IntPtr stringRef, Int32 location, Int32 length, [MarshalAs(UnmanagedType.LPWStr)] string buffer);

		#endregion

		/// <summary>
		/// Gets the address of the CF object.
		/// </summary>
		public IntPtr Pointer { get; private set; }

		/// <summary>
		/// Casts a CFString from an IntPtr.
		/// </summary>
		public static implicit operator CFStringRef(IntPtr ptr)
		{
			return new CFStringRef { Pointer = ptr };
		}

		/// <summary>
		/// Casts a CFString to an IntPtr.
		/// </summary>
		public static implicit operator IntPtr(CFStringRef cfRef)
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
		/// Returns a constant CFStringRef.
		/// </summary>
		public static CFStringRef Constant(string str)
		{
			// A null string maps to a zero pointer instead of being passed to native code.
			return str == null ? IntPtr.Zero : MakeConstant(str);
		}

		/// <summary>
		/// Creates a new CFStringRef from the given string.
		/// </summary>
		public static CFStringRef Create(string str)
		{
			// A null string yields a zero pointer, which Dispose and ToString both treat as empty.
			if (str == null)
			{
				return IntPtr.Zero;
			}
			return CFStringCreateWithCharacters(IntPtr.Zero, str, str.Length);
		}

		/// <summary>
		/// Converts the value of this CFStringRef to its equivalent string representation.
		/// </summary>
		public override string ToString()
		{
			return (Pointer != IntPtr.Zero) ? GetString(Pointer, false) : null;
		}

		/// <summary>
		/// Converts the value of this CFStringRef to its equivalent string representation and releases memory.
		/// </summary>
		public string ReleaseToString()
		{
			return (Pointer != IntPtr.Zero) ? GetString(Pointer, true) : null;
		}

		/// <summary>
		/// Converts the value of a CFStringRef to its equivalent string representation and releases memory.
		/// </summary>
		public static string ReleaseToString(IntPtr stringRef)
		{
			// The cast only wraps the pointer; ownership passes into ReleaseToString, which
			// releases it.
			return ((CFStringRef)stringRef).ReleaseToString();
		}

		/// <summary>
		/// Converts the value of a CFStringRef to its equivalent string representation and optionally releases memory.
		/// </summary>
		static string GetString(IntPtr stringRef, bool release)
		{
			if (stringRef == IntPtr.Zero)
				return null;

			var length = CFStringGetLength(stringRef);
			// A string of the exact length is allocated and then overwritten in place by the
			// native call, so its length must equal the native character count. For example, a
			// 5-character CFString yields "00000" before the copy.
			var buffer = new string('0', length);
			CFStringGetCharacters(stringRef, 0, length, buffer);

			if (release)
			{
				// The release happens after the characters are copied, because the buffer no
				// longer needs the native string.
				CFType.Release(stringRef);
			}

			return buffer;
		}
	}
}
