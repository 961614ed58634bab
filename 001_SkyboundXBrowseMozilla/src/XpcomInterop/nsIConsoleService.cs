/*
 * Declares the engine's console interfaces, so managed code can log text, register a listener
 * whose Observe receives console messages, and read a message's level, time stamp and text. A
 * message that is also an nsIScriptError adds its source file, line, column, flags and category.
 * Each interface lists its methods in the engine's vtable order, so reordering, inserting or
 * removing a member shifts every later slot.
 */
using System;
using System.Runtime.InteropServices;

namespace Skybound.XBrowse.Mozilla.XpcomInterop
{
    [ComImport(), Guid("0eb81d20-c37e-42d4-82a8-ca9ae96bdf52"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIConsoleService
    {
        void LogMessage(nsIConsoleMessage message);
        void LogStringMessage([MarshalAs(UnmanagedType.LPWStr)] string message);
        /// <summary>
        /// Only fills its vtable slot.
        /// </summary>
        void STUB_GetMessageArray();
        /// <summary>
        /// The listener is a managed object that implements nsIConsoleListener; pass the same
        /// object to UnregisterListener to remove it.
        /// </summary>
        void RegisterListener(nsIConsoleListener listener);
        void UnregisterListener(nsIConsoleListener listener);
    }

    [ComImport(), Guid("35c400a4-5792-438c-b915-65e30d58d557"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIConsoleListener
    {
        void Observe(nsIConsoleMessage aMessage);
    }

    [ComImport(), Guid("3aba9617-10e2-4839-83ae-2e6fc4df428b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIConsoleMessage
    {
        uint GetLogLevel();
        long GetTimeStamp();
        /// <summary>
        /// The engine allocates the returned text; the marshaler frees it.
        /// </summary>
        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetMessage();
    }

    /// <summary>
    /// Derives from nsIConsoleMessage, whose members come first in its vtable and are repeated here.
    /// </summary>
    [ComImport(), Guid("63eb4d3e-7d99-4150-b4f3-11314f9d82a9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIScriptError
    {
        uint GetLogLevel();
        long GetTimeStamp();
        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetMessage();
        void STUB_ToString();
        /// <summary>
        /// The engine writes into the caller's string; nsString.Get(error.GetErrorMessage) reads it
        /// and disposes the buffer. GetSourceName and GetSourceLine are read the same way.
        /// </summary>
        void GetErrorMessage(nsAString aErrorMessage);
        void GetSourceName(nsAString aSourceName);
        void GetSourceLine(nsAString aSourceLine);
        int GetLineNumber();
        int GetColumnNumber();
        uint GetFlags();
        [return: MarshalAs(UnmanagedType.LPStr)]
        string GetCategory();
        ulong GetOuterWindowID();
    }
}
