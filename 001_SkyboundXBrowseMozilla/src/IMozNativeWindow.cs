using System;

namespace Skybound.XBrowse.Mozilla
{
	/// <summary>
	/// The native window that a <see cref="MozPlatform"/> creates to hold a browser.
	/// </summary>
	public interface IMozNativeWindow : IDisposable
	{
		/// <summary>
		/// Gets the native handle that the browser window is created in.
		/// </summary>
		IntPtr Handle { get; }

		/// <summary>
		/// Gets or sets the engine's base window (an nsIBaseWindow) shown in this window, once it is created.
		/// </summary>
		object BaseWindow { get; set; }
	}
}
