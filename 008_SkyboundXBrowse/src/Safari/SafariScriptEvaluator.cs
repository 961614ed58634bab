using System;
using System.Threading.Tasks;

using Foundation;

using WebKit;

namespace Skybound.XBrowse.Safari
{
	/// <summary>
	/// Evaluates scripts within a sandboxed <see cref="WebScriptObject"/> for the Safari web control.
	/// </summary>
	internal class SafariScriptEvaluator : XScriptEvaluatorBase
	{
		/// <summary>
		/// The underlying <see cref="WebScriptObject"/>.
		/// </summary>
		private WebScriptObject WebScriptObject;
		
		/// <summary>
		/// A proxy to the <see cref="SafariScriptEvaluator"/> for web script land.
		/// </summary>
		private CallbackObject CallbackObjectInstance;
		
		/// <summary>
		/// Initializes a new <see cref="SafariScriptEvaluator"/>.
		/// </summary>
		/// <param name="webScriptObject">The <see cref="WebScriptObject"/> get evaluate scripts in.</param>
		public SafariScriptEvaluator(WebScriptObject webScriptObject)
		{
			this.WebScriptObject = webScriptObject;
			this.InstallExtension();
		}
		
		/// <summary>
		/// Installs the JavaScript extension into the WebScript runtime.
		/// </summary>
		private void InstallExtension()
		{
			// The extension script is evaluated before the callback object is registered, so
			// __xfire.nativeCallback exists first and only looks up __xfireNativeCallback when a
			// page script actually calls it.
			this.WebScriptObject.EvaluateWebScript(CreateExtensionScript(
				CreateWindowUnloadHandlerScript() + @"
				__xfire.nativeCallback = function (userdata, returnValue) {
					return __xfireNativeCallback.doCallback_stringResult_(userdata, __xfire.makeStringResult(returnValue));
				}
				"));
			
			//install native callback handler
			this.WebScriptObject.SetValueForKey((this.CallbackObjectInstance = new CallbackObject(this)), (NSString)"__xfireNativeCallback");
		}
		
		/// <summary>
		/// Disposes of resources allocated by this instance.
		/// </summary>
		/// <param name="disposing">Pass true to release both managed and unmanaged resources, otherwise pass false to release only unmanaged resources.</param>
		protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
				this.WebScriptObject = null;
				
				// The callback object stays registered under __xfireNativeCallback in the page, so
				// disposing it clears its back-reference and later callbacks from script are
				// ignored.
				this.CallbackObjectInstance.Dispose();
				this.CallbackObjectInstance = null;
			}
			
			base.Dispose(disposing);
		}
		
		/// <summary>
		/// Evaluates a script expression within the sandbox.
		/// </summary>
		/// <param name="script">The script expression to evaluate.</param>
		/// <param name="arguments">Optional arguments to pass to the script.  Each argument is mapped to a
		/// JavaScript parameter named $0, $1, $2, etc. using their index in this parameter array.</param>
		/// <returns>Returns a Task that can be used to monitor the status of the evaluation, including the returned value, or any exception
		/// thrown by the evaluated script.</returns>
		public override Task<XScriptValue> EvaluateAsync(string script, params XScriptValue[] arguments)
		{
			// After disposal the WebScriptObject is cleared, so evaluation quietly yields
			// undefined instead of touching a released object.
			if(this.IsDisposed || this.WebScriptObject == null)
			{
				return Task.FromResult(XScriptValue.Undefined);
			}
			
			//wrap script in try/catch expression and return string-based result
			string wrapperScript = @"
				var __result = undefined;
				var __exception = undefined;
				
				try {
					__result = $SCRIPT$;
				}
				catch (e) {
					__exception = '' + e;
				}
				
				var __stringResult = ''
				try {
					__stringResult = __xfire.makeStringResult(__xfire.makeReturnValue(__result, __exception));
				}
				catch (e) {
					__stringResult = 'exception:' + e;
				}
				
				__stringResult
				"
				.Replace("$SCRIPT$", this.GetScriptExpression(script, arguments));
			
			//should return a string
			NSString stringResult = (NSString)this.WebScriptObject.EvaluateWebScript(wrapperScript);
			// A script that fails outside the wrapper's try blocks, such as one with a syntax
			// error, yields no string, and that case is reported as undefined rather than as an
			// exception.
			if(stringResult == null)
			{
				return Task.FromResult(XScriptValue.Undefined);
			}
			
			// The evaluation has already run synchronously, so the task returned here is always
			// completed.
			return Task.FromResult(this.ConvertStringResultToValue(stringResult.ToString()));
		}
		
		/// <summary>
		/// Executes a piece of JavaScript directly.
		/// </summary>
		/// <param name="script">The script to evaluate.</param>
		protected override void EvaluateWithoutErrorHandling(string script)
		{
			// Any exception or result from the script is discarded, and the WebScriptObject must
			// not have been cleared by disposal.
			this.WebScriptObject.EvaluateWebScript(script);
		}
		
		/// <summary>
		/// Used to listen for native callback from Safari's WebScript runtime, and proxies to the <see cref="SafariScriptEvaluator"/>.
		/// </summary>
		public class CallbackObject : NSObject
		{
			/// <summary>
			/// The native script evaluator owner.
			/// </summary>
			private SafariScriptEvaluator ScriptEvaluator;
			
			/// <summary>
			/// Initializes a new <see cref="CallbackObject"/>.
			/// </summary>
			/// <param name="evaluator">The <see cref="SafariScriptEvaluator"/> to proxy callback to.</param>
			public CallbackObject(SafariScriptEvaluator evaluator)
			{
				this.ScriptEvaluator = evaluator;
			}
			
			/// <summary>
			/// Disposes of the object.
			/// </summary>
			/// <param name="disposing">Specify true to released both managed and unmanaged resources, otherwise specify false to
			/// release unmanaged resources only.</param>
			protected override void Dispose(bool disposing)
			{
				if(disposing)
				{
					this.ScriptEvaluator = null;
				}
				
				base.Dispose(disposing);
			}
			
			/// <summary>
			/// Determines whether or not a particular selector should be exposed to web script land.
			/// </summary>
			/// <param name="selectorHandle">A handle to the Objective-C selector being checked.</param>
			/// <returns>Returns true if the selector should NOT be exposed to web script land, otherwise false.  We don't want JavaScript
			/// to be able to call any existing selectors, just the callback method.</returns>
			[Export("isSelectorExcludedFromWebScript:")]
			public static bool IsSelectorExcludedFromWebScript(IntPtr selectorHandle)
			{
				// Every selector except doCallback:stringResult: is reported as excluded, so page
				// scripts can reach only the callback method and nothing else this NSObject
				// inherits.
				return selectorHandle != ObjCRuntime.Selector.GetHandle("doCallback:stringResult:");
			}
			
			/// <summary>
			/// Invoked by the JavaScript code in <see cref="XScriptEvaluatorBase"/> to notified the native code
			/// that a callback has occurred.
			/// </summary>
			/// <param name="userdata">The userdata that was provided in <see cref="XScriptEvaluatorBase.GetNativeCallbackExpression"/>.</param>
			/// <param name="stringResult">An encoded <see cref="XScriptValue"/> which was generated by the JavaScript extension.</param>
			[Export("doCallback:stringResult:")]
			public void doCallback(NSObject userdata, NSString stringResult)
			{
				// The evaluator reference is null once this object is disposed, and a page script
				// can still call in after that point.
				if(this.ScriptEvaluator != null)
				{
					// The string result was encoded by __xfire.makeStringResult in the page, so it
					// is decoded with the same converter used for evaluation results.
					this.ScriptEvaluator.InvokeCallback(userdata.ToString(), this.ScriptEvaluator.ConvertStringResultToValue(stringResult.ToString()));
				}
			}
		}
	}
}
