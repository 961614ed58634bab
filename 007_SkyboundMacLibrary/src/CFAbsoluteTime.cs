using System;

namespace Skybound.MacLibrary
{
	/// <summary>
	/// A CFAbsoluteTime: seconds since the Core Foundation reference date, 2001-01-01 00:00 UTC.
	/// Its one field lets it pass to native code as the double it stands for.
	/// </summary>
	public struct CFAbsoluteTime
	{
		static readonly DateTime ReferenceDate = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		readonly Double Seconds;

		CFAbsoluteTime(Double seconds)
		{
			Seconds = seconds;
		}

		public static explicit operator CFAbsoluteTime(Double seconds)
		{
			return new CFAbsoluteTime(seconds);
		}

		public static explicit operator Double(CFAbsoluteTime time)
		{
			return time.Seconds;
		}

		/// <summary>
		/// For example, 2001-01-02 00:00 UTC becomes 86400.
		/// </summary>
		public static explicit operator CFAbsoluteTime(DateTime time)
		{
			return new CFAbsoluteTime((time.ToUniversalTime() - ReferenceDate).TotalSeconds);
		}
	}
}
