namespace Skybound.Stylizer.UI
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Threading.Tasks;
	using ApplicationServices;
	using Responsive;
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

		#region Menus

		/// <summary>
		/// Fills the menu bar with the document, editing and window commands: each item's command goes
		/// to the active document window (or the workspace while none is open), to the checked tab of
		/// the active document dialog, to the focused view, or to the application.
		/// </summary>
		protected override void BuildMenuBar(XMenuBar menuBar, XDialog forDialog)
		{
			var window = XDialog.ActiveDocWindowOrWorkspaceResponder;
			var tab = Responder.Create(s => new Delegate[0], () => (XDialog.ActiveDocumentDialog as StylizerDialog)?.TabBar.CheckedButtonDocTabResponder);
			var application = Responder.Reflect(this);

			menuBar.MenuItems.Add(new XMenuItem("&File")
			{
				MenuItems =
				{
					new XMenuItem("&New", new KeyEquivalent(KeyModifiers.Command, Key.N)) { CommandName = "NewTab", CommandResponder = window },
					new XMenuItem("&Open...", new KeyEquivalent(KeyModifiers.Command, Key.O)) { CommandName = "OpenTab", CommandResponder = window },
					new XOpenRecentMenuItem { Text = "Open &Recent" },
					new XMenuItem { IsSeparator = true },
					new XMenuItem("&Close", new KeyEquivalent(KeyModifiers.Command, Key.W)) { CommandName = "Close", CommandResponder = tab },
					new XMenuItem("&Save", new KeyEquivalent(KeyModifiers.Command, Key.S)) { CommandName = "Save", CommandResponder = tab },
					new XMenuItem("Save &As...", new KeyEquivalent(KeyModifiers.Command | KeyModifiers.Shift, Key.S)) { CommandName = "SaveAs", CommandResponder = tab },
					new XMenuItem("Re&vert") { CommandName = "Revert", CommandResponder = tab },
					new XMenuItem { IsSeparator = true },
					new XMenuItem("Show in &Finder") { CommandName = "ShowInFileBrowser", CommandResponder = tab }
				}
			});

			// Without a responder, an item's command goes to the focused view.
			menuBar.MenuItems.Add(new XMenuItem("&Edit")
			{
				MenuItems =
				{
					new XMenuItem("&Undo", new KeyEquivalent(KeyModifiers.Command, Key.Z)) { CommandName = "Undo" },
					new XMenuItem("&Redo", new KeyEquivalent(KeyModifiers.Command | KeyModifiers.Shift, Key.Z)) { CommandName = "Redo" },
					new XMenuItem { IsSeparator = true },
					new XMenuItem("Cu&t", new KeyEquivalent(KeyModifiers.Command, Key.X)) { CommandName = "Cut" },
					new XMenuItem("&Copy", new KeyEquivalent(KeyModifiers.Command, Key.C)) { CommandName = "Copy" },
					new XMenuItem("&Paste", new KeyEquivalent(KeyModifiers.Command, Key.V)) { CommandName = "Paste" },
					new XMenuItem("Select &All", new KeyEquivalent(KeyModifiers.Command, Key.A)) { CommandName = "SelectAll" }
				}
			});

			menuBar.MenuItems.Add(new XMenuItem("&Window")
			{
				MenuItems =
				{
					new XMenuItem("&Minimize", new KeyEquivalent(KeyModifiers.Command, Key.M)) { CommandName = "MinimizeAll", CommandResponder = application },
					new XMenuItem("&Zoom") { CommandName = "ZoomAll", CommandResponder = application },
					new XMenuItem { IsSeparator = true },
					new XMenuItem("&Bring All to Front") { CommandName = "BringAllToFront", CommandResponder = application }
				}
			});
		}

		public override bool CanShowAbout()
		{
			return true;
		}

		/// <summary>
		/// Shows the product's name and version.
		/// </summary>
		public override bool ShowAbout()
		{
			XPlatform.Current.Message(AppInfo.ProductName + " " + AppInfo.ProductVersion, "About " + AppInfo.ProductName);
			return true;
		}

		#endregion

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

					var fileName = e.Report.GenerateUniqueFileName(tab.GetFileNameOrUntitled(), ".css");
					var data = state.ToByteArray(StyleSheetFileType);
					e.Report.AddAttachedFile(fileName, data);
					if (e.PathToRecoveryFiles != null)
						File.WriteAllBytes(Path.Combine(e.PathToRecoveryFiles, fileName), data);
				}
		}

		#endregion
	}
}
