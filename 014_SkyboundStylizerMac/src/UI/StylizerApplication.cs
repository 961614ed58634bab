namespace Skybound.Stylizer.UI
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Threading.Tasks;
	using ApplicationServices;
	using Responsive.DocumentModel;
	using XApp;
	using XApp.DocumentModel;

	/// <summary>
	/// The style sheet editor.  A platform subclasses it to join its updater and file browser.
	/// </summary>
	public abstract class StylizerApplication : XApplication
	{
		/// <summary>
		/// The program's document type: CSS style sheets.
		/// </summary>
		public static readonly DocFileType StyleSheetFileType = new DocFileType("CSS Style Sheet", ".css", "text/css");

		protected StylizerApplication()
		{
			AddFileType(StyleSheetFileType);
			ErrorAgent.FillErrorReport += ErrorAgent_FillErrorReport;
		}

		/// <summary>
		/// Gets the running style sheet editor, or <c>null</c> when none runs.
		/// </summary>
		public static new StylizerApplication Instance
		{
			get { return XApplication.Instance as StylizerApplication; }
		}

		protected override XDialog CreateDialogForFileType(DocFileType fileType)
		{
			return new StylizerDialog();
		}

		public override Task<IDocVersionedState> CreateVersionedState(byte[] data, DocFileType fileType)
		{
			// Only style sheets are known; any other type can't be opened.
			return Task.FromResult(fileType == StyleSheetFileType ? (IDocVersionedState)new StyleSheetState(data.DecodeToString()) : null);
		}

		/// <summary>
		/// Starts a check for updates; returns false when no updater is available.
		/// </summary>
		public virtual bool CheckForUpdatesAsync()
		{
			return false;
		}

		/// <summary>
		/// Opens the online help, the address in the "HelpUrl" setting, in the user's browser.
		/// </summary>
		public Task OpenOnlineHelp()
		{
			var helpUrl = GetOverrideableSetting("HelpUrl", null);
			return Task.Run(() =>
			{
				if (!string.IsNullOrEmpty(helpUrl))
					Process.Start(helpUrl);
			});
		}

		#region Settings

		/// <summary>
		/// Gets a setting that the user may override, or <paramref name="defaultValue"/> when it isn't overridden.
		/// </summary>
		public virtual string GetOverrideableSetting(string key, string defaultValue)
		{
			return defaultValue;
		}

		/// <summary>
		/// Stores the update channel that overrides <paramref name="defaultChannel"/>.
		/// </summary>
		protected virtual void SetUpdateChannelOverride(string channel, string defaultChannel)
		{
		}

		/// <summary>
		/// Hands the appcast feed address to the updater.
		/// </summary>
		protected virtual void SetAppcastFeedUrl(Uri feedUrl)
		{
		}

		/// <summary>
		/// Hands the updater the feed address from the "AppcastFeedUrl" setting, when it is set.
		/// </summary>
		protected void UpdateAppcastFeedUrl()
		{
			var feedUrl = GetOverrideableSetting("AppcastFeedUrl", null);
			if (!string.IsNullOrEmpty(feedUrl))
				SetAppcastFeedUrl(new Uri(feedUrl));
		}

		#endregion

		#region Error Reports

		/// <summary>
		/// Attaches each open style sheet's current text to the report and, on a critical error, saves it to the recovery folder too.
		/// </summary>
		private void ErrorAgent_FillErrorReport(object sender, ErrorAgentEventArgs e)
		{
			foreach (var window in DocWorkspace.Instance.Windows)
				foreach (var tab in window.Tabs)
				{
					// A tab whose document failed to load has nothing to keep.
					var state = tab.Document?.VersionedState as StyleSheetState;
					if (state == null)
						continue;

					var fileName = e.Report.GenerateUniqueFileName(tab.Title, ".css");
					var data = state.ToByteArray(StyleSheetFileType);
					e.Report.AddAttachedFile(fileName, data);
					if (e.PathToRecoveryFiles != null)
						File.WriteAllBytes(Path.Combine(e.PathToRecoveryFiles, fileName), data);
				}
		}

		#endregion
	}
}
