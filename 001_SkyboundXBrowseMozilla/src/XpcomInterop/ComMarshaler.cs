using System;
using System.Runtime.InteropServices;

namespace Skybound.XBrowse.Mozilla.XpcomInterop
{
    /// <summary>
    /// Marshals through the COM interop of the runtime, where the engine's objects are COM objects (Windows).
    /// </summary>
    internal class ComMarshaler : IXpcomMarshaler
    {
        public static readonly IXpcomMarshaler Instance = new ComMarshaler();

        public object QueryInterface(object instance, Type interfaceType)
        {
            // A cast of a runtime callable wrapper queries the native object.
            return interfaceType.IsInstanceOfType(instance) ? instance : null;
        }

        public object Wrap(IntPtr pInterface, Type interfaceType, XpcomWrapApproach approach)
        {
            var instance = Marshal.GetObjectForIUnknown(pInterface);
            // The wrapper holds a reference of its own, so the one that was handed over is given back.
            if (approach == XpcomWrapApproach.DirectNoAddRef)
                Marshal.Release(pInterface);
            return QueryInterface(instance, interfaceType);
        }

        public int QueryNativeInterface(object instance, Guid uid, out IntPtr ppv)
        {
            var pUnknown = Marshal.GetIUnknownForObject(instance);
            try
            {
                return Marshal.QueryInterface(pUnknown, ref uid, out ppv);
            }
            finally
            {
                Marshal.Release(pUnknown);
            }
        }
    }
}
