/*
 * Exposes a native preference branch for reading, writing, locking, clearing and observing typed
 * preferences by name. Calls are dispatched through the vtable, so members must stay in this
 * order, and the _NOTXPCOM_ entries keep their slots so that later members line up. Pref names are
 * passed as narrow ANSI strings, while string values go through the nsACString and nsAUTF8String
 * wrapper types, with results written into a wrapper the caller supplies rather than returned.
 */
using System;
using System.Runtime.InteropServices;

namespace Skybound.XBrowse.Mozilla.XpcomInterop
{
    [ComImport(), Guid("55d25e49-793f-4727-a69f-de8b15f4b985"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIPrefBranch
    {
        void GetRoot(nsAString aString);
        int GetPrefType([MarshalAs(UnmanagedType.LPStr)] string aPrefName);
        bool GetBoolPrefWithDefault([MarshalAs(UnmanagedType.LPStr)] string aPrefName, [MarshalAs(UnmanagedType.U1)] bool aDefaultValue);
        bool _NOTXPCOM_GetBoolPref([MarshalAs(UnmanagedType.LPStr)] string aPrefName);
        void SetBoolPref([MarshalAs(UnmanagedType.LPStr)] string aPrefName, bool aValue);
        float GetFloatPrefWithDefault([MarshalAs(UnmanagedType.LPStr)] string aPrefName, float aDefaultValue);
        float _NOTXPCOM_GetFloatPref([MarshalAs(UnmanagedType.LPStr)] string aPrefName);

        /// <summary>
        /// No value is returned; the result is written into retVal, which the caller passes in and
        /// reads after the call.
        /// </summary>
        void GetCharPrefWithDefault(
            [MarshalAs(UnmanagedType.LPStr)] string aPrefName,
            nsACString aDefaultValue,
            nsACString retVal);

        void _NOTXPCOM_GetCharPref([MarshalAs(UnmanagedType.LPStr)] string aPrefName, nsACString retVal);
        void SetCharPref([MarshalAs(UnmanagedType.LPStr)] string aPrefName, nsACString aValue);

        void GetStringPref(
            [MarshalAs(UnmanagedType.LPStr)] string aPrefName,
            nsAUTF8String aDefaultValue,
            nsAUTF8String aString);

        void SetStringPref([MarshalAs(UnmanagedType.LPStr)] string aPrefName, nsAUTF8String aValue);
        int GetIntPrefWithDefault([MarshalAs(UnmanagedType.LPStr)] string aPrefName, int aDefaultValue);
        int _NOTXPCOM_GetIntPref([MarshalAs(UnmanagedType.LPStr)] string aPrefName);
        void SetIntPref([MarshalAs(UnmanagedType.LPStr)] string aPrefName, int aValue);
        /// <summary>
        /// aValue is passed as a raw pointer with no marshaling, so the caller must supply valid
        /// unmanaged memory and interpret what is written there afterwards.
        /// </summary>
        void GetComplexValue([MarshalAs(UnmanagedType.LPStr)] string aPrefName, [In] ref Guid aType, IntPtr aValue);
        void SetComplexValue([MarshalAs(UnmanagedType.LPStr)] string aPrefName, [In] ref Guid aType, nsISupports aValue);
        void ClearUserPref([MarshalAs(UnmanagedType.LPStr)] string aPrefName);
        void LockPref([MarshalAs(UnmanagedType.LPStr)] string aPrefName);
        bool PrefHasUserValue([MarshalAs(UnmanagedType.LPStr)] string aPrefName);
        bool PrefIsLocked([MarshalAs(UnmanagedType.LPStr)] string aPrefName);
        void UnlockPref([MarshalAs(UnmanagedType.LPStr)] string aPrefName);
        void DeleteBranch([MarshalAs(UnmanagedType.LPStr)] string aStartingAt);
        /// <summary>
        /// aCount comes back through out, while aChildArray is a raw pointer that the caller
        /// supplies and reads itself.
        /// </summary>
        void GetChildList([MarshalAs(UnmanagedType.LPStr)] string aStartingAt, out uint aCount, IntPtr aChildArray);
        void ResetBranch([MarshalAs(UnmanagedType.LPStr)] string aStartingAt);
        void AddObserver([MarshalAs(UnmanagedType.LPStr)] string aDomain, nsIObserver aObserver, bool aHoldWeak);
        void RemoveObserver([MarshalAs(UnmanagedType.LPStr)] string aDomain, nsIObserver aObserver);
    }
}
