using System;
using Skybound.Interop;
using Skybound.Cairo;

namespace Skybound.Cairo
{
	/// <summary>
	/// Provides a managed static or dynamic array of <see cref="TextCluster"/> that can be used in unmanaged code.
	/// </summary>
	public class TextClusterArray : IDisposable
	{
		/// <summary>
		/// Element0 holds the native block; zero means the array has been disposed.
		/// </summary>
		IntPtr Element0;
		int _Length;
		
		/// <summary>
		/// A static empty array.
		/// </summary>
		public static readonly TextClusterArray Empty = new TextClusterArray(0);
		
		/// <summary>
		/// Initializes a new instance of <see cref="TextClusterArray"/> wrapping a static or dynamic array of <see cref="TextCluster"/>.
		/// </summary>
		public TextClusterArray(int length)
		{
			// A negative length is rejected before any native memory is allocated.
			if(length < 0)
				throw new ArgumentOutOfRangeException("length");
			
			Element0 = TextCluster.Allocate(length);
			_Length = length;
		}
		
		/// <summary>
		/// Wraps an existing native block with the given length without allocating.
		/// </summary>
		internal TextClusterArray(IntPtr element0, int length)
		{
			Element0 = element0;
			_Length = length;
		}
		
		internal static unsafe void Copy(TextCluster[] source, int startIndex, IntPtr dest_cairo_text_cluster_t,
			int destStartIndex, int glyphsToCopy)
		{
			// A zero or negative count returns before the source is pinned, so an empty source
			// array is never indexed.
			if(glyphsToCopy <= 0)
				return;
			
			// The destination is offset by whole TextCluster elements, so destStartIndex counts
			// elements, not bytes.
			TextCluster* pDest = (TextCluster*)dest_cairo_text_cluster_t + destStartIndex;
			fixed(TextCluster* pSource = &source[startIndex])
			{
				TextCluster* pSourceCurr = pSource;
				
				for(int i = 0; i < glyphsToCopy; i++)
					*pDest++ = *pSourceCurr++;
			}
		}
		
		internal static unsafe void Copy(IntPtr source_cairo_text_cluster_t, int startIndex,
			TextCluster[] dest, int destStartIndex, int glyphsToCopy)
		{
			if(glyphsToCopy <= 0)
				return;
			
			// The source is offset by element count, as in the other overload.
			TextCluster* pSource = (TextCluster*)source_cairo_text_cluster_t + startIndex;
			fixed(TextCluster* pDest = &dest[destStartIndex])
			{
				TextCluster* pDestCurr = pDest;
				
				for(int i = 0; i < glyphsToCopy; i++)
					*pDestCurr++ = *pSource++;
			}
		}

		/// <summary>
		/// Frees the unmanaged memory held by the <see cref="TextClusterArray"/> instance.
		/// </summary>
		~TextClusterArray()
		{
			Dispose();
		}
		
		/// <summary>
		/// Disposes this instance. No further members should be accessed by the caller.
		/// </summary>
		public void Dispose()
		{
			if(Element0 != IntPtr.Zero)
			{
				// Freeing goes through HandleContext.Current.Perform rather than a direct call to
				// Free.
				HandleContext.Current.Perform(TextCluster.Free, Element0);
				
				// Clearing the pointer makes a second Dispose, or the finalizer after Dispose, a
				// no-op.
				Element0 = IntPtr.Zero;
			}
			
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Gets or sets the item at the specified index.
		/// </summary>
		/// <param name="index">The index of the element in the <see cref="TextClusterArray"/> to get or set.</param>
		/// <returns>The item at the specified index.</returns>
		public unsafe TextCluster this[int index]
		{
			get
			{
				if(Element0 == IntPtr.Zero)
					throw new ObjectDisposedException("TextClusterArray");
				
				if(index < 0 || index >= Length)
					throw new ArgumentOutOfRangeException("index");
				
                return ((TextCluster*)Element0)[index];
			}
			set
			{
				if(Element0 == IntPtr.Zero)
					throw new ObjectDisposedException("TextClusterArray");
				
				if(index < 0 || index >= Length)
					throw new ArgumentOutOfRangeException("index");
				
                ((TextCluster*)Element0)[index] = value;
			}
		}

		/// <summary>
		/// Gets the number of elements in the <see cref="TextClusterArray"/>.
		/// </summary>
		public int Length
		{
			get
			{
				// A zero-length array is allowed to report its length even after disposal; a
				// non-empty one throws.
				if(Element0 == IntPtr.Zero && _Length > 0)
					throw new ObjectDisposedException("TextClusterArray");
				
				return _Length;
			}
		}
		
		internal unsafe IntPtr AddressOf(int index)
		{
			if(Element0 == IntPtr.Zero)
				throw new ObjectDisposedException("TextClusterArray");
			
			if(index < 0 || index >= Length)
				throw new ArgumentOutOfRangeException("index");
			
			// Pointer arithmetic in elements: index 3 gives Element0 plus 3 times the struct size.
			return (IntPtr)((TextCluster*)Element0 + index);
		}
		
		/// <summary>
		/// Allocates a dynamically-sized managed array and copies the elements of the <see cref="TextClusterArray"/> instance into it.
		/// </summary>
		public TextCluster[] ToArray()
		{
			if(Element0 == IntPtr.Zero && _Length > 0)
				throw new ObjectDisposedException("TextClusterArray");
				
			var a = new TextCluster[Length];
			// The implicit IntPtr conversion of this instance supplies the native source pointer.
			Copy(this, 0, a, 0, Length);
			return a;
		}
		
		/// <summary>
		/// Gets the pointer to the native memory block that represents the <see cref="TextClusterArray"/>.
		/// </summary>
		public static implicit operator IntPtr(TextClusterArray array)
		{
			return array.Element0;
		}
	}
}
