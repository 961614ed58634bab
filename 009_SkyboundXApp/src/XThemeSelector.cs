namespace Skybound.XApp
{
	/// <summary>
	/// Makes a pair of values to choose from by theme or by theme flags; the first value is for
	/// the usual case, the second for the named theme or flag.
	/// </summary>
	public static class XThemeSelector
	{
		public static XThemeSelector<T> Of<T>(T value, T alternateValue)
		{
			return new XThemeSelector<T>(value, alternateValue);
		}
	}

	public struct XThemeSelector<T>
	{
		private readonly T _Value;
		private readonly T _AlternateValue;

		public XThemeSelector(T value, T alternateValue)
		{
			_Value = value;
			_AlternateValue = alternateValue;
		}

		/// <summary>
		/// The second value while the given theme is the current one, else the first.
		/// </summary>
		public T SelectValueForTheme(XTheme theme)
		{
			return ReferenceEquals(XTheme.Current, theme) ? _AlternateValue : _Value;
		}

		/// <summary>
		/// The second value when the flags include Hot, else the first.
		/// </summary>
		public T SelectValueForFlagsHot(XThemeFlags flags)
		{
			return flags.IsHot() ? _AlternateValue : _Value;
		}
	}
}
