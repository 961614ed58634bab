/*
 * Sets up CEF once per process, on the first call to Initialize from any thread. It checks the
 * subprocess path on Windows, extends the process PATH with the binaries directory, loads CEF and
 * runs ExecuteProcess with the shared ChromeApp. It then initializes CEF with settings built from
 * the static directory properties, which therefore must be set before that first call. On Windows
 * it ties CEF shutdown to the WinForms application exit event, and it finishes by registering the
 * script evaluator's scheme handler.
 */
using System;
using System.Linq;
using System.Reflection;
using Xilium.CefGlue;
using System.IO;
using System.Threading;

namespace Skybound.XBrowse.Chrome
{
	public static class ChromeRuntime
	{
		/// <summary>
		/// Zero until Initialize claims it; kept as an int so Interlocked.CompareExchange can let
		/// only the first caller through.
		/// </summary>
		private static int IsInitialized = 0;

		/// <summary>
		/// Raised on the thread that wins Initialize before anything is checked or loaded, so
		/// handlers that set the directory properties here are still in time.
		/// </summary>
		public static event EventHandler InitializationStarting;
		private static void OnInitializationStarting(EventArgs e)
		{
			if (InitializationStarting != null)
				InitializationStarting(null, e);
		}

		public static Version Version
		{
			get { return Assembly.GetExecutingAssembly().GetName().Version; }
		}

		public static string VersionString
		{
			get
			{
				var v = Version;
				return v.Major + "." + v.Minor + (v.Build > 0 || v.Revision > 0 ? "." + v.Build : "") + (v.Revision > 0 ? "." + v.Revision : "");
			}
		}

		public static string BrowserFactoryIdentity
		{
			get
			{
				var version = Version;
				// The version 3.1 on 64-bit Windows NT gives "Chrome_3.1_Win64"; any non-NT
				// platform gives the Mac64 suffix.
				return "Chrome_" + version.Major + "." + version.Minor + "_" + (Environment.OSVersion.Platform == PlatformID.Win32NT ? (IntPtr.Size == 8 ? "Win64" : "Win32") : "Mac64");
			}
		}

		public static string BinDirectory { get; set; }

		public static string UserDataDirectory { get; set; }

		public static string BrowserSubprocessPath {get;set;}

		public static void Initialize()
		{
			// The flag is set before any work, so a call that throws leaves it set, and later
			// calls return without trying again.
			if (Interlocked.CompareExchange(ref IsInitialized, 1, 0) != 0)
				return;

			OnInitializationStarting(EventArgs.Empty);

			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				//On Windows, the BrowserSubprocessPath is required; on OS X, the default CefGlue code should find them fine.
				if (BrowserSubprocessPath == null || !File.Exists(BrowserSubprocessPath))
					throw new InvalidOperationException("BrowserSubprocessPath was null or did not exist: " + BrowserSubprocessPath);
			}

			if(BinDirectory != null && Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				// BinDirectory is put both before and after the existing PATH, for this process
				// only.
				Environment.SetEnvironmentVariable("path", BinDirectory + ";" + Environment.GetEnvironmentVariable("path") + ";" + BinDirectory, EnvironmentVariableTarget.Process);
			}

			CefRuntime.Load();

			var mainArgs = new CefMainArgs(new string[]{"--disable-gpu-shader-disk-cache"});
			Instance = new ChromeApp();
			var exitCode = CefRuntime.ExecuteProcess(mainArgs, Instance, IntPtr.Zero);
			// ExecuteProcess returns -1 in the main process; any other value is thrown as an
			// exception carrying the exit code.
			if (exitCode != -1)
				throw new Exception(exitCode.ToString());

			var settings = new CefSettings
			{
				UserDataPath = UserDataDirectory,
				BrowserSubprocessPath = BrowserSubprocessPath,
				MultiThreadedMessageLoop = Environment.OSVersion.Platform == PlatformID.Win32NT,
				IgnoreCertificateErrors = false,
				LogSeverity = CefLogSeverity.Disable
			};

			// Outside Windows, the framework and Resources folders are taken from BinDirectory.
			if(BinDirectory != null && Environment.OSVersion.Platform != PlatformID.Win32NT)
			{
				settings.FrameworkDirPath = BinDirectory;
				settings.ResourcesDirPath = Path.Combine(BinDirectory, "Resources");
			}

			if(CefRuntime.Platform == CefRuntimePlatform.MacOSX)
			{
				Skybound.XBrowse.Chrome.Mac.MacChromePlatform.InitializeSafariCompatibilityPatch();
			}

			CefRuntime.Initialize(mainArgs, settings, Instance, IntPtr.Zero);

			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				//We need to make sure we terminate CEF3 at application exit because it uses additional threads which can prevent the process from exiting.
				//We bind the WinForms application exit event to shut down.
				var appClass = Type.GetType("System.Windows.Forms.Application, System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
				appClass.GetEvent("ApplicationExit").AddEventHandler(null, new EventHandler((a, e) =>
				{
					CefRuntime.Shutdown();
				}));
			}
			// Registered only after CefRuntime.Initialize has run.
			ChromeScriptEvaluator.RegisterSchemeHandler();
		}

		public static CefApp Instance { get; private set; }

		private class ChromeApp : CefApp
		{
			protected override void OnBeforeCommandLineProcessing(string processType, CefCommandLine commandLine)
			{
				// Switches are added only when processType is null, the case for the main process;
				// other process types keep their command lines unchanged.
				if (processType == null)
				{
					commandLine.AppendSwitch("disable-gpu-shader-disk-cache");
					commandLine.AppendSwitch("user-data-dir");
					commandLine.AppendSwitch("disable-web-security");
				}

				base.OnBeforeCommandLineProcessing(processType, commandLine);
			}
		}
	}
}
