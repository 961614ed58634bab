using System;
using System.Linq;
using System.Reflection;

namespace Skybound.Responsive {
	/// <summary>
	/// Represents the state of a command.
	/// </summary>
	public sealed class Command : IEquatable<Command> {

		/// <summary>
		/// Initializes an instance of the <see cref="Command"/> class.
		/// </summary>
		public Command(string name, bool isEnabled, CheckState checkState) {
			Name = name ?? "";
			IsEnabled = isEnabled;
			CheckState = checkState;
		}

		/// <summary>
		/// Gets the name of the command. This should be the name of the message that should be sent.
		/// </summary>
		public string Name { get; private set; }
		/// <summary>
		/// Gets a value indicating whether this command can be sent.
		/// </summary>
		public bool IsEnabled { get; private set; }
		/// <summary>
		/// Gets the current check state for this command.
		/// </summary>
		public CheckState CheckState { get; private set; }

		public bool Equals(Command other) {
			if(other == null) return false;
			return Name == other.Name && IsEnabled == other.IsEnabled &&
				CheckState == other.CheckState;
		}
		public override int GetHashCode() {
			return typeof(Command).GetHashCode() ^ (Name ?? "").GetHashCode() ^ IsEnabled.GetHashCode() ^
				CheckState.GetHashCode();
		}
		public override bool Equals(object obj) {
			return obj is Command && Equals((Command)obj);
		}
		public static bool operator ==(Command a, Command b) {
			return Object.Equals(a, b);
		}
		public static bool operator !=(Command a, Command b) {
			return !Object.Equals(a, b);
		}

		/// <summary>
		/// Queries the specified responder for the state of the specified command.
		/// </summary>
		/// <param name="firstResponder">The first responder of the chain to which the command will be sent.</param>
		/// <param name="messageName">The command to query the state of.</param>
		/// <returns>The state of the specified command.</returns>
		public static Command QueryCommand(IResponder firstResponder, string messageName) {
			// Looks for a handler with no parameters that returns bool or Task<bool>. The first
			// responder in the chain with either one owns the command.
			var signature = new MessageSignature(messageName, Type.EmptyTypes, typeof(bool));
			var asyncSignature = new MessageSignature(messageName, Type.EmptyTypes, typeof(System.Threading.Tasks.Task<bool>));
			var responder = Responder.ResponderChain(firstResponder)
				.FirstOrDefault(r => r.RespondsTo(signature) || r.RespondsTo(asyncSignature));
			if(responder != null) {
				// Cuts the chain after the chosen responder, so the Can and CheckState queries
				// never reach later responders.
				responder = responder.SetNextResponder(null);
				var attr = (responder.GetMessageHandlers(signature).FirstOrDefault() ?? responder.GetMessageHandlers(asyncSignature).FirstOrDefault())
					.Method.GetCustomAttribute(typeof(CommandAttribute)) as CommandAttribute;
				// Defaults apply when the responder lacks these handlers: enabled, and Unchecked.
				// For example, "Save" asks "CanSave" and "SaveCheckState".
				var isEnabled = responder.SendFunc("Can" + messageName, () => true);
				var checkState = responder.SendFunc(messageName + "CheckState", () => CheckState.Unchecked);
				// A CommandAttribute name on the handler replaces the message name in the returned
				// state.
				return new Command(attr != null && attr.CommandName != null ? attr.CommandName : messageName, isEnabled, checkState);
			}
			return null;
		}

	}

}
