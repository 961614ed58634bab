using System;
using System.Threading.Tasks;

namespace Skybound.XBrowse
{
	/// <summary>
	/// Represents the current state of an <see cref="IXBrowseFactory"/> instance.
	/// </summary>
	public enum XBrowseFactoryState
	{
		/// <summary>
		/// The <see cref="IXBrowseFactory"/> is unavailable for use.
		/// </summary>
		Unavailable,
		/// <summary>
		/// The <see cref="IXBrowseFactory"/> has not yet been launched.
		/// </summary>
		Stopped,
		/// <summary>
		/// The <see cref="IXBrowseFactory"/> can be launched; the same state as <see cref="Stopped"/>.
		/// </summary>
		Available = Stopped,
		/// <summary>
		/// The <see cref="IXBrowseFactory"/> has been launched but has not initiated browser services.
		/// </summary>
		Launched,
		/// <summary>
		/// The <see cref="IXBrowseFactory"/> has successfully started all browser services.
		/// </summary>
		Started,
		/// <summary>
		/// The <see cref="IXBrowseFactory"/> is downloading browser components.
		/// </summary>
		Downloading
	}

	/// <summary>
	/// Provides information about the security of a web page.
	/// </summary>
	public enum XBrowseSecurityState
	{
		/// <summary>
		/// The document's security is unknown.
		/// </summary>
		Insecure,
		/// <summary>
		/// The document contains insecure content which may be running on behalf of a secure domain.
		/// </summary>
		Broken,
		/// <summary>
		/// The document and all its resources are secure.
		/// </summary>
		Secure
	}

	/// <summary>
	/// Provides control to an <see cref="IXBrowseView"/>.
	/// </summary>
	public interface IXBrowseControl
	{
		/// <summary>
		/// Gets the native handle to the control.
		/// </summary>
		IntPtr Handle { get; }

		/// <summary>
		/// Gets a value indicating whether the object has been disposed.
		/// </summary>
		bool IsDisposed { get; }
		/// <summary>
		/// Gets a value indicating whether the control has initialized.
		/// </summary>
		bool IsInitialized { get; }

		/// <summary>
		/// Gets the browse view that the control is hosting.
		/// </summary>
		IXBrowseView BrowseView { get; }

		/// <summary>
		/// Sets the browse view that the control is hosting.
		/// </summary>
		/// <param name="view">The new browse view.</param>
		Task SetBrowseView(IXBrowseView view);

		/// <summary>
		/// Removes the browse view from the control, clearing the control and freeing resources allocated for the browser instance.
		/// </summary>
		void RemoveBrowseView();

		/// <summary>
		/// Occurs when the control's <see cref="BrowseView"/> property value changes.
		/// </summary>
		event EventHandler BrowseViewChanged;
		/// <summary>
		/// Occurs when the value of the <see cref="CanGoBack"/> property changes.
		/// </summary>
		event EventHandler CanGoBackChanged;
		/// <summary>
		/// Occurs when the value of the <see cref="CanGoForward"/> property changes.
		/// </summary>
		event EventHandler CanGoForwardChanged;
		/// <summary>
		/// Occurs when the value of the <see cref="IsBusy"/> property changes.
		/// </summary>
		event EventHandler IsBusyChanged;
		/// <summary>
		/// Occurs when the value of the <see cref="DocumentMode"/> property changes.
		/// </summary>
		event EventHandler DocumentModeChanged;
		/// <summary>
		/// Occurs when the value of the <see cref="Progress"/> property changes.
		/// </summary>
		event EventHandler ProgressChanged;
		/// <summary>
		/// Occurs when the value of the <see cref="StatusText"/> property changes.
		/// </summary>
		event EventHandler StatusTextChanged;
		/// <summary>
		/// Occurs when the value of the <see cref="DocumentTitle"/> property changes.
		/// </summary>
		event EventHandler DocumentTitleChanged;
		/// <summary>
		/// Occurs when the value of the <see cref="Url"/> property changes.
		/// </summary>
		event EventHandler UrlChanged;
		/// <summary>
		/// Occurs when the value of the <see cref="LoadingUrl"/> property changes.
		/// </summary>
		event EventHandler LoadingUrlChanged;
		/// <summary>
		/// Occurs when the value of the <see cref="SecurityState"/> property changes.
		/// </summary>
		event EventHandler SecurityStateChanged;
		/// <summary>
		/// Occurs when the value of the <see cref="Cookie"/> property changes.
		/// </summary>
		event EventHandler CookieChanged;
		/// <summary>
		/// Occurs when the value of the <see cref="ScriptEvaluator"/> property changes.
		/// </summary>
		event EventHandler ScriptEvaluatorChanged;

		/// <summary>
		/// Occurs when the browser sends a message to the console.
		/// </summary>
		event XBrowseConsoleMessageEventHandler ConsoleMessage;

		/// <summary>
		/// Gets the browser's back/forward history status.
		/// </summary>
		bool CanGoBack { get; }
		/// <summary>
		/// Gets the browser's back/forward history status.
		/// </summary>
		bool CanGoForward { get; }

		Task GoBackAsync();
		Task GoForwardAsync();

		/// <summary>
		/// Gets a value indicating whether the browser is actively loading content.
		/// </summary>
		bool IsBusy { get; }

		/// <summary>
		/// The document mode reported by the hosted browser; it is raised with DocumentModeChanged.
		/// </summary>
		int DocumentMode { get; }

		/// <summary>
		/// Gets the document loading progress percentage.
		/// </summary>
		int Progress { get; }

		/// <summary>
		/// Gets the current loading status text for the document.
		/// </summary>
		string StatusText { get; }

		/// <summary>
		/// Gets the title of the currently loaded document.
		/// </summary>
		string DocumentTitle { get; }

		/// <summary>
		/// Gets the URL of the currently loaded document.
		/// </summary>
		string Url { get; }

		/// <summary>
		/// Gets the URL of the document being loaded.
		/// </summary>
		string LoadingUrl { get; }

		/// <summary>
		/// Gets the current security state of the document.
		/// </summary>
		XBrowseSecurityState SecurityState { get; }

		/// <summary>
		/// Gets cookies associated with the current URL.
		/// </summary>
		string Cookie { get; }

		/// <summary>
		/// Gets a <see cref="IXScriptEvaluator"/> that allows evaluating scripts in the hosted browser.
		/// </summary>
		IXScriptEvaluator ScriptEvaluator { get; }

		/// <summary>
		/// Navigates to the specified URL.
		/// </summary>
		/// <param name="url">A valid URL of the document to display.</param>
		Task NavigateAsync(string url);

		/// <summary>
		/// Reloads the current document.
		/// </summary>
		Task ReloadAsync();

		/// <summary>
		/// Stops the current operation.
		/// </summary>
		Task StopLoadAsync();
	}

	/// <summary>
	/// Describes a browsing engine.
	/// </summary>
	public interface IXBrowseView : IDisposable
	{
		/// <summary>
		/// Retrieves the unique identity of the browsing engine.
		/// </summary>
		Task<string> IdentityAsync();
		/// <summary>
		/// Gets the native window associated with the browsing view.
		/// </summary>
		Task<IntPtr> NativeWindowAsync();
		/// <summary>
		/// Sets the size and position of the view.
		/// </summary>
		/// <param name="x">The x-coordinate of the upper-left corner of the window.</param>
		/// <param name="y">The y-coordinate of the upper-left corner of the window.</param>
		/// <param name="width">The width of the window, in device units.</param>
		/// <param name="height">The height of the window, in device units.</param>
		Task SetBoundsAsync(int x, int y, int width, int height);
		/// <summary>
		/// Gives or removes input focus to or from the view.
		/// </summary>
		/// <param name="give"><c>true</c> to give focus; otherwise, <c>false</c>.</param>
		Task SetFocusAsync(bool give);

		/// <summary>
		/// Navigates back.
		/// </summary>
		Task GoBackAsync();
		/// <summary>
		/// Navigates forward.
		/// </summary>
		Task GoForwardAsync();
		/// <summary>
		/// Navigates to a specified URL.
		/// </summary>
		/// <param name="url">The target URL.</param>
		Task NavigateAsync(string url);
		/// <summary>
		/// Navigates to contents formatted as a web page.
		/// </summary>
		/// <param name="html">The HTML to navigate to.</param>
		Task NavigateToHtmlStringAsync(string html);
		/// <summary>
		/// Reloads the current document.
		/// </summary>
		Task ReloadAsync();
		/// <summary>
		/// Stops any ongoing action, such as a navigation.
		/// </summary>
		Task StopLoadAsync();

		/// <summary>
		/// Cuts the selection to the clipboard of the browser.
		/// </summary>
		Task CutAsync();
		/// <summary>
		/// Copies the selection to the clipboard of the browser.
		/// </summary>
		Task CopyAsync();
		/// <summary>
		/// Pastes the contents of the clipboad.
		/// </summary>
		Task PasteAsync();
		/// <summary>
		/// Selects all items.
		/// </summary>
		Task SelectAllAsync();

		/// <summary>
		/// Undo/Redo.
		/// </summary>
		Task UndoAsync();
		/// <summary>
		/// Undo/Redo.
		/// </summary>
		Task RedoAsync();

		/// <summary>
		/// Gets properties of interest from the browser in bulk.
		/// </summary>
		/// <param name="propertyNames">The properties to get. Only simple value types are supported.</param>
		Task<object[]> GetPropertiesAsync(string[] propertyNames);

		/// <summary>
		/// Registers the specified handler to get call backs after the page's DOM is fully loaded, allowing previous callbacks to fire.
		/// </summary>
		/// <param name="propertyHandler">The property handler to get call backs.</param>
		Task SetPropertyHandlerAsync(XBrowsePropertyHandler propertyHandler);
	}

	/// <summary>
	/// Represents a callback handler for console message events.	
	/// </summary>
	public delegate void XBrowseConsoleMessageEventHandler(object sender, XBrowseConsoleMessageEventArgs e);

	/// <summary>
	/// Represents a callback handler for property value change events.
	/// </summary>
	/// <param name="propertyNames">The array of key names.</param>
	/// <param name="propertyValues">The array of values associated with the keys.</param>
	public delegate void XBrowsePropertyHandler(string[] propertyNames, object[] propertyValues);
}
