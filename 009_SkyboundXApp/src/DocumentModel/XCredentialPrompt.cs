/*
 * Asks for credentials when a storage request needs them and saves accepted ones.
 * CredentialRequired tries a stored credential on the first attempt; otherwise it shows a
 * CredentialAlert over ModalParent and writes the entered values into the event args.
 * CredentialValidated later stores the credential under the same key, which GetCredentialUri
 * builds. A static event lets a prompt accepted in one instance fill in and submit other open
 * prompts for the same key.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

using Skybound.Responsive;
using Skybound.Responsive.DocumentModel;
using Skybound.Responsive.Storage;
using Skybound.Selective;

namespace Skybound.XApp.DocumentModel
{
	public class XCredentialPrompt
	{


		public XView ModalParent { get; set; }

		private Skybound.ApplicationServices.ICredentialStorage _CredentialStorage;
		public Skybound.ApplicationServices.ICredentialStorage CredentialStorage
		{
			get { return _CredentialStorage; }
			set { _CredentialStorage = value; }
		}

		/// <summary>
		/// Set only while its dialog is open, so CancelDialog and the shared handler act on a live
		/// prompt.
		/// </summary>
		private CredentialAlert CurrentCredentialAlert;

		public async Task CredentialRequired(object sender, StorageCredentialEventArgs e)
		{
			// The key is the same one CredentialValidated stores under.
			var credentialUri = GetCredentialUri(e);

			if (e.FirstAttempt && CredentialStorage != null)
				e.Credential = CredentialStorage.GetCredential(credentialUri);
			
			// A stored credential found on the first attempt is used without prompting. A missing
			// one, or a retry after a rejected credential, shows the prompt pre-filled with what
			// was tried.
			if (e.Credential == null || !e.FirstAttempt)
			{
				if (ModalParent != null)
				{
					var userName = e.Credential == null ? null : e.Credential.UserName;
					var password = e.Credential == null ? null : e.Credential.Password;
					bool rememberChecked = true;

					// Proxy challenges name the proxy host; other statuses name the directory of
					// the URI without its credential.
					var message = Equals(e.Status, HttpStatusCode.ProxyAuthenticationRequired)
						? Skybound.ApplicationServices.AppInfo.ProductName + " requires a password for the proxy server \"" + e.RequestingUri.Host + "\"."
						: Skybound.ApplicationServices.AppInfo.ProductName + " requires a password to access \"" + e.RequestingUri.RemoveCredential().GetDirectory().ToStringOrLocalPath() + "\".";

					// The user name falls back to the URI's login and is read-only whenever the
					// URI has one. The remember box appears only when there is storage, and it
					// starts checked.
					CurrentCredentialAlert = new CredentialAlert()
					{
						Message = message,
						UserName = userName ?? e.RequestingUri.UserInfoLogin(),
						UserNameReadOnly = e.RequestingUri.UserInfoLogin().Length > 0,
						Password = password,
						ShowRememberCheckBox = (this.CredentialStorage != null),
						RememberChecked = rememberChecked
					};

					// When another instance accepts credentials for the same key, this prompt is
					// filled in with them and submitted with its remember box cleared.
					var credentialsAcceptedHandler = new Action<Uri, System.Net.NetworkCredential>((Uri uri, System.Net.NetworkCredential credential) =>
						{
							if (uri == credentialUri && CurrentCredentialAlert != null)
							{
								CurrentCredentialAlert.CloseDialog(credential.UserName, credential.Password, false);
							}
						});
					// Attached only while the dialog is open and removed before this instance
					// raises the event, so it never answers its own broadcast.
					CredentialsAccepted += credentialsAcceptedHandler;
					XDialogResult result = await CurrentCredentialAlert.ShowDialog(ModalParent);
					CredentialsAccepted -= credentialsAcceptedHandler;
					var currentCredentialAlert = CurrentCredentialAlert;
					CurrentCredentialAlert = null;

					if (result == XDialogResult.OK)
					{
						e.Credential = new System.Net.NetworkCredential(currentCredentialAlert.UserName, currentCredentialAlert.Password);
						// The remember box decides whether the validated event, which
						// CredentialValidated handles, is raised.
						e.RaiseValidatedEvent = currentCredentialAlert.RememberChecked;

						if (CredentialsAccepted != null)
							CredentialsAccepted(credentialUri, e.Credential);
					}
					else
					{
						// Any result other than OK clears the credential and suppresses the
						// validated event.
						e.Credential = null;
						e.RaiseValidatedEvent = false;
					}
				}
			}
		}

		/// <summary>
		/// Builds the storage key with credentials stripped. A 401 keys on the URI's directory, a
		/// 407 on the whole URI, and any other status on the URI without its password, path and
		/// query.
		/// </summary>
		private static Uri GetCredentialUri(StorageCredentialEventArgs e)
		{
			if (Equals(e.Status, HttpStatusCode.Unauthorized))
				return e.RequestingUri.RemoveCredential().GetDirectory();
			if (Equals(e.Status, HttpStatusCode.ProxyAuthenticationRequired))
				return e.RequestingUri.RemoveCredential();
			return e.RequestingUri.RemovePassword().RemovePathAndQuery();
		}

		/// <summary>
		/// Stores only for 401 or 407 challenges, or when the scheme's storage service needs a
		/// connection; completes synchronously.
		/// </summary>
		public Task CredentialValidated(object sender, StorageCredentialEventArgs e)
		{
			// Other services store a credential only when they need a connection.
			if (CredentialStorage != null &&
				(Equals(e.Status, HttpStatusCode.Unauthorized) || Equals(e.Status, HttpStatusCode.ProxyAuthenticationRequired) ||
				StorageService.FromScheme(e.RequestingUri.Scheme).IfNotNull(service => service.IsConnectionRequired)))
			{
				CredentialStorage.SetCredential(GetCredentialUri(e), e.Credential);
			}
			return Task.FromResult(0);
		}

		public void CancelDialog()
		{
			if (this.CurrentCredentialAlert != null)
				this.CurrentCredentialAlert.CancelDialog();
		}

		private static event Action<Uri, NetworkCredential> CredentialsAccepted;

		private class CredentialAlert
		{
			public string Message { get; set; }
			public string UserName { get; set; }
			public bool UserNameReadOnly { get; set; }
			public string Password { get; set; }
			public bool ShowRememberCheckBox { get; set; }
			public bool RememberChecked { get; set; }

			private XAlertView AlertView;

			/// <summary>
			/// After the alert closes, copies the edited user name, password and remember state
			/// back from the template, whatever the result.
			/// </summary>
			public async Task<XDialogResult> ShowDialog(XView modalFor)
			{
				var template = new XAlertTemplate()
				{
					Title = "Password Required",
					Content = Message,
					Buttons = XDialogButtons.OKCancel,
					ButtonText = new[] { "Continue", "Cancel" },
					FieldLabels = new[] { "User Name:", "Password:" },
					FieldText = new[] { UserName, Password },
					FieldTypes = new[] { UserNameReadOnly ? XAlertFieldType.ReadOnly : XAlertFieldType.Text, XAlertFieldType.Password },
					Icon = XAlertIcon.SecurityPrompt,
					CheckBoxText = ShowRememberCheckBox ? "Remember this password securely" : null,
					CheckBoxChecked = RememberChecked,
					MaxWindowWidth = 440,
					DefaultResult = XDialogResult.OK,
					DisplayAsModalSubview = true,
					OnAlertViewInitialized = (alertView => this.AlertView = alertView)
				};

				var result = await XAlert.Show(modalFor, template);

				AlertView = null;
				UserName = template.FieldText[0];
				Password = template.FieldText[1];
				RememberChecked = template.CheckBoxChecked;

				return result;
			}

			/// <summary>
			/// Types the values into both fields, keeps the password field's scroll in range, sets
			/// the remember box and clicks OK.
			/// </summary>
			public void CloseDialog(string userName, string password, bool rememberChecked)
			{
				if (AlertView != null)
				{
					var userNameTextField = AlertView.FieldViews.ElementAt(0) as XTextField;
					var passwordTextField = AlertView.FieldViews.ElementAt(1) as XTextField;

					userNameTextField.Text = userName;
					passwordTextField.Text = password;
					passwordTextField.EnforceMaximumScrollOffset();

					AlertView.CheckBox.IsChecked = rememberChecked;
					AlertView.ButtonBar.GetButtonForResult(XDialogResult.OK).PerformClick();
				}
			}

			public void CancelDialog()
			{
				AlertView.ButtonBar.GetButtonForResult(XDialogResult.Cancel).PerformClick();
			}
		}
	}
}
