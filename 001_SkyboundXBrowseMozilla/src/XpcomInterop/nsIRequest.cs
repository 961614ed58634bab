/*
 * Wraps a native request-control interface for reading the name and status, cancelling, suspending
 * and resuming, and getting or setting the load group and flags; members keep vtable order.
 */
using System;
using System.Runtime.InteropServices;

namespace Skybound.XBrowse.Mozilla.XpcomInterop
{
    [ComImport, Guid("ef6bfbd2-fd46-48d8-96b7-9f8f0fd387fe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIRequest
    {
        void GetName(nsAUTF8String aName);
        bool IsPending();
        int GetStatus();
        void Cancel(int aStatus);
        void Suspend();
        void Resume();
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetLoadGroup();
        void SetLoadGroup([MarshalAs(UnmanagedType.Interface)] object aLoadGroup);
        int GetLoadFlags();
        void SetLoadFlags(int aLoadFlags);
    }
}
