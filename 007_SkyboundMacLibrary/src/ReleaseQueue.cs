using System;
using System.Collections.Generic;

namespace Skybound.MacLibrary
{
	/// <summary>
	/// Provides a queue for releasing local memory.
	/// </summary>
	public static class ReleaseQueue
	{
		/// <summary>
		/// Contains information about objects to be released.
		/// </summary>
		struct ReleaseStruct
		{
			public IntPtr Pointer;
			public Action<IntPtr> ReleaseMethod;
		}
		
		static Queue<ReleaseStruct> PendingReleases = new Queue<ReleaseStruct>();

		/// <summary>
		/// Releases all retained allocations.
		/// </summary>
		public static void Flush()
		{
			// During process shutdown the pending releases are skipped, because the native calls
			// may no longer be safe.
			if (Environment.HasShutdownStarted)
			{
				return;
			}

			// Count is read outside the lock and each item is released outside it, so release
			// methods can enqueue more items without deadlocking.
			while (PendingReleases.Count > 0)
			{
				ReleaseStruct s;
				lock (PendingReleases)
				{
					s = PendingReleases.Dequeue();
				}
				s.ReleaseMethod(s.Pointer);
			}
		}

		/// <summary>
		/// Releases or enqueues the specified object reference.
		/// </summary>
		/// <param name="pointer">The pointer to the object.</param>
		/// <param name="enqueue">True to defer the release until after the current memory pool is destroyed, or false for immediate release.</param>
		/// <param name="releaseMethod">The method for releasing the object reference.</param>
		public static void Enqueue(IntPtr pointer, bool enqueue, Action<IntPtr> releaseMethod)
		{
			if (releaseMethod == null)
			{
				return;
			}

			// A zero pointer and the marker of a disposed ObjectPtr are rejected outright.
			if ((pointer == IntPtr.Zero) || (pointer == ObjectPtr.ReleasedPointer))
			{
				throw new Exception("Attempted to release a NULL or RELEASED pointer.");
			}

			if (enqueue)
			{
				lock (PendingReleases)
				{
					PendingReleases.Enqueue(new ReleaseStruct {Pointer = pointer, ReleaseMethod = releaseMethod});
				}
			}
			else
			{
				// An immediate release also drains anything already queued.
				releaseMethod(pointer);
				Flush();
			}
		}

		/// <summary>
		/// Releases or enqueues the specified CFTypeRef memory reference.
		/// </summary>
		/// <param name="cfTypeRef">A pointer to a CFTypeRef.</param>
		/// <param name="enqueue">True to defer the release until after the current memory pool is destroyed, or false for immediate release.</param>
		public static void Enqueue(IntPtr cfTypeRef, bool enqueue)
		{
			Enqueue(cfTypeRef, enqueue, CFType.Release);
		}
	}
}
