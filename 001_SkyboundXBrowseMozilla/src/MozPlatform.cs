using System;

namespace Skybound.XBrowse.Mozilla
{
	/// <summary>
	/// Provides functionality that is required to integrate XBrowse embedded in
	/// Mozilla against the underlying target environment.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Different platforms such as .NET and SilverLight require dramatically different
	/// code in order to support the various requirements that XBrowse has.  This
	/// abstract base class enables platform-specific code to be gracefully isolated
	/// within XBrowse so that the higher level functionality provided by XBrowse can
	/// focus on what is important, browser functionality.
	/// </para>
	/// </remarks>
	public abstract class MozPlatform
	{
		/// <summary>
		/// Created on first access to Current and cached from then on. Later changes to
		/// MozPlatformType do not replace it.
		/// </summary>
		private static MozPlatform _Current;
		private static Type _MozPlatformType;

		/// <summary>
		/// Creates an <see cref="IMozNativeWindow"/> instance.
		/// </summary>
		/// <param name="parentWindow">A native window object provided by the target environment.</param>
		/// <param name="defaultWidth">The default width of the <see cref="IMozNativeWindow"/>.</param>
		/// <param name="defaultHeight">The default height of the <see cref="IMozNativeWindow"/>.</param>
		public abstract IMozNativeWindow CreateNativeWindow(IntPtr parentWindow, int defaultWidth, int defaultHeight);

		/// <summary>
		/// Sets the bounds of an <see cref="IMozNativeWindow"/>.
		/// </summary>
		/// <param name="nativeWindow">The <see cref="IMozNativeWindow"/> to reposition.</param>
		/// <param name="x">The left edge of the <see cref="IMozNativeWindow"/>.</param>
		/// <param name="y">The top edge of the <see cref="IMozNativeWindow"/>.</param>
		/// <param name="width">The width of the <see cref="IMozNativeWindow"/>.</param>
		/// <param name="height">The height of the <see cref="IMozNativeWindow"/>.</param>
		/// <remarks>
		/// On some platforms the parent native window provided by the target environment
		/// may represent a logical coordinate space that is different from the layout
		/// dimensions.  For example, the WPF window manager windows always provide window
		/// coordinates in logical units.  WPF provides a <code>CompositionTarget</code>
		/// object that exposes the current scale factor between the logical units of a
		/// <code>Window</code> hander and the units of the rendering device.  XBrowse needs
		/// to translate between device independent layout units, and these device units using
		/// this factor as a scale so that positions and dimensions of page elements are the
		/// same regardless of the resolution of the device.  When using XBrowse on WPF directly,
		/// this is handled by <see cref="M:Skybound.XBrowse.Platforms.Windows.XPlatform.BindNativeWindow"/> automatically, however
		/// in a hosted context under WPF, the owning application needs to take care of binding
		/// the native window instead.  When doing so, it is <em>this</em> method that needs to
		/// apply the appropriate scale so that content is correctly positioned.
		/// </remarks>
		public abstract void SetBounds(IMozNativeWindow nativeWindow, float x, float y, float width, float height);

		/// <summary>
		/// Gets the scale factor that controls the relationship between the "logical" units of the browser window
		/// and the device units of the parent native window.
		/// </summary>
		public abstract float GetBoundsScaleFactor(IMozNativeWindow nativeWindow);

		/// <summary>
		/// Displays a tooltip.
		/// </summary>
		/// <param name="nativeWindow">The <see cref="IMozNativeWindow"/> that owns the tooltip.  This is provided
		/// so that the owning window can be destroyed to quickly dismiss the tooltip.</param>
		/// <param name="x">The x-position to place the tooltip window at.</param>
		/// <param name="y">The y-position to place the tooltip window at.</param>
		/// <param name="tipText">The text to display in the tooltip.</param>
		/// <remarks><note>All coordinates are physical coordinates relative to the top-left
		/// corner of the screen (x goes right, y goes down).</note></remarks>
		public abstract void ShowToolTip(IMozNativeWindow nativeWindow, int x, int y, string tipText);

		/// <summary>
		/// Hides a tooltip previously shown using the <see cref="ShowToolTip(IMozNativeWindow, int, int, string)"/> method.
		/// </summary>
		/// <param name="nativeWindow">
		/// The <see cref="IMozNativeWindow"/> that was passed as the <paramref name="nativeWindow"/> parameter
		/// to <see cref="ShowToolTip(IMozNativeWindow, int, int, string)"/>.
		/// </param>
		public abstract void HideToolTip(IMozNativeWindow nativeWindow);

		/// <summary>
		/// Displays a context menu.
		/// </summary>
		/// <param name="nativeWindow">The <see cref="IMozNativeWindow"/> that owns the context menu.  This is provided
		/// so that the owning window can be destroyed to quickly dismiss the context menu.</param>
		/// <param name="items">An array of <see cref="MozMenuItem"/> values that indicate items the menu should
		/// display and the actions that should be performed when those items are clicked.</param>
		public abstract void ShowContextMenu(IMozNativeWindow nativeWindow, MozMenuItem[] items);

		/// <summary>
		/// Gets the current platform implementation.
		/// </summary>
		public static MozPlatform Current
		{
			get
			{
				// Creation is lazy and runs once. After _Current is set, the null check skips this
				// block on later calls.
				if (_Current == null)
				{
					// There is no default platform, so the host must assign MozPlatformType before
					// first use.
					if (MozPlatformType == null)
						throw new PlatformNotSupportedException("MozPlatformType must be assigned before this property is accessed.");

					// Activator.CreateInstance needs a public parameterless constructor on the
					// concrete type. An abstract subclass passes the MozPlatformType check but
					// fails here.
					_Current = (MozPlatform)Activator.CreateInstance(MozPlatformType);

					// This runs after _Current is assigned. If registration throws, the platform
					// stays cached and later accesses do not retry. Register itself ignores
					// repeated calls.
					MozPromptServiceFactory.Register();
				}

				return _Current;
			}
		}

		public static Type MozPlatformType
		{
			get { return _MozPlatformType; }
			set
			{
				// Null is accepted and clears the type. IsSubclassOf is false for MozPlatform
				// itself, so the abstract base is rejected.
				if (value != null && !value.IsSubclassOf(typeof(MozPlatform)))
					throw new InvalidOperationException("The specified type must be a subclass of " + nameof(MozPlatform) + ".");

				_MozPlatformType = value;
			}
		}

		/// <summary>
		/// Initializes resources for the instance.
		/// </summary>
		protected MozPlatform()
		{
		}
	}
}
