/*
 * Runs script in a browser's content window by loading javascript: URIs through nsIWebNavigation,
 * and gets results back through prompt() calls whose text begins with
 * ScriptResponseCallbackPrefix. The constructor installs helper functions on __xfire first, so
 * that later queries can use them. EvaluateAsync pins a TaskCompletionSource in a GCHandle and
 * puts the handle's number in the prompt text. ProcessScriptResponseInternal strips the prefix and
 * passes the rest to ProcessScriptResponse.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Skybound.XBrowse.Mozilla.XpcomInterop;

namespace Skybound.XBrowse.Mozilla
{
	/// <summary>
	/// Evaluates script within the content window of a Mozilla web browser.
	/// </summary>
	internal class MozScriptEvaluator : XScriptEvaluatorBase
	{
		private nsIWebNavigation WebNavigation;


		/// <summary>
		/// Creates a new <see cref="MozScriptEvaluator"/> instance.
		/// </summary>
		/// <param name="webBrowser">
		/// The <see cref="nsIWebBrowser"/> whose <em>content</em> window
		/// should be evaluated within.
		/// </param>
		public MozScriptEvaluator(nsIWebBrowser webBrowser)
		{
			if (webBrowser == null)
				throw new ArgumentNullException("webBrowser");
			
			WebNavigation = Xpcom.QueryInterface<nsIWebNavigation>(webBrowser);

			InstallExtension();
		}
		
		public const string ScriptResponseCallbackPrefix = "A1C5B2A545DB4A7BB952D24D910243B1::";

		private int RunScriptForHResult(string script)
		{
			// Wraps the script in an immediately invoked function inside void(...) so that loading
			// the URI produces no page content. It escapes % as %25 so that URI decoding leaves
			// the script's own percent signs unchanged.
			return WebNavigation.LoadURI(
				"javascript:" +
				"void((" +
				"function () {" +
				script.Replace("%", "%25") +
				"})())", 832u, null, null, null, IntPtr.Zero);
		}

		protected override void EvaluateWithoutErrorHandling(string script)
		{
			RunScriptForHResult(script);
		}
		
		private void InstallExtension()
		{
			string extension = CreateWindowUnloadHandlerScript() +
@"
				__xfire.nativeCallback = function (userdata, returnValue) {
					prompt('" + ScriptResponseCallbackPrefix + @"' + 'callback:' + userdata + '|' + __xfire.makeStringResult(returnValue));
				};
				__xfire.cssRules = function (styleSheet) {
					try {
						return styleSheet.cssRules;
					}
					catch (e) {
						return null;
					}
				};";

			Marshal.ThrowExceptionForHR(RunScriptForHResult(CreateExtensionScript(extension)));
		}
		
		internal bool ProcessScriptResponseInternal(string response)
		{
			// Uses an ordinal comparison and returns false for any other prompt text, which is
			// left unprocessed here.
			if (response.StartsWith(ScriptResponseCallbackPrefix, StringComparison.Ordinal))
			{
				ProcessScriptResponse(response.Substring(ScriptResponseCallbackPrefix.Length));
				return true;
			}
			return false;
		}

		public override Task<XScriptValue> EvaluateAsync(string script, params XScriptValue[] arguments)
		{
			if (IsDisposed)
				return Task.FromResult<XScriptValue>(XScriptValue.Undefined);

			var taskCompletionSource = new TaskCompletionSource<XScriptValue>();
			// The handle keeps the task source alive while the script runs; its integer value
			// travels in the prompt text as "gchandle:<n>|".
			IntPtr pHandle = GCHandle.ToIntPtr(GCHandle.Alloc(taskCompletionSource));

			string query = @"
				var __result = undefined;
				var __exception = undefined;
				
				try {
					__result = $SCRIPT$;
				}
				catch (e) {
					__exception = '' + e;
				}
				
				var __stringResult = '';
				try {
					__stringResult = __xfire.makeStringResult(__xfire.makeReturnValue(__result, __exception));
				}
				catch (e) {
					__stringResult = 'exception:' + e;
				}
				
				prompt('$RESPONSEPREFIX$' + 'gchandle:$HANDLE$|' + __stringResult);
				".Replace("$RESPONSEPREFIX$", ScriptResponseCallbackPrefix).Replace("$HANDLE$", pHandle.ToInt64().ToString()).Replace("$SCRIPT$", GetScriptExpression(script, arguments));

			try
			{
				Marshal.ThrowExceptionForHR(RunScriptForHResult(query));
			}
			catch (COMException error)
			{
				// These HRESULTs make the evaluation resolve to Undefined instead of throwing; any
				// other COM error becomes an XScriptException.
				if (error.ErrorCode == unchecked((int)0x80004004) || error.ErrorCode == unchecked((int)0x80004005) ||
					error.ErrorCode == unchecked((int)0x80007005) ||
					error.ErrorCode == unchecked((int)0x8000FFFF))
					return Task.FromResult<XScriptValue>(XScriptValue.Undefined);
				else
					throw new XScriptException(XScriptExceptionSource.Application, "Firefox failed to evaluate the script:\r\n" + script);
			}

			return taskCompletionSource.Task;
		}
	}
}
