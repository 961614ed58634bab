/*
 * Runs JavaScript in a CEF frame and gets each result back through an XMLHttpRequest POST to a
 * loopback host, which this class answers itself with a scheme handler. Evaluators are kept per
 * browser and frame in a static map. GetOrCreate builds one and injects the helper script, and
 * Remove takes it out and disposes it. EvaluateAsync tags each call with a GCHandle value and
 * records it as pending, and the page script posts that value back with its result. The loopback
 * handler finds the frame's evaluator, joins the posted bytes and passes the text to
 * DispatchResponse, which lets each pending value through once before calling
 * ProcessScriptResponse. RegisterSchemeHandler must run before any result can arrive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xilium.CefGlue;

namespace Skybound.XBrowse.Chrome {
	internal class ChromeScriptEvaluator : XScriptEvaluatorBase {

		/// <summary>
		/// The map is shared by all frames and is read from CEF handler threads, so every access
		/// locks the map itself. It holds one entry per pair of browser identifier and frame
		/// identifier.
		/// </summary>
		private static readonly Dictionary<CefBrowserFrameKey, ChromeScriptEvaluator> IdentifierToScriptEvaluatorMap = new Dictionary<CefBrowserFrameKey, ChromeScriptEvaluator>();
		/// <summary>
		/// Keeps a managed reference to the one factory registered for both the http and https
		/// schemes.
		/// </summary>
		private static LoopbackSchemeHandlerFactory _SchemeHandlerFactory;

		/// <summary>
		/// Holds the handle values of evaluations still waiting for a result. A value leaves the
		/// set on its first matching response, so a repeated or unknown post is ignored.
		/// </summary>
		private readonly HashSet<long> PendingHandles = new HashSet<long>();

		public static ChromeScriptEvaluator GetOrCreate(CefBrowser browser, CefFrame frame) {
			if (frame == null) throw new ArgumentNullException("frame");

			// A null browser falls back to the frame's own browser, so both ways of calling
			// produce the same key.
			var key = new CefBrowserFrameKey((browser ?? frame.Browser).Identifier, frame.Identifier);

			ChromeScriptEvaluator evaluator;
			lock (IdentifierToScriptEvaluatorMap) {
				// A missing key and a null entry both produce a new evaluator. Its constructor
				// injects the helper script into the frame while the lock is still held.
				if (!IdentifierToScriptEvaluatorMap.TryGetValue(key, out evaluator) || evaluator == null) IdentifierToScriptEvaluatorMap[key] = evaluator = new ChromeScriptEvaluator(frame);
			}
			return evaluator;
		}

		public static ChromeScriptEvaluator Get(CefBrowser browser, CefFrame frame) {
			if (frame == null) throw new ArgumentNullException("frame");

			var key = new CefBrowserFrameKey((browser ?? frame.Browser).Identifier, frame.Identifier);

			lock (IdentifierToScriptEvaluatorMap) {
				ChromeScriptEvaluator evaluator;
				// Unlike GetOrCreate, this never builds an evaluator; an unknown frame yields
				// null.
				return IdentifierToScriptEvaluatorMap.TryGetValue(key, out evaluator) ? evaluator : null;
			}
		}

		public static void Remove(CefBrowser browser, long frameIdentifier) {
			if (browser == null) throw new ArgumentNullException("browser");

			var key = new CefBrowserFrameKey(browser.Identifier, frameIdentifier);

			ChromeScriptEvaluator evaluator;
			lock (IdentifierToScriptEvaluatorMap) {
				if (IdentifierToScriptEvaluatorMap.TryGetValue(key, out evaluator)) IdentifierToScriptEvaluatorMap.Remove(key);
			}
			// Dispose runs after the lock is released, and only for an evaluator that was found in
			// the map.
			if (evaluator != null) evaluator.Dispose();
		}

		public static void RegisterSchemeHandler() {
			_SchemeHandlerFactory = new LoopbackSchemeHandlerFactory();
			// The host name must match the URL used by the scripts in the constructor and in
			// EvaluateAsync; requests to it are answered by LoopbackResourceHandler.
			CefRuntime.RegisterSchemeHandlerFactory("http", "belmevio-local-loopback", _SchemeHandlerFactory);
			CefRuntime.RegisterSchemeHandlerFactory("https", "belmevio-local-loopback", _SchemeHandlerFactory);
		}

		private ChromeScriptEvaluator(CefFrame frame) {
			if (frame == null) throw new ArgumentNullException("frame");
			this.Frame = frame;

			// Inject script evaluation infrastructure.
			string scheme = (Frame.Url.StartsWith("https:", StringComparison.OrdinalIgnoreCase)) ? "https" : "http";
			// The injected nativeCallback posts 'callback:', then the userdata, '|' and the string
			// form of the value. The scheme follows the frame URL, so an https: page posts over
			// https.
			EvaluateWithoutErrorHandling(CreateExtensionScript(CreateWindowUnloadHandlerScript() + @"
					__belmevio.nativeCallback = function (userdata, returnValue) {
						var xhr = new XMLHttpRequest();
						xhr.open('POST', '" + scheme + @"://belmevio-local-loopback/', true);
						xhr.send('callback:' + userdata + '|' + __belmevio.makeStringResult(returnValue));
					};"));
		}

		public CefFrame Frame { get; private set; }

		public override Task<XScriptValue> EvaluateAsync(string script, params XScriptValue[] arguments) {
			// A disposed evaluator or frame completes at once with Undefined and runs nothing.
			if (IsDisposed || Frame.IsDisposed) return Task.FromResult(XScriptValue.Undefined);

			var task = new TaskCompletionSource<XScriptValue>();
			// The GCHandle keeps the completion source reachable while the page runs. Its pointer
			// value is the token the script sends back, e.g. 'gchandle:1234|...' for handle value
			// 1234.
			var gcHandle = System.Runtime.InteropServices.GCHandle.Alloc(task);
			var handle = System.Runtime.InteropServices.GCHandle.ToIntPtr(gcHandle);
			lock (PendingHandles) PendingHandles.Add(handle.ToInt64());

			// Use XHR because CEF will not allow navigation to a different domain than the host, but
			// XMLHttpRequest() doesn't seem to be subject to that.
			string scheme = (Frame.Url.StartsWith("https:", StringComparison.OrdinalIgnoreCase)) ? "https" : "http";

			// Both try blocks always leave a string, so the POST goes out even when the script or
			// the helper throws; a missing __belmevio becomes ReferenceError text. The user script
			// is substituted last, so any $SCHEME$ or $HANDLE$ text inside it stays untouched.
			string scriptExpression = @"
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
					__stringResult = __belmevio.makeStringResult(__belmevio.makeReturnValue(__result, __exception));
				}
				catch (e) {
					if (e instanceof ReferenceError && typeof __belmevio === 'undefined') {
						__stringResult = 'exception:ReferenceError: __belmevio is not defined';
					} else {
						__stringResult = 'exception:' + e;
					}
				}
				
				var xhr = new XMLHttpRequest();
				xhr.open('POST', '$SCHEME$://belmevio-local-loopback/', true);
				xhr.send('gchandle:$HANDLE$|' + __stringResult);
				"
				.Replace("$SCHEME$", scheme)
				.Replace("$HANDLE$", handle.ToInt64().ToString())
				.Replace("$SCRIPT$", base.GetScriptExpression(script, arguments));

			Frame.ExecuteJavaScript(
				scriptExpression,
				"",
				1 // literal lines are 1-based
			);
			// The task is not completed here; its completion source can be reached only through
			// the handle carried in the posted response.
			return task.Task;
		}

		private void OnProcessRequest(CefRequest request) {
			if (IsDisposed) return;

			// Post data may arrive split into several elements; with none there is nothing to
			// dispatch.
			var elements = request.PostData.GetElements();
			if (elements.Length == 0) return;
			else if (elements.Length == 1) {
				this.DispatchResponse(Encoding.UTF8.GetString(elements[0].GetBytes()));
			}
			else {
				// Joins the elements in order: parts of 3 and 5 bytes give an 8-byte buffer filled
				// at offsets 0 and 3. It is decoded as UTF-8 in one piece, so a character split
				// across parts stays whole.
				var bytes = new byte[elements.Sum(e => e.BytesCount)];
				int offset = 0;
				for (int index = 0; index < elements.Length; index++) {
					Array.Copy(elements[index].GetBytes(), 0, bytes, offset, elements[index].BytesCount);
					offset += (int)elements[index].BytesCount;
				}
				this.DispatchResponse(Encoding.UTF8.GetString(bytes));
			}
		}

		private void DispatchResponse(string response) {
			const string prefix = "gchandle:";
			// Only evaluation results carry the gchandle prefix; other posts, such as 'callback:',
			// go straight to ProcessScriptResponse.
			if (response.StartsWith(prefix, StringComparison.Ordinal)) {
				int separator = response.IndexOf('|', prefix.Length);
				long value;
				// The text between the prefix and the first '|' must parse as a long, so
				// 'gchandle:1234|5' yields 1234. A malformed header drops the response.
				if (separator < 0 || !long.TryParse(response.Substring(prefix.Length, separator - prefix.Length), out value)) return;
				lock (PendingHandles) {
					// Removing under the lock lets only the first response for a handle through. A
					// second post with the same value, or a value this evaluator never issued, is
					// dropped.
					if (!PendingHandles.Remove(value)) return;
				}
			}
			this.ProcessScriptResponse(response);
		}

		protected override void EvaluateWithoutErrorHandling(string script) {
			if (IsDisposed || Frame.IsDisposed) return;
			Frame.ExecuteJavaScript(script, "", 2);
		}


		private class LoopbackSchemeHandlerFactory : CefSchemeHandlerFactory {
			/// <summary>
			/// Creates a new handler for each request, bound to the browser and frame that sent it.
			/// </summary>
			protected override CefResourceHandler Create(CefBrowser browser, CefFrame frame, string schemeName, CefRequest request) {
				return new LoopbackResourceHandler(browser, frame);
			}
		}

		private class LoopbackResourceHandler : CefResourceHandler {
			/// <summary>
			/// The evaluator is looked up by this key when the request is processed, so one removed
			/// in the meantime is skipped.
			/// </summary>
			private readonly CefBrowserFrameKey Key;

			public LoopbackResourceHandler(CefBrowser browser, CefFrame frame) {
				this.Key = new CefBrowserFrameKey(browser.Identifier, frame.Identifier);
			}

			protected override bool CanGetCookie(CefCookie cookie) { return false; }

			protected override bool CanSetCookie(CefCookie cookie) { return false; }

			protected override void Cancel() { }

			/// <summary>
			/// Every loopback request gets an empty 200 text/plain reply, whatever was posted.
			/// </summary>
			protected override void GetResponseHeaders(CefResponse response, out long responseLength, out string redirectUrl) {
				response.Status = 200;

				responseLength = 0;
				redirectUrl = null;

				response.StatusText = "OK";
				response.MimeType = "text/plain";
			}

			protected override bool ProcessRequest(CefRequest request, CefCallback callback) {
				ChromeScriptEvaluator evaluator;
				bool evaluatorExists;
				lock (IdentifierToScriptEvaluatorMap) {
					evaluatorExists = IdentifierToScriptEvaluatorMap.TryGetValue(Key, out evaluator);
				}
				// The lock covers only the lookup; the post is processed outside it, so dispatch
				// work does not hold up map access from other frames.
				if (evaluatorExists) evaluator.OnProcessRequest(request);

				// Continue tells CEF the request was accepted and its headers may be read, even
				// when no evaluator matched.
				callback.Continue();
				return true;
			}

			protected override bool ReadResponse(Stream response, int bytesToRead, out int bytesRead, CefCallback callback) {
				var bytes = new byte[bytesToRead];
				response.Read(bytes, 0, bytesToRead);
				bytesRead = bytesToRead;
				callback.Continue();
				return true;
			}
		}
	}
}
