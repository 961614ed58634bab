using System;
using CoreGraphics;
using Foundation;
using AppKit;

namespace Skybound.XBrowse.Mozilla
{
	/// <summary>
	/// Mac implementation of the Mozilla engine's platform layer: each browser is created in a
	/// <see cref="NativeWindowSuperview"/>, whose frame is kept in the engine's device units.
	/// </summary>
	public class MacMozPlatform : MozPlatform
	{
		/// <summary>
		/// The NSView that holds one browser; its handle is the parent native window the engine
		/// creates its own view in. MacBrowsePlatform tells it apart by this registered name.
		/// </summary>
		[Register("Skybound_XBrowse_Mozilla_MacMozPlatform_NativeWindowSuperview")]
		public class NativeWindowSuperview : NSView, IMozNativeWindow
		{
			public NativeWindowSuperview(CGRect frameRect) : base(frameRect)
			{
			}

			public object BaseWindow { get; set; }

			protected override void Dispose(bool disposing)
			{
				if (disposing)
				{
					RemoveFromSuperview();
					BaseWindow = null;
				}

				base.Dispose(disposing);
			}
		}

		public override IMozNativeWindow CreateNativeWindow(IntPtr parentWindow, int defaultWidth, int defaultHeight)
		{
			var superview = new NativeWindowSuperview(new CGRect(0, 0, defaultWidth, defaultHeight));

			// A zero parent leaves the view unattached until a control adopts it.
			var parent = MacBrowsePlatform.GetNSView(parentWindow);
			if (parent != null)
				parent.AddSubview(superview);

			return superview;
		}

		/// <summary>
		/// The bounds come in device units (already multiplied by <see cref="GetBoundsScaleFactor"/>)
		/// and are set as the frame unchanged.
		/// </summary>
		public override void SetBounds(IMozNativeWindow nativeWindow, float x, float y, float width, float height)
		{
			((NSView)nativeWindow).Frame = new CGRect(x, y, width, height);
		}

		/// <summary>
		/// Returns the backing scale factor of the window that shows the browser, or 1 while it is
		/// in no window.
		/// </summary>
		public override float GetBoundsScaleFactor(IMozNativeWindow nativeWindow)
		{
			var window = ((NSView)nativeWindow).Window;
			return window != null ? (float)window.BackingScaleFactor : 1;
		}

		/// <summary>
		/// AppKit shows a view's tooltip at the mouse, so the position is not used.
		/// </summary>
		public override void ShowToolTip(IMozNativeWindow nativeWindow, int x, int y, string tipText)
		{
			((NSView)nativeWindow).ToolTip = tipText;
		}

		public override void HideToolTip(IMozNativeWindow nativeWindow)
		{
			((NSView)nativeWindow).ToolTip = null;
		}

		/// <summary>
		/// Pops the menu up at the current (right-click) event; an item with the text "-" is a
		/// separator.
		/// </summary>
		public override void ShowContextMenu(IMozNativeWindow nativeWindow, MozMenuItem[] items)
		{
			var menu = new NSMenu { AutoEnablesItems = false };
			for (int i = 0; i < items.Length; i++)
			{
				var item = items[i];
				NSMenuItem menuItem;
				if (item.Text == "-")
				{
					menuItem = NSMenuItem.SeparatorItem;
				}
				else
				{
					menuItem = new NSMenuItem(item.Text) { Enabled = item.Enabled };
					menuItem.Activated += (sender, e) => item.RaiseClick(EventArgs.Empty);
				}
				menu.InsertItem(menuItem, i);
			}

			NSMenu.PopUpContextMenu(menu, NSApplication.SharedApplication.CurrentEvent, (NSView)nativeWindow);
		}
	}
}
