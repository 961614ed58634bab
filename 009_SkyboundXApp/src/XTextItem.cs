/*
 * Focusable text view that stacks at the top of its parent and serves as a row item. It returns no
 * handlers for the inherited caret-movement messages, toggles the XTreeNode two levels up on an
 * unhandled double-click, and centres its text vertically.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Skybound.Responsive;
using Skybound.Responsive.Layout;

namespace Skybound.XApp
{
    public class XTextItem : XTextView
    {
        public XTextItem()
        {
            Position = StackPosition.Top;
        }

        public override bool IsFocusable
        {
            get { return true; }
        }

        public override IEnumerable<System.Delegate> GetMessageHandlers(MessageSignature signature)
        {
            // remove inherited up/down/left/right handlers
            switch(signature.Name)
            {
                case "MoveDown":
                case "MoveUp":
                case "MoveLeft":
                case "MoveRight":
                case "MoveToBeginningOfDocument":
                case "MoveToBeginningOfLine":
                case "MoveToEndOfDocument":
                case "MoveToEndOfLine":
                    // An empty handler list means this view does not act on these messages.
                    return Enumerable.Empty<Delegate>();

                default:
                    return base.GetMessageHandlers(signature);
            }
        }

        protected override void OnMouseDoubleClick(XMouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);

            if(!e.Handled)
            {
                // The node is looked up as the parent's parent; the event is marked handled even
                // when no node is found.
                var node = this.ParentView.IfNotNull(p => p.ParentView as XTreeNode);
                if(node != null)
                    node.IsOpen = !node.IsOpen;

                e.Handled = true;
            }
        }

        public override Point32 TextOffset
        {
            // E.g. Height 20 and text height 14 give a Y offset of 3; X keeps the inherited value.
            get { return new Point32(base.TextOffset.X, (this.Height - TextLayout.GetSize().Height) / 2); }
        }
    }
}
