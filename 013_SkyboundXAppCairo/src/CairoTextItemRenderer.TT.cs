/*
 * Renders a text item: on attach it sets text padding to 3 horizontal and 1 vertical. It raises
 * the minimum height so an image plus vertical padding fits. It adds PrimarySelection when the
 * item's grandparent view is an XTreeNode whose IsPrimary is true.
 */
using System;

using Skybound.Cairo;
using Skybound.Responsive;

namespace Skybound.XApp.Cairo
{
	public class CairoTextItemRenderer<TTextItem> : CairoTextViewRenderer<TTextItem>
		where TTextItem : XTextItem
	{
		protected override void OnAttach()
		{
			base.OnAttach();
			
			this.Source.TextPadding = new Padding32(3, 1, 3, 1);
		}
		
		[EventHandler]
		protected virtual Size32 SizeRequestMinimumAdvice(XView view, Func<XView, Size32> proceed)
		{
			if (this.Source.Image != null)
			{
				// Example: a 16-high image with 1 above and 1 below needs at least 18; width comes
				// from proceed.
				return
					Size32.Max(
						new Size32(0, this.Source.Image.Size.Height + this.Source.TextPadding.Vertical),
						proceed(view)
						);
			}
			else
			{
				return proceed(view);
			}
		}
		
		protected override Action OnAttachAction()
		{
			return base.OnAttachAction();
		}
		
		public override XThemeFlags ThemeFlags
		{
			get
			{
				var flags = base.ThemeFlags;
				
				if (this.Source.IfNotNull(s => s.ParentView).IfNotNull(s => s.ParentView as XTreeNode).IfNotNull(node => node.IsPrimary))
				{
					flags |= XThemeFlags.PrimarySelection;
				}
				
				return flags;
			}
		}
	}
}
