using System;
using System.Timers;
using Skybound.Responsive;

namespace Skybound.XApp
{
	/// <summary>
	/// Provides the functionality for generating repeated mouse click events when a mouse button is held down over a <see cref="XVisual"/>, such as for scroll bars and spin buttons.
	/// </summary>
	public class XMouseDownRepeatExtender : Extender<XVisual>
	{
		/// <summary>
		/// A single timer is shared by every extender, so only one button repeats at a time; Tag
		/// holds the extender that owns the timer.
		/// </summary>
		private static SynchronizedTimer MouseDownRepeatTimer;

		/// <summary>
		/// Initializes a new instance of the <see cref="XMouseDownRepeatExtender"/> class.
		/// </summary>
		/// <param name="buttons"></param>
		public XMouseDownRepeatExtender(XMouseButtons buttons)
		{
			MouseButtons = buttons;
		}

		/// <summary>
		/// Gets which mouse buttons are repeated when pressed.
		/// </summary>
		public XMouseButtons MouseButtons { get; private set; }

		private bool _RepeatEnabled = true;

		/// <summary>
		/// Gets or sets a value indicating whether this instance raises repeated <see cref="XMouseEventArgs"/> events.
		/// </summary>
		public bool RepeatEnabled { get { return _RepeatEnabled; } set { _RepeatEnabled = value; } }

		private int _RepeatDelay = XPlatform.Current.KeyboardDelay;

		/// <summary>
		/// Gets or sets the initial delay before an <see cref="XMouseEventArgs"/> is repeated for this instance.  The default is taken from the platform keyboard delay.
		/// </summary>
		public int RepeatDelay { get { return _RepeatDelay; } set { _RepeatDelay = value; } }

		private int _RepeatRate = XPlatform.Current.KeyboardRepeatRate;

		/// <summary>
		/// Gets or sets the rate at which subsequent <see cref="XMouseEventArgs"/> are repeated for this instance.  The default is taken from the platform keyboard repeat rate.
		/// </summary>
		public int RepeatRate { get { return _RepeatRate; } set { _RepeatRate = value; } }

		[EventHandler]
		private void MouseDown(object sender, XMouseEventArgs e)
		{
			// Only presses whose buttons all fall within MouseButtons start the repeat.
			if (RepeatEnabled && (e.Button & MouseButtons) == e.Button)
			{
				if (MouseDownRepeatTimer == null)
				{
					MouseDownRepeatTimer = new SynchronizedTimer();
					MouseDownRepeatTimer.AutoReset = true;
					MouseDownRepeatTimer.Elapsed += new ElapsedEventHandler(MouseDownRepeatTimer_Elapsed);
				}
				// A repeated press on the same extender while the timer is running does not
				// restart the delay. A press on another extender takes over the timer.
				if (!MouseDownRepeatTimer.Enabled || MouseDownRepeatTimer.Tag != this)
				{
					MouseDownRepeatTimer.Tag = this;
					MouseDownRepeatTimer.Interval = RepeatDelay;
					MouseDownRepeatTimer.Enabled = true;
				}
			}
		}

		[EventHandler]
		private void MouseUp(object sender, XMouseEventArgs e)
		{
			// This disables the shared timer whichever extender currently owns it.
			if ((e.Button & MouseButtons) == e.Button && MouseDownRepeatTimer != null) MouseDownRepeatTimer.Enabled = false;
		}

		/// <summary>
		/// The first tick comes after RepeatDelay; every later tick comes after RepeatRate. A
		/// synthetic MouseDown is sent to the view that holds mouse capture.
		/// </summary>
		private static void MouseDownRepeatTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			var r = MouseDownRepeatTimer.Tag as XMouseDownRepeatExtender;
			if (r != null)
			{
				var w = XWindow.ActiveWindow;
				if (w != null)
				{
					var v = w.MouseCaptureDescendant;
					if (v != null && r.RepeatEnabled)
					{
						MouseDownRepeatTimer.Interval = r.RepeatRate;
						v.RaiseEvent(XVisual.MouseDownEvent, new XMouseEventArgs(v, XVisual.MouseDownEvent, XEventPhase.Process, w.MousePosition, Point32.Empty, XWindow.PressedMouseButtons, Point32.Empty, XWindow.KeyModifiers));
						return;
					}
				}
			}

			// The timer stops and is released when there is no owner, no active window, no
			// capture, or repeating has been turned off.
			MouseDownRepeatTimer.Enabled = false;
			MouseDownRepeatTimer.Tag = null;
		}

	}
}
