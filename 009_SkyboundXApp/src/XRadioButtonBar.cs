using System.Collections.Generic;
using Skybound.Selective;
using Skybound.Responsive.Layout;
using SelectiveChannel = Skybound.Selective.Channel;
using SelectiveSelector = Skybound.Selective.Selector;

namespace Skybound.XApp
{
	/// <summary>
	/// A visual view control that consists of a row of one or more <see cref="XRadioButton"/>s and an accessory strip.
	/// </summary>
	public class XRadioButtonBar : XView
	{
		/// <summary>
		/// Used to contain the <see cref="XRadioButton"/>s inside the <see cref="XRadioButtonBar"/>.
		/// </summary>
		private ButtonStripView _ButtonStrip = null;

		/// <summary>
		/// Used to contain any views that need to be placed next to the buttons, depending on the position of the <see cref="AccessoryStrip"/>.
		/// </summary>
		private XView _AccessoryStrip = null;

		/// <summary>
		/// Both strips must exist before any caller reaches ButtonStrip, AccessoryStrip or Buttons.
		/// </summary>
		public XRadioButtonBar()
		{
			InitializeProtectedViews();
		}

		private void InitializeProtectedViews()
		{
			if (this._AccessoryStrip == null)
			{
				// Accessory strip stacks on the right and the button strip on the left, as
				// protected subviews outside the public view list.
				ProtectedViews.Add(this._AccessoryStrip = new XView() { Position = StackPosition.Right });
			}

			if (this._ButtonStrip == null)
			{
				ProtectedViews.Add(this._ButtonStrip = new ButtonStripView() { Position = StackPosition.Left });
			}
		}

		/// <summary>
		/// Ensures the strips exist before returning them; the constructor already creates both.
		/// </summary>
		public XView ButtonStrip { get { InitializeProtectedViews(); return this._ButtonStrip; } }

		public XView AccessoryStrip { get { InitializeProtectedViews(); return this._AccessoryStrip; } }

		/// <summary>
		/// <see langword="true"/> indicates that <see cref="XRadioButtonBar"/> will redirect view interaction methods
		/// toward protected subviews instead of the control itself.
		/// </summary>
		protected override bool UseProtectedViews { get { return true; } }

		public IList<XRadioButton> Buttons
		{
			get { return _ButtonStrip.Buttons; }
		}

		/// <summary>
		/// Channel for the first checked radio button among the strip's views; non-button views
		/// count as unchecked, and the channel stays empty when nothing is checked.
		/// </summary>
		public Skybound.Selective.IChannel<XRadioButton> CheckedButtonChannel()
		{
			return _ButtonStrip.AllViews.GetSelector()
				.First(v =>
					(v as XRadioButton).IfNotNull(
						b => b.IsCheckedChannel(),
						SelectiveChannel.False
					)
				)
				.SelectNonNull(
					b => b as XRadioButton
				);
		}

		/// <summary>
		/// Container for the radio buttons; every button added is stacked to the left in add order.
		/// </summary>
		private class ButtonStripView : XView
		{
			public ButtonStripView()
			{
				ProtectedViews
					.GetSelector()
					.Subscribe(
						buttonEnumerator =>
						{
							// Layout is suspended over the whole batch of revisions and resumed
							// once by calling the returned delegate.
							var buttonLayout = this.SuspendLayout();
							while (buttonEnumerator.MoveNext())
							{
								Skybound.Selective.Revision<XView> buttonRevision = buttonEnumerator.GetRevision();
								// Only additions need a position; removals and other operations
								// are skipped.
								if (buttonRevision.Operation == Skybound.Selective.RevisionOperation.Insert)
								{
									buttonRevision.Item.Position = StackPosition.Left;
								}
							}
							buttonLayout();
						}
					);
			}

			protected override bool UseProtectedViews { get { return true; } }

			/// <summary>
			/// Typed view over ProtectedViews, so adding to Buttons adds a protected view and
			/// triggers the subscription above.
			/// </summary>
			public IList<XRadioButton> Buttons { get { return ((IList<XView>)ProtectedViews).AsList<XView, XRadioButton>(); } }
		}
	}
}
