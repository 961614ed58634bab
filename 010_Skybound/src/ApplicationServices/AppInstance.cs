using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System;
using Skybound.Responsive.DocumentModel;

namespace Skybound.ApplicationServices
{
	/// <summary>
	/// Provides access to common properties for an application and installation directory.
	/// </summary>
	public static class AppInstance
	{
		private static List<string> _UnnamedArguments = new List<string>();
		private static Dictionary<string, string> _NamedArguments;
		private static ReadOnlyCollection<string> _UnnamedArgumentsReadOnly;
		private static string _DataFolder;

		private static void InitializeCommandLine()
		{
			// The lock covers parsing and the data-folder override, so concurrent first callers
			// parse the arguments only once.
			lock(typeof(AppInstance))
			{
				if(_NamedArguments == null)
				{
					_NamedArguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
					foreach(var arg in Environment.GetCommandLineArgs().Skip(1))
					{
						// Named arguments start with '/' on Windows and '-' elsewhere, so on
						// Windows an argument such as "-x" counts as unnamed.
						if((Platform.OS == PlatformOS.Windows && arg.StartsWith("/"))
							|| (Platform.OS != PlatformOS.Windows && arg.StartsWith("-")))
						{
							var assignIndex = arg.IndexOf(':');
							// "/name:value" is split at the first colon, so the value may hold
							// more colons; a repeated name throws from Dictionary.Add.
							if(assignIndex == -1)
								_NamedArguments.Add(arg.Substring(1), "");
							else _NamedArguments.Add(arg.Substring(1, assignIndex - 1), arg.Substring(assignIndex + 1));
						}
						else _UnnamedArguments.Add(arg);
					}
				}
				string dataFolderArg;
				// Each call reapplies "datafolder" from the command line, overriding any value set
				// through the DataFolder setter; an empty value is ignored.
				if(_NamedArguments.TryGetValue("datafolder", out dataFolderArg) && dataFolderArg != "")
					_DataFolder = dataFolderArg;
			}
		}

		/// <summary>
		/// Gets the generalized argument value that was specified on the command line (without the
		/// '/' or '-' prefix on the name), or null if the argument was not specified.
		/// </summary>
		public static string GetNamedArgument(string argumentName)
		{
			InitializeCommandLine();
			string result;
			if(argumentName == null || _NamedArguments == null || !_NamedArguments.TryGetValue(argumentName, out result))
				return null;
			return result;
		}

		/// <summary>
		/// Gets a collection of generalized arguments that did not have a '/' or '-' prefix.
		/// </summary>
		public static ReadOnlyCollection<string> UnnamedArguments
		{
			get
			{
				InitializeCommandLine();
				return _UnnamedArgumentsReadOnly ?? (_UnnamedArgumentsReadOnly = _UnnamedArguments.AsReadOnly());
			}
		}

		/// <summary>
		/// Gets collection of unnamed arguments as expanded as full local paths if they
		/// can be resolved to a file on disk.
		/// </summary>
		public static IEnumerable<string> UnnamedArgumentsAsFullPaths()
		{
			foreach(var arg in UnnamedArguments)
			{
				// Only arguments naming an existing file are expanded, so web URLs and missing
				// paths are passed through as given.
				if(!arg.StartsWith("http://") && !arg.StartsWith("https://") && !arg.StartsWith("ftp://") && File.Exists(arg))
					yield return Path.GetFullPath(arg);
				else yield return arg;
			}
		}

		/// <summary>
		/// Gets or sets the application's settings folder, which should be
		/// a writable folder appropriate for application and user-specific settings.
		/// </summary>
		public static string DataFolder
		{
			get 
			{ 
				var folder = GetDataFolderWithoutCreating();
				// Reading DataFolder creates the folder when missing; use
				// GetDataFolderWithoutCreating to avoid that side effect.
				if(!Directory.Exists(folder))
				  Directory.CreateDirectory(folder);
				return folder;
			}
			set { _DataFolder = value; }
		}

		/// <summary>
		/// Gets the default data path.
		/// </summary>
		public static string DefaultDataFolder
		{
			get 
			{
				return Path.Combine(
					Path.Combine(
						Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
						AppInfo.CompanyName
					),
					AppInfo.ProductName
				);
			}
		}

		internal static string GetDataFolderWithoutCreating()
		{
			InitializeCommandLine();
			return _DataFolder ?? DefaultDataFolder;
		}

		/// <summary>
		/// Starts another instance of the entry application.
		/// </summary>
		public static void StartAnother(AppInstanceStart start)
		{
			if(start == AppInstanceStart.Normal)
				Process.Start(Environment.GetCommandLineArgs().FirstOrDefault());
			else if(start == AppInstanceStart.WithCommandLine)
				Process.Start(new ProcessStartInfo(
					Environment.GetCommandLineArgs().FirstOrDefault(), Environment.GetCommandLineArgs().Skip(1).Select(arg => '\"' + arg + '\"').JoinToString(" ")
					) {UseShellExecute = false}
				);
			else if(start == AppInstanceStart.WithOpenDocuments)
				Process.Start(new ProcessStartInfo(Environment.GetCommandLineArgs().FirstOrDefault())
				{
					Arguments = DocWorkspace.Instance.Windows.SelectMany(window => window.Tabs)
						.Where(tab => tab.LoadUri != null).Select(tab => '\"' + tab.LoadUri.ToStringOrLocalPath() + '\"').JoinToString(" ")
				});
			else throw new ArgumentException("start");
		}
	}
}
