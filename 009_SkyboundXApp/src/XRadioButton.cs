using Skybound.Responsive;
using Skybound.Responsive.Layout;
using SelectiveChannel = Skybound.Selective.Channel;

namespace Skybound.XApp
{
	/// <summary>
	/// A Skybound.Drawing <see cref="XButton"/> that has RadioButton <see cref="XButton.Kind"/>.
	/// </summary>
	public class XRadioButton : XButton
	{
		public XRadioButton()
			: base()
		{
			this.Kind = XButtonKind.RadioButton;
		}

		/// <summary>
		/// A left press clicks at once on mouse down rather than on release; Handled reflects
		/// whether the click was performed.
		/// </summary>
		protected override void OnMouseDown(XMouseEventArgs e)
		{
			if (e.IsLeftClick())
			{
				e.Handled = this.PerformClick();
			}
			
			base.OnMouseDown(e);
		}
	}
}
