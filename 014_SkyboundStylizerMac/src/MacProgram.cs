/*
 * Starts the Mac build of the Stylizer application by remapping native library names for Mono and
 * then handing control to the shared Program.Main with a factory for a Mac-specific application
 * subclass. That subclass's constructor registers the Cocoa application class and points the
 * Mozilla and Chrome engines at framework folders derived from each factory's archive path. It
 * then registers the three browser view types. Once the event loop runs, it loads the Sparkle
 * framework, creates an updater and wires a menu item to it. The updater handle is shared state:
 * update checks and feed URL changes do nothing until it is set. A custom NSApplication subclass
 * keeps only the first main menu, routes Command editing shortcuts in panels through SendAction,
 * and backs the handling-send-event selectors with its own field.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using AppKit;

using Foundation;

using ObjCRuntime;

using Skybound.ApplicationServices;
using Skybound.Responsive.DocumentModel;
using Skybound.Stylizer.UI;
using Skybound.XApp;
using Skybound.XApp.Mac;
using Skybound.XBrowse;
using Skybound.XBrowse.Mozilla;
using Skybound.XBrowse.Chrome;
using Skybound.XBrowse.Safari;

[assembly: LinkerSafe]

namespace Skybound.Stylizer.Mac
{
	static class MacProgram
	{
		[DllImport("__Internal", EntryPoint = "mono_dllmap_insert", CharSet = CharSet.Ansi)]
		private static extern int mono_dllmap_insert (IntPtr assembly, string dll, string func, string tdll, string tfunc);

		[STAThread]
		static void Main (string[] args)
		{
			// Runs before Program.Main so the library mapping is in place before any call that
			// loads cairo.
			InitializeDllMap();

			Program.Main(() => new MacStylizerApplication (), args);
		}

		private static void InitializeDllMap ()
		{
			// A zero assembly handle and null function names make this a global mapping of the
			// whole library rather than of single entry points.
			mono_dllmap_insert (IntPtr.Zero, "libcairo-2.dll", null, "libcairo.2.dylib", null);
		}
		
		class MacStylizerApplication : StylizerApplication
		{
			[DllImport ("libobjc", EntryPoint = "objc_msgSend")]
			static extern IntPtr IntPtr_objc_msgSend (IntPtr receiver, IntPtr selector);
			
			[DllImport ("libobjc", EntryPoint = "objc_msgSend")]
			static extern IntPtr IntPtr_objc_msgSend_IntPtr (IntPtr receiver, IntPtr selector, IntPtr a);
			
			/// <summary>
			/// Stays IntPtr.Zero when Sparkle or SUUpdater fails to load; CheckForUpdatesAsync and
			/// SetAppcastFeedUrl test for zero before sending any message.
			/// </summary>
			private IntPtr SUUpdaterHandle;
			
			public MacStylizerApplication ()
			{
				MacPlatform.Register();
				Runtime.RegisterAssembly(Assembly.GetExecutingAssembly());
								
				// Forces the Runtime.RegisterAssembly call to actually perform a registration by instantiating the registered class right now.
				IntPtr_objc_msgSend (Class.GetHandle("StylizerNSApplication"), new Selector("sharedApplication").Handle);

				// Must be assigned before the FactoryArchiveBasePath and GetFactoryArchivePath
				// calls below, which go through XBrowsePlatform.Current.
				XBrowsePlatform.Current = new MacBrowsePlatform();

				string path;
				string factoryId;
				
				// Safari
				XBrowsePlatform.Current.FactoryArchiveBasePath = Path.Combine (AppInstance.DataFolder, "Browsers");
	
				// Mozilla
				factoryId = Xpcom.BrowserFactoryIdentity;
				// The engine folder is a hidden sibling of the factory's archive: for an identity
				// F whose archive sits in Browsers, path becomes Browsers/.F.
				path = Path.Combine (Path.GetDirectoryName (XBrowsePlatform.Current.GetFactoryArchivePath (factoryId)), "." + factoryId);

				// Maps the "xul" library name to the XUL binary in that folder, so it has to run
				// before any Xpcom native call.
				mono_dllmap_insert (IntPtr.Zero, "xul", null, Path.Combine(path, "Frameworks/XUL.framework/XUL"), null);
				
				Xpcom.BinDirectory = Path.Combine(path, "Frameworks/XUL.framework/");
				// VersionString is part of the path, so each engine version gets its own default
				// profile folder.
				Xpcom.ProfileDirectory = Path.Combine(AppInstance.DataFolder, "Browsers/Mozilla/" + Xpcom.VersionString + "/DefaultProfile");
				// The handler runs once Xpcom has initialized and preferences can be written; it
				// turns off the visited-link styling preference.
				Xpcom.InitializationComplete += (a, e) => {
					MozPreferences.User["layout.css.visited_links_enabled"] = false;
				};
				MozPlatform.MozPlatformType = typeof(MacMozPlatform);
				
				// Chrome
				factoryId = ChromeRuntime.BrowserFactoryIdentity;
				path = Path.Combine (Path.GetDirectoryName (XBrowsePlatform.Current.GetFactoryArchivePath (factoryId)), "." + factoryId);
				
				// Same global remapping as for xul, here sending "libcef" to the framework binary
				// inside the Chrome folder.
				mono_dllmap_insert (IntPtr.Zero, "libcef", null, Path.Combine (path, "Frameworks/Chromium Embedded Framework.framework/Chromium Embedded Framework"), null);
				
				ChromeRuntime.BrowserSubprocessPath = Path.Combine (path, "Frameworks/Stylizer 7 Chrome Helper.app/Contents/MacOS/Stylizer 7 Chrome Helper");
				// For an engine version 3.2 this gives DataFolder/Browsers/Chrome/3.2/UserData, so
				// each major.minor version keeps separate user data.
				ChromeRuntime.UserDataDirectory = Path.Combine (AppInstance.DataFolder, $"Browsers/Chrome/{ChromeRuntime.Version.Major}.{ChromeRuntime.Version.Minor}/UserData");
				ChromeRuntime.BinDirectory = Path.Combine (path, "Frameworks/Chromium Embedded Framework.framework/");
				
				// Identities and view types are paired by position, so both arrays must keep the
				// same length and order.
				XBrowseFactory.Initialize(new string[] { "Safari_Local", Xpcom.BrowserFactoryIdentity, ChromeRuntime.BrowserFactoryIdentity }, new Type[] { typeof(SafariBrowseView), typeof(MozBrowseView), typeof(ChromeBrowseView) });
			}
			
			protected override void OnEventLoopStarted()
			{
				// We need to wait until the app is fully loaded to load the Sparkle framework.  Otherwise, Cocoa games with the document icon.

				string bundlePath = Path.GetDirectoryName (Path.GetDirectoryName (Path.GetDirectoryName ((new Uri(Assembly.GetExecutingAssembly().CodeBase)).LocalPath)));
				// bundlePath climbs three levels from the assembly: for
				// App.app/Contents/MonoBundle/X.exe it yields App.app, and the framework path is
				// resolved below that.
				string sparkleFwPath = Path.Combine (bundlePath, "Contents/Frameworks/Sparkle.framework/Sparkle");
				// A zero handle from dlopen means the load failed; the message adds "(File Not
				// Found)" only when the file is missing, separating that case from other load
				// errors.
				if (Dlfcn.dlopen (sparkleFwPath, 0) == IntPtr.Zero)
					XPlatform.Current.Message ("Failed to load the Sparkle framework from" + (File.Exists (sparkleFwPath) ? "" : " (File Not Found)") + ":\n\n" + sparkleFwPath + "\n\nAutomatic updates will be unavailable.", "Error loading required framework");
				else
				{
					var bundle = NSBundle.FromPath (bundlePath);

					if (bundle == null)
						XPlatform.Current.Message ("Failed to load the Sparkle framework bundle from:\n\n" + sparkleFwPath + "\n\nAutomatic updates will be unavailable.", "Error loading required framework");
					else
					{
						IntPtr updaterClass = IntPtr.Zero;
						// The Class constructor can throw when the class is not registered; the
						// exception is swallowed so the zero check below covers both outcomes.
						try { updaterClass = new Class ("SUUpdater").Handle; }
						catch (Exception) {}

						if (updaterClass == IntPtr.Zero)
							XPlatform.Current.Message ("Failed to load SUUpdater class from the Sparkle framework at:\n\n" + sparkleFwPath + "\n\nAutomatic updates will be unavailable.", "Error loading required framework");
						else
						{
							SUUpdaterHandle = IntPtr_objc_msgSend_IntPtr(updaterClass, Selector.GetHandle("updaterForBundle:"), bundle.Handle);
							
							// Placed after the handle is assigned, since SetAppcastFeedUrl ignores
							// calls while the handle is zero.
							UpdateAppcastFeedUrl();
							
							// Fixed index: the fourth item of the first menu's submenu, so a
							// change to the menu layout changes which item gets the updater as
							// target.
							NSMenuItem item = NSApplication.SharedApplication.Menu.ItemAt(0).Submenu.ItemAt(3);
							item.Target = Runtime.GetNSObject(SUUpdaterHandle);
							item.Action = Selector.FromHandle(Selector.GetHandle("checkForUpdates:"));
						}
					}
				}
				
				// Called last, whether or not Sparkle setup succeeded.
				base.OnEventLoopStarted();
			}
			
			public override bool CheckForUpdatesAsync()
			{
				if (SUUpdaterHandle != IntPtr.Zero)
				{
					IntPtr_objc_msgSend_IntPtr (SUUpdaterHandle, Selector.GetHandle("checkForUpdates:"), IntPtr.Zero);
					return true;
				}

				// False tells the caller that no updater is available.
				return false;
			}
			
			protected override Task OnShowFileBrowser (object sender, Responsive.DocumentModel.DocFileBrowserEventArgs e)
			{
				var path = e.Uri.ToStringOrLocalPath();
				NSWorkspace.SharedWorkspace.SelectFile(path, path);
				e.Handled = true;
				// Marks the event handled and returns null rather than a Task.
				return null;
			}

			#region Settings

			string GetOverrideableSettingPath (string key)
			{
				// For key "UpdateChannel" and product version 7.x the name is ".updateChannel.7";
				// an empty key throws on key[0].
				var name = "." + char.ToLowerInvariant(key[0]) + key.Substring(1) + "." + new Version (AppInfo.ProductVersion).Major;

				return Path.Combine (Path.Combine (Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData), "Skybound"), "Stylizer"), name);
			}

			public override string GetOverrideableSetting (string key, string defaultValue)
			{
				var path = GetOverrideableSettingPath (key);
				// The whole file content is the value, untrimmed; a missing file yields
				// defaultValue.
				return !File.Exists (path) ? defaultValue : File.ReadAllText (path);
			}

			protected override void SetUpdateChannelOverride (string channel, string defaultChannel)
			{
				var path = GetOverrideableSettingPath ("updateChannel");

				// Only a non-default channel is stored; choosing the default deletes the file so
				// GetOverrideableSetting falls back to its default again.
				if (channel != defaultChannel)
					File.WriteAllText (path, channel);
				else if (File.Exists (path))
					File.Delete (path);
			}
			
			protected override void SetAppcastFeedUrl(Uri feedUrl)
			{
				if (SUUpdaterHandle != IntPtr.Zero)
				{
					NSUrl url = new NSUrl (feedUrl.ToString());
					IntPtr_objc_msgSend_IntPtr(SUUpdaterHandle, Selector.GetHandle("setFeedURL:"), url.Handle);
					// Keeps the NSUrl wrapper alive until the native call that uses its handle has
					// returned.
					GC.KeepAlive(url);
				}
			}

			#endregion
		}
	}
	
	/// <summary>
	/// The registered name must match the one passed to Class.GetHandle in the
	/// MacStylizerApplication constructor.
	/// </summary>
	[Register ("StylizerNSApplication")]
	public class StylizerNSApplication : NSApplication
	{
		#region Constructors
		
		public StylizerNSApplication (IntPtr handle) : base (handle)
		{
		}

		[Export ("initWithCoder:")]
		public StylizerNSApplication (NSCoder coder) : base (coder)
		{
		}
		
		#endregion
		
		/// <summary>
		/// Counts MainMenu assignments; only the first one reaches base.
		/// </summary>
		private int count;

		public override NSMenu MainMenu {
			get { return base.MainMenu; }
			set { if (count++ == 0) base.MainMenu = value; } // Prevent the built-in menu from being replaced by our process in xmac's logic
		}

		/// <summary>
		/// Backs the exported isHandlingSendEvent and setHandlingSendEvent: selectors below.
		/// </summary>
		private bool _IsHandlingSendEvent;
		public override void SendEvent (NSEvent theEvent)
		{
			//
			// Suppress cut/copy/paste/select/undo/redo events when modal panels are active.  Those dialogs
			// should not respond to standard editing key commands.
			//

			bool wasIsHandlingSendEvent = this._IsHandlingSendEvent;
			// The previous value is restored in finally, so nested SendEvent calls leave the outer
			// value intact.
			this._IsHandlingSendEvent = true;
			try
			{
				if (theEvent.Type == NSEventType.KeyDown && KeyWindow is NSPanel)
				{
					// Masking drops device-dependent bits so that only a plain Command press
					// matches; Command+Shift goes to the redo branch.
					if ((theEvent.ModifierFlags & NSEventModifierMask.DeviceIndependentModifierFlagsMask) == NSEventModifierMask.CommandKeyMask)
					{
						switch (theEvent.CharactersIgnoringModifiers)
						{
						case "x":
							// When no responder takes the action, SendAction returns false and the
							// key falls through to base.SendEvent.
							if (SendAction(new Selector("cut:"), null, this))
								return;
							break;
						case "c":
							if (SendAction(new Selector("copy:"), null, this))
								return;
							break;
						case "v":
							if (SendAction(new Selector("paste:"), null, this))
								return;
							break;
						case "a":
							if (SendAction(new Selector("selectAll:"), null, this))
								return;
							break;
						case "z":
							if (SendAction(new Selector("undo:"), null, this))
								return;
							break;
						}
					}
					else if (((theEvent.ModifierFlags & NSEventModifierMask.DeviceIndependentModifierFlagsMask) == (NSEventModifierMask.CommandKeyMask | NSEventModifierMask.ShiftKeyMask)) && theEvent.CharactersIgnoringModifiers == "Z" && SendAction(new Selector("redo:"), null, this))
							return;
				}

				base.SendEvent(theEvent);
			}
			finally
			{
				_IsHandlingSendEvent = wasIsHandlingSendEvent;
			}
		}
		
		public override NSObject ValidRequestorForSendType (string sendType, string returnType)
		{
			// Null send or return types are replaced with empty strings before reaching base.
			return base.ValidRequestorForSendType(sendType ?? "", returnType ?? "");
		}
		
		#region Total Monkeying Around For OpenFileDialog
		
		// When OpenFileDialog.Icon is set, a call to the underlying NSApplication.IsHandlingSendEvent causes a crash.
		// We are intercepting this call and returning the value of our own backing field instead.
		[Export ("isHandlingSendEvent")]
		public bool IsHandlingSendEvent ()
		{
			// Answers the native selector from the managed field instead of the NSApplication
			// implementation.
			return _IsHandlingSendEvent;
		}
		
		[Export ("setHandlingSendEvent:")]
		public void IsHandlingSendEvent (bool handlingSendEvent)
		{
			_IsHandlingSendEvent = handlingSendEvent;
		}
		
		#endregion

		#region Implemented NSApplication Selectors

		[Export("orderFrontStandardAboutPanelWithOptions:")]
		virtual public void OrderFrontStandardAboutPanelWithOptions(NSDictionary optionsDictionary)
		{
			// The standard About action is routed to the shared application's own about display.
			Skybound.Stylizer.UI.StylizerApplication.Instance.ShowAbout();
		}

		[Export("showHelp:")]
		virtual public async void ShowHelp(NSObject sender)
		{
			// Exported as showHelp:, so the Help action opens online help through the shared
			// application.
			await Skybound.Stylizer.UI.StylizerApplication.Instance.OpenOnlineHelp();
		}
		#endregion
	}
}
