using System;

namespace Skybound.XBrowse.Mozilla
{
	/// <summary>
	/// Flags that change how a page is loaded (the engine's nsIWebNavigation load flags).
	/// </summary>
	[Flags]
	public enum MozLoadFlags : uint
	{
		None = 0,
		/// <summary>
		/// The load is kept out of the session history.
		/// </summary>
		InhibitHistory = 0x0040,
		/// <summary>
		/// The local cache is bypassed.
		/// </summary>
		BypassCache = 0x0100
	}

	/// <summary>
	/// Describes the window that a page asks for (the engine's chrome flags).
	/// </summary>
	[Flags]
	public enum MozWindowFlags : uint
	{
	}

	/// <summary>
	/// Represents the method that handles <see cref="MozBrowseView.CreateWindow"/>.
	/// </summary>
	public delegate void MozCreateWindowEventHandler(object sender, MozCreateWindowEventArgs e);
}
