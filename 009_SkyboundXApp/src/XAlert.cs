/*
 * Shows an alert built from an XAlertTemplate and returns a task that completes with the dialog
 * result once the user closes it. The string overloads only fill a template and pass it to the
 * template overload. That overload checks the event loop and, if needed, moves the work to the UI
 * thread. UIThread_Show then builds an XAlertView and either shows it inside modalFor as a modal
 * subview, or wraps it in an XDialog that is modal to a parent dialog or, when there is none,
 * centered on screen.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Skybound.Responsive;
using Skybound.Selective;
using System.Threading;
using Skybound.Responsive.Layout;

namespace Skybound.XApp
{
	public class XAlert
	{
		/// <summary>
		/// The first three overloads always use OK as the buttons; only the four-argument overload
		/// lets the caller choose them.
		/// </summary>
		public static Task<XDialogResult> Show(XView modalFor, string message)
		{
			var t = new XAlertTemplate { Buttons = XDialogButtons.OK, Message = message };
			return Show(modalFor, t);
		}

		public static Task<XDialogResult> Show(XView modalFor, string message, string title)
		{
			var t = new XAlertTemplate { Buttons = XDialogButtons.OK, Message = message, Title = title };
			return Show(modalFor, t);
		}

		public static Task<XDialogResult> Show(XView modalFor, string message, string title, XAlertIcon icon)
		{
			var t = new XAlertTemplate { Buttons = XDialogButtons.OK, Message = message, Title = title, Icon = icon };
			return Show(modalFor, t);
		}

		public static Task<XDialogResult> Show(XView modalFor, string message, string title, XAlertIcon icon,
			XDialogButtons buttons)
		{
			var t = new XAlertTemplate { Message = message, Title = title, Icon = icon, Buttons = buttons };
			return Show(modalFor, t);
		}

		public static async Task<XDialogResult> Show(XView modalFor, XAlertTemplate template)
		{
			// Waiting on the result needs a running loop to process the user's input, so the call
			// fails fast here instead.
			if (!XEventLoop.Current.IsEventLoopRunning)
				throw new InvalidOperationException("Cannot show an alert when the event loop is not running.  Try XPlatform.Message instead.");

			// Off the UI thread, the work is posted to modalFor's sync context, or to the loop's
			// UI context when modalFor or its context is null. The caller then awaits a completion
			// source that the posted callback sets.
			if (XEventLoop.Current.UIThread != Thread.CurrentThread)
			{
				var context = modalFor.IfNotNull(mf => mf.SyncContext);
				if (context == null) context = XEventLoop.Current.UISyncContext;

				var completionSource = new TaskCompletionSource<XDialogResult>();
				context.Post(async _ => completionSource.SetResult(await UIThread_Show(modalFor, template)), null);
				return await completionSource.Task;
			}

			return await UIThread_Show(modalFor, template);
		}

		private static Task<XDialogResult> UIThread_Show(XView modalFor, XAlertTemplate template)
		{
			if (template.DisplayAsModalSubview)
			{
				// A modal subview has to live inside an ordinary view, so modalFor must exist and
				// must not be a window or sit inside an overlay.
				Require.True(modalFor != null && !(modalFor is XWindow) && !(modalFor.Window is XOverlay),
					"When DisplayAsModalSubview is specified, the modalFor argument may not be null, may not be an XWindow, and may not be parented by an XOverlay.");
			}

			var alertView = new XAlertView();
			alertView.Position = StackPosition.Fill;
			alertView.InitializeFromTemplate(template);
			// The callback runs after the template has been applied and before sizing, so it can
			// adjust the initialized view.
			if (template.OnAlertViewInitialized != null) template.OnAlertViewInitialized(alertView);

			//if there are visible ancestor dialogs, we have to make sure that our alert is modal for the last visible
			//ancestor dialog (if any) or Windows will not activate the new modal dialog when showing it
			XDialog modalParent = modalFor.IfNotNull(mf => mf.Window) as XDialog;
			// The walk follows modal dialogs owned by each dialog and takes the last one found; if
			// nothing is found, the original dialog, possibly null, is kept.
			modalParent = EnumerableEx.CreateManyRecursive(modalParent,
					dialog => dialog != null,
					dialog => dialog.OwnedWindows.OfType<XDialog>().Where(owned => owned.IsModal))
				.LastOrDefault() ?? modalParent;

			var screen = XScreen.FromWindow(modalParent) ?? XScreen.FromMouseLocationOrPrimary();
			var viewArea = screen.WorkingArea;

			// With no template maximum, the width cap is a quarter of the working area's width
			// plus height: 1920x1040 gives 2960 / 4 = 740. Otherwise the template value is scaled
			// by the primary screen's DPI.
			var maxWidth = template.MaxWindowWidth == 0 ? (viewArea.Width + viewArea.Height) / 4 : template.MaxWindowWidth.ScaleX();

			if (template.DisplayAsModalSubview)
			{
				alertView.Position = StackPosition.FillHorizontal;
				alertView.BoundsRequestMaximum = new Size32(maxWidth, short.MaxValue);
				// Height is effectively unbounded. The 280 minimum width is scaled, so at 144 DPI
				// it becomes 420.
				alertView.BoundsRequestMinimum = new Size32(280, 0).ScaleCopy();
				alertView.BoundsRequestAlignment = RectAlignment.MiddleCenter;

				var completionSource = new TaskCompletionSource<XDialogResult>();
				alertView.ViewClosed += (a, b) => completionSource.TrySetResult(alertView.DialogResult);
				alertView.ShowModal(modalFor);
				return completionSource.Task;
			}

			var window = new XDialog(XWindowDecorations.Caption);
			window.Title = template.Title;

			window.Position = StackPosition.Top;
			// Layout is suspended so that the subview and all size limits take effect together
			// when resumeLayout runs.
			var resumeLayout = window.SuspendLayout();
			window.Subviews.Add(alertView);
			// The window's compressed size is taken from the size of its children rather than
			// computed by proceeding.
			window.GetCompressedSizeAdvice += (view, sizeInput, proceed) =>
				sizeInput.ChildState.GetValue(LayoutState.SizeOfSiblings);
			window.BoundsRequestNoResize = true;
			window.SizeRequestMaximum = new Size32(maxWidth, viewArea.Height);
			window.SizeRequestMinimum = alertView.BoundsRequestMinimum;
			resumeLayout();

			if (modalParent != null)
			{
				// With a parent dialog, ShowModal supplies the result task directly; otherwise the
				// task completes when the free window closes.
				return window.ShowModal(modalParent, alertView);
			}
			else
			{
				var completionSource = new TaskCompletionSource<XDialogResult>();
				window.ViewClosed += (a, b) => completionSource.TrySetResult(alertView.DialogResult);
				window.StartPosition = XWindowStartPosition.CenterScreen;
				window.Show();
				return completionSource.Task;
			}
		}
	}
}
