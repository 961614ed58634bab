/*
 * Computes a button's theme flags on top of the view renderer's flags. It adds Checked, marks
 * First and Last by grouping the button with its neighbouring buttons, and adjusts Pressed for
 * keyboard, menu and mouse input.
 */
using System.Linq;

using Skybound.Selective;
using Skybound.Selective.Hierarchy;

namespace Skybound.XApp
{
	public class XButtonRenderer<TButton> : XViewRenderer<TButton> where TButton : XButton
	{
		//
		// Properties
		//

		public override XThemeFlags ThemeFlags
		{
			get
			{
				var result = base.ThemeFlags;

				// Checked
				if (this.Source != null && this.Source.IsChecked)
				{
					if (this.Source.Kind == XButtonKind.RadioButton)
					{
						// While another button of its group is mid-click, a checked radio button
						// hides its Checked look, unless this button is the one being clicked.
						if (this.Source.IsPerformingClick || !this.Source.OtherButtonsInGroup().Any(other => other.IsPerformingClick))
						{
							result |= XThemeFlags.Checked;
						}
					}
					else
					{
						result |= XThemeFlags.Checked;
					}
				}

				// First and Last
				var previous = this.Source.PreceedingSiblings().TakeWhile(v => v is XButton).Where(v => !v.Hidden).FirstOrDefault();
				// previous is the nearest visible button before this one, within the unbroken run
				// of XButton siblings. For example, with a label followed by A, B and C in group
				// g, A is First, C is Last and B is neither.
				if (previous == null || previous.GroupName != this.Source.GroupName)
				{
					result |= XThemeFlags.First;
				}

				var following = this.Source.FollowingSiblings().TakeWhile(v => v is XButton).Where(v => !v.Hidden).FirstOrDefault();
				if (following == null || following.GroupName != this.Source.GroupName)
				{
					result |= XThemeFlags.Last;
				}

				// Key or Menu
				if (this.Source.IsKeyPressed || this.Source.IsMenuPressed)
				{
					result |= XThemeFlags.Pressed;
				}

				// Workarounds
				else if (!this.Source.MouseCaptureButton.IsLeftClick(this.Source.MouseCaptureKeyModifiers))
				{
					// With no key or menu press, a Pressed flag from the base mouse capture is
					// dropped unless the capturing mouse button counts as a left click with its
					// modifiers.
					result &= ~XThemeFlags.Pressed;
				}

				// Return
				return result;
			}
		}
	}
}
