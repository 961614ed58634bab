using System;

namespace Skybound.MacLibrary
{
	/// <summary>
	/// Represents a CF object that this wrapper holds one reference to.
	/// </summary>
	public abstract class CFTypeRef : ObjectPtr
	{
		/// <summary>
		/// Initializes a new instance of the CFTypeRef class; the subclass assigns the pointer.
		/// </summary>
		protected CFTypeRef()
		{
		}

		/// <summary>
		/// Initializes a new instance of the CFTypeRef class that wraps an existing pointer.
		/// </summary>
		/// <param name="pointer">The CF object.</param>
		/// <param name="retainRequired">True when the caller does not own a reference to hand over.</param>
		protected CFTypeRef(IntPtr pointer, bool retainRequired)
		{
			AssignPointer(pointer, retainRequired);
		}

		/// <summary>
		/// Sets the wrapped pointer, adding a reference first when the wrapper is not handed one.
		/// </summary>
		protected void AssignPointer(IntPtr pointer, bool retainRequired)
		{
			if (retainRequired && pointer != IntPtr.Zero)
			{
				CFType.Retain(pointer);
			}
			_Pointer = pointer;
		}

		/// <summary>
		/// Gets a cached method for releasing a pointer.
		/// </summary>
		protected virtual Action<IntPtr> GetReleaseMethod()
		{
			return CFType.Release;
		}

		/// <summary>
		/// Releases the reference; from the finalizer the release is queued, so it happens on the
		/// thread that flushes the queue and not on the finalizer thread.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (HasPointer(this))
			{
				ReleaseQueue.Enqueue(_Pointer, !disposing, GetReleaseMethod());
			}
			base.Dispose(disposing);
		}
	}
}
