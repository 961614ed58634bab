/*
 * Declares the engine's service manager, component manager and component registrar. The manual
 * marshaler takes each method's vtable slot as 3 plus its position here, so the methods must stay
 * in the engine's order with none added or dropped. A failure result code comes back as an
 * exception.
 */
using System;
using System.Runtime.InteropServices;

namespace Skybound.XBrowse.Mozilla.XpcomInterop
{
    /// <summary>
    /// Each method returns the interface pointer that the engine hands out, owned by the caller.
    /// </summary>
    [ComImport(), Guid("8bb35ed9-e332-462d-9155-4a002ab5c958"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIServiceManager
    {
        /// <summary>
        /// The pointer arrives through the native call's trailing out parameter, and its reference
        /// passes to the caller.
        /// </summary>
        IntPtr GetService([In] ref Guid aClass, [In] ref Guid aIID);
        IntPtr GetServiceByContractID([MarshalAs(UnmanagedType.LPStr)] string aContractID, [In] ref Guid aIID);
    }

    [ComImport(), Guid("d604ffc3-1ba3-4f6c-b65f-1ed4199364c3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIComponentManager
    {
        IntPtr GetClassObject([In] ref Guid aClass, [In] ref Guid aIID);
        IntPtr GetClassObjectByContractID([MarshalAs(UnmanagedType.LPStr)] string aContractID, [In] ref Guid aIID);
        IntPtr CreateInstance([In] ref Guid aClass, nsISupports aDelegate, [In] ref Guid aIID);
        /// <summary>
        /// Unlike CreateInstance, the delegate here is a raw pointer that no interface marshaler
        /// converts.
        /// </summary>
        IntPtr CreateInstanceByContractID([MarshalAs(UnmanagedType.LPStr)] string aContractID, IntPtr aDelegate, [In] ref Guid aIID);
    }

    [ComImport(), Guid("2417cbfe-65ad-48a6-b4b6-eb84db174392"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIComponentRegistrar
    {
        /// <summary>
        /// aSpec is an nsIFile pointer.
        /// </summary>
        void AutoRegister(IntPtr aSpec);
        void AutoUnregister(IntPtr aSpec);
        /// <summary>
        /// The class name and contract ID go out as null-terminated ANSI strings.
        /// </summary>
        void RegisterFactory([In] ref Guid aClass, [MarshalAs(UnmanagedType.LPStr)] string aClassName, [MarshalAs(UnmanagedType.LPStr)] string aContractID, nsIFactory aFactory);
        void UnregisterFactory([In] ref Guid aClass, nsIFactory aFactory);
    }
}
