/*
 * Checks ChromeRuntime startup and the Mac platform's engine archive data. The collection
 * definition turns off parallel runs for its classes, because the first test swaps the
 * process-wide Environment.OSVersion through reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Skybound.XBrowse;
using Skybound.XBrowse.Chrome;
using Skybound.XBrowse.Mozilla;
using Xunit;

namespace Skybound.Tests.XBrowse.Chrome
{
	[CollectionDefinition("ChromeRuntime", DisableParallelization = true)]
	public class ChromeRuntimeCollection
	{
	}

	[Collection("ChromeRuntime")]
	public class ChromeRuntimeTests
	{
		[Fact]
		public void InitializeRefusesMissingBrowserSubprocessPath()
		{
			// The runtime checks the path on Windows only, so the test runs it under a Windows OSVersion.
			var osField = typeof(Environment).GetFields(BindingFlags.NonPublic | BindingFlags.Static).First(f => f.FieldType == typeof(OperatingSystem));
			var os = Environment.OSVersion;
			osField.SetValue(null, new OperatingSystem(PlatformID.Win32NT, new Version(10, 0)));
			try
			{
				// The GUID folder is never created, so the path can't exist.
				string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "helper.exe");
				ChromeRuntime.BrowserSubprocessPath = path;
				var error = Assert.Throws<InvalidOperationException>(() => ChromeRuntime.Initialize());
				Assert.Equal("BrowserSubprocessPath was null or did not exist: " + path, error.Message);
			}
			finally
			{
				// Restoring in finally means a failed assertion can't leave the faked Windows
				// version in place.
				osField.SetValue(null, os);
			}
		}

		[Fact]
		public void MacPlatformKnowsTheEngineArchivesOfTheBuiltLibraries()
		{
			// Shares the collection with the test above, which fakes a Windows OSVersion for a while.
			Assert.True(IntPtr.Size == 8 && Environment.OSVersion.Platform != PlatformID.Win32NT);
			var platform = new MacBrowsePlatform();
			foreach (var identity in new[] { ChromeRuntime.BrowserFactoryIdentity, Xpcom.BrowserFactoryIdentity })
			{
				// Both engine identities must have a non-zero archive size and an MD5.
				Assert.NotEqual(0, platform.GetFactoryFileSize(identity));
				Assert.NotEmpty(platform.GetFactoryMD5(identity));
			}
		}
	}
}
