namespace Skybound.ApplicationServices
{
	/// <summary>
	/// How <see cref="AppInstance.StartAnother"/> starts the new instance: with no arguments, with
	/// this instance's command line, or with the documents this instance has open.
	/// </summary>
	public enum AppInstanceStart
	{
		Normal,
		WithCommandLine,
		WithOpenDocuments,
	}
}
