/*
 * Declares the progress interfaces. nsIWebProgress registers an nsIWebProgressListener with a
 * notify mask and reports the window and loading state of a progress source. The listener receives
 * state, progress, location, status and security changes, and nsIURI gives an address as UTF-8
 * text. Members follow the engine's vtable order.
 */
using System;
using System.Runtime.InteropServices;

namespace Skybound.XBrowse.Mozilla.XpcomInterop
{
    [ComImport(), Guid("c4d64640-b332-4db6-a2a5-e08566000dc9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIWebProgress
    {
        void AddProgressListener(nsIWebProgressListener aListener, uint aNotifyMask);
        void RemoveProgressListener(nsIWebProgressListener aListener);
        mozIDOMWindowProxy GetDOMWindow();
        ulong GetDOMWindowID();
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetIsTopLevel();
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetIsLoadingDocument();
    }

    /// <summary>
    /// Implemented by the browse view, which the browser calls through its weak reference.
    /// </summary>
    [ComImport(), Guid("a9df523b-efe2-421e-9d8e-3d7f807dda4c"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIWebProgressListener
    {
        /// <summary>
        /// aStateFlags combines bits from nsIWebProgressListenerConsts. For example, 0x00040001 is
        /// STATE_START | STATE_IS_NETWORK, and 0x00040010 is STATE_STOP | STATE_IS_NETWORK.
        /// </summary>
        void OnStateChange(nsIWebProgress aWebProgress, nsIRequest aRequest, int aStateFlags, int aStatus);
        void OnProgressChange(nsIWebProgress aWebProgress, nsIRequest aRequest, int aCurSelfProgress, int aMaxSelfProgress, int aCurTotalProgress, int aMaxTotalProgress);
        void OnLocationChange(nsIWebProgress aWebProgress, nsIRequest aRequest, nsIURI aLocation, int aFlags);
        void OnStatusChange(nsIWebProgress aWebProgress, nsIRequest aRequest, int aStatus, [MarshalAs(UnmanagedType.LPWStr)] string aMessage);
        void OnSecurityChange(nsIWebProgress aWebProgress, nsIRequest aRequest, int aState);
    }

    internal static class nsIWebProgressListenerConsts
    {
        public const int STATE_START = 0x00000001;
        public const int STATE_STOP = 0x00000010;
        public const int STATE_IS_NETWORK = 0x00040000;

        // The security states that OnSecurityChange reports.
        public const int STATE_IS_INSECURE = 0x00000004;
        /// <summary>
        /// These share values with STATE_START and other state bits, so test them only against the
        /// aState of OnSecurityChange, never against aStateFlags.
        /// </summary>
        public const int STATE_IS_BROKEN = 0x00000001;
        public const int STATE_IS_SECURE = 0x00000002;
    }

    [ComImport(), Guid("92073a54-6d78-4f30-913a-b871813208c6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIURI
    {
        /// <summary>
        /// Read the address with nsString.Get(uri.GetSpec), which decodes the engine's bytes as
        /// UTF-8 and disposes the buffer.
        /// </summary>
        void GetSpec(nsAUTF8String aSpec);
    }
}
