using System;
using System.Linq;
using System.ComponentModel;

namespace Skybound.XApp
{
	/// <summary>
	/// Defines an <see cref="XWindow"/> that has an IXNativeOverlay instance as its native window.
	/// An XOverlay is used for full-screen, click-through windows in a given <see cref="XWindow.ParentWindow"/>.
	/// Most functions from the parent <see cref="XWindow"/> class apply to XOverlay instances, except when
	/// they do not make sense for the function or are completely irrelevant.
	/// </summary>
	public class XOverlay : XWindow
	{
		public XOverlay()
			: base(XWindowDecorations.None, XWindowInputKind.Accept,
			XWindowSurfaceKind.Alpha)
		{
		}

		public XOverlay(XWindowInputKind inputKind)
			: base(XWindowDecorations.None, inputKind,
			XWindowSurfaceKind.Alpha)
		{
		}

		public XOverlay(XWindowInputKind inputKind, XWindowSurfaceKind surfaceKind)
			: base(XWindowDecorations.None, inputKind, surfaceKind)
		{
		}

		public IXNativeOverlay NativeOverlay
		{
			get
			{
				return NativeWindow as IXNativeOverlay;
			}
		}

		/// <summary>
		/// Indicates whether the overlay should be forced to draw above all windows and not dim, etc.
		/// This may be ignored on some platforms.
		/// </summary>
		[Browsable(false)]
		public virtual bool AboveAll
		{
			get { return false; }
		}

		/// <summary>
		/// The overlay starts fully opaque. Show overwrites this with the opacity it is given.
		/// </summary>
		private byte _Opacity = 255;
		public byte Opacity
		{
			get { return _Opacity; }
			set
			{
				if(_Opacity != value)
				{
					_Opacity = value;
					// While the parent is minimized only the stored value changes. The restore
					// branch in NotifyParentWindowBoundsChanged applies it later.
					if(ParentWindow == null || ParentWindow.WindowState != XWindowState.Minimized)
					{
						(NativeWindow as IXNativeOverlay).SetOpacity(value);
					}
				}
			}
		}

		public void SetBounds(Rect32 bounds, byte opacity)
		{
			((IXNativeWindowInterface)this).NotifyBoundsChanged(bounds.X, bounds.Y, bounds.Width,
				bounds.Height, WindowState);

			(NativeWindow as IXNativeOverlay).SetBounds(bounds, opacity);
		}

		/// <summary>
		/// Shows the window without a parent at its current screen bounds.
		/// </summary>
		public void Show()
		{
			Show(null, ScreenBounds, 255);
		}

		/// <summary>
		/// Shows the window with the specified parent and position.
		/// </summary>
		/// <param name="parent">Parent window of this instance.  If this parameter is null, the
		/// <paramref name="screenBounds"/> parameter specifies absolute screen coordinates; otherwise,
		/// the coordinates should be offset by the bounds of the parent window, which is <b>not necessarily
		/// aligned to the parent window's content area</b>.</param>
		public void Show(XWindow parent, Rect32 screenBounds)
		{
			Show(parent, screenBounds, 255);
		}

		/// <summary>
		/// Shows the window with the specified parent and position.
		/// </summary>
		/// <param name="parent">Parent window of this instance.  If this parameter is null, the
		/// <paramref name="screenBounds"/> parameter specifies absolute screen coordinates; otherwise,
		/// the coordinates should be offset by the bounds of the parent window, which is <b>not necessarily
		/// aligned to the parent window's content area</b>.</param>
		/// <param name="screenBounds">Bounding rectangle to show this window at.  The dimensions indicated
		/// include boundaries added by the native parent and native decorations in addition to this window's
		/// bounds.  The coordinates of the rectangle may be relative or absolute to the parent window.</param>
		/// <param name="opacity">The opacity at which to show the overlay.</param>
		public void Show(XWindow parent, Rect32 screenBounds, byte opacity)
		{
			// An overlay can be shown again under the same parent only. Switching to a different
			// parent while one is set throws.
			if(ParentWindow != null && ParentWindow != parent)
				throw new InvalidOperationException();

			SetParentWindowOverride(parent);
			_Opacity = opacity;

			// If the overlay is already shown, only its bounds and opacity change and WindowShown
			// is not raised again.
			if (IsShown(this))
			{
				SetBounds(screenBounds, opacity);
			}
			else
			{
				var xoverlay = NativeOverlay;
				((IXNativeWindowInterface)this).NotifyBoundsChanged(screenBounds.X, screenBounds.Y, screenBounds.Width,
                            screenBounds.Height, WindowState);

				NativeOverlay.Show(parent == null ? null : parent.NativeWindow, screenBounds, opacity);
				RaiseWindowShown(this);
			}
		}

		private static readonly object DropDownParentProperty = new object();

		internal void SetDropDownParent(XView value)
		{
			SetProperty(DropDownParentProperty, value, null);
		}

		protected override void NotifyParentWindowIsActivatedChanged()
		{
			// The overlay closes as soon as its parent loses activation, so it never outlives the
			// parent's focus.
			if(!ParentWindow.IsActivated)
			{
				CloseImmediately(true);
			}
		}

		protected override void NotifyParentWindowBoundsChanged(Rect32 oldBounds, Rect32 newBounds, bool windowStateChanged)
		{
			base.NotifyParentWindowBoundsChanged(oldBounds, newBounds, windowStateChanged);
			if(windowStateChanged)
			{
				//set opacity explicitly so alpha window doesn't reveal the parent minimized
				//window image on restore
				if(ParentWindow.WindowState == XWindowState.Minimized)
				{
					NativeOverlay.SetOpacity(0);
				}
				else
				{
					NativeOverlay.SetOpacity(Opacity);
				}
			}
		}
	}
}
