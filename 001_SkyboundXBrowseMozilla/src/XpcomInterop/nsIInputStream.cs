/*
 * Wraps a native input stream whose members must stay in vtable order; Read and ReadSegments take
 * raw pointers, so callers manage the unmanaged buffers and callbacks themselves.
 */
using System;
using System.Runtime.InteropServices;

namespace Skybound.XBrowse.Mozilla.XpcomInterop
{
    [ComImport(), Guid("53cdbc97-c2d7-4e30-b2c3-45b2ee79db18"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIInputStream
    {
        void Close();
        long Available();
        int Read(IntPtr aBuf, uint aCount);
        int ReadSegments(IntPtr aWriter, IntPtr aClosure, uint aCount);
        bool IsNonBlocking();
    };
}
