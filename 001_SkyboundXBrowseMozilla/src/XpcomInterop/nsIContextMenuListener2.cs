/*
 * Declares the engine's interfaces for context menus, tooltips, clipboard commands and named
 * editing commands. A context menu listener receives flags and an nsIContextMenuInfo, from which
 * the mouse event and the target node are read. A tooltip listener gets the tip text and its
 * position, and later a hide call. The clipboard and command manager interfaces let managed code
 * ask whether a command can run and then run it. Members follow the engine's vtable order.
 */
using System;
using System.Runtime.InteropServices;

namespace Skybound.XBrowse.Mozilla.XpcomInterop
{
    [ComImport(), Guid("7fb719b3-d804-4964-9596-77cf924ee314"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIContextMenuListener2
    {
        void OnShowContextMenu(uint aContextFlags, nsIContextMenuInfo aUtils);
    }

    [ComImport(), Guid("2f977d56-5485-11d4-87e2-0010a4e75ef2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIContextMenuInfo
    {
        /// <summary>
        /// Returns an nsIDOMEvent.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetMouseEvent();
        nsIDOMNode GetTargetNode();
    }

    [ComImport(), Guid("44b78386-1dd2-11b2-9ad2-e4eee2ca1916"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsITooltipListener
    {
        /// <summary>
        /// aXCoords and aYCoords give the tip position; the marshaler copies both null-terminated
        /// UTF-16 strings into managed strings before the method body runs.
        /// </summary>
        void OnShowTooltip(int aXCoords, int aYCoords, [MarshalAs(UnmanagedType.LPWStr)] string aTipText, [MarshalAs(UnmanagedType.LPWStr)] string aTipDir);
        void OnHideTooltip();
    }

    [ComImport(), Guid("b8100c90-73be-11d2-92a5-00105a1b0d64"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIClipboardCommands
    {
        /// <summary>
        /// The Can methods return the engine's result code; the answer is valid only when it is 0.
        /// </summary>
        [PreserveSig]
        int CanCutSelection([MarshalAs(UnmanagedType.U1)] out bool retval);
        [PreserveSig]
        int CanCopySelection([MarshalAs(UnmanagedType.U1)] out bool retval);
        [PreserveSig]
        int CanCopyLinkLocation([MarshalAs(UnmanagedType.U1)] out bool retval);
        [PreserveSig]
        int CanCopyImageLocation([MarshalAs(UnmanagedType.U1)] out bool retval);
        [PreserveSig]
        int CanCopyImageContents([MarshalAs(UnmanagedType.U1)] out bool retval);
        [PreserveSig]
        int CanPaste([MarshalAs(UnmanagedType.U1)] out bool retval);
        /// <summary>
        /// Unlike the Can methods above, these throw COMException when the engine reports a failed
        /// result code, so check the matching Can method first.
        /// </summary>
        void CutSelection();
        void CopySelection();
        void CopyLinkLocation();
        void CopyImageLocation();
        void CopyImageContents();
        void Paste();
        void SelectAll();
    }

    [ComImport(), Guid("bb5a1730-d83b-4fa2-831b-35b9d5842e84"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsICommandManager
    {
        void AddCommandObserver(nsIObserver aCommandObserver, [MarshalAs(UnmanagedType.LPStr)] string aCommandToObserve);
        void RemoveCommandObserver(nsIObserver aCommandObserver, [MarshalAs(UnmanagedType.LPStr)] string aCommandObserved);
        /// <summary>
        /// Command names go to the engine as null-terminated ANSI strings; aTargetWindow takes the
        /// outer window proxy, such as the one from nsIWebBrowser.GetContentDOMWindow.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool IsCommandSupported([MarshalAs(UnmanagedType.LPStr)] string aCommandName, mozIDOMWindowProxy aTargetWindow);
        [return: MarshalAs(UnmanagedType.U1)]
        bool IsCommandEnabled([MarshalAs(UnmanagedType.LPStr)] string aCommandName, mozIDOMWindowProxy aTargetWindow);
        /// <summary>
        /// aCommandParams is an nsICommandParams.
        /// </summary>
        void GetCommandState([MarshalAs(UnmanagedType.LPStr)] string aCommandName, mozIDOMWindowProxy aTargetWindow, [MarshalAs(UnmanagedType.Interface)] object aCommandParams);
        /// <summary>
        /// aCommandParams comes before aTargetWindow here, which is the reverse of GetCommandState,
        /// and the order must match the engine's signature.
        /// </summary>
        void DoCommand([MarshalAs(UnmanagedType.LPStr)] string aCommandName, [MarshalAs(UnmanagedType.Interface)] object aCommandParams, mozIDOMWindowProxy aTargetWindow);
    }
}
