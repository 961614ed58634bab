/*
 * Shows a warning alert on a document tab whenever it has a load error, and closes it when that
 * error is replaced or the extender detaches. The buttons offered depend on the error and the tab.
 * Retry appears when the error can be retried, Close when the tab can close and has no document,
 * and Continue when the file is missing but a document is already open.
 */
using Skybound.Responsive;
using Skybound.Responsive.DocumentModel;
using Skybound.Responsive.Storage;
using Skybound.Selective;

namespace Skybound.XApp.DocumentModel
{
	public class XDocTabLoadErrorExtender : Extender<DocTab>
	{
		protected override System.Action OnAttachAction()
		{
			return Channel.Create(() => Source.LoadError,
				handler => Source.LoadErrorChanged += handler,
				handler => Source.LoadErrorChanged -= handler)
				.ApplyPatch(
					loadError =>
					{
						var buttons = XDialogButtons.None;
						var buttonText = new System.Collections.Generic.List<string>();

						if (loadError.CanRetry())
						{
							buttons |= XDialogButtons.Yes;
							buttonText.Add("Retry");
						}

						if ((Source.UITab as XTabBarButton).CanClose() && Source.Document == null)
						{
							buttons |= XDialogButtons.No;
							buttonText.Add("Close");
						}

						if (loadError.IsNotFoundError && Source.Document != null)
						{
							buttons |= XDialogButtons.Cancel;
							buttonText.Add("Continue");
						}

						XAlertView alertView = null;
						var alert = new XAlertTemplate
						{
							Buttons = buttons,
							Title = loadError.IsNotFoundError ? "Document Not Found" : "Document Not Opened",
							Message = "The file \"" + loadError.LoadUri.RemoveFragment().RemoveQuery().ToStringOrLocalPath() + "\" could not be opened.",
							ButtonText = buttonText.ToArray(),
							Content = loadError.Message,
							Icon = XAlertIcon.Warning,
							DefaultResult = XDialogResult.Yes,
							DisplayAsModalSubview = true,
							OnAlertViewInitialized = view => alertView = view
						};
						// The choice is handled on the captured synchronization context. Retry
						// retries the load, Close closes the tab, and Continue reverts the
						// document to empty content.
						XAlert.Show((Source.UITab as XTabBarButton).ChildView, alert).ContinueWith(async task =>
						{
							if (task.Result == XDialogResult.Yes)
								loadError.Retry();
							else if (task.Result == XDialogResult.No)
								await Source.Close();
							else if (task.Result == XDialogResult.Cancel)
								await Source.RevertAsync(new byte[0], false, System.Threading.CancellationToken.None);
						}, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());

						// Undo action for this error: closes the modal that hosts the alert.
						return (() => alertView.CloseFirstModalAncestor());
					});
		}
	}
}
