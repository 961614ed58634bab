/*
 * Adapts the cross-platform XApp window, input, clipboard, menu, cursor and error-report services
 * to macOS, using AppKit plus direct calls into CoreGraphics, CoreFoundation and the Objective-C
 * runtime. Register creates the single instance; the constructor hooks error reporting and the
 * event loop, and OnEventLoopStarted later wires application activation, termination, screens,
 * fonts, the quit Apple event, display changes, the desktop menu bar and a main-thread
 * synchronization context. Native mouse and modifier events enter through the
 * IXMouseEventProcessor methods, are filtered by ShouldSendMouseEvent, and pass through Safe*
 * wrappers that turn exceptions into XEventLoop unhandled-exception events. Menus are mirrored
 * into NSMenu objects by subscribing to XMenu item revisions, and error reports are shown in
 * blocking CFUserNotification dialogs whose choices persist in NSUserDefaults.
 */
using AppKit;
using CoreGraphics;
using Foundation;
using Skybound.ApplicationServices;
using Skybound.Cairo;
using Skybound.MacLibrary;
using Skybound.MacLibrary.CoreServices;
using Skybound.MacLibrary.Quartz;
using Skybound.Responsive;
using Skybound.Responsive.DocumentModel;
using Skybound.Selective;
using Skybound.TextRendering;
using Skybound.XApp.Cairo;
using Skybound.XApp.CoreText;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Skybound.XApp.Mac
{
	/// <summary>
	/// Also serves as the error agent's defaults store and as the receiver of native mouse events,
	/// so a single instance carries platform, preference and input state together.
	/// </summary>
	public sealed class MacPlatform : CairoPlatform, IErrorReportDefaultsProvider, IXMouseEventProcessor
	{
		/// <summary>
		/// Set to true only for the duration of the re-entrant Terminate call in
		/// OnApplicationShouldTerminate, so that nested should-terminate request answers Now
		/// instead of starting another close pass.
		/// </summary>
		private bool AllowTerminate;
		/// <summary>
		/// Created with this platform in OnEventLoopStarted and disposed by the EventLoopQuit
		/// handler installed in the constructor.
		/// </summary>
		private MacMouseEventMonitor MouseEventMonitor;
		/// <summary>
		/// True only while a ProcessMouse* method is inside SafeSendMouseEvent; read through
		/// IsProcessingMouseEvent.
		/// </summary>
		private bool _IsProcessingMouseEvent;
		/// <summary>
		/// Cancel action of the context menu currently on screen; ShowContextMenu runs it before
		/// showing a new menu, and clearClosureFields resets it only when it still refers to that
		/// same menu.
		/// </summary>
		private Action CancelPreviousContextMenu;

		string IErrorReportDefaultsProvider.GetDefaultString(string defaultName)
		{
			// NSUserDefaults yields null for a key that was never stored.
			return NSUserDefaults.StandardUserDefaults.StringForKey(defaultName);
		}

		bool IErrorReportDefaultsProvider.GetDefaultBoolean(string defaultName)
		{
			// A missing key reads as false, which is why SetDefault(bool) can remove the key
			// instead of writing false.
			return NSUserDefaults.StandardUserDefaults.BoolForKey(defaultName);
		}

		void IErrorReportDefaultsProvider.SetDefault(string defaultName, string value)
		{
			// Blank or whitespace values remove the key, so later string reads return null rather
			// than a stored blank.
			if (string.IsNullOrWhiteSpace(value))
				NSUserDefaults.StandardUserDefaults.RemoveObject(defaultName);
			else
				NSUserDefaults.StandardUserDefaults.SetString(value, defaultName);
		}

		void IErrorReportDefaultsProvider.SetDefault(string defaultName, bool value)
		{
			// Storing false and removing the key read back the same way through BoolForKey;
			// removing keeps the defaults free of false entries.
			if (!value)
				NSUserDefaults.StandardUserDefaults.RemoveObject(defaultName);
			else
				NSUserDefaults.StandardUserDefaults.SetBool(value, defaultName);
		}

		/// <summary>
		/// Typed binding of objc_msgSend for selectors taking two pointer-sized arguments; used to
		/// call the NSURL class method that builds the error dialog's icon URL.
		/// </summary>
		[DllImport("libobjc", EntryPoint = "objc_msgSend")]
		private static extern IntPtr IntPtr_objc_msgSend_IntPtr_IntPtr(IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2);

		/// <summary>
		/// Raw NSLog binding with one object argument; the string overload below always passes a
		/// fixed "%@" format, so text containing percent signs is not read as format directives.
		/// </summary>
		[DllImport("/System/Library/Frameworks/Foundation.framework/Foundation", EntryPoint = "NSLog")]
		private static extern void NSLog(IntPtr format, IntPtr arg1);

		/// <summary>
		/// Blocking CoreFoundation alert that needs no NSApplication, which lets CheckOSVersion
		/// show it before NSApplication.Init.
		/// </summary>
		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFUserNotificationDisplayAlert")]
		private static extern int CFUserNotificationDisplayAlert(double CFTimeInterval_timeout, int CFOptionFlags_flags, IntPtr CFURLRef_iconURL, IntPtr CFURLRef_soundURL, IntPtr CFURLRef_localizationURL, IntPtr CFStringRef_alertHeader, IntPtr CFStringRef_alertMessage, IntPtr CFStringRef_defaultButtonTitle, IntPtr CFStringRef_alternateButtonTitle, IntPtr CFStringRef_otherButtonTitle, out int CFOptionFlags_responseFlags);

		/// <summary>
		/// Called with 0 in OnEventLoopStarted so events posted by the MouseLocationD setter do not
		/// suppress local input afterwards.
		/// </summary>
		[DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices", EntryPoint = "CGSetLocalEventsSuppressionInterval")]
		private static extern int CGSetLocalEventsSuppressionInterval(double interval);

		/// <summary>
		/// Paired with NSEnableScreenUpdates in SetOverlayWindowLevel so a batch of window level
		/// changes appears as one update.
		/// </summary>
		[DllImport("/System/Library/Frameworks/AppKit.framework/AppKit", EntryPoint = "NSDisableScreenUpdates")]
		private static extern void NSDisableScreenUpdates();

		[DllImport("/System/Library/Frameworks/AppKit.framework/AppKit", EntryPoint = "NSEnableScreenUpdates")]
		private static extern void NSEnableScreenUpdates();

		/// <summary>
		/// Used with CGContextTranslateCTM in DrawCursor to flip a Quartz context around a drawing
		/// call and then restore it.
		/// </summary>
		[DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices", EntryPoint = "CGContextScaleCTM")]
		private static extern void CGContextScaleCTM(IntPtr graphicsContext, nfloat sx, nfloat sy);

		[DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices", EntryPoint = "CGContextTranslateCTM")]
		private static extern void CGContextTranslateCTM(IntPtr graphicsContext, nfloat tx, nfloat ty);

		#region Error Handling

		/// <summary>
		/// Exposed to the Objective-C runtime under this name so the Apple event manager can call
		/// its exported selector; Instance is the object registered in OnEventLoopStarted.
		/// </summary>
		[Register("QuitEventHandler")]
		private class QuitEventHandler : NSObject
		{
			public static readonly QuitEventHandler Instance = new QuitEventHandler();

			[Export("handleAppleEvent:withReplyEvent:")]
			private void handleAppleEvent(NSAppleEventDescriptor @event, NSAppleEventDescriptor replyEvent)
			{
				// While the active window is a modal dialog the quit request is ignored; otherwise
				// every top-level window is asked to close and the application terminates only if
				// all of them did.
				MacPlatform.SafeInvoke(async () =>
				{
					XDialog topWindow = XWindow.ActiveWindow as XDialog;
					if (topWindow == null || !topWindow.IsModal)
					{
						if (await XWindow.CloseAllTopLevel())
							NSApplication.SharedApplication.Terminate(NSApplication.SharedApplication);
					}
				});
			}
		}

		/// <summary>
		/// Making this instance the DefaultsProvider routes the ErrorReportDefaultsProvider helpers
		/// used below to NSUserDefaults through the explicit interface methods above.
		/// </summary>
		private void InitializeErrorReporting()
		{
			ErrorAgent.FillErrorReport += this.ErrorAgent_FillErrorReport;
			ErrorAgent.ShowFeedbackDialog += this.ErrorAgent_ShowErrorReport;
			ErrorAgent.ShowFeedbackDialogFailed += this.ErrorAgent_ShowErrorReportFailed;
			ErrorAgent.DefaultsProvider = this;
		}

		private void ErrorAgent_FillErrorReport(object sender, ErrorAgentEventArgs e)
		{
		}

		/// <summary>
		/// Runs one blocking CFUserNotification dialog with three text fields and two check boxes,
		/// seeded from stored defaults; it then trims the report's attachments from the answers,
		/// stores the answers as new defaults, and sends or saves the report. For critical errors
		/// it also blocks on a progress dialog until sending finishes, then shows a thank-you or a
		/// save prompt. The thread check near the end allows this to run on or off the main thread.
		/// </summary>
		private void ErrorAgent_ShowErrorReport(object sender, ErrorAgentFeedbackEventArgs e)
		{
			try
			{
				// Logging is wrapped on its own so a failure here cannot stop the dialog from
				// appearing.
				NSLog(e.Exception.ToString());
			}
			catch
			{
			}

			// Generate icon
			string iconPath = Path.Combine(AppInstance.DataFolder, e.Critical ? ".critical-error-icon.png" : ".recoverable-error-icon.png");
			if (!File.Exists(iconPath))
			{
				// Cross-thread checks are switched off only while the image is drawn and encoded,
				// because this handler can run on a thread other than the main one.
				NSApplication.CheckForIllegalCrossThreadCalls = false;
				NSImage icon = new NSImage(new CGSize(128, 128));
				icon.LockFocus();
				NSString text = new NSString(e.Critical ? "😱" : "😓");
				text.DrawInRect(new CGRect(0, 0, 128, 128), new NSStringAttributes() { Font = NSFont.SystemFontOfSize(112) });
				icon.UnlockFocus();

				// The focused NSImage is rasterized through its CGImage into PNG data, which is
				// then written atomically to the cache path.
				NSBitmapImageRep rep = new NSBitmapImageRep(icon.CGImage);
				NSData repData = rep.RepresentationUsingTypeProperties(NSBitmapImageFileType.Png);
				repData.Save(iconPath, true);
				NSApplication.CheckForIllegalCrossThreadCalls = true;
			}

			// Show dialog
			string dialogTitle = e.Critical ? AppInfo.ProductNameAndMajorVersion + " must quit due to a fatal error." : AppInfo.ProductNameAndMajorVersion + " just recovered from an error.";
			// The order of these titles fixes the field indices 0, 1 and 2 that GetResponseValue
			// reads back after the dialog closes.
			CFArrayRef textFieldTitles = CFArrayRef.CreateMutable();
			textFieldTitles.AppendValue(CFStringRef.Constant("Name:"));
			textFieldTitles.AppendValue(CFStringRef.Constant("Email Address:"));
			textFieldTitles.AppendValue(CFStringRef.Constant("What were you doing when the error happened?"));

			CFArrayRef textFieldValues = CFArrayRef.CreateMutable();
			// Only two initial values are supplied, so the comments field at index 2 starts empty;
			// null stored values become empty strings.
			textFieldValues.AppendValue(CFType.Autorelease(CFStringRef.Create(ErrorReportDefaultsProvider.GetUserName(ErrorAgent.DefaultsProvider) ?? "")));
			textFieldValues.AppendValue(CFType.Autorelease(CFStringRef.Create(ErrorReportDefaultsProvider.GetUserEmail(ErrorAgent.DefaultsProvider) ?? "")));

			// Index 0 is the screenshot box and index 1 the style-sheet box; CheckBoxCheckedFlag
			// must use the same indices when setting and reading.
			CFArrayRef checkBoxTitles = CFArrayRef.CreateMutable();
			checkBoxTitles.AppendValue(CFStringRef.Constant("Include an application screenshot"));
			checkBoxTitles.AppendValue(CFStringRef.Constant("Include a copy of each open style sheet"));

			CFStringRef innerButtonTitle = CFStringRef.Constant(e.Critical ? "Quit" : "Continue");

			// Builds a file NSURL for the cached icon; the final zero argument is the isDirectory
			// flag.
			IntPtr iconURL = IntPtr_objc_msgSend_IntPtr_IntPtr(new ObjCRuntime.Class("NSURL").Handle, new ObjCRuntime.Selector("fileURLWithPath:isDirectory:").Handle, CFStringRef.Constant(iconPath), IntPtr.Zero);

			CFDictionaryRef userNotificationData = CFDictionaryRef.CreateMutable();
			userNotificationData.SetValue(CFUserNotificationRef.kCFUserNotificationAlertHeaderKey, CFStringRef.Constant(dialogTitle));
			userNotificationData.SetValue(CFUserNotificationRef.kCFUserNotificationAlertMessageKey, CFStringRef.Constant("We know this is frustrating and apologize for the inconvenience.  Information you provide here can help us fix the problem."));
			userNotificationData.SetValue(CFUserNotificationRef.kCFUserNotificationTextFieldTitlesKey, textFieldTitles);
			userNotificationData.SetValue(CFUserNotificationRef.kCFUserNotificationTextFieldValuesKey, textFieldValues);
			userNotificationData.SetValue(CFUserNotificationRef.kCFUserNotificationCheckBoxTitlesKey, checkBoxTitles);
			userNotificationData.SetValue(CFUserNotificationRef.kCFUserNotificationIconURLKey, iconURL);
			userNotificationData.SetValue(CFUserNotificationRef.kCFUserNotificationDefaultButtonTitleKey, innerButtonTitle);

			// Each box starts checked unless the user excluded it last time. Example: excluded
			// screenshots stored as true and excluded documents as false gives only
			// CheckBoxCheckedFlag(1), so only the style-sheet box starts checked.
			uint flags = 0 |
				(ErrorReportDefaultsProvider.GetExcludeScreenshots(ErrorAgent.DefaultsProvider) ? 0 : CFUserNotificationRef.CheckBoxCheckedFlag(0)) |
				(ErrorReportDefaultsProvider.GetExcludeDocuments(ErrorAgent.DefaultsProvider) ? 0 : CFUserNotificationRef.CheckBoxCheckedFlag(1));

			CFUserNotificationRef notification;
			int errorCode;

			// CFTimeInterval is in seconds, so the dialog stays up for a long time; the dictionary
			// and arrays are released once the notification has been created.
			notification = CFUserNotificationRef.Create(new CFTimeInterval(10000), flags, out errorCode, userNotificationData);
			userNotificationData.Dispose();
			textFieldTitles.Dispose();
			textFieldValues.Dispose();
			checkBoxTitles.Dispose();

			int responseFlags;
			// Blocks this thread until the user dismisses the dialog or the wait runs out.
			notification.ReceiveResponse(new CFTimeInterval(4000), out responseFlags);
			string userName = notification.GetResponseValue(CFUserNotificationRef.kCFUserNotificationTextFieldValuesKey, 0);
			string userEmail = notification.GetResponseValue(CFUserNotificationRef.kCFUserNotificationTextFieldValuesKey, 1);
			string userComments = notification.GetResponseValue(CFUserNotificationRef.kCFUserNotificationTextFieldValuesKey, 2);
			// Check box state comes back as bits in responseFlags, tested with the same per-index
			// flag used to preset them.
			bool includeScreenshots = (responseFlags & (int)CFUserNotificationRef.CheckBoxCheckedFlag(0)) != 0;
			bool includeDocuments = (responseFlags & (int)CFUserNotificationRef.CheckBoxCheckedFlag(1)) != 0;

			// Only non-empty answers are added, so a blank field leaves no named value in the
			// report.
			if (!string.IsNullOrEmpty(userName))
				e.Report.AddNamedValue("UserName", userName);
			if (!string.IsNullOrEmpty(userEmail))
				e.Report.AddNamedValue("UserEmail", userEmail);
			if (!string.IsNullOrEmpty(userComments))
				e.Report.AddNamedValue("UserComments", userComments);
			// Clearing a box strips attachments by extension: every .png file for screenshots and
			// every .css file for style sheets.
			if (!includeScreenshots)
				e.Report.AttachedFiles.RemoveAll(file => file.FileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase));
			if (!includeDocuments)
				e.Report.AttachedFiles.RemoveAll(file => file.FileName.EndsWith(".css", StringComparison.OrdinalIgnoreCase));

			// Empty answers are stored as null, which SetDefault(string) turns into removing the
			// key.
			ErrorReportDefaultsProvider.SetUserName(ErrorAgent.DefaultsProvider, userName == "" ? null : userName);
			ErrorReportDefaultsProvider.SetUserEmail(ErrorAgent.DefaultsProvider, userEmail == "" ? null : userEmail);
			ErrorReportDefaultsProvider.SetExcludeScreenshots(ErrorAgent.DefaultsProvider, !includeScreenshots);
			ErrorReportDefaultsProvider.SetExcludeDocuments(ErrorAgent.DefaultsProvider, !includeDocuments);

			// Holding Option while the dialog closes saves the report straight to disk without
			// asking and skips sending entirely.
			if (((int)CGEventSource.GetFlagsState(CGEventSourceStateID.CombinedSessionState) & (int)CGEventFlags.CGEventFlagAlternate) != 0)
			{
				// Option key is pressed
				SaveErrorReport(e.Report, false);
				return;
			}

			// With every field blank and both boxes cleared, the report is neither sent nor saved.
			if (NullSafe.IsNullOrEmpty(userName) && NullSafe.IsNullOrEmpty(userEmail) && NullSafe.IsNullOrEmpty(userComments) && !includeScreenshots && !includeDocuments)
			{
				// Nobody wants to send a report
				return;
			}

			// For critical errors a progress notification with a Cancel button replaces the form;
			// the wait on it below is ended when the send continuation cancels it.
			if (e.Critical)
			{
				userNotificationData = CFDictionaryRef.CreateMutable();
				userNotificationData.SetValue(CFUserNotificationRef.kCFUserNotificationAlertHeaderKey, CFStringRef.Constant("Sending Error Report"));
				userNotificationData.SetValue(CFUserNotificationRef.kCFUserNotificationAlertMessageKey, CFStringRef.Constant("Please wait while your error report is sent."));
				userNotificationData.SetValue(CFUserNotificationRef.kCFUserNotificationProgressIndicatorValueKey, CFBooleanRef.True);
				userNotificationData.SetValue(CFUserNotificationRef.kCFUserNotificationDefaultButtonTitleKey, CFStringRef.Constant("Cancel"));
				notification = CFUserNotificationRef.Create(new CFTimeInterval(5000), 1, out errorCode, userNotificationData);
				userNotificationData.Dispose();
			}

			// On the main thread the continuation runs on the current synchronization context,
			// keeping SaveErrorReport's save panel on the main thread; elsewhere it runs on the
			// thread pool.
			TaskScheduler taskScheduler = NSThread.IsMain ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Default;
			if (taskScheduler == null)
				taskScheduler = TaskScheduler.Default;
			// Shared with the continuation: 0 means still pending, 1 means sent, 2 means failed.
			int postResponseAction = 0;
			Task.Run(() =>
			{
				return e.SendFeedbackAsync().ContinueWith((task) =>
				{
					// Counts as sent only when the send task finished without a fault and returned
					// true; anything else is recorded as 2.
					postResponseAction = task.IsCompleted && !task.IsFaulted && task.Result ? 1 : 2;
					NSLog("postResponseAction=" + postResponseAction);

					// Cancelling the progress notification releases the blocking ReceiveResponse
					// in the critical branch below.
					if (e.Critical)
						notification.Cancel();

					// Non-critical failures prompt to save from the continuation, since this
					// method has already returned by then.
					if (postResponseAction == 2 && !e.Critical)
						SaveErrorReport(e.Report, true);
				}, taskScheduler);
			});

			// The critical path waits on the progress dialog; afterwards a value of 1 shows a
			// thank-you dialog, while 0 (still pending, or the user pressed Cancel) or 2 leads to
			// the save prompt.
			if (e.Critical)
			{
				notification.ReceiveResponse(new CFTimeInterval(10000), out responseFlags);
				if (postResponseAction == 1)
				{
					userNotificationData = CFDictionaryRef.CreateMutable();
					userNotificationData.SetValue(CFUserNotificationRef.kCFUserNotificationAlertHeaderKey, CFStringRef.Constant("Thank you for your feedback."));
					userNotificationData.SetValue(CFUserNotificationRef.kCFUserNotificationAlertMessageKey, CFStringRef.Constant("If you provided an email address, we may reach out to you for further information."));
					userNotificationData.SetValue(CFUserNotificationRef.kCFUserNotificationDefaultButtonTitleKey, CFStringRef.Constant("Close"));
					notification = CFUserNotificationRef.Create(new CFTimeInterval(5000), 1, out errorCode, userNotificationData);
					userNotificationData.Dispose();
					notification.ReceiveResponse(new CFTimeInterval(5000), out responseFlags);
				}
				else
				{
					SaveErrorReport(e.Report, true);
				}
			}
		}

		/// <summary>
		/// Returns false when the user did not pick the save button or writing the archive threw;
		/// with showPrompt false it skips the dialog and goes straight to saving.
		/// </summary>
		private bool SaveErrorReport(ErrorReport errorReport, bool showPrompt)
		{
			int errorCode, responseFlags;

			if (!showPrompt)
			{
				// These preset values are meant to pass the alternate-response test below, so an
				// unprompted call always reaches the saving branch.
				errorCode = 0;
				responseFlags = 1;
			}
			else
			{
				CFDictionaryRef userNotificationData = CFDictionaryRef.CreateMutable();
				userNotificationData.SetValue(CFUserNotificationRef.kCFUserNotificationAlertHeaderKey, CFStringRef.Constant("Your error report could not be sent automatically."));
				userNotificationData.SetValue(CFUserNotificationRef.kCFUserNotificationAlertMessageKey, CFStringRef.Constant(AppInfo.ProductName + " could not connect to the error reporting server.  Please save your error report now and include it with your request."));
				userNotificationData.SetValue(CFUserNotificationRef.kCFUserNotificationDefaultButtonTitleKey, CFStringRef.Constant("Cancel"));
				// The button label matches what happens next: on the main thread a save panel is
				// shown, elsewhere the archive goes straight to the Desktop.
				userNotificationData.SetValue(CFUserNotificationRef.kCFUserNotificationAlternateButtonTitleKey, CFStringRef.Constant(NSThread.IsMain ? "Save To Disk..." : "Save To Desktop"));

				CFUserNotificationRef notification = CFUserNotificationRef.Create(new CFTimeInterval(5000), 0, out errorCode, userNotificationData);
				userNotificationData.Dispose();
				notification.ReceiveResponse(new CFTimeInterval(5000), out responseFlags);
			}

			if (errorCode == 0 && responseFlags == (int)CFUserNotificationRef.kCFUserNotificationAlternateResponse)
			{
				string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
				// Default name is the assembly title, "Error-", a local yyyyMMdd-HHmmss timestamp
				// and ".tgz", placed on the Desktop.
				string fileName = AppInfo.AssemblyTitle + "Error-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".tgz";
				string filePath = Path.Combine(folderPath, fileName);
				try
				{
					try
					{
						// Off the main thread no panel is shown; if showing the panel throws, the
						// inner catch keeps the Desktop path as the target.
						if (NSThread.IsMain)
						{
							NSSavePanel saveFileDialog = NSSavePanel.SavePanel;
							saveFileDialog.CanCreateDirectories = true;
							saveFileDialog.SetTitleWithRepresentedFilename(fileName);
							saveFileDialog.AllowedFileTypes = new string[] { "tgz" };
							saveFileDialog.Title = "Save Error Report";
							// Cancelling the panel sets filePath to null, so nothing is written.
							filePath = saveFileDialog.RunModal(folderPath, fileName) == (int)NSPanelButtonType.Ok ? saveFileDialog.Filename : null;
						}
					}
					catch
					{
					}

					if (filePath != null)
					{
						using (FileStream stream = File.Create(filePath))
						{
							// The report is archived as a gzip-compressed tar whose text entry is
							// named Report.txt.
							errorReport.SaveTarGZip(stream, "Report.txt");
						}
					}
				}
				catch (Exception exc2)
				{
					string details2 = exc2.ToString();
					// Long exception text is cut to 768 characters plus "..." to keep the alert a
					// readable size.
					if (details2.Length > 768)
						details2 = details2.Substring(0, 768) + "...";

					NSLog(exc2.ToString());
					CoreFoundationAlert("Unfortunately an error occurred while saving your report.\r\n\r\n" + details2, "Save Error Report");
					return false;
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Used when the feedback dialog itself could not be shown; the alert names the recovery
		/// folder, or "&lt;not saved&gt;" when no path was recorded.
		/// </summary>
		private void ErrorAgent_ShowErrorReportFailed(object sender, ErrorAgentEventArgs e)
		{
			string details = e.Exception.ToString();
			if (details.Length > 768)
				details = details.Substring(0, 768) + "...";
			CoreFoundationAlert("A critical error has occurred and " + AppInfo.ProductNameAndMajorVersion + " is unable to continue.  We appologize for the inconvenience.\n\nAn error report and all style sheets have been saved to the Recovery Folder.  If you had unsaved files, you may be able to recover your data from the CSS files in:\r\n" + (e.PathToRecoveryFiles ?? "<not saved>") + "\r\n\r\nDetails:\r\n" + details, AppInfo.ProductName + " Critical Error");
		}

		private static void NSLog(string text)
		{
			// A null text is logged as an empty string.
			NSLog(CFStringRef.Constant("%@"), CFType.Autorelease(CFStringRef.Create(text ?? "")));
		}
		#endregion

		/// <summary>
		/// Private, so the only instance is the one Register creates; it subscribes to
		/// XEventLoop.Current, which Register sets up first.
		/// </summary>
		private MacPlatform()
			: base()
		{
			this.InitializeErrorReporting();
			XEventLoop.Current.EventLoopStarted += this.OnEventLoopStarted;
			XEventLoop.Current.EventLoopQuit += delegate (object sender, EventArgs e)
				{
					if (MouseEventMonitor != null)
						MouseEventMonitor.Dispose();
				};
		}

		/// <summary>
		/// Has an effect only while no platform is registered, so repeated calls do nothing. The OS
		/// check runs before NSApplication.Init, and MacEventLoop is registered before the
		/// constructor reads XEventLoop.Current.
		/// </summary>
		public static void Register()
		{
			if (XPlatform.Current == null)
			{
				CheckOSVersion();
				NSApplication.Init();
				MacEventLoop.Register();
				XPlatform.Current = new MacPlatform();
				TextRuntime.Default = new CoreTextRuntime();
				MacShellStorageService.Register();
			}
		}

		private static void CheckOSVersion()
		{
			// Exits with code 1 unless the runtime reports a Unix platform and the system version
			// is at least 10.9.
			if (Environment.OSVersion.Platform != PlatformID.Unix || Gestalt.SystemVersion < new Version("10.9.0.0"))
			{
				string message = AppInfo.ProductNameAndMajorVersion + " is not compatible with this operating system (" + Gestalt.SystemVersion + "). Mac OS X 10.9 (Mavericks) or later is required.";
				NSLog(message);
				CoreFoundationAlert(message, "Unsupported Operating System");
				Environment.Exit(1);
			}
		}

		private static void CoreFoundationAlert(string message, string title)
		{
			int responseFlags;
			// Shows a blocking alert with a single OK button; null title or message become empty
			// strings.
			CFUserNotificationDisplayAlert(0, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, NSString.CreateNative(title ?? ""), NSString.CreateNative(message ?? ""), NSString.CreateNative("OK"), IntPtr.Zero, IntPtr.Zero, out responseFlags);
		}

		public override void Message(string message, string title)
		{
			CoreFoundationAlert(message, title);
		}

		/// <summary>
		/// The first request is always cancelled and closing is scheduled on the event loop. If
		/// every top-level window closes, Terminate is called again with AllowTerminate set, this
		/// method answers Now to that nested call, and the flag is cleared afterwards.
		/// </summary>
		private NSApplicationTerminateReply OnApplicationShouldTerminate(NSApplication application)
		{
			if (this.AllowTerminate)
				return NSApplicationTerminateReply.Now;

			XEventLoop.Current.ScheduleCallback(async delegate
			{
				if (await XWindow.CloseAllTopLevel())
				{
					this.AllowTerminate = true;
					application.Terminate(application);
					this.AllowTerminate = false;
				}
			});
			return NSApplicationTerminateReply.Cancel;
		}

		private async void SharedApplication_DidBecomeActive(object sender, EventArgs e)
		{
			// Checked first because another application may have changed the pasteboard while this
			// one was inactive.
			this.CheckForClipboardChanges();

			// On reactivation with no dialogs, a new empty window is opened. If every dialog is
			// minimized, the last one is restored.
			XDialog[] dialogs = XWindow.TopLevelWindows.OfType<XDialog>().ToArray();
			// With no dialogs and no workspace, All on the empty array is true and LastOrDefault
			// returns null, so nothing happens.
			if (dialogs.Length == 0 && DocWorkspace.Instance != null)
				await DocWorkspace.Instance.NewEmptyWindow();
			else if (dialogs.All(w => w.WindowState == XWindowState.Minimized))
				dialogs.LastOrDefault()?.Restore();
		}

		private void SharedApplication_WillBecomeActive(object sender, EventArgs e)
		{
			// Each displayed window goes back to the level MacWindow computes for it when the
			// application becomes active.
			MacPlatform.SetOverlayWindowLevel(o => MacWindow.GetWindowLevel(o.XWindow));
		}

		private void SharedApplication_WillResignActive(object sender, EventArgs e)
		{
			// While inactive every displayed window drops to the normal level.
			MacPlatform.SetOverlayWindowLevel(o => NSWindowLevel.Normal);
		}

		/// <summary>
		/// Screen updates are suspended for the whole loop, and the finally block resumes them even
		/// if a window throws. A child window left at the normal level is ordered directly above
		/// its parent so it stays visible over it.
		/// </summary>
		private static void SetOverlayWindowLevel(Func<MacWindow, NSWindowLevel> windowLevelForOverlay)
		{
			NSDisableScreenUpdates();
			try
			{
				foreach (XWindow xWindow in XWindow.EnumDisplayedWindows())
				{
					MacWindow macWindow = xWindow.NativeWindow as MacWindow;
					macWindow.Level = windowLevelForOverlay(macWindow);
					if (xWindow.ParentWindow != null && macWindow.Level == NSWindowLevel.Normal)
						macWindow.OrderWindow(NSWindowOrderingMode.Above, (xWindow.ParentWindow.NativeWindow as MacWindow).WindowNumber);
				}
			}
			finally
			{
				NSEnableScreenUpdates();
			}
		}

		#region Event Support
		/// <summary>
		/// On an exception the error is raised as unhandled and the key is reported as handled, so
		/// the native side ignores that keystroke.
		/// </summary>
		public static bool SafeSendKeyDownEvent(Key key, KeyModifiers keyModifiers, char keyChar, bool resetRepeatCount)
		{
			try
			{
				return XWindow.SendKeyDownEvent(key, keyModifiers, keyChar, resetRepeatCount);
			}
			catch (Exception ex)
			{
				XEventLoop.Current.RaiseUnhandledException(new XExceptionEventArgs(ex, false));
				return true;  // ignore keystroke
			}
		}

		public static bool SafeSendKeyUpEvent(Key key, KeyModifiers keyModifiers)
		{
			try
			{
				return XWindow.SendKeyUpEvent(key, keyModifiers);
			}
			catch (Exception ex)
			{
				XEventLoop.Current.RaiseUnhandledException(new XExceptionEventArgs(ex, false));
				return true;  // ignore keystroke
			}
		}

		/// <summary>
		/// Mouse dispatch has no return value, so exceptions are only reported.
		/// </summary>
		public static void SafeSendMouseEvent(XEvent mouseEvent, Point32 screenPoint, XMouseButtons button, Point32 scrollDistance)
		{
			try
			{
				XWindow.SendMouseEvent(mouseEvent, screenPoint, button, scrollDistance);
			}
			catch (Exception ex)
			{
				XEventLoop.Current.RaiseUnhandledException(new XExceptionEventArgs(ex, false));
			}
		}

		/// <summary>
		/// Wraps a handler so exceptions raised in native callbacks become XEventLoop
		/// unhandled-exception events instead of escaping into AppKit.
		/// </summary>
		public static EventHandler SafeEventHandler(EventHandler eventHandler)
		{
			return delegate (object s, EventArgs e)
				{
					try
					{
						eventHandler(s, e);
					}
					catch (Exception ex)
					{
						XEventLoop.Current.RaiseUnhandledException(new XExceptionEventArgs(ex, false));
					}
				};
		}

		public static Action<T> SafeAction<T>(Action<T> action)
		{
			return (arg) =>
				{
					try
					{
						action(arg);
					}
					catch (Exception ex)
					{
						XEventLoop.Current.RaiseUnhandledException(new XExceptionEventArgs(ex, false));
					}
				};
		}

		/// <summary>
		/// Returns default(TResult) when the function throws, after reporting the exception.
		/// </summary>
		public static TResult SafeInvokeFor<TResult>(Func<TResult> function)
		{
			try
			{
				return function();
			}
			catch (Exception ex)
			{
				XEventLoop.Current.RaiseUnhandledException(new XExceptionEventArgs(ex, false));
				return default(TResult);
			}
		}

		public static void SafeInvoke(Action function)
		{
			try
			{
				function();
			}
			catch (Exception ex)
			{
				XEventLoop.Current.RaiseUnhandledException(new XExceptionEventArgs(ex, false));
			}
		}

		/// <summary>
		/// A capture window receives every event. Otherwise the window under the point is found
		/// after FlipY converts it to bottom-left screen coordinates; no window, or a window that
		/// is not a MacWindow, means the event is not forwarded.
		/// </summary>
		private bool ShouldSendMouseEvent(Point32 screenPoint, bool isLeftUp, bool isLeftDown, bool isRightUp, bool isRightDown)
		{
			if (XWindow.MouseCaptureWindow != null)
				return true;

			nint windowUnderMouseNumber = NSWindow.WindowNumberAtPoint(MacExtensions.FlipY(screenPoint.ToCGPoint()), 0);
			if (windowUnderMouseNumber != 0)
			{
				MacWindow windowUnderMouse = NSApplication.SharedApplication.WindowWithWindowNumber(windowUnderMouseNumber) as MacWindow;
				if (windowUnderMouse != null)
				{
					if (windowUnderMouse.XWindow.IsMoving && isLeftUp)
						windowUnderMouse.Interface.NotifyIsMovingChanged(false);  // For some reason, the handler that was supposed to set IsMoving to false was missed.

					// Never send mouse events to windows during a resize
					if (windowUnderMouse.InLiveResize || windowUnderMouse.XWindow.IsMoving)
						return false;

					// Mouse events up to the VisualView unless the mouse is inside its view hierarchy
					NSView visualView = windowUnderMouse.ContentView.Superview;
					CGPoint contentLocation = this.PointToWindow(windowUnderMouse, screenPoint).ToCGPoint();
					contentLocation.Y = (windowUnderMouse.ContentView.Frame.Height - contentLocation.Y);
					return visualView.HitTest(contentLocation) != visualView;
				}
			}

			return false;
		}

		/// <summary>
		/// Each ProcessMouse* method sets the processing flag around dispatch and returns whether
		/// the XApp layer captured the event; filtered-out events return false.
		/// </summary>
		public bool ProcessMouseMove(Point32 screenPoint, XMouseButtons held)
		{
			if (this.ShouldSendMouseEvent(screenPoint, false, false, false, false))
			{
				this._IsProcessingMouseEvent = true;
				SafeSendMouseEvent(XVisual.MouseMoveEvent, screenPoint, XMouseButtons.None, Point32.Empty);
				this._IsProcessingMouseEvent = false;
				return XWindow.LastMouseEventCaptured;
			}
			return false;
		}

		internal bool IsProcessingMouseEvent
		{
			get { return _IsProcessingMouseEvent; }
		}

		public bool ProcessMouseDown(Point32 screenPoint, XMouseButtons pressed)
		{
			if (this.ShouldSendMouseEvent(screenPoint, false, pressed == XMouseButtons.Left, false, pressed == XMouseButtons.Right))
			{
				this._IsProcessingMouseEvent = true;
				SafeSendMouseEvent(XVisual.MouseDownEvent, screenPoint, pressed, Point32.Empty);
				this._IsProcessingMouseEvent = false;
				return XWindow.LastMouseEventCaptured;
			}
			return false;
		}

		public bool ProcessMouseUp(Point32 screenPoint, XMouseButtons released)
		{
			if (this.ShouldSendMouseEvent(screenPoint, released == XMouseButtons.Left, false, released == XMouseButtons.Right, false))
			{
				this._IsProcessingMouseEvent = true;
				SafeSendMouseEvent(XVisual.MouseUpEvent, screenPoint, released, Point32.Empty);
				this._IsProcessingMouseEvent = false;
				return XWindow.LastMouseEventCaptured;
			}
			return false;
		}

		public bool ProcessMouseWheel(Point32 screenPoint, Point32 scrollDistance)
		{
			if (this.ShouldSendMouseEvent(screenPoint, false, false, false, false))
			{
				this._IsProcessingMouseEvent = true;
				SafeSendMouseEvent(XVisual.MouseScrollEvent, screenPoint, XMouseButtons.None, scrollDistance);
				this._IsProcessingMouseEvent = false;
				return XWindow.LastMouseEventCaptured;
			}
			return false;
		}

		/// <summary>
		/// Compares the new native modifiers with the set XWindow last saw. Example: old
		/// Shift|Control and new Shift|Alt give pressed Alt and released Control. Key-ups are sent
		/// before key-downs, and false is returned in every case.
		/// </summary>
		public bool ProcessFlagsChanged(KeyModifiers keyModifiers)
		{
			KeyModifiers pressed = keyModifiers & ~XWindow.KeyModifiers;
			KeyModifiers released = XWindow.KeyModifiers & ~keyModifiers;

			// Send KeyUp events
			if (released != KeyModifiers.None)
			{
				if ((released & KeyModifiers.Alt) == KeyModifiers.Alt)
					SafeSendKeyUpEvent(Key.Alt, XWindow.KeyModifiers & ~KeyModifiers.Alt);

				if ((released & KeyModifiers.Control) == KeyModifiers.Control)
					SafeSendKeyUpEvent(Key.Control, XWindow.KeyModifiers & ~KeyModifiers.Control);

				if ((released & KeyModifiers.Super) == KeyModifiers.Super)
					SafeSendKeyUpEvent(Key.Super, XWindow.KeyModifiers & ~KeyModifiers.Super);

				if ((released & KeyModifiers.Shift) == KeyModifiers.Shift)
					SafeSendKeyUpEvent(Key.Shift, XWindow.KeyModifiers & ~KeyModifiers.Shift);
			}

			// Send KeyDown events
			if (pressed != KeyModifiers.None)
			{
				if ((pressed & KeyModifiers.Alt) == KeyModifiers.Alt)
					SafeSendKeyDownEvent(Key.Alt, XWindow.KeyModifiers | KeyModifiers.Alt, '\0', true);

				if ((pressed & KeyModifiers.Control) == KeyModifiers.Control)
					SafeSendKeyDownEvent(Key.Control, XWindow.KeyModifiers | KeyModifiers.Control, '\0', true);

				if ((pressed & KeyModifiers.Super) == KeyModifiers.Super)
					SafeSendKeyDownEvent(Key.Super, XWindow.KeyModifiers | KeyModifiers.Super, '\0', true);

				if ((pressed & KeyModifiers.Shift) == KeyModifiers.Shift)
					SafeSendKeyDownEvent(Key.Shift, XWindow.KeyModifiers | KeyModifiers.Shift, '\0', true);
			}

			return false;
		}
		#endregion

		#region Screen Support
		/// <summary>
		/// Each frame is flipped against the first screen's frame so Y grows downward from the top
		/// of the primary display; every screen is reported at 96 DPI horizontally and vertically.
		/// </summary>
		static XScreen[] GetScreenConfiguration()
		{
			// Mac OS X guarantees that the first screen is the primary one, and that its origin is at (0,0).
			// BUT, rectangle coordinates are still inverted.
			CGRect mainScreenFrame = NSScreen.Screens[0].Frame;

			// Enumerate displays
			List<XScreen> list = new List<XScreen>();
			foreach (NSScreen screen in NSScreen.Screens)
			{
				Rect32 frame = screen.Frame.FlipY(mainScreenFrame).ToRect32();
				Rect32 workingArea = screen.VisibleFrame.FlipY(mainScreenFrame).ToRect32();
				list.Add(new XScreen(
					frame,
					workingArea,
					list.Count == 0,  // IsPrimary,
					96,
					96
					));
			}
			return list.ToArray();
		}
		#endregion

		#region Xamarin.Mac Accessors
		/// <summary>
		/// Color content uses Rgb24, alpha-only content uses A8, and every other content type uses
		/// Argb32.
		/// </summary>
		public override Surface CreateSurface(int width, int height, SurfaceContent contentType)
		{
			if (contentType == SurfaceContent.Color)
				return new QuartzSurface(PixelFormat.Rgb24, width, height);
			else if (contentType == SurfaceContent.Alpha)
				return new QuartzSurface(PixelFormat.A8, width, height);
			else
				return new QuartzSurface(PixelFormat.Argb32, width, height);
		}

		/// <summary>
		/// Several IDs with no direct native cursor fall back to the arrow. An invisible cursor
		/// uses the focal point or, without one, (16, 16) in its 32×32 image; an overlay is
		/// composited afterwards with the focal point or the base cursor's hot spot.
		/// </summary>
		public override XCursor CreateCursor(XCursorID cursorId, ImageSurface overlay, RectAlignment overlayAlign, Point32? focalPoint)
		{
			NSCursor nsCursor = null;
			switch (cursorId)
			{
				case XCursorID.Custom:
				case XCursorID.WaitPointer:
				case XCursorID.Wait:
				case XCursorID.DragCopyPointer:
				case XCursorID.NoDrop:
					nsCursor = NSCursor.ArrowCursor;
					break;
				case XCursorID.Pointer:
					nsCursor = NSCursor.ArrowCursor;
					break;
				case XCursorID.HelpPointer:
					nsCursor = NSCursor.ArrowCursor;
					break;
				case XCursorID.IBeam:
					nsCursor = NSCursor.IBeamCursor;
					break;
				case XCursorID.Cross:
					nsCursor = NSCursor.CrosshairCursor;
					break;
				case XCursorID.SizeLeft:
					nsCursor = NSCursor.ResizeLeftCursor;
					break;
				case XCursorID.SizeTop:
					nsCursor = NSCursor.ResizeUpCursor;
					break;
				case XCursorID.SizeRight:
					nsCursor = NSCursor.ResizeRightCursor;
					break;
				case XCursorID.SizeBottom:
					nsCursor = NSCursor.ResizeDownCursor;
					break;
				case XCursorID.SizeTopRight:
				case XCursorID.SizeBottomLeft:
					nsCursor = NSCursor.ArrowCursor;
					break;
				case XCursorID.SizeTopLeft:
				case XCursorID.SizeBottomRight:
					nsCursor = NSCursor.ArrowCursor;
					break;
				case XCursorID.SizeAll:
					nsCursor = NSCursor.ArrowCursor;
					break;
				case XCursorID.SplitUpDown:
					nsCursor = NSCursor.ResizeUpDownCursor;
					break;
				case XCursorID.SplitLeftRight:
					nsCursor = NSCursor.ResizeLeftRightCursor;
					break;
				case XCursorID.DragMovePointer:
					nsCursor = NSCursor.ClosedHandCursor;
					break;
				case XCursorID.Hand:
					nsCursor = NSCursor.PointingHandCursor;
					break;
				case XCursorID.Invisible:
					nsCursor = MacPlatform.CreateInvisibleCursor((focalPoint ?? new Point32(16, 16)));
					break;
			}

			if (overlay != null)
				nsCursor = MacPlatform.CreateOverlayCursor(nsCursor, cursorId, overlay, overlayAlign, (focalPoint ?? nsCursor.HotSpot.ToPoint32()));

			return new MacCursor(cursorId, nsCursor);
		}

		/// <summary>
		/// Builds a 32×32 image whose only drawn content is one white pixel at alpha 1/254, with
		/// the hot spot at the focal point.
		/// </summary>
		private static NSCursor CreateInvisibleCursor(Point32 focalPoint)
		{
			NSImage cursorImage = new NSImage(new CGSize(32, 32));
			cursorImage.LockFocus();
			NSColor.FromDeviceWhite(1, 1f / 254).SetFill();
			NSBezierPath.FillRect(new CGRect(0, 0, 1, 1));
			cursorImage.UnlockFocus();
			return new NSCursor(cursorImage, focalPoint.ToCGPoint());
		}

		/// <summary>
		/// The original cursor image is drawn at the top-left of a 32×32 canvas, then a Cairo
		/// context over the same graphics port draws the overlay. Any failure returns the original
		/// cursor unchanged.
		/// </summary>
		private static NSCursor CreateOverlayCursor(NSCursor original, XCursorID cursorId, ImageSurface overlay, RectAlignment overlayAlign, Point32 focalPoint)
		{
			try
			{
				NSImage cursorImage = new NSImage(new CGSize(32, 32));
				cursorImage.LockFocus();
				original.Image.Draw(
					new CGPoint(0, 32 - original.Image.Size.Height),
					CGRect.Empty,
					NSCompositingOperation.Copy,
					1);
				using (var cr = new DrawingContext(new QuartzSurface(NSGraphicsContext.CurrentContext.GraphicsPort.Handle, 32, 32)))
				{
					Size32 overlaySize = overlay.GetSizeOrEmpty();
					// Dividing by the pixel scale gives the overlay's logical size; for example a
					// 32×32 surface at scale 2 is placed as 16×16.
					overlaySize.Width /= (int)overlay.GetPixelScale();
					overlaySize.Height /= (int)overlay.GetPixelScale();
					// The matrix flips Cairo's top-down coordinates onto the bottom-up Quartz
					// canvas before the aligned rectangle is painted.
					cr.Matrix = new Matrix().Translate(0, 32).Scale(1, -1);
					Rect32 destRect = new Rect32(0, 0, 32, 32).AlignCopy(overlaySize, overlayAlign);
					cr.PaintSurfaceScaled(overlay, (RectD)destRect, 1.0);
				}
				cursorImage.UnlockFocus();

				return new NSCursor(cursorImage, focalPoint.ToCGPoint());
			}
			catch
			{
				return original;
			}
		}
		#endregion

		/// <summary>
		/// The context is translated by the image height and flipped, the cursor image is drawn at
		/// (x, y), and both steps are undone in reverse order; MarkDirty tells Cairo the pixels
		/// changed outside its own drawing.
		/// </summary>
		public override void DrawCursor(XCursor cursor, Surface surface, double x, double y)
		{
			QuartzSurface quartzSurface = surface as QuartzSurface;
			if (quartzSurface != null)
			{
				IntPtr cgContext = quartzSurface.GetCGContext();

				NSImage cursorImage = (cursor as MacCursor).NSCursor.Image;
				nfloat height = cursorImage.Size.Height;
				CGContextTranslateCTM(cgContext, 0, height);
				CGContextScaleCTM(cgContext, 1, -1);
				cursorImage.Draw(
					new CGPoint(x, y),
					new CGRect(0, 0, cursorImage.Size.Width, cursorImage.Size.Height),
					NSCompositingOperation.SourceOver,
					1);
				CGContextScaleCTM(cgContext, 1, -1);
				CGContextTranslateCTM(cgContext, 0, -height);
				quartzSurface.MarkDirty();
			}
			else
			{
				throw new NotImplementedException("CopyFromScreen is only implemented when the destination surface is a QuartzSurface.");
			}
		}

		#region Xamarin.Mac Accessors
		/// <summary>
		/// Pending Cairo drawing is flushed before Quartz draws directly into the same context, and
		/// the surface is marked dirty afterwards. An NSView source has its rectangle converted to
		/// screen coordinates and captured from its window; a null source captures that screen area
		/// across all windows; any other type throws.
		/// </summary>
		public override void DrawNativeWindow(object nativeWindow, Surface dest, Rect32 sourceRect, Rect32 destRect)
		{
			QuartzSurface quartzSurface = dest as QuartzSurface;
			if (quartzSurface != null)
			{
				quartzSurface.Flush();

				using (CGContext cgContext = new CGContext(quartzSurface.GetCGContext()))
				{
					cgContext.TranslateCTM(0, sourceRect.Height);
					cgContext.ScaleCTM(1, -1);

					// Get the content image
					// NOTE: CGWindowList is not perfect.  Drop shadows and borders are cut off.
					NSBitmapImageRep repContent = null;
					CGImage imageContent;

					if (nativeWindow is NSView)
					{
						NSView view = nativeWindow as NSView;
						CGPoint contentLocation = view.ConvertPointToView(sourceRect.Location.ToCGPoint().FlipY(view.Bounds), null);
						CGPoint windowLocation = view.Window.ConvertBaseToScreen(contentLocation).FlipY();
						CGRect screenRect = new CGRect(windowLocation, sourceRect.Size.ToCGSize());
						imageContent = CGImage.ScreenImage((int)view.Window.WindowNumber, screenRect);
					}
					else if (nativeWindow == null)
					{
						imageContent = CGWindowList.CreateImage(sourceRect.ToCGRect(), CGWindowListOption.OptionAll, 0, CGWindowImageOption.Default);
					}
					else
					{
						throw new ArgumentException("nativeWindow");
					}

					using (imageContent)
					{
						cgContext.DrawImage(destRect.ToCGRect(), imageContent);
						cgContext.InterpolationQuality = CGInterpolationQuality.None;
					}
					if (repContent != null)
						repContent.Dispose();

					cgContext.ScaleCTM(1, -1);
					cgContext.TranslateCTM(0, -sourceRect.Height);
					quartzSurface.MarkDirty();
				}
			}
			else
			{
				throw new NotImplementedException("CopyFromNativeWindow is only implemented when the destination surface is a QuartzSurface.");
			}
		}

		/// <summary>
		/// Each XWindow gets its own native MacWindow through MacWindow.Create.
		/// </summary>
		public override IXNativeWindow CreateNativeWindow(XWindow window)
		{
			Require.NotNull(window, "window");

			return MacWindow.Create(window);
		}

		public override IXDataStore CreateDataStore()
		{
			// Uses the system drag pasteboard and declares HTML, plain string and "Serializable"
			// types up front with no owner.
			NSPasteboard pasteboard = NSPasteboard.FromName((string)NSPasteboard.NSDragPasteboardName);
			pasteboard.DeclareTypes(new string[]
				{
					NSPasteboard.NSHtmlType.ToString(),
					NSPasteboard.NSStringType.ToString(),
					"Serializable",
				}, null);
			return new MacPasteboardDataStore(pasteboard);
		}
		#endregion

		public override int HorizontalScrollBarHeight
		{
			// Both scroll bar thicknesses come from the same NSScroller width.
			get { return (int)NSScroller.ScrollerWidth; }
		}

		public override int VerticalScrollBarWidth
		{
			get { return (int)NSScroller.ScrollerWidth; }
		}

		/// <summary>
		/// Converts a content point to window base coordinates, flipping Y within the frame, then
		/// to screen coordinates, and finally to top-down screen coordinates using the primary
		/// screen height plus the title bar height (frame height minus content height). Example:
		/// screen height 900, frame 622, content 600 and Cocoa Y 500 give 900 − 500 + 22 = 422.
		/// </summary>
		public override Point32 PointToScreen(IXNativeWindow window, Point32 windowPoint)
		{
			MacWindow nsWindow = window as MacWindow;
			Require.NotNull(window, "window");

			CGPoint visualLocation = nsWindow.ContentView.ConvertPointToView(windowPoint.ToCGPoint(), null);
			CGPoint contentLocation = new CGPoint(visualLocation.X, nsWindow.Frame.Height - visualLocation.Y);
			CGPoint location = nsWindow.ConvertBaseToScreen(contentLocation);

			// Convert cartesian screen location to OS X screen location
			location.Y = (nfloat)XScreen.Primary.Bounds.Height - location.Y + (int)(nsWindow.Frame.Height - nsWindow.ContentView.Frame.Height);
			return location.ToPoint32();
		}

		/// <summary>
		/// Performs the PointToScreen steps in reverse, so the two methods should be changed
		/// together.
		/// </summary>
		public override Point32 PointToWindow(IXNativeWindow window, Point32 screenPoint)
		{
			MacWindow nsWindow = window as MacWindow;
			Require.NotNull(window, "window");

			// Convert cartesian screen point to OS X screen point
			CGPoint location = new CGPoint(screenPoint.X, (nfloat)XScreen.Primary.Bounds.Height - screenPoint.Y + (int)(nsWindow.Frame.Height - nsWindow.ContentView.Frame.Height));

			CGPoint contentLocation = nsWindow.ConvertScreenToBase(location);
			CGPoint visualLocation = nsWindow.ContentView.ConvertPointFromView(contentLocation, null);
			return new CGPoint(visualLocation.X, nsWindow.Frame.Height - visualLocation.Y).ToPoint32();
		}

		public override PointD MouseLocationD
		{
			get
			{
				// Cocoa reports the mouse with a bottom-left origin; FlipY converts it to the
				// top-down convention used elsewhere.
				return NSEvent.CurrentMouseLocation.FlipY().ToPointD();
			}
			set
			{
				// Moves the pointer by posting a synthetic mouse-moved event at the HID tap.
				using (CGEvent e = new CGEvent(null, CGEventType.MouseMoved, value.ToCGPoint(), CGMouseButton.Left))
				{
					e.Post(CGEventTapLocation.CGHIDEventTap);
				}
			}
		}

		public override XMouseButtons MousePressedButtons
		{
			get
			{
				// Native button bits 1, 2, 4, 8 and 16 map to Left, Right, Middle, XButton1 and
				// XButton2; for example flags 5 give Left|Middle.
				int flags = (int)NSEvent.CurrentPressedMouseButtons;
				XMouseButtons buttons = XMouseButtons.None;
				if ((flags & 1) == 1)
					buttons |= XMouseButtons.Left;
				if ((flags & 2) == 2)
					buttons |= XMouseButtons.Right;
				if ((flags & 4) == 4)
					buttons |= XMouseButtons.Middle;
				if ((flags & 8) == 8)
					buttons |= XMouseButtons.XButton1;
				if ((flags & 16) == 16)
					buttons |= XMouseButtons.XButton2;
				return buttons;
			}
		}

		public override KeyModifiers KeyModifiers
		{
			get
			{
				return NSEvent.CurrentModifierFlags.ToKeyModifiers();
			}
		}

		/// <summary>
		/// Sends a key-up for each modifier XWindow still holds, carrying the shrinking remainder.
		/// Example: Alt|Shift sends Alt up with Shift, then Shift up with None. Used before a sheet
		/// takes over the keyboard.
		/// </summary>
		private void ResetKeyModifiers()
		{
			KeyModifiers modifiers = XWindow.KeyModifiers;
			if (modifiers != KeyModifiers.None)
			{
				if ((modifiers & KeyModifiers.Alt) == KeyModifiers.Alt)
				{
					modifiers &= ~KeyModifiers.Alt;
					SafeSendKeyUpEvent(Key.Alt, modifiers);
				}

				if ((modifiers & KeyModifiers.Control) == KeyModifiers.Control)
				{
					modifiers &= ~KeyModifiers.Control;
					SafeSendKeyUpEvent(Key.Control, modifiers);
				}

				if ((modifiers & KeyModifiers.Shift) == KeyModifiers.Shift)
				{
					modifiers &= ~KeyModifiers.Shift;
					SafeSendKeyUpEvent(Key.Shift, modifiers);
				}

				if ((modifiers & KeyModifiers.Super) == KeyModifiers.Super)
				{
					modifiers &= ~KeyModifiers.Super;
					SafeSendKeyUpEvent(Key.Super, modifiers);
				}
			}
		}

		public override string ClipboardText
		{
			get
			{
				// The cached text is reused until the pasteboard change count moves; a missing
				// string is cached as empty.
				CheckForClipboardChanges();
				if (_Text == null)
					_Text = NSPasteboard.GeneralPasteboard.GetStringForType("NSStringPboardType") ?? "";
				return _Text;
			}
			set
			{
				// After writing, the change count is re-read, so the app's own copy also raises
				// the clipboard-changed event and clears the cache.
				NSPasteboard.GeneralPasteboard.DeclareTypes(new string[] { "NSStringPboardType" }, null);
				NSPasteboard.GeneralPasteboard.SetStringForType(value, "NSStringPboardType");
				CheckForClipboardChanges();
			}
		}

		/// <summary>
		/// Cached clipboard text; null means it must be read again.
		/// </summary>
		private string _Text;
		/// <summary>
		/// Last seen pasteboard change count.
		/// </summary>
		private nint ClipboardChangeCount;

		/// <summary>
		/// Returns true and raises the clipboard-changed event only when the change count differs
		/// from the stored one.
		/// </summary>
		private bool CheckForClipboardChanges()
		{
			nint changeCount = NSPasteboard.GeneralPasteboard.ChangeCount;
			if (ClipboardChangeCount != changeCount)
			{
				ClipboardChangeCount = changeCount;
				_Text = null;
				this.OnClipboardDataChanged(EventArgs.Empty);
				return true;
			}
			return false;
		}

		#region Xamarin.Mac Accessors
		public override Task<bool> ShowOpenDialog(XFileDialog fileDialog, IXNativeDialog parentDialog, Func<Rect32> getSheetBounds)
		{
			NSOpenPanel openPanel = NSOpenPanel.OpenPanel;
			// Both files and directories can be chosen.
			openPanel.CanChooseDirectories = true;
			openPanel.CanChooseFiles = true;
			openPanel.RepresentedFilename = fileDialog.FileName;
			return this.ShowOpenOrSaveDialog(openPanel, parentDialog, fileDialog, getSheetBounds);
		}

		public override Task<bool> ShowSaveDialog(XFileDialog fileDialog, IXNativeDialog parentDialog, Func<Rect32> getSheetBounds)
		{
			NSSavePanel saveFileDialog = NSSavePanel.SavePanel;
			saveFileDialog.CanCreateDirectories = true;
			saveFileDialog.SetTitleWithRepresentedFilename(fileDialog.FileName);
			return this.ShowOpenOrSaveDialog(saveFileDialog, parentDialog, fileDialog, getSheetBounds);
		}

		/// <summary>
		/// Extensions lose their first character, so ".css" becomes "css". With a parent and a
		/// bounds callback the panel runs as a sheet that completes its task later; otherwise it
		/// runs modally and returns a completed task. In both cases FileName receives the URL's
		/// absolute string, not a plain path.
		/// </summary>
		private Task<bool> ShowOpenOrSaveDialog(NSSavePanel panel, IXNativeDialog parentDialog, XFileDialog fileDialog, Func<Rect32> getSheetBounds)
		{
			panel.AllowedFileTypes = fileDialog.FileTypes.SelectMany(e => e.Extensions).Select(s => s.Substring(1)).ToArray();
			panel.Title = fileDialog.Title;

			if (getSheetBounds != null && parentDialog != null)
			{
				// Display as a modal sheet
				this.ResetKeyModifiers();
				TaskCompletionSource<bool> taskCompletion = new TaskCompletionSource<bool>();
				MacWindow window = (MacWindow)parentDialog;
				NSWindowSheetRect oldWillPosition = window.WillPositionSheet;
				// The sheet is anchored to the bottom edge of the caller's rectangle, flipped into
				// content coordinates; the previous positioning callback is restored when the
				// sheet ends.
				window.WillPositionSheet = (NSWindow w, NSWindow sheet, CGRect f) =>
				{
					Rect32 r = getSheetBounds();
					CGRect windowFrame = window.Frame;
					CGRect contentFrame = window.ContentView.Frame;
					CGRect rect = r.ToCGRect().FlipY(contentFrame);
					rect.Y = rect.Bottom;
					rect.Height = 0;
					return rect;
				};

				panel.BeginSheet((MacWindow)parentDialog, (returnCode) =>
				{
					window.WillPositionSheet = oldWillPosition;
					fileDialog.FileName = returnCode == (int)NSPanelButtonType.Ok ? panel.Url.AbsoluteString : null;
					taskCompletion.SetResult(returnCode == (int)NSPanelButtonType.Ok);
				});

				return taskCompletion.Task;
			}
			else
			{
				// Show as a modal window
				if (panel.RunModal() == (int)NSPanelButtonType.Ok)
				{
					fileDialog.FileName = panel.Url.AbsoluteString;
					return Task.FromResult(!String.IsNullOrEmpty(fileDialog.FileName));
				}
				return Task.FromResult(false);
			}
		}

		public override bool CanBringAllToFront()
		{
			return XWindow.TopLevelWindows.Any();
		}

		public override bool BringAllToFront()
		{
			NSApplication.SharedApplication.ArrangeInFront(new NSObject());
			return true;
		}

		/// <summary>
		/// Binding starts at index 1, so the first item of the native main menu is left as it is.
		/// </summary>
		private void InitializeDesktopMenuBar()
		{
			this.BindTopLevelMenuItems(XMenuBar.DesktopMenuBar, NSApplication.SharedApplication.MainMenu, 1);
		}

		/// <summary>
		/// Mirrors the menu's non-hidden items into topLevelMenu, offset by startIndex: an insert
		/// revision creates and binds a native item at that position, and a remove revision
		/// disposes its binding and deletes it. The map is created on the first insert. The
		/// returned disposable cancels the subscription and disposes every item binding.
		/// </summary>
		private IDisposable BindTopLevelMenuItems(XMenu menu, NSMenu topLevelMenu, int startIndex)
		{
			Require.NotNull(menu, "menu");
			Require.NotNull(topLevelMenu, "topLevelMenu");
			Require.InRange(startIndex, startIndex >= 0, "startIndex");
			Dictionary<NSMenuItem, IDisposable> itemDisposableMap = null;

			ICancellable cancellable = menu.MenuItems.GetSelector()
				.Where(m => m.HiddenChannel().Not())
				.SubscribeRevisions(rev =>
					{
						if (rev.IsRemove())
						{
							itemDisposableMap.RemoveAndDisposeValue(topLevelMenu.ItemAt(startIndex + rev.Index));
							topLevelMenu.RemoveItemAt(startIndex + rev.Index);
						}
						else
						{
							if (itemDisposableMap == null)
								itemDisposableMap = new Dictionary<NSMenuItem, IDisposable>();
							NSMenuItem nativeMenuItem = new NSMenuItem();
							topLevelMenu.InsertItem(nativeMenuItem, startIndex + rev.Index);
							itemDisposableMap[nativeMenuItem] = this.BindMenuItem(rev.Item, nativeMenuItem);
						}
					});

			return Anonymous.Disposable(() =>
				{
					cancellable.Cancel();
					itemDisposableMap.DisposeAllValues();
				});
		}

		/// <summary>
		/// Items of inline menus are spliced into the parent's list, and separators become native
		/// separator items with no binding. The submenu is created on the first insert and detached
		/// through setSubmenu(null) once its last item is removed. Disposing cancels both
		/// subscriptions and all item bindings.
		/// </summary>
		private IDisposable BindChildMenuItems(XMenu menu, Func<NSMenu> getSubmenu, Action<NSMenu> setSubmenu)
		{
			ICancellableBuffer<XMenuItem> nonHiddenMenuItems = menu.MenuItems.GetSelector()
				.Where(m => m.HiddenChannel().Not())
				.SelectMany(item => item is XInlineMenu ? ((XMenu)item).MenuItems.GetSelector() : Selector.Invariant(item))
				.SubscribeBuffer();
			Dictionary<NSMenuItem, IDisposable> itemDisposableMap = null;
			ICancellable cancellable = nonHiddenMenuItems
				.GetSelector()
				.SelectMany(item => item.IsSeparatorChannel().Select(isSeparator => new { item = item, isSeparator = isSeparator }).AsSelector())
				.SubscribeRevisions(rev =>
					{
						NSMenu submenu = getSubmenu();
						if (rev.IsRemove())
						{
							itemDisposableMap.RemoveAndDisposeValue(submenu.ItemAt(rev.Index));
							submenu.RemoveItemAt(rev.Index);
						}
						else
						{
							if (submenu == null)
								setSubmenu(submenu = MacPlatform.CreateSubmenu(((XMenu)rev.Item.item).ParentMenu));

							if (rev.Item.isSeparator)
							{
								submenu.InsertItem(NSMenuItem.SeparatorItem, rev.Index);
							}
							else
							{
								if (itemDisposableMap == null)
									itemDisposableMap = new Dictionary<NSMenuItem, IDisposable>();
								NSMenuItem nativeMenuItem = new NSMenuItem(rev.Item.item.Text);
								submenu.InsertItem(nativeMenuItem, rev.Index);
								itemDisposableMap[nativeMenuItem] = this.BindMenuItem(rev.Item.item, nativeMenuItem);
							}
						}

						if (submenu != null && submenu.Count == 0)
							setSubmenu(null);
					});
			return Anonymous.Disposable(() =>
				{
					cancellable.Cancel();
					itemDisposableMap.DisposeAllValues();
					nonHiddenMenuItems.Cancel();
				});
		}

		/// <summary>
		/// Automatic enabling is off so the Enabled values set by the bindings stay in effect;
		/// opening the menu refreshes the parent menu's command status first.
		/// </summary>
		private static NSMenu CreateSubmenu(XMenu parentMenu)
		{
			NSMenuDelegateEvents events = new NSMenuDelegateEvents();
			events.MenuWillOpenEvent += SafeAction<NSMenu>((a) => parentMenu.UpdateCommandStatus());
			return new NSMenu()
			{
				AutoEnablesItems = false,
				Delegate = events
			};
		}

		/// <summary>
		/// Binds one item recursively: its children go into the native item's submenu, display
		/// properties are re-applied on every change, and activation calls PerformClick. Disposing
		/// undoes all three.
		/// </summary>
		private IDisposable BindMenuItem(XMenuItem item, NSMenuItem nativeMenuItem)
		{
			IDisposable childItemsDisposable = this.BindChildMenuItems(item, () => nativeMenuItem.Submenu, (menu) => nativeMenuItem.Submenu = menu);

			ICancellable displayPropertiesCancellable = item.DisplayPropertiesChannel().SubscribeLatest((propsOption) =>
				{
					XMenuItemDisplay props = propsOption.GetValueOrDefault();

					nativeMenuItem.SetTitleWithMnemonic(props.Text);
					nativeMenuItem.Alternate = props.IsAlternate;
					if (nativeMenuItem.Submenu != null)
						nativeMenuItem.Submenu.Title = props.TextWithoutMnemonic;

					// Precedence is an explicit KeyChar, then a mapped Key other than Delete, then
					// modifiers alone with an empty key. Example: Key.S with modifiers sets "s"
					// plus the converted modifier mask.
					if (props.KeyEquivalent != KeyEquivalent.None)
					{
						if (props.KeyEquivalent.KeyChar != '\0')
						{
							nativeMenuItem.KeyEquivalent = props.KeyEquivalent.KeyChar.ToString();
							nativeMenuItem.KeyEquivalentModifierMask = props.KeyEquivalent.Modifiers.ToNSEventModifierMask();
						}
						else if (props.KeyEquivalent.Key != Key.None && props.KeyEquivalent.Key != Key.Delete)
						{
							nativeMenuItem.KeyEquivalent = MacPlatform.ToKeyEquivalentChar(props.KeyEquivalent.Key).ToString();
							nativeMenuItem.KeyEquivalentModifierMask = props.KeyEquivalent.Modifiers.ToNSEventModifierMask();
						}
						else if (props.KeyEquivalent.Modifiers != KeyModifiers.None)
						{
							nativeMenuItem.KeyEquivalent = "";
							nativeMenuItem.KeyEquivalentModifierMask = props.KeyEquivalent.Modifiers.ToNSEventModifierMask();
						}
					}

					nativeMenuItem.Enabled = props.IsEnabled;
					// Checked maps to On, Indeterminate to Mixed, and every other state to Off.
					nativeMenuItem.State = props.CheckState == CheckState.Checked ? NSCellStateValue.On : props.CheckState == CheckState.Indeterminate ? NSCellStateValue.Mixed : NSCellStateValue.Off;
				});
			EventHandler activated = SafeEventHandler((a, b) => item.PerformClick());
			nativeMenuItem.Activated += activated;
			ICancellable activatedEventCancellable = Cancellable.Create(() => { nativeMenuItem.Activated -= activated; });
			return Anonymous.Disposable(() =>
				{
					activatedEventCancellable.Cancel();
					childItemsDisposable.Dispose();
					displayPropertiesCancellable.Cancel();
				});
		}

		/// <summary>
		/// Keys without a case return '\0'.
		/// </summary>
		private static char ToKeyEquivalentChar(Key key)
		{
			switch (key)
			{
				case Key.Escape:
					return '\x1B';
				case Key.Tab:
					return '\t';
				case Key.Enter:
					return '\r';
				case Key.Backspace:
					return '\x08';
				case Key.Delete:
					return '\x7F';
				case Key.Home:
					return '$';
				case Key.End:
					return '#';
				case Key.PageUp:
					return '!';
				case Key.PageDown:
					return '"';
				case Key.Up:
					return '\uF700';
				case Key.Down:
					return '\uF701';
				case Key.Left:
					return '\uF702';
				case Key.Right:
					return '\uF703';
				case Key.A:
					return 'a';
				case Key.B:
					return 'b';
				case Key.C:
					return 'c';
				case Key.D:
					return 'd';
				case Key.E:
					return 'e';
				case Key.F:
					return 'f';
				case Key.G:
					return 'g';
				case Key.H:
					return 'h';
				case Key.I:
					return 'i';
				case Key.J:
					return 'j';
				case Key.K:
					return 'k';
				case Key.L:
					return 'l';
				case Key.M:
					return 'm';
				case Key.N:
					return 'n';
				case Key.O:
					return 'o';
				case Key.P:
					return 'p';
				case Key.Q:
					return 'q';
				case Key.R:
					return 'r';
				case Key.S:
					return 's';
				case Key.T:
					return 't';
				case Key.U:
					return 'u';
				case Key.V:
					return 'v';
				case Key.W:
					return 'w';
				case Key.X:
					return 'x';
				case Key.Y:
					return 'y';
				case Key.Z:
					return 'z';
				case Key.Plus:
					return '+';
				case Key.Num0:
					return '0';
				case Key.Num1:
					return '1';
				case Key.Num2:
					return '2';
				case Key.Num3:
					return '3';
				case Key.Num4:
					return '4';
				case Key.Num5:
					return '5';
				case Key.Num6:
					return '6';
				case Key.Num7:
					return '7';
				case Key.Num8:
					return '8';
				case Key.Num9:
					return '9';
				case Key.NumDecimal:
					return '.';
				case Key.NumDivide:
					return '/';
				case Key.F1:
					return '\uF704';
				case Key.F2:
					return '\uF705';
				case Key.F3:
					return '\uF706';
				case Key.F4:
					return '\uF707';
				case Key.F5:
					return '\uF708';
				case Key.F6:
					return '\uF709';
				case Key.F7:
					return '\uF70A';
				case Key.F8:
					return '\uF70B';
				case Key.F9:
					return '\uF70C';
				case Key.F10:
					return '\uF70D';
				case Key.F11:
					return '\uF70E';
				case Key.F12:
					return '\uF70F';
				case Key.F13:
					return '\uF710';
				case Key.F14:
					return '\uF711';
				case Key.F15:
					return '\uF712';
				case Key.F16:
					return '\uF713';
				case Key.F17:
					return '\uF714';
				case Key.F18:
					return '\uF715';
				case Key.F19:
					return '\uF716';
				case Key.F20:
					return '\uF717';
				case Key.F21:
					return '\uF718';
				case Key.F22:
					return '\uF719';
				case Key.F23:
					return '\uF71A';
				case Key.F24:
					return '\uF71B';
				case Key.Insert:
					return '\uF727';
				case Key.NumMultiply:
					return '*';
				case Key.NumSubtract:
					return '-';
				default:
					return '\0';
			}
		}

		/// <summary>
		/// Any context menu already showing is cancelled first, and the menu is bound to a fresh
		/// NSMenu. A positive-height nonOverlap shows it as a pull-down under a temporary subview
		/// covering that area; otherwise it pops up at the rectangle's left-bottom point through a
		/// synthesized mouse-down. Teardown runs either from cancellation or from the delayed close
		/// callback, and onComplete runs at the end of unbind.
		/// </summary>
		public override void ShowContextMenu(XContextMenu xMenu, XView parentView, Rect32 nonOverlap, Action onComplete)
		{
			Require.NotNull(xMenu, "menu");
			Require.NotNull(parentView, "parentView");
			if (parentView.Window == null)
				throw new ArgumentException("A context menu cannot be displayed for this view because it is not within a window.", "parentView");

			if (CancelPreviousContextMenu != null)
				CancelPreviousContextMenu();

			if (xMenu.ParentView != null)
				throw new ArgumentException("This menu cannot be displayed as a context menu because it already has a ParentView assigned.", "menu");

			NSMenu nsMenu = CreateSubmenu(xMenu);
			IDisposable childMenuItemBinding = this.BindChildMenuItems(xMenu, () => nsMenu, m => { throw new InvalidOperationException(); });

			xMenu.SetParentView(parentView);
			// Mouse capture is released so the window does not keep receiving tracking events
			// while the native menu is up.
			parentView.Window.ReleaseMouseCapture();
			MacWindow nativeWindow = parentView.Window.NativeWindow as MacWindow;
			NSView nonOverlapSubview = null;
			NSEvent mouseDownEvent = null;

			if (nonOverlap.Height > 0)
			{
				// Display context menu beneath the specified rectangle
				nonOverlap.AddLTRB(-3, -2, -3, 9);
				nonOverlapSubview = new NSView(MacExtensions.FlipY(nonOverlap.ToCGRect(), nativeWindow.ContentView.Bounds));
				nativeWindow.ContentView.AddSubview(nonOverlapSubview);
			}
			else
			{
				// Display standard context menu
				Point32 pointOnScreen = nonOverlap.LeftBottom;
				nint windowNumberAtPoint = nativeWindow.WindowNumber;
				nfloat flippedY = nativeWindow.ContentView.Frame.Height - pointOnScreen.Y;

				CGPoint point = nativeWindow.ContentView.ConvertPointToView(new CGPoint(pointOnScreen.X, flippedY), null);
				// The synthesized left-mouse-down event only supplies the location and window for
				// PopUpContextMenu.
				mouseDownEvent = NSEvent.MouseEvent(NSEventType.LeftMouseDown, point, 0, 0, windowNumberAtPoint, null, 0, 0, 0);
			}

			NSMenuDelegateEvents events = nsMenu.Delegate as NSMenuDelegateEvents;

			// Removes the temporary subview, disposes the item binding and the native menu, then
			// notifies the caller.
			Action unbind = delegate
				{
					if (nonOverlapSubview != null)
					{
						nonOverlapSubview.RemoveFromSuperview();
						nonOverlapSubview.Dispose();
					}
					childMenuItemBinding.Dispose();
					nsMenu.Dispose();
					if (onComplete != null)
						onComplete();
				};

			IXEventLoopCallback menuDidCloseScheduledCallback = null;
			Action cancelCurrentContextMenu = null;
			// Detaches this menu from the shared field and cancels any pending close callback;
			// clearing cancelCurrentContextMenu marks the menu as finished for the handlers below.
			Action clearClosureFields = () =>
				{
					if (CancelPreviousContextMenu == cancelCurrentContextMenu)
						CancelPreviousContextMenu = null;
					if (menuDidCloseScheduledCallback != null)
						menuDidCloseScheduledCallback.Cancel();
					cancelCurrentContextMenu = null;
				};

			// Cancelling closes tracking without animation and defers unbind to the event loop.
			cancelCurrentContextMenu = delegate
			{
				clearClosureFields();
				xMenu.SetParentView(null);
				nsMenu.CancelTrackingWithoutAnimation();
				XEventLoop.Current.ScheduleCallback(unbind);
			};

			events.MenuDidCloseEvent += MacPlatform.SafeAction<NSMenu>(delegate(NSMenu a)
				{
					if (cancelCurrentContextMenu != null)
					{
						// The MenuDidClose event can happen when a menu is closed before the application becomes unresponsive (ie when Firefox pops up the font chooser).
						// My perliminary solution is to schedule a callback, and cancel the callback if the mouse was pressed in the mean-time.
						if (XPlatform.Current.MousePressedButtons != XWindow.PressedMouseButtons)
							XWindow.ResetMouseEventState();
						// Teardown is deferred; if a cancel happens first, clearClosureFields
						// cancels this callback and the checks inside turn it into a no-op.
						menuDidCloseScheduledCallback = XEventLoop.Current.ScheduleCallback(delegate
							{
								menuDidCloseScheduledCallback = null;
								if (cancelCurrentContextMenu != null)
								{
									clearClosureFields();
									xMenu.SetParentView(null);
									unbind();
								}
							}, 1, false);
					}
				});

			// Registered before display so a later ShowContextMenu call can cancel this menu.
			CancelPreviousContextMenu = cancelCurrentContextMenu;
			if (nonOverlapSubview != null)
			{
				// Display as a pop-up button
				nsMenu.InsertItem("", null, "", 0);
				NSPopUpButtonCell cell = new NSPopUpButtonCell("", true);
				cell.Menu = nsMenu;
				cell.PerformClick(nonOverlapSubview.Bounds, nonOverlapSubview);
			}
			else
			{
				// Display as a pop-up context menu
				NSMenu.PopUpContextMenu(nsMenu, mouseDownEvent, nativeWindow.ContentView);
			}
		}
		#endregion



		/// <summary>
		/// Runs once the event loop exists: activation handlers are wrapped by SafeEventHandler,
		/// termination goes through OnApplicationShouldTerminate, and screens, fonts, the quit
		/// Apple event, display changes and the menu bar are set up. The error-handling
		/// synchronization context is installed last.
		/// </summary>
		private void OnEventLoopStarted(object sender, EventArgs e)
		{
			NSApplication.SharedApplication.DidBecomeActive += MacPlatform.SafeEventHandler(this.SharedApplication_DidBecomeActive);
			NSApplication.SharedApplication.WillBecomeActive += MacPlatform.SafeEventHandler(this.SharedApplication_WillBecomeActive);
			NSApplication.SharedApplication.WillResignActive += MacPlatform.SafeEventHandler(this.SharedApplication_WillResignActive);
			NSApplication.SharedApplication.ApplicationShouldTerminate = this.OnApplicationShouldTerminate;

			// Release memory better
			NSApplication.SharedApplication.DidUpdate += (m, o) => MacLibrary.ReleaseQueue.Flush();

			// Get the screen configuration
			XScreen.SetConfiguration(GetScreenConfiguration());
			// Native mouse events begin arriving at the Process* methods once this monitor exists.
			this.MouseEventMonitor = new MacMouseEventMonitor(this);

			// Disable local event suppression after posted events
			CGSetLocalEventsSuppressionInterval(0);

			// Setup Fonts
			string systemFontFamily = NSFont.SystemFontOfSize(NSFont.SystemFontSize).FamilyName;
			string monospacedFontFamily = NSFont.UserFixedPitchFontOfSize(NSFont.SystemFontSize).FamilyName;
			this.DialogFont = new FontAttributes(systemFontFamily, (float)NSFont.SystemFontSize, false, false);
			// Monospace fonts are scaled to 0.9 of the system size; for a system size of 13 that
			// gives 11.7.
			this.MonospaceFont = new FontAttributes(monospacedFontFamily, (float)NSFont.SystemFontSize * 0.9f, false, false);
			// The serif font is combined with an italic-only attribute set, so it is italic.
			this.SerifFont = (new global::CoreText.CTFont("Georgia", NSFont.SystemFontSize)).GetXFontAttributes() | new FontAttributes() { Italic = true };
			this.SansSerifFont = (new global::CoreText.CTFont("Helvetica", NSFont.SystemFontSize)).GetXFontAttributes();
			this.DialogSmallFont = new FontAttributes(systemFontFamily, (float)NSFont.SmallSystemFontSize, false, false);
			this.MonospaceSmallFont = new FontAttributes(monospacedFontFamily, (float)NSFont.SmallSystemFontSize * 0.9f, false, false);
			this.ContentFont = this.DialogSmallFont;

			// The four-character class and ID values select which Apple event is dispatched to
			// QuitEventHandler.
			NSAppleEventManager.SharedAppleEventManager.SetEventHandler(QuitEventHandler.Instance, new ObjCRuntime.Selector("handleAppleEvent:withReplyEvent:"), (AEEventClass)0x61657674U, (AEEventID)0x71756974U);

			CGDisplay.Reconfiguration += delegate(object s, CGDisplayReconfigurationEventArgs e)
				{
					SafeInvoke(() =>
						{
							// Screens are re-read only when a display's mode changed.
							if ((e.ChangeSummaryFlags & CGDisplayChangeSummaryFlags.SetMode) != 0)
								XScreen.SetConfiguration(GetScreenConfiguration());
						});
				};

			this.InitializeDesktopMenuBar();

			// By default, Xamarin.Mac doesn't allow QueuedException to be thrown in certain scenarios (ie when dragging the caret out of the screen in LivePreview).
			// The following SynchronizationContext includes the first-chance exception handler for Post and for Send.
			SynchronizationContext.SetSynchronizationContext(new ErrorHandlingSynchronizationContext());
		}

		#region ErrorHandlingSynchronizationContext
		/// <summary>
		/// Runs posted work asynchronously and sent work synchronously on the main run loop; either
		/// kind of callback that throws raises an XEventLoop unhandled exception instead of
		/// propagating.
		/// </summary>
		private class ErrorHandlingSynchronizationContext : SynchronizationContext
		{
			public override SynchronizationContext CreateCopy()
			{
				// It holds no state, so a new instance serves as the copy.
				return new ErrorHandlingSynchronizationContext();
			}

			public override void Post(SendOrPostCallback d, object state)
			{
				NSRunLoop.Main.BeginInvokeOnMainThread(() =>
					{
						try
						{
							d(state);
						}
						catch (Exception ex)
						{
							XEventLoop.Current.RaiseUnhandledException(new XExceptionEventArgs(ex, false));
						}
					});
			}

			public override void Send(SendOrPostCallback d, object state)
			{
				NSRunLoop.Main.InvokeOnMainThread(() =>
					{
						try
						{
							d(state);
						}
						catch (Exception ex)
						{
							XEventLoop.Current.RaiseUnhandledException(new XExceptionEventArgs(ex, false));
						}
					});
			}
		}
		#endregion
	}
}
