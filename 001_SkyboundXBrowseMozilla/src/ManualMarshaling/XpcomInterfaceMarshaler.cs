using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Skybound.XBrowse.Mozilla.ManualMarshaling
{
	/// <summary>
	/// Marshals interface parameters of the generated signatures; the cookie names the interface type. Managed
	/// objects go to native code as interface pointers that live for the call; native pointers come back as
	/// wrappers (or as the managed object a pointer stands for).
	/// </summary>
	internal class XpcomInterfaceMarshaler : ICustomMarshaler
	{
		static readonly Dictionary<string, XpcomInterfaceMarshaler> Instances = new Dictionary<string, XpcomInterfaceMarshaler>();

		/// <summary>
		/// The pointers made for calls on this thread, which are released when the call is done.
		/// </summary>
		[ThreadStatic]
		static HashSet<IntPtr> CallPointers;

		readonly Type InterfaceType;

		XpcomInterfaceMarshaler(Type interfaceType)
		{
			InterfaceType = interfaceType;
		}

		public static ICustomMarshaler GetInstance(string cookie)
		{
			lock (Instances)
			{
				XpcomInterfaceMarshaler marshaler;
				if (!Instances.TryGetValue(cookie, out marshaler))
					Instances[cookie] = marshaler = new XpcomInterfaceMarshaler(Type.GetType(cookie, true));
				return marshaler;
			}
		}

		public IntPtr MarshalManagedToNative(object managedObj)
		{
			if (managedObj == null)
				return IntPtr.Zero;

			IntPtr pInterface;
			Marshal.ThrowExceptionForHR(Xpcom.QueryNativeInterface(managedObj, InterfaceType.GUID, out pInterface));
			(CallPointers ?? (CallPointers = new HashSet<IntPtr>())).Add(pInterface);
			return pInterface;
		}

		public object MarshalNativeToManaged(IntPtr pNativeData)
		{
			return Xpcom.Wrap(pNativeData, InterfaceType, XpcomWrapApproach.Default);
		}

		public void CleanUpNativeData(IntPtr pNativeData)
		{
			if (CallPointers != null && CallPointers.Remove(pNativeData))
				XpcomObject.Release(pNativeData);
		}

		public void CleanUpManagedData(object managedObj)
		{
		}

		public int GetNativeDataSize()
		{
			return IntPtr.Size;
		}
	}
}
