/*
 * Builds the base theme flags from mouse, window and theme state, then lets ThemeFlagsAdvice
 * subscribers rewrite them; derived renderers start from this value. The file also offers a
 * one-shot hook that repaints a visual when the mouse leaves it.
 */
using System;
using Skybound.Responsive;

namespace Skybound.XApp
{
	/// <summary>
	/// Asscociates the renderer with the visual.
	/// </summary>
	public class XVisualRenderer<TVisual> : Extender<TVisual>, IXVisualRenderer, IExtender where TVisual : XVisual
	{
		//
		// General
		//

		public virtual XThemeFlags ThemeFlags
		{
			get
			{
				var result = XThemeFlags.None;

				// Hot/Pressed
				if (Source.IsMouseOver)
				{
					result |= XThemeFlags.Hot;
				}

				// Pressed needs mouse capture plus the pointer over the visual, unless
				// XVisual.IsMouseFrozen holds. Dragging off a captured visual therefore drops
				// Pressed.
				if (Source.IsMouseCaptured && (Source.IsMouseOver || XVisual.IsMouseFrozen))
				{
					result |= XThemeFlags.Pressed;
				}

				// Window
				if (Source.Window != null && !Source.Window.IsActivated)
				{
					result |= XThemeFlags.WindowInactive;
				}

				// Theme
				if (XTheme.Current.Name == "Dark")
				{
					result |= XThemeFlags.DarkBackground;
				}

				// Apply
				if (ThemeFlagsAdvice != null)
				{
					var flags = result; // must be copied!
					result = ThemeFlagsAdvice(() => flags);
				}

				// Return
				return result;
			}
		}

		public event Advice<XThemeFlags> ThemeFlagsAdvice;

		//
		// Events
		//

		private static readonly object WindowsBoundsOfLastRepaintProperty = new object();

		/// <summary>
		/// Call this method in Loaded event to request repaint when mouse enters and leaves.
		/// </summary>
		protected void RequestRepaintOnMouseEnter()
		{
			var source = this.Source;
			if (source != null)
			{
				source.RequestRepaint();

				// detach is declared before the handlers so both lambdas can capture it. Removing
				// both handlers makes the hook last only until one MouseLeave, or until the
				// renderer's Source changes.
				Action detach = null;
				XDrawEventHandler drawHandler = (a, b) =>
				{
					if (source != this.Source)
					{
						detach();
						return;
					}

					// Records, under a private key, the window bounds where the visual was last
					// drawn.
					source.SetProperty<Rect32?>(WindowsBoundsOfLastRepaintProperty, Source.WindowBounds, null);
				};
				EventHandler leaveHandler = null;
				leaveHandler = (a, b) =>
				{
					detach();

					source.RequestRepaint();

					// The window also repaints the recorded area, covering where the visual was
					// last drawn.
					var bounds = source.GetProperty<Rect32?>(WindowsBoundsOfLastRepaintProperty, null);
					if (bounds != null)
					{
						source.ResetProperty(WindowsBoundsOfLastRepaintProperty);

						if (source.Window != null)
						{
							source.Window.RequestRepaint(bounds.Value);
						}
					}
				};
				detach = () =>
				{
					source.DrawContent -= drawHandler;
					source.MouseLeave -= leaveHandler;
				};
				this.Source.DrawContent += drawHandler;
				this.Source.MouseLeave += leaveHandler;
			}
		}
	}
}
