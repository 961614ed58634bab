/*
 * Wraps a native service that resets, saves and reads preference files and hands out nsIPrefBranch
 * objects for a root prefix; file arguments are raw pointers the caller supplies.
 */
using System;
using System.Runtime.InteropServices;

namespace Skybound.XBrowse.Mozilla.XpcomInterop
{
    [ComImport(), Guid("1f84fd56-3956-40df-b86a-1ea01402ee96"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIPrefService
    {
        void ResetPrefs();
        void ResetUserPrefs();
        void SavePrefFile(IntPtr aFile);
        nsIPrefBranch GetBranch([MarshalAs(UnmanagedType.LPStr)] string aPrefRoot);
        nsIPrefBranch GetDefaultBranch([MarshalAs(UnmanagedType.LPStr)] string aPrefRoot);
        bool GetDirty();
        void ReadDefaultPrefsFromFile(IntPtr aFile);
        void ReadUserPrefsFromFile(IntPtr aFile);
        void _DEBUGONLY_ReadStats(IntPtr callback);
        void _DEBUGONLY_ResetStats();
    };
}
