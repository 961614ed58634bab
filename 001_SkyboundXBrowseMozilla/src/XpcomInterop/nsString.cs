// The engine's UTF-8 string type is its 8-bit string (a typedef of nsACString).
global using nsAUTF8String = Skybound.XBrowse.Mozilla.XpcomInterop.nsACString;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Skybound.XBrowse.Mozilla.XpcomInterop
{
    /// <summary>
    /// The engine's UTF-16 string (nsAString), laid out as its nsTSubstring: data pointer, length, data flags and
    /// class flags. It is passed to the engine by pointer, so the engine reads it and may assign a buffer of its own,
    /// which <see cref="Dispose"/> hands back to the engine.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class nsAString : IDisposable
    {
        IntPtr mData;
        uint mLength;
        ushort mDataFlags;
        ushort mClassFlags;

        public nsAString()
        {
            nsStringBuffers.InitEmpty(out mData, out mLength, out mDataFlags, out mClassFlags);
        }

        public override string ToString()
        {
            return mData == IntPtr.Zero || mLength == 0 ? "" : Marshal.PtrToStringUni(mData, (int)mLength);
        }

        public void Dispose()
        {
            nsStringBuffers.Release(this, ref mData, ref mLength, ref mDataFlags);
        }
    }

    /// <summary>
    /// The engine's 8-bit string (nsACString), laid out as <see cref="nsAString"/>; its text is taken as UTF-8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class nsACString : IDisposable
    {
        IntPtr mData;
        uint mLength;
        ushort mDataFlags;
        ushort mClassFlags;

        public nsACString()
        {
            nsStringBuffers.InitEmpty(out mData, out mLength, out mDataFlags, out mClassFlags);
        }

        public nsACString(string value) : this()
        {
            if (!string.IsNullOrEmpty(value))
            {
                var bytes = Encoding.UTF8.GetBytes(value);
                mData = nsStringBuffers.Allocate(bytes, 1);
                mLength = (uint)bytes.Length;
            }
        }

        public override string ToString()
        {
            if (mData == IntPtr.Zero || mLength == 0)
                return "";

            var bytes = new byte[mLength];
            Marshal.Copy(mData, bytes, 0, bytes.Length);
            return Encoding.UTF8.GetString(bytes);
        }

        public void Dispose()
        {
            nsStringBuffers.Release(this, ref mData, ref mLength, ref mDataFlags);
        }
    }

    /// <summary>
    /// Buffers of the string types: the ones allocated here are freed here, the ones the engine assigned go back to
    /// the engine.
    /// </summary>
    internal static class nsStringBuffers
    {
        // Data flags: the buffer is null-terminated; it is a shared string buffer; the string owns it (heap).
        const ushort TERMINATED = 1 << 0;
        const ushort REFCOUNTED = 1 << 2;
        const ushort OWNED = 1 << 3;
        // Class flag: the string must stay null-terminated (an nsString).
        const ushort NULL_TERMINATED = 1 << 1;

        static readonly HashSet<IntPtr> ManagedBuffers = new HashSet<IntPtr>();
        static readonly IntPtr EmptyBuffer = Marshal.AllocHGlobal(4);

        static nsStringBuffers()
        {
            Marshal.WriteInt32(EmptyBuffer, 0);
        }

        public static void InitEmpty(out IntPtr data, out uint length, out ushort dataFlags, out ushort classFlags)
        {
            data = EmptyBuffer;
            length = 0;
            dataFlags = TERMINATED;
            classFlags = NULL_TERMINATED;
        }

        /// <summary>
        /// Copies the text into a new buffer followed by a terminator of the given size. The engine does not own
        /// the buffer, so it never frees it.
        /// </summary>
        public static IntPtr Allocate(byte[] bytes, int terminatorSize)
        {
            var buffer = Marshal.AllocHGlobal(bytes.Length + terminatorSize);
            Marshal.Copy(bytes, 0, buffer, bytes.Length);
            for (int i = 0; i < terminatorSize; i++)
                Marshal.WriteByte(buffer, bytes.Length + i, 0);

            lock (ManagedBuffers)
                ManagedBuffers.Add(buffer);
            return buffer;
        }

        /// <summary>
        /// Frees the string's data and leaves it empty.
        /// </summary>
        public static void Release(object str, ref IntPtr data, ref uint length, ref ushort dataFlags)
        {
            if (data != EmptyBuffer && data != IntPtr.Zero)
            {
                bool managed;
                lock (ManagedBuffers)
                    managed = ManagedBuffers.Remove(data);

                if (managed)
                {
                    Marshal.FreeHGlobal(data);
                }
                else if ((dataFlags & (OWNED | REFCOUNTED)) != 0)
                {
                    if (Xpcom.nsTSubstring_Finalize != null)
                    {
                        var handle = GCHandle.Alloc(str, GCHandleType.Pinned);
                        try
                        {
                            Xpcom.nsTSubstring_Finalize(handle.AddrOfPinnedObject());
                        }
                        finally
                        {
                            handle.Free();
                        }
                    }
                    else if (Xpcom.nsSubstring_ReleaseData != null)
                    {
                        Xpcom.nsSubstring_ReleaseData(data, dataFlags);
                    }
                }
            }

            data = EmptyBuffer;
            length = 0;
            dataFlags = TERMINATED;
        }
    }

    /// <summary>
    /// Reads string attributes that the engine writes into a caller's string.
    /// </summary>
    internal static class nsString
    {
        public delegate void StringAttributeUnicode(nsAString value);
        public delegate void StringAttributeUtf8(nsAUTF8String value);

        public static string Get(StringAttributeUnicode getter)
        {
            using (var value = new nsAString())
            {
                getter(value);
                return value.ToString();
            }
        }

        public static string Get(StringAttributeUtf8 getter)
        {
            using (var value = new nsAUTF8String())
            {
                getter(value);
                return value.ToString();
            }
        }
    }
}
