/*
 * After a stack's children are drawn, fills its border rectangle with the border brush, converted
 * from local to drawing coordinates, so it sits over the children.
 */
using Skybound.Cairo;
using Skybound.Responsive;
using Skybound.XApp.Cairo;

namespace Skybound.XApp
{
    public class CairoStackBorderExtender : XStackBorderExtender
    {
        //references Skybound.Cairo
        [EventHandler]
        protected virtual void DrawChildrenComplete(object sender, XDrawEventArgs e)
        {
            Rect32 borderRect = GetBorderRect();
            if (!BorderBrush.IsEmpty && !borderRect.IsEmpty)
                e.Context().FillRect(GetBorderBrush(), e.TranslateFromLocal(borderRect));
        }
    }
}
