/*
 * Hosts one XProgressVisual, created in the constructor and added to Visuals, and forwards
 * Appearance, Progress and ProgressUnknown to it, so clamping, repaints and change events come
 * from the visual.
 */
using System;
using Skybound;

namespace Skybound.XApp
{
	public class XProgressView : XView
	{
		private readonly XProgressVisual _ProgressVisual = null;

		public XProgressView()
			: base()
		{
			_ProgressVisual = new XProgressVisual();
			Visuals.Add(_ProgressVisual);
		}

		public XProgressVisual ProgressVisual
		{
			get
			{
				return _ProgressVisual;
			}
		}


		protected override void OnOffsetBoundsChanged(XBoundsChangedEventArgs e)
		{
			base.OnOffsetBoundsChanged(e);
			// Only a size change refits the visual to LocalBounds and repaints; a move that keeps
			// the same size skips both.
			if (e.OldBounds.Size != this.Size) {
				_ProgressVisual.OffsetBounds = this.LocalBounds;
				RequestRepaint();
			}
		}

		public XProgressAppearance Appearance
		{
			get
			{
				return this.ProgressVisual.Appearance;
			}
			set
			{
				this.ProgressVisual.Appearance = value;
			}
		}

		public double Progress
		{
			get
			{
				return this.ProgressVisual.Progress;
			}
			set
			{
				this.ProgressVisual.Progress = value;
			}
		}

		public bool ProgressUnknown
		{
			get
			{
				return this.ProgressVisual.ProgressUnknown;
			}
			set
			{
				this.ProgressVisual.ProgressUnknown = value;
			}
		}
	}
}
