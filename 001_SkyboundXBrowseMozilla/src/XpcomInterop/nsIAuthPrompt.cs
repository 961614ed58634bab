/*
 * Declares five imported interfaces that carry only an IID; a cast of a wrapper to one succeeds
 * only when the native object answers to that IID, and the prompt service uses them as parameter
 * and return types.
 */
using System;
using System.Runtime.InteropServices;

namespace Skybound.XBrowse.Mozilla.XpcomInterop
{
    // Interfaces that the code passes along or compares by IID only; none of their members is called.

    [ComImport(), Guid("358089f9-ee4b-4711-82fd-bcd07fc62061"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIAuthPrompt
    {
    }

    /// <summary>
    /// This is an IID of its own, not a subtype of nsIAuthPrompt, so each is queried separately.
    /// </summary>
    [ComImport(), Guid("651395eb-8612-4876-8ac0-a88d4dce9e1e"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIAuthPrompt2
    {
    }

    [ComImport(), Guid("0d73639c-2a92-4518-9f92-28f71fea5f20"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIAuthInformation
    {
    }

    [ComImport(), Guid("bdc387d7-2d29-4cac-92f1-dd75d786631d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIAuthPromptCallback
    {
    }

    [ComImport(), Guid("d94ac0a0-bb18-46b8-844e-84159064b0bd"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsICancelable
    {
    }
}
