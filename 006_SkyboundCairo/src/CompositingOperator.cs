namespace Skybound.Cairo
{
	/// <summary>
	/// Defines Porter and Duff compositing operators for <see cref="DrawingContext.Operator"/>.
	/// </summary>
	public enum CompositingOperator
	{
		/// <summary>
		/// No source or dest, result is <c>(0,0,0,0)</c>.
		/// </summary>
		Clear,
		
		/// <summary>
		/// Source only, where dest doesn't overlap source.
		/// </summary>
		Source,
		
		/// <summary>
		/// Source over dest.
		/// </summary>
		Over,
		
		/// <summary>
		/// Source where dest is non-zero.
		/// </summary>
		In,
		
		/// <summary>
		/// Source where dest is zero.
		/// </summary>
		Out,
		
		/// <summary>
		/// Dest + source where dest non-zero.
		/// </summary>
		Atop,
		
		/// <summary>
		/// Dest only, where source doesn't overlap dest.
		/// </summary>
		Dest,
		
		/// <summary>
		/// Dest over source.
		/// </summary>
		DestOver,
		
		/// <summary>
		/// Dest where source is non-zero.
		/// </summary>
		DestIn,
		
		/// <summary>
		/// Dest where source is zero.
		/// </summary>
		DestOut,
		
		/// <summary>
		/// Source + dest where source is non-zero.
		/// </summary>
		DestAtop,
		
		/// <summary>
		/// Source xor dest, where both are non-zero and differ.
		/// </summary>
		Xor,
		
		/// <summary>
		/// Source and dest are added.
		/// </summary>
		Add,
		
		/// <summary>
		/// Saturate (no definition in PDF).
		/// </summary>
		Saturate,
		
		/// <summary>
		/// Multiply.
		/// </summary>
		Multiply,
		
		/// <summary>
		/// Screen.
		/// </summary>
		Screen,
		
		/// <summary>
		/// Overlay.
		/// </summary>
		Overlay,
		
		/// <summary>
		/// Darken.
		/// </summary>
		Darken,
		
		/// <summary>
		/// Lighten.
		/// </summary>
		Lighten,
		
		/// <summary>
		/// Dodge.
		/// </summary>
		ColorDodge,
		
		/// <summary>
		/// Burn.
		/// </summary>
		ColorBurn,
		
		/// <summary>
		/// Hard light.
		/// </summary>
		HardLight,
		
		/// <summary>
		/// Soft light.
		/// </summary>
		SoftLight,
		
		/// <summary>
		/// Difference.
		/// </summary>
		Difference,
		
		/// <summary>
		/// Exclusion.
		/// </summary>
		Exclusion,
		
		/// <summary>
		/// CSS hue.
		/// </summary>
		HslHue,
		
		/// <summary>
		/// CSS saturation.
		/// </summary>
		HslSaturation,
		
		/// <summary>
		/// CSS color.
		/// </summary>
		HslColor,
		
		/// <summary>
		/// CSS luminosity.
		/// </summary>
		HslLuminosity
	}
}
