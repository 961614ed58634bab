using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using Skybound.ApplicationServices;
using Skybound.Stylizer.UI;
using Xunit;

namespace Skybound.Tests.Stylizer
{
	public class SettingsTests
	{
		[Fact]
		public void OverrideFileReplacesTheDefaultUntilTheDefaultIsChosen()
		{
			// The Mac application, made without its constructor, which needs macOS.
			var type = typeof(StylizerApplication).Assembly.GetType("Skybound.Stylizer.Mac.MacProgram+MacStylizerApplication");
			var app = (StylizerApplication)FormatterServices.GetUninitializedObject(type);
			GC.SuppressFinalize(app);
			var setUpdateChannelOverride = type.GetMethod("SetUpdateChannelOverride", BindingFlags.Instance | BindingFlags.NonPublic);
			// AppInfo reads the product and its version from the program's assembly, as when the
			// program runs, and the program's data folder is where the override files go.
			typeof(AppInfo).GetField("_EntryAssembly", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, type.Assembly);
			typeof(AppInfo).GetField("_ProductVersion", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
			Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Skybound", "Stylizer"));

			setUpdateChannelOverride.Invoke(app, new object[] { "release", "release" });
			Assert.Equal("release", app.GetOverrideableSetting("UpdateChannel", "release"));

			setUpdateChannelOverride.Invoke(app, new object[] { "beta", "release" });
			Assert.Equal("beta", app.GetOverrideableSetting("UpdateChannel", "release"));

			setUpdateChannelOverride.Invoke(app, new object[] { "release", "release" });
			Assert.Equal("release", app.GetOverrideableSetting("UpdateChannel", "release"));
		}
	}
}
