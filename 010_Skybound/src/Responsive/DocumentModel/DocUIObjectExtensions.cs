/*
 * Runs an action once, the next time a window's view closes.
 */
using System;

namespace Skybound.Responsive.DocumentModel
{
	internal static class DocUIObjectExtensions
	{
		public static void RunWhenClosed(this IDocUIWindow uiWindow, Action action)
		{
			Require.NotNull(uiWindow, "uiWindow");
			Require.NotNull(action, "action");
			EventHandler handler = null;
			handler = (s, e) =>
			{
				// Unsubscribing first keeps later closes from running the action again.
				uiWindow.ViewClosed -= handler;
				action();
			};
			uiWindow.ViewClosed += handler;
		}
	}
}
