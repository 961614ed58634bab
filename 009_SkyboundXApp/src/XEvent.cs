namespace Skybound.XApp
{
	/// <summary>
	/// Represents a <see cref="XReviewEventArgs">review</see> or <see cref="XEvent">user interface</see> events.
	/// </summary>
	public sealed class XEvent
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="XEvent"/> sharing the specified name.
		/// Applications are guaranteed to recieve review events sent to other applications only if they use the
		/// same instance of the event type.
		/// </summary>
		/// <param name="name">The name of this event.</param>
		public XEvent(string name)
		{
			// Events are told apart by instance, not by name; two instances sharing a name are
			// still different events.
			Name = name;
		}

		/// <summary>
		/// Gets the name of this event.
		/// </summary>
		public string Name { get; private set;}
    }
}
