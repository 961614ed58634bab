/*
 * Base platform for Cairo drawing. Subclasses supply surfaces, cursors, cursor drawing and native
 * window drawing. The constructor hooks error reporting, selects the light theme, registers a
 * Cairo renderer for each visual type and assigns storage and alert icons that load lazily from
 * embedded PNG resources. When an error report is filled, each top-level window that
 * AttemptScreenshot can capture is attached to it as a PNG. Invisible cursors are cached per focal
 * point.
 */
using System.Collections.Generic;
using Skybound;
using Skybound.ApplicationServices;
using Skybound.Cairo;
namespace Skybound.XApp.Cairo
{
	public abstract class CairoPlatform : XPlatform
	{
		public abstract Surface CreateSurface (int width, int height, SurfaceContent contentType);

		public abstract XCursor CreateCursor (XCursorID cursorId, ImageSurface overlay, RectAlignment overlayAlign, Point32? focalPoint);

		public abstract void DrawCursor (XCursor cursor, Surface surface, double x, double y);

		public abstract void DrawNativeWindow (object nativeWindow, Surface dest, Rect32 sourceRect, Rect32 destRect);

		protected CairoPlatform ()
		{
			ErrorAgent.FillErrorReport += ErrorAgent_FillErrorReport;
			XTheme.Current = CairoTheme.Light;
			// Each registration maps a visual type to the renderer class used to draw it.
			XVisual.RegisterRenderer <XWindow, CairoWindowRenderer<XWindow>> ();
			XVisual.RegisterRenderer <XButton, CairoButtonRenderer<XButton>> ();
			XVisual.RegisterRenderer <XBackgroundView, CairoBackgroundViewRenderer<XBackgroundView>> ();
			XVisual.RegisterRenderer <XTextView, CairoTextViewRenderer<XTextView>> ();
			XVisual.RegisterRenderer <XTextField, CairoTextFieldRenderer<XTextField>> ();
			XVisual.RegisterRenderer <XTextItem, CairoTextItemRenderer<XTextItem>> ();
			XVisual.RegisterRenderer <XDisclosureTriangle, CairoDisclosureTriangleRenderer<XDisclosureTriangle>> ();
			XVisual.RegisterRenderer <XScrollBar, CairoScrollBarRenderer<XScrollBar>> ();
			XVisual.RegisterRenderer <XScrollView, CairoScrollViewRenderer<XScrollView>> ();
			XVisual.RegisterRenderer <XListView, CairoListViewRenderer<XListView>> ();
			XVisual.RegisterRenderer <XAlertView, CairoAlertViewRenderer<XAlertView>> ();
			XVisual.RegisterRenderer <XDialogButtonBar, CairoDialogButtonBarRenderer<XDialogButtonBar>> ();
			XVisual.RegisterRenderer <XRadioButtonBar, CairoRadioButtonBarRenderer<XRadioButtonBar>> ();
			XVisual.RegisterRenderer <XRadioButton, CairoRadioButtonRenderer<XRadioButton>> ();
			XVisual.RegisterRenderer <XProgressVisual, CairoProgressVisualRenderer<XProgressVisual>> ();
			XVisual.RegisterRenderer <XModalWaitView, CairoModalWaitOverlayRenderer<XModalWaitView>> ();
			XVisual.RegisterRenderer <XImageView, CairoImageViewRenderer<XImageView>> ();
			XVisual.RegisterRenderer <XInsertionBar, CairoInsertionBarRenderer> ();
			XVisual.RegisterRenderer <XCursorOverlay, CairoCursorOverlayRenderer> ();
			XVisual.RegisterRenderer <XTabBar, CairoTabBarRenderer<XTabBar>> ();
			XVisual.RegisterRenderer <XTabBarButton, CairoTabBarButtonRenderer<XTabBarButton>> ();
			XVisual.RegisterRenderer <XTabBarCloseButton, CairoTabBarCloseButtonRenderer<XTabBarCloseButton>> ();
			XVisual.RegisterRenderer <XTabBarEllipsisButton, CairoTabBarEllipsisButtonRenderer<XTabBarEllipsisButton>> ();
			XVisual.RegisterRenderer <Skybound.XApp.Storage.XStorageFileDialog, CairoStorageFileDialogRenderer<Skybound.XApp.Storage.XStorageFileDialog>> ();
			XVisual.RegisterRenderer <Skybound.XApp.Storage.XStorageTreeListPair, CairoStorageTreeListPairRenderer<Skybound.XApp.Storage.XStorageTreeListPair>> ();
			XVisual.RegisterRenderer<Skybound.XApp.Storage.XStorageConnectionView, CairoStorageConnectionViewRenderer<Skybound.XApp.Storage.XStorageConnectionView>> ();
			// XLazyImage delays loading the PNG until the icon is first needed.
			Skybound.XApp.Storage.XStorageIcons.Clipboard = CreateResourceImage ("StorageClipboard");
			Skybound.XApp.Storage.XStorageIcons.Computer = CreateResourceImage ("StorageComputer");
			Skybound.XApp.Storage.XStorageIcons.Drive = CreateResourceImage ("StorageDrive");
			Skybound.XApp.Storage.XStorageIcons.File = CreateResourceImage ("StorageFile");
			Skybound.XApp.Storage.XStorageIcons.Folder = CreateResourceImage ("StorageFolder");
			Skybound.XApp.Storage.XStorageIcons.FtpSite = CreateResourceImage ("StorageFtpSite");
			Skybound.XApp.Storage.XStorageIcons.Optical = CreateResourceImage ("StorageOptical");
			Skybound.XApp.Storage.XStorageIcons.SharedFolder = CreateResourceImage ("StorageSharedFolder");
			XAlertIcons.QuestionLarge = CreateResourceImage ("Question96");
			XAlertIcons.QuestionSmall = CreateResourceImage ("Question32");
			XAlertIcons.ErrorLarge = CreateResourceImage ("Error96");
			XAlertIcons.ErrorSmall = CreateResourceImage ("Error32");
			XAlertIcons.WarningLarge = CreateResourceImage ("Warning96");
			XAlertIcons.WarningSmall = CreateResourceImage ("Warning32");
			XAlertIcons.SecurityPromptLarge = CreateResourceImage ("SecurityPrompt96");
			XAlertIcons.SecurityPromptSmall = CreateResourceImage ("SecurityPrompt32");
			XAlertIcons.DownloadLarge = CreateResourceImage ("Download96");
			XAlertIcons.DownloadSmall = CreateResourceImage ("Download32");
		}

		void ErrorAgent_FillErrorReport (object sender, ErrorAgentEventArgs e)
		{
			ImageSurface image;
			// The counter increases only on a successful capture, so attachments are numbered
			// Screenshot1.png, Screenshot2.png and so on, with no gaps for skipped windows.
			int num = 0;
			foreach (XWindow w in XWindow.TopLevelWindows)
				if (w != null && (image = AttemptScreenshot (w)) != null)
				{
					var fileName = "Screenshot" + (++num) + ".png";
					// 2000 is only the initial capacity; the stream grows as the PNG is written.
					using (var s = new System.IO.MemoryStream (2000))
					{
						image.SavePng (s);
						e.Report.AddAttachedFile (fileName, s.ToArray ());
					}
				}
		}

		public ImageSurface AttemptScreenshot (XWindow window)
		{
			if (window == null)
				return null;

			try
			{
				var bounds = (Rect32)window.ScreenBounds;
				// The surface matches the window's size, while the source rectangle uses its
				// screen bounds, so the native window is drawn at the surface origin.
				using (var surface = CreateSurface (window.Width, window.Height, SurfaceContent.Color))
				{
					(Current as CairoPlatform).DrawNativeWindow (null, surface, bounds, new Rect32 (0, 0, bounds.Width, bounds.Height));
					return new ImageSurface (surface, PixelFormat.Rgb24, new RectD (0, 0, bounds.Width, bounds.Height));
				}
			}
			catch
			{
				// Any failure yields null, so the caller skips that window and the error report
				// still completes.
				return null;
			}
		}

		static IXImage CreateResourceImage (string resourceName)
		{
			// The resource name is built as "Skybound.XApp.Resources." + name + ".png"; for
			// example, "Question96" becomes Skybound.XApp.Resources.Question96.png, and the image
			// is given a pixel scale of 2.
			return new XLazyImage (() =>
				CairoImage.FromSurface (ImageSurface.LoadPng (System.Reflection.Assembly.GetExecutingAssembly ().GetManifestResourceStream ("Skybound.XApp.Resources." + resourceName + ".png")).SetPixelScaleForDpi (2))
			);
		}

		public sealed override XCursor CreateCursor (XCursorID cursorId)
		{
			// A plain cursor has no overlay, the default alignment and no focal point.
			return CreateCursor (cursorId, null, default (RectAlignment), null);
		}

		/// <summary>
		/// Created on first use; there is one invisible cursor per distinct focal point.
		/// </summary>
		Dictionary<Point32, XCursor> InvisibleWithFocalPointCache;

		public override XCursor GetCachedInvisibleCursor (Point32 focalPoint)
		{
			// On the first call the dictionary is created and the lookup is skipped, since it is
			// empty.
			if (InvisibleWithFocalPointCache == null)
			{
				InvisibleWithFocalPointCache = new Dictionary<Point32, XCursor> ();
			}
			else
			{
				XCursor result;
				if (InvisibleWithFocalPointCache.TryGetValue (focalPoint, out result))
					return result;
			}

			// The assignment stores the new cursor and also returns it, so later calls with the
			// same point reuse it.
			return InvisibleWithFocalPointCache[focalPoint] = CreateCursor (XCursorID.Invisible, null, default (RectAlignment), focalPoint);
		}
	}
}
