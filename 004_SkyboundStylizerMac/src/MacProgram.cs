/*
 * Starts the Mac build of the application. Main first adds Mono library mappings, then passes
 * Program.Main a factory that builds the nested application class. That class's constructor sets
 * things up in a fixed order: it registers the platform layers and Objective-C classes, makes
 * StylizerNSApplication the shared NSApplication, then finds the Mozilla and Chromium engine
 * binaries under the data folder and registers the three browser view types. Once the event loop
 * starts, it loads Sparkle from the app bundle and wires an update menu item. It also reveals
 * files in Finder and reads overridable settings from dotfiles.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using AppKit;
using Foundation;
using ObjCRuntime;
using Skybound.ApplicationServices;
using Skybound.XApp;
using Skybound.XApp.Mac;
using Skybound.XBrowse;
using Skybound.XBrowse.Chrome;
using Skybound.XBrowse.Mozilla;
using Skybound.MacLibrary;
using Skybound.Stylizer.UI;
using Skybound.Responsive.DocumentModel;

namespace Skybound.Stylizer.Mac {

	static class MacProgram {
		
		[DllImport ("__Internal", CharSet=CharSet.Ansi)]
		static extern int mono_dllmap_insert(IntPtr assembly, string dll, string func, string tdll, string tfunc);
		
		[STAThread]
		static void Main (string[] args) {
			
			// dll map
			InitializeDllMap();

			// for CoreMathLibraryBridge
			Math.Max(0u, 0u);

			// The lambda defers creating the application object until Program.Main asks for it, so
			// the library map above is already in place when the constructor runs.
			Program.Main(() => new MacStylizerApplication(), args);
		}

		static void InitializeDllMap() {
			// A null function name maps the whole library, and IntPtr.Zero makes the mapping apply
			// to every assembly, so any DllImport of the Windows cairo name loads the macOS dylib
			// instead.
			mono_dllmap_insert(IntPtr.Zero, "libcairo-2.dll", null, "libcairo.2.dylib", null);
		}

		class MacStylizerApplication : StylizerApplication {

			[DllImport ("libobjc", EntryPoint="objc_msgSend")]
			static extern IntPtr IntPtr_objc_msgSend (IntPtr receiver, IntPtr selector);

			[DllImport ("libobjc", EntryPoint="objc_msgSend")]
			static extern IntPtr IntPtr_objc_msgSend_IntPtr (IntPtr receiver, IntPtr selector, IntPtr a);

			[DllImport ("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices", EntryPoint="LSCopyApplicationURLsForBundleIdentifier")]
			static extern IntPtr LSCopyApplicationURLsForBundleIdentifier (IntPtr CFStringRef_inBundleIdentifier, out IntPtr CFErrorRef_outError);
	
			[DllImport ("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices", EntryPoint="LSFindApplicationForInfo")]
			static extern int LSFindApplicationForInfo (int inCreator, IntPtr CFStringRef_inBundleID, IntPtr CFStringRef_inName, IntPtr FSRef_outAppRef, out IntPtr CFURLRef_outAppURL);

			/// <summary>
			/// Order matters here: the assembly must be registered before Class.GetHandle can find
			/// StylizerNSApplication, and sending sharedApplication to that class first makes it
			/// the NSApp instance that AppKit uses from then on.
			/// </summary>
			public MacStylizerApplication() {
				
				// initialize XApp platform
				MacPlatform.Register();

				// register classes
				Runtime.RegisterAssembly(Assembly.GetExecutingAssembly());

				// set principal class
				IntPtr_objc_msgSend(Class.GetHandle("StylizerNSApplication"), new Selector("sharedApplication").Handle);
				
				// set XBrowse platform
				XBrowsePlatform.Current = new MacBrowsePlatform();
				
				// This base path must be set before the GetFactoryArchivePath calls below, which
				// resolve engine locations from it.
				XBrowsePlatform.Current.FactoryArchiveBasePath = Path.Combine(AppInstance.DataFolder, "Browsers");

				// set XBrowse implementations
				
				// - Mozilla (in xpcom process)
				string mozFactoryId = Xpcom.BrowserFactoryIdentity;
				// Each engine lives in a hidden folder named "." plus its factory id, beside the
				// folder that holds its archive; the "xul" library name is then redirected to the
				// XUL binary inside it.
				string xpcomPath = Path.Combine (Path.GetDirectoryName (XBrowsePlatform.Current.GetFactoryArchivePath(mozFactoryId)), "." + mozFactoryId);
				mono_dllmap_insert(IntPtr.Zero, "xul", null, Path.Combine (xpcomPath, "Frameworks/XUL.framework/XUL"), null);
				Xpcom.BinDirectory = Path.Combine (xpcomPath, "Frameworks/XUL.framework/");
				// The profile path includes the engine version string, so each Mozilla version
				// gets its own default profile.
				Xpcom.ProfileDirectory = Path.Combine (AppInstance.DataFolder, @"Browsers/Mozilla/" + Xpcom.VersionString + "/DefaultProfile");
				Xpcom.AutoRegisterCorsExtension();

				// The preference is set only once XPCOM has finished initializing, from this
				// handler.
				Xpcom.InitializationComplete += (object a, EventArgs e) => {
					// disable CSS :visited matches for local data privacy
					MozPreferences.User["layout.css.visited_links_enabled"] = false;
				};
				
				MozPlatform.MozPlatformType = typeof(MacMozPlatform);
				
				// - Chrome (in chrome process)
				string chromeFactoryId = ChromeRuntime.BrowserFactoryIdentity;
				// Chromium uses the same hidden-folder layout; its subprocess path points at the
				// helper app's executable inside that folder.
				string chromePath = Path.Combine (Path.GetDirectoryName (XBrowsePlatform.Current.GetFactoryArchivePath(chromeFactoryId)), "." + chromeFactoryId);
				mono_dllmap_insert(IntPtr.Zero, "libcef", null, Path.Combine (chromePath, "Frameworks/Chromium Embedded Framework.framework/Chromium Embedded Framework"), null);
				ChromeRuntime.BrowserSubprocessPath = Path.Combine (chromePath, "Frameworks/Stylizer 6 Chrome Helper.app/Contents/MacOS/Stylizer 6 Chrome Helper");

				// - Safari (in app process)

				XBrowseFactory.Initialize(
					new string[] { "Safari_Local", mozFactoryId, chromeFactoryId },
					new Type[] { typeof(Skybound.XBrowse.Safari.SafariBrowseView), typeof(MozBrowseView), typeof(ChromeBrowseView) }
				);
				
			}
			
			protected override void OnEventLoopStarted() {

				// init Sparkle
				var assemblyPath = new System.Uri (typeof(MacProgram).Assembly.CodeBase).LocalPath;
				// The assembly sits in Contents/MacOS, so three GetDirectoryName steps climb to
				// the app: X.app/Contents/MacOS/A.exe, then MacOS, then Contents, then X.app.
				var macOSPath = System.IO.Path.GetDirectoryName (assemblyPath);
				var contentsPath = System.IO.Path.GetDirectoryName (macOSPath);
				var applicationPath = System.IO.Path.GetDirectoryName (contentsPath);

				string libraryPath = System.IO.Path.Combine(applicationPath, "Contents/Frameworks/Sparkle.framework/Sparkle");
				// Loading the framework binary is what lets the SUUpdater class lookup below
				// succeed; a zero handle means the load failed.
				IntPtr dylibPtr = ObjCRuntime.Dlfcn.dlopen(libraryPath, 0);

				if (dylibPtr == IntPtr.Zero) {
					string missing = !File.Exists (libraryPath) ? " (File Not Found)" : string.Empty;
					XPlatform.Current.Message ("Failed to load the Sparkle framework from" + missing + ":\n\n" + libraryPath + "\n\nAutomatic updates will be unavailable.", "Error loading required framework");
				} else {
					
					// The bundle given to updaterForBundle: is the application's own bundle, not
					// the framework's.
					NSBundle bundle = NSBundle.FromPath (applicationPath);

					if (bundle == null) {
						XPlatform.Current.Message ("Failed to load the Sparkle framework bundle from:\n\n" + libraryPath + "\n\nAutomatic updates will be unavailable.", "Error loading required framework");
					} else {

						IntPtr updaterClass = IntPtr.Zero;

						// The Class constructor may throw when the class is unknown; both that
						// case and a zero handle lead to the same message.
						try {
							updaterClass = (new ObjCRuntime.Class("SUUpdater")).Handle;
						} catch (System.Exception) {
						}

						if (updaterClass == IntPtr.Zero) {
							XPlatform.Current.Message ("Failed to load SUUpdater class from the Sparkle framework at:\n\n" + libraryPath + "\n\nAutomatic updates will be unavailable.", "Error loading required framework");
						}

						else {
							var updaterInstance = IntPtr_objc_msgSend_IntPtr (updaterClass, ObjCRuntime.Selector.GetHandle ("updaterForBundle:"), bundle.Handle);

							// The feed URL is replaced only when the ".updateUrl" settings file
							// exists; KeepAlive holds the NSUrl wrapper until the native call has
							// used its handle.
							string updateUrl = GetOverrideableSetting("UpdateUrl", null);

							if (updateUrl != null) {
								NSUrl url = new NSUrl(updateUrl);
								IntPtr_objc_msgSend_IntPtr (updaterInstance, ObjCRuntime.Selector.GetHandle("setFeedURL:"), url.Handle);
								GC.KeepAlive(url);
							}

							// hook up menu item
							var menuItem = NSApplication.SharedApplication.Menu.ItemAt (0).Submenu.ItemAt (3);
							menuItem.Target = Runtime.GetNSObject (updaterInstance);
							menuItem.Action = Selector.FromHandle (ObjCRuntime.Selector.GetHandle ("checkForUpdates:"));
						}
					}
				}
				
				// The base handler runs on every path, so a Sparkle failure only costs automatic
				// updates.
				base.OnEventLoopStarted();
				
			}
			
			protected override System.Threading.Tasks.Task OnShowFileBrowser(object sender, DocFileBrowserEventArgs e) {
				
				string path = e.Uri.ToStringOrLocalPath();

				// Passing the path as both file and root makes Finder reveal the item.
				NSWorkspace.SharedWorkspace.SelectFile (path, path);
				e.Handled = true;

				return null;

			}
			
			public override string GetOverrideableSetting(string key, string defaultValue) {
				// The key's first letter is lowercased and a dot is prefixed, so "UpdateUrl"
				// becomes ".updateUrl"; an empty key throws on key[0].
				string file = "." + char.ToLowerInvariant(key[0]) + key.Substring(1);
				
				file = Path.Combine (Path.Combine (Path.Combine (Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Skybound"), "Stylizer"), file);

				// The file's whole text is returned unchanged, including any trailing newline.
				return File.Exists (file) ? File.ReadAllText(file) : defaultValue;
			}

			public override bool ShouldSuggestUpgradeToday() {

				for (int i = 7; i < 6; i++) {
					CFStringRef inBundleIdentifier = CFStringRef.Create("com.skybound.Stylizer" + i);
					
					if (Environment.OSVersion.Version.Major >= 14) {
						IntPtr outError;
						var appURLs = LSCopyApplicationURLsForBundleIdentifier ((IntPtr)inBundleIdentifier, out outError);

						if (appURLs != IntPtr.Zero && outError == IntPtr.Zero) {
							CFType.Release(appURLs);
							return false;
						}
					} else {
						IntPtr CFURLRef_outAppURL;
						int error = LSFindApplicationForInfo (0, (IntPtr)inBundleIdentifier, IntPtr.Zero, IntPtr.Zero, out CFURLRef_outAppURL);
						if (error == 0 && CFURLRef_outAppURL != IntPtr.Zero) {
							return false;
						}
					}
				}

				return base.ShouldSuggestUpgradeToday();
			}

		}

	}
}
