using System;
using Skybound.Responsive;
using Skybound.Responsive.Layout;

namespace Skybound.XApp
{
	public class XModalWaitTemplate
	{
		public string CancelButtonText
		{
			get;
			set;
		}

		public bool DisableMenuBar
		{
			get;
			set;
		}
	}

	public class XModalWaitView : XDialogView
	{
		private XProgressView _ProgressView;
		private XButton _CancelButton;
		private bool _ShowCancelButton;

		public XModalWaitView()
		{
			ProgressView.Position = StackPosition.Top;
			ProgressView.BoundsRequestNoResize = true;
			ProgressView.ProgressUnknown = true;

			CancelButton.Position = StackPosition.Top;
			CancelButton.Text = "Cancel";
			CancelButton.DialogResult = XDialogResult.Cancel;
			CancelButton.Click += (a, b) => CloseFirstModalAncestor();

			//this prevents the designer from knowing about this dialog view's size, ensuring it doesn't conform to be larger
			//than its parent for example
			BoundsRequestNoResize = true;
			BoundsRequestAlignment = RectAlignment.MiddleCenter;

			ProtectedViews.Add(ProgressView);
		}

		protected override bool UseProtectedViews
		{
			get { return true; }
		}

		public void InitializeFromTemplate(XModalWaitTemplate template)
		{
			// A null or empty template text falls back to "Cancel", the same default the
			// constructor sets.
			CancelButton.Text = string.IsNullOrEmpty(template.CancelButtonText) ? "Cancel" : template.CancelButtonText;
		}

		public XProgressView ProgressView
		{
			get { return _ProgressView ?? (_ProgressView = new XProgressView()); }
		}

		public XButton CancelButton
		{
			get { return _CancelButton ?? (_CancelButton = new XButton()); }
		}

		protected override IXDialogButton CancelButtonOverride
		{
			get
			{
				return CancelButton;
			}
			set
			{
				// The cancel button is always CancelButton, so replacing it through the base
				// property is refused.
				throw new NotSupportedException();
			}
		}

		public override bool IsFocusable
		{
			get { return true; }
		}

		/// <summary>
		/// Determines whether the modal wait view displays a cancel button right below the progress view.
		/// The default is false.
		/// </summary>
		public bool ShowCancelButton
		{
			get { return _ShowCancelButton; }
			set
			{
				_ShowCancelButton = value;
				// The checks on ParentView make repeated sets harmless, so the button is never
				// added twice or removed from another parent.
				if (value && CancelButton.ParentView == null)
					ProtectedViews.Add(CancelButton);
				else if (!value && CancelButton.ParentView == this)
					ProtectedViews.Remove(CancelButton);
			}
		}
	}
}
