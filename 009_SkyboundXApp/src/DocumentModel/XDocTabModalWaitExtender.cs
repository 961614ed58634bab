/*
 * Covers a document tab with a modal wait view while it runs an async operation. The view appears
 * only if the operation is still running when an AsyncTimeout of 250 fires. It gains a cancel
 * button after a mouse press on its parent, and hides itself while the tab shows any other modal.
 */
using Skybound.Responsive;
using Skybound.Responsive.DocumentModel;
using Skybound.Selective;

namespace Skybound.XApp.DocumentModel
{
	public class XDocTabModalWaitExtender : Extender<DocTab>
	{
		protected override System.Action OnAttachAction()
		{
			return Channel.Create(() => Source.InAsyncOperation,
				handler => Source.InAsyncOperationChanged += handler,
				handler => Source.InAsyncOperationChanged -= handler)
				.ApplyPatchWhenTrue(() =>
				{
					XModalWaitView modalWaitView = null;
					// Set by the undo action. It is checked both before the view is built and
					// after ShowModal, since the operation may end while the view is being shown.
					var isCancelled = false;
					var timeout = new AsyncTimeout(250, x =>
						{
							if (isCancelled)
								return;

							modalWaitView = new XModalWaitView()
							{
								Position = Responsive.Layout.StackPosition.Fill,
								BoundsRequestNoResize = true,
								BoundsRequestAlignment = RectAlignment.Center,
								SizeRequestMinimum = new Size32(32, 32)
							};
							modalWaitView.ParentVisualChannel().ApplyPatch(parent =>
							{
								XMouseEventHandler reviewMouseDown = null;
								reviewMouseDown = (a, b) =>
								{
									if (modalWaitView.IsVisible)
										modalWaitView.ShowCancelButton = true;
								};
								parent.ReviewMouseDown += reviewMouseDown;
								return (() => parent.ReviewMouseDown -= reviewMouseDown);
							});
							modalWaitView.CancelButton.Click += (a, b) => Source.CancelAsyncOperation();

							Channel.ApplyPatchWhenTrue(
								(Source.UITab as XTabBarButton).ChildView.ModalChildren
									.Where(v => v != modalWaitView).Any(),
								() =>
								{
									modalWaitView.IfNotNull(mwv => mwv.Hidden = true);
									return (() => modalWaitView.IfNotNull(mwv => mwv.Hidden = false));
								});

							modalWaitView.ShowModal((Source.UITab as XTabBarButton).ChildView);
							if (isCancelled)
							{
								modalWaitView.Close();
								modalWaitView = null;
							}
						}, null);

					// Runs when the operation ends: stops the pending timeout and closes the view
					// if it was shown.
					return () =>
						{
							isCancelled = true;
							timeout.Cancel();
							if (modalWaitView != null)
							{
								modalWaitView.Close();
								modalWaitView = null;
							}
						};
				});
		}
	}
}
