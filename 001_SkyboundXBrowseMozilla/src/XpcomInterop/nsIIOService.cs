/*
 * Gives managed code a typed view of a native IUnknown-based interface for creating URIs and
 * channels from schemes, specs and files, and for reading offline and connectivity state. Calls go
 * through the native vtable in declaration order, so each member must keep its position as
 * written, including entries that take no arguments. Members without PreserveSig have failing
 * results turned into exceptions by the runtime, and their declared return type stands for the
 * native trailing out value.
 */
using System;
using System.Runtime.InteropServices;

namespace Skybound.XBrowse.Mozilla.XpcomInterop
{
    /// <summary>
    /// The Guid is the interface ID the runtime asks the native object for when a COM object is
    /// cast to this interface; a wrong value makes that cast fail.
    /// </summary>
    [ComImport(), Guid("4286de5a-b2ea-446f-8f70-e2a461f42694"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIIOService
    {
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetProtocolHandler([MarshalAs(UnmanagedType.LPStr)] string aScheme);
        uint GetProtocolFlags([MarshalAs(UnmanagedType.LPStr)] string aScheme);
        nsIURI NewURI(nsACString aSpec, [MarshalAs(UnmanagedType.LPStr)] string aOriginCharset, nsIURI aBaseURI);
        nsIURI NewFileURI([MarshalAs(UnmanagedType.Interface)] object aFile);

        [return: MarshalAs(UnmanagedType.Interface)]
        object NewChannelFromURI2(
            nsIURI aURI,
            [MarshalAs(UnmanagedType.Interface)] object aLoadingNode,
            [MarshalAs(UnmanagedType.Interface)] object aLoadingPrincipal,
            [MarshalAs(UnmanagedType.Interface)] object aTriggeringPrincipal,
            uint aSecurityFlags,
            uint aContentPolicyType);

        /// <summary>
        /// Takes no arguments here but still occupies one vtable slot, which keeps every later
        /// method at its native position.
        /// </summary>
        void _NOTXPCOM_NewChannelFromURIWithClientAndController();

        [return: MarshalAs(UnmanagedType.Interface)]
        object NewChannelFromURIWithLoadInfo(nsIURI aURI, object aLoadInfo);

        [return: MarshalAs(UnmanagedType.Interface)]
        object NewChannelFromURI(nsIURI aURI);

        [return: MarshalAs(UnmanagedType.Interface)]
        object NewChannel2(
            IntPtr aSpec,
            string aOriginCharset,
            nsIURI aBaseURI,
            object aLoadingNode,
            object aLoadingPrincipal,
            object aTriggeringPrincipal,
            uint aSecurityFlags,
            uint aContentPolicyType);

        [return: MarshalAs(UnmanagedType.Interface)]
        object NewChannel(
            nsACString aSpec,
            [MarshalAs(UnmanagedType.LPStr)]string aOriginCharset,
            nsIURI aBaseURI);

        /// <summary>
        /// With U1 the result is read as a single byte, so any nonzero byte comes back as true.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetOffline();
        void SetOffline(bool aOffline);

        [return: MarshalAs(UnmanagedType.U1)]
        bool GetConnectivity();

        bool AllowPort(int aPort, [MarshalAs(UnmanagedType.LPStr)] string aScheme);
        void ExtractScheme(nsACString urlString, nsACString _retval);

        [return: MarshalAs(UnmanagedType.U1)]
        bool HostnameIsLocalIPAddress(nsIURI aURI);

        [return: MarshalAs(UnmanagedType.U1)]
        bool GetManageOfflineStatus();

        [return: MarshalAs(UnmanagedType.Interface)]
        object NewChannelFromURIWithProxyFlags2(
            nsIURI aURI,
            nsIURI aProxyURI,
            uint aProxyFlags,
            [MarshalAs(UnmanagedType.Interface)] object aLoadingNode,
            [MarshalAs(UnmanagedType.Interface)] object aLoadingPrincipal,
            [MarshalAs(UnmanagedType.Interface)] object aTriggeringPrincipal,
            uint aSecurityFlags,
            uint aContentPolicyType);
    }
}
