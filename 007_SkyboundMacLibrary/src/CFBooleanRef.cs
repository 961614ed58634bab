using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Skybound.MacLibrary.CoreServices;

namespace Skybound.MacLibrary
{
	/// <summary>
	/// Provides members to represent a pointer to a CFBoolean object in unmanaged memory.
	/// </summary>
	public struct CFBooleanRef
	{
		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFBooleanGetValue")]
		static extern Int32 CFBooleanGetValue(IntPtr cfBooleanRef);

		/// <summary>
		/// Gets the address in unmanaged memory of the CFBoolean object.
		/// </summary>
		public IntPtr Pointer { get; private set; }

		/// <summary>
		/// Casts a CFBooleanRef wrapper from its address in unmanaged memory.
		/// </summary>
		public static implicit operator CFBooleanRef(IntPtr ptr)
		{
			return new CFBooleanRef { Pointer = ptr };
		}

		/// <summary>
		/// Casts a raw pointer from a CFBoolean wrapper.
		/// </summary>
		public static implicit operator IntPtr(CFBooleanRef cfRef)
		{
			return cfRef.Pointer;
		}

		/// <summary>
		/// Gets the value of the CFBoolean.
		/// </summary>
		public bool Value
		{
			// A zero pointer reads as false instead of calling into native code.
			get {return (Pointer != IntPtr.Zero) && (CFBooleanGetValue(Pointer) != 0);}
		}

		/// <summary>
		/// These refer to global constants looked up in the bundle; they are shared and must never
		/// be released.
		/// </summary>
		static CFBooleanRef _True = StringConstants.GetIntPtr("com.apple.CoreFoundation", "kCFBooleanTrue");

		/// <summary>
		/// Gets true.
		/// </summary>
		public static CFBooleanRef True
		{
			get {return _True;}
		}

		static CFBooleanRef _False = StringConstants.GetIntPtr("com.apple.CoreFoundation", "kCFBooleanFalse");

		/// <summary>
		/// Gets false.
		/// </summary>
		public static CFBooleanRef False
		{
			get {return _False;}
		}
	}
}
