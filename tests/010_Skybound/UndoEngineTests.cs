/*
 * Checks that UndoEngine records list edits as undoable steps, undoing them in reverse order and
 * redoing them forward. Inside a transaction, an action can be undone before the transaction ends,
 * which leaves only the remaining action in it.
 */
using System.Collections.Generic;
using Skybound.Responsive;
using Xunit;

namespace Skybound.Tests.Base
{
	public class UndoEngineTests
	{
		[Fact]
		public void UndoesAndRedoesListChange()
		{
			var engine = new UndoEngine();
			var list = new List<string> { "a", "b", "c", "d" };
			engine.ReplaceItemRange(list, 1, 2, new[] { "x" });
			// Trace: replacing 2 items at index 1 with "x" gives a, x, d. Moving 1 item from index
			// 0 to index 2 then gives x, d, a.
			engine.MoveItemRange(list, 0, 1, 2);
			Assert.Equal(new[] { "x", "d", "a" }, list);

			Assert.True(engine.Undo());
			Assert.True(engine.Undo());
			Assert.Equal(new[] { "a", "b", "c", "d" }, list);
			Assert.False(engine.CanUndo);

			Assert.True(engine.Redo());
			Assert.True(engine.Redo());
			Assert.Equal(new[] { "x", "d", "a" }, list);
		}

		[Fact]
		public void UndoesTransactionWithAnUndoneAction()
		{
			var engine = new UndoEngine();
			var list = new List<string> { "a" };
			using (engine.EnterTransaction(null, null, null, null))
			{
				engine.InsertItem(list, 1, "b");
				engine.InsertItem(list, 2, "c");
				Assert.True(engine.Undo());
			}
			// Undoing inside the transaction removed only "c", so the transaction holds just the
			// insert of "b", which the next Undo reverses in one step.
			Assert.Equal(new[] { "a", "b" }, list);

			Assert.True(engine.Undo());
			Assert.Equal(new[] { "a" }, list);
		}
	}
}
