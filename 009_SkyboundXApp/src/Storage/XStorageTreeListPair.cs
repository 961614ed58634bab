/*
 * A folder tree sits beside a file list for the storage location named by OriginUri. Setting
 * OriginUri tears down the previous subscription and connection, then schedules a callback that
 * either connects at once or subscribes an observer whose state events drive the connection panel
 * and start connecting once Ready. A connection stored in StorageConnectionChannel is handed to
 * the folder tree through a patch. Each primary tree node then loads its folder's items into the
 * file list, keeping only files, or swaps in an error text. Folder and file selection are exposed
 * as events and channels built on the child views.
 */
using Skybound.ApplicationServices;
using Skybound.Responsive;
using Skybound.Responsive.DocumentModel;
using Skybound.Responsive.Layout;
using Skybound.Responsive.Storage;
using Skybound.Selective;
using Skybound.XApp.DocumentModel;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Skybound.XApp.Storage
{
    public class XStorageTreeListPair : XView
    {
        /// <summary>
        /// ItemHandler is assigned before InitializeComponent because the file list is created with
        /// it. InitializeConnection runs last so the folder tree already exists when the connection
        /// patch attaches.
        /// </summary>
        public XStorageTreeListPair(XStorageListItemHandler itemHandler)
        {
            Require.NotNull(itemHandler, "itemHandler");

            this.ItemHandler = itemHandler;
            this.InitializeComponent();
            this.InitializeConnection();
        }

        public XStorageListItemHandler ItemHandler
        {
            get;
            private set;
        }

        public XStorageConnectionView ConnectionView
        {
            get;
            private set;
        }

        public XScrollView FolderScrollView
        {
            get;
            private set;
        }

        public XStorageTreeView FolderTreeView
        {
            get;
            private set;
        }

        public XScrollView FileScrollView
        {
            get;
            private set;
        }

        public XListView FileListView
        {
            get;
            private set;
        }

        public XTextView FileListViewError
        {
            get;
            private set;
        }

        /// <summary>
        /// Marked complete at the end of InitializeComponent, which runs inside the constructor.
        /// </summary>
        private OperationCompleteEventHandler _InitializationComplete;
        public event EventHandler InitializationComplete
        {
            add { _InitializationComplete.AddHandler(value, this, EventArgs.Empty); }
            remove { _InitializationComplete.RemoveHandler(value); }
        }

        /// <summary>
        /// Subviews stack with the connection panel on top, the file list on the right and the
        /// folder tree filling the rest. The primary-node patch fetches the node's folder with the
        /// cache bypassed. A null item or disposed connection clears the list. A failed fetch
        /// leaves items null, so the error text becomes the scrollable child. A cancelled token
        /// drops the result untouched. Otherwise the list is replaced with files only and
        /// AutoSelectFileName is reapplied. The second delegate clears the list.
        /// </summary>
        private void InitializeComponent()
        {
            //
            // ConnectionView
            //
            this.ConnectionView = new XStorageConnectionView() { Position = StackPosition.Top, Hidden = true };
            this.ConnectionView.ConnectButton.Click += new EventHandler(ConnectButton_Click);
            this.ConnectionView.EditButton.Click += new EventHandler(EditButton_Click);

            //
            // FolderTreeView
            //
            this.FolderTreeView = new XStorageTreeView() { Position = StackPosition.Top };

            //
            // FolderScrollView
            //
            this.FolderScrollView = new XScrollView()
            {
                Position = StackPosition.Fill,
                Borderless = true,
                ScrollableChild = this.FolderTreeView,
                TabIndex = 0
            };

            //
            // FileListView
            //
            this.FileListView = new XListView()
            {
                Position = StackPosition.Top,
                ItemHandler = this.ItemHandler
            };
            this.FileListView.SelectedItemChangedByUser += new EventHandler(FileListView_SelectedItemChangedByUser);
            this.FileListView.MouseDoubleClick += new XMouseEventHandler(FileListView_MouseDoubleClick);

            //
            // FileScrollView
            //
            this.FileScrollView = new XScrollView()
            {
                Position = StackPosition.Right,
                Borderless = true,
                ScrollableChild = this.FileListView,
                TabIndex = 1
            };

            //
            // FileListViewError
            //
            this.FileListViewError = new XTextView()
            {
                MultiLine = true,
                Overflow = XTextOverflow.WordWrap,
                Expansion = XTextExpansion.Height
            };

            //
            // XStorageTreeListPair
            //
            this.Subviews.Add(new XView[]
            {
                this.ConnectionView,
                this.FileScrollView,
                this.FolderScrollView
            });

            Selector.ApplyPatchAsync(
                this.FolderTreeView.PrimaryNodeChannel(),
                async (XTreeNode node, CancellationToken cancellationToken) =>
                {
                    var item = node.DataItem as StorageItem;
                    if ((item == null) || item.Connection.IsDisposed)
                    {
                        this.FileListView.Items.Clear();
                        this.FileScrollView.ScrollableChild = this.FileListView;
                        return;
                    }

                    StorageItem[] items = null;
                    try
                    {
                        items = await item.Connection.GetItems(item.Path, null, StorageCacheMode.Bypass, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        if (item.Connection.IsDisposed)
                        {
                            this.FileListView.Items.Clear();
                        }
                        else
                        {
                            this.FileListViewError.Text = ex.Message;
                            this.FileListView.Items.Clear();
                        }
                    }

                    if (cancellationToken.IsCancellationRequested)
                        return;

                    if (items == null)
                    {
                        this.FileScrollView.ScrollableChild = this.FileListViewError;
                        return;
                    }

                    this.FileListView.Items.ReplaceRange(0, this.FileListView.Items.Count,
                        from i in items where i.Kind == StorageItemKind.File select i);
                    this.FileScrollView.ScrollableChild = this.FileListView;
                    this.SelectFileName(this.AutoSelectFileName);
                },
                (XTreeNode node) =>
                {
                    this.FileListView.Items.Clear();
                    return Task.FromResult(0);
                });

            _InitializationComplete.SetComplete(this, EventArgs.Empty);
        }

        /// <summary>
        /// Used only when the connection's service accepts it as a valid path; otherwise the
        /// connection's own initial directory is opened.
        /// </summary>
        private string _InitialDirectory;
        public string InitialDirectory
        {
            get { return _InitialDirectory; }
            set { _InitialDirectory = value; }
        }

        /// <summary>
        /// Read when the scheduled callback builds the credential prompt, so a later change does
        /// not reach a prompt already created.
        /// </summary>
        private ICredentialStorage _CredentialStorage;
        public ICredentialStorage CredentialStorage
        {
            get { return _CredentialStorage; }
            set { _CredentialStorage = value; }
        }

        /// <summary>
        /// The scheduled connect callback, kept so a newer OriginUri can cancel it before it runs.
        /// </summary>
        private IXEventLoopCallback PendingCallback;

        private Uri _OriginUri;
        public Uri OriginUri
        {
            get { return _OriginUri; }
            // Teardown order matters: each channel is cleared before its old value is disposed or
            // released. Nothing then reads a dead object, and clearing the connection channel
            // detaches the folder tree. A null URI stops after teardown.
            set
            {
                // Uri overloads == as value equality, so assigning an equal URI keeps the current
                // connection.
                if (_OriginUri == value)
                    return;

                _OriginUri = value;

                if (this.PendingCallback != null)
                {
                    this.PendingCallback.Cancel();
                    this.PendingCallback = null;
                }

                if (this.StorageObserverDisposable != null)
                {
                    var storageObserverDisposable = this.StorageObserverDisposable;
                    this.StorageObserverDisposableChannel.ClearValue();
                    storageObserverDisposable.Dispose();
                }

                var prevConnection = this.StorageConnection;
                if (prevConnection != null)
                {
                    StorageConnectionChannel.ClearValue();
                    prevConnection.Release();
                }

                if (value == null)
                    return;

                // Running as a callback lets several quick assignments collapse into one connect
                // attempt, since each assignment cancels the previous callback.
                this.PendingCallback = XEventLoop.Current.ScheduleCallback(async () =>
                {
                    this.PendingCallback = null;
                    var service = StorageService.FromScheme(value.Scheme);
                    // Services needing no connection step skip the observer and connect directly.
                    if (!service.IsConnectionRequired)
                    {
                        await StartConnection(CancellationToken.None);
                        return;
                    }

                    // Clears any old error and shows the Disconnected panel before the observer
                    // reports real state.
                    this.OnConnectionErrorChanged(service, new StorageConnectionErrorEventArgs(null, value));
                    this.OnConnectionStateChanged(service, new StorageConnectionStateEventArgs(StorageState.Disconnected, value, null));

                    var
                        credentialPrompt = new XCredentialPrompt()
                        {
                            ModalParent = this,
                            CredentialStorage = this.CredentialStorage
                        };
                    // The observer routes state and error changes to this view and credential
                    // requests to the prompt, which is modal over this view.
                    var observer = new StorageObserver(value,
                        connectionStateChanged: this.OnConnectionStateChanged,
                        connectionErrorChanged: this.OnConnectionErrorChanged,
                        credentialRequired: credentialPrompt.CredentialRequired,
                        credentialValidated: credentialPrompt.CredentialValidated);

                    // StartConnection waits on this channel, so connecting cannot begin before the
                    // subscription exists.
                    this.StorageObserverDisposableChannel.Value = await service.SubscribeAsync(observer);
                }, 1, false);
            }
        }

        private ValueChannel<IDisposable> StorageObserverDisposableChannel = new ValueChannel<IDisposable>();
        private IDisposable StorageObserverDisposable { get { return this.StorageObserverDisposableChannel.Value; } }

        /// <summary>
        /// Setting the value runs the patch in InitializeConnection; clearing it runs the detach
        /// delegate.
        /// </summary>
        private ValueChannel<StorageConnection> StorageConnectionChannel = new ValueChannel<StorageConnection>();
        private StorageConnection StorageConnection { get { return this.StorageConnectionChannel.Value; } }

        private void InitializeConnection()
        {
            StorageConnectionChannel.ApplyPatch(
                async (connection) =>
                {
                    // Example: with InitialDirectory null, or a path the service rejects, the tree
                    // opens at connection.InitialDirectory.
                    var dirname = this.InitialDirectory != null && connection.Service.PathIsValidPath(this.InitialDirectory) ?
                        this.InitialDirectory : connection.InitialDirectory;
                    await this.FolderTreeView.SetConnection(connection, dirname);
                },
                async (connection) =>
                {
                    await this.FolderTreeView.SetConnection(null, null);
                }
                );
        }

        private void OnConnectionErrorChanged(object sender, StorageConnectionErrorEventArgs e)
        {
            var layoutSuspension = this.SuspendLayout();

            // NotConnected and CertificateError are treated as no error, so the label is hidden
            // for them. Any other exception shows its message.
            var exception = ((e.Error as StorageException) != null) &&
                ((e.Error as StorageException).Status == StorageExceptionStatus.NotConnected ||
                (e.Error as StorageException).Status == StorageExceptionStatus.CertificateError) ? null : e.Error;

            this.ConnectionView.ErrorLabel.Hidden = exception == null;
            this.ConnectionView.ErrorLabel.Text = exception == null ? "" : exception.Message;

            layoutSuspension.Invoke();
        }

        private void OnConnectionStateChanged(object sender, StorageConnectionStateEventArgs e)
        {
            var layoutSuspension = this.SuspendLayout();

            // On Ready a connect is scheduled unless one is already being created. Without that
            // check, the Ready event raised during StartConnection would start a second attempt.
            if (e.State == StorageState.Ready)
            {
                if (!this.IsCreatingConnection)
                {
                    XEventLoop.Current.ScheduleCallback(async () =>
                    {
                        await StartConnection(CancellationToken.None);
                    });
                }
            }
            else
            {
                this.ConnectionView.UriLabel.Text = GetLabelText(this.OriginUri);
                // Every other state refreshes the URI label. The progress indicator shows only
                // while Connecting.
                this.ConnectionView.InProgress = e.State == StorageState.Connecting;
            }

            // Exactly one of the connection panel and the file list is visible: the file list only
            // when Ready.
            this.ConnectionView.Hidden = e.State == StorageState.Ready;
            this.FileScrollView.Hidden = !(e.State == StorageState.Ready);

            layoutSuspension.Invoke();
        }

        private string GetLabelText(Uri originUri)
        {
            if (originUri == null)
                return "";

            var service = StorageService.FromScheme(originUri.Scheme);
            var s1 = originUri.Scheme == "sftp" ? "sftp" : "ftp";
            var s2 = originUri.UserInfoLogin().Length > 0 ? originUri.UserInfoLogin() + "@" : "";
            var s3 = originUri.Host;
            var s4 = originUri.Port < 0 || originUri.Port == service.DefaultPortForScheme(originUri.Scheme) ? "" : ":" + originUri.Port;
            var s5 = originUri.Scheme == "ftps" ? " (TLS/SSL)" : originUri.Scheme == "ftp+ssl" ? " (Implicit SSL)" : "";

            return s1 + "://" + s2 + s3 + s4 + s5;
        }

        private async void ConnectButton_Click(object sender, EventArgs e)
        {
            // IsCreatingConnection counts as busy too, so a click during the attempt disposes the
            // service's connection for the URI rather than starting another.
            if (this.StorageConnection != null || this.IsCreatingConnection)
            {
                // A connection is open or being opened, so the connect button acts as a cancel button.

                if (this.OriginUri != null)
                {
                    var service = StorageService.FromScheme(this.OriginUri.Scheme);
                    await service.DisposeConnectionAsync(this.OriginUri);
                }

                return;
            }

            // We don't have a connection, and there isn't one being created, so start the connection.

            await this.StartConnection(CancellationToken.None);
        }

        private void EditButton_Click(object sender, EventArgs e)
        {
            this.OnEditButtonClick(EventArgs.Empty);
        }

        public event EventHandler EditButtonClick;
        protected virtual void OnEditButtonClick(EventArgs e)
        {
            if (this.EditButtonClick != null)
                this.EditButtonClick(this, e);
        }

        /// <summary>
        /// True only with a URI whose scheme maps to a service, no stored connection and no attempt
        /// in progress.
        /// </summary>
        public bool CanStartConnection()
        {
            return
                this.OriginUri != null &&
                StorageService.FromScheme(this.OriginUri.Scheme) != null &&
                this.StorageConnection == null &&
                !this.IsCreatingConnection;
        }

        /// <summary>
        /// Guards against overlapping attempts across awaits. It is reset in finally so a thrown
        /// connect does not block later attempts.
        /// </summary>
        private bool IsCreatingConnection;
        /// <summary>
        /// Returns true when an attempt was made, even if no connection ended up stored, and false
        /// when CanStartConnection refused.
        /// </summary>
        public async Task<bool> StartConnection(CancellationToken cancellationToken)
        {
            if (CanStartConnection())
            {
                this.IsCreatingConnection = true;
                try
                {
                    var service = StorageService.FromScheme(this.OriginUri.Scheme);
                    if (service.IsConnectionRequired)
                    {
                        await this.StorageObserverDisposableChannel.ValueTask();
                    }

                    StorageConnection connection;
                    connection = await service.GetConnectionReferenceAsync(this.OriginUri, cancellationToken);
                    // A cancelled request, or a null or already disposed connection, clears the
                    // channel so the tree detaches.
                    if (!cancellationToken.IsCancellationRequested && connection != null && !connection.IsDisposed)
                    {
                        // If the connection is disposed later, the channel is cleared and the
                        // folder tree drops it.
                        connection.SubscribeDisposed((a, b) =>
                        {
                            this.StorageConnectionChannel.ClearValue();
                        });
                        this.StorageConnectionChannel.Value = connection;
                    }
                    else
                    {
                        this.StorageConnectionChannel.ClearValue();
                    }
                }
                finally
                {
                    this.IsCreatingConnection = false;
                }
                return true;
            }
            return false;
        }

        public StorageItem SelectedFolder
        {
            get
            {
                // Null when there is no primary node or its data item is not a StorageItem.
                return NullSafe.IfNotNull(this.FolderTreeView.PrimaryNode, (pn) => pn.DataItem as StorageItem);
            }
        }

        public event EventHandler SelectedFolderChanged
        {
            add { this.FolderTreeView.PrimaryNodeChanged += value; }
            remove { this.FolderTreeView.PrimaryNodeChanged -= value; }
        }

        /// <summary>
        /// The channel reads SelectedFolder and re-reads it whenever the tree's primary node
        /// changes.
        /// </summary>
        public IChannel<StorageItem> SelectedFolderChannel()
        {
            return
                Channel.Create<StorageItem>(
                    () => this.SelectedFolder,
                    (e) => this.SelectedFolderChanged += e,
                    (e) => this.SelectedFolderChanged -= e);
        }

        public StorageItem SelectedFile
        {
            get
            {
                return this.FileListView.SelectedItem as StorageItem;
            }
            private set
            {
                this.FileListView.SelectedItem = value;
            }
        }

        public event EventHandler SelectedFileChangedByUser
        {
            add { this.FileListView.SelectedItemChangedByUser += value; }
            remove { this.FileListView.SelectedItemChangedByUser -= value; }
        }

        /// <summary>
        /// Only user-driven selection changes notify this channel; programmatic selection from
        /// SelectFileName does not.
        /// </summary>
        public IChannel<StorageItem> SelectedFileChannel()
        {
            return
                Channel.Create<StorageItem>(
                    () => this.SelectedFile,
                    (e) => this.SelectedFileChangedByUser += e,
                    (e) => this.SelectedFileChangedByUser -= e);
        }

        private string _AutoSelectFileName;
        /// <summary>
        /// Also reapplied after every file list load, so the named file is selected whenever it
        /// appears in the opened folder.
        /// </summary>
        public string AutoSelectFileName
        {
            get { return _AutoSelectFileName; }
            set
            {
                if (_AutoSelectFileName == value)
                    return;

                _AutoSelectFileName = value;
                this.SelectFileName(value);
            }
        }

        /// <summary>
        /// Example: with items "a.txt" and "b.txt", "b.txt" selects index 1 and scrolls it into
        /// view. A blank name or a missing file clears the selection (-1).
        /// </summary>
        private void SelectFileName(string fileName)
        {
            int index = string.IsNullOrWhiteSpace(fileName) ? -1 : this.FileListView.Items.FindIndex((obj) => ((StorageItem)obj).FileName == fileName);
            if (index >= 0)
            {
                this.FileListView.SelectedIndex = index;
                this.FileListView.ScrollIntoView(this.FileListView.GetItemLocalBounds(index));
            }
            else
            {
                this.FileListView.SelectedIndex = -1;
            }
        }

        private void FileListView_SelectedItemChangedByUser(object sender, EventArgs e)
        {
            this.SelectedFile = (StorageItem)this.FileListView.SelectedItem;
        }

        /// <summary>
        /// Only a double-click landing on the already selected row counts. It presses the enclosing
        /// dialog's accept button when there is a dialog and it has one.
        /// </summary>
        private void FileListView_MouseDoubleClick(object sender, XMouseEventArgs e)
        {
            if (this.FileListView.GetIndexAtPoint(e.LocalLocation) == this.FileListView.SelectedIndex)
            {
                if (NullSafe.IfNotNull(this.DialogView, (dv) => dv.AcceptButton != null))
                    this.DialogView.AcceptButton.PerformClick();
            }
        }
    }
}
