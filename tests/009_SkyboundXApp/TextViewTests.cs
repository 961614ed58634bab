/*
 * On a new editable view, Undo returns false and leaves the text as it is, so setting Text counts
 * as no undoable edit.
 */
using Skybound.XApp;
using Xunit;

namespace Skybound.Tests.XApp
{
	[Collection("XApp")]
	public class TextViewTests
	{
		[Fact]
		public void UndoBeforeAnyEditKeepsTheText()
		{
			var view = new XTextView { Editable = true, Text = "p { color: red }" };
			Assert.False(view.Undo());
			Assert.Equal("p { color: red }", view.Text);
		}
	}
}
