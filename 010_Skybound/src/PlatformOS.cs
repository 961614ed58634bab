namespace Skybound
{
	/// <summary>
	/// The operating system family the program runs on. Mac, MacOSX and Apple are other names for
	/// OSX.
	/// </summary>
	public enum PlatformOS
	{
		Unknown,
		Windows,
		WindowsVista,
		OSX,
		Linux,

		Mac = OSX,
		MacOSX = OSX,
		Apple = OSX,
	}
}
