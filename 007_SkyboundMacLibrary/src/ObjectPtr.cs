using System;
using System.Runtime.InteropServices;

namespace Skybound.MacLibrary
{
	/// <summary>
	/// Represents a pointer.
	/// </summary>
	/// <remarks>This is the base type used by the majority of wrapped classes.</remarks>
	public abstract class ObjectPtr : IDisposable
	{
		/// <summary>
		/// This marks a disposed object, so it can be told apart from a zero pointer, which means
		/// none was ever assigned.
		/// </summary>
		internal static readonly IntPtr ReleasedPointer = new IntPtr(-1);

		internal IntPtr _Pointer;

		/// <summary>
		/// Initializes a new instance of the ObjectPtr class.
		/// </summary>
		protected ObjectPtr()
		{
		}

		/// <summary>
		/// Returns a pointer to this object.
		/// </summary>
		public virtual IntPtr ToIntPtr()
		{
			// A disposed object throws instead of returning its marker value to native code.
			if (_Pointer == ReleasedPointer)
			{
				throw new ObjectDisposedException("");
			}
			return _Pointer;
		}

		/// <summary>
		/// Gets a value that indicates whether the object holds a native pointer that has not been released.
		/// </summary>
		protected static bool HasPointer(ObjectPtr ptr)
		{
			return ((ptr != null) && (ptr._Pointer != IntPtr.Zero) && (ptr._Pointer != ReleasedPointer));
		}

		#region Conversions

		public static implicit operator IntPtr(ObjectPtr obj)
		{
			return (obj == null) ? IntPtr.Zero : obj.ToIntPtr();
		}

		/// <summary>
		/// HandleRef keeps obj reachable until the native call returns. A null obj causes ToIntPtr
		/// to be called on null.
		/// </summary>
		public static implicit operator HandleRef(ObjectPtr obj)
		{
			return new HandleRef(obj, obj);
		}
		#endregion

		#region IDisposable Members

		/// <summary>
		/// Finalizes this instance of the ObjectPtr class.
		/// </summary>
		~ObjectPtr()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Releases the unmanaged resources used by this instance and optionally disposes of the managed resources.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			// Here the base class only marks the object as released; subclasses do the actual
			// native release.
			_Pointer = ReleasedPointer;
			if (disposing)
			{
				GC.SuppressFinalize(this);
			}
		}
		#endregion
	}
}
