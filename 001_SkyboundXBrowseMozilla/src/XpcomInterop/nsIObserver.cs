/*
 * Wraps a native callback that receives a subject, a topic marshaled as a narrow ANSI string, and
 * data marshaled as a UTF-16 string.
 */
using System;
using System.Runtime.InteropServices;

namespace Skybound.XBrowse.Mozilla.XpcomInterop
{
    [ComImport(), Guid("db242e01-e4d9-11d2-9dde-000064657374"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIObserver
    {
        void Observe(
            nsISupports aSubject,
            [MarshalAs(UnmanagedType.LPStr)] string aTopic,
            [MarshalAs(UnmanagedType.LPWStr)] string aData);
    }
}
