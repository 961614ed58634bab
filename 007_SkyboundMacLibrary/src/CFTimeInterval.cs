using System;

namespace Skybound.MacLibrary
{
	/// <summary>
	/// A CFTimeInterval: a number of seconds. Its one field lets it pass to native code as the
	/// double it stands for.
	/// </summary>
	public struct CFTimeInterval
	{
		readonly Double Seconds;

		public CFTimeInterval(Double seconds)
		{
			Seconds = seconds;
		}
	}
}
