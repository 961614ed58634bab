/*
 * Abstract base for a platform backend, published through the static Current property, that window
 * and dialog code calls for native windows, cursors, coordinate conversion, mouse state, clipboard
 * and file dialogs. Constructing any platform hooks it into error reporting and registers the
 * clipboard storage scheme. Virtual members supply fixed default metrics and fonts that a subclass
 * may override. The clipboard event turns native watching on when its first handler is added and
 * off when its last is removed.
 */
using System;
using System.Linq;
using Skybound.ApplicationServices;
using Skybound.Responsive;
using Skybound.TextRendering;
using Skybound.XApp.Storage;

namespace Skybound.XApp
{
	public abstract class XPlatform
	{
		#region Fields

		private static string _AppName;

		private FontAttributes _DialogFont = new FontAttributes("Tahoma", 11f, false, false);
		private FontAttributes _MonospaceFont = new FontAttributes("Courier", 11f, false, false);
		private FontAttributes _SerifFont = new FontAttributes("Times New Roman", 11f, false, false);
		private FontAttributes _SansSerifFont = new FontAttributes("Arial", 11f, false, false);
		private FontAttributes _DialogSmallFont = new FontAttributes("Tahoma", 11f, false, false);
		private FontAttributes _MonospaceSmallFont = new FontAttributes("Courier", 11f, false, false);
		private FontAttributes _ContentFont = new FontAttributes("Tahoma", 11f, false, false);

		private EventHandler _ClipboardDataChanged;

		#endregion

		#region Constructor

		protected XPlatform()
		{
			// Each constructed platform subscribes to the static error-report event, so each one
			// adds its own entries to every report.
			ErrorAgent.FillErrorReport += ErrorAgent_FillErrorReport;

			// Registration happens at construction, so the clipboard scheme is available to the
			// storage service once a platform exists.
			Responsive.Storage.StorageService.RegisterScheme("clipboard", XClipboardStorageService.Clipboard);
		}

		private void ErrorAgent_FillErrorReport(object sender, ErrorAgentEventArgs e)
		{
			e.Report.AddNamedValue("CommandLine", Environment.CommandLine);

			// Screens are numbered from zero in enumeration order, giving keys like
			// X-Screen[0].Bounds and X-Screen[0].WorkingArea.
			int windowIndex = 0;

			foreach (var window in XScreen.AllScreens)
			{
				string prefix = "X-Screen[" + windowIndex++ + "]";

				e.Report.AddNamedValue(prefix + ".Bounds", window.Bounds);
				e.Report.AddNamedValue(prefix + ".WorkingArea", window.WorkingArea);
			}

			// The location is read through the static Current, which may be null or may throw; any
			// exception becomes a placeholder so the rest of the report is still filled.
			try
			{
				e.Report.AddNamedValue("X-MouseLocation", XPlatform.Current.MouseLocation);
			}
			catch
			{
				e.Report.AddNamedValue("X-MouseLocation", "<Unavailable>");
			}

			e.Report.AddNamedValue("X-ActiveWindow", XWindow.ActiveWindow);
			e.Report.AddNamedValue("X-KeyModifiers", XWindow.KeyModifiers);
			e.Report.AddNamedValue("X-MouseCaptureWindow", XWindow.MouseCaptureWindow);
			e.Report.AddNamedValue("X-PressedMouseButtons", XWindow.PressedMouseButtons);

			e.Report.AddNamedValue("X-TopLevelWindows", XWindow.TopLevelWindows.Count);

			// The counter restarts so dialog keys begin at X-Dialog[0]; only dialogs are listed
			// here, while the count above covers every top-level window.
			windowIndex = 0;
			foreach (var window in XWindow.TopLevelWindows.OfType<XDialog>())
			{
				string prefix = "X-Dialog[" + windowIndex++ + "]";

				e.Report.AddNamedValue(prefix + ".Title", window.Title);
				// A dialog that is not shown reports a placeholder instead of screen bounds.
				e.Report.AddNamedValue(prefix + ".Bounds", (XWindow.IsShown(window) ? window.ScreenBounds.ToString() : "<Hidden>"));
			}
		}

		#endregion

		#region Abstract Methods

		public abstract IXNativeWindow CreateNativeWindow(XWindow window);
		public abstract IXDataStore CreateDataStore();
		public abstract XCursor CreateCursor(XCursorID cursorId);
		public abstract XCursor GetCachedInvisibleCursor(Point32 focalPoint);

		public abstract Point32 PointToScreen(IXNativeWindow window, Point32 windowPoint);
		public abstract Point32 PointToWindow(IXNativeWindow window, Point32 screenPoint);

		#endregion

		#region Public Static Properties

		/// <summary>
		/// This class never assigns it, so it stays null until set from outside.
		/// </summary>
		public static XPlatform Current { get; set; }

		#endregion

		#region Public Methods

		public void Message(string message)
		{
			// Passes a null title; the base two-argument overload throws NotSupportedException
			// unless a subclass overrides it.
			Message(message, null);
		}

		public virtual void Message(string message, string title)
		{
			throw new NotSupportedException();
		}

		#endregion

		#region Public Properties

		public static string AppName
		{
			// Falls back to the product name and then to a fixed default; assigning null restores
			// the fallback.
			get { return _AppName ?? AppInfo.ProductName ?? "Application"; }
			set { _AppName = value; }
		}

		/// <summary>
		/// These interaction metrics are fixed defaults that a subclass may override.
		/// </summary>
		public virtual TimeSpan DoubleClickTime
		{
			get { return TimeSpan.FromMilliseconds(250); }
		}

		public virtual Size32 DoubleClickSize
		{
			get { return new Size32(8, 8); }
		}

		public virtual Size32 DragSize
		{
			get { return new Size32(4, 4); }
		}

		public virtual TimeSpan MouseHoverDelay
		{
			get { return TimeSpan.FromMilliseconds(500); }
		}

		public virtual XWindowFrameAppearance WindowFrameAppearance
		{
			get { throw new NotSupportedException(); }
		}

		public virtual int VerticalScrollBarWidth
		{
			get { return 18; }
		}

		public virtual int HorizontalScrollBarHeight
		{
			get { return 18; }
		}

		/// <summary>
		/// Delay, repeat rate and blink time are plain integers with no unit, unlike the TimeSpan
		/// values above.
		/// </summary>
		public virtual int KeyboardDelay
		{
			get { return 350; }
		}

		public virtual int KeyboardRepeatRate
		{
			get { return 40; }
		}

		public virtual int CaretBlinkTime
		{
			get { return 530; }
		}

		public virtual int CaretWidth
		{
			get { return 1; }
		}

		public FontAttributes DialogFont
		{
			get { return _DialogFont; }
			protected set
			{
				// Rejects a font with any unspecified attribute, so a subclass can only replace a
				// font with one whose attributes are all specified.
				if (value.AnyUnspecified())
					throw new ArgumentException();

				_DialogFont = value;
			}
		}

		public FontAttributes MonospaceFont
		{
			get { return _MonospaceFont; }
			protected set
			{
				if (value.AnyUnspecified())
					throw new ArgumentException();

				_MonospaceFont = value;
			}
		}

		public FontAttributes SerifFont
		{
			get { return _SerifFont; }
			protected set
			{
				if (value.AnyUnspecified())
					throw new ArgumentException();

				_SerifFont = value;
			}
		}

		public FontAttributes SansSerifFont
		{
			get { return _SansSerifFont; }
			protected set
			{
				if (value.AnyUnspecified())
					throw new ArgumentException();

				_SansSerifFont = value;
			}
		}

		public FontAttributes DialogSmallFont
		{
			get { return _DialogSmallFont; }
			protected set
			{
				if (value.AnyUnspecified())
					throw new ArgumentException();

				_DialogSmallFont = value;
			}
		}

		public FontAttributes MonospaceSmallFont
		{
			get { return _MonospaceSmallFont; }
			protected set
			{
				if (value.AnyUnspecified())
					throw new ArgumentException();

				_MonospaceSmallFont = value;
			}
		}

		public FontAttributes ContentFont
		{
			get { return _ContentFont; }
			protected set
			{
				if (value.AnyUnspecified())
					throw new ArgumentException();

				_ContentFont = value;
			}
		}

		public Point32 MouseLocation
		{
			// Reads the double-precision location and converts it to integer coordinates; the
			// setter stores the integer point through MouseLocationD.
			get { return MouseLocationD.ToPoint32(); }
			set { MouseLocationD = value; }
		}

		public abstract PointD MouseLocationD { get; set; }

		public abstract XMouseButtons MousePressedButtons { get; }
		public abstract KeyModifiers KeyModifiers { get; }

		public virtual bool FilterKeyEventSystemWideSupported
		{
			get { return false; }
		}

		/// <summary>
		/// The base accessors drop every handler, consistent with FilterKeyEventSystemWideSupported
		/// returning false.
		/// </summary>
		public virtual event XFilterKeyEventHandler FilterKeyEventSystemWide
		{
			add { }
			remove { }
		}

		public abstract string ClipboardText { get; set; }

		#endregion

		#region Clipboard

		public event EventHandler ClipboardDataChanged
		{
			add
			{
				// Notes whether there were no subscribers before; EnableClipboardDataChanged then
				// gets true when the first handler arrives. Adding null changes nothing, so no
				// call is made.
				bool was = (_ClipboardDataChanged == null);

				_ClipboardDataChanged += value;

				if ((_ClipboardDataChanged == null) != was)
					EnableClipboardDataChanged(was);
			}
			remove
			{
				// The call gets false when the last handler leaves; removing a handler that was
				// never added leaves the list as it was and makes no call.
				bool was = (_ClipboardDataChanged == null);

				_ClipboardDataChanged -= value;

				if ((_ClipboardDataChanged == null) != was)
					EnableClipboardDataChanged(was);
			}
		}

		/// <summary>
		/// Called only on the transitions between no subscribers and some, with the new state; the
		/// base does nothing.
		/// </summary>
		protected virtual void EnableClipboardDataChanged(bool enable)
		{
		}

		protected virtual void OnClipboardDataChanged(EventArgs e)
		{
			if (_ClipboardDataChanged != null)
				_ClipboardDataChanged(this, e);
		}

		#endregion

		#region Application

		/// <summary>
		/// These application operations return false unless a subclass overrides them.
		/// </summary>
		public virtual bool CanBringAllToFront()
		{
			return false;
		}

		public virtual bool BringAllToFront()
		{
			return false;
		}

		public virtual bool MakeActiveApplication()
		{
			return false;
		}

		#endregion

		#region Dialogs

		public abstract System.Threading.Tasks.Task<bool> ShowOpenDialog(XFileDialog fileDialog, IXNativeDialog parentDialog, Func<Rect32> getSheetBounds);
		public abstract System.Threading.Tasks.Task<bool> ShowSaveDialog(XFileDialog fileDialog, IXNativeDialog parentDialog, Func<Rect32> getSheetBounds);

		#endregion

		#region Popups

		public virtual void ShowContextMenu(XContextMenu menu, XView parentView, Rect32 nonOverlap, Action onComplete)
		{
			throw new NotSupportedException();
		}

		#endregion
	}
}
