using System;

namespace Skybound.Responsive
{
	/// <summary>
	/// Represents a special class of object that can extend by subscribing to various <see cref="Subscriber"/> functions for a
	/// single specific <see cref="Source"/> object.
	/// </summary>
	/// <typeparam name="TSource">The required type of <see cref="Source"/>.</typeparam>
	public abstract class Extender<TSource> : IExtender where TSource : class
	{
		/// <summary>
		/// Set only through Source, which pairs every attach with a detach.
		/// </summary>
		private TSource _Source;

		/// <summary>
		/// Occurs after the value of the <see cref="Source"/> property has changed.
		/// </summary>
		public event EventHandler SourceChanged;

		/// <summary>
		/// Raises the <see cref="SourceChanged"/> event.
		/// </summary>
		/// <param name="e">Event arguments for the <see cref="SourceChanged"/> event.</param>
		protected virtual void OnSourceChanged(EventArgs e)
		{
			if (SourceChanged != null) { SourceChanged(this, e); }
		}

		private Action DetachAction;

		/// <summary>
		/// Returns an <see cref="Action"/> to be invoked upon detachment from a source.
		/// </summary>
		/// <remarks>This routine must be overridden to return an action if any special action needs to be taken to detach the
		/// associated extension.  Examples are detaching an event handler, or the destruction of a reference to an object
		/// created during attachment.  It will be invoked before <see cref="OnDetach"/> upon every source detachment.
		/// </remarks>
		/// <returns>An action to be performed upon a source detachment, or <c>null</c> if no such action exists.</returns>
		protected virtual Action OnAttachAction()
		{
			return null;
		}

		/// <summary>
		/// Performs actions to attach this extension to its source.
		/// </summary>
		/// <remarks>Overrides should be based on pattern analysis rather than category (such as <see cref="Closure"/>)
		/// resolution.  For example, if certain modal actions can be tied to windows and dialogs, use that pattern, and keep it
		/// object class (not captured variable) agnostic.  This allows other types of closures to use the same patterns and
		/// amortize programming costs.</remarks>
		protected virtual void OnAttach()
		{
		}

		/// <summary>
		/// Performs actions to detach this extension from its source.
		/// </summary>
		protected virtual void OnDetach()
		{
		}

		/// <summary>
		/// Gets or sets the source object to extend.
		/// </summary>
		public TSource Source
		{
			get { return _Source; }
			set
			{
				// TSource is a class, so this is reference comparison. Assigning the same object
				// again does nothing and raises no event.
				if (_Source != value)
				{
					if (_Source != null)
					{
						// The stored action is cleared before it runs, so a reentrant set or an
						// exception inside it cannot run the detach twice.
						Action a = DetachAction;
						if (a != null)
						{
							DetachAction = null;
							a();
						}
						// OnDetach runs after the detach action, while _Source still refers to the
						// old object.
						OnDetach();
					}
					_Source = value;
					if (_Source != null)
					{
						// The subscription is made after _Source is updated, so subscribers see
						// the new source.
						DetachAction = Subscriber.Subscribe(this, Source).Dispose;
						Action additionalDetachAction = OnAttachAction();
						if (additionalDetachAction != null)
						{
							Action subscribeDispose = DetachAction;
							// The override's extra detach action runs before the subscription is
							// disposed, which is the reverse of the attach order.
							DetachAction = () =>
							{
								additionalDetachAction();
								subscribeDispose();
							};
						}
						// OnAttach runs only after both detach actions are in place.
						OnAttach();
					}
					// The event is raised for both attaching and detaching, including a change to
					// null.
					OnSourceChanged(EventArgs.Empty);
				}
			}
		}

		#region IExtender Members

		object IExtender.Source
		{
			get
			{
				return _Source;
			}
			set
			{
				// A value that is not a TSource throws InvalidCastException, and null detaches.
				Source = (TSource)value;
			}
		}

		#endregion
	}
}
