// Stand-in of the Xilium.CefGlue binding (the Chrome engine's .NET binding). The native engine is
// not rebuilt: this holds only the members that Skybound.XBrowse.Chrome calls, with plain bodies.
using System;
using System.IO;

namespace Xilium.CefGlue
{
	public enum CefRuntimePlatform
	{
		Windows,
		Linux,
		MacOSX,
	}

	public static class CefRuntime
	{
		public static CefRuntimePlatform Platform
		{
			get
			{
				// Mono reports macOS as Unix, so the Mac is told by its system frameworks folder.
				if (Environment.OSVersion.Platform == PlatformID.Win32NT)
					return CefRuntimePlatform.Windows;
				return Directory.Exists("/System/Library/Frameworks") ? CefRuntimePlatform.MacOSX : CefRuntimePlatform.Linux;
			}
		}

		public static void Load() { }

		/// <summary>Returns -1, as the engine does in the browser process.</summary>
		public static int ExecuteProcess(CefMainArgs args, CefApp application, IntPtr windowsSandboxInfo) { return -1; }

		public static void Initialize(CefMainArgs args, CefSettings settings, CefApp application, IntPtr windowsSandboxInfo) { }

		public static void Shutdown() { }

		public static void DoMessageLoopWork() { }

		public static bool RegisterSchemeHandlerFactory(string schemeName, string domainName, CefSchemeHandlerFactory factory) { return false; }
	}

	public sealed class CefMainArgs
	{
		public CefMainArgs(string[] args) { }
	}

	public sealed class CefSettings
	{
		public string UserDataPath { get; set; }
		public string BrowserSubprocessPath { get; set; }
		public bool MultiThreadedMessageLoop { get; set; }
		public bool IgnoreCertificateErrors { get; set; }
		public CefLogSeverity LogSeverity { get; set; }
		public string FrameworkDirPath { get; set; }
		public string ResourcesDirPath { get; set; }
	}

	public enum CefLogSeverity
	{
		Default,
		Verbose,
		Info,
		Warning,
		Error,
		Disable = 99,
	}

	public sealed class CefCommandLine
	{
		public void AppendSwitch(string name) { }
	}

	public abstract class CefApp
	{
		protected virtual void OnBeforeCommandLineProcessing(string processType, CefCommandLine commandLine) { }
	}
}
