using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Skybound.Responsive {
	/// <summary>
	/// Represents a UI control which can dynamically update according to command state.
	/// </summary>
	public class CommandView : ICommandView {

		/// <summary>
		/// Initializes an instance of the <see cref="CommandView"/> class.
		/// </summary>
		public CommandView() { }

		private string _CommandName;
		/// <summary>
		/// Gets or sets the name of the view's command.
		/// </summary>
		public string CommandName {
			// Reading the property never returns null. ShouldAdd checks the field, so only a null
			// name, not an empty one, keeps the view unregistered.
			get { return _CommandName ?? ""; }
			set {
				if(_CommandName != value) {
					// Registration state is captured before the change. The view then joins or
					// leaves the static list only when that state flips; otherwise it is just
					// refreshed.
					var r = ShouldAdd;
					_CommandName = value;
					if(ShouldAdd != r) { if(r) RemoveView(this); else AddView(this); }
					else UpdateView(this);
				}
			}
		}

		private IResponder _CommandResponder;
		/// <summary>
		/// Gets or sets the responder with which the command should be sent.
		/// </summary>
		public IResponder CommandResponder {
			get { return _CommandResponder; }
			set {
				if(_CommandResponder != value) {
					_CommandResponder = value;
					if(ShouldAdd)
						UpdateView(this);
				}
			}
		}

		/// <summary>
		/// A new view starts suspended and receives no updates until Suspended is set to false.
		/// </summary>
		private bool _Suspended = true;
		/// <summary>
		/// Gets or sets whether this view is receiving command updates.
		/// </summary>
		public bool Suspended {
			get { return _Suspended; }
			set {
				if(_Suspended != value) {
					bool r = ShouldAdd;
					_Suspended = value;
					if(ShouldAdd != r) { if(r) RemoveView(this); else AddView(this); }
					OnSuspendedChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Occurs when <see cref="Suspended"/> has changed.
		/// </summary>
		public event EventHandler SuspendedChanged;
		/// <summary>
		/// Called when <see cref="SuspendedChanged"/> is raised.
		/// </summary>
		/// <param name="e">The event arguments.</param>
		protected virtual void OnSuspendedChanged(EventArgs e) {
			if(SuspendedChanged != null)
				SuspendedChanged(this, e);
		}

		// Determines whether the view is automatically updated.
		private bool ShouldAdd { get { return !Suspended && _CommandName != null; } }

		/// <summary>
		/// Sends the command immediately.
		/// </summary>
		public async void SendCommand() {
			if(CommandName != null && CommandResponder != null) {
				bool tryTask = false;
				// The fallback runs only when no handler in the chain answers a bool-returning
				// command. Only then is a Task<bool> handler looked up.
				CommandResponder.SendFunc<bool>(CommandName, () => { tryTask = true; return false; });
				if(tryTask) {
					var responded = await
						// This will recursively search for a responder whose command does return a task.
						CommandResponder.SendFunc<Task<bool>>(CommandName, () => Task.FromResult(false));
				}
			}
		}

		private Command _Command;
		/// <summary>
		/// Gets or sets the command state.
		/// </summary>
		/// <remarks>
		/// This property should only be manipulated by the UpdateView(ICommandView) method.
		/// </remarks>
		public Command Command {
			get { return _Command; }
			set {
				if(_Command != value) {
					_Command = value;
					OnCommandChanged(EventArgs.Empty);
				}
			}
		}
		/// <summary>
		/// Occurs when <see cref="Command"/> value has changed.
		/// </summary>
		public event EventHandler CommandChanged;
		/// <summary>
		/// Called when <see cref="CommandChanged"/> is raised.
		/// </summary>
		/// <param name="e">The event arguments.</param>
		protected virtual void OnCommandChanged(EventArgs e) {
			if(CommandChanged != null)
				CommandChanged(this, e);
		}

		/// <summary>
		/// Holds views through weak references, so a view that is never removed can still be
		/// collected. Dead entries are pruned during UpdateViews.
		/// </summary>
		private static List<WeakReference<ICommandView>> Views = new List<WeakReference<ICommandView>>();

		/// <summary>
		/// Updates the value of all command views.
		/// </summary>
		/// <remarks>
		/// This method should be called in situations where the value of the command would change, such as when the main window
		/// becomes active or inactive.
		/// </remarks>
		public static void UpdateViews() {
			for(int i = 0; i < Views.Count; i++) {
				ICommandView view;
				if(!Views[i].TryGetTarget(out view)) {
					// The index is stepped back after removal so the next element is not skipped.
					Views.RemoveAt(i--);
				}
				else {
					UpdateView(view);
				}
			}
		}
		/// <summary>
		/// Updates the value of the specified command view.
		/// </summary>
		/// <param name="view">The <see cref="ICommandView"/> to update.</param>
		public static void UpdateView(ICommandView view) {
			if(view != null && view.CommandResponder != null) {
				// Returns null when no responder in the chain handles the command.
				var command = Command.QueryCommand(view.CommandResponder, view.CommandName);
				if(view.Command != command) {
					view.Command = command;
				}
			}
		}
		/// <summary>
		/// Adds a new view to receive command updates.
		/// </summary>
		/// <param name="view">The <see cref="ICommandView"/> to add.</param>
		/// <remarks>
		/// In general this method should not be used directly unless you need to automatically update an <see cref="ICommandView"/> other than
		/// the <see cref="CommandView"/> class. In these cases, ensure the corresponding <see cref="RemoveView(ICommandView)"/> method is called
		/// when a view is no longer in use.
		/// </remarks>
		public static void AddView(ICommandView view) {
			if(view != null) {
				// No duplicate check is made, so adding a view twice means it is updated twice per
				// pass. RemoveView removes only one entry each call.
				Views.Add(new WeakReference<ICommandView>(view));
				UpdateView(view);
			}
		}
		/// <summary>
		/// Removes a view from command update.
		/// </summary>
		/// <param name="view">The <see cref="ICommandView"/> to remove.</param>
		/// <returns>True if the view was found and removed; otherwise, false.</returns>
		/// <remarks>
		/// In general this method should not be used directly unless you need to automatically update an <see cref="ICommandView"/> other than
		/// the <see cref="CommandView"/> class. In these cases, ensure this method is called when a view is no longer in use.
		/// </remarks>
		public static bool RemoveView(ICommandView view) {
			for(int i = 0; i < Views.Count; i++) {
				ICommandView tested;
				if(Views[i].TryGetTarget(out tested) && view == tested) {
					Views.RemoveAt(i);
					return true;
				}
			}
			return false;
		}

	}

}
