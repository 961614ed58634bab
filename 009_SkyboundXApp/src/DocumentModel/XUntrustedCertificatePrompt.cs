/*
 * Decides whether a certificate the storage layer does not trust may be used. CertificateUntrusted
 * first allows it if its hash is in AllowedCertificates; otherwise it shows an alert with a single
 * Ignore button over ModalParent. Accepting adds the hash and, through a static event, tells other
 * open alerts for the same server and hash to accept too.
 */
using System;
using System.Linq;

using Skybound.Responsive;
using Skybound.Responsive.DocumentModel;
using Skybound.Responsive.Storage;
using Skybound.Selective;

namespace Skybound.XApp.DocumentModel
{
	public class XUntrustedCertificatePrompt
	{
		private System.Collections.Generic.ICollection<string> _AllowedCertificates;
		public System.Collections.Generic.ICollection<string> AllowedCertificates
		{
			get
			{
				return this._AllowedCertificates;
			}
			set
			{
				this._AllowedCertificates = value;
			}
		}

		public XView ModalParent { get; set; }

		private XAlertView CurrentCertificateValidationAlert;

		public async System.Threading.Tasks.Task CertificateUntrusted(object sender, StorageCertificateEventArgs e)
		{
			// Key for the server: the directory URI with its password and path removed, used in
			// the message and to match other prompts.
			var credentialUri = e.RequestingUri.GetDirectory().RemovePassword().RemovePath();

			if (this.AllowedCertificates != null && !e.IsCertificateAllowed)
				e.IsCertificateAllowed = this.AllowedCertificates.Any(cert => cert == e.CertHash);

			if (!e.IsCertificateAllowed)
			{
				if (ModalParent != null)
				{
					string host = credentialUri.ToString();
					string messageEntireTest = "There is an error with the security certificate provided by the server " + host;
					var template = new XAlertTemplate
					{
						Title = "Untrusted Security Certificate",
						Content = messageEntireTest,
						ContentAttributeMap = Skybound.TextRendering.AttributeMap.Empty.ApplyFontAttributes(
							messageEntireTest.Length-host.Length, host.Length, new Skybound.TextRendering.FontAttributes { Bold = true }
						),
						Buttons = XDialogButtons.OK,
						ButtonText = new[] { "Ignore" },
						Icon = XAlertIcon.Warning,
						MaxWindowWidth = 440,
						DefaultResult = XDialogResult.OK,
						DisplayAsModalSubview = true,
						OnAlertViewInitialized = (alert => this.CurrentCertificateValidationAlert = alert)
					};
					Action<Uri, string> certificateAllowedHandler = (allowedUri, certificate) =>
					{
						if (allowedUri == credentialUri && certificate == e.CertHash && CurrentCertificateValidationAlert != null)
							CurrentCertificateValidationAlert.ButtonBar.GetButtonForResult(XDialogResult.OK).PerformClick();
					};
					UntrustedCertificateAllowed += certificateAllowedHandler;
					// The handler is attached only while this alert is shown and removed before
					// the event is raised below, so this prompt does not react to its own
					// broadcast.
					var result = await XAlert.Show(ModalParent, template);
					UntrustedCertificateAllowed -= certificateAllowedHandler;

					CurrentCertificateValidationAlert = null;

					if (result == XDialogResult.OK)
					{
						e.IsCertificateAllowed = true;
						if (AllowedCertificates != null)
							AllowedCertificates.Add(e.CertHash);

						if (UntrustedCertificateAllowed != null)
							UntrustedCertificateAllowed(credentialUri, e.CertHash);
					}
				}
			}
		}

		private static event System.Action<Uri, string> UntrustedCertificateAllowed;

		/// <summary>
		/// Closes the open alert at once without clicking Ignore.
		/// </summary>
		public void CancelDialog()
		{
			if (this.CurrentCertificateValidationAlert != null)
				this.CurrentCertificateValidationAlert.CloseImmediately();
		}
	}
}
