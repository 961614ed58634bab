/*
 * Adapts three NSMenuDelegate callbacks into .NET events. Handlers are stored in an
 * EventHandlerList under static key objects, and each sealed override looks up the combined
 * delegate for its key and invokes it. With no subscribers, a callback does nothing.
 */
using System;
using AppKit;
using System.ComponentModel;

namespace Skybound.XApp.Mac
{
	internal class NSMenuDelegateEvents : NSMenuDelegate
	{
		private readonly EventHandlerList Events = new EventHandlerList();

		public sealed override void MenuWillHighlightItem(NSMenu menu, NSMenuItem item)
		{
			// The "as" cast yields null when no handler was added or all were removed, which skips
			// the call.
			var h = Events [MenuWillHighlightItemEventKey] as Action<NSMenu, NSMenuItem>;
			if (h != null)
				h(menu, item);
		}

		public event Action<NSMenu, NSMenuItem> MenuWillHighlightItemEvent
		{
			add { Events.AddHandler(MenuWillHighlightItemEventKey, value); }
			remove { Events.RemoveHandler(MenuWillHighlightItemEventKey, value); }
		}

		/// <summary>
		/// Static, so every instance shares this key; it is compared only by identity.
		/// </summary>
		static readonly object MenuWillHighlightItemEventKey = new object();

		public sealed override void MenuWillOpen(NSMenu menu)
		{
			var h = Events [MenuWillOpenEventKey] as Action<NSMenu>;
			if (h != null)
				h(menu);
		}

		public event Action<NSMenu> MenuWillOpenEvent
		{
			add { Events.AddHandler(MenuWillOpenEventKey, value); }
			remove { Events.RemoveHandler(MenuWillOpenEventKey, value); }
		}

		static readonly object MenuWillOpenEventKey = new object();

		public sealed override void MenuDidClose(NSMenu menu)
		{
			var h = Events [MenuDidCloseEventKey] as Action<NSMenu>;
			if (h != null)
				h(menu);
		}

		public event Action<NSMenu> MenuDidCloseEvent
		{
			add { Events.AddHandler(MenuDidCloseEventKey, value); }
			remove { Events.RemoveHandler(MenuDidCloseEventKey, value); }
		}

		static readonly object MenuDidCloseEventKey = new object();

	}
}
