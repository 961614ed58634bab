/*
 * Hosts the browser on macOS: it creates the browse control, reports per-identity factory archive
 * details (path, expected size, checksum bytes) and shows confirm, prompt and authentication
 * dialogs through NSAlert. A native handle passed as an IntPtr is resolved to an NSView and its
 * window by GetNSView and GetNSWindow. All three dialog methods finish in RunModal, which shows
 * the alert as a sheet on the host window when one can be found and otherwise runs it app-modally.
 * While the sheet is up, RunModal replaces the window's sheet-positioning handler and restores it
 * afterwards.
 */
using System;
using System.IO;
using System.Linq;
using CoreGraphics;
using Foundation;
using AppKit;
using ObjCRuntime;
using Skybound.XBrowse;

namespace Skybound.XBrowse
{
	public class MacBrowsePlatform : XBrowsePlatform
	{
		#region Construction

		public MacBrowsePlatform()
		{
			// Factory archives live in an "XBrowse" folder under the user's local application data
			// folder.
			this.FactoryArchiveBasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "XBrowse");
		}

		public override IXBrowseControl CreateBrowseControl()
		{
			return new XBrowseNSView();
		}

		#endregion

		#region Factory

		public override string GetFactoryArchivePath(string identity)
		{
			// The "Safari_Local" identity gets no archive path, and every other identity defers to
			// the base class.
			if (identity == "Safari_Local") return null;

			return base.GetFactoryArchivePath(identity);
		}
		public override long GetFactoryFileSize(string identity)
		{
			switch (identity)
			{
				case "Mozilla_61.0_Mac64": return 44101632;
				case "Chrome_66.0_Mac64": return 62066688;
				// Unknown identities report a size of zero.
				default: return 0;
			}
		}
		/// <summary>
		/// Each known identity returns a 16-byte array, which matches the length of an MD5 digest;
		/// unknown identities get an empty array rather than null.
		/// </summary>
		public override byte[] GetFactoryMD5(string identity)
		{
			switch (identity)
			{
				case "Mozilla_61.0_Mac64": return new byte[] { 0xCE, 0x39, 0x80, 0x83, 0x6E, 0xB1, 0x2D, 0x73, 0x63, 0xA0, 0x50, 0x7, 0x83, 0xC8, 0xA3, 0xE6 };
				case "Chrome_66.0_Mac64": return new byte[] { 0x54, 0xFE, 0xA5, 0x6A, 0x30, 0xF0, 0x6A, 0x99, 0xEB, 0xB7, 0xF8, 0xE5, 0x8F, 0xD5, 0xA4, 0xDC };
				default: return new byte[] { };
			}
		}

        #endregion

        public static NSView GetNSView(IntPtr nativeWindow)
        {
            // A zero handle yields null, so GetNSWindow also returns null and RunModal falls back
            // to an app-modal alert.
            if (nativeWindow == IntPtr.Zero)
                return null;

            return Runtime.GetNSObject<NSView>(nativeWindow);
        }
        public static NSWindow GetNSWindow(IntPtr nativeWindow)
        {
            var view = GetNSView(nativeWindow);
            return view?.Window;
        }

        #region Display

        public override int ShowConfirmDialog(XBrowseConfirmArgs args)
        {
            // Buttons is indexed directly, so it must hold at least three entries; a null first
            // entry becomes "OK". Percent signs are doubled because NSAlert treats the informative
            // text as a format string.
            using (var alert = NSAlert.WithMessage(args.DialogTitle, args.Buttons[0] ?? "OK", args.Buttons[1], args.Buttons[2], args.Text?.Replace("%", "%%")))
            {
                if (args.CheckMessage != null)
                {
                    alert.ShowsSuppressionButton = true;
                    alert.SuppressionButton.Title = args.CheckMessage;
                    alert.SuppressionButton.State = (args.CheckState ? NSCellStateValue.On : NSCellStateValue.Off);
                }

                var result = RunModal(alert, args.ParentWindow);

                // The checkbox state is copied back whichever button closed the dialog.
                if (args.CheckMessage != null)
                    args.CheckState = (alert.SuppressionButton.State == NSCellStateValue.On);

                return result;
            }
        }

        public override bool ShowPromptDialog(XBrowsePromptArgs args)
        {
            return ShowPromptOrAuthenticationDialog(args);
        }
        public override bool ShowAuthenticationDialog(XBrowseAuthenticationArgs args)
        {
            return ShowPromptOrAuthenticationDialog(args);
        }

        private bool ShowPromptOrAuthenticationDialog(XBrowseAlertArgs args)
        {
            // ElementAtOrDefault tolerates fewer than three buttons, unlike the confirm dialog.
            using (var alert = NSAlert.WithMessage(args.DialogTitle, args.Buttons.ElementAtOrDefault(0) ?? "OK", args.Buttons.ElementAtOrDefault(1), args.Buttons.ElementAtOrDefault(2), args.Text?.Replace("%", "%%")))
            {
                // The variable top accumulates the accessory view's height, and rows are stacked
                // upward from y = 0 in AppKit's bottom-left coordinates. For example,
                // authentication with a checkbox puts the checkbox at 0, the password field at 28
                // and the name field at 56, giving a height of 80.
                float top = 0;


                NSButton chkButton = null;
                if (args.CheckMessage != null)
                {
                    chkButton = new NSButton(new CGRect(0, 0, 350, 17));
                    chkButton.SetButtonType(NSButtonType.Switch);
                    chkButton.Title = args.CheckMessage;
                    chkButton.State = (args.CheckState ? NSCellStateValue.On : NSCellStateValue.Off);
                    top += 28;
                }

                NSTextField nameLabel = null, passwordLabel = null;
                NSTextField nameField = null, passwordField = null;

                var authenticationArgs = args as XBrowseAuthenticationArgs;
                if (authenticationArgs != null)
                {
                    passwordLabel = new NSTextField(new CGRect(0, top + 3, 80, 17)) {
                        StringValue    = "Password:",
                        Bezeled        = false,
                        DrawsBackground = false,
                        Editable       = false,
                        Selectable     = false,
                        Alignment      = NSTextAlignment.Right
                    };
                    passwordLabel.Font = NSFont.SystemFontOfSize(NSFont.SystemFontSizeForControlSize(NSControlSize.Regular));

                    passwordField = new NSSecureTextField(new CGRect(88, top, 224, 24)) {
                        StringValue = authenticationArgs.Password
                    };

                    top += 28;

                    nameLabel = new NSTextField(new CGRect(0, top + 3, 80, 17)) {
                        StringValue    = "Name:",
                        Bezeled        = false,
                        DrawsBackground = false,
                        Editable       = false,
                        Selectable     = false,
                        Alignment      = NSTextAlignment.Right
                    };
                    nameLabel.Font = NSFont.SystemFontOfSize(NSFont.SystemFontSizeForControlSize(NSControlSize.Regular));

                    nameField = new NSTextField(new CGRect(88, top, 224, 24)) {
                        StringValue = authenticationArgs.UserName
                    };

                    top += 24;
                }
                else if (args is XBrowsePromptArgs promptArgs)
                {
                    // A prompt reuses passwordField for a plain, full-width text field, so the
                    // write-back below reads the prompt text from it.
                    passwordField = new NSTextField(new CGRect(0, top, 312, 24)) {
                        StringValue = promptArgs.PromptText
                    };

                    top += 28;
                }
                
                // If there is no checkbox and args is neither kind, top stays 0 and the view is
                // empty.
                var accessoryView = new NSView(new CGRect(0, 0, 350, top));

                if (nameLabel != null) accessoryView.AddSubview(nameLabel);
                if (nameField != null) accessoryView.AddSubview(nameField);
                if (passwordLabel != null) accessoryView.AddSubview(passwordLabel);
                if (passwordField != null) accessoryView.AddSubview(passwordField);
                if (chkButton != null) accessoryView.AddSubview(chkButton);

                alert.AccessoryView = accessoryView;

                var result = RunModal(alert, args.ParentWindow);

                // chkButton is non-null here because it was created under the same CheckMessage
                // condition.
                if (args.CheckMessage != null)
                    args.CheckState = (chkButton.State == NSCellStateValue.On);

                // The fields are written back only for a nonzero result; with the legacy default,
                // alternate and other return codes, the alternate button returns 0.
                if (result != 0)
                {
                    if (authenticationArgs != null)
                    {
                        authenticationArgs.UserName = nameField.StringValue;
                        authenticationArgs.Password = passwordField.StringValue;
                    }
                    else if (args is XBrowsePromptArgs)
                    {
                        (args as XBrowsePromptArgs).PromptText = passwordField.StringValue;
                    }
                }

                return result != 0;
            }
        }


        int RunModal(NSAlert alert, IntPtr parentWindow)
        {
            var view = GetNSView(parentWindow);
            // Without a resolvable view or window, the alert runs app-modally instead of as a
            // sheet.
            if (view == null || view.Window == null) return (int)alert.RunModal();

            var window = view.Window;
            // The handler is saved so the finally block can restore it even if RunSheetModal
            // throws.
            var originalHandler = window.WillPositionSheet;

            try
            {
                window.WillPositionSheet = (w, sheet, rect) =>
                {
                    // Passing null converts the view's bounds into the window's coordinate space.
                    var r = view.ConvertRectToView(view.Bounds, null);

                    // For views of this class, the rectangle is divided by the backing scale
                    // factor; at 2.0, an 800×600 rectangle becomes 400×300.
                    if (view.Class.Name == "Skybound_XBrowse_Mozilla_MacMozPlatform_NativeWindowSuperview")
                    {
                        r.Width /= w.BackingScaleFactor;
                        r.Height /= w.BackingScaleFactor;
                    }
                    // Bottom is Y plus Height, which is the view's top edge in unflipped
                    // coordinates. The sheet therefore drops from the top of the view rather than
                    // from the title bar.
                    r.Y = r.Bottom;
                    r.Height = 0;
                    return r;
                };

                // RunSheetModal blocks until the sheet is dismissed and then returns the button
                // code.
                return (int)alert.RunSheetModal(window);
            }
            finally
            {
                window.WillPositionSheet = originalHandler;
            }
        }

        #endregion
    }
}
