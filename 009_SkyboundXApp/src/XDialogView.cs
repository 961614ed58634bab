/*
 * Holds a dialog's accept button, cancel button and result. The public properties route through
 * virtual members so subclasses can change how the buttons are stored. A new accept button causes
 * both the old and new buttons to repaint.
 */
namespace Skybound.XApp
{
	public class XDialogView : XView, IXDialogView
	{
		private IXDialogButton _AcceptButton;
		private IXDialogButton _CancelButton;
		private XDialogResult _DialogResult;

		public IXDialogButton AcceptButton
		{
			get { return AcceptButtonOverride; }
			set { AcceptButtonOverride = value; }
		}

		protected virtual IXDialogButton AcceptButtonOverride
		{
			get { return _AcceptButton; }
			set
			{
				if (_AcceptButton != value)
				{
					// Both the outgoing and incoming accept buttons repaint, so each redraws with
					// its new role.
					if (_AcceptButton != null)
					{
						_AcceptButton.RequestRepaint();
					}

					_AcceptButton = value;

					if (_AcceptButton != null)
					{
						_AcceptButton.RequestRepaint();
					}
				}
			}
		}

		public IXDialogButton CancelButton
		{
			get { return CancelButtonOverride; }
			set { CancelButtonOverride = value; }
		}

		/// <summary>
		/// Unlike the accept button, setting the cancel button requests no repaint.
		/// </summary>
		protected virtual IXDialogButton CancelButtonOverride
		{
			get { return _CancelButton; }
			set
			{
				_CancelButton = value;
			}
		}

		[System.ComponentModel.Browsable(false)]
		public XDialogResult DialogResult
		{
			get { return _DialogResult; }
			set { _DialogResult = value; }
		}
	}
}
