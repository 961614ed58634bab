using System;
using System.Runtime.InteropServices;

namespace Skybound.XBrowse.Mozilla.XpcomInterop
{
    /// <summary>
    /// The engine's segment writer that nsIInputStream.ReadSegments hands in: it takes up to aCount bytes from
    /// aFromSegment and reports in aWriteCount how many it took.
    /// </summary>
    internal delegate int nsWriteSegmentFun(
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(ManualMarshaling.XpcomInterfaceMarshaler), MarshalCookie = "Skybound.XBrowse.Mozilla.XpcomInterop.nsIInputStream")] nsIInputStream aInStream,
        IntPtr aClosure, IntPtr aFromSegment, int aToOffset, int aCount, out int aWriteCount);
}
