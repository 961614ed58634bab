/*
 * Builds a storage connection row with a URI label on the left, Connect and Edit buttons and a
 * hidden spinning progress indicator on the right, and a hidden word-wrapped warning label at the
 * bottom. The constructor creates and adds these subviews, then marks initialization complete.
 * Setting InProgress switches the row between its idle and connecting states.
 */
using System;
using Skybound.Responsive;
using Skybound.Responsive.Layout;

namespace Skybound.XApp.Storage
{
	public class XStorageConnectionView : XView
	{
		#region Fields (2) 

		// Events (1) 

		private OperationCompleteEventHandler _InitializationComplete;
    private bool _InProgress;

		#endregion Events 

		#region Constructors (1) 

		public XStorageConnectionView()
		{
			this.InitializeComponent();
		}

		#endregion Constructors 

		// Properties (5) 

		public XTextView UriLabel { get; private set; }
    public XProgressView ProgressView { get; private set; }

    public XButton EditButton { get; private set; }
    public XButton ConnectButton { get; private set; }
    public XTextView ErrorLabel { get; private set; }

		// Events (1) 

		public event EventHandler InitializationComplete
		{
			add { _InitializationComplete.AddHandler(value, this, EventArgs.Empty); }
			remove { _InitializationComplete.RemoveHandler(value); }
		}

		#region Methods (1) 

		private void InitializeComponent()
		{
      this.UriLabel = new XTextView
        {
          Position = StackPosition.Left,
          BoundsRequestAlignment = RectAlignment.Left,
          BoundsRequestNoResize = true
        };

      this.EditButton = new XButton
      {
        Text = "Edit...",
        Position = StackPosition.Right
      };

      this.ConnectButton = new XButton
      {
        Text = "Connect",
        Position = StackPosition.Right
      };

      this.ProgressView = new XProgressView
          {
            Position = StackPosition.Right,
            Appearance = XProgressAppearance.Elliptical,
            ProgressUnknown = true,
            Hidden = true
          };

      this.ErrorLabel = new XTextView
        {
          Image = XAlertIcons.WarningSmall,
          Position = StackPosition.Bottom,
          Hidden = true,
          MultiLine = true,
          Overflow = XTextOverflow.WordWrap
        };

			this.Subviews.Add(ErrorLabel, UriLabel, ConnectButton, EditButton, ProgressView);

			_InitializationComplete.SetComplete(this, EventArgs.Empty);
		}

		#endregion Methods 
    public bool InProgress
    {
      get { return _InProgress; }
      set
      {
        // Only a real change touches the subviews, so setting the same value again does nothing.
        if (_InProgress != value)
        {
            _InProgress = value;

            this.EditButton.Disabled = value;
            // While in progress, Edit is disabled, the Connect button reads Cancel and the
            // progress indicator is shown; setting false restores all three.
            this.ConnectButton.Text = value ? "Cancel" : "Connect";
            this.ProgressView.ProgressUnknown = value;
            this.ProgressView.Hidden = !value;
        }
      }
    }

	}
}
