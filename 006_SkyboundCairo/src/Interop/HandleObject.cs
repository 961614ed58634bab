using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Skybound.Interop
{
	/// <summary>
	/// Base class of the managed wrappers around reference-counted native handles. Each native
	/// handle has at most one live wrapper, which <see cref="GetInstance"/> finds again.
	/// </summary>
	public abstract class HandleObject : IDisposable
	{
		/// <summary>
		/// The native functions that manage one kind of handle. Reference, SetUserData and
		/// GetUserData may be null where the native type has none.
		/// </summary>
		internal sealed class HandleObjectMethods
		{
			public Action<IntPtr> Destroy;
			public Action<IntPtr> Reference;
			public Func<HandleRef, IntPtr, IntPtr, IntPtr, int> SetUserData;
			public Func<HandleRef, IntPtr, IntPtr> GetUserData;
		}

		/// <summary>
		/// Creates an empty wrapper for a handle that has none yet.
		/// </summary>
		public delegate HandleObject CreateInstance();

		static readonly Dictionary<IntPtr, WeakReference> Instances = new Dictionary<IntPtr, WeakReference>();

		IntPtr _Handle;
		bool OwnsHandle;

		internal abstract HandleObjectMethods ObjectMethods { get; }

		/// <summary>
		/// Returns the live wrapper of a native handle, or wraps it with a new object from
		/// <paramref name="create"/>. A new wrapper takes its own native reference, so it stays
		/// valid however the handle was obtained.
		/// </summary>
		public static HandleObject GetInstance(IntPtr handle, CreateInstance create)
		{
			if (handle == IntPtr.Zero)
				return null;

			lock (Instances)
			{
				WeakReference weak;
				if (Instances.TryGetValue(handle, out weak))
				{
					var existing = weak.Target as HandleObject;
					if (existing != null)
						return existing;
				}
			}

			HandleObject result = create();
			var methods = result.ObjectMethods;
			// Without a native reference count the wrapper cannot own the handle.
			if (methods.Reference != null)
				methods.Reference(handle);
			result.AssignHandle(handle, methods.Reference != null);
			return result;
		}

		/// <summary>
		/// Makes this object the wrapper of <paramref name="handle"/>. When
		/// <paramref name="ownsHandle"/> is true, the object releases the handle when it is disposed
		/// or finalized.
		/// </summary>
		protected internal void AssignHandle(IntPtr handle, bool ownsHandle)
		{
			ReleaseHandle();
			_Handle = handle;
			OwnsHandle = ownsHandle;
			if (handle != IntPtr.Zero)
			{
				lock (Instances)
					Instances[handle] = new WeakReference(this);
			}
		}

		/// <summary>
		/// Attaches a value to the native object under <paramref name="key"/>.
		/// </summary>
		protected internal void SetUserData(IntPtr key, IntPtr value)
		{
			ObjectMethods.SetUserData(this, key, value, IntPtr.Zero);
		}

		/// <summary>
		/// Gets the value attached under <paramref name="key"/>, or zero.
		/// </summary>
		protected internal IntPtr GetUserData(IntPtr key)
		{
			return ObjectMethods.GetUserData(this, key);
		}

		void ReleaseHandle()
		{
			IntPtr handle = _Handle;
			if (handle == IntPtr.Zero)
				return;

			_Handle = IntPtr.Zero;
			lock (Instances)
			{
				WeakReference weak;
				// Only this object's own entry is removed; a newer wrapper may hold the slot.
				if (Instances.TryGetValue(handle, out weak) && (weak.Target == this || weak.Target == null))
					Instances.Remove(handle);
			}
			if (OwnsHandle)
				HandleContext.Current.Perform(ObjectMethods.Destroy, handle);
		}

		public void Dispose()
		{
			ReleaseHandle();
			GC.SuppressFinalize(this);
		}

		~HandleObject()
		{
			ReleaseHandle();
		}

		public static implicit operator HandleRef(HandleObject obj)
		{
			return (object)obj == null ? new HandleRef(null, IntPtr.Zero) : new HandleRef(obj, obj._Handle);
		}
	}
}
