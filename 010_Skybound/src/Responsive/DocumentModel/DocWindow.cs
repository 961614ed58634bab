using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;

#pragma warning disable 0419
// ReSharper disable CSharpWarnings::CS1574

namespace Skybound.Responsive.DocumentModel
{
	/// <summary>
	/// Represents a MultiDoc window in an application.
	/// </summary>
	/// <remarks>
	/// <para><see cref="DocWindow"/> is designed to accompany a <see cref="DocWorkspace"/>.  Some methods cannot be
	/// called unless a <see cref="DocWorkspaceHandler"/> has been associate with the <see cref="DocWorkspace"/> through
	/// the <see cref="DocWorkspace.Handler"/> property.</para>
	/// </remarks>
	public class DocWindow : Component, IResponder
	{
		/// <summary>
		/// Kept index-aligned with UIWindow.UITabs: every insert, move and remove below changes
		/// both lists at the same index.
		/// </summary>
		private readonly List<DocTab> _Tabs = new List<DocTab>();

		#region {ctor}()

		/// <summary>
		/// Initializes a new instance of <see cref="DocWindow"/>.
		/// </summary>
		public DocWindow()
		{
		}

		#endregion

		#region UIWindow

		private IDocUIWindow _UIWindow;

		/// <summary>
		/// Gets or sets the <see cref="IDocUIWindow"/> associated with this document.
		/// </summary>
		[CanBeNull]
		public IDocUIWindow UIWindow
		{
			get { return this._UIWindow; }
			set
			{
				this._UIWindow = value;
			}
		}

		#endregion

		#region Tabs

		/// <summary>
		/// Gets a list of uniquely identified documents that are currently associated with this window.
		/// </summary>
		public IReadOnlyList<DocTab> Tabs { get { return this._Tabs; } }


		/// <summary>
		/// Occurs when the value of the <see cref="Tabs"/> collection has changed.
		/// </summary>
		public event DocCollectionChangedEventHandler<DocTab> TabsCollectionChanged;


		private void OnTabsCollectionChanged(DocCollectionChangedEventArgs<DocTab> e)
		{
			if (this.TabsCollectionChanged != null)
				this.TabsCollectionChanged(this, e);
		}


		/// <summary>
		/// Requires UIWindow to be set. A null from CreateUITab means the window declined, and
		/// nothing has been added yet.
		/// </summary>
		private async Task<DocTab> CreateTab(DocFileType fileType, int insertAt, Func<DocTab, Task<bool>> onShow)
		{
			var uiTab = this.UIWindow.CreateUITab(fileType);
			if (uiTab == null)
				return null;

			var tab = new DocTab { Window = this };

			tab.UITab = uiTab;

			// The model list is updated before the UI list, and both before the event, so handlers
			// see the two lists consistent.
			this._Tabs.Insert(insertAt, tab);
			UIWindow.UITabs.Insert(insertAt, uiTab);

			uiTab.DocTab = tab;

			// Insert events give the new index with -1 as the old index; Remove events later use
			// the reverse.
			OnTabsCollectionChanged(new DocCollectionChangedEventArgs<DocTab>(
				DocCollectionAction.Insert, Tabs.IndexOf(tab), -1, tab ));

			// If showing fails, the tab is closed again. Should the close itself be refused (e.g.
			// the user cancels saving), the half-made tab is still returned rather than null.
			if (!await onShow(tab))
				return (await CloseTab(tab)) ? null : tab;

			return tab;
		}

		#endregion

		#region NewTab()

		/// <summary>
		/// Determines whether <see cref="NewTab()"/> may be successfully called at present.
		/// </summary>
		/// <returns>
		/// <c>true</c> if <see cref="NewTab()"/> may be called; otherwise, <c>false</c>.
		/// </returns>
		/// <remarks>
		/// <para>This method returns <c>false</c> if no <see cref="DocWorkspaceHandler"/> subclass has been
		/// associated with the <see cref="DocWorkspace.Handler"/> property.  The application must create such a
		/// subclass and create a <see cref="DocWorkspace"/> instance in order to be able to use this functionality.</para>
		/// </remarks>
		public bool CanNewTab()
		{
			return (
				this.UIWindow != null &&
				DocWorkspace.Handler != null &&
				!this.UIWindow.HasModalDialog );
		}


		/// <summary>
		/// Opens a new document of the default file type in a new tab.
		/// </summary>
		/// <returns>
		/// <c>true</c> if a new document was successfully created; otherwise, <c>false</c>.
		/// </returns>
		[Command]
		public async Task<bool> NewTab()
		{
			return (await NewTab(null)) != null;
		}


		/// <summary>
		/// Opens a new document of the specified file type in a new tab.
		/// </summary>
		/// <returns>
		/// The new <see cref="DocTab"/> instance, if a new document was successfully created; otherwise,
		/// <c>null</c> if the attempt was canceled or unsuccessful.
		/// </returns>
		public async Task<DocTab> NewTab(DocFileType fileType)
		{
			if (!CanNewTab())
				return null;

			// A null file type means the workspace default.
			if (fileType == null)
				fileType = DocWorkspace.DefaultFileType;

			// Appends at the end; the lambda runs only after the tab is inserted and linked to its
			// UI tab.
			return await CreateTab(fileType, Tabs.Count(), async tab =>
			{
				if (await tab.NewForFileType(fileType, true))
				{
					tab.UITab.Show();
					return true;
				}
				return false;
			});
		}
		#endregion

		#region OpenTab()

		/// <summary>
		/// Determines whether <see cref="OpenTab()"/> may be successfully called at present.
		/// </summary>
		/// <returns>
		/// <c>true</c> if <see cref="OpenTab()"/> may be called; otherwise, <c>false</c>.
		/// </returns>
		/// <remarks>
		/// <para>This method returns <c>false</c> if no <see cref="DocWorkspaceHandler"/> subclass has been
		/// associated with the <see cref="DocWorkspace.Handler"/> property.  The application must create such a
		/// subclass and create a <see cref="DocWorkspace"/> instance in order to be able to use this functionality.</para>
		/// </remarks>
		public bool CanOpenTab()
		{
			return (
				this.UIWindow != null &&
				DocWorkspace.Handler != null &&
				!this.UIWindow.HasModalDialog );
		}


		/// <summary>
		/// Opens an existing document in a new tab, following the user's preference using the
		/// <see cref="DocWorkspaceHandler.OnShowOpenDialog"/> method for the applicable <see cref="DocWindow"/>.
		/// </summary>
		/// <returns>
		/// <c>true</c> if an existing document was successfully opened; otherwise, <c>false</c>.
		/// </returns>
		[Command]
		public async Task<bool> OpenTab()
		{
			if (!CanOpenTab())
				return false;

			var eventArgs = new DocDialogEventArgs(null, DocWorkspace.Handler.FileTypes, CancellationToken.None);
			await DocWorkspace.Handler.OnShowOpenDialog(this, eventArgs);

			// Short-circuits, so a cancelled dialog never reaches OpenTab and its URI is never
			// read.
			return eventArgs.DialogResult == DocDialogResult.OK && await OpenTab(eventArgs.Uri, null) != null;
		}


		/// <summary>
		/// Opens the document at the specified URI in a new tab.
		/// </summary>
		/// <returns>
		/// The <see cref="DocTab"/> showing the document; otherwise, <c>null</c>.
		/// </returns>
		public Task<DocTab> OpenTab(Uri uri, DocFileType fallbackFileType)
		{
			return OpenTab(uri, fallbackFileType, -1, false, null);
		}


		/// <summary>
		/// Opens the document at the specified URI in a new tab, or reuses a tab which already shows it.
		/// </summary>
		/// <param name="uri">
		/// The <see cref="Uri"/> of the document to be opened.
		/// </param>
		/// <param name="fallbackFileType">
		/// A <see cref="DocFileType"/> instance representing the file type to use in the case that the correct file
		/// type cannot be determined from the specified <paramref name="uri"/>.  If this argument is
		/// <c>null</c>, the <see cref="DocWorkspace.DefaultFileType"/> file type is used.
		/// </param>
		/// <param name="insertAt">
		/// The 0-based index into the <see cref="Tabs"/> collection where the tab will be placed, or -1 to place it
		/// after the last tab.
		/// </param>
		/// <param name="dontBringToFront">
		/// If a tab is loaded with the specified <paramref name="uri"/> already, this argument indicates whether the
		/// tab should be made the foreground tab in the window.  The default value is false, meaning that the
		/// tab <em>will</em> be brought to the front.
		/// </param>
		/// <param name="optionalData">
		/// Optional data to be provided to the <see cref="DocTabUIDelegate.OnLoadDocument"/> implementation to assist
		/// with loading the document.  This argument may be <c>null</c>, which is specified to mean that no additional
		/// data is to be provided to the <see cref="DocTabUIDelegate.OnLoadDocument"/> implementation.
		/// </param>
		/// <returns>
		/// The <see cref="DocTab"/> showing the document; otherwise, <c>null</c>.
		/// </returns>
		public async Task<DocTab> OpenTab(
			[NotNull] Uri uri, [CanBeNull] DocFileType fallbackFileType, int insertAt, bool dontBringToFront,
				[CanBeNull] byte[] optionalData)
		{
			#region Require

			Require.NotNull(uri, "uri");
			// -1 means append; Tabs.Count is also allowed and means the same thing.
			Require.InRange(insertAt, insertAt >= -1 && insertAt <= Tabs.Count, "insertAt");

			#endregion

			if (!CanOpenTab())
				return null;

			// Resolved before the duplicate check, so a relative URI throws in FileTypeForUri even
			// when a tab for it is already open.
			var fileType = DocWorkspace.Handler.FileTypes.FileTypeForUri(
				uri, fallbackFileType ?? DocWorkspace.DefaultFileType );

			// Looks for a saved document already loaded from this URI; unsaved documents never
			// match, so opening the same path twice can yield two tabs.
			var existingTabIndex = Tabs.FindIndex(tab =>
				tab.Document != null &&
				tab.Document.IsDocumentForUri(uri) );

			if (existingTabIndex >= 0)
			{
				var existingTab = Tabs[existingTabIndex];

				// An existing tab is moved only when an explicit position is given; with -1 it
				// stays where it is.
				if (existingTabIndex != insertAt && insertAt >= 0)
					ReorderTab(existingTab, insertAt);

				if (!dontBringToFront)
					existingTab.BringToFront();

				return existingTab;
			}

			var createdTab = await CreateTab(
				fileType, insertAt == -1 ? Tabs.Count : insertAt,
				tab => {
					// The tab is named from the URI before loading, so it has a title while the
					// load runs; a directory-like URI gets "/".
					var fileName = uri.GetFileName();
					if (!String.IsNullOrEmpty(fileName))
						tab.UntitledFileName = fileName;
					else if (uri.ToStringOrLocalPath().EndsWith("/"))
						tab.UntitledFileName = "/";

					if (!dontBringToFront)
						tab.UITab.Show();
					return Task.FromResult(true);
				} );

			if (createdTab != null)
				await createdTab.OpenAsync(fileType, uri, optionalData, true, CancellationToken.None);
			return createdTab;
		}

		#endregion

		/// <summary>
		/// Moves the specified tab to the specified insertAt index.
		/// </summary>
		/// <param name="tab">
		/// A <see cref="DocTab"/> to reorder, of the tab instance being reordered.
		/// </param>
		/// <param name="insertAt">
		/// The 0-based index into the <see cref="Tabs"/> collection where the tab will be inserted.
		/// </param>
		/// <remarks>
		/// <para>If <paramref name="insertAt"/> exactly equals the number of tabs, the tab is inserted after the
		/// last tab.</para>
		/// </remarks>
		public void ReorderTab([NotNull] DocTab tab, int insertAt)
		{
			#region Require

			Require.NotNull(tab, "tab");
			// insertAt is read against the list before removal; Tabs.Count means after the last
			// tab.
			if (insertAt < 0 || insertAt > Tabs.Count)
				throw new ArgumentOutOfRangeException("insertAt");

			#endregion

			int removeAt = _Tabs.IndexOf(tab);
			if (removeAt == -1)
				throw new ArgumentException("tab");

			// Removing the tab shifts later indices down by one. For example, with 4 tabs, moving
			// tab 0 to insertAt 4 becomes Insert(3), the new last position.
			if (removeAt < insertAt)
				--insertAt;

			_Tabs.RemoveAt(removeAt);
			_Tabs.Insert(insertAt, tab);

			// The UI list gets the same remove and insert, relying on it matching _Tabs by index.
			UIWindow.UITabs.RemoveAt(removeAt);
			UIWindow.UITabs.Insert(insertAt, tab.UITab);

			OnTabsCollectionChanged(new DocCollectionChangedEventArgs<DocTab>(
				DocCollectionAction.Move, insertAt, removeAt, tab ));
		}


		#region OpenTabForUrl()

		/// <summary>
		/// Determines whether <see cref="OpenTabForUrl()"/> may be successfully called at present.
		/// </summary>
		/// <returns>
		/// <c>true</c> if <see cref="OpenTabForUrl()"/> may be called; otherwise, <c>false</c>.
		/// </returns>
		/// <remarks>
		/// <para>This method returns <c>false</c> if no <see cref="DocWorkspaceHandler"/> subclass has been
		/// associated with the <see cref="DocWorkspace.Handler"/> property.  The application must create such a
		/// subclass and create a <see cref="DocWorkspace"/> instance in order to be able to use this functionality.</para>
		/// </remarks>
		public bool CanOpenTabForUrl()
		{
			return (
				this.UIWindow != null &&
				DocWorkspace.Handler != null &&
				!this.UIWindow.HasModalDialog );
		}


		/// <summary>
		/// Opens an existing document in a new tab by asking the user for a URL, following the user's preference using
		/// the <see cref="DocWorkspaceHandler.OnShowOpenUrlDialog"/> method for the applicable <see cref="DocWindow"/>.
		/// </summary>
		/// <returns>
		/// <c>true</c> if an existing document was successfully opened; otherwise, <c>false</c>.
		/// </returns>
		public async Task<bool> OpenTabForUrl()
		{
			if (!CanOpenTabForUrl())
				return false;

			var eventArgs = new DocDialogEventArgs(null, DocWorkspace.Handler.FileTypes, CancellationToken.None);
			await DocWorkspace.Handler.OnShowOpenUrlDialog(this, eventArgs);

			return eventArgs.DialogResult == DocDialogResult.OK && await OpenTab(eventArgs.Uri, null) != null;
		}
		#endregion

		#region SaveAllTabs()

		/// <summary>
		/// Determines whether <see cref="SaveAllTabs()"/> may be successfully called at present.
		/// </summary>
		public bool CanSaveAllTabs()
		{
			return (
				this.UIWindow != null &&
				this.Tabs.Count > 0 &&
				!this.UIWindow.HasModalDialog );
		}


		/// <summary>
		/// Saves all tabs in this window if one or more tab has unsaved changes.
		/// </summary>
		[Command]
		public async Task<bool> SaveAllTabs()
		{
			if (!CanSaveAllTabs())
				return false;

			// Tabs with no document or no unsaved changes pass straight through; the rest are
			// brought forward one at a time and prompted. AllAsync is assumed to stop at the first
			// false, so a cancel ends the loop.
			return await Tabs.AllAsync(async tab =>
				!(tab.Document != null && tab.Document.HasUnsavedChanges) ||
					(tab.BringToFront() &&
					await tab.SaveChangesAlert()) );
		}
		#endregion


		#region CanCloseAllTabs(), CloseAllTabs()

		/// <summary>
		/// Determines whether <see cref="CloseAllTabs()"/> may be successfully called at present.
		/// </summary>
		/// <remarks>
		/// <para>Use <see cref="CanCloseAllTabs(IEnumerable{DocTab})"/> to check whether any <see cref="DocTab"/> object
		/// in a specified collection may be closed.</para>
		/// </remarks>
		public bool CanCloseAllTabs()
		{
			return CanCloseAllTabs(this.Tabs);
		}


		/// <summary>
		/// Determines whether any <see cref="DocTab"/> object in the given collection may be closed at present.
		/// </summary>
		public bool CanCloseAllTabs(IEnumerable<DocTab> tabs)
		{
			return (
				this.UIWindow != null &&
				tabs != null &&
				tabs.Any() &&
				!this.UIWindow.HasModalDialog );
		}


		/// <summary>
		/// Closes all open tabs after confirming any changes to open documents with the user.
		/// </summary>
		/// <returns>
		/// <c>true</c> if every document was successfully closed, or if all documents are saved or the user closes
		/// without saving; otherwise, <c>false</c> if any document fails to save or the user cancels the operation.
		/// </returns>
		[Command]
		public Task<bool> CloseAllTabs()
		{
			return CloseAllTabs(this.Tabs);
		}


		/// <summary>
		/// Closes all tabs in the specified collection after confirming any changes to open documents with the user.
		/// </summary>
		/// <returns>
		/// <c>true</c> if every document was successfully closed, or if all documents are saved or the user closes
		/// without saving; otherwise, <c>false</c> if any document fails to save or the user cancels the operation.
		/// </returns>
		public async Task<bool> CloseAllTabs(IEnumerable<DocTab> tabs)
		{
			// Every tab is prompted before any is closed, so a cancel part-way through leaves all
			// tabs open.
			if ((tabs == null || !CanCloseAllTabs(tabs)) ||
				!await SaveChangesAlertBeforeClose(tabs))
			{
				return false;
			}

			// A snapshot is taken because closing removes tabs from _Tabs, which may be the very
			// collection passed in.
			tabs.ToList().ForEach(CloseTabWithoutSaveChangesAlert);
			return true;
		}


		internal async Task<bool> CloseTab(DocTab tab)
		{
			#region Require

			Require.NotNull(tab, "tab");

			#endregion

			// A tab from another window, or one already closed, is refused with false rather than
			// throwing.
			if (!this.Tabs.Contains(tab))
				return false;

			if (tab.Document != null && !await tab.SaveChangesAlertBeforeClose())
				return false;

			CloseTabWithoutSaveChangesAlert(tab);
			return true;
		}


		internal void CloseTabWithoutSaveChangesAlert(DocTab tab)
		{
			#region Require

			Require.NotNull(tab, "tab");

			#endregion

			if (!this.Tabs.Contains(tab))
				return;

			var uiTab = tab.UITab;
			int removeAt = this.Tabs.IndexOf(tab);

			// The Remove event fires while the UI tab is still open and linked, so handlers can
			// still reach tab.UITab.
			_Tabs.Remove(tab);
			OnTabsCollectionChanged(new DocCollectionChangedEventArgs<DocTab>(
				DocCollectionAction.Remove, -1, removeAt, tab ));

			uiTab.CloseImmediately();
			UIWindow.UITabs.Remove(uiTab);

			// Both links are cut last so that neither object holds the other once the tab is gone.
			tab.UITab = null;
			uiTab.DocTab = null;
		}
		#endregion

		#region Close()

		/// <summary>
		/// Determines whether <see cref="Close()"/> may be successfully called at present.
		/// </summary>
		/// <remarks>
		/// <para>This method returns true when an <see cref="IDocUIWindow"/> has been associated with the
		/// <see cref="UIWindow"/> property and it shows no modal dialog; otherwise, this method returns false.</para>
		/// </remarks>
		public bool CanClose()
		{
			return (
				this.UIWindow != null &&
				!this.UIWindow.HasModalDialog );
		}


		/// <summary>
		/// Closes the <see cref="DocWindow"/> after confirming any changes to open documents with the user.
		/// </summary>
		/// <returns>
		/// <c>true</c> if every document was successfully closed, or if all documents are saved or the user closes
		/// without saving; otherwise, <c>false</c> if any document fails to save or the user cancels the operation.
		/// </returns>
		[Command]
		public async Task<bool> Close()
		{
			// Every tab is prompted before the UI window closes; a cancel or failed save leaves
			// the window open.
			var success = CanClose() && await SaveChangesAlertBeforeClose();

			if (success)
			{
				this.UIWindow.CloseImmediately();
				return true;
			}
			return false;
		}
		#endregion

		#region SaveChangesAlertBeforeClose()

		/// <summary>
		/// Asks the user whether to save, don't save or cancel, in all open tabs which have unsaved changes.
		/// </summary>
		/// <returns>
		/// <c>true</c> if the user chose to save the changed documents and they were saved successfully, or if the
		/// user chose to don't save; otherwise, <c>false</c> if the user chose to cancel.
		/// </returns>
		public Task<bool> SaveChangesAlertBeforeClose()
		{
			return SaveChangesAlertBeforeClose(this.Tabs);
		}


		/// <summary>
		/// Asks the user whether to save, don't save or cancel, in each tab in the specified collection which has
		/// unsaved changes.
		/// </summary>
		/// <returns>
		/// <c>true</c> if the user chose to save the changed documents and they were saved successfully, or if the
		/// user chose to don't save; otherwise, <c>false</c> if the user chose to cancel.
		/// </returns>
		public async Task<bool> SaveChangesAlertBeforeClose(IEnumerable<DocTab> tabs)
		{
			if (this.UIWindow == null)
				return false;
			// An empty or null collection needs no prompt and counts as success, though a missing
			// UIWindow is still a failure.
			if (tabs == null || !tabs.Any())
				return true;

			// Iterates over a copy so prompts that change Tabs do not disturb the enumeration.
			return await tabs.ToArray().AllAsync(async tab =>
				!(tab.Document != null && tab.Document.HasUnsavedChanges) ||
					IsDocumentOpenInAnotherWindow(tab) ||
					(tab.BringToFront() && await tab.SaveChangesAlert()) );
		}


		private static bool IsDocumentOpenInAnotherWindow(DocTab docTab)
		{
			if (docTab.Document != null)
			{
				// Only tabs in other windows count; a second tab on the same document in this
				// window does not skip the prompt.
				var openedTabs = from window in DocWorkspace.Instance.Windows
								 from tab in window.Tabs
								 where tab != docTab && tab.Window != docTab.Window &&
									 tab.Document == docTab.Document
								 select tab;
				return openedTabs.Any();
			}
			return false;
		}


		/// <summary>
		/// Closes the window without confirming any changes to open documents with the user.
		/// </summary>
		/// <returns>
		/// <c>true</c> if the window was closed; otherwise, <c>false</c>.
		/// </returns>
		public bool CloseWithoutSaveChangesAlert()
		{
			if (CanClose())
			{
				// Tabs are not removed from _Tabs here; whatever reacts to the UI window closing
				// must deal with them.
				this.UIWindow.CloseImmediately();
				return true;
			}
			return false;
		}
		#endregion

		#region IResponder Members

		/// <summary>
		/// Provides an enumerator of method references associated with a <see cref="IResponder"/> and
		/// a specified <see cref="MessageSignature"/> value.
		/// </summary>
		/// <param name="signature">
		/// A <see cref="MessageSignature"/> value.
		/// </param>
		/// <returns>
		/// An enumerator of method or property references with matching signatures.
		/// </returns>
		/// <remarks>
		/// <para>Application developers should override this method only to customize which message handlers
		/// a particular type should respond to.  To enumerate the standard message handlers (which are normally
		/// reflected out of a given instance), call the default implementation, <see cref="Responder.ReflectMessageHandlers"/>.</para>
		/// </remarks>
		IEnumerable<Delegate> IResponder.GetMessageHandlers(MessageSignature signature)
		{
			return Responder.ReflectMessageHandlers(this, signature);
		}


		/// <summary>
		/// Gets the <see cref="IResponder"/> instance that inherits message traffic
		/// from this instance; for example, a document window hands off traffic to the shared
		/// <see cref="DocWorkspace"/> instance.
		/// </summary>
		IResponder IResponder.NextResponder { get { return Responder.Reflect(DocWorkspace.Instance); } }

		#endregion
	}
}
