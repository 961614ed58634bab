namespace Skybound.Cairo
{
	/// <summary>
	/// Defines metric hinting modes for scaled fonts.
	/// </summary>
	public enum HintMetrics
	{
		/// <summary>
		/// Hint metrics in the default manner for the target.
		/// </summary>
		Default,
		
		/// <summary>
		/// Do not hint font metrics.
		/// </summary>
		Off,

		/// <summary>
		/// Hint font metrics.
		/// </summary>
		On
	}
}
