/*
 * Wraps a native factory that returns a raw interface pointer for a mozIDOMWindowProxy parent and
 * a requested IID; PreserveSig returns the HRESULT for the caller to check.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Skybound.XBrowse.Mozilla.XpcomInterop
{
    [ComImport, Guid("2803541c-c96a-4ff1-bd7c-9cb566d46aeb"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIPromptFactory
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetPrompt(mozIDOMWindowProxy aParent, ref Guid iid, out IntPtr result);
    }
}
