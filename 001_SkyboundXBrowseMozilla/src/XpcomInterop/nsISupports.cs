using System;
using System.Runtime.InteropServices;

namespace Skybound.XBrowse.Mozilla.XpcomInterop
{
    /// <summary>
    /// The root interface. QueryInterface, AddRef and Release fill slots 0 to 2 of every vtable, so no member is
    /// declared here or repeated in the interfaces below; each interface declares only its own members, in the
    /// engine's slot order, up to the last one that is called.
    /// </summary>
    [ComImport(), Guid("00000000-0000-0000-c000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsISupports
    {
    }

    /// <summary>
    /// The engine's nsIWeakReference, implemented by managed objects that stand as their own weak reference.
    /// </summary>
    [ComImport(), Guid("9188bc85-f92e-11d2-81ef-0060083a0bcf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIWeakReferenceManaged
    {
        [PreserveSig]
        int QueryReferent([In] ref Guid uuid, out IntPtr result);
    }

    /// <summary>
    /// Hands out weak references to managed objects that implement <see cref="nsIWeakReferenceManaged"/>.
    /// </summary>
    internal static class nsIWeakReference
    {
        /// <summary>
        /// Returns an nsIWeakReference pointer for the object, owned by the caller.
        /// </summary>
        public static IntPtr Alloc(nsIWeakReferenceManaged instance)
        {
            return Xpcom.QueryNativeInterface(instance, typeof(nsIWeakReferenceManaged).GUID);
        }
    }

    [ComImport(), Guid("9188bc86-f92e-11d2-81ef-0060083a0bcf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsISupportsWeakReference
    {
        /// <summary>
        /// Returns an nsIWeakReference pointer owned by the caller.
        /// </summary>
        IntPtr GetWeakReference();
    }

    /// <summary>
    /// The outer window, passed around as an opaque object.
    /// </summary>
    [ComImport(), Guid("53ca090c-e739-48b9-8911-208c72f9191e"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface mozIDOMWindowProxy
    {
    }

    [ComImport(), Guid("b8343993-0383-4add-9930-ad176b189240"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIDOMWindow
    {
    }

    [ComImport(), Guid("cc35b412-009b-46a3-9be0-76448f12548d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIDOMNode
    {
    }
}
