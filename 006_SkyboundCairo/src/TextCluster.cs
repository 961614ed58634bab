using System;

namespace Skybound.Cairo
{
	/// <summary>
	/// Represents a cluster of characters that must be displayed together in a specified order.
	/// </summary>
	[Serializable]
	public struct TextCluster
	{
		#region Interop
		
		/// <summary>
		/// The managed struct is used directly as the native cluster element, so its field order
		/// and size must stay matched to it: Bytes first, then Glyphs.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("libcairo-2.dll", EntryPoint = "cairo_text_cluster_allocate", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		internal static extern IntPtr Allocate(int count);
		
		/// <summary>
		/// Only pointers obtained from Allocate should be released here.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("libcairo-2.dll", EntryPoint = "cairo_text_cluster_free", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		internal static extern void Free(IntPtr cairo_text_cluster_t);
		
		#endregion
		
		/// <summary>
		/// Gets or sets the number of bytes in the UTF-8 encoded string that are covered by the cluster (&gt;= 0).
		/// </summary>
		public int Bytes
		{ get; set; }
		
		/// <summary>
		/// Gets or sets the number of glyphs covered by the cluster (&gt;= 0).
		/// </summary>
		public int Glyphs
		{ get; set; }
	}
}
