/*
 * Carries a Cairo drawing context through draw events. Before handlers run it records the save
 * depth and clips to the region; afterwards it restores once and throws if handlers left saves
 * unbalanced.
 */
using System;
using Skybound.Cairo;

namespace Skybound.XApp.Cairo;

public class CairoDrawEventArgs : XDrawEventArgs
{
	public CairoDrawEventArgs(
		XVisual targetVisual, PointD location, Region32 clipRegion,
		DrawingContext context
	) : base(targetVisual, location, clipRegion)
	{
		this.Context = context;
	}

	public DrawingContext Context { get; private set; }

	private int OriginalSaveDepth = 0;

	public override void BeforeRaisingEvents()
	{
		this.OriginalSaveDepth = Context.SaveDepth;
		Context.ClipSave(this.ClipRegion);
	}

	public override void AfterRaisingEvents()
	{
		Context.Restore();

		if (Context.SaveDepth != this.OriginalSaveDepth)
			throw new Exception($"Missing required call to DrawingContext.Restore() while drawing {Target}");
	}
}
