namespace Skybound.Cairo
{
	/// <summary>
	/// A bitmask representing an edge region of an image.
	/// </summary>
	public enum EdgeImageMask
	{
		/// <summary>
		/// The top-left part of the image.
		/// </summary>
		TopLeft = 1 << 0,
		
		/// <summary>
		/// The top-center part of the image.
		/// </summary>
		TopCenter = 1 << 1,
		
		/// <summary>
		/// The top-right part of the image.
		/// </summary>
		TopRight = 1 << 2,
		
		/// <summary>
		/// The left-middle part of the image.
		/// </summary>
		MiddleLeft = 1 << 3,
		
		/// <summary>
		/// The center of the image.
		/// </summary>
		MiddleCenter = 1 << 4,
		
		/// <summary>
		/// The right-middle part of the image.
		/// </summary>
		MiddleRight = 1 << 5,
		
		/// <summary>
		/// The bottom-left part of the image.
		/// </summary>
		BottomLeft = 1 << 6,
		
		/// <summary>
		/// The bottom-center part of the image.
		/// </summary>
		BottomCenter = 1 << 7,
		
		/// <summary>
		/// The bottom-right part of the image.
		/// </summary>
		BottomRight = 1 << 8,

		/// <summary>
		/// The top row of the image.
		/// </summary>
		Top = TopLeft | TopCenter | TopRight,

		/// <summary>
		/// The middle row of the image.
		/// </summary>
		Middle = MiddleLeft | MiddleCenter | MiddleRight,

		/// <summary>
		/// The bottom row of the image.
		/// </summary>
		Bottom = BottomLeft | BottomCenter | BottomRight,

		/// <summary>
		/// All nine parts of the image.
		/// </summary>
		All = Top | Middle | Bottom
	}
}
