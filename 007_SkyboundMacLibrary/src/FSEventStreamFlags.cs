using System;

namespace Skybound.MacLibrary
{
	/// <summary>
	/// Flags that refine how an FSEventStream monitors its paths.
	/// </summary>
	[Flags]
	public enum FSEventStreamCreateFlags : uint
	{
		None = 0,
	}

	/// <summary>
	/// Flags that tell what happened to the path of an event.
	/// </summary>
	[Flags]
	public enum FSEventStreamEventFlags : uint
	{
		None = 0,
	}

	/// <summary>
	/// Represents the method that handles the FSEventStream.EventOccurred event.
	/// </summary>
	public delegate void FSEventOccurredEventHandler(object sender, FSEventOccurredEventArgs e);
}
