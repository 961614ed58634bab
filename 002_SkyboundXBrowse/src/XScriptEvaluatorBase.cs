using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Skybound.XBrowse.Json;

namespace Skybound.XBrowse
{
	/// <summary>
	/// An error raised by script evaluation.
	/// </summary>
	public class XScriptException : Exception
	{
		public XScriptException(XScriptExceptionSource exceptionSource, string message) : base(message)
		{
			ExceptionSource = exceptionSource;
		}

		/// <summary>
		/// Gets where the error came from.
		/// </summary>
		public XScriptExceptionSource ExceptionSource { get; private set; }
	}

	/// <summary>
	/// Base class of the engines' script evaluators. It writes the script that the page runs and reads back the
	/// results that the page sends. The page side is the object <c>__xfire</c> (also named <c>__belmevio</c>):
	/// <c>makeReturnValue(result, exception)</c> and <c>makeStringResult(value)</c> turn a result into the string
	/// that the engine hands back to <see cref="ProcessScriptResponse"/>: "value:" and the value's XJSON, "error:"
	/// and the script's exception text, or "exception:" and the text of a failure of the encoding itself. Objects
	/// other than plain arrays and objects stay in the page and are sent as references ({"#":handle}). The
	/// subclass adds <c>nativeCallback(userdata, value)</c>, which sends "callback:userdata|" and the string result.
	/// </summary>
	public abstract class XScriptEvaluatorBase : IXScriptEvaluator, IDisposable
	{
		const string UnloadUserdata = "unload";

		static readonly XScriptValueSerializer Serializer = new XScriptValueSerializer();

		readonly Dictionary<string, XScriptCallback> Callbacks = new Dictionary<string, XScriptCallback>();
		int LastCallbackId;

		public bool IsDisposed { get; private set; }

		public event EventHandler Disposed;

		public void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (IsDisposed)
				return;

			IsDisposed = true;
			lock (Callbacks)
				Callbacks.Clear();

			if (Disposed != null)
				Disposed(this, EventArgs.Empty);
		}

		public abstract Task<XScriptValue> EvaluateAsync(string script, params XScriptValue[] arguments);

		/// <summary>
		/// Runs a script in the page, ignoring its result and errors.
		/// </summary>
		protected abstract void EvaluateWithoutErrorHandling(string script);

		/// <summary>
		/// Returns a script function that calls the callback with the array of its arguments.
		/// </summary>
		public Task<XScriptValue> RegisterCallbackAsync(XScriptCallback callback)
		{
			if (callback == null)
				throw new ArgumentNullException("callback");

			string userdata = Interlocked.Increment(ref LastCallbackId).ToString(CultureInfo.InvariantCulture);
			lock (Callbacks)
				Callbacks[userdata] = callback;

			return EvaluateAsync(GetNativeCallbackExpression(userdata));
		}

		/// <summary>
		/// Returns a script function expression that hands its arguments to the callback registered under userdata.
		/// </summary>
		protected string GetNativeCallbackExpression(string userdata)
		{
			return "function () { __xfire.nativeCallback('" + userdata + "', Array.prototype.slice.call(arguments)); }";
		}

		/// <summary>
		/// Calls the callback registered under userdata; the page's unload disposes the evaluator.
		/// </summary>
		protected void InvokeCallback(string userdata, XScriptValue value)
		{
			if (userdata == UnloadUserdata)
			{
				Dispose();
				return;
			}

			XScriptCallback callback;
			lock (Callbacks)
				Callbacks.TryGetValue(userdata, out callback);
			if (callback != null)
				callback(value);
		}

		/// <summary>
		/// Returns the script that installs the page side, followed by the engine's own extension script.
		/// </summary>
		protected string CreateExtensionScript(string extension)
		{
			return @"
				window.__xfire = window.__belmevio = (function () {
					var refs = [];
					function ScriptError(message) { this.message = message; }
					function isArray(value) { return Object.prototype.toString.call(value) === '[object Array]'; }
					function encode(value) {
						if (value === undefined) return 'undefined';
						if (value === null) return 'null';
						switch (typeof value) {
							case 'boolean': return value ? 'true' : 'false';
							case 'number': return isFinite(value) ? String(value) : 'null';
							case 'string': return JSON.stringify(value);
						}
						var items = [];
						if (isArray(value)) {
							for (var i = 0; i < value.length; i++) items.push(encode(value[i]));
							return '[' + items.join(',') + ']';
						}
						var proto = Object.getPrototypeOf(value);
						if (proto === Object.prototype || proto === null) {
							for (var key in value) if (Object.prototype.hasOwnProperty.call(value, key)) items.push(JSON.stringify(key) + ':' + encode(value[key]));
							return '{' + items.join(',') + '}';
						}
						var handle = refs.indexOf(value);
						if (handle < 0) { handle = refs.length; refs.push(value); }
						return '{""#"":' + handle + '}';
					}
					function decode(value) {
						if (value === null || typeof value !== 'object') return value;
						var keys = Object.keys(value);
						if (!isArray(value) && keys.length === 1 && keys[0] === '#') return refs[value['#']];
						for (var i = 0; i < keys.length; i++) value[keys[i]] = decode(value[keys[i]]);
						return value;
					}
					return {
						makeReturnValue: function (result, exception) { return exception !== undefined ? new ScriptError(exception) : result; },
						makeStringResult: function (value) { return value instanceof ScriptError ? 'error:' + value.message : 'value:' + encode(value); },
						decode: decode
					};
				})();
				" + extension;
		}

		/// <summary>
		/// Returns the script that tells the evaluator, through <c>nativeCallback</c>, that the page unloads.
		/// </summary>
		protected string CreateWindowUnloadHandlerScript()
		{
			return @"
				window.addEventListener('unload', function () { __xfire.nativeCallback('" + UnloadUserdata + @"', undefined); });";
		}

		/// <summary>
		/// Returns the script expression for a script and its arguments; the arguments are the parameters $0, $1, ...
		/// of a function whose value is the script.
		/// </summary>
		protected string GetScriptExpression(string script, XScriptValue[] arguments)
		{
			if (arguments == null || arguments.Length == 0)
				return "(" + script + "\n)";

			return "(function (" + string.Join(", ", arguments.Select((a, i) => "$" + i)) + ") { return (" + script + "\n); })(" +
				string.Join(", ", arguments.Select(a => "__xfire.decode(" + Serializer.ConvertToString(a) + ")")) + ")";
		}

		/// <summary>
		/// Reads a string result of the page.
		/// </summary>
		/// <exception cref="XScriptException">The script threw, or the result could not be read.</exception>
		protected XScriptValue ConvertStringResultToValue(string stringResult)
		{
			if (stringResult.StartsWith("value:", StringComparison.Ordinal))
			{
				try
				{
					return XScriptValue.Parse(stringResult.Substring("value:".Length));
				}
				catch (JsonVisitorException error)
				{
					throw new XScriptException(XScriptExceptionSource.InternalScriptError, error.Message);
				}
			}
			if (stringResult.StartsWith("error:", StringComparison.Ordinal))
				throw new XScriptException(XScriptExceptionSource.ScriptError, stringResult.Substring("error:".Length));
			if (stringResult.StartsWith("exception:", StringComparison.Ordinal))
				throw new XScriptException(XScriptExceptionSource.InternalScriptError, stringResult.Substring("exception:".Length));

			throw new XScriptException(XScriptExceptionSource.InternalScriptError, "Unrecognized script result: " + stringResult);
		}

		/// <summary>
		/// Handles a response of the page: "gchandle:handle|result" completes the task whose GCHandle was put into
		/// the script, "callback:userdata|result" calls a registered callback.
		/// </summary>
		protected void ProcessScriptResponse(string response)
		{
			int separator = response.IndexOf('|');
			if (separator < 0)
				return;

			string target = response.Substring(0, separator);
			string result = response.Substring(separator + 1);

			if (target.StartsWith("gchandle:", StringComparison.Ordinal))
			{
				long handleValue;
				if (!long.TryParse(target.Substring("gchandle:".Length), out handleValue))
					return;

				var handle = GCHandle.FromIntPtr(new IntPtr(handleValue));
				var task = handle.Target as TaskCompletionSource<XScriptValue>;
				handle.Free();
				if (task == null)
					return;

				try
				{
					task.TrySetResult(ConvertStringResultToValue(result));
				}
				catch (XScriptException error)
				{
					task.TrySetException(error);
				}
			}
			else if (target.StartsWith("callback:", StringComparison.Ordinal))
			{
				XScriptValue value;
				try
				{
					value = ConvertStringResultToValue(result);
				}
				catch (XScriptException)
				{
					value = XScriptValue.Undefined;
				}
				InvokeCallback(target.Substring("callback:".Length), value);
			}
		}
	}
}
