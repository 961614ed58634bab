using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Skybound.Responsive.Storage;

namespace Skybound.Responsive.DocumentModel
{
	/// <summary>
	///   Represents a document in a document-based application.
	/// </summary>
	public class DocTab
		: Component, IResponder
	{
		private DocWindow           _Window;
		private IDocUITab           _UITab;
		private DocDocument         _Document;
		private string              _Title;
		private string              _UntitledFileName;
		private Boolean InCommandScope;
		private Boolean _InDialogScope;
		private Action CancelAsyncOperationMethod;
		private Boolean _IsCredentialRequired;
		private Boolean _IsCertificateUntrusted;
		private DocTabLoadError     _LoadError;

		/// <summary>
		///   Initializes a new instance of the <see cref="DocTab"/> class.
		/// </summary>
		public DocTab ()
		{
			// initialize tab title
			this.UpdateTitle();
		}

		/// <summary>
		///   Gets the window that currently holds this tab.
		/// </summary>
		public DocWindow Window
		{
			get { return _Window; }
			internal set { _Window = value; }
		}

		/// <summary>
		///   Gets the UI associated with this tab.
		/// </summary>
		public IDocUITab UITab
		{
			get { return _UITab; }
			set { _UITab = value; }
		}

		/// <summary>
		///   Gets the document encapsulated by this tab.
		/// </summary>
		public DocDocument Document
		{
			get { return _Document; }
			private set
			{
				if (_Document != value)
				{
					// Detach from the old document first, or its change events would keep updating
					// this tab's title.
					if (_Document != null)
					{
						_Document.HasUnsavedChangesChanged -= Document_HasUnsavedChangesChanged;
						_Document.LoadUriChanged           -= Document_LoadUriChanged;
					}
					_Document = value;
					if (_Document != null)
					{
						_Document.HasUnsavedChangesChanged += Document_HasUnsavedChangesChanged;
						_Document.LoadUriChanged           += Document_LoadUriChanged;
					}
					// The title depends on the document, so OnDocumentChanged also refreshes it.
					OnDocumentChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		///   Occurs when the <see cref="Document"/> property changes.
		/// </summary>
		public event EventHandler DocumentChanged;

		/// <summary>
		///   Raises the <see cref="DocumentChanged"/> event.
		/// </summary>
		/// <param name="e">
		///   An <see cref="EventArgs"/> that contains the event data.
		/// </param>
		protected virtual void OnDocumentChanged(EventArgs e)
		{
			if (DocumentChanged != null)
				DocumentChanged(this, e);

			UpdateTitle();
		}

		// document state change handler
		private void Document_HasUnsavedChangesChanged (object sender, EventArgs e)
		{
			UpdateTitle();
		}

		// document state change handler
		private void Document_LoadUriChanged (object sender, EventArgs e)
		{
			UpdateTitle();
		}

		/// <summary>
		///   Gets the URL the current document was loaded from.
		/// </summary>
		public Uri LoadUri
		{
			get { return NullSafe.IfNotNull(Document, doc => doc.LoadUri); }
		}

		/// <summary>
		///   Gets the URL the current document should be saved to.
		/// </summary>
		public Uri SaveUri
		{
			get { return NullSafe.IfNotNull(Document, doc => doc.SaveUri); }
		}

		/// <summary>
		///   Gets the file name part of <see cref="Document"/>'s Uri or
		///   the value of <see cref="UntitledFileName"/> if the document is
		///   not bound to a file.
		/// </summary>
		public String GetFileNameOrUntitled ()
		{
			var fileName = LoadUri.GetFileName();
			if (!string.IsNullOrEmpty(fileName))
			{
				// A remote URL with a query string gets a trailing "?", so "a.xml?x=1" shows as
				// "a.xml?" and is told apart from the plain file name.
				return
					fileName +
					(
						LoadUri != null && !LoadUri.IsFile && !string.IsNullOrEmpty(LoadUri.Query)
							? "?"
							: String.Empty
					);
			}
			else
			{
				return UntitledFileName;
			}
		}

		/// <summary>
		///   Gets the document title of the DocTab.
		/// </summary>
		public String Title
		{
			// Never returns null; an unset title reads as an empty string.
			get { return _Title ?? String.Empty; }
			private set
			{
				// Empty and null are stored the same way, so switching between them raises no
				// TitleChanged.
				if (value == String.Empty)
					value = null;

				if (_Title != value)
				{
					_Title = value;
					OnTitleChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		///   Occurs when the <see cref="Title"/> property changes.
		/// </summary>
		public event EventHandler TitleChanged;

		/// <summary>
		///   Raises the <see cref="TitleChanged"/> event.
		/// </summary>
		/// <param name="e">
		///   An <see cref="EventArgs"/> that contains the event data.
		/// </param>
		protected virtual void OnTitleChanged(EventArgs e)
		{
			if (TitleChanged != null)
				TitleChanged(this, e);
		}

		// updates the title
		private void UpdateTitle ()
		{
			// For example, a document loaded from "report.xml" with changes gives "report.xml*";
			// an unbound unchanged document gives "Untitled".
			Title =
				GetFileNameOrUntitled() +
				(NullSafe.IfNotNull(Document, doc => doc.HasUnsavedChanges) ? "*" : "");
		}

		/// <summary>
		///   Gets or sets the value displayed to the end-user to represent an
		///   untitled document.
		/// </summary>
		public String UntitledFileName
		{
			get { return _UntitledFileName ?? "Untitled"; }
			set
			{
				// Compare the effective values, so replacing null with "Untitled" does not refresh
				// the title.
				string oldValue = UntitledFileName;
				_UntitledFileName = value;

				if (oldValue != UntitledFileName)
					UpdateTitle();
			}
		}

		private IDisposable AcquireCommandScope ()
		{
			// Commands are not reentrant. A second New, Open or Revert while one is running
			// throws, so callers check the Can* methods first; a Save keeps the running scope.
			if (InCommandScope)
				throw new InvalidOperationException();

			InCommandScope = true;

			return Anonymous.Disposable(() => InCommandScope = false);
		}

		private IDisposable EnterDialogScope ()
		{
			// Dialog scopes do not nest; entering one while another is open throws.
			if (_InDialogScope)
				throw new InvalidOperationException();

			_InDialogScope = true;

			return Anonymous.Disposable(() => _InDialogScope = false);
		}

		private Boolean InDialogScope
		{
			get
			{
				if (_InDialogScope)
					return true;

				// A modal dialog on the owning window also counts as a dialog scope, even when it
				// was not opened through this tab.
				return NullSafe.IfNotNull(NullSafe.IfNotNull(Window, w => w.UIWindow), ui => ui.HasModalDialog);
			}
		}

		private IDisposable EnterAsyncOperation (Action onCancel)
		{
			Require.NotNull(onCancel, "onCancel");

			// Only one asynchronous operation per tab at a time; nesting throws instead of
			// overwriting the cancel delegate of the running one.
			if (InAsyncOperation)
				throw new InvalidOperationException();

			// The cancel delegate doubles as the "operation running" flag, so InAsyncOperation
			// turns true the moment it is stored.
			CancelAsyncOperationMethod = onCancel;
			OnInAsyncOperationChanged(EventArgs.Empty);

			return Anonymous.Disposable(() =>
			{
				// The operation may already have been cancelled by CancelAsyncOperation, which
				// clears the delegate and raises the event itself. This check keeps the event from
				// firing a second time on dispose.
				if (CancelAsyncOperationMethod != null)
				{
					CancelAsyncOperationMethod = null;
					OnInAsyncOperationChanged(EventArgs.Empty);
				}
			});
		}

		/// <summary>
		///   Gets a value indicating whether an asynchronous operation is ongoing.
		/// </summary>
		public Boolean InAsyncOperation
		{
			get { return CancelAsyncOperationMethod != null; }
		}

		private static readonly Object InAsyncOperationChangedEvent = new Object();

		/// <summary>
		///   Occurs when the <see cref="InAsyncOperation"/> property changes.
		/// </summary>
		public event EventHandler InAsyncOperationChanged
		{
			add    { Events.AddHandler(InAsyncOperationChangedEvent, value); }
			remove { Events.RemoveHandler(InAsyncOperationChangedEvent, value); }
		}

		/// <summary>
		///   Raises the <see cref="InAsyncOperation"/> event.
		/// </summary>
		/// <param name="e">
		///   An <see cref="EventArgs"/> that contains the event data.
		/// </param>
		protected virtual void OnInAsyncOperationChanged (EventArgs e)
		{
			var handler = Events[InAsyncOperationChangedEvent] as EventHandler;
			if (handler != null)
				handler(this, e);
		}

		/// <summary>
		///   Cancels the current asynchronous operation. If no operation is
		///   ongoing, this method has no effect.
		/// </summary>
		public void CancelAsyncOperation ()
		{
			var cancelAsyncOperation = CancelAsyncOperationMethod;
			// Only the caller that swaps the stored cancel delegate for null raises the change
			// event and runs the delegate. Two concurrent calls therefore cancel once. The
			// disposer from EnterAsyncOperation then sees null and stays silent.
			if (cancelAsyncOperation != null && Interlocked.CompareExchange(ref CancelAsyncOperationMethod, null, cancelAsyncOperation) == cancelAsyncOperation)
			{
				OnInAsyncOperationChanged(EventArgs.Empty);
				cancelAsyncOperation();
			}
		}

		/// <summary>
		///   Determines whether a save changes alert can currently be initiated.
		/// </summary>
		public Boolean CanSaveChangesAlert ()
		{
			return !InAsyncOperation && !InDialogScope;
		}

		/// <summary>
		///   Shows "Save Changes" confirmation dialog.
		/// </summary>
		public async Task<Boolean> SaveChangesAlert ()
		{
			// Returning false here makes the calling command stop, as if the user had cancelled.
			if (!CanSaveChangesAlert())
				return false;

			// With no document or no changes there is nothing to lose, so the caller may proceed.
			if (Document != null && Document.HasUnsavedChanges)
			{
				var ea = new DocAlertEventArgs(new Uri(GetFileNameOrUntitled(), UriKind.Relative), DocAlertMessage.AskSaveChanges, null, CancellationToken.None);
				await OnShowAlert(ea);

				// Yes saves and reports the save outcome. No discards and returns true. Any other
				// result, such as Cancel, returns false and aborts the caller.
				if (ea.DialogResult == DocDialogResult.Yes)
					return await Save();
				else
					return (ea.DialogResult == DocDialogResult.No);
			}
			else
				return true;
		}

		/// <summary>
		///   Asynchronously determines whether the user should be asked to save changes before
		///   closing the tab.
		/// </summary>
		/// <returns>
		///   A <see cref="Task&lt;Boolean&gt;" /> that can be awaited to determine whether an
		///   alert should be shown.
		/// </returns>
		public Task<Boolean> SaveChangesAlertBeforeClose ()
		{
			// don't save if the document isn't modified
			if (Document == null || !Document.HasUnsavedChanges)
				return Task.FromResult(true);

			// don't save until the last view of this document goes away
			if (DocWorkspace.Instance.Windows.SelectMany(w => w.Tabs).Any(other => other != this && other.Document == Document))
				return Task.FromResult(true);

			// save
			return SaveChangesAlert();
		}

		/// <summary>
		///   Occurs when the user should be notified about an outcome or
		///   asked a yes/no/cancel question.
		/// </summary>
		public event AsyncEventHandler<DocAlertEventArgs> ShowAlert;

		/// <summary>
		///   Raises the <see cref="ShowAlert"/> event.
		/// </summary>
		/// <param name="e">
		///   A <see cref="DocAlertEventArgs"/> that contains the event data.
		/// </param>
		protected virtual async Task OnShowAlert(DocAlertEventArgs e)
		{
			using (EnterDialogScope())
			{
				await AsyncEventHandler.Run(ShowAlert, this, e);

				// The workspace handler is the fallback. It is asked only when the token is not
				// cancelled, no tab handler set a result, and a handler is registered.
				if (! (e.CancellationToken.IsCancellationRequested || e.DialogResult != default(DocDialogResult) || DocWorkspace.Handler == null))
				{
					await DocWorkspace.Handler.OnShowAlert(this, e);
				}
			}
		}

		/// <summary>
		///   Determines whether a new tab for a new docment can currently be initialized.
		/// </summary>
		public Boolean CanNew ()
		{
			return
				!InAsyncOperation &&
				!InDialogScope;
		}

		/// <summary>
		///   Asynchronously prompts the user to save changes and then loads a new document.
		/// </summary>
		/// <returns>
		///   A <see cref="Task&lt;Boolean&gt;" /> that can be awaited to determine whether the
		///   command completed successfully.
		/// </returns>
		[Command]
		public Task<Boolean> New ()
		{
			return NewForFileTypePrivate(true, null, false, CancellationToken.None);
		}

		/// <summary>
		///   Asynchronously loads a new document.
		/// </summary>
		/// <param name="defaultFileType">
		///   The default file type to start the document in.
		/// </param>
		/// <param name="noSaveAlert">
		///   Suppresses the "Save Changes?" alert.
		/// </param>
		/// <returns>
		///   A <see cref="Task&lt;Boolean&gt;" /> that can be awaited to determine whether the
		///   command completed successfully.
		/// </returns>
		public Task<Boolean> New (DocFileType defaultFileType, Boolean noSaveAlert)
		{
			return NewForFileTypePrivate(true, defaultFileType, noSaveAlert, CancellationToken.None);
		}

		/// <summary>
		///   Asynchronously loads a new document for a specific file type.
		/// </summary>
		/// <param name="requiredFileType">
		///   The file type to start the document in.
		/// </param>
		/// <param name="noSaveAlert">
		///   Suppresses the "Save Changes?" alert.
		/// </param>
		/// <returns>
		///   A <see cref="Task&lt;Boolean&gt;" /> that can be awaited to determine whether the
		///   command completed successfully.
		/// </returns>
		public Task<Boolean> NewForFileType (DocFileType requiredFileType, Boolean noSaveAlert)
		{
			Require.NotNull(requiredFileType, "requiredFileType");

			return NewForFileTypePrivate(false, requiredFileType, noSaveAlert, CancellationToken.None);
		}

		private async Task<Boolean> NewForFileTypePrivate (Boolean chooseFileType, DocFileType fileType, Boolean noSaveAlert, CancellationToken cancellationToken)
		{
			if (!chooseFileType)
			{
				Require.NotNull(fileType, "fileType");
			}

			if (!CanNew())
				return false;

			using (AcquireCommandScope())
			{
				// clear load error
				LoadError = null;

				// prevent loss of data if changes were made
				if (!noSaveAlert && !(await SaveChangesAlert()))
					return false;

				// allow the user to select a file type
				if (chooseFileType)
				{
					// The dialog starts with the requested type, or the workspace default when
					// none was given.
					var chooseTypeEA = new DocFileTypeEventArgs(null, cancellationToken)
					{
						FileType = fileType ?? DocWorkspace.DefaultFileType,
					};
					await OnChooseNewFileType(chooseTypeEA);
					if (cancellationToken.IsCancellationRequested)
						return false;

					fileType = chooseTypeEA.FileType;
				}

				// A type chooser may clear the type; with no type there is nothing to create.
				if (fileType == null)
					return false;

				// prepare a default file
				var request = new DocAsyncRequestEventArgs(null, null, fileType, cancellationToken);
				await OnCreateVersionedState(request);
				// A document is created only when a handler marked the request handled and
				// supplied a state.
				if (cancellationToken.IsCancellationRequested || !request.Handled || request.VersionedState == null)
				    return false;

				// start up
				Document = new DocDocument(request.VersionedState, request.FileType, null);
				UpdateTitle();
				return true;
			}
		}

		/// <summary>
		///   Occurs when the user should select a file type.
		/// </summary>
		public event AsyncEventHandler<DocFileTypeEventArgs> ChooseNewFileType;

		/// <summary>
		///   Raises the <see cref="ChooseNewFileType"/> event.
		/// </summary>
		/// <param name="e">
		///   A <see cref="DocFileTypeEventArgs"/> that contains the event data.
		/// </param>
		protected virtual async Task OnChooseNewFileType(DocFileTypeEventArgs e)
		{
			using (EnterDialogScope())
			{
				await AsyncEventHandler.Run(ChooseNewFileType, this, e);
			}
		}

		/// <summary>
		///   Occurs when the default document state is needed.
		/// </summary>
		public event AsyncEventHandler<DocAsyncRequestEventArgs> CreateVersionedState;

		/// <summary>
		///   Raises the <see cref="CreateVersionedState"/> event.
		/// </summary>
		/// <param name="e">
		///   A <see cref="DocAsyncRequestEventArgs"/> that contains the event data.
		/// </param>
		protected virtual async Task OnCreateVersionedState(DocAsyncRequestEventArgs e)
		{
			await AsyncEventHandler.Run(CreateVersionedState, this, e);

			// The workspace handler is used only when no tab handler took the request. Handled is
			// set only if it returns a state.
			if (! e.Handled && DocWorkspace.Handler != null)
			{
				e.VersionedState = await DocWorkspace.Handler.CreateVersionedState(e.Data, e.FileType);
				e.Handled = (e.VersionedState != null);
			}
		}

		/// <summary>
		///   Determines whether the tab is a valid target for open commands.
		/// </summary>
		public Boolean CanOpen ()
		{
			return
				UITab != null && UITab.FileTypes.Any() &&
				!InAsyncOperation &&
				!InDialogScope;
		}

		/// <summary>
		///   Asynchronously prompts the user to save changes and then opens a document using a file open dialog.
		/// </summary>
		/// <returns>
		///   A <see cref="Task&lt;Boolean&gt;" /> that can be awaited to determine whether the
		///   command completed successfully.
		/// </returns>
		[Command]
		public Task<Boolean> Open ()
		{
			return OpenOrRevertAsyncPrivate(
				dialogKind:           OpenDialogKind.FileSystem,
				fileType:             null,
				url:                  null,
				optionalData:         null,
				isRevert:             false,
				noSaveAlert:          false,
				cancellationToken:    CancellationToken.None
			);
		}

		/// <summary>
		///   Asynchronously opens a document using a file open dialog.
		/// </summary>
		/// <param name="defaultUrl">
		///   The default URL to show in the dialog.
		/// </param>
		/// <param name="noSaveAlert">
		///   Suppresses the "Save Changes?" alert.
		/// </param>
		/// <returns>
		///   A <see cref="Task&lt;Boolean&gt;" /> that can be awaited to determine whether the
		///   command completed successfully.
		/// </returns>
		public Task<Boolean> Open (Uri defaultUrl, Boolean noSaveAlert)
		{
			return OpenOrRevertAsyncPrivate(
				dialogKind:           OpenDialogKind.FileSystem,
				fileType:             null,
				url:                  defaultUrl,
				optionalData:         null,
				isRevert:             false,
				noSaveAlert:          noSaveAlert,
				cancellationToken:    CancellationToken.None
			);
		}

		/// <summary>
		///   Determines whether the tab is a valid target for open URL commands.
		/// </summary>
		public Boolean CanOpenUrl ()
		{
			return
				UITab != null && UITab.FileTypes.Any() &&
				!InAsyncOperation &&
				!InDialogScope;
		}

		/// <summary>
		///   Asynchronously prompts the user to save changes and then opens a document using an open URL dialog.
		/// </summary>
		/// <returns>
		///   A <see cref="Task&lt;Boolean&gt;" /> that can be awaited to determine whether the
		///   command completed successfully.
		/// </returns>
		[Command]
		public Task<Boolean> OpenUrl ()
		{
			return OpenOrRevertAsyncPrivate(
				dialogKind:           OpenDialogKind.Url,
				fileType:             null,
				url:                  null,
				optionalData:         null,
				isRevert:             false,
				noSaveAlert:          false,
				cancellationToken:    CancellationToken.None
			);
		}

		/// <summary>
		///   Asynchronously opens a document using an open URL dialog.
		/// </summary>
		/// <param name="defaultUrl">
		///   The default URL to show in the dialog.
		/// </param>
		/// <param name="noSaveAlert">
		///   Suppresses the "Save Changes?" alert.
		/// </param>
		/// <returns>
		///   A <see cref="Task&lt;Boolean&gt;" /> that can be awaited to determine whether the
		///   command completed successfully.
		/// </returns>
		public Task<Boolean> OpenUrl (Uri defaultUrl, Boolean noSaveAlert)
		{
			return OpenOrRevertAsyncPrivate(
				dialogKind:           OpenDialogKind.Url,
				fileType:             null,
				url:                  defaultUrl,
				optionalData:         null,
				isRevert:             false,
				noSaveAlert:          noSaveAlert,
				cancellationToken:    CancellationToken.None
			);
		}

		/// <summary>
		///   Asynchronously opens a document.
		/// </summary>
		/// <param name="requiredFileType">
		///   The file type to start the document in.
		/// </param>
		/// <param name="requiredUrl">
		///   The URL of the document to load.
		/// </param>
		/// <param name="optionalData">
		///   Optional, externally-loaded data to associate with the document.
		/// </param>
		/// <param name="noSaveAlert">
		///   Suppresses the "Save Changes?" alert.
		/// </param>
		/// <param name="cancellationToken">
		///   Specifies a mechanism for canceling the asynchronous operation.
		/// </param>
		/// <returns>
		///   A <see cref="Task&lt;Boolean&gt;" /> that can be awaited to determine whether the
		///   command completed successfully.
		/// </returns>
		public Task<Boolean> OpenAsync (DocFileType requiredFileType, Uri requiredUrl, byte[] optionalData, Boolean noSaveAlert, CancellationToken cancellationToken)
		{
			Require.NotNull(requiredFileType, "requiredFileType");
			Require.NotNull(requiredUrl, "requiredUrl");

			return OpenOrRevertAsyncPrivate(
				dialogKind:        OpenDialogKind.None,
				fileType:          requiredFileType,
				url:               requiredUrl,
				optionalData:      optionalData,
				isRevert:          false,
				noSaveAlert:       noSaveAlert,
				cancellationToken: cancellationToken
			);
		}

		/// <summary>
		///   Determines whether the document can currently be reverted.
		/// </summary>
		public Boolean CanRevert ()
		{
			return
				UITab != null &&
				!InAsyncOperation &&
				!InDialogScope &&
				LoadUri != null &&
				Document != null;
		}

		/// <summary>
		///   Asynchronously prompts the user to save changes and then reverts the document.
		/// </summary>
		/// <returns>
		///   A <see cref="Task&lt;Boolean&gt;" /> that can be awaited to determine whether the
		///   command completed successfully.
		/// </returns>
		[Command]
		public Task<Boolean> Revert ()
		{
			if (!CanRevert())
				return Task.FromResult(false);

			return OpenOrRevertAsyncPrivate(
				dialogKind:           OpenDialogKind.None,
				fileType:             Document.FileType,
				url:                  Document.LoadUri,
				optionalData:         null,
				isRevert:             true,
				noSaveAlert:          false,
				cancellationToken:    CancellationToken.None
			);
		}

		/// <summary>
		///   Determines whether the document can currently be reverted with a file load dialog.
		/// </summary>
		public Boolean CanRevertTo ()
		{
			return
				UITab != null &&
				!InAsyncOperation &&
				!InDialogScope &&
				Document != null;
		}

		/// <summary>
		///   Asynchronously prompts the user to save changes and then reverts the document using a
		///   file load dialog.
		/// </summary>
		/// <returns>
		///   A <see cref="Task&lt;Boolean&gt;" /> that can be awaited to determine whether the
		///   command completed successfully.
		/// </returns>
		[Command]
		public Task<Boolean> RevertTo ()
		{
			if (!CanRevertTo())
				return Task.FromResult(false);

			return OpenOrRevertAsyncPrivate(
				dialogKind:           OpenDialogKind.FileSystem,
				fileType:             Document.FileType,
				url:                  Document.LoadUri,
				optionalData:         null,
				isRevert:             true,
				noSaveAlert:          false,
				cancellationToken:    CancellationToken.None
			);
		}

		/// <summary>
		///   Asynchronously reverts a document.
		/// </summary>
		/// <param name="optionalData">
		///   Optional, externally-loaded data to associate with the document.
		/// </param>
		/// <param name="noSaveAlert">
		///   Suppresses the "Save Changes?" alert.
		/// </param>
		/// <param name="cancellationToken">
		///   Specifies a mechanism for canceling the asynchronous operation.
		/// </param>
		/// <returns>
		///   A <see cref="Task&lt;Boolean&gt;" /> that can be awaited to determine whether the
		///   command completed successfully.
		/// </returns>
		public Task<Boolean> RevertAsync (byte[] optionalData, Boolean noSaveAlert, CancellationToken cancellationToken)
		{
			return OpenOrRevertAsyncPrivate(
				dialogKind:           OpenDialogKind.None,
				fileType:             Document.FileType,
				url:                  Document.LoadUri,
				optionalData:         optionalData,
				isRevert:             true,
				noSaveAlert:          noSaveAlert,
				cancellationToken:    cancellationToken
			);
		}

		// describes the dialog displayed by OpenOrRevertAsync
		private enum OpenDialogKind
		{
			None,
			FileSystem,
			Url,
		}

		private async Task<Boolean> OpenOrRevertAsyncPrivate (OpenDialogKind dialogKind, DocFileType fileType, Uri url, byte[] optionalData, Boolean isRevert, Boolean noSaveAlert, CancellationToken cancellationToken)
		{
			if (dialogKind == OpenDialogKind.None)
			{
				Require.NotNull(fileType, "fileType");
				Require.NotNull(url, "url");
			}

			// Revert and RevertTo also go through CanOpen here, so they need the UI tab to offer
			// at least one file type.
			if (!CanOpen())
				return false;

			using (AcquireCommandScope())
			{
				// clear load error
				LoadError = null;

				// prevent loss of data if changes were made
				if (!noSaveAlert)
				{
					if (isRevert)
					{
						// A revert never saves; it only asks whether unsaved changes may be
						// dropped. Any answer but Cancel proceeds.
						if (Document.HasUnsavedChanges)
						{
							var ea = new DocAlertEventArgs(LoadUri ?? new Uri(GetFileNameOrUntitled(), UriKind.Relative), DocAlertMessage.AskDiscardChanges, null, cancellationToken);
							await OnShowAlert(ea);

							if (cancellationToken.IsCancellationRequested || ea.DialogResult == DocDialogResult.Cancel)
								return false;
						}
					}
					else
					{
						if (!(await SaveChangesAlert()))
							return false;
					}
				}

				// allow the user to select a file to load
				if (dialogKind == OpenDialogKind.FileSystem || dialogKind == OpenDialogKind.Url)
				{
					var ea = new DocDialogEventArgs(url, UITab.FileTypes, cancellationToken);
					if (dialogKind == OpenDialogKind.Url)
						await OnShowOpenUrlDialog(ea);
					else
						await OnShowOpenDialog(ea);

					// An empty URI or any result other than OK ends the command without loading.
					if (cancellationToken.IsCancellationRequested || ea.DialogResult != DocDialogResult.OK || ea.Uri == null)
						return false;

					url = ea.Uri;
				}

				// open existing tab for the same document
				if (!isRevert)
				{
					// Opening a URL already shown in some tab reuses that tab's document instead
					// of loading a second copy. If that tab is this one, nothing changes and the
					// call counts as success.
					var preExistingTab = DocWorkspace.Instance.TabsForDocumentUri(url).FirstOrDefault();
					if (preExistingTab != null)
					{
						// share the document of the existing tab
						if (preExistingTab != this)
						{
							Document = preExistingTab.Document;
							UpdateTitle();
						}
						return true;
					}
				}

				// allow the user to select a file type
				if (fileType == null)
				{
					// The first guess at the type comes from the URL, falling back to the first
					// registered type. ResolveFileType handlers may replace it.
					var initialType = NullSafe.IfNotNull(DocWorkspace.Handler, h => h.FileTypes.FileTypeForUri(url, h.FileTypes.FirstOrDefault()));
					var chooseTypeEA = new DocFileTypeEventArgs(url, cancellationToken)
					{
						FileType = initialType,
					};
					OnResolveFileType(chooseTypeEA);
					if (cancellationToken.IsCancellationRequested)
						return false;

					fileType = chooseTypeEA.FileType;
				}

				// An unresolved type falls back to the workspace default, so loading always has a
				// type.
				if (fileType == null)
					fileType = DocWorkspace.DefaultFileType;

				// begin asynchronous block
				var cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
				Exception exception;

				Storage.StorageObserver observer;

				using (EnterAsyncOperation(cancellationSource.Cancel))
				{
					try
					{
						// open the file
						var service = StorageService.FromScheme(url.Scheme);
						if (service == null)
							throw new IOException("URLs prefixed with " + url.Scheme + "://" + " cannot be opened.");

						// For services that need a connection, path and query are left out, so the
						// URI names only the server. Login and fragment are still carried over.
						var originUri = new UriBuilder(url.Scheme, url.Host, url.Port)
						{
							UserName = url.UserInfoLoginEscaped(),
							Path     = service.IsConnectionRequired ? "" : url.GetComponents(UriComponents.Path,  UriFormat.UriEscaped),
							Query    = service.IsConnectionRequired ? "" : url.GetComponents(UriComponents.Query, UriFormat.UriEscaped),
							Fragment = url.FragmentEscapedWithoutHash(),
						}.Uri;

						var service2 = StorageService.FromScheme(url.Scheme);
						// A document is given a save target only when its scheme's service can
						// upload. Otherwise SaveUri stays null and a save has to ask for a
						// location.
						var uploadFileSupported = service2.Supports("UploadFile");

						// download if there is no cached data
						if (optionalData == null)
						{
							// Credential and certificate prompts from the storage service are
							// routed to this tab's events while the observer is subscribed.
							observer = new Storage.StorageObserver(
								originUri,
								null,
								null,
								async (s, e)  => await OnCredentialRequired(e),
								async (s, e)  => await OnCredentialValidated(e),
								async (s, e)  => await OnCertificateUntrusted(e),
								null,
								null
							);

							using (await service2.SubscribeAsync(observer))
							{
							optionalData = await service2.UsingConnectionReferenceAsync(
								originUri,
								cancellationToken,
								async connection =>
								{
									cancellationSource.Token.ThrowIfCancellationRequested();
									// Connection-based services take a server path; the others
									// take the full URL string or local path.
									var serverPath =
										service2.IsConnectionRequired
											? url.GetServerSavePath()
											: url.ToStringOrLocalPath();

									return (await connection.DownloadFile(serverPath, cancellationSource.Token));
								}
							);
							};
						}

						// A cancel that arrives after the download finished still stops the load
						// before any state changes.
						cancellationSource.Token.ThrowIfCancellationRequested();

						// prepare the document state
						var request = new DocAsyncRequestEventArgs(url, optionalData, fileType, cancellationToken);
						await OnCreateVersionedState(request);
						if (cancellationToken.IsCancellationRequested || !request.Handled || request.VersionedState == null)
						    return false;

						// start up
						var newLoadUri = isRevert ? LoadUri : url;
						Document = new DocDocument(request.VersionedState, fileType, newLoadUri)
						{
							SaveUri = isRevert ? SaveUri : (uploadFileSupported ? newLoadUri : null),
						};
						// The new state differs from what is stored at LoadUri, so the document is
						// marked unsaved. This happens when a revert reads from a different URL.
						if (!DocDocument.AreDocumentUrisEqual(url, LoadUri))
							Document.SetUnsaved();

						UpdateTitle();

						// reload other tabs if we are reverting
						if (isRevert)
						{
							// After a revert, every other tab on the same URI is switched to the
							// new document so all views show the reverted state.
							foreach (var otherTab in DocWorkspace.Instance.TabsForDocumentUri(Document.LoadUri))
							{
								if (otherTab != this)
								{
									otherTab.Document = Document;
									otherTab.UpdateTitle();
								}
							}
						}
						return true;
					}
					catch (Exception ex)
					{
						exception = ex;
					}
					// END asynchronous block
				}

				if (exception != null)
				{
					// The error keeps a retry delegate that reruns the same open with externally
					// supplied data and no cancellation token.
					LoadError = new DocTabLoadError(url, fileType, exception.Message, exception,
						async data => await OpenOrRevertAsyncPrivate(dialogKind, fileType, url, data, isRevert, noSaveAlert, CancellationToken.None));
				}
				// Reached only after an exception or an early exit; success returns inside the
				// try.
				return false;
			}
		}

		/// <summary>
		///   Occurs when the user should select a document to open.
		/// </summary>
		public event AsyncEventHandler<DocDialogEventArgs> ShowOpenDialog;

		/// <summary>
		///   Raises the <see cref="ShowOpenDialog"/> event.
		/// </summary>
		/// <param name="e">
		///   A <see cref="DocDialogEventArgs"/> that contains the event data.
		/// </param>
		protected virtual async Task OnShowOpenDialog(DocDialogEventArgs e)
		{
			using (EnterDialogScope())
			{
				await AsyncEventHandler.Run(ShowOpenDialog, this, e);

				if (e.DialogResult == DocDialogResult.None && DocWorkspace.Handler != null)
				{
					await DocWorkspace.Handler.OnShowOpenDialog(this, e);
				}
			}
		}

		/// <summary>
		///   Occurs when the user should select a remote document to open.
		/// </summary>
		public event AsyncEventHandler<DocDialogEventArgs> ShowOpenUrlDialog;

		/// <summary>
		///   Raises the <see cref="ShowOpenUrlDialog"/> event.
		/// </summary>
		/// <param name="e">
		///   A <see cref="DocDialogEventArgs"/> that contains the event data.
		/// </param>
		protected virtual async Task OnShowOpenUrlDialog(DocDialogEventArgs e)
		{
			using (EnterDialogScope())
			{
				await AsyncEventHandler.Run(ShowOpenUrlDialog, this, e);

				if (e.DialogResult == DocDialogResult.None && DocWorkspace.Handler != null)
				{
					await DocWorkspace.Handler.OnShowOpenUrlDialog(this, e);
				}
			}
		}

		/// <summary>
		///   Occurs when a network resource needs credentials to continue.
		/// </summary>
		public event AsyncEventHandler<StorageCredentialEventArgs> CredentialRequired;

		/// <summary>
		///   Raises the <see cref="CredentialRequired"/> event.
		/// </summary>
		/// <param name="e">
		///   A <see cref="StorageCredentialEventArgs"/> that contains the event data.
		/// </param>
		protected virtual async Task OnCredentialRequired(StorageCredentialEventArgs e)
		{
			// A credential or certificate prompt is skipped while another dialog is open. The
			// handler then gets no answer from this tab.
			if (InDialogScope)
				return;

			using (EnterDialogScope())
			{
				// The flag stays true only while the handlers run, so the UI can show that a
				// prompt is pending.
				IsCredentialRequired = true;
				await AsyncEventHandler.Run(CredentialRequired, this, e);
				IsCredentialRequired = false;
			}
		}

		/// <summary>
		///   Occurs when validation of the credential was able to be performed.
		/// </summary>
		public event AsyncEventHandler<StorageCredentialEventArgs> CredentialValidated;

		/// <summary>
		///   Raises the <see cref="CredentialValidated"/> event.
		/// </summary>
		/// <param name="e">
		///   A <see cref="StorageCredentialEventArgs"/> that contains the event data.
		/// </param>
		protected virtual async Task OnCredentialValidated(StorageCredentialEventArgs e)
		{
			await AsyncEventHandler.Run(CredentialValidated, this, e);
		}

		/// <summary>
		///   Gets a value indicating whether the current network resource requires credentials.
		/// </summary>
		public Boolean IsCredentialRequired
		{
			get { return _IsCredentialRequired; }
			private set
			{
				if (_IsCredentialRequired != value)
				{
					_IsCredentialRequired = value;
					OnIsCredentialRequiredChanged(EventArgs.Empty);
				}
			}
		}

		private static readonly Object IsCredentialRequiredChangedEvent = new Object();

		/// <summary>
		///   Occurs when the <see cref="IsCredentialRequired"/> event changes.
		/// </summary>
		public event EventHandler IsCredentialRequiredChanged
		{
			add    { Events.AddHandler(IsCredentialRequiredChangedEvent, value); }
			remove { Events.RemoveHandler(IsCredentialRequiredChangedEvent, value); }
		}

		/// <summary>
		///   Raises the <see cref="IsCredentialRequired"/> event.
		/// </summary>
		/// <param name="e">
		///   An <see cref="EventArgs"/> that contains the event data.
		/// </param>
		protected virtual void OnIsCredentialRequiredChanged(EventArgs e)
		{
			var handler = Events[IsCredentialRequiredChangedEvent] as EventHandler;
			if (handler != null)
				handler(this, e);
		}

		/// <summary>
		///   Occurs when an HTTPS connection could not be securely validated.
		/// </summary>
		public event AsyncEventHandler<StorageCertificateEventArgs> CertificateUntrusted;

		/// <summary>
		///   Raises the <see cref="CertificateUntrusted"/> event.
		/// </summary>
		/// <param name="e">
		///   A <see cref="StorageCertificateEventArgs"/> that contains the event data.
		/// </param>
		protected virtual async Task OnCertificateUntrusted(StorageCertificateEventArgs e)
		{
			if (InDialogScope)
				return;

			using (EnterDialogScope())
			{
				// The flag mirrors the prompt's lifetime, as IsCredentialRequired does.
				IsCertificateUntrusted = true;
				await AsyncEventHandler.Run(CertificateUntrusted, this, e);
				IsCertificateUntrusted = false;
			}
		}

		/// <summary>
		///   Gets a value indicating whether the current network resource connection could not be
		///   authenticated.
		/// </summary>
		public Boolean IsCertificateUntrusted
		{
			get { return _IsCertificateUntrusted; }
			private set
			{
				if (_IsCertificateUntrusted != value)
				{
					_IsCertificateUntrusted = value;
					OnIsCertificateUntrustedChanged(EventArgs.Empty);
				}
			}
		}

		private static readonly Object IsCertificateUntrustedChangedEvent = new Object();

		/// <summary>
		///   Occurs when the <see cref="IsCertificateUntrusted"/> event changes.
		/// </summary>
		public event EventHandler IsCertificateUntrustedChanged
		{
			add    { Events.AddHandler(IsCertificateUntrustedChangedEvent, value); }
			remove { Events.RemoveHandler(IsCertificateUntrustedChangedEvent, value); }
		}

		/// <summary>
		///   Raises the <see cref="IsCertificateUntrusted"/> event.
		/// </summary>
		/// <param name="e">
		///   An <see cref="EventArgs"/> that contains the event data.
		/// </param>
		protected virtual void OnIsCertificateUntrustedChanged(EventArgs e)
		{
			var handler = Events[IsCertificateUntrustedChangedEvent] as EventHandler;
			if (handler != null)
				handler(this, e);
		}

		/// <summary>
		///   Occurs when the <see cref="DocFileTypeEventArgs.FileType"/> property needs to be
		///   initialized.
		/// </summary>
		public event DocFileTypeEventHandler ResolveFileType;

		/// <summary>
		///   Raises the <see cref="ResolveFileType"/> event.
		/// </summary>
		/// <param name="e">
		///   A <see cref="DocFileTypeEventArgs"/> that contains the event data.
		/// </param>
		protected virtual void OnResolveFileType(DocFileTypeEventArgs e)
		{
			if (ResolveFileType != null)
				ResolveFileType(this, e);
		}

		/// <summary>
		///   Gets file loading error details.
		/// </summary>
		public DocTabLoadError LoadError
		{
			get { return _LoadError; }
			private set
			{
				if (_LoadError != value)
				{
					_LoadError = value;
					OnLoadErrorChanged(EventArgs.Empty);
				}
			}
		}

		private static readonly Object LoadErrorChangedEvent = new Object();

		/// <summary>
		///   Occurs when the <see cref="LoadError"/> event changes.
		/// </summary>
		public event EventHandler LoadErrorChanged
		{
			add    { Events.AddHandler(LoadErrorChangedEvent, value); }
			remove { Events.RemoveHandler(LoadErrorChangedEvent, value); }
		}

		/// <summary>
		///   Raises the <see cref="LoadError"/> event.
		/// </summary>
		/// <param name="e">
		///   An <see cref="EventArgs"/> that contains the event data.
		/// </param>
		protected virtual void OnLoadErrorChanged(EventArgs e)
		{
			var handler = Events[LoadErrorChangedEvent] as EventHandler;
			if (handler != null)
				handler(this, e);
		}

		/// <summary>
		///   Occurs when it has been determined that the user needs to select a save document.
		/// </summary>
		public event AsyncEventHandler<DocSaveUriEventArgs> SaveUriRequired;

		/// <summary>
		///   Raises the <see cref="SaveUriRequired"/> event.
		/// </summary>
		/// <param name="e">
		///   A <see cref="DocSaveUriEventArgs"/> that contains the event data.
		/// </param>
		protected virtual async Task OnSaveUriRequired(DocSaveUriEventArgs e)
		{
			using (EnterDialogScope())
			{
				await AsyncEventHandler.Run(SaveUriRequired, this, e);
			}
		}

		/// <summary>
		///   Determines whether the tab can currently be brought to the front of its parent
		///   window.
		/// </summary>
		public Boolean CanBringToFront ()
		{
			return UITab != null;
		}

		/// <summary>
		///   Brings the tab to the front of its parent window.
		/// </summary>
		[Command]
		public Boolean BringToFront ()
		{
			if (UITab != null)
			{
				UITab.Show();
				if (Window != null && Window.UIWindow != null)
				{
					Window.UIWindow.Show();
					return true;
				}
			}
			return false;
		}

		/// <summary>
		///   Determines whether the document can currently be saved.
		/// </summary>
		public Boolean CanSave ()
		{
			return
				UITab != null &&
				Document != null &&
				!InAsyncOperation &&
				!InDialogScope;
		}

		/// <summary>
		/// Asynchronously saves the document.
		/// </summary>
		/// <returns>
		///   A <see cref="Task&lt;Boolean&gt;" /> that can be awaited to determine whether the
		///   command completed successfully.
		/// </returns>
		[Command]
		public Task<Boolean> Save ()
		{
			return SaveOrSaveAsAsyncPrivate(false, CancellationToken.None);
		}

		/// <summary>
		///   Determines whether the document can currently be saved with a file save dialog.
		/// </summary>
		public Boolean CanSaveAs ()
		{
			return CanSave();
		}

		/// <summary>
		///   Asynchronously saves the document using a file save dialog.
		/// </summary>
		/// <returns>
		///   A <see cref="Task&lt;Boolean&gt;" /> that can be awaited to determine whether the
		///   command completed successfully.
		/// </returns>
		[Command]
		public Task<Boolean> SaveAs ()
		{
			return SaveOrSaveAsAsyncPrivate(true, CancellationToken.None);
		}

		/// <summary>
		///   Asynchronously saves the document using a file save dialog.
		/// </summary>
		/// <param name="defaultUri">
		///   The default URI to show in the file save dialog.
		/// </param>
		/// <returns>
		///   A <see cref="Task&lt;Boolean&gt;" /> that can be awaited to determine whether the
		///   command completed successfully.
		/// </returns>
		public Task<Boolean> SaveAs (Uri defaultUri)
		{
			// SaveAs with a given URI always shows the dialog and rebinds the document to the
			// chosen file.
			return SaveAsyncPrivate(true, defaultUri, true, CancellationToken.None);
		}

		/// <summary>
		///   Determines whether the document can currently be saved to a specific file.
		/// </summary>
		public virtual Boolean CanSaveTo ()
		{
			return CanSave();
		}

		/// <summary>
		///   Asynchronously saves the document to a specific file.
		/// </summary>
		/// <returns>
		///   A <see cref="Task&lt;Boolean&gt;" /> that can be awaited to determine whether the
		///   command completed successfully.
		/// </returns>
		public Task<Boolean> SaveTo ()
		{
			// SaveTo writes a copy. The load and save URIs of the document stay as they are.
			return SaveAsyncPrivate(true, SaveUri ?? LoadUri, false, CancellationToken.None);
		}

		/// <summary>
		///   Asynchronously saves the document using a file save dialog.
		/// </summary>
		/// <param name="defaultUri">
		///   The default URI to show in the file save dialog.
		/// </param>
		/// <returns>
		///   A <see cref="Task&lt;Boolean&gt;" /> that can be awaited to determine whether the
		///   command completed successfully.
		/// </returns>
		public Task<Boolean> SaveTo (Uri defaultUri)
		{
			return SaveAsyncPrivate(true, defaultUri, false, CancellationToken.None);
		}

		/// <summary>
		///   Asynchronously saves the document.
		/// </summary>
		/// <param name="saveUri">
		///   The URL to save the document to.
		/// </param>
		/// <param name="updateFileName">
		///   <b>true</b> to update <see cref="LoadUri"/> from <see cref="SaveUri"/>, <b>false</b>
		///   otherwise.
		/// </param>
		/// <param name="cancellationToken">
		///   A cancellation token that can be used to cancel the operation.
		/// </param>
		/// <returns>
		///   A <see cref="Task&lt;Boolean&gt;" /> that can be awaited to determine whether the
		///   command completed successfully.
		/// </returns>
		public Task<Boolean> SaveAsync (Uri saveUri, Boolean updateFileName, CancellationToken cancellationToken)
		{
			Require.NotNull(saveUri, "saveUri");

			return SaveAsyncPrivate(false, saveUri, updateFileName, cancellationToken);
		}

		private async Task<Boolean> SaveOrSaveAsAsyncPrivate (Boolean showSaveDialog, CancellationToken cancellationToken)
		{
			if (!CanSave())
				return false;

			// begin asynchronous (discretionary) block
			var saveUri = SaveUri;
			// A document loaded from a URL with no save target asks handlers for one first. The
			// handlers may also decide whether the save dialog is shown.
			if (saveUri == null && LoadUri != null)
			{
				using (var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
				{
					using (EnterAsyncOperation(tokenSource.Cancel))
					{
						var ea = new DocSaveUriEventArgs(LoadUri, tokenSource.Token)
						{
							ShowSaveDialog = showSaveDialog,
						};
						await OnSaveUriRequired(ea);

						// Cancelling the caller's token aborts; cancelling only the linked source
						// is checked after the scope below.
						if (cancellationToken.IsCancellationRequested)
							return false;

						if (ea.SaveUri != null)
							saveUri = ea.SaveUri;

						showSaveDialog = ea.ShowSaveDialog;
					}
					// END asynchronous (discretionary) block

					if (tokenSource.IsCancellationRequested)
						return false;
				}
			}

			// Still no target, so the save dialog is forced and starts at the load URI.
			if (saveUri == null)
			{
				saveUri = LoadUri;
				showSaveDialog = true;
			}

			return await SaveAsyncPrivate(showSaveDialog, saveUri ?? LoadUri, true, cancellationToken);
		}

		private async Task<Boolean> SaveAsyncPrivate (Boolean showSaveDialog, Uri saveUri, Boolean updateFileName, CancellationToken cancellationToken)
		{
			if (!showSaveDialog)
			{
				Require.NotNull(saveUri, "saveUri");
			}

			if (!CanSave())
				return false;

			// A save started from the save-changes alert of New or Open runs inside that
			// command's scope.
			using (InCommandScope ? null : AcquireCommandScope())
			{
				var returnValue = false;
				Boolean restart;
				do
				{
					restart = false;

					if (showSaveDialog)
					{
						// The dialog is told when this is a copy, that is, when the file name is
						// not updated.
						var ea = new DocSaveDialogEventArgs(saveUri, UITab.FileTypes, !updateFileName, cancellationToken);
						await OnShowSaveDialog(ea);
						if (cancellationToken.IsCancellationRequested || ea.DialogResult != DocDialogResult.OK || ea.Uri == null)
							return false;

						saveUri = ea.Uri;
					}

					// show overwrite warning
					var existingTab = DocWorkspace.Instance.TabsForDocumentUri(saveUri).FirstOrDefault();
					// Saving over a URI that another tab has open asks first. Only Yes continues.
					if (existingTab != null && existingTab != this)
					{
						var ea = new DocAlertEventArgs(saveUri, DocAlertMessage.OverwriteOpenDocument, null, cancellationToken);
						await OnShowAlert(ea);
						if (cancellationToken.IsCancellationRequested || ea.DialogResult != DocDialogResult.Yes)
							return false;

						// try to prevent this document from being saved again until branching has occurred
						existingTab.Document.SetUnsaved();
					}

					Exception exception = null;

					Storage.StorageObserver observer;

					// begin asynchronous block
					using (var cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
					using (EnterAsyncOperation(cancellationSource.Cancel))
					{
						try
						{
							// A file type that cannot serialize the state gives null, and the save
							// stops with no alert.
							var data = Document.VersionedState.ToByteArray(Document.FileType);
							if (data == null)
								return false;

							var service = StorageService.FromScheme(saveUri.Scheme);
							// Only scheme, host, port and login are kept, so connections are
							// shared per server. The path is passed to UploadFile separately.
							var storageUri =
								new UriBuilder
								{
									Scheme   = saveUri.Scheme,
									Host     = saveUri.Host,
									Port     = saveUri.Port,
									UserName = saveUri.UserInfoLoginEscaped(),
								}.Uri;

							observer = new Storage.StorageObserver(
								storageUri,
								null,
								null,
								async (s, e)  => await OnCredentialRequired(e),
								async (s, e)  => await OnCredentialValidated(e),
								null,
								null,
								null
							);

							// open temporary connection
							using (await service.SubscribeAsync(observer))
							{

							// upload document
							Boolean returnValue2 = await service.UsingConnectionReferenceAsync(
								storageUri,
								cancellationToken,
								async connection =>
								{
									cancellationSource.Token.ThrowIfCancellationRequested();
									await connection.UploadFile(saveUri.GetServerSavePath(), data, true, cancellationSource.Token);

									// update unsaved changes flag
									if (updateFileName)
									{
										// The saved version and URIs are updated only after the
										// upload call has returned.
										Document.SetSavedVersion();

										// A document loaded over http or https keeps its load URI.
										// Other documents take the save URI as their new load URI.
										if (LoadUri == null || (LoadUri.Scheme != "http" && LoadUri.Scheme != "https"))
											Document.LoadUri = saveUri;

										Document.SaveUri = saveUri;
										UpdateTitle();
									}
									return true;
								}
							);

							returnValue = returnValue2;
							};
						}
						catch (Exception ex)
						{
							exception = ex;
						}

					} // END asynchronous block

					// Alerts are shown only while the tab has a UI. After a failure the loop
					// starts again with the save dialog so another location can be chosen.
					if (UITab != null)
					{
						if (exception != null)
						{
							await OnShowAlert(new DocAlertEventArgs(saveUri, DocAlertMessage.SaveFailed, exception, cancellationToken));
							showSaveDialog = true;
							restart = true;
						}
						else
						{
							await OnShowAlert(new DocAlertEventArgs(saveUri, DocAlertMessage.SaveSucceeded, null, cancellationToken));
						}
					}
					// Cleared so a restarted pass does not carry the old failure.
					exception = null;

				} while (restart && !cancellationToken.IsCancellationRequested);

				// True only if an upload in this command returned true.
				return returnValue;
			}
		}

		/// <summary>
		///   Occurs when the user should select a save document.
		/// </summary>
		public event AsyncEventHandler<DocSaveDialogEventArgs> ShowSaveDialog;

		/// <summary>
		///   Raises the <see cref="ShowSaveDialog"/> event.
		/// </summary>
		/// <param name="e">
		///   A <see cref="DocSaveDialogEventArgs"/> that contains the event data.
		/// </param>
		protected virtual async Task OnShowSaveDialog(DocSaveDialogEventArgs e)
		{
			using (EnterDialogScope())
			{
				await AsyncEventHandler.Run(ShowSaveDialog, this, e);

				if (e.DialogResult == DocDialogResult.None && DocWorkspace.Handler != null)
				{
					await DocWorkspace.Handler.OnShowSaveDialog(this, e);
				}
			}
		}

		/// <summary>
		///   Determines whether the tab is a valid target for close commands.
		/// </summary>
		public Boolean CanClose ()
		{
			return
				UITab != null &&
				!InDialogScope &&
				!InAsyncOperation;
		}

		/// <summary>
		///   Asynchronously prompts the user to save changes and then closes the tab.
		/// </summary>
		/// <returns>
		///   A <see cref="Task&lt;Boolean&gt;" /> that can be awaited to determine whether the
		///   command completed successfully.
		/// </returns>
		[Command]
		public async Task<Boolean> Close ()
		{
			if (CanClose())
			{
				if (Window != null)
				{
					// normal close (checks for unsaved changes)
					return await Window.CloseTab(this);
				}
				else
				{
					// not attached to a window (main document window should never show an empty window)
					return await SaveChangesAlert();
				}
			}
			return false;
		}

		/// <summary>
		///   Determines whether the tab can currently be closed without prompting to save changes.
		/// </summary>
		public Boolean CanCloseWithoutSaveChangesAlert ()
		{
			return
				Window != null &&
				!InDialogScope;
		}

		/// <summary>
		///   Closes the tab without prompting to save changes.
		/// </summary>
		[Command]
		public Boolean CloseWithoutSaveChangesAlert ()
		{
			if (Window != null && !InDialogScope)
			{
				// Cancelling can run handlers that detach the tab, so Window is checked again
				// before closing.
				CancelAsyncOperation();
				if (Window != null)
				{
					Window.CloseTabWithoutSaveChangesAlert(this);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		///   Determines whether the document's path can currently be shown in the operating
		///   system's file browser.
		/// </summary>
		public Boolean CanShowInFileBrowser ()
		{
			return UITab != null && LoadUri != null && LoadUri.IsFileWithValidPath();
		}

		/// <summary>
		///   Shows the document's location in the operating system's file browser, if possible.
		/// </summary>
		[Command]
		public async Task<Boolean> ShowInFileBrowser ()
		{
			if (CanShowInFileBrowser())
			{
				var localPath = LoadUri.RemoveFragment().ToStringOrLocalPath();
				// For a path that is not an existing file, only a path equal to its own directory
				// name is rejected with an alert.
				if (!File.Exists(localPath) || Directory.Exists(localPath))
				{
					if (Path.GetDirectoryName(localPath) == localPath)
					{
						var ea = new DocAlertEventArgs(LoadUri, DocAlertMessage.OpenFailed, new FileNotFoundException(), CancellationToken.None);
						await OnShowAlert(ea);
						return false;
					}
				}

				Uri loadUri;
				// The local path must form an absolute URI before the file browser is asked to
				// show it.
				if (!Uri.TryCreate(localPath, UriKind.Absolute, out loadUri))
				{
					var ea = new DocAlertEventArgs(LoadUri, DocAlertMessage.OpenFailed, new FileNotFoundException(), CancellationToken.None);
					await OnShowAlert(ea);
					return false;
				}

				OnShowFileBrowser(new DocFileBrowserEventArgs(loadUri));
				return true;
			}

			return false;
		}

		private static readonly Object ShowFileBrowserEvent = new Object();

		/// <summary>
		///   Occurs when the location of the current document needs to be shown in the operating
		///   system's file browser.
		/// </summary>
		public event DocFileBrowserEventHandler ShowFileBrowser
		{
			add    { Events.AddHandler(ShowFileBrowserEvent, value); }
			remove { Events.RemoveHandler(ShowFileBrowserEvent, value); }
		}

		/// <summary>
		///   Raises the <see cref="ShowFileBrowser"/> event.
		/// </summary>
		/// <param name="e">
		///   A <see cref="DocFileBrowserEventArgs"/> that contains the event data.
		/// </param>
		protected virtual void OnShowFileBrowser(DocFileBrowserEventArgs e)
		{
			var handler = Events[ShowFileBrowserEvent] as DocFileBrowserEventHandler;
			if (handler != null)
				handler(this, e);

			// The workspace handler runs only when no tab handler marked the event handled.
			if (! e.Handled && DocWorkspace.Handler != null)
			{
				DocWorkspace.Handler.OnShowFileBrowser(this, e);
			}
		}

		/// <summary>
		///   Gets a collection of message handlers with matching <see cref="MessageSignature"/>.
		/// </summary>
		/// <param name="signature">
		///   The message signature that the handler must match.
		/// </param>
		/// <returns>
		///   A collection of message handlers that match the specified signature.
		/// </returns>
		public IEnumerable<Delegate> GetMessageHandlers (MessageSignature signature)
		{
			return Responder.ReflectMessageHandlers(this, signature);
		}

		/// <summary>
		///   Gets the next responder for any other instance of the <see cref="IResponder"/>
		///   interface that is not the receiver.
		/// </summary>
		public IResponder NextResponder
		{
			// Messages not handled here go on to the document's versioned state. With no document
			// the chain gets null.
			get { return Responder.Reflect(NullSafe.IfNotNull(Document, doc => doc.VersionedState)); }
		}
	}
}
