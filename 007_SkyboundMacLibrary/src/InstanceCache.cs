using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Skybound.MacLibrary
{
	/// <summary>
	/// Maintains a collection of IntPtr/GCHandles. Useful when interacting with native callbacks.
	/// </summary>
	static class InstanceCache
	{
		/// <summary>
		/// Maps native pointers to the GC handles of their managed instances.
		/// </summary>
		static readonly Dictionary<IntPtr, GCHandle> InstanceToGCHandleMap = new Dictionary<IntPtr, GCHandle>();

		/// <summary>
		/// Sets the GC handle for the specified pointer.
		/// </summary>
		public static void SetGCHandle(IntPtr pointer, object instance, GCHandleType handleType)
		{
			// The map is shared across threads, so every access holds this lock.
			lock (InstanceToGCHandleMap)
			{
				GCHandle handle;
				// Setting a handle again for the same pointer frees the previous one first, so
				// repeated calls do not leak handles.
				if (InstanceToGCHandleMap.TryGetValue(pointer, out handle) && handle.IsAllocated)
				{
					handle.Free();
				}
				InstanceToGCHandleMap[pointer] = GCHandle.Alloc(instance, handleType);
			}
		}

		/// <summary>
		/// Frees the GC handle for the specified pointer.
		/// </summary>
		public static void FreeGCHandle(IntPtr pointer)
		{
			lock (InstanceToGCHandleMap)
			{
				GCHandle handle;
				// Freeing an unknown pointer does nothing.
				if (InstanceToGCHandleMap.TryGetValue(pointer, out handle))
				{
					if (handle.IsAllocated)
					{
						handle.Free();
					}
					InstanceToGCHandleMap.Remove(pointer);
				}
			}
		}

		/// <summary>
		/// Gets the object instance associated with the specified pointer.
		/// </summary>
		public static object Find(IntPtr pointer)
		{
			lock (InstanceToGCHandleMap)
			{
				GCHandle handle;
				// An unknown pointer returns null, and so does a weak handle whose target has
				// already been collected.
				return InstanceToGCHandleMap.TryGetValue(pointer, out handle) ? handle.Target : null;
			}
		}
	}
}
