using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Skybound.Responsive.DocumentModel
{
	/// <summary>
	///  Encapsulates a document space.
	/// </summary>
	public sealed class DocWorkspace : IResponder
	{
		/// <summary>
		///  Gets the global <see cref="DocWorkspace"/> instance.
		/// </summary>
		public static DocWorkspace Instance
		{
			[DebuggerStepThrough]
			get { return _Instance; }
		}
		
		/// <summary>
		///  Gets the handler for the <see cref="DocWorkspace"/>.
		/// </summary>
		public static IDocWorkspaceHandler Handler
		{
			[DebuggerStepThrough]
			get { return _Handler; }
		}
		
		/// <summary>
		///  Sets the handler for the global <see cref="DocWorkspace"/> instance. This method
		///  may be called only once.
		/// </summary>
		/// <param name="handler">The handler.</param>
		public static void SetHandler ( IDocWorkspaceHandler handler )
		{
			Require.NotNull ( handler, "handler" );
			
			// The handler can be set only once; a second call throws even with the same handler.
			if ( _Handler != null )
			{
				throw new InvalidOperationException ();
			}
			
			DocWorkspace._Handler = handler;
		}
		
		private static void RequireApplicationHandler ()
		{
			if ( _Handler == null )
			{
				throw new InvalidOperationException ( "SetApplicationHandler() must be called before this method." );
			}
		}
		
		/// <summary>
		///  Gets the default file type used when creating new window and tabs.
		/// </summary>
		/// <remarks>
		///  <para>All Responsive document models should include a text <see cref="DocFileType"/>;
		///  if this is the first file type in the application handler's <see cref="IDocWorkspaceHandler.FileTypes"/>
		///  list, it will be used by default. This property will only work correctly if the
		///  first file type in the list is the file type to be used by default.</para>
		/// </remarks>
		public static DocFileType DefaultFileType
		{
			get { return Handler.IfNotNull ( handler => handler.FileTypes.FirstOrDefault () ); }
		}
		
		
		private DocWorkspace ()
		{
			// Intentionally empty.
		}
		
		
		private readonly List<DocWindow> _Windows = new List<DocWindow>();
		
		/// <summary>
		///  Gets a collection of <see cref="DocWindow"/> instances for all document
		///  windows in this <see cref="DocWorkspace"/>.
		/// </summary>
		public IReadOnlyList<DocWindow> Windows
		{
			get { return this._Windows; }
		}
		
		/// <summary>
		///  Occurs when an item is added to or removed from the <see cref="Windows"/> collection.
		/// </summary>
		public event DocCollectionChangedEventHandler<DocWindow> WindowsCollectionChanged;
		private void OnWindowsCollectionChanged ( DocCollectionChangedEventArgs<DocWindow> e )
		{
			if ( WindowsCollectionChanged != null )
			{
				WindowsCollectionChanged ( this, e );
			}
		}
		

		public bool CanNewEmptyWindow ()
		{
			return Handler != null && DefaultFileType != null;
		}
		
		/// <summary>
		///  Creates and shows a new <see cref="DocWindow"/>, with an empty tab, using
		///  the <see cref="DefaultFileType"/>.
		/// </summary>
		[Command]
		public async Task<bool> NewEmptyWindow ()
		{
			return await NewEmptyWindow ( DefaultFileType, null ) != null;
		}
		
		/// <summary>
		///  Creates and shows a new <see cref="DocWindow"/>, with an empty tab of the specified
		///  file type.
		/// </summary>
		public async Task<DocWindow> NewEmptyWindow ( DocFileType fileType, Func<DocWindow, Task<bool>> beforeBringToFront )
		{
			if ( CanNewEmptyWindow () )
			{
				Require.NotNull ( fileType, "fileType" );
				RequireApplicationHandler ();
				
				IDocUIWindow uiWindow = Handler.CreateUIWindow ( fileType );
				if ( uiWindow != null )
				{
					var window = new DocWindow ();
					
					window.UIWindow = uiWindow;
					this._Windows.Add ( window );
					uiWindow.DocWindow = window;
					
					if ( beforeBringToFront != null )
					{
						if ( !await beforeBringToFront ( window ) )
						{
							// Undo the links and list entry made above; no Insert event was raised
							// yet, so no Remove event is needed.
							window.UIWindow = null;
							uiWindow.DocWindow = null;
							this._Windows.Remove ( window );
							
							return null;
						}
					}
					
					// Registered only after the callback accepts the window, so a rejected window
					// never gets a close handler.
					DocUIObjectExtensions.RunWhenClosed ( uiWindow, () =>
					{
						int index = this._Windows.IndexOf ( window );
						if ( index >= 0 )
						{
							this._Windows.RemoveAt ( index );
							OnWindowsCollectionChanged ( new DocCollectionChangedEventArgs<DocWindow> ( DocCollectionAction.Remove, -1, index, window ) );
						}
						
						window.UIWindow = null;
						uiWindow.DocWindow = null;
					} );
					
					// The Insert event is raised only once the window is kept, and before Show so
					// listeners see it first.
					OnWindowsCollectionChanged ( new DocCollectionChangedEventArgs<DocWindow> ( DocCollectionAction.Insert, _Windows.IndexOf ( window ), -1, window ) );
					uiWindow.Show ();
					
					return window;
				}
			}
			
			return null;
		}
		

		public bool CanCloseAllWindows ()
		{
			return this.Windows.Count > 0;
		}
		
		/// <summary>
		///  Closes all document windows in this <see cref="DocWorkspace"/>.
		/// </summary>
		[Command]
		public async Task<bool> CloseAllWindows ()
		{
			if ( this.CanCloseAllWindows () )
			{
				return await this.Windows.ToArray ().AllAsync ( async window => await window.Close () );
			}
			
			return false;
		}
		

		
		
		public bool CanNewTab ()
		{
			return Handler != null && DefaultFileType != null;
		}
		
		/// <summary>
		///  Creates a new <see cref="DocTab"/> in a new <see cref="DocWindow"/>, using
		///  the <see cref="DefaultFileType"/>.
		/// </summary>
		[Command]
		public async Task<bool> NewTab ()
		{
			return await NewTab ( null ) != null;
		}
		
		public async Task<DocTab> NewTab ( DocFileType fileType )
		{
			if ( CanNewTab () )
			{
				DocTab newTab = null;
				
				if ( fileType == null )
				{
					fileType = DefaultFileType;
				}
				
				// The tab is created inside the callback; if it fails the callback returns false
				// and the window is dropped, leaving newTab null.
				await NewEmptyWindow ( fileType, async window =>
				{
					newTab = await window.NewTab ( fileType );
					
					return newTab != null;
				} );
				
				return newTab;
			}
			
			return null;
		}
		

		public bool CanOpenTab ()
		{
			return Handler != null && DefaultFileType != null;
		}
		
		[Command]
		public async Task<bool> OpenTab ()
		{
			if ( this.CanOpenTab () )
			{
				var arguments = new DocDialogEventArgs ( null, Handler.FileTypes, CancellationToken.None );
				
				await Handler.OnShowOpenDialog ( this, arguments );
				
				if ( arguments.DialogResult == DocDialogResult.OK && await this.OpenTab ( arguments.Uri, null ) != null )
				{
					return true;
				}
			}
			
			return false;
		}
		
		/// <summary>
		///  Attempts to open a tab on the specified document URL.
		/// </summary>
		/// <remarks>
		///  <para>If the document is already open in a visible tab, the tab is brought
		///  to the front instead, foregoing opening a new tab.</para>
		/// </remarks>
		/// <returns>Returns null if the document at the <paramref name="uri"/> could not be
		///  opened and therefore could not be opened in a tab, in which case
		///  an <see cref="Exception"/> describing the problem is also returned.
		///  Return non-null if the document was opened successfully.</returns>
		public async Task<DocTab> OpenTab ( Uri uri, DocFileType fallbackFileType )
		{
			Require.NotNull ( uri, "uri" );
			
			// Requires the handler to be set; Handler is dereferenced here without a check.
			DocFileType fileType = DocFileTypeExtensions.FileTypeForUri ( Handler.FileTypes, uri, fallbackFileType ?? DefaultFileType );
			
			// Check whether a tab for this document is already open.
			DocTab tab = DocWorkspace.Instance.TabsForDocumentUri ( uri ).FirstOrDefault ();
			if ( tab != null )
			{
				tab.BringToFront ();
				return tab;
			}
			
			DocTab newTab = null;
			
			await this.NewEmptyWindow ( fileType, async window =>
			{
				newTab = await window.OpenTab ( uri, fileType );
				
				return newTab != null;
			} );
			
			return newTab;
		}

		public bool CanOpenTabForUrl ()
		{
			return Handler != null && DefaultFileType != null;
		}
		
		public async Task<bool> OpenTabForUrl ()
		{
			if ( this.CanOpenTabForUrl () )
			{
				var arguments = new DocDialogEventArgs ( null, Handler.FileTypes, CancellationToken.None );
				
				await Handler.OnShowOpenUrlDialog ( this, arguments );
				
				if ( arguments.DialogResult == DocDialogResult.OK && arguments.Uri != null )
				{
					if ( await this.OpenTab ( arguments.Uri, null ) != null )
					{
						return true;
					}
				}
			}
			
			return false;
		}
		
		/// <summary>
		///  Opens a single tab or new window containing tabs for any specified document,
		///  including multiple documents if possible.
		/// </summary>
		public async Task<bool> OpenTabsOrNew ( params string[] uriList )
		{
			if ( uriList == null || uriList.Length == 0 )
			{
				return await NewTab ();
			}
			
			var urisLeftToOpen = new List<Uri>();
			DocTab existingTab = null;
			
			foreach ( string uriString in NullSafe.EmptyIfNull ( uriList ) )
			{
				Uri documentUri;
				// Strings that do not parse, and relative URIs below, are ignored rather than
				// failing the whole call.
				documentUri = Uri.TryCreate ( uriString, UriKind.RelativeOrAbsolute, out documentUri ) ? documentUri : null;
				
				if ( documentUri != null && documentUri.IsAbsoluteUri )
				{
					DocTab existingDocTab = DocWorkspace.Instance.TabsForDocumentUri ( documentUri ).FirstOrDefault ();
					if ( existingDocTab != null )
					{
						// Found a tab for this document already open; don't open a new tab.
						existingTab = existingDocTab;
					}
					else
					{
						urisLeftToOpen.Add ( documentUri );
					}
				}
			}
			
			bool returnValue = false;
			
			// Open a single new window with a tab for each document.
			do
			{
				// The window is created with the file type of the first URI left, or the default
				// when only an existing tab needs showing.
				DocFileType fileType = urisLeftToOpen.Count == 0 ? DefaultFileType : DocFileTypeExtensions.FileTypeForUri ( Handler.FileTypes, urisLeftToOpen[ 0 ], DefaultFileType );
				int originalCount = urisLeftToOpen.Count;
				
				await NewEmptyWindow ( fileType, async docWindow =>
				{
					int count = 0;
					
					for ( int i = 0; i < urisLeftToOpen.Count; i++ )
					{
						Uri uri = urisLeftToOpen[ i ];
						var uriFileType = DocFileTypeExtensions.FileTypeForUri ( Handler.FileTypes, uri, DefaultFileType );
						if ( !Handler.FileTypes.Contains ( uriFileType ) )
						{
							// Skip unsupported file type.
						}
						else
						{
							if ( await docWindow.OpenTab ( uri, uriFileType ) != null )
							{
								count++;
							}
							
							// Remove from list of URIs left to open; no longer needed.
							urisLeftToOpen.RemoveAt ( i-- );
						}
					}
					
					// Nothing opened and nothing left means every URI was already open or skipped;
					// bring an existing tab forward instead, or fall back to an empty tab.
					if ( count == 0 && urisLeftToOpen.Count == 0 )
					{
						if ( existingTab != null )
						{
							existingTab.BringToFront ();
							returnValue = true;
							// Returning false makes NewEmptyWindow discard this window, since the
							// existing tab already shows the document.
							return false;
						}
						
						// Don't return the return value of NewTab(), since tabs that have been successfully
						// opened already make the method return true, and otherwise the one tab has failed
						// to create.
						return returnValue = await docWindow.NewTab ();
					}
					
					return returnValue = count > 0;
				} );
				
				// If a pass opened or skipped nothing, looping again would retry the same URIs
				// forever, so stop with the result of that pass.
				if ( urisLeftToOpen.Count == originalCount )
				{
					return returnValue;
				}
			}
			while ( existingTab != null || urisLeftToOpen.Count > 0 );
			
			return returnValue;
		}
		
		
		private List<Uri> _RecentDocuments = new List<Uri>();
		
		/// <summary>
		///  Gets a list of recently documents tracked by this automation suite.
		/// </summary>
		public IList<Uri> RecentDocuments
		{
			get { return this._RecentDocuments; }
		}
		
		private int _MaximumRecentDocuments = 8;
		
		/// <summary>
		///  Gets or sets the maximum number of recent documents to track.
		/// </summary>
		public int MaximumRecentDocuments
		{
			get { return this._MaximumRecentDocuments; }
			set
			{
				this._MaximumRecentDocuments = value;
				this.TrimRecentDocuments ();
			}
		}
		
		private void TrimRecentDocuments ()
		{
			// Removes entries beyond the maximum from the end, e.g. 10 entries with a maximum of 8
			// removes the last 2.
			int count = this._RecentDocuments.Count - this.MaximumRecentDocuments;
			if ( count > 0 )
			{
				this._RecentDocuments.RemoveRange ( this.MaximumRecentDocuments, count );
			}
		}
		
		/// <summary>
		///  Occurs when the list of recent documents changes.
		/// </summary>
		public event EventHandler RecentDocumentsChanged;
		protected void OnRecentDocumentsChanged ( EventArgs e )
		{
			if ( this.RecentDocumentsChanged != null )
			{
				this.RecentDocumentsChanged ( this, e );
			}
		}
		
		public void InitializeRecentDocuments ( Uri[] documents )
		{
			this._RecentDocuments.Clear ();
			
			if ( documents != null )
			{
				// Null entries are dropped before the limit is applied, so up to the maximum
				// non-null URIs are kept.
				this._RecentDocuments.AddRange ( documents.Where ( d => d != null ).Take ( this.MaximumRecentDocuments ) );
			}
			
			this.OnRecentDocumentsChanged ( EventArgs.Empty );
		}
		
		public void RegisterRecentDocument ( Uri documentUri )
		{
			Require.NotNull ( documentUri, "documentUri" );
			
			if ( !documentUri.IsAbsoluteUri )
			{
				throw new ArgumentException ( "documentUri must represent an absolute URI." );
			}
			
			// Check whether the URI is already first in the list.
			int index = this.IndexOfRecentDocument ( documentUri );
			// Index 0 means it is already most recent, so the list is left as is, though the
			// change event is still raised.
			if ( index != 0 )
			{
				if ( index > 0 )
				{
					this._RecentDocuments.RemoveAt ( index );
				}
				
				// New or moved entries go to the front; trimming then drops the oldest from the
				// end.
				this._RecentDocuments.Insert ( 0, documentUri );
				this.TrimRecentDocuments ();
			}
			
			this.OnRecentDocumentsChanged ( EventArgs.Empty );
		}
		
		public void UnregisterRecentDocument ( Uri documentUri )
		{
			if ( documentUri != null )
			{
				int index = this.IndexOfRecentDocument ( documentUri );
				if ( index >= 0 )
				{
					this._RecentDocuments.RemoveAt ( index );
					
					this.OnRecentDocumentsChanged ( EventArgs.Empty );
				}
			}
		}
		
		[Command]
		public bool ClearRecentDocuments ()
		{
			if ( this._RecentDocuments.Count > 0 )
			{
				this._RecentDocuments.Clear ();
				this.OnRecentDocumentsChanged ( EventArgs.Empty );
			}
			
			return true;
		}
		
		private int IndexOfRecentDocument ( Uri documentUri )
		{
			return this._RecentDocuments.FindIndex ( s => DocDocument.AreDocumentUrisEqual ( documentUri, s ) );
		}
		
		
		public IEnumerable<DocTab> TabsForDocumentUri ( Uri documentUri )
		{
			// Tabs without a document never match.
			return this.Windows.SelectMany ( window => window.Tabs.Where ( tab => tab.Document.IfNotNull ( doc => doc.IsDocumentForUri ( documentUri ) ) ) );
		}
		
		
		public IEnumerable<Delegate> GetMessageHandlers ( MessageSignature signature )
		{
			return Responder.ReflectMessageHandlers ( this, signature );
		}
		

		public IResponder NextResponder
		{
			// The workspace ends the responder chain.
			get { return null; }
		}


		private static readonly DocWorkspace _Instance = new DocWorkspace ();
		private static IDocWorkspaceHandler _Handler;
	}
}
