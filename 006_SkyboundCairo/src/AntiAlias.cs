using System;

namespace Skybound.Cairo
{
	/// <summary>
	/// Defines mode of anti-aliasing.
	/// </summary>
	public enum AntiAlias
	{
		/// <summary>
		/// Hint that you don't care which method is used.
		/// </summary>
		Default,
		
		/// <summary>
		/// No anti-aliasing (bilevel alpha mask).
		/// </summary>
		None,
		
		/// <summary>
		/// Single-color (grayscale) anti-aliasing.
		/// </summary>
		Gray,
		
		/// <summary>
		/// Slow (RGB subpixel-order pixel drawing).
		/// </summary>
		Subpixel
	}
}
