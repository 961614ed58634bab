/*
 * Marks a handler method; Command.QueryCommand reports its non-null CommandName instead of the
 * message name.
 */
using System;

namespace Skybound.Responsive {
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class CommandAttribute : Attribute {

		public CommandAttribute() {

		}
		public CommandAttribute(string commandName) {
			CommandName = commandName;
		}

		public string CommandName { get; set; }

	}

}
