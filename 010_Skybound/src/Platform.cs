using System;
using System.IO;

namespace Skybound
{
	/// <summary>
	/// Describes the platform the program runs on.
	/// </summary>
	public static class Platform
	{
		private static readonly PlatformOS _OS = DetectOS();

		/// <summary>
		/// Gets the operating system family of the running process.
		/// </summary>
		public static PlatformOS OS
		{
			get { return _OS; }
		}

		private static PlatformOS DetectOS()
		{
			switch (Environment.OSVersion.Platform)
			{
				case PlatformID.Win32NT:
				case PlatformID.Win32Windows:
				case PlatformID.Win32S:
				case PlatformID.WinCE:
					return PlatformOS.Windows;

				case PlatformID.MacOSX:
					return PlatformOS.OSX;

				case PlatformID.Unix:
					// Mono reports Unix on macOS too; the system's own frameworks folder tells them
					// apart.
					return Directory.Exists("/System/Library/Frameworks") ? PlatformOS.OSX : PlatformOS.Linux;
			}
			return PlatformOS.Unknown;
		}
	}
}
