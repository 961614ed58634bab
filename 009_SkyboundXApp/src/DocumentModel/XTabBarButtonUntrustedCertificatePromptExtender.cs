/*
 * Connects an XUntrustedCertificatePrompt to a tab bar button. It keeps the prompt's modal parent
 * on the button's child view and its handler on the current document tab; closing the view without
 * cancelling dismisses any open certificate alert.
 */
using System.ComponentModel;
using System.Threading.Tasks;

using Skybound.Responsive;
using Skybound.Responsive.DocumentModel;
using Skybound.Selective;

namespace Skybound.XApp.DocumentModel
{
	public class XTabBarButtonUntrustedCertificatePromptExtender : Extender<XTabBarButton>
	{
		private XUntrustedCertificatePrompt UntrustedCertificatePrompt = new XUntrustedCertificatePrompt();

		/// <summary>
		/// Passed straight through to the prompt, which checks and extends this collection of
		/// certificate hashes.
		/// </summary>
		public System.Collections.Generic.ICollection<string> AllowedCertificates
		{
			get { return this.UntrustedCertificatePrompt.AllowedCertificates; }
			set { this.UntrustedCertificatePrompt.AllowedCertificates = value; }
		}

		protected override System.Action OnAttachAction()
		{
			var detachChildView = Channel.Create(
				() => Source.ChildView,
				handler => Source.ChildViewChanged += handler,
				handler => Source.ChildViewChanged -= handler
			).SubscribeLatest(childView => UntrustedCertificatePrompt.ModalParent = childView.GetValueOrDefault(null));
			var detachBase = base.OnAttachAction();
			var detachTab = Source.DocTabChannel().ApplyPatch(tab =>
				{
					tab.CertificateUntrusted += UntrustedCertificatePrompt.CertificateUntrusted;
					return () => tab.CertificateUntrusted -= UntrustedCertificatePrompt.CertificateUntrusted;
				});
			// Undoes the three attachments, tab handler first.
			return () => { detachTab(); if (detachBase != null) detachBase(); detachChildView.Cancel(); };
		}

		[EventHandler]
		private Task ViewClosing(object sender, CancelEventArgs e)
		{
			if (!e.Cancel)
				this.UntrustedCertificatePrompt.CancelDialog();
			return Task.FromResult(0);
		}
	}
}
