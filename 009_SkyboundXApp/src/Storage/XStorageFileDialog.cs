/*
 * A save-file dialog. A top grid holds the file name field and a file-kind menu, a browse panel
 * holds a vertical tab bar of storage origins, and an OK/Cancel bar sits at the bottom. Picking an
 * origin tab creates that tab's browser view the first time it is clicked. The browser of the
 * checked tab copies a picked file name into the name field and reports folder changes.
 * SelectedUri is rebuilt from the checked tab, its current folder and the name field plus trail
 * text, and each change re-checks whether the name field and the Save button are enabled. When the
 * dialog closes with OK and OverwritePrompt is set, an existing local file must be confirmed
 * before it is overwritten.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Skybound.ApplicationServices;
using Skybound.Responsive;
using Skybound.Responsive.DocumentModel;
using Skybound.Responsive.Layout;
using Skybound.Responsive.Storage;
using Skybound.Selective;
using Skybound.TextRendering;

namespace Skybound.XApp.Storage
{
	public class XStorageFileDialog : XDialog
	{
		/// <summary>
		/// Completion helper behind the InitializationComplete event. InitializeComponent marks it
		/// complete once every view has been built.
		/// </summary>
		private OperationCompleteEventHandler	_InitializationComplete;
		
		/// <summary>
		/// Created on first use by FileItemHandler. One instance is shared by every tree-list child
		/// view, so FileType and LockedFileName set through it apply to all origins.
		/// </summary>
		private XStorageListItemHandler _FileItemHandler;
		
		/// <summary>
		/// Holds a private copy of the assigned array, so outside changes to the caller's array
		/// never reach the dialog.
		/// </summary>
		private DocFileType[]		_FileTypes;
		private DocFileType			_SelectedFileType;
		
		private Uri					_InitialUri;
		private Uri					_SelectedUri;
		
		private Boolean				_SaveToClipboardSupported;
		private Boolean				_OverwritePrompt;
		
		/// <summary>
		/// Starts at the default registry. The origin selector reads registered sites through this
		/// channel, so replacing the registry changes which site tabs can appear.
		/// </summary>
		private ValueChannel<XStorageRegistry>	StorageRegistryChannel = new ValueChannel<XStorageRegistry>(XStorageRegistry.Default);
		
		public XStorageFileDialog() : base(XWindowDecorations.StandardResizeableDialog)
		{
			// Must run first, because InitializeOriginTabBar subscribes to OriginTabBar and
			// PathField, which are created here.
			this.InitializeComponent();
			
			this.InitializeOriginTabBar();
		}
		
		#region Child Views
		
		public XGridPanel				TopGridPanel					{get;private set;}
		public XTextView					PathLabel						{get;private set;}
		public XTextField					PathField						{get;private set;}
		public XTextView					KindLabel						{get;private set;}
		public XButton					KindListButton					{get;private set;}
		
		public XView					BrowsePanel						{get;private set;}
		public XView						OriginTabBarContainer			{get;private set;}
		public XScrollView					OriginTabBarScrollView			{get;private set;}
		public XTabBar						OriginTabBar					{get;private set;}
		public XView						OriginAddRemoveBar				{get;private set;}
		public XButton						AddOriginButton					{get;private set;}
		public XButton						RemoveOriginButton				{get;private set;}
		
		public XView					OptionPanel						{get;private set;}

		public XDialogButtonBar			ButtonBar						{get;private set;}
		public XProgressView				BusyIndicator					{get;private set;}
		
		#endregion

		#region Initialization

		public event EventHandler InitializationComplete
		{
			add
			{
				// Each handler goes to the completion helper together with the sender and the
				// arguments it is raised with.
				this._InitializationComplete.AddHandler(value, this, EventArgs.Empty);
			}
			
			remove
			{
				this._InitializationComplete.RemoveHandler(value);
			}
		}
		
		/// <summary>
		/// Builds the whole view tree. The Kind row and its placeholder menu are later replaced or
		/// removed by the FileTypes setter, and Save starts disabled until a SelectedUri exists.
		/// </summary>
		private void InitializeComponent()
		{
			////
			// TopGridPanel
			//
			
			this.TopGridPanel = new XGridPanel
			{
				Position				= StackPosition.Top,
				BoundsRequestAlignment	= RectAlignment.TopLeft,
				RowCount				= 2,
				ColumnCount				= 2
			};
			
			this.PathLabel = new XTextView
			{
				Text					= "Save As:",
				Position				= StackPosition.Right,
				BoundsRequestAlignment	= RectAlignment.BottomRight,
				BoundsRequestNoResize	= true,
				RowColumn				= new XRowColumn(0, 0)
			};
			
			this.PathField = new XTextField
			{
				Position	= StackPosition.Top,
				RowColumn	= new XRowColumn(0, 1)
			};
			
			this.PathField.StringPublisher.StringChanged += this.PathField_TextChanged;
			
			this.KindLabel = new XTextView
			{
				Text					= "Kind:",
				Position				= StackPosition.Right,
				BoundsRequestAlignment	= RectAlignment.BottomRight,
				BoundsRequestNoResize	= true,
				RowColumn				= new XRowColumn(1, 0)
			};
			
			this.KindListButton = new XButton
			{
				Position		= StackPosition.Top,
				RowColumn		= new XRowColumn(1, 1),
				ContextMenu		= new XContextMenu
				{
					MenuItems		= {new XMenuItem("CSS File"), new XMenuItem("HTML File")}
				}
			};
			
			ListExtensions.Add<XView>(this.TopGridPanel.CellViews, new XView[] {this.PathLabel, this.PathField, this.KindLabel, this.KindListButton});

			////
			// BrowsePanel
			//
			
			this.BrowsePanel = new XView
			{
				Position	= StackPosition.Fill,
				TabIndex	= 1
			};
			
			this.AddOriginButton = new XButton
			{
				Position	= StackPosition.Left,
				TabStop		= false,
				CommandName		= nameof(AddOrigin),
				CommandResponder	= this
			};
			
			this.RemoveOriginButton = new XButton
			{
				Position	= StackPosition.Left,
				TabStop		= false,
				CommandName		= nameof(RemoveOrigin),
				CommandResponder	= this
			};
			
			this.OriginAddRemoveBar = new XView
			{
				Position	= StackPosition.Bottom,
				Subviews	= {this.AddOriginButton, this.RemoveOriginButton}
			};
			
			this.OriginTabBar = new XTabBar
			{
				Position	= StackPosition.Top,
				Orientation	= XOrientation.Vertical
			};
			
			this.OriginTabBar.CheckedButtonChannel().Subscribe(delegate(IChannelEnumerator<XTabBarButton> opt)
			{
				this.RemoveOriginButton.UpdateCommandStatus();
			});
			
			this.OriginTabBarScrollView = new XScrollView(this.OriginTabBar)
			{
				Position = StackPosition.Fill
			};
			
			this.OriginTabBarContainer = new XView
			{
				Position	= StackPosition.Left,
				Subviews	= {this.OriginAddRemoveBar, this.OriginTabBarScrollView}
			};
			
			this.BrowsePanel.Subviews.Add(this.OriginTabBarContainer);
			
			////
			// OptionPanel
			//
			
			this.OptionPanel = new XGridPanel
			{
				Position				= StackPosition.Bottom,
				BoundsRequestAlignment	= RectAlignment.MiddleRight,
				Hidden					= true,
				TabIndex				= 2
			};

			////
			// ButtonBar
			//
			
			this.ButtonBar = new XDialogButtonBar
			{
				Position	= StackPosition.Bottom,
				TabIndex	= 3
			};
			
			this.ButtonBar.Buttons		= XDialogButtons.OKCancel;
			this.ButtonBar.ButtonText	= new[] {"Save", "Cancel"};
			
			this.ButtonBar.GetButtonForResult(XDialogResult.OK).Disabled = true;
			
			this.BusyIndicator = new XProgressView
			{
				Position				= StackPosition.Left,
				BoundsRequestAlignment	= RectAlignment.MiddleRight,
				BoundsRequestNoResize	= true,
				Appearance				= XProgressAppearance.Elliptical,
				ProgressUnknown			= true,
				Hidden					= true
			};
			
			this.ButtonBar.Subviews.Add(this.BusyIndicator);
			
			var suspendAction = this.SuspendLayout();
			
			ListExtensions.Add<XView>(this.Subviews, new XView[] {this.TopGridPanel, this.ButtonBar, this.OptionPanel, this.BrowsePanel});
			this.Title = "Save File";
			
			this.AcceptButton = this.ButtonBar.GetButtonForResult(XDialogResult.OK);
			this.StartPosition = XWindowStartPosition.CenterParent;
			
			this._InitializationComplete.SetComplete(this, EventArgs.Empty);
			
			suspendAction();
		}
		
		private void InitializeOriginTabBar()
		{
			// The four fixed origins come first, so the buttons at indexes 0 to 3 are clipboard,
			// computer, network and profile, in that order. The hard-coded indexes below rely on
			// this order.
			var selector = Selector.ToSelector(new[] {new Uri("clipboard:"), new Uri("shell://computer"), new Uri("shell://network"), new Uri("shell://profile")});
			
			if (StorageService.FromScheme("ftp") != null)
			{
				// Registered sites are appended after the fixed four only when an ftp storage
				// service exists.
				selector = Selector.Concat(selector, Selector.SelectMany(Selector.AsSelector(this.StorageRegistryChannel), registry => registry.GetRegisteredUriSelector()));
			}
			
			var dialogIsShownChannel = this.IsShownChannel();
			
			// Once the dialog is shown, the tab bar buttons are patched to match the selector.
			// Buttons are keyed by their stored URI, new ones come from CreateOriginTabBarButton,
			// and matching is by reference.
			Channel.ApplyPatchWhenTrue(dialogIsShownChannel, delegate
			{
				return this.OriginTabBar.Buttons.Apply(Selector.ApplyPatchConversion(selector, GetUri, CreateOriginTabBarButton, object.ReferenceEquals));
			});

			// Picks the starting tab from InitialUri once the dialog is shown. For example, a file
			// URI whose directory lies under the user profile folder maps to Buttons[3], the
			// profile tab.
			Channel.ApplyPatchWhenTrue(dialogIsShownChannel, delegate
			{
				if (this.InitialUri != null)
				{
					if (this.InitialUri.Scheme == "clipboard")
					{
						this.OriginTabBar.Buttons[0].PerformClick();
					}
					else
					{
						var uri    = this.InitialUri.GetDirectory();
						                  
						XTabBarButton button = null;
						
						// Local network paths are checked before plain file paths, so a network
						// path goes to the network tab even when it is also a valid file URI.
						if ((StorageService.FromScheme("shell") as ShellStorageService).PathIsLocalNetworkUri(this.InitialUri))
						{
							button = this.OriginTabBar.Buttons[2];
						}
						else if (this.InitialUri.IsFileWithValidPath())
						{
							var myDocumentsPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
							
							if (uri.LocalPath.StartsWith(myDocumentsPath))
							{
								button = this.OriginTabBar.Buttons[3];
							}
							else
							{
								button = this.OriginTabBar.Buttons[1];
							}
						}
						else if (this.InitialUri.Scheme == "ftp" || this.InitialUri.Scheme == "ftps" || this.InitialUri.Scheme == "sftp" || this.InitialUri.Scheme == "ftp+ssl")
						{
							// Remote sites are matched by the URI without path, query or password,
							// the same stripping GetButtonForUri applies.
							button = this.GetButtonForUri(this.InitialUri.RemovePathAndQuery().RemovePassword());
						}
						
						if (button != null)
						{
							// Stored on the button so that CreateChildView can seed the browser's
							// starting folder when it first builds the view.
							button.SetProperty("InitialDirectory", this.InitialUri.GetLocalDirectoryWithoutAuthority(), null);
							
							// The connection is started in a scheduled callback, outside this
							// patch delegate.
							XEventLoop.Current.ScheduleCallback(async delegate
							{
								await this.StartConnectionForButton(button);
							});
						}
					}
				}
				
				return null;
			});
			
			// Follows the child view of whichever tab is checked and keeps only tree-list pairs,
			// so the clipboard text view yields nothing.
			var treeListPairFromSelectedButtonChannel = Channel.SelectNonNull(Channel.SelectMany(this.OriginTabBar.CheckedButtonChannel(), btn => btn.ChildViewChannel()), p => p as XStorageTreeListPair);
			
			Channel.SubscribeLatest(Channel.SelectMany(treeListPairFromSelectedButtonChannel, pair => pair.SelectedFileChannel()), opt =>
			{
				if (opt.HasValue)
				{
					// Copying the name here raises PathField_TextChanged, which updates the trail
					// text, SelectedUri and the auto-selected file.
					this.PathField.Text = opt.Value.FileName;
				}
			});
			
			Channel.SubscribeLatest(Channel.SelectMany(treeListPairFromSelectedButtonChannel, pair => pair.SelectedFolderChannel()), opt =>
			{
				this.UpdateSelectedUri();
			});
		}
		
		/// <summary>
		/// Relabels connection-based tabs that share uri's host. With one match, the label is just
		/// the host. With two on host h and logins a and b, logins differ, so ports are dropped and
		/// the labels become "h (a)" and "h (b)". With the same login on ports 21 and 22, labels
		/// become "h:21" and "h:22". If neither logins nor ports are unique, both are shown.
		/// </summary>
		private void UpdateTabButtonText(Uri uri)
		{
			if (!StorageService.FromScheme(uri.Scheme).IsConnectionRequired)
			{
				return;
			}
			
			var buttonsToUpdate = this.OriginTabBar.Buttons.Where(btn => NullSafe.IfNotNull(GetUri(btn), u => u.Host == uri.Host)).ToArray();
			
			if (buttonsToUpdate.Length == 1)
			{
				buttonsToUpdate[0].Text = uri.Host;
			}
			else if (buttonsToUpdate.Length > 1)
			{
				var showingUsernames = true;
				var showingPorts = true;
				
				if (buttonsToUpdate.Select(btn => GetUri(btn).UserInfoLogin()).Distinct().Count() == buttonsToUpdate.Length)
				{
					showingPorts = false;
				}
				else if (buttonsToUpdate.Select(btn => StorageService.GetPortOrDefault(GetUri(btn))).Distinct().Count() == buttonsToUpdate.Length)
				{
					showingUsernames = false;
				}
				
				foreach (var button in buttonsToUpdate)
				{
					var uriOfButton = GetUri(button);
					
					var text = uriOfButton.Host;
					
					if (showingPorts)
					{
						text += ":" + StorageService.GetPortOrDefault(uriOfButton);
					}
					
					if (showingUsernames)
					{
						text +=	" (" + uriOfButton.UserInfoLogin() + ")";
					}
					
					button.Text = text;
				}
			}
		}

		/// <summary>
		/// The URI is stored on each button under the typeof(Uri) key by CreateOriginTabBarButton.
		/// </summary>
		private static Uri GetUri(XTabBarButton button)
		{
			return NullSafe.IfNotNull(button, b => b.GetProperty<Uri>(typeof(Uri), null));
		}

		private XStorageListItemHandler FileItemHandler
		{
			get
			{
				return this._FileItemHandler ?? (this._FileItemHandler = new XStorageListItemHandler());
			}
		}
		
		private XTabBarButton CreateOriginTabBarButton(Uri uri)
		{
			String          text;
			
			if (uri.Scheme == "clipboard")
			{
				text = "Clipboard";
			}
			else if (uri.Scheme == "shell")
			{
				if (uri.Host == "profile")
				{
					text = Environment.UserName;
				}
				else
				{
					// Capitalizes the shell host, so "network" becomes "Network".
					text = Char.ToUpper(uri.Host[0]) + uri.Host.Substring(1).ToLower();
				}
			}
			else
			{
				text = uri.Host;
			}

			IXImage image;
			if (uri.Scheme == "clipboard")
			{
				image = XStorageIcons.Clipboard;
			}
			else if (uri.Scheme == "shell")
			{
				if (uri.Host == "computer")
				{
					image = XStorageIcons.Computer;
				}
				else if (uri.Host == "network")
				{
					image = XStorageIcons.SharedFolder;
				}
				else
				{
					image = XStorageIcons.Folder;
				}
			}
			else if (uri.Scheme.IndexOf("ftp", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				// Any scheme containing "ftp", ignoring case (ftps, sftp, ftp+ssl), gets the FTP
				// site icon.
				image = XStorageIcons.FtpSite;
			}
			else
			{
				image = XStorageIcons.Folder;
			}
			
			// The clipboard tab stays hidden unless SaveToClipboardSupported is set. That
			// property's setter toggles the tab later.
			var tabButton = new XTabBarButton
			{
				Image = image,
				Text = text,
				CloseButtonIcon = XTabBarCloseButtonIcon.PowerSymbol,
				Hidden = uri.Scheme == "clipboard" && !this.SaveToClipboardSupported
			};
			
			tabButton.SetProperty(typeof(Uri), uri, null);

			// The first click builds and attaches the child view, and later clicks reuse it. Each
			// click then recomputes SelectedUri and pushes the current name into the browser.
			tabButton.Click += (a, b) =>
			{
				if (tabButton.ChildView == null)
				{
					var childView = this.CreateChildView(tabButton);
					
					this.BrowsePanel.Subviews.Add(childView);
					
					tabButton.ChildView = childView;
				}

				this.UpdateSelectedUri();
				this.UpdateSelectedFile();
			};
			
			var service = StorageService.FromScheme(uri.Scheme);
			
			if (service.IsConnectionRequired)
			{
				// Closing the tab with the power icon is cancelled. Instead it disconnects the
				// origin's connection and keeps the tab.
				tabButton.ViewClosing += async (s, e) =>
				{
					e.Cancel = true;
					
					await service.DisposeConnectionAsync(uri);
				};
				
				// While the window is shown, a connection-state subscription shows the close
				// button unless the origin is disconnected. The returned delegate disposes the
				// subscription when the window stops being shown.
				Selector.ApplyPatchAsync(Channel.Where(tabButton.WindowChannel(), w => w.IsShownChannel()), async (window, token) =>
				{
					var disposable = await service.SubscribeAsync(new StorageObserver
					(
						uri,
						(s, e) =>
						{
							tabButton.HasCloseButton = e.State != StorageState.Disconnected;
						},
						null,
						null,
						null,
						null,
						null,
						null
					));
					
					return delegate
					{
						disposable.Dispose();
						
						return Task.FromResult(0);
					};
				});
			}
			
			return tabButton;
		}
		
		/// <summary>
		/// Compares escaped strings. Only the argument is stripped of password, path and query, and
		/// each button's stored URI is compared as stored.
		/// </summary>
		private XTabBarButton GetButtonForUri(Uri uri)
		{
			if (uri == null)
			{
				return null;
			}
			
			var strippedUri = uri.RemovePassword().RemovePathAndQuery().ToStringEscaped();
				
			return this.OriginTabBar.Buttons.FirstOrDefault(button => button.GetProperty<Uri>(typeof(Uri), null).ToStringEscaped() == strippedUri);
		}
		
		private XView CreateChildView(XTabBarButton tabButton)
		{
			var storageUri = tabButton.GetProperty<Uri>(typeof(Uri), null);
			
			if (storageUri.Scheme == "clipboard")
			{
				// The clipboard origin shows explanatory text instead of a browser. The font
				// attributes make characters 6 to 9, the word "Save", bold.
				return new XTextView
				{
					Position	= StackPosition.Fill,
					Text		= "Press Save to copy this file to the system clipboard.\n\nSome CMS templates generate CSS files using PHP or another server-side technology.  Since each CMS works differently, Stylizer cannot save these files automatically.\n\nEach time you save, you will need to then paste the copied file into the correct location (usually a text box in the CMS template's configuration).",
					Overflow	= XTextOverflow.WordWrap,
					MultiLine	= true,
					TextPadding	= 12,
					Hidden		= true,
					AttributeMap = AttributeMap.Empty.ApplyFontAttributes(6, 4, new FontAttributes{Bold = true})
				};
			}
			else
			{
				var childView = new XStorageTreeListPair(this.FileItemHandler)
				{
					Position			= StackPosition.Fill,
					Hidden				= true,
					InitialDirectory	= tabButton.GetProperty<string>("InitialDirectory", null),
					OriginUri			= storageUri,
					CredentialStorage	= NullSafe.IfNotNull(this.StorageRegistry, registry =>
					{
						return registry.CredentialStorage;
					})
				};
				
				// The pair gets its origin only while its window is shown and loses it otherwise.
				Channel.SubscribeLatest(Channel.SelectMany(childView.WindowChannel(), w => w.IsShownChannel()), opt =>
				{
					if (opt.GetValueOrDefault(false))
					{
						childView.OriginUri = storageUri;
					}
					else
					{
						childView.OriginUri = null;
					}
				});
				
				if (StorageService.FromScheme(storageUri.Scheme).IsConnectionRequired)
				{
					// Edit asks the registry to update the site. If that returns a URI, its
					// matching tab is clicked.
					childView.EditButtonClick += async (a, b) =>
					{
						var origUri = GetUri(tabButton);
						
						if (origUri != null)
						{
							var uri = await this.StorageRegistry.UpdateRegisteredUriByPrompt(origUri, this.BrowsePanel);
							
							if (uri != null)
							{
								var button = this.GetButtonForUri(uri);
								
								if (button != null)
								{
									button.PerformClick();
								}
							}
						}
					};
				}
				
				return childView;
			}
		}
		
		#endregion
		
		#region File Types
		
		public DocFileType[] FileTypes
		{
			get
			{
				// Callers always get a fresh copy, and an empty array when nothing is set.
				return this._FileTypes == null || this._FileTypes.Length == 0 ? new DocFileType[0] : (DocFileType[])this._FileTypes.Clone();
			}
			
			set
			{
				// Rebuilds the kind menu in array order. The current type is kept if still listed,
				// otherwise the first type is selected, or null when the list is empty.
				this._FileTypes = value == null ? null : (DocFileType[])value.Clone();
				
				var fileTypes = this.FileTypes;
				
				if (this.KindListButton.ContextMenu == null)
				{
					this.KindListButton.ContextMenu = new XContextMenu();
				}
				else
				{
					this.KindListButton.ContextMenu.MenuItems.Clear();
				}
				
				this.KindListButton.ContextMenu.MenuItems.AddRange(fileTypes.Select(f => new XMenuItem(f.Description)));
				
				if (this.SelectedFileType == null || Array.IndexOf(fileTypes, this.SelectedFileType) < 0)
				{
					this.SelectedFileType = fileTypes.FirstOrDefault();
				}
				
				if (fileTypes.Length < 2)
				{
					this.TopGridPanel.CellViews.Remove(this.KindLabel);
					
					// RowCount drops only when the button was actually in the grid, so repeated
					// sets with fewer than two types shrink the grid once.
					if (this.TopGridPanel.CellViews.Remove(this.KindListButton))
					{
						this.TopGridPanel.RowCount--;
					}
				}
				else if (this.KindLabel.ParentView != this.TopGridPanel)
				{
					this.TopGridPanel.RowCount++;
					
					this.TopGridPanel.CellViews.Add(this.KindLabel);
					this.TopGridPanel.CellViews.Add(this.KindListButton);
				}
			}
		}
		
		public DocFileType SelectedFileType
		{
			get
			{
				return this._SelectedFileType;
			}
			
			set
			{
				// A non-null type must be one of FileTypes, or this throws. Null clears the
				// selection.
				var index = this._FileTypes.IndexOf(value);
				
				if (index == -1 && value != null)
				{
					throw new InvalidOperationException();
				}

				// Menu items are checked by position. This matches because the FileTypes setter
				// adds one item per type in the same order.
				for (var q = 0; q < this.KindListButton.ContextMenu.MenuItems.Count; q++)
				{
					this.KindListButton.ContextMenu.MenuItems[q].CheckState = index == q ? CheckState.Checked : CheckState.Unchecked;
				}
				
				this.KindListButton.Text = value == null ? "" : value.Description;
				
				this._SelectedFileType = value;
				
				this.FileItemHandler.FileType = value;
			}
		}
		
		/// <summary>
		/// Returns the first extension of the selected type, or "" when there is no type or no
		/// extension.
		/// </summary>
		public String GetDefaultExtension()
		{
			return NullSafe.IfNotNull(this.SelectedFileType, fileType => fileType.Extensions.FirstOrDefault()) ?? "";
		}
		
		private void UpdatePathFieldTrailText()
		{
			// Text "report" shows the default extension as trail text. Text "report.txt" shows
			// none, because it already contains a dot.
			this.PathField.TrailText = this.PathField.Text.Contains('.') ? "" : this.GetDefaultExtension();
		}

		#endregion
		
		#region Paths
		
		private void PathField_TextChanged(Object sender, StringPublisherEventArgs e)
		{
			// The trail text must be updated first, because GetSelectedUri and UpdateSelectedFile
			// read Text plus TrailText.
			this.UpdatePathFieldTrailText();
			this.UpdateSelectedUri();
			this.UpdateSelectedFile();
		}
		
		private void UpdatePathFieldDisabled()
		{
			// The name cannot be edited while a locked name is set or the clipboard origin is
			// selected. ReadOnly mirrors Disabled.
			this.PathField.Disabled = this.LockedFileName != null || NullSafe.IfNotNull(this.SelectedUri, uri => uri.Scheme == "clipboard");
			this.PathField.ReadOnly = this.PathField.Disabled;
		}
		
		private void UpdateSaveButtonDisabled()
		{
			this.ButtonBar.GetButtonForResult(XDialogResult.OK).Disabled = this.SelectedUri == null;
		}
		
		private void UpdateSelectedFile()
		{
			var selectedPair = NullSafe.IfNotNull(this.OriginTabBar.CheckedButton, btn => btn.ChildView as XStorageTreeListPair);
			
			if (selectedPair != null)
			{
				// Tells the checked browser which file name to highlight, including the implied
				// extension.
				selectedPair.AutoSelectFileName = this.PathField.Text + this.PathField.TrailText;
			}
		}

		#endregion
		
		#region "Add Origin" and "Remove Origin" buttons
		
		/// <summary>
		/// Enables the add command only while a registry is set.
		/// </summary>
		public Boolean CanAddOrigin()
		{
			return this.StorageRegistry != null;
		}
		
		[Command]
		public async Task<Boolean> AddOrigin()
		{
			// After the prompt, the new origin's tab is looked up and connected.
			// StartConnectionForButton ignores a null button.
			var uri = await this.StorageRegistry.RegisterUriByPrompt(this.BrowsePanel);
			var button = this.GetButtonForUri(uri);
			await this.StartConnectionForButton(button);
			return true;
		}
		
		public Boolean CanRemoveOrigin()
		{
			if (this.StorageRegistry == null)
			{
				return false;
			}
			
			// Only registered origins can be removed. The clipboard and shell tabs never can.
			return NullSafe.IfNotNull(this.GetSelectedOriginUri(), uri => uri != null && !uri.Scheme.EndsWith("clipboard") && !uri.Scheme.EndsWith("shell"));
		}
		
		[Command]
		public async Task<Boolean> RemoveOrigin()
		{
			if (this.CanRemoveOrigin())
			{
				await this.StorageRegistry.UnregisterUriAfterConfirmation(this.GetSelectedOriginUri(), this.BrowsePanel);
				
				return true;
			}
			
			return false;
		}
		
		private Uri GetSelectedOriginUri()
		{
			return NullSafe.IfNotNull(NullSafe.IfNotNull(this.OriginTabBar, bar => bar.CheckedButton), btn => btn.GetProperty<Uri>(typeof(Uri), null));
		}
		
		#endregion
		
		#region Origins
		
		/// <summary>
		/// The click checks the tab and creates its view if needed. A connection starts only when
		/// the browser reports that it can start one.
		/// </summary>
		private async Task StartConnectionForButton(XTabBarButton button)
		{
			if (button != null)
			{
				button.PerformClick();
					
				if (button.ChildView is XStorageTreeListPair pair)
				{
					if (pair.CanStartConnection())
					{
						await pair.StartConnection(CancellationToken.None);
					}
				}
			}
		}
		
		#endregion
		
		#region Storage
		
		public  Uri InitialUri
		{
			get
			{
				return this._InitialUri;
			}
			
			set
			{
				this._InitialUri = value;
			}
		}
		
		public  Uri SelectedUri
		{
			get
			{
				return this._SelectedUri;
			}
			
			private set
			{
				// Uri equality compares values, so assigning an equal URI raises no change and no
				// enable re-check.
				if (this._SelectedUri != value)
				{
					this._SelectedUri = value;
					
					this.OnSelectedUriChanged(EventArgs.Empty);
				}
			}
		}
		
		public event EventHandler SelectedUriChanged;
		
		protected virtual void OnSelectedUriChanged(EventArgs e)
		{
			this.UpdatePathFieldDisabled();
			this.UpdateSaveButtonDisabled();
			
			if (this.SelectedUriChanged != null)
			{
				this.SelectedUriChanged(this, e);
			}
		}

		private void UpdateSelectedUri()
		{
			this.SelectedUri = this.GetSelectedUri();
		}
		
		public StorageItem SelectedFolder
		{
			get
			{
				// The folder of the checked tab's tree, or null at any missing link in the chain.
				return NullSafe.IfNotNull(this.OriginTabBar.CheckedButton, btn => NullSafe.IfNotNull(btn.ChildView as XStorageTreeListPair, pair => NullSafe.IfNotNull(pair.FolderTreeView, view => NullSafe.IfNotNull(view.PrimaryNode, pn => pn.DataItem as StorageItem))));
			}
		}
		
		private Uri GetSelectedUri()
		{
			var button = this.OriginTabBar.CheckedButton;
			
			var origin = NullSafe.IfNotNull(button, btn => btn.GetProperty<Uri>(typeof(Uri), null));
			
			if (origin == null)
			{
				return null;
			}
			
			if (origin.ToString() == "clipboard:")
			{
				return origin;
			}
			
			if (String.IsNullOrWhiteSpace(this.PathField.Text))
			{
				return null;
			}
			
			var pair = button.ChildView as XStorageTreeListPair;
			
			if (pair == null)
			{
				return null;
			}
			
			var node = NullSafe.IfNotNull(pair.FolderTreeView, tv => NullSafe.IfNotNull(tv.PrimaryNode, pn => pn.DataItem as StorageItem));
			
			if (node == null || node.Kind != StorageItemKind.Folder)
			{
				return null;
			}
			
			var fileName = this.PathField.Text + this.PathField.TrailText;
			
			var serviceOfNode = node.Connection.Service;
			
			if (!serviceOfNode.PathIsValidFileName(fileName))
			{
				return null;
			}
			
			var path = node.Path;
			
			if (!serviceOfNode.PathIsValidPath(path))
			{
				return null;
			}
			
			if (Uri.TryCreate(path, UriKind.RelativeOrAbsolute, out var pathUri) || path == "/")
			{
				// Shell and file origins with an absolute folder path produce a URI built directly
				// from the combined local path.
				if (origin.Scheme == "shell" || origin.Scheme == "file")
				{
					if (pathUri.IsAbsoluteUri)
					{
						if (pathUri != null && pathUri.IsFileWithValidPath())
						{
							return new Uri(serviceOfNode.PathCombine(path, fileName));
						}
						
						return null;
					}
				}
				
				UriBuilder builder = new UriBuilder(origin);
				
				// Clearing the path and query removes the origin's own path and query before the
				// combined path is set.
				builder.Path = null;
				builder.Query = null;
				
				builder.Path = serviceOfNode.PathCombine(path, fileName);
				
				return builder.Uri;
			}
			
			return null;
		}

		#endregion
		
		#region Customization
		
		/// <summary>
		/// Stored on the shared item handler. Setting it also writes the name field and locks it.
		/// </summary>
		public String LockedFileName
		{
			get
			{
				return this.FileItemHandler.LockedFileName;
			}
			
			set
			{
				if (this.FileItemHandler.LockedFileName != value)
				{
					this.FileItemHandler.LockedFileName  = value;
					
					this.PathField.Text = value;
					
					this.UpdatePathFieldDisabled();
				}
			}
		}
		
		public Boolean SaveToClipboardSupported
		{
			get
			{
				return this._SaveToClipboardSupported;
			}
			
			// Existing clipboard tabs are toggled here. Tabs created later read this property in
			// CreateOriginTabBarButton.
			set
			{
				if (this._SaveToClipboardSupported != value)
				{
					this._SaveToClipboardSupported = value;
					
					var button = this.GetButtonForUri(new Uri("clipboard:"));
					
					if (button != null)
					{
						button.Hidden = !value;
					}
				}
			}
		}
		
		public Boolean OverwritePrompt
		{
			get
			{
				return this._OverwritePrompt;
			}
			
			set
			{
				this._OverwritePrompt = value;
			}
		}
		
		public XStorageRegistry StorageRegistry
		{
			get
			{
				return this.StorageRegistryChannel.Value;
			}
			
			set
			{
				this.StorageRegistryChannel.SetValue(value, value != null);
			}
		}

		#endregion
		
		#region Other Overrides
		
		protected override async Task OnViewClosing(CancelEventArgs e)
		{
			// The base runs first so that its own cancellation is respected. The overwrite check
			// follows only for OK, a close that is not yet cancelled, and OverwritePrompt set.
			await base.OnViewClosing(e);
			
			if (this.DialogResult == XDialogResult.OK && !e.Cancel && this.OverwritePrompt)
			{
				var uri = this.GetSelectedUri();
				
				// Only local files that already exist are checked, and remote targets skip the
				// prompt.
				if (uri.IsFileWithValidPath() && File.Exists(uri.LocalPath))
				{
					var info = new FileInfo(uri.LocalPath);
					
					var message = "\"" + info.Name + "\" already exists.  Do you want to overwrite it?";
					
					// The size uses grouped digits, so 12345 bytes show as "12,345" with the
					// current culture's separator.
					var content = "Existing File: " + info.Length.ToString("#,##0") + " bytes" + "\n" + "Last Modified: " + info.LastWriteTime.ToLongDateString() + " " + info.LastWriteTime.ToShortTimeString();
					
					var template = new XAlertTemplate
					{
						Buttons			= XDialogButtons.OKCancel,
						ButtonText		= new[] {"Overwrite", "Cancel"},
						Icon			= XAlertIcon.Warning,
						Title			= this.Title,
						Message			= message,
						Content			= content,
						DefaultResult	= XDialogResult.Cancel,
						UnsafeResult	= XDialogResult.OK
					};
	
					// Choosing Cancel in the alert cancels the close, so the dialog stays open.
					e.Cancel = await XAlert.Show(this, template) == XDialogResult.Cancel;
				}
			}
		}
		#endregion
		
		#region Origins
		/// <summary>
		/// Applies tab bar revisions one at a time. URIs are read before each revision is applied,
		/// a removed button's child view is detached from its parent, and tabs that share a host
		/// with a removed or inserted URI are relabeled afterwards.
		/// </summary>
		private void UpdateOriginsOnButtonBarFromRevision(IRevisionEnumerator<XTabBarButton> buttonEnumerator)
		{
			while (buttonEnumerator.MoveNext())
			{
				var revision = buttonEnumerator.GetRevision();
				
				var removedUri = !revision.IsRemove() ? null : GetUri(revision.Item);
				var insertedUri = !revision.IsInsert() ? null : GetUri(revision.Item);
				
				if (revision.Operation == RevisionOperation.Remove)
				{
					var removedButton = revision.Item;
					
					if (removedButton.ChildView != null && removedButton.ChildView.ParentView != null)
					{
						removedButton.ChildView.RequestRepaint();
						
						removedButton.ChildView.ParentView.Subviews.Remove(removedButton.ChildView);
					}
				}
				
				revision.Apply(this.OriginTabBar.Buttons);
				
				if (removedUri != null)
				{
					this.UpdateTabButtonText(removedUri);
				}
				
				if (insertedUri != null)
				{
					this.UpdateTabButtonText(insertedUri);
				}
			}
		}
		
		#endregion
	}
}
