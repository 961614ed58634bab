/*
 * Wraps a native property store keyed by narrow ANSI strings, with members kept in vtable order.
 */
using System;
using System.Runtime.InteropServices;

namespace Skybound.XBrowse.Mozilla.XpcomInterop
{
    [ComImport, Guid("78650582-4e93-4b60-8e85-26ebd3eb14ca"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIProperties
    {
        /// <summary>
        /// Returns a raw interface pointer for the requested IID, which the caller converts itself.
        /// </summary>
        IntPtr Get([MarshalAs(UnmanagedType.LPStr)] string prop, [In]ref Guid iid);
        void Set([MarshalAs(UnmanagedType.LPStr)] string prop, nsISupports value);
        bool Has([MarshalAs(UnmanagedType.LPStr)] string prop);
        void Undefine([MarshalAs(UnmanagedType.LPStr)] string prop);
        void STUB_GetKeys();
    }
}
