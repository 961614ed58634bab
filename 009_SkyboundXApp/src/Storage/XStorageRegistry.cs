/*
 * Keeps a sorted list of server origin URIs in which no two entries share scheme, host, effective
 * port and login. The list is static, so every instance shares it, while each instance has its own
 * credential storage and events. Entries are added, edited or removed either directly or through a
 * modal alert. The prompt paths build a URI from the alert's fields, update the list, copy the
 * login and password into CredentialStorage when one is set, and raise PromptCompleted. Removal
 * first awaits UnregisterConfirmationRequired handlers, any of which can cancel it.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Skybound.ApplicationServices;
using Skybound.Responsive;
using Skybound.Responsive.DocumentModel;
using Skybound.Responsive.Storage;
using Skybound.Selective;
using Skybound.TextRendering;
using Skybound.XApp.Storage;

namespace Skybound.XApp.Storage {
    public class XStorageRegistry {
        /// <summary>
        /// Ordered by Compare through RegisterUri's sorted insert, with equal entries rejected.
        /// </summary>
        private static readonly SelectableCollection<Uri> RegisteredUris = new SelectableCollection<Uri>();
        private static XStorageRegistry _Default;
        /// <summary>
        /// Optional; when null, the prompt methods update the list but save no credentials.
        /// </summary>
        private ICredentialStorage _CredentialStorage;

        public static XStorageRegistry Default {
            get {
                return _Default ?? (_Default = new XStorageRegistry());
            }
        }

        public XStorageRegistry() {
        }

        public ICredentialStorage CredentialStorage {
            get { return _CredentialStorage; }
            set { _CredentialStorage = value; }
        }

        public event EventHandler<PromptInitializedEventArgs> PromptInitialized;
        /// <summary>
        /// Raised as the last step of alert setup, so handlers can change the alert's fully wired
        /// views before it is used.
        /// </summary>
        protected virtual void OnPromptInitialized(PromptInitializedEventArgs e) {
            if (PromptInitialized != null) {
                PromptInitialized(this, e);
            }
        }

        public class PromptInitializedEventArgs : EventArgs {
            private readonly XAlertView _AlertView;
            private readonly Uri _OriginUri;

            public PromptInitializedEventArgs(XAlertView alertView, Uri originUri) {
                this._AlertView = alertView;
                this._OriginUri = originUri;
            }

            public XAlertView AlertView {
                get { return _AlertView; }
            }

            public Uri OriginUri {
                get { return _OriginUri; }
            }
        }

        public event EventHandler<PromptCompletedEventArgs> PromptCompleted;
        protected virtual void OnPromptCompleted(PromptCompletedEventArgs e) {
            if (PromptCompleted != null) {
                PromptCompleted(this, e);
            }
        }

        public class PromptCompletedEventArgs : EventArgs {
            private readonly Uri _OldOriginUri;
            private readonly Uri _NewOriginUri;

            public PromptCompletedEventArgs(Uri oldOriginUri, Uri newOriginUri) {
                this._OldOriginUri = oldOriginUri;
                this._NewOriginUri = newOriginUri;
            }

            public Uri OldOriginUri {
                get { return _OldOriginUri; }
            }

            public Uri NewOriginUri {
                get { return _NewOriginUri; }
            }
        }

        public event AsyncEventHandler<UnregisterConfirmationRequiredEventArgs> UnregisterConfirmationRequired;
        /// <summary>
        /// The returned task is awaited before Cancel is read, so handlers can ask the user
        /// asynchronously.
        /// </summary>
        protected virtual Task OnUnregisterConfirmationRequired(UnregisterConfirmationRequiredEventArgs e) {
            return AsyncEventHandler.Run(UnregisterConfirmationRequired, this, e);
        }

        public event EventHandler<UnregisterConfirmedEventArgs> UnregisterConfirmed;
        protected virtual void OnUnregisterConfirmed(UnregisterConfirmedEventArgs e) {
            if (UnregisterConfirmed != null) {
                UnregisterConfirmed(this, e);
            }
        }

        public class UnregisterConfirmedEventArgs : EventArgs {
            private readonly Uri _OriginUri;

            public UnregisterConfirmedEventArgs(Uri originUri) {
                this._OriginUri = originUri;
            }

            public Uri OriginUri {
                get { return _OriginUri; }
            }
        }

        /// <summary>
        /// Cancel starts false, so removal goes ahead unless a handler sets it.
        /// </summary>
        public class UnregisterConfirmationRequiredEventArgs : System.ComponentModel.CancelEventArgs {
            private readonly Uri _OriginUri;
            private readonly XView _ModalParent;

            public UnregisterConfirmationRequiredEventArgs(Uri originUri, XView modalParent) {
                this._OriginUri = originUri;
                this._ModalParent = modalParent;
            }

            public Uri OriginUri {
                get { return _OriginUri; }
            }

            public XView ModalParent {
                get { return _ModalParent; }
            }
        }

        private static int Compare(Uri a, Uri b) {
            int compResult = string.Compare(a.Scheme, b.Scheme, StringComparison.OrdinalIgnoreCase);
            if (compResult != 0) {
                return compResult;
            }

            compResult = string.Compare(a.Host, b.Host, StringComparison.OrdinalIgnoreCase);
            if (compResult != 0) {
                return compResult;
            }

            compResult = StorageService.GetPortOrDefault(a).CompareTo(StorageService.GetPortOrDefault(b));
            if (compResult != 0) {
                return compResult;
            }

            compResult = a.UserInfoLogin().CompareTo(b.UserInfoLogin());
            if (compResult != 0) {
                return compResult;
            }

            return 0;
        }

        public ISelector<Uri> GetRegisteredUriSelector() {
            return RegisteredUris.GetSelector();
        }

        /// <summary>
        /// A null URI gives false instead of throwing. The match uses Compare, so a URI with a
        /// different password or path still counts as registered.
        /// </summary>
        public bool IsRegisteredUri(Uri originUri) {
            return originUri != null && RegisteredUris.FindIndex(u => Compare(u, originUri) == 0) >= 0;
        }

        public bool RegisterUri(Uri originUri) {
            Require.NotNull(originUri, "originUri");

            // Stripping happens before the comparison, so the stored entry is the reduced URI, not
            // the one passed in.
            originUri = originUri.RemovePassword().RemovePathAndQuery();
            for (int i = 0; i < RegisteredUris.Count; ++i) {
                int compResult = Compare(RegisteredUris[i], originUri);
                if (compResult > 0) {
                    RegisteredUris.Insert(i, originUri);
                    return true;
                } else if (compResult == 0) {
                    return false;
                }
            }

            RegisteredUris.Add(originUri);
            return true;
        }

        /// <summary>
        /// Returns null when the alert is cancelled or no storage service handles the chosen
        /// scheme. Otherwise it returns the entered URI, even when an equal entry already existed;
        /// in that case no credential is saved and no event is raised.
        /// </summary>
        public async Task<Uri> RegisterUriByPrompt(XView modalParent) {
            Uri originUri = await ShowOriginDetailsPrompt(modalParent, null);
            if (originUri != null && StorageService.FromScheme(originUri.Scheme) != null) {
                // Save new entry
                if (RegisterUri(originUri)) {
                    if (CredentialStorage != null) {
                        // originUri here still holds the typed password, because RegisterUri
                        // reduces only its own copy.
                        CredentialStorage.SetCredential(originUri, new NetworkCredential(originUri.UserInfoLogin(), originUri.UserInfoPassword()));
                    }

                    OnPromptCompleted(new PromptCompletedEventArgs(null, originUri));
                }

                return originUri;
            }

            return null;
        }

        /// <summary>
        /// Removes at most one entry, since entries never compare equal. Credentials and events are
        /// left to the callers.
        /// </summary>
        public bool UnregisterUri(Uri originUri) {
            if (originUri != null) {
                int index = RegisteredUris.FindIndex(u => Compare(u, originUri) == 0);
                if (index >= 0) {
                    RegisteredUris.RemoveAt(index);
                    return true;
                }
            }

            return false;
        }

        public async Task<bool> UnregisterUriAfterConfirmation(Uri originUri, XView modalParent) {
            // Unknown URIs return false before handlers are asked anything.
            if (!IsRegisteredUri(originUri)) {
                return false;
            }

            UnregisterConfirmationRequiredEventArgs e = new UnregisterConfirmationRequiredEventArgs(originUri, modalParent);
            await OnUnregisterConfirmationRequired(e);
            // The list can change while handlers run, so the removal can still fail and return
            // false.
            if (!e.Cancel && UnregisterUri(originUri)) {
                OnUnregisterConfirmed(new UnregisterConfirmedEventArgs(originUri));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removing and then re-adding lets a changed scheme, host, port or login move the entry to
        /// its new sorted place. The result is true once the old entry is removed, whatever
        /// RegisterUri returns.
        /// </summary>
        public bool UpdateRegisteredUri(Uri oldOriginUri, Uri newOriginUri) {
            Require.NotNull(oldOriginUri, "oldOriginUri");
            Require.NotNull(newOriginUri, "newOriginUri");

            int index = RegisteredUris.FindIndex(u => Compare(u, oldOriginUri) == 0);
            if (index >= 0) {
                RegisteredUris.RemoveAt(index);
                RegisterUri(newOriginUri);
                return true;
            }

            return false;
        }

        public async Task<Uri> UpdateRegisteredUriByPrompt(Uri oldOriginUri, XView modalParent) {
            Require.NotNull(oldOriginUri, "oldOriginUri");

            Uri originUri = await ShowOriginDetailsPrompt(modalParent, oldOriginUri);
            if (originUri != null && UpdateRegisteredUri(oldOriginUri, originUri)) {
                if (CredentialStorage != null) {
                    // The credential is stored under the URI, which may have changed, so the old
                    // one is deleted before the new one is saved.
                    CredentialStorage.DeleteCredential(oldOriginUri);
                    CredentialStorage.SetCredential(originUri, new NetworkCredential(originUri.UserInfoLogin(), originUri.UserInfoPassword()));
                }

                OnPromptCompleted(new PromptCompletedEventArgs(oldOriginUri, originUri));
                return originUri;
            }

            return null;
        }

        /// <summary>
        /// Shows a five-field alert (server, user name, password, port and protocol) and returns
        /// the URI built from it, with login and password embedded, or null on cancel. When
        /// existingUri is given, its values fill the fields. The port stays blank when it equals
        /// the scheme's default, which is then shown only as cue text.
        /// </summary>
        private async Task<Uri> ShowOriginDetailsPrompt(XView modalFor, Uri existingUri) {
            string host = "";
            string username = "";
            string password = "";
            string port = "";

            if (existingUri != null) {
                host = existingUri.Host;
                username = existingUri.UserInfoLogin();
                password = existingUri.UserInfoPassword();
                int actualPort = StorageService.GetPortOrDefault(existingUri);
                port = actualPort == StorageService.FromScheme(existingUri.Scheme).DefaultPortForScheme(existingUri.Scheme) ? "" : actualPort.ToString();
            }

            XAlertTemplate template = new XAlertTemplate() {
                Message = existingUri == null ? "Connect to FTP Server" : "Edit FTP Server",
                Buttons = XDialogButtons.OKCancel,
                ButtonText = new[] { existingUri == null ? "Connect" : "Save", "Cancel" },
                DefaultResult = XDialogResult.OK,
                FieldLabels = new[] { "Server:", "User Name:", "Password:", "Port:", "" },
                FieldCueText = new[] { "ftp.domain.com" },
                FieldTypes = new[] { XAlertFieldType.Text, XAlertFieldType.Text, XAlertFieldType.Password, XAlertFieldType.Numeric, XAlertFieldType.RadioButtons },
                FieldText = new[] { host, username, password, port, "FTP|FTP with Implicit SSL|FTP with TLS/SSL|SFTP" },
                DisplayAsModalSubview = !(modalFor is XWindow),
                MaxWindowWidth = 400,
                OnAlertViewInitialized = (alertView) => {
                    // These indexes follow the order of the template's field arrays. The same
                    // order is used when FieldText is read back after the alert closes.
                    XTextField serverField = alertView.FieldViews.ElementAt(0) as XTextField;
                    XTextField userNameField = alertView.FieldViews.ElementAt(1) as XTextField;
                    XTextField passwordField = alertView.FieldViews.ElementAt(2) as XTextField;
                    XTextField portField = alertView.FieldViews.ElementAt(3) as XTextField;

                    // OK is disabled while the server is blank or not a recognisable host name, or
                    // the user name or password is blank, or the port is non-empty and not an
                    // integer from 0 to 65535. For example, "70000" disables OK, while an empty
                    // port is allowed and means the default port.
                    Action updateConnectButtonDisabled = () => {
                        alertView.ButtonBar.GetButtonForResult(XDialogResult.OK).Disabled =
                            string.IsNullOrWhiteSpace(serverField.Text) || Uri.CheckHostName(serverField.Text) == UriHostNameType.Unknown || 
                            string.IsNullOrWhiteSpace(passwordField.Text) || string.IsNullOrWhiteSpace(userNameField.Text) ||
                            (portField.Text.Length > 0 && !ushort.TryParse(portField.Text, out _));
                    };
                    // Run once so the starting state reflects the prefilled text; an empty new
                    // prompt starts with OK disabled.
                    updateConnectButtonDisabled();

                    XView protocolView = alertView.FieldViews.ElementAt(4);
                    XButton ftpButton = protocolView.Subviews[0] as XButton;
                    XButton ftpsImplicitSSLButton = protocolView.Subviews[1] as XButton;
                    XButton ftpsExplicitSSLButton = protocolView.Subviews[2] as XButton;
                    XButton sftpButton = protocolView.Subviews[3] as XButton;
                    // Each radio button is tagged with its scheme in the same order as the option
                    // labels in FieldText[4].
                    ftpButton.SetProperty("Scheme", "ftp", null);
                    ftpsImplicitSSLButton.SetProperty("Scheme", "ftp+ssl", null);
                    ftpsExplicitSSLButton.SetProperty("Scheme", "ftps", null);
                    sftpButton.SetProperty("Scheme", "sftp", null);

                    // Only the button that becomes checked updates the port cue text, which shows
                    // that scheme's default port, so an empty port field visibly means the
                    // default.
                    EventHandler protocolSelectionChanged = (s, e) => {
                        if ((s as XButton).IsChecked) {
                            string scheme = (s as XButton).GetProperty<string>("Scheme", "ftp");
                            int port1 = StorageService.FromScheme(scheme).DefaultPortForScheme(scheme);
                            portField.CueText = port1.ToString();
                        }
                    };

                    // Subscribing before setting IsChecked lets the initial check update the cue
                    // text. New entries start on plain ftp. An existing scheme outside the four
                    // leaves every button unchecked.
                    foreach (XButton button in protocolView.Subviews.OfType<XButton>()) {
                        button.CheckStateChanged += protocolSelectionChanged;
                        button.IsChecked = (existingUri?.Scheme ?? "ftp") == button.GetProperty<string>("Scheme", "ftp");
                    }

                    // Each edit to any text field re-evaluates the OK button.
                    foreach (XTextField textField in alertView.FieldViews.OfType<XTextField>()) {
                        textField.TextEdited += (object a, StringPublisherEventArgs b) => {
                            updateConnectButtonDisabled();
                        };
                    }

                    OnPromptInitialized(new PromptInitializedEventArgs(alertView, existingUri));
                }
            };

            // After OK, the code reads the edited values back from template.FieldText.
            XDialogResult result = await XAlert.Show(modalFor, template);
            if (result == XDialogResult.OK) {
                string hostField = template.FieldText[0];
                string userNameField = template.FieldText[1];
                string passwordField = template.FieldText[2];
                // Maps the option label back to a scheme, and any unrecognised label falls back to
                // ftp. This table must stay in step with the Scheme values set on the buttons.
                string protocolField = template.FieldText[4] == "FTP" ? "ftp" :
                    template.FieldText[4] == "FTP with Implicit SSL" ? "ftp+ssl" :
                    template.FieldText[4] == "FTP with TLS/SSL" ? "ftps" :
                    template.FieldText[4] == "SFTP" ? "sftp" :
                    "ftp";
                // -1 marks an empty or unparsable port. Leaving UriBuilder's port unset then gives
                // the scheme's default port.
                int portField = ushort.TryParse(template.FieldText[3], out ushort portFieldVal) ? portFieldVal : -1;

                // The returned URI carries the password. RegisterUri strips it before storing, and
                // the credential copy is made from this URI by the callers.
                UriBuilder builder = new UriBuilder();
                builder.Scheme = protocolField;
                builder.Host = hostField;
                builder.SetUserNameAndEscape(userNameField);
                builder.SetPasswordAndEscape(passwordField);
                if (portField >= 0) {
                    builder.Port = portField;
                }

                return builder.Uri;
            }

            return null;
        }
    }
}
