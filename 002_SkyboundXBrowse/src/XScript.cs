using System;
using System.Threading.Tasks;

namespace Skybound.XBrowse
{
	/// <summary>
	/// Describes the source of the script exception.
	/// </summary>
	public enum XScriptExceptionSource
	{
		/// <summary>
		/// The exception was the result of an error in the browser
		/// </summary>
		BrowserError,
		/// <summary>
		/// An exception occurred when running an expression evaluated by the <see cref="XScriptFramework"/>.
		/// </summary>
		ScriptError,
		/// <summary>
		/// An exception occurred within the <see cref="XJSON"/> framework that was intercepted by the <see cref="XScriptFramework"/>.
		/// </summary>
		InternalScriptError,
		/// <summary>
		/// The browser failed to run the script; the same source as <see cref="BrowserError"/>.
		/// </summary>
		Application = BrowserError
	}

	/// <summary>
	/// Represents the type of object that a script value represents.
	/// </summary>
	public enum XScriptValueKind
	{
		Null,
		Undefined,
		Boolean,
		Number,
		Reference,
		String,
		Array,
		Object
	}

	/// <summary>
	/// The method that is called by a <see cref="XScriptFunctionCallbackServer"/> when the hosted page has called a JavaScript function
	/// that is implemented in the .NET application.
	/// </summary>
	public delegate void XScriptCallback(XScriptValue arguments);

	/// <summary>
	/// Represents an evaluator capable of executing script and returning values. 
	/// </summary>
	public interface IXScriptEvaluator
	{
		/// <summary>
		/// Gets a value indicating whether the current instance is disposed.
		/// </summary>
		bool IsDisposed { get; }

		/// <summary>
		/// Occurs when the current instance is disposed.
		/// </summary>
		event EventHandler Disposed;

		/// <summary>
		/// When overridden in a derived class, evaluates the specified script in the hosted browser.
		/// </summary>
		/// <param name="script">The script to evaluate.</param>
		/// <param name="arguments">Arguments to send to the parameters of a function call to anonymously create a function for this purpose. In JavaScript, an anonymous function is defined as follows: "function(arg1, arg2, arg3) { return arg1 + arg2 + arg3; }"</param>
		Task<XScriptValue> EvaluateAsync(string script, params XScriptValue[] arguments);
		/// <summary>
		/// Registers a .NET callback that page script can call; the returned value stands for the
		/// callback on the script side.
		/// </summary>
		Task<XScriptValue> RegisterCallbackAsync(XScriptCallback callback);
	}
}
