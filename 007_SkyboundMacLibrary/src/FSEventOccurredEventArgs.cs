using System;

namespace Skybound.MacLibrary
{
	/// <summary>
	/// Event data for an event that indicates the FSEventStream occurred.
	/// </summary>
	public class FSEventOccurredEventArgs : EventArgs
	{
		/// <summary>
		/// Initializes a new instance of the FSEventOccurredEventArgs class.
		/// </summary>
		/// <param name="paths">The event paths.</param>
		/// <param name="flags">The event flags.</param>
		/// <param name="ids">The event ids.</param>
		public FSEventOccurredEventArgs(String[] paths, FSEventStreamEventFlags[] flags, UInt64[] ids)
		{
			// The three arrays run in parallel, so index i in each describes the same event.
			Paths = paths;
			Flags = flags;
			Ids = ids;
		}

		/// <summary>
		/// Gets the 'files' in which the events occurred.
		/// </summary>
		public String[] Paths {get; private set;}

		/// <summary>
		/// Gets the event flags. The event flags identify the type of event that occurred.
		/// </summary>
		public FSEventStreamEventFlags[] Flags {get; private set;}

		/// <summary>
		/// Gets the event ids.
		/// </summary>
		public UInt64[] Ids {get; private set;}
	}
}
