using System;

namespace Skybound.XBrowse.Mozilla
{
	/// <summary>
	/// How <see cref="Xpcom.Wrap(IntPtr, Type, XpcomWrapApproach)"/> takes an interface pointer.
	/// </summary>
	public enum XpcomWrapApproach
	{
		/// <summary>
		/// The pointer is queried for the interface, which takes a reference of the wrapper's own.
		/// </summary>
		Default,
		/// <summary>
		/// The pointer already is of the interface and its reference passes to the wrapper.
		/// </summary>
		DirectNoAddRef
	}

	/// <summary>
	/// Joins managed objects and native XPCOM objects: the COM interop of the runtime on Windows, the manual
	/// marshaler elsewhere.
	/// </summary>
	internal interface IXpcomMarshaler
	{
		/// <summary>
		/// Returns the object as the interface, or null if it does not answer to it.
		/// </summary>
		object QueryInterface(object instance, Type interfaceType);

		/// <summary>
		/// Returns a managed object for a native interface pointer.
		/// </summary>
		object Wrap(IntPtr pInterface, Type interfaceType, XpcomWrapApproach approach);

		/// <summary>
		/// Gives native code a pointer to the object's interface with the given IID, owned by the caller.
		/// </summary>
		int QueryNativeInterface(object instance, Guid uid, out IntPtr ppv);
	}
}
