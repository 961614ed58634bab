/*
 * Connects an XCredentialPrompt to a tab bar button. The prompt's modal parent follows the
 * button's child view, and its handlers are attached to the button's document tab for as long as
 * that tab is current. A close that goes ahead cancels any open prompt.
 */
using System.ComponentModel;
using System.Threading.Tasks;

using Skybound.Responsive;
using Skybound.Responsive.DocumentModel;
using Skybound.Selective;

namespace Skybound.XApp.DocumentModel
{
	public class XTabBarButtonCredentialPromptExtender : Extender<XTabBarButton>
	{
		/// <summary>
		/// One prompt per extender, so CancelDialog reaches only this button's dialog.
		/// </summary>
		private XCredentialPrompt CredentialPrompt = new XCredentialPrompt();

		public Skybound.ApplicationServices.ICredentialStorage CredentialStorage
		{
			get { return this.CredentialPrompt.CredentialStorage; }
			set { this.CredentialPrompt.CredentialStorage = value; }
		}

		protected override System.Action OnAttachAction()
		{
			var detachChildView = Channel.Create(
				() => Source.ChildView,
				handler => Source.ChildViewChanged += handler,
				handler => Source.ChildViewChanged -= handler
			).SubscribeLatest(childView => CredentialPrompt.ModalParent = childView.GetValueOrDefault(null));
			var detachBase = base.OnAttachAction();
			var detachTab = Source.DocTabChannel().ApplyPatch(tab =>
			   {
			   	tab.CredentialRequired += CredentialPrompt.CredentialRequired;
			   	tab.CredentialValidated += CredentialPrompt.CredentialValidated;
			   	return () =>
			   		{
			   			tab.CredentialRequired -= CredentialPrompt.CredentialRequired;
			   			tab.CredentialValidated -= CredentialPrompt.CredentialValidated;
			   		};
			   });
			// Detaches in reverse: tab handlers first, then the base attachment when there is one,
			// then the child view subscription.
			return () => { detachTab(); if (detachBase != null) detachBase(); detachChildView.Cancel(); };
		}

		[EventHandler]
		private Task ViewClosing(object sender, CancelEventArgs e)
		{
			if (!e.Cancel)
				this.CredentialPrompt.CancelDialog();
			return Task.FromResult(0);
		}
	}
}
