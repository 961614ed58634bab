/*
 * A menu bar is the root of its menu tree and serves as its own MenuBar. One desktop bar is
 * created on first access, and setting Disabled refreshes the display of every menu item beneath
 * it.
 */
using System;
using System.Linq;
using Skybound.Responsive;
using Skybound.Selective.Hierarchy;

namespace Skybound.XApp {
	public class XMenuBar : XMenu {
		private static XMenuBar _DesktopMenuBar;
		public static XMenuBar DesktopMenuBar
		{
			get {
				if (_DesktopMenuBar == null) {
					_DesktopMenuBar = new XMenuBar();
					// Each change of the active window schedules a command-status refresh on the
					// event loop rather than running it inside the notification.
					XWindow.ActiveWindowChannel().Subscribe(enumerator => XEventLoop.Current.ScheduleCallback(_DesktopMenuBar.UpdateCommandStatus));
				}

				return _DesktopMenuBar;
			}
		}

		public XMenuBar() {
		}

		public override XMenuBar MenuBar
		{
			get { return this; }
		}

		private bool _Disabled;
		public bool Disabled
		{
			get { return this._Disabled; }
			set {
				if (this._Disabled != value) {
					this._Disabled = value;

					var menuItems = this.Descendants().OfType<XMenuItem>().ToList();
					foreach (var menuItem in menuItems) {
						menuItem.UpdateDisplayProperties();
					}
				}
			}
		}
	}
}
