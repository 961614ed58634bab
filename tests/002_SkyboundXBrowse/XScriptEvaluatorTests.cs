/*
 * Drives XScriptEvaluatorBase's response handling through a subclass that answers at once. Each
 * response reaches ProcessScriptResponse as "gchandle:<handle>|<kind>:<payload>" text. The base
 * finds the pending TaskCompletionSource by that handle and completes it with a parsed value or
 * faults it with an XScriptException.
 */
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Skybound.XBrowse;
using Xunit;

namespace Skybound.Tests.XBrowse
{
	public class XScriptEvaluatorTests
	{
		/// <summary>
		/// Answers each evaluation the way a page does: the response names the task's GCHandle and carries the result.
		/// </summary>
		class PageEvaluator : XScriptEvaluatorBase
		{
			/// <summary>
			/// The text after the "|" in every response, such as "value:&lt;json&gt;" or
			/// "error:&lt;message&gt;".
			/// </summary>
			public string Reply;

			public override Task<XScriptValue> EvaluateAsync(string script, params XScriptValue[] arguments)
			{
				var task = new TaskCompletionSource<XScriptValue>();
				// GCHandle.Alloc keeps the completion source reachable and gives it a number the
				// base can resolve. Because the response is processed before the task is returned,
				// the task is already finished when the caller awaits it.
				ProcessScriptResponse("gchandle:" + GCHandle.ToIntPtr(GCHandle.Alloc(task)).ToInt64() + "|" + Reply);
				return task.Task;
			}

			protected override void EvaluateWithoutErrorHandling(string script)
			{
			}
		}

		[Fact]
		public async Task ResponsesBecomeValuesOrScriptErrors()
		{
			// The object {"#":3} decodes as a reference, not as a plain object with a "#" key.
			var evaluator = new PageEvaluator { Reply = "value:{\"a\":[1,\"x\"],\"r\":{\"#\":3}}" };
			var value = await evaluator.EvaluateAsync("f()");
			Assert.Equal("x", (string)value["a"][1]);
			Assert.Equal(XScriptValue.Reference(3), value["r"]);

			// The "error:" prefix makes the awaited task throw an XScriptException whose source is
			// ScriptError.
			evaluator.Reply = "error:ReferenceError: f is not defined";
			var error = await Assert.ThrowsAsync<XScriptException>(() => evaluator.EvaluateAsync("f()"));
			Assert.Equal(XScriptExceptionSource.ScriptError, error.ExceptionSource);
		}
	}
}
