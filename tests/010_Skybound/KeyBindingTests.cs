/*
 * Follows a key press to a command. Command+C maps to the Copy binding while Shift+C maps to none,
 * and the binding's name finds the Copy and CanCopy methods of a plain object wrapped by
 * Responder.Reflect.
 */
using Skybound.Responsive;
using Xunit;

namespace Skybound.Tests.Base
{
	public class KeyBindingTests
	{
		public class Editor
		{
			public bool Copied;
			public bool Copy() { Copied = true; return true; }
			/// <summary>
			/// CanCopy gives the command's enabled state, so after one copy the same command reads
			/// as disabled.
			/// </summary>
			public bool CanCopy() { return !Copied; }
		}

		[Fact]
		public void KeyEquivalentResolvesToCommand()
		{
			var name = KeyBindingManager.GetName(KeyBindingManager.GetKeyBinding(new KeyEquivalent(KeyModifiers.Command, Key.C)));
			Assert.Equal("Copy", name);
			Assert.Equal(KeyBinding.None, KeyBindingManager.GetKeyBinding(new KeyEquivalent(KeyModifiers.Shift, Key.C)));

			var editor = new Editor();
			var responder = Responder.Reflect(editor);
			var command = Command.QueryCommand(responder, name);
			Assert.Equal("Copy", command.Name);
			Assert.True(command.IsEnabled);
			// The fallback lambda returns false, so the true result comes from the responder
			// running Copy.
			Assert.True(responder.SendFunc(name, () => false));
			Assert.True(editor.Copied);
			Assert.False(Command.QueryCommand(responder, name).IsEnabled);
		}
	}
}
