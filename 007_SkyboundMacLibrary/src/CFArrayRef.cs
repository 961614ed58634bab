using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Skybound.MacLibrary
{
    /// <summary>
    /// A structure for working with CFArray. Only supports mutable arrays and cannot hold value types.
    /// </summary>
    public struct CFArrayRef : IDisposable, IEnumerable<IntPtr>
    {
        #region P/Invoke
        /// <summary>
        /// Passing zero for the allocator selects the default allocator, and zero for the callbacks
        /// means the array neither retains nor releases what it holds; callers therefore keep
        /// ownership of every element.
        /// </summary>
        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFArrayCreateMutable")]
        static extern IntPtr CFArrayCreateMutable(IntPtr CFAllocatorRef_allocator,
                                                         Int32 capacity,
                                                         IntPtr CFArrayCallBacks_keyCallBacks);

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFArrayAppendValue")]
        static extern void CFArrayAppendValue(IntPtr cfArrayRef, IntPtr value);

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFArrayGetCount")]
        static extern Int32 CFArrayGetCount(IntPtr cfArrayRef);

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFArrayGetValueAtIndex")]
        static extern IntPtr CFArrayGetValueAtIndex(IntPtr cfArrayRef, Int32 index);
        #endregion

        /// <summary>
        /// Gets the address of the CF object.
        /// </summary>
        public IntPtr Pointer { get; private set; }

        /// <summary>
        /// Casts a CFArrayRef from an IntPtr.
        /// </summary>
        public static implicit operator CFArrayRef(IntPtr ptr)
        {
            // Wrapping a pointer adds no retain, so Dispose releases a reference the caller must
            // already own.
            return new CFArrayRef { Pointer = ptr };
        }

        /// <summary>
        /// Casts a CFArrayRef to an IntPtr.
        /// </summary>
        public static implicit operator IntPtr(CFArrayRef cfRef)
        {
            return cfRef.Pointer;
        }

        /// <summary>
        /// Releases the reference to the CF object.
        /// </summary>
        public void Dispose()
        {
            // Dispose may be called more than once: the pointer is cleared afterwards and a zero
            // pointer is never released.
            if (Pointer != IntPtr.Zero)
            {
                CFType.Release(Pointer);
            }
            Pointer = IntPtr.Zero;
        }

        /// <summary>
        /// Creates a new, mutable CFArrayRef pointer.
        /// </summary>
        public static CFArrayRef CreateMutable()
        {
            // A capacity of 0 leaves the array unbounded, and the null callbacks make the array
            // store bare pointers, which is why value types are not supported.
            return CFArrayCreateMutable(IntPtr.Zero, 0, IntPtr.Zero);
        }

        /// <summary>
        /// Appends a value to the end of the array. Invalid if the array is not mutable.
        /// </summary>
        public void AppendValue(IntPtr value)
        {
            // Appending to an unset wrapper is silently ignored rather than passed to the native
            // call.
            if (Pointer != IntPtr.Zero)
            {
                CFArrayAppendValue(Pointer, value);
            }
        }

        /// <summary>
        /// Gets the number of elements in the array.
        /// </summary>
        public Int32 Count
        {
            get { return (Pointer == IntPtr.Zero) ? 0 : CFArrayGetCount(Pointer); }
        }

        /// <summary>
        /// Returns the value at the specified index.
        /// </summary>
        /// <param name="index">Starts at 0.</param>
        public IntPtr GetValueAtIndex(Int32 index)
        {
            return (Pointer == IntPtr.Zero) ? IntPtr.Zero : CFArrayGetValueAtIndex(Pointer, index);
        }

        /// <summary>
        /// Gets an enumerator to iterate over all items in the collection.
        /// </summary>
        public IEnumerator<IntPtr> GetEnumerator()
        {
            // The count is read once before the loop, so items appended during enumeration are not
            // visited.
            for (Int32 count = Count, i = 0; i < count; i++)
            {
                yield return GetValueAtIndex(i);
            }
        }

        /// <summary>
        /// Gets an enumerator to iterate over all items in the collection.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
