namespace Skybound.Stylizer.UI
{
	using System;
	using XApp.DocumentModel;

	/// <summary>
	/// The program's start on every platform: the platform's own Main hands in the application.
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// Creates the application through <paramref name="createApplication"/> and runs its event
		/// loop until it quits.  The command line is read through AppInstance.
		/// </summary>
		public static void Main(Func<StylizerApplication> createApplication, string[] args)
		{
			XApplication.Run(createApplication());
		}
	}
}
