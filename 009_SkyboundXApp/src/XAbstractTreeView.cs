/*
 * Base for tree-like views: a header view channel and a selectable node collection are joined into
 * one selector, header first. Every change it reports is applied to the protected child views, so
 * the header and nodes make up the view's children.
 */
using System;
using System.Linq;
using Skybound.Responsive;
using Skybound.Selective;

namespace Skybound.XApp
{
		public abstract class XAbstractTreeView : XViewWithEditMode, IXTreeNodeContainer
		{

				private readonly ValueChannel<XView> _HeaderViewChannel;
				private readonly SelectableCollection<XTreeNode> _Nodes;

				protected XAbstractTreeView()
				{
						_HeaderViewChannel = new ValueChannel<XView>();
						_Nodes = new SelectableCollection<XTreeNode>();

						// The header comes before the nodes in the joined sequence handed to
						// ProtectedViews, which fixes the order of the child views.
						Selector.Concat(_HeaderViewChannel.AsSelector(), _Nodes.GetSelector()).Subscribe(ProtectedViews.ApplyRevisionsFromEnumerator);
				}

				protected override bool UseProtectedViews
				{
						get
						{
								return true;
						}
				}

				public XView HeaderView
				{
						get
						{
								return _HeaderViewChannel.Value;
						}
						set
						{
								_HeaderViewChannel.SetValue(value, value != null);
						}
				}

				public Skybound.Selective.SelectableCollection<XTreeNode> Nodes
				{
						get
						{
								return _Nodes;
						}
				}
		}
}
