/*
 * Wraps a native lookup that returns a raw interface pointer for a requested IID; PreserveSig
 * returns the HRESULT for the caller to check instead of throwing.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Skybound.XBrowse.Mozilla.XpcomInterop
{
    [ComImport(), Guid("033a1470-8b2a-11d3-af88-00a024ffc08c"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIInterfaceRequestor
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetInterface([In] ref Guid uuid, [Out] out IntPtr ppv);
    }
}
