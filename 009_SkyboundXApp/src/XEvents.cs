using System;

namespace Skybound.XApp
{	
	/// <summary>
	/// Serializable, but the target visual travels with it, so serializing needs XVisual to
	/// serialize too.
	/// </summary>
	[Serializable]
	public class XVisualEventArgs : EventArgs
	{
		private XVisual _Target;
		
		public XVisualEventArgs(XVisual targetVisual) 
		{
			_Target = targetVisual;
		}

		/// <summary>
		/// Gets the visual that the event was sent to.
		/// </summary>
		public XVisual Target 
		{
			get { return _Target; }
			// Internal setter lets the framework retarget the same args object as delivery moves
			// between visuals.
			internal set { _Target = value; }
		}
	}

	/// <summary>
	/// Provides data for a review event sent to a visual.
	/// </summary>
	[Serializable]
	public class XReviewEventArgs : XVisualEventArgs
	{		
        /// <summary>
        /// Initializes a new instance of the <see cref="XReviewEventArgs" /> class.
        /// </summary>
        /// <param name="targetVisual">The target visual.</param>
        /// <param name="eventId">The event identifier.</param>
        /// <param name="phase">The phase.</param>
	    public XReviewEventArgs(XVisual targetVisual, XEvent eventId, XEventPhase phase)
	        : base(targetVisual)
	    {
	        // Phase stays internally settable so delivery can advance it; Event is fixed for the
	        // life of the args.
	        Event = eventId;
	        Phase = phase;
	    }

	    /// <summary>
        /// Indicates the event that is being sent to the receiving <see cref="XVisual"/>.
        /// </summary>
	    public XEvent Event { get; private set;}

        /// <summary>
        /// Indicates the phase that the event is being delivered to the visual.
        /// </summary>
	    public XEventPhase Phase { get; internal set; }

        /// <summary>
        /// Gets or sets a boolean value indicating whether the event should be canceled.
        /// </summary>
        public bool Handled { get; set; }
	}
}
