/*
 * Wraps a native dialog service whose methods match nsIPrompt's but take a mozIDOMWindowProxy
 * parent first, plus two authentication prompts: one returns a result and the other returns an
 * nsICancelable. Members are dispatched through the vtable in declaration order, so adding or
 * moving one shifts every later slot. Text is marshaled as UTF-16 strings, one-byte check states
 * are passed by reference so changes come back to the caller, and U1 reads boolean results as a
 * single byte.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Skybound.XBrowse.Mozilla.XpcomInterop
{
    [ComImport(), Guid("404ebfa2-d8f4-4c94-8416-e65a55f9df5a"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIPromptService
    {
        /// <summary>
        /// aParent is marshaled as an interface pointer, and passing null sends a null pointer.
        /// </summary>
        void Alert(mozIDOMWindowProxy aParent,
            [MarshalAs(UnmanagedType.LPWStr)] string aDialogTitle,
            [MarshalAs(UnmanagedType.LPWStr)] string aText);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        void AlertCheck(
            mozIDOMWindowProxy aParent,
            [MarshalAs(UnmanagedType.LPWStr)] string aDialogTitle,
            [MarshalAs(UnmanagedType.LPWStr)] string aText,
            [MarshalAs(UnmanagedType.LPWStr)] string aCheckMsg,
            ref byte aCheckState);

        [return: MarshalAs(UnmanagedType.U1)]
        bool Confirm(
            mozIDOMWindowProxy aParent,
            [MarshalAs(UnmanagedType.LPWStr)] string aDialogTitle,
            [MarshalAs(UnmanagedType.LPWStr)] string aText);

        [return: MarshalAs(UnmanagedType.U1)]
        bool ConfirmCheck(
            mozIDOMWindowProxy aParent,
            [MarshalAs(UnmanagedType.LPWStr)] string aDialogTitle,
            [MarshalAs(UnmanagedType.LPWStr)] string aText,
            [MarshalAs(UnmanagedType.LPWStr)] string aCheckMsg,
            ref byte aCheckState);

        /// <summary>
        /// Returns the native out value as an int; without PreserveSig, a failing result is thrown
        /// as an exception instead of being returned.
        /// </summary>
        int ConfirmEx(
            mozIDOMWindowProxy aParent,
            [MarshalAs(UnmanagedType.LPWStr)] string aDialogTitle,
            [MarshalAs(UnmanagedType.LPWStr)] string aText,
            uint aButtonFlags,
            [MarshalAs(UnmanagedType.LPWStr)] string aButton0Title,
            [MarshalAs(UnmanagedType.LPWStr)] string aButton1Title,
            [MarshalAs(UnmanagedType.LPWStr)] string aButton2Title,
            [MarshalAs(UnmanagedType.LPWStr)] string aCheckMsg,
            ref byte aCheckState);

        [return: MarshalAs(UnmanagedType.U1)]
        bool Prompt(
            mozIDOMWindowProxy aParent,
            [MarshalAs(UnmanagedType.LPWStr)] string aDialogTitle,
            [MarshalAs(UnmanagedType.LPWStr)] string aText,
            ref IntPtr aValue,
            [MarshalAs(UnmanagedType.LPWStr)] string aCheckMsg,
            ref byte aCheckState);

        /// <summary>
        /// Both credentials travel as raw pointers passed by reference, so the callee can swap
        /// either address and the caller reads the new values itself.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool PromptUsernameAndPassword(
            mozIDOMWindowProxy aParent,
            [MarshalAs(UnmanagedType.LPWStr)] string aDialogTitle,
            [MarshalAs(UnmanagedType.LPWStr)] string aText,
            ref System.IntPtr aUsername,
            ref System.IntPtr aPassword,
            [MarshalAs(UnmanagedType.LPWStr)] string aCheckMsg,
            ref byte aCheckState);

        [return: MarshalAs(UnmanagedType.U1)]
        bool PromptPassword(
            mozIDOMWindowProxy aParent,
            [MarshalAs(UnmanagedType.LPWStr)] string aDialogTitle,
            [MarshalAs(UnmanagedType.LPWStr)] string aText,
            ref System.IntPtr aPassword,
            [MarshalAs(UnmanagedType.LPWStr)] string aCheckMsg,
            ref byte aCheckState);

        [return: MarshalAs(UnmanagedType.U1)]
        bool Select(
            mozIDOMWindowProxy aParent,
            [MarshalAs(UnmanagedType.LPWStr)] string aDialogTitle,
            [MarshalAs(UnmanagedType.LPWStr)] string aText,
            uint aCount,
            System.IntPtr aSelectList,
            out int aOutSelection);

        /// <summary>
        /// aChannel is passed as an untyped raw pointer rather than an interface, so the caller
        /// supplies the native address directly.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool PromptAuth(
            mozIDOMWindowProxy aParent,
            System.IntPtr aChannel,
            int level,
            nsIAuthInformation authInfo,
            [MarshalAs(UnmanagedType.LPWStr)] string checkboxLabel,
            ref byte checkValue);

        /// <summary>
        /// Returns the nsICancelable that the native side hands back as its out value; as in
        /// PromptAuth, aChannel is a raw pointer, while aCallback and aContext are marshaled as
        /// interface pointers.
        /// </summary>
        nsICancelable AsyncPromptAuth(
            mozIDOMWindowProxy aParent,
            System.IntPtr aChannel,
            nsIAuthPromptCallback aCallback,
            nsISupports aContext,
            uint level,
            nsIAuthInformation authInfo,
            [MarshalAs(UnmanagedType.LPWStr)] string checkboxLabel,
            ref byte checkValue);
    }
}
