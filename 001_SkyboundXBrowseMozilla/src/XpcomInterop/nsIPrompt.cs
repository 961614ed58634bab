/*
 * Wraps a native dialog interface for alerts, confirmations, text and password prompts, and list
 * selection, with strings marshaled as UTF-16. Calls go through the vtable in declaration order,
 * so members must not be reordered. Check-state values travel as a single byte passed by
 * reference, so any change the callee makes is visible to the caller after return, and boolean
 * results are read as one byte wherever U1 is applied.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Skybound.XBrowse.Mozilla.XpcomInterop
{
    [ComImport(), Guid("a63f70c0-148b-11d3-9333-00104ba0fd40"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIPrompt
    {
        void Alert(
            [MarshalAs(UnmanagedType.LPWStr)] string aDialogTitle,
            [MarshalAs(UnmanagedType.LPWStr)] string aText);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        void AlertCheck(
            [MarshalAs(UnmanagedType.LPWStr)] string aDialogTitle,
            [MarshalAs(UnmanagedType.LPWStr)] string aText,
            [MarshalAs(UnmanagedType.LPWStr)] string aCheckMsg,
            ref byte aCheckState);

        [return: MarshalAs(UnmanagedType.U1)]
        bool Confirm(
            [MarshalAs(UnmanagedType.LPWStr)] string aDialogTitle,
            [MarshalAs(UnmanagedType.LPWStr)] string aText);

        [return: MarshalAs(UnmanagedType.U1)]
        bool ConfirmCheck(
            [MarshalAs(UnmanagedType.LPWStr)] string aDialogTitle,
            [MarshalAs(UnmanagedType.LPWStr)] string aText,
            [MarshalAs(UnmanagedType.LPWStr)] string aCheckMsg,
            ref byte aCheckState);

        /// <summary>
        /// The int is the native out value, not an HRESULT; if the native call fails, the runtime
        /// raises an exception.
        /// </summary>
        int ConfirmEx(
            [MarshalAs(UnmanagedType.LPWStr)] string aDialogTitle,
            [MarshalAs(UnmanagedType.LPWStr)] string aText,
            uint aButtonFlags,
            [MarshalAs(UnmanagedType.LPWStr)] string aButton0Title,
            [MarshalAs(UnmanagedType.LPWStr)] string aButton1Title,
            [MarshalAs(UnmanagedType.LPWStr)] string aButton2Title,
            [MarshalAs(UnmanagedType.LPWStr)] string aCheckMsg,
            ref byte aCheckState);

        /// <summary>
        /// aValue is a raw pointer passed by reference, so the callee can replace it, and the
        /// caller reads whatever the returned address refers to itself.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool Prompt(
            [MarshalAs(UnmanagedType.LPWStr)] string aDialogTitle,
            [MarshalAs(UnmanagedType.LPWStr)] string aText,
            ref IntPtr aValue,
            [MarshalAs(UnmanagedType.LPWStr)] string aCheckMsg,
            ref byte aCheckState);

        [return: MarshalAs(UnmanagedType.U1)]
        bool PromptUsernameAndPassword(
            [MarshalAs(UnmanagedType.LPWStr)] string aDialogTitle,
            [MarshalAs(UnmanagedType.LPWStr)] string aText,
            ref IntPtr aUsername,
            ref IntPtr aPassword,
            [MarshalAs(UnmanagedType.LPWStr)] string aCheckMsg,
            ref byte aCheckState);

        [return: MarshalAs(UnmanagedType.U1)]
        bool PromptPassword(
            [MarshalAs(UnmanagedType.LPWStr)] string aDialogTitle,
            [MarshalAs(UnmanagedType.LPWStr)] string aText,
            ref IntPtr aPassword,
            [MarshalAs(UnmanagedType.LPWStr)] string aCheckMsg,
            ref byte aCheckState);

        /// <summary>
        /// aSelectList is a raw pointer to unmanaged memory that the caller builds to match aCount;
        /// the result comes back through aOutSelection.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool Select(
            [MarshalAs(UnmanagedType.LPWStr)] string aDialogTitle,
            [MarshalAs(UnmanagedType.LPWStr)] string aText,
            uint aCount,
            IntPtr aSelectList,
            out int aOutSelection);
    }
}
