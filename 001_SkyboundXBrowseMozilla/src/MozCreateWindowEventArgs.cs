using System;

namespace Skybound.XBrowse.Mozilla
{
	/// <summary>
	/// Event args for the <see cref="MozBrowseView.CreatingWindow"/> event.
	/// </summary>
	public class MozCreateWindowEventArgs : EventArgs
	{
		private MozWindowFlags _Flags;
		/// <summary>
		/// Stays null until a CreatingWindow handler assigns it, because the constructor takes only
		/// the flags.
		/// </summary>
		private MozBrowseView _BrowseView;

		/// <summary>
		/// Creates a new <see cref="MozCreateWindowEventArgs"/> instance.
		/// </summary>
		/// <param name="flags">Additional information about the request to create a new window.</param>
		public MozCreateWindowEventArgs(MozWindowFlags flags)
		{
			_Flags = flags;
		}

		/// <summary>
		/// Returns additional information about the request to create a new window.
		/// </summary>
		public MozWindowFlags Flags
		{
			get { return _Flags; }
		}

		/// <summary>
		/// Gets or sets the <see cref="MozBrowseView"/> that has been embedded inside a new
		/// top-level window.  In the <see cref="MozBrowseView.CreatingWindow"/> event, this
		/// property must be assigned.
		/// </summary>
		public MozBrowseView BrowseView
		{
			get { return _BrowseView; }
			// The handler must set this to the view it embedded in the new top-level window.
			set { _BrowseView = value; }
		}
	}
}
