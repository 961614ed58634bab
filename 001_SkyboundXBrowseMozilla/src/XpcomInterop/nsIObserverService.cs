/*
 * Wraps a native service that registers nsIObserver callbacks per topic and notifies them; topics
 * marshal as narrow ANSI strings and data as UTF-16.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Skybound.XBrowse.Mozilla.XpcomInterop
{
    [ComImport(), Guid("D07F5192-E3D1-11d2-8ACD-00105A1B8860"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIObserverService
    {
        void AddObserver(
            nsIObserver anObserver,
            [MarshalAs(UnmanagedType.LPStr)] string aTopic,
            [MarshalAs(UnmanagedType.U1)] bool ownsWeak);
        void RemoveObserver(nsIObserver anObserver, [MarshalAs(UnmanagedType.LPStr)] string aTopic);

        /// <summary>
        /// aSubject is sent as a plain IUnknown pointer, so any COM-visible object can be passed,
        /// and null sends a null pointer.
        /// </summary>
        void NotifyObservers(
            [MarshalAs(UnmanagedType.IUnknown)] object aSubject,
            [MarshalAs(UnmanagedType.LPStr)] string aTopic,
            [MarshalAs(UnmanagedType.LPWStr)] string someData);

        object EnumerateObservers(string aTopic);
    }
}
