namespace Skybound.Cairo
{
	/// <summary>
	/// Defines the version of SVG to produce.
	/// </summary>
	public enum SvgVersion
	{
		/// <summary>
		/// SVG version 1.1.
		/// </summary>
		Version1_1,
		
		/// <summary>
		/// SVG version 1.2.
		/// </summary>
		Version1_2
	}
}
