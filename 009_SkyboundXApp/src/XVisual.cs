/*
 * Models one node in a tree of visuals that live inside a window. Each visual keeps its position
 * in its parent's local space (its offset bounds), the origin of its own local space, its size, a
 * Hidden flag and a derived IsVisible flag. Assigning ParentVisual, which the Visuals collection
 * does on add and remove, passes the owning Window and the effective visibility down the subtree
 * and raises change events. Conversions between offset, local, window and screen coordinates are
 * built by summing offset and local locations along the parent chain, and the same sums are
 * exposed as reactive channels. Repaint requests, hit testing, mouse and drag event dispatch
 * through a keyed event table, renderer lookup, context menus and a static mouse freeze shared by
 * all visuals all rest on these coordinates and on the Window reference.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Skybound.Responsive;
using Skybound.Selective;
using Skybound.Selective.Hierarchy;

namespace Skybound.XApp
{
	public partial class XVisual : KeyValueComponent, INode<XVisual>, INode
	{
		/// <summary>
		/// Parent in the visual tree. It changes only through the internal ParentVisual setter,
		/// which also moves Window and visibility.
		/// </summary>
		private XVisual _ParentVisual;
		/// <summary>
		/// Created lazily by Visuals, so it stays null for a visual whose Visuals property is never
		/// read.
		/// </summary>
		private ParentedCollection<XVisual> _Visuals;
		private int _Width;
		private int _Height;
		/// <summary>
		/// Position of this visual in its parent's local coordinate space. Together with _Width and
		/// _Height it forms OffsetBounds.
		/// </summary>
		private int _OffsetLeft;
		private int _OffsetTop;
		/// <summary>
		/// Origin of this visual's own local coordinate space. LocalBounds is this origin plus the
		/// size, and GetWindowLocalLocation adds it at every level of the parent chain. Changing it
		/// raises no event and requests no repaint.
		/// </summary>
		private int _LocalLeft;
		private int _LocalTop;
		private string _GroupName;
		/// <summary>
		/// Null while no drawing padding is allocated. AllocateDrawingPadding creates it, and the
		/// removal action drops it again when the last entry goes.
		/// </summary>
		private DrawingPaddingList _DrawingPaddingList;
		/// <summary>
		/// _Hidden is the visual's own request to be hidden. _IsVisible is the effective result,
		/// which also depends on the ancestors; it starts true until a parent assignment or
		/// UpdateVisible recomputes it.
		/// </summary>
		private bool _Hidden;
		private bool _IsVisible = true;

		/// <summary>
		/// Subscribes the instance to itself and creates its renderer at once. _Renderer is
		/// therefore already set when construction finishes, and GetRenderer only returns it.
		/// </summary>
		public XVisual() : base() { Subscriber.SubscribeToSelf(this); GetRenderer(); }
		#region Visual hierarchy

		/// <summary>
		/// Nothing happens when the parent is unchanged. Otherwise the descendant list is collected
		/// and the event arguments are built with the old Window before anything changes. The new
		/// window is then assigned to this visual and to every descendant before any WindowChanged
		/// handler runs, so handlers see a consistent subtree. Visibility is recomputed last: a
		/// visual without a parent becomes not visible, and one under a parent takes that parent's
		/// IsVisible, before ParentVisualChanged is raised.
		/// </summary>
		public XVisual ParentVisual { get { return _ParentVisual; } internal set { if (_ParentVisual != value) { _ParentVisual = value; XWindow newWindow = ParentVisual == null ? null : ParentVisual.Window; if (Window != newWindow) { var windowUpdateList = GetWindowUpdateList(); XWindowChangedEventArgs windowChanged = new XWindowChangedEventArgs(Window); Window = newWindow; foreach (var d in windowUpdateList) d.Window = newWindow; OnWindowChanged(windowChanged); foreach (var d in windowUpdateList) d.OnWindowChanged(windowChanged); } SetIsVisible(ParentVisual != null && ParentVisual.IsVisible); OnParentVisualChanged(EventArgs.Empty); } } }
		/// <summary>
		/// Returns every descendant, but not this visual, in depth-first pre-order. Children are
		/// pushed in reverse so the first child is popped first: for children A and B, where A has
		/// child A1, the result is A, A1, B. A visual with no children gives an empty list.
		/// </summary>
		private List<XVisual> GetWindowUpdateList()
		{
			List<XVisual> result = new List<XVisual>();
			if (AllVisuals.Count > 0)
			{
				XVisual visual = this;
				Stack<XVisual> stack = new Stack<XVisual>();
				while (true)
				{
					var visuals = visual.AllVisuals;
					for (int i = visuals.Count - 1; i >= 0; i--) stack.Push(visuals[i]);
					if (stack.Count == 0)
						break;
					result.Add(visual = stack.Pop());
				}
			}
			return result;
		}
		public event EventHandler ParentVisualChanged;
		protected virtual void OnParentVisualChanged(EventArgs e) { if (ParentVisualChanged != null) ParentVisualChanged(this, e); }
		/// <summary>
		/// Wraps ParentVisual as a channel whose value is read again each time ParentVisualChanged
		/// fires. The type-filtered variant yields null when the parent is not a TVisual.
		/// </summary>
		public IChannel<XVisual> ParentVisualChannel() { return Channel.Create(() => ParentVisual, e => ParentVisualChanged += e, e => ParentVisualChanged -= e); }
		public IChannel<TVisual> ParentVisualChannelOfType<TVisual>() where TVisual : XVisual { return Channel.Create(() => ParentVisual as TVisual, e => ParentVisualChanged += e, e => ParentVisualChanged -= e); }
		/// <summary>
		/// Chains parent channels recursively, starting from the visual's own parent channel. The
		/// result is a selector over its ancestors that follows reparenting anywhere along the
		/// chain.
		/// </summary>
		public static ISelector<XVisual> AncestorsSelector(XVisual visual) { return Selector.SelectManyRecursive<XVisual>(visual.ParentVisualChannel(), p => p.ParentVisualChannel()); }
		/// <summary>
		/// Assigned by the ParentVisual setter for this visual and for its descendants. It is the
		/// same window object the new parent reports.
		/// </summary>
		public XWindow Window { get; internal set; }
		public event XWindowChangedEventHandler WindowChanged;
		protected virtual void OnWindowChanged(XWindowChangedEventArgs e) { if (WindowChanged != null) WindowChanged(this, e); }
		public IChannel<XWindow> WindowChannel() { return WindowChannelOfType<XWindow>(); }
		/// <summary>
		/// The second delegate adapts a plain channel callback into an XWindowChangedEventHandler
		/// so it can be attached to WindowChanged. The value is null when the window is not a
		/// TWindow.
		/// </summary>
		public IChannel<TWindow> WindowChannelOfType<TWindow>() where TWindow : XWindow { return Channel.Create<TWindow, XWindowChangedEventHandler, XWindowChangedEventArgs>(() => Window as TWindow, h => new XWindowChangedEventHandler((s, e) => h(s, e)), e => WindowChanged += e, e => WindowChanged -= e); }
		#endregion
		#region Visual information
		/// <summary>
		/// Children used for hit testing, traversal, and window and visibility propagation. It is
		/// virtual, so a subclass can expose more than Visuals; that is why hit testing does not
		/// assume every entry's parent is this visual.
		/// </summary>
		public virtual IReadOnlyList<XVisual> AllVisuals { get { return Visuals; } }
		/// <summary>
		/// Created on first access. The first delegate accepts only a non-null visual that has no
		/// parent yet. The other two set the item's ParentVisual to this visual or back to null,
		/// and that assignment is what drives Window and visibility propagation.
		/// </summary>
		public ParentedCollection<XVisual> Visuals { get { return _Visuals ?? (_Visuals = new ParentedCollection<XVisual>(c => c != null && c.ParentVisual == null, c => c.ParentVisual = this, c => c.ParentVisual = null)); } }
		/// <summary>
		/// Sibling before this one in the parent's AllVisuals. It is null when there is no parent,
		/// when this visual is first, or when it is not in the list.
		/// </summary>
		private XVisual PreviousVisual { get { if (ParentVisual == null) return null; var collection = ParentVisual.AllVisuals; int index = collection.IndexOf(this); if (index <= 0) return null; return collection.ElementAtOrDefault(index - 1); } }
		/// <summary>
		/// ElementAtOrDefault yields null when this visual is the last entry.
		/// </summary>
		private XVisual NextVisual { get { if (ParentVisual == null) return null; var collection = ParentVisual.AllVisuals; int index = collection.IndexOf(this); if (index < 0) return null; return collection.ElementAtOrDefault(index + 1); } }
		/// <summary>
		/// Returns null when either argument is null or when the two have different windows; two
		/// visuals that both have no window pass this check. Otherwise it checks identity, then
		/// whether one is an ancestor of the other, and finally walks a's ancestors from the
		/// nearest upward, returning the first one that b also has as an ancestor. The cost grows
		/// with the product of the two depths.
		/// </summary>
		public static XVisual FindCommonAncestor(XVisual a, XVisual b)
		{
			if (a == null || b == null || a.Window != b.Window) return null;
			if (a == b) return a;
			if (a.Ancestors().Contains(b)) return b;
			if (b.Ancestors().Contains(a)) return a;
			for (var p = a.ParentVisual; p != null; p = p.ParentVisual) if (b.Ancestors().Contains(p)) return p;
			return null;
		}
		#endregion
		#region Bounds
		private static IChannel<Rect32> BoundsRelativeToChannel(XVisual @this, XVisual ancestor) { return Channel.Zip(Selector.Aggregate(Selector.SelectMany(Selector.SelectManyRecursive(Channel.Invariant(@this), p => Channel.Where(p.ParentVisualChannel(), visual => visual != ancestor)), visual => Selector.AsSelector(OffsetBoundsChannel(visual))), Point32.Empty, (a, b) => a + b.Location), OffsetBoundsChannel(@this), (pt, rc) => new Rect32(pt, rc.Size)); }
		/// <summary>
		/// Measures how far each edge of inner lies inside outer, with negative distances clamped
		/// to zero. Example: outer (0, 0, 100, 100) and inner (10, 5, 80, 90) give left 10, top 5,
		/// right 10, bottom 5.
		/// </summary>
		private Padding32 CalculatePadding(Rect32 inner, Rect32 outer) { return Padding32.Max(new Padding32(inner.Left - outer.Left, inner.Top - outer.Top, outer.Right - inner.Right, outer.Bottom - inner.Bottom), Padding32.Empty); }
		public XVisual GetChildAtPoint(Point32 localPoint) { return GetChildAtPoint(localPoint, false); }
		/// <summary>
		/// Tests children from last to first, so a later entry in AllVisuals wins where children
		/// overlap. IsChildAtPoint expects a point in the child's offset space, which equals this
		/// visual's local space for a direct child. For an entry with another parent, the point is
		/// translated into the child's local space and then shifted by its OffsetLocation. A child
		/// that is not visible is skipped unless matchInvisible is set, and the search then
		/// continues with earlier children.
		/// </summary>
		public XVisual GetChildAtPoint(Point32 localPoint, bool matchInvisible)
		{
			var visuals = AllVisuals;
			for (int i = visuals.Count - 1; i >= 0; i--)
			{
				var visual = visuals[i];
				var adjustedPoint = visual.ParentVisual == this ? localPoint : visual.TranslateToLocal(this, localPoint) + visual.OffsetLocation;
				if (visual.IsChildAtPoint(adjustedPoint))
					if (matchInvisible || visual.IsVisible)
						return visual;
			}
			return null;
		}
		public XVisual DescendantAtPoint(Point32 localPoint) { return DescendantAtPoint(localPoint, false, null); }
		public XVisual DescendantAtPoint(Point32 localPoint, bool matchInvisible) { return DescendantAtPoint(localPoint, matchInvisible, null); }
		/// <summary>
		/// Recursive form of GetChildAtPoint. The first accepted child under the point is searched
		/// in turn, with the point converted from the child's offset space into its local space.
		/// The child itself is returned when none of its own children match. The filter is applied
		/// before hit testing, so a rejected child is passed over even if it covers the point.
		/// </summary>
		public XVisual DescendantAtPoint(Point32 localPoint, bool matchInvisible, Func<XVisual, bool> filter)
		{
			var visuals = AllVisuals;
			for (int i = visuals.Count - 1; i >= 0; i--)
			{
				var visual = visuals[i];
				var adjustedPoint = visual.ParentVisual == this ? localPoint : visual.TranslateToLocal(this, localPoint) + visual.OffsetLocation;
				if (filter == null || filter(visual))
					if (visual.IsChildAtPoint(adjustedPoint))
						if (matchInvisible || visual.IsVisible)
							return visual.AllVisuals.Any() ? visual.DescendantAtPoint(visual.Translate(XTranslation.OffsetToLocal, adjustedPoint), matchInvisible, filter) ?? visual : visual;
			}
			// When no child is hit, this visual is the result only if the filter accepts it and
			// the point lies inside its LocalBounds. LocalBounds includes the local origin, so a
			// visual with LocalLocation (5, 5) and size 10x10 accepts local points from (5, 5) to
			// (14, 14).
			return filter != null && !filter(this) ? null : !LocalBounds.Contains(localPoint) ? null : this;
		}
		private static readonly object IsChildAtPointAdviceEvent = new object();
		/// <summary>
		/// Handlers registered through IsChildAtPointAdvice can replace or wrap the default
		/// rectangle test. With none registered, the default runs directly.
		/// </summary>
		protected virtual bool IsChildAtPoint(Point32 offsetPoint) { var advice = Events[IsChildAtPointAdviceEvent] as Advice<XVisual, Point32, bool>; return advice == null ? IsChildAtPointDefault(this, offsetPoint) : Advice.Run(advice, this, offsetPoint, IsChildAtPointDefault); }
		/// <summary>
		/// Half-open test against the offset rectangle. With offset (10, 20) and size 30x40, X from
		/// 10 to 39 and Y from 20 to 59 match. A zero width or height never matches.
		/// </summary>
		private static bool IsChildAtPointDefault(XVisual visual, Point32 offsetPoint) { return visual._OffsetTop <= offsetPoint.Y && visual._OffsetLeft <= offsetPoint.X && visual._OffsetTop + visual._Height > offsetPoint.Y && visual._OffsetLeft + visual._Width > offsetPoint.X; }
		public event Advice<XVisual, Point32, bool> IsChildAtPointAdvice { add { Events.AddHandler(IsChildAtPointAdviceEvent, value); } remove { Events.RemoveHandler(IsChildAtPointAdviceEvent, value); } }
		#endregion
		#region INode members
		/// <summary>
		/// These explicit INode implementations expose the visual tree to the hierarchy library.
		/// The item is the visual itself, children come from AllVisuals, and siblings follow the
		/// order of the parent's AllVisuals.
		/// </summary>
		Optional<XVisual> INode<XVisual>.Item { get { return Optional.Value<XVisual>(this); } }
		INode<XVisual> INode<XVisual>.ParentNode { get { return ParentVisual; } }
		IEnumerable<INode<XVisual>> INode<XVisual>.ChildNodes { get { return AllVisuals.OfType<INode<XVisual>>(); } }
		INode<XVisual> INode<XVisual>.PreviousSibling { get { return PreviousVisual; } }
		INode<XVisual> INode<XVisual>.NextSibling { get { return NextVisual; } }
		Optional<object> INode.Item { get { return Optional.Value<object>(this); } }
		INode INode.ParentNode { get { return ParentVisual; } }
		IEnumerable<INode> INode.ChildNodes { get { return AllVisuals.OfType<INode>(); } }
		INode INode.PreviousSibling { get { return PreviousVisual; } }
		INode INode.NextSibling { get { return NextVisual; } }
		#endregion
		#region OffsetBounds

		/// <summary>
		/// Public entry point. Changes are reported as coming from the application, without asking
		/// for immediate child updates.
		/// </summary>
		public void SetOffsetBounds(Rect32 bounds, RectComponents specified) { SetOffsetBounds(bounds, specified, XBoundsChangedSource.Application, false); }
		/// <summary>
		/// Only the components named in specified are copied from bounds; the other fields of
		/// bounds are ignored. For example, setting only Width from (0, 0, 120, 0) leaves the
		/// location and the height alone. Nothing is raised when the resulting bounds equal the old
		/// ones.
		/// </summary>
		internal void SetOffsetBounds(Rect32 bounds, RectComponents specified, XBoundsChangedSource source, bool updateChildrenImmediately)
		{
			var oldBounds = OffsetBounds;
			if ((specified & RectComponents.X) != 0) _OffsetLeft = bounds.Left;
			if ((specified & RectComponents.Y) != 0) _OffsetTop = bounds.Top;
			if ((specified & RectComponents.Width) != 0) _Width = bounds.Width;
			if ((specified & RectComponents.Height) != 0) _Height = bounds.Height;
			if (OffsetBounds != oldBounds)
			{
				// A repaint is requested only for a visual that is inside a window and has a
				// parent, because the parent's local bounds are used for clipping.
				if (Window != null && ParentVisual != null)
				{
					// Old and new bounds are inflated by the drawing padding so that content drawn
					// outside the bounds is also invalidated.
					var padding = DrawingPadding;
					var oldPaddingBounds = oldBounds.InflateCopy(padding);
					var newPaddingBounds = OffsetBounds.InflateCopy(padding);
					// When NoRepaintOnLocationChanged is set, a change that moves the padded
					// bounds requests no repaint here. A change that keeps the location is still
					// repainted.
					if (oldPaddingBounds.Location == newPaddingBounds.Location || !NoRepaintOnLocationChanged)
					{
						var clipBounds = ParentVisual.LocalBounds;
						// Nothing is repainted when neither the old nor the new padded rectangle
						// touches the parent's local bounds.
						if (clipBounds.IntersectsWith(newPaddingBounds) || clipBounds.IntersectsWith(oldPaddingBounds))
						{
							// Both rectangles are converted into this visual's local space using
							// the new offset location. When the location is unchanged, only the
							// symmetric difference is repainted: growing from 100x50 to 120x50
							// invalidates just the 20x50 strip on the right. After a move, the
							// union of the old and new areas is repainted.
							Region32 region = new Region32(Translate(XTranslation.OffsetToLocal, oldPaddingBounds));
							if (newPaddingBounds.Location == oldPaddingBounds.Location)
								region.Xor(Translate(XTranslation.OffsetToLocal, newPaddingBounds));
							else
								region.Or(Translate(XTranslation.OffsetToLocal, newPaddingBounds));
							RequestRepaint(region);
						}
					}
				}
				// The change event is raised whether or not a repaint was requested.
				OnOffsetBoundsChanged(new XBoundsChangedEventArgs(oldBounds, source, updateChildrenImmediately));
			}
		}
		private static readonly KeyValueComponent.Flag NoRepaintOnLocationChangedFlag = KeyValueComponent.Flag.Create(typeof(XVisual));
		/// <summary>
		/// Stored as a bit in the component's flag storage rather than in a field. SetOffsetBounds
		/// reads it.
		/// </summary>
		internal bool NoRepaintOnLocationChanged { get { return GetFlag(NoRepaintOnLocationChangedFlag); } set { SetFlag(NoRepaintOnLocationChangedFlag, value); } }
		private static readonly object OffsetBoundsChangedEvent = new object();
		public event XBoundsChangedEventHandler OffsetBoundsChanged { add { Events.AddHandler(OffsetBoundsChangedEvent, value); } remove { Events.RemoveHandler(OffsetBoundsChangedEvent, value); } }
		/// <summary>
		/// Handlers are kept in the shared Events table under a private key object, as for most
		/// events of this class.
		/// </summary>
		protected virtual void OnOffsetBoundsChanged(XBoundsChangedEventArgs e) { XBoundsChangedEventHandler h = Events[OffsetBoundsChangedEvent] as XBoundsChangedEventHandler; if (h != null) h(this, e); }
		#endregion
		#region Bounds channels
		/// <summary>
		/// Channel factories. Each one reads its property on demand and reads it again whenever
		/// OffsetBoundsChanged fires. LocalBoundsChannel and SizeChannel also update only on that
		/// event, and SetLocalLocation raises none.
		/// </summary>
		public static readonly Func<XVisual, IChannel<Rect32>> OffsetBoundsChannel = visual => Channel.Create<Rect32, XBoundsChangedEventHandler, XBoundsChangedEventArgs>(() => visual.OffsetBounds, h => (s, e) => h(s, e), e => visual.OffsetBoundsChanged += e, e => visual.OffsetBoundsChanged -= e);
		public static readonly Func<XVisual, IChannel<Rect32>> LocalBoundsChannel = visual => Channel.Create<Rect32, XBoundsChangedEventHandler, XBoundsChangedEventArgs>(() => visual.LocalBounds, h => (s, e) => h(s, e), e => visual.OffsetBoundsChanged += e, e => visual.OffsetBoundsChanged -= e);
		public static readonly Func<XVisual, IChannel<Size32>> SizeChannel = visual => Channel.Create<Size32, XBoundsChangedEventHandler, XBoundsChangedEventArgs>(() => visual.LocalBounds.Size, h => (s, e) => h(s, e), e => visual.OffsetBoundsChanged += e, e => visual.OffsetBoundsChanged -= e);
		/// <summary>
		/// Like ScreenBoundsChannel, except that visuals which are XWindow instances are left out
		/// of the sum. The window's own position therefore does not contribute to the location.
		/// </summary>
		public static IChannel<Rect32> WindowBoundsChannel(XVisual visual) { return Channel.Zip(Selector.Aggregate(Selector.SelectMany(Selector.Where(Selector.SelectManyRecursive(Channel.Invariant(visual), p => p.ParentVisualChannel()), v => !(v is XWindow)), v => Selector.AsSelector(OffsetBoundsChannel(v))), Point32.Empty, (a, b) => a + b.Location), OffsetBoundsChannel(visual), (pt, rc) => new Rect32(pt, rc.Size)); }
		/// <summary>
		/// The location is the running sum of the offset locations produced by the recursive parent
		/// walk, zipped with this visual's own offset size. It updates when any visual on the chain
		/// moves or is reparented.
		/// </summary>
		public static IChannel<Rect32> ScreenBoundsChannel(XVisual visual) { return Channel.Zip(Selector.Aggregate(Selector.SelectMany(Selector.SelectManyRecursive(Channel.Invariant(visual), p => p.ParentVisualChannel()), v => Selector.AsSelector(OffsetBoundsChannel(v))), Point32.Empty, (a, b) => a + b.Location), OffsetBoundsChannel(visual), (pt, rc) => new Rect32(pt, rc.Size)); }
		/// <summary>
		/// Same sum as ScreenBoundsChannel, but the parent walk stops before reaching this visual.
		/// The result is the descendant's bounds relative to this visual.
		/// </summary>
		public IChannel<Rect32> TranslateToLocalChannel(XVisual descendant) { return Channel.Zip(Selector.Aggregate(Selector.SelectMany(Selector.SelectManyRecursive(Channel.Invariant(descendant), d => Channel.Where(d.ParentVisualChannel(), p => p != this)), v => Selector.AsSelector(OffsetBoundsChannel(v))), Point32.Empty, (a, b) => a + b.Location), OffsetBoundsChannel(descendant), (pt, rc) => new Rect32(pt, rc.Size)); }
		#endregion
		#region OffsetBounds properties
		/// <summary>
		/// Each setter builds a rectangle in which only the named component matters and passes the
		/// matching RectComponents flag, so the zeros in the other fields are ignored.
		/// </summary>
		public int Width { get { return _Width; } set { SetOffsetBounds(new Rect32(0, 0, value, 0), RectComponents.Width); } }
		public int Height { get { return _Height; } set { SetOffsetBounds(new Rect32(0, 0, 0, value), RectComponents.Height); } }
		public Size32 Size { get { return new Size32(_Width, _Height); } set { SetOffsetBounds(new Rect32(0, 0, value.Width, value.Height), RectComponents.Width | RectComponents.Height); } }
		public int OffsetLeft { get { return _OffsetLeft; } set { SetOffsetBounds(new Rect32(value, 0, 0, 0), RectComponents.X); } }
		public int OffsetTop { get { return _OffsetTop; } set { SetOffsetBounds(new Rect32(0, value, 0, 0), RectComponents.Y); } }
		/// <summary>
		/// Keeps the left edge and sets the width from value minus the left: with OffsetLeft 10,
		/// setting OffsetRight to 50 gives a width of 40. OffsetBottom works the same way
		/// vertically.
		/// </summary>
		public int OffsetRight { get { return _OffsetLeft + _Width; } set { SetOffsetBounds(Rect32.FromLTRB(_OffsetLeft, 0, value, 0), RectComponents.X | RectComponents.Width); } }
		public int OffsetBottom { get { return _OffsetTop + _Height; } set { SetOffsetBounds(Rect32.FromLTRB(0, _OffsetTop, 0, value), RectComponents.Y | RectComponents.Height); } }
		public Point32 OffsetLocation { get { return new Point32(_OffsetLeft, _OffsetTop); } set { SetOffsetBounds(new Rect32(value.X, value.Y, 0, 0), RectComponents.X | RectComponents.Y); } }
		/// <summary>
		/// Under the ShouldSerialize naming convention, this makes OffsetLocation serialized in
		/// every case.
		/// </summary>
		private bool ShouldSerializeOffsetLocation() { return true; }
		public Rect32 OffsetBounds { get { return new Rect32(_OffsetLeft, _OffsetTop, _Width, _Height); } set { SetOffsetBounds(value, RectComponents.All); } }
		#endregion
		#region WindowBounds properties
		/// <summary>
		/// Window coordinates are converted into the parent's local space before being assigned.
		/// The single-axis setters translate a point whose other coordinate is zero and keep only
		/// their own axis.
		/// </summary>
		public int WindowLeft { get { return Translate(XTranslation.OffsetToWindow, OffsetLocation).X; } set { OffsetLeft = Translate(XTranslation.WindowToOffset, new Point32(value, 0)).X; } }
		public int WindowTop { get { return Translate(XTranslation.OffsetToWindow, OffsetLocation).Y; } set { OffsetTop = Translate(XTranslation.WindowToOffset, new Point32(0, value)).Y; } }
		public Point32 WindowLocation { get { return Translate(XTranslation.OffsetToWindow, OffsetLocation); } set { OffsetLocation = Translate(XTranslation.WindowToOffset, value); } }
		public Rect32 WindowBounds { get { return Translate(XTranslation.OffsetToWindow, OffsetBounds); } set { OffsetBounds = Translate(XTranslation.WindowToOffset, value); } }
		/// <summary>
		/// Intersects the window bounds with each ancestor's window bounds. It returns Rect32.Empty
		/// as soon as the overlap has no area, so a visual lying fully outside any ancestor reports
		/// empty.
		/// </summary>
		public Rect32 VisibleWindowBounds { get { var rect = WindowBounds; foreach (var visual in this.Ancestors()) { rect.Intersect(visual.WindowBounds); if (!rect.HasArea) return Rect32.Empty; } return rect; } }
		/// <summary>
		/// Walks up the parent chain and intersects with each ancestor's LocalBounds, shifted into
		/// this visual's coordinates by the accumulated negated offset locations. It stops with
		/// Rect32.Empty once no area remains.
		/// </summary>
		public Rect32 VisibleLocalBounds { get { var offset = Point32.Empty; var rect = LocalBounds; var visual = this; offset -= visual.OffsetLocation; for (visual = visual.ParentVisual; visual != null; visual = visual.ParentVisual) { rect.Intersect(visual.LocalBounds.OffsetCopy(offset)); if (!rect.HasArea) return Rect32.Empty; offset -= visual.OffsetLocation; } return rect; } }
		#endregion
		#region LocalBounds properties
		/// <summary>
		/// Changes only the local origin. No event is raised and nothing is repainted, so any
		/// repaint has to be requested separately.
		/// </summary>
		private void SetLocalLocation(Point32 local) { _LocalLeft = local.X; _LocalTop = local.Y; }
		public int LocalLeft { get { return _LocalLeft; } set { SetLocalLocation(new Point32(value, _LocalTop)); } }
		public int LocalTop { get { return _LocalTop; } set { SetLocalLocation(new Point32(_LocalLeft, value)); } }
		public Point32 LocalLocation { get { return new Point32(_LocalLeft, _LocalTop); } set { SetLocalLocation(new Point32(value.X, value.Y)); } }
		/// <summary>
		/// Has no setter; its size part always follows Width and Height.
		/// </summary>
		public Rect32 LocalBounds { get { return new Rect32(_LocalLeft, _LocalTop, _Width, _Height); } }
		/// <summary>
		/// Sums offset plus local location for this visual and for every ancestor. If the topmost
		/// ancestor is the Window, that ancestor's offset is removed again, because Translate
		/// treats it as the window's screen position. Example: a child at offset (5, 5) with local
		/// (0, 0), inside a parent at offset (10, 20) with local (0, -3), directly in a window at
		/// offset (300, 200) with local (0, 0), gives (15, 22).
		/// </summary>
		private Point32 GetWindowLocalLocation() { XVisual visual = this; int left = _OffsetLeft + _LocalLeft, top = _OffsetTop + _LocalTop; for (var parent = ParentVisual; parent != null; parent = parent.ParentVisual) { left += parent._OffsetLeft + parent._LocalLeft; top += parent._OffsetTop + parent._LocalTop; visual = parent; } if (visual == Window) { left -= visual._OffsetLeft; top -= visual._OffsetTop; } return new Point32(left, top); }
		#endregion
		#region ScreenBounds properties
		/// <summary>
		/// Screen setters convert through the window's screen position. They throw
		/// InvalidOperationException when no window is assigned.
		/// </summary>
		public int ScreenLeft { get { return Translate(XTranslation.OffsetToScreen, OffsetLocation).X; } set { OffsetLeft = Translate(XTranslation.ScreenToOffset, new Point32(value, 0)).X; } }
		public int ScreenTop { get { return Translate(XTranslation.OffsetToScreen, OffsetLocation).Y; } set { OffsetTop = Translate(XTranslation.ScreenToOffset, new Point32(0, value)).Y; } }
		public Point32 ScreenLocation { get { return Translate(XTranslation.OffsetToScreen, OffsetLocation); } set { OffsetLocation = Translate(XTranslation.ScreenToOffset, value); } }
		public Rect32 ScreenBounds { get { return Translate(XTranslation.OffsetToScreen, OffsetBounds); } set { OffsetBounds = Translate(XTranslation.ScreenToOffset, value); } }
		#endregion
		#region Translate methods
		/// <summary>
		/// Point overloads all lead to Translate(XTranslation, Point32). PointD input is converted
		/// with ToPoint32 first, so the result is whole-numbered.
		/// </summary>
		public Point32 Translate(XTranslation translation, int x, int y) { return Translate(translation, new Point32(x, y)); }
		public PointD Translate(XTranslation translation, PointD point) { return (PointD)Translate(translation, point.ToPoint32()); }
		/// <summary>
		/// Only the location moves; the size is unchanged.
		/// </summary>
		public Rect32 Translate(XTranslation translation, Rect32 rect) { return new Rect32(Translate(translation, rect.Location), rect.Size); }
		/// <summary>
		/// The delta for a region is the translation of the origin, which works because every case
		/// of Translate is a pure shift. This overload offsets the given region in place.
		/// TranslateCopy leaves the region untouched and returns a shifted clone.
		/// </summary>
		public void Translate(XTranslation translation, Region32 region) { Require.NotNull(region, "region"); var delta = Translate(translation, Point32.Empty); region.Offset(delta.X, delta.Y); }
		public Region32 TranslateCopy(XTranslation translation, Region32 region) { Require.NotNull(region, "region"); var delta = Translate(translation, Point32.Empty); var copy = region.Clone(); copy.Offset(delta.X, delta.Y); return copy; }
		/// <summary>
		/// A visual's offset space and local space differ by its OffsetLocation. For the window
		/// itself, its offset location serves as its screen position and its local space is its
		/// window space, so every case reduces to adding, subtracting or passing through that
		/// location. For other visuals, window translations use GetWindowLocalLocation of this
		/// visual for local points, or of its parent for offset points, since those live in the
		/// parent's local space. Screen translations add or remove Window.OffsetLocation on top,
		/// and throw without a window; unknown values throw ArgumentException.
		/// </summary>
		public Point32 Translate(XTranslation translation, Point32 source)
		{
			if (translation == XTranslation.OffsetToLocal) return source - OffsetLocation;
			if (translation == XTranslation.LocalToOffset) return OffsetLocation + source;
			if (this == Window)
			{
				switch (translation)
				{
					case XTranslation.OffsetToWindow: case XTranslation.ScreenToWindow: case XTranslation.ScreenToLocal: return source - OffsetLocation;
					case XTranslation.WindowToOffset: case XTranslation.WindowToScreen: case XTranslation.LocalToScreen: return OffsetLocation + source;
					case XTranslation.LocalToWindow: case XTranslation.OffsetToScreen: case XTranslation.WindowToLocal: case XTranslation.ScreenToOffset: return source;
					default: throw new ArgumentException("translation");
				}
			}
			else if (Window == null && (translation == XTranslation.ScreenToLocal || translation == XTranslation.ScreenToOffset || translation == XTranslation.ScreenToWindow || translation == XTranslation.LocalToScreen || translation == XTranslation.OffsetToScreen || translation == XTranslation.WindowToScreen))
			{
				throw new InvalidOperationException("Cannot Translate(); no window is assigned. (" + this + ")");
			}
			switch (translation)
			{
				case XTranslation.LocalToWindow: return GetWindowLocalLocation() + source;
				// Offset coordinates belong to the parent, so the parent's window-local location
				// is the base. Example: a parent at window-local (15, 22) maps offset point (4, 6)
				// to window point (19, 28).
				case XTranslation.OffsetToWindow: return ParentVisual.GetWindowLocalLocation() + source;
				case XTranslation.WindowToLocal: return source - GetWindowLocalLocation();
				case XTranslation.WindowToOffset: return source - ParentVisual.GetWindowLocalLocation();
				case XTranslation.LocalToScreen: return Window.OffsetLocation + GetWindowLocalLocation() + source;
				case XTranslation.OffsetToScreen: return Window.OffsetLocation + ParentVisual.GetWindowLocalLocation() + source;
				case XTranslation.WindowToScreen: return Window.OffsetLocation + source;
				case XTranslation.ScreenToLocal: return source - GetWindowLocalLocation() - Window.OffsetLocation;
				case XTranslation.ScreenToOffset: return source - ParentVisual.GetWindowLocalLocation() - Window.OffsetLocation;
				case XTranslation.ScreenToWindow: return source - Window.OffsetLocation;
				default: throw new ArgumentException("translation");
			}
		}
		public Rect32 TranslateToLocal(XVisual sourceElement, Rect32 sourceLocalRect) { return new Rect32(TranslateToLocal(sourceElement, sourceLocalRect.Location), sourceLocalRect.Size); }
		public void TranslateToLocal(XVisual sourceElement, Region32 sourceLocalRegion) { Require.NotNull(sourceLocalRegion, "sourceLocalRegion"); var delta = TranslateToLocal(sourceElement, Point32.Empty); sourceLocalRegion.Offset(delta.X, delta.Y); }
		/// <summary>
		/// Maps a point from sourceElement's local space into this visual's local space. Visuals in
		/// different windows are related through their screen locations, which requires both to
		/// have a window. Within one window, the source's chain up to the common ancestor adds each
		/// offset location and this visual's chain subtracts them. Example: a source at offset (10,
		/// 0) under common ancestor C and this visual at offset (4, 3) under C map source point (1,
		/// 1) to (7, -2).
		/// </summary>
		public Point32 TranslateToLocal(XVisual sourceElement, Point32 sourceLocalPoint)
		{
			Require.NotNull(sourceElement, "sourceElement");
			if (sourceElement == this)
				return sourceLocalPoint;
			else if (Window != sourceElement.Window)
			{
				if (Window == null || sourceElement.Window == null) throw new InvalidOperationException("Cannot translate; no window is assigned.");
				return sourceElement.ScreenLocation + sourceLocalPoint - ScreenLocation;
			}
			// Inside one window, a null common ancestor throws instead of producing a path.
			XVisual a = sourceElement, b = this, commonAncestor = FindCommonAncestor(this, sourceElement);
			if (commonAncestor == null) throw new InvalidOperationException("Cannot translate; both this element and the source belong to the same window but there is no common ancestor.");
			for (; a != commonAncestor; a = a.ParentVisual) { sourceLocalPoint += a.OffsetLocation; if (a.ParentVisual == null) throw new InvalidOperationException("Cannot translate; one of the current element's parents was null."); }
			for (; b != commonAncestor; b = b.ParentVisual) { sourceLocalPoint -= b.OffsetLocation; if (b.ParentVisual == null) throw new InvalidOperationException("Cannot translate; one of the source element's parents was null."); }
			return sourceLocalPoint;
		}
		#endregion
		#region GroupName
		private static readonly object GroupNameChangedEvent = new object();
		/// <summary>
		/// The change event fires only when the string differs by ordinary string equality.
		/// Assigning the same value again, including null twice, raises nothing.
		/// </summary>
		public string GroupName { get { return _GroupName; } set { if (_GroupName != value) { _GroupName = value; OnGroupNameChanged(EventArgs.Empty); } } }
		public event EventHandler GroupNameChanged { add { Events.AddHandler(GroupNameChangedEvent, value); } remove { Events.RemoveHandler(GroupNameChangedEvent, value); } }
		protected virtual void OnGroupNameChanged(EventArgs e) { if (Events[GroupNameChangedEvent] != null) ((EventHandler)Events[GroupNameChangedEvent])(this, e); }
		#endregion
		#region Scrolling helpers
		private static readonly object ScrollIntoViewEvent = new object();
		/// <summary>
		/// Scroll step sizes come from the line height of the current platform dialog font. The
		/// horizontal medium change is half of that height, truncated to an int.
		/// </summary>
		public virtual int VScrollLineChange { get { return (int)XPlatform.Current.DialogFont.GetFontFace().Metrics.Height; } }
		public virtual int HScrollMediumChange { get { return (int)(XPlatform.Current.DialogFont.GetFontFace().Metrics.Height / 2); } }
		public bool ScrollIntoView() { return ScrollIntoView(LocalBounds); }
		/// <summary>
		/// Registered ScrollIntoViewAdvice handlers run first. The default forwards the rectangle
		/// to the parent after shifting it by this visual's offset location into the parent's local
		/// space, and returns false when there is no parent.
		/// </summary>
		public bool ScrollIntoView(Rect32 localBounds)
		{
			var ev = Events[ScrollIntoViewEvent] as Advice<Rect32, bool>;
			return Advice.Run(ev, localBounds, localBounds1 => ParentVisual != null && ParentVisual.ScrollIntoView(localBounds1.OffsetCopy(OffsetLocation)));
		}
		public event Advice<Rect32, bool> ScrollIntoViewAdvice { add { Events.AddHandler(ScrollIntoViewEvent, value); } remove { Events.RemoveHandler(ScrollIntoViewEvent, value); } }
		/// <summary>
		/// Takes one of three paths. An unchanged location does nothing, and without a window the
		/// location is simply assigned. Otherwise the native window is asked to move the existing
		/// pixels, with a fallback to repainting the old and new areas when that fails.
		/// </summary>
		public void SetLocationByScrolling(Point32 offsetLocation, Rect32 windowClipRect)
		{
			if (OffsetLocation == offsetLocation)
				return;
			else if (Window == null)
				OffsetLocation = offsetLocation;
			else if (Window.NativeWindow.ScrollWindow(WindowBounds, offsetLocation - OffsetLocation, windowClipRect))
			{
				// delta is old minus new, taken before the move, so bounds.OffsetCopy(delta) is
				// the old window rectangle. Only the part of the clip rect inside the old
				// rectangle and outside the new one is repainted. Example: moving a 50-wide visual
				// from window X 100 to 90 leaves X 140 to 149 to repaint.
				var delta = OffsetLocation - offsetLocation;
				SetLocationWithoutRepainting(offsetLocation);
				var bounds = WindowBounds;
				foreach (var rect in new Region32(windowClipRect).And(bounds.OffsetCopy(delta)).Not(bounds).EnumRectangles())
					Window.NativeWindow.RequestRepaint(rect);
			}
			else
			{
				// Repaint is requested for the old area before the move and for the new area after
				// it, because RequestRepaint uses the current bounds.
				RequestRepaint();
				OffsetLocation = offsetLocation;
				RequestRepaint();
			}
		}
		/// <summary>
		/// A location equal to the current one is treated as a no-op.
		/// </summary>
		public void SetLocationWithoutRepainting(Point32 offsetLocation) { if (offsetLocation == OffsetLocation) return; var oldBounds = OffsetBounds; _OffsetLeft = offsetLocation.X; _OffsetTop = offsetLocation.Y; OnOffsetBoundsChanged(new XBoundsChangedEventArgs(oldBounds, XBoundsChangedSource.Application, false)); }
		public void SetLocationByAnimating(Point32 offsetLocation, int duration, XAnimationCurve curve) { SetLocationByAnimating(offsetLocation, duration, curve, null, null); }
		/// <summary>
		/// Interpolates from the current offset bounds to a rectangle of the same size at
		/// offsetLocation, using animation.Value. Each frame moves the visual through
		/// SetLocationByScrolling, clipped to the visible window bounds.
		/// </summary>
		public void SetLocationByAnimating(Point32 offsetLocation, int duration, XAnimationCurve curve, Action<double> onNextFrame, Action onComplete)
		{
			var startBounds = OffsetBounds;
			var finalBounds = new Rect32(offsetLocation, Size);
			var animation = new XEventLoopAnimation { Duration = duration, Curve = curve, RepeatMode = XAnimationRepeatMode.None };
			var gch = System.Runtime.InteropServices.GCHandle.Alloc(animation, System.Runtime.InteropServices.GCHandleType.Normal); // keep the animation object in memory until it's complete
			EventHandler onNextFrameHandler = (s, e) =>
			{
				// If the window is gone or hidden, the animation ends at once without reaching the
				// target, but the cleanup and onComplete still run.
				if (Window != null && Window.IsVisible)
				{
					if (onNextFrame != null) onNextFrame(animation.Value);
					SetLocationByScrolling(startBounds.AnimateCopy(finalBounds, animation.Value).Location, VisibleWindowBounds);
					if (animation.Value < 1d) // the animation will go to >= 1d when it is completed
						return;
				}
				// Disposing the animation and freeing the handle release what kept the animation
				// reachable. onComplete runs after both.
				animation.Dispose();
				gch.Free();
				if (onComplete != null)
					onComplete();
			};
			animation.NextFrame += onNextFrameHandler;
			animation.Start();
		}
		#endregion
		#region Drawing
		private static readonly object AllowRepaintEvent = new object();
		/// <summary>
		/// Holds every padding allocated through AllocateDrawingPadding, duplicates included, and
		/// caches their component-wise maximum.
		/// </summary>
		private class DrawingPaddingList : List<Padding32>
		{
			private Padding32 _CalculatedDrawingPadding;
			/// <summary>
			/// Recomputes the maximum starting from Padding32.Empty, so an empty list gives empty
			/// padding, and returns true only when the result changed. Example, as left, top,
			/// right, bottom: allocations (2, 2, 2, 2) and (0, 5, 0, 0) give (2, 5, 2, 2).
			/// </summary>
			public bool RecalculateDrawingPadding()
			{
				var p = this.Aggregate(Padding32.Empty, Padding32.Max);
				if (_CalculatedDrawingPadding != p)
				{
					_CalculatedDrawingPadding = p;
					return true;
				}
				return false;
			}
			public Padding32 CalculatedDrawingPadding { get { return _CalculatedDrawingPadding; } }
		}
		/// <summary>
		/// Adds a padding and returns an action that removes it again. An empty padding is never
		/// stored and gets the shared empty action. A repaint is requested whenever the maximum
		/// changes, both on adding and on removing.
		/// </summary>
		public Action AllocateDrawingPadding(Padding32 padding)
		{
			if (padding.IsEmpty)
				return Cancellable.EmptyAction;
			if (_DrawingPaddingList == null)
				_DrawingPaddingList = new DrawingPaddingList();
			_DrawingPaddingList.Add(padding);
			if (_DrawingPaddingList.RecalculateDrawingPadding())
				RequestRepaint();
			return () =>
			{
				if (_DrawingPaddingList != null && _DrawingPaddingList.Remove(padding))
				{
					// Clearing the captured padding after removal lets the action be called again
					// without effect, since a second call tries to remove an empty padding and the
					// list never holds one. With two equal allocations, each action removes only
					// one copy.
					padding = Padding32.Empty;
					if (_DrawingPaddingList.RecalculateDrawingPadding())
						RequestRepaint();
					// Dropping the list when it empties brings DrawingPadding back to zero.
					if (_DrawingPaddingList.Count == 0)
						_DrawingPaddingList = null;
				}
			};
		}
		/// <summary>
		/// The maximum of all live allocations, or a zero padding when there are none.
		/// SetOffsetBounds and RequestRepaint inflate their rectangles by it.
		/// </summary>
		public Padding32 DrawingPadding { get { return _DrawingPaddingList == null ? (Padding32)0 : _DrawingPaddingList.CalculatedDrawingPadding; } }
		/// <summary>
		/// Does nothing for a visual that has no window, is not visible, is vetoed by AllowRepaint
		/// or has zero size. Otherwise it repaints the visible window rectangle inflated by the
		/// drawing padding.
		/// </summary>
		public void RequestRepaint() { if (Window == null || !IsVisible || !AllowRepaint || Size == Size32.Empty) return; Window.NativeWindow.RequestRepaint(VisibleWindowBounds.InflateCopy(DrawingPadding)); }
		public void RequestRepaint(Rect32 localRectToRepaint) { RequestRepaint(localRectToRepaint, false); }
		/// <summary>
		/// With repaintOutside, localRect is treated as a hole: only the strips of LocalBounds
		/// around it are invalidated. The top and bottom strips span the full width, and the left
		/// and right strips only the rect's height. With LocalBounds (0, 0, 100, 50) and localRect
		/// (10, 10, 80, 30), each margin is 10 and the top strip is (x - 10, y - 10, 100, 10) in
		/// window space. Strips of zero thickness are skipped, and a localRect without area returns
		/// early.
		/// </summary>
		public void RequestRepaint(Rect32 localRect, bool repaintOutside)
		{
			if (Window == null || !localRect.HasArea || !IsVisible || !AllowRepaint) return; var windowRect = Translate(XTranslation.LocalToWindow, localRect);
			if (repaintOutside)
			{
				var local = LocalBounds;
				var l = localRect.X - local.X;
				var t = localRect.Y - local.Y;
				var r = local.Right - localRect.Right;
				var b = local.Bottom - localRect.Bottom;
				if (t > 0) Window.NativeWindow.RequestRepaint(new Rect32(windowRect.X - l, windowRect.Y - t, windowRect.Width + l + r, t));
				if (b > 0) Window.NativeWindow.RequestRepaint(new Rect32(windowRect.X - l, windowRect.Bottom, windowRect.Width + l + r, b));
				if (l > 0) Window.NativeWindow.RequestRepaint(new Rect32(windowRect.X - l, windowRect.Y, l, windowRect.Height));
				if (r > 0) Window.NativeWindow.RequestRepaint(new Rect32(windowRect.Right, windowRect.Y, r, windowRect.Height));
			}
			else
				Window.NativeWindow.RequestRepaint(windowRect);
		}
		/// <summary>
		/// Each rectangle of the region is sent separately after translation to window space. A
		/// translated copy is used, so the caller's region is not changed.
		/// </summary>
		public void RequestRepaint(Region32 localRegionToRepaint)
		{
			if (Window == null || !IsVisible || localRegionToRepaint == null || !AllowRepaint || localRegionToRepaint.IsEmpty)
				return;
			foreach (var rectangle in TranslateCopy(XTranslation.LocalToWindow, localRegionToRepaint).EnumRectangles())
				Window.NativeWindow.RequestRepaint(rectangle);
		}
		/// <summary>
		/// Passes no rectangle to the native window. Unlike the other repaint methods, it does not
		/// check IsVisible.
		/// </summary>
		public void RepaintNow() { if (AllowRepaint && Window != null) Window.NativeWindow.RepaintNow(); }
		/// <summary>
		/// True unless an AllowRepaintAdvice handler decides otherwise. Every repaint request
		/// checks it first.
		/// </summary>
		public bool AllowRepaint { get { return Advice.Run(Events[AllowRepaintEvent] as Advice<bool>, () => true); } }
		public event Advice<bool> AllowRepaintAdvice { add { Events.AddHandler(AllowRepaintEvent, value); } remove { Events.RemoveHandler(AllowRepaintEvent, value); } }
		#endregion
		#region Visibility
		/// <summary>
		/// Visibility is recomputed only when the change flips the effective state. After the
		/// assignment, _Hidden equal to the old IsVisible means a visible visual was hidden (true,
		/// true) or a not-visible one was shown (false, false). Hiding a visual that is already
		/// invisible through its parent only stores the flag.
		/// </summary>
		public bool Hidden { get { return _Hidden; } set { if (_Hidden != value) { bool oldVisible = IsVisible; _Hidden = value; if (_Hidden == oldVisible) UpdateVisible(); } } }
		public bool IsVisible { get { return _IsVisible; } }
		/// <summary>
		/// The ParentVisual setter calls this with the parent's visibility. A change reruns
		/// UpdateVisible for the subtree.
		/// </summary>
		private void SetIsVisible(bool value) { if (_IsVisible != value) { _IsVisible = value; UpdateVisible(); } }
		/// <summary>
		/// The order matters because RequestRepaint returns early for invisible visuals. When
		/// hiding, the listed visuals request a repaint while still marked visible; when showing,
		/// they request it after their flags are set. Each listed visual, this one included, gets
		/// the shared result combined with its own Hidden flag.
		/// </summary>
		private void UpdateVisible()
		{
			var updateList = GetVisibleUpdateDescendantsList();
			if (_Hidden)
				foreach (var d in updateList)
					d.RequestRepaint();
			// The shared result is false when this visual is Hidden. Otherwise it is the parent's
			// IsVisible, or the current _IsVisible when there is no parent.
			bool descendantsVisible = !Hidden && NullSafe.IfNotNull<XVisual, bool>(ParentVisual, p => p.IsVisible, _IsVisible);
			foreach (XVisual d in updateList)
				d._IsVisible = descendantsVisible && !d.Hidden;
			if (!_Hidden)
				foreach (var d in updateList)
					d.RequestRepaint();
			// Layout is suspended while the change events are raised and resumed once afterwards.
			// Without a window, no suspension happens.
			var resumeLayout = Window == null ? null : Window.SuspendLayout();
			foreach (var d in updateList)
				d.OnIsVisibleChanged(EventArgs.Empty);
			OnIsVisibleChanged(EventArgs.Empty);
			if (resumeLayout != null)
				resumeLayout();
		}
		/// <summary>
		/// Starts with this visual and adds descendants depth-first. A child is included, and
		/// descended into, only when it is not Hidden and its current _IsVisible equals this
		/// visual's _Hidden flag. A Hidden child and everything below it are left out of the list.
		/// </summary>
		private List<XVisual> GetVisibleUpdateDescendantsList()
		{
			var result = new List<XVisual> { this };
			Stack<XVisual> stack = new Stack<XVisual>();
			XVisual visual = this;
			while (true)
			{
				var visuals = visual.AllVisuals;
				for (int i = visuals.Count - 1; i >= 0; i--)
				{
					var child = visuals[i];
					if (child._IsVisible != _Hidden || child._Hidden)
						continue;
					result.Add(child);
					stack.Push(child);
				}
				if (stack.Count == 0)
					break;
				visual = stack.Pop();
			}
			return result;
		}
		public event EventHandler IsVisibleChanged;
		protected virtual void OnIsVisibleChanged(EventArgs e) { if (IsVisibleChanged != null) IsVisibleChanged(this, e); }
		/// <summary>
		/// Channel over IsVisible that reads the flag again on each IsVisibleChanged.
		/// </summary>
		public IChannel<bool> IsVisibleChannel() { return Channel.Create(() => IsVisible, e => IsVisibleChanged += e, e => IsVisibleChanged -= e); }
		#endregion
		#region Event handling
		/// <summary>
		/// Review event arguments in any phase other than Process go to the preview and review
		/// dispatcher. Everything else, including plain EventArgs, goes to the per-kind On methods.
		/// Both return false for an event they do not know.
		/// </summary>
		public bool RaiseEvent(XEvent eventId, EventArgs e) { var rea = e as XReviewEventArgs; if (rea != null && rea.Phase != XEventPhase.Process) return RaisePreviewOrReviewEvent(rea); else return RaiseProcessEvent(eventId, e); }
		/// <summary>
		/// Maps the base event and the phase to the phase-specific event key. The handler is looked
		/// up once as a mouse handler and once as a drag handler, and only the one whose delegate
		/// type matches is invoked. True is returned for a known event even when no handler is
		/// registered.
		/// </summary>
		protected virtual bool RaisePreviewOrReviewEvent(XReviewEventArgs e)
		{
			XEvent ev;
			if (e.Event == MouseMoveEvent)
				ev = e.Phase == XEventPhase.Preview ? PreviewMouseMoveEvent : ReviewMouseMoveEvent;
			else if (e.Event == MouseDownEvent)
				ev = e.Phase == XEventPhase.Preview ? PreviewMouseDownEvent : ReviewMouseDownEvent;
			else if (e.Event == MouseUpEvent)
				ev = e.Phase == XEventPhase.Preview ? PreviewMouseUpEvent : ReviewMouseUpEvent;
			else if (e.Event == MouseScrollEvent)
				ev = e.Phase == XEventPhase.Preview ? PreviewMouseScrollEvent : ReviewMouseScrollEvent;
			else if (e.Event == MouseQueryEvent)
				ev = e.Phase == XEventPhase.Preview ? PreviewMouseQueryEvent : ReviewMouseQueryEvent;
			else if (e.Event == DragOverDroppedEvent)
				ev = e.Phase == XEventPhase.Preview ? PreviewDragOverDroppedEvent : ReviewDragOverDroppedEvent;
			else if (e.Event == DragOverFeedbackEvent)
				ev = e.Phase == XEventPhase.Preview ? PreviewDragOverFeedbackEvent : ReviewDragOverFeedbackEvent;
			else
				return false;
			var h1 = Events[ev] as XMouseEventHandler; if (h1 != null) h1(this, (XMouseEventArgs)(object)e);
			var h2 = Events[ev] as XDragOverEventHandler; if (h2 != null) h2(this, (XDragOverEventArgs)(object)e);
			return true;
		}
		/// <summary>
		/// Dispatches by event identity to the matching On method, after casting the arguments to
		/// the type that method expects. The virtual On methods let subclasses act before or after
		/// the handlers.
		/// </summary>
		protected virtual bool RaiseProcessEvent(XEvent kind, EventArgs e)
		{
			if (kind == DrawBackgroundEvent)
				OnDrawBackground((XDrawEventArgs)(object)e);
			else if (kind == DrawContentEvent)
				OnDrawContent((XDrawEventArgs)(object)e);
			else if (kind == DrawQueryEvent)
				OnDrawQuery((XDrawEventArgs)(object)e);
			else if (kind == DrawChildrenCompleteEvent)
				OnDrawChildrenComplete((XDrawEventArgs)(object)e);
			else if (kind == MouseQueryEvent)
				OnMouseQuery((XMouseQueryEventArgs)(object)e);
			else if (kind == MouseMoveEvent)
				OnMouseMove((XMouseEventArgs)(object)e);
			else if (kind == MouseDownEvent)
				OnMouseDown((XMouseEventArgs)(object)e);
			else if (kind == MouseUpEvent)
				OnMouseUp((XMouseEventArgs)(object)e);
			else if (kind == MouseScrollEvent)
				OnMouseScroll((XMouseEventArgs)(object)e);
			else if (kind == MouseClickEvent)
				OnMouseClick((XMouseEventArgs)(object)e);
			else if (kind == MouseDoubleClickEvent)
				OnMouseDoubleClick((XMouseEventArgs)(object)e);
			else if (kind == MouseEnterEvent)
				OnMouseEnter(e);
			else if (kind == MouseLeaveEvent)
				OnMouseLeave(e);
			else if (kind == MouseCaptureButtonChangedEvent)
				OnMouseCaptureButtonChanged(e);
			else if (kind == DragOverDroppedEvent)
				OnDragOverDropped((XDragOverEventArgs)(object)e);
			else if (kind == DragOverFeedbackEvent)
				OnDragOverFeedback((XDragOverEventArgs)(object)e);
			else
				return false;
			return true;
		}
		#endregion
		#region DrawQuery
		/// <summary>
		/// These static keys are both the keys into the Events table and the identities that
		/// RaiseProcessEvent compares against.
		/// </summary>
		public static readonly XEvent DrawQueryEvent = new XEvent("DrawQuery");
		public static readonly XEvent DrawBackgroundEvent = new XEvent("DrawBackground");
		public static readonly XEvent DrawContentEvent = new XEvent("DrawContent");
		public static readonly XEvent DrawChildrenCompleteEvent = new XEvent("DrawChildrenComplete");
		public event XDrawEventHandler DrawQuery { add { Events.AddHandler(DrawQueryEvent, value); } remove { Events.RemoveHandler(DrawQueryEvent, value); } }
		private void OnDrawQuery(XDrawEventArgs e) { XDrawEventHandler h = Events[DrawQueryEvent] as XDrawEventHandler; if (h != null) h(this, e); }
		public event XDrawEventHandler DrawBackground { add { Events.AddHandler(DrawBackgroundEvent, value); } remove { Events.RemoveHandler(DrawBackgroundEvent, value); } }
		protected virtual void OnDrawBackground(XDrawEventArgs e) { XDrawEventHandler h = Events[DrawBackgroundEvent] as XDrawEventHandler; if (h != null) h(this, e); }
		public event XDrawEventHandler DrawContent { add { Events.AddHandler(DrawContentEvent, value); } remove { Events.RemoveHandler(DrawContentEvent, value); } }
		protected virtual void OnDrawContent(XDrawEventArgs e) { XDrawEventHandler h = Events[DrawContentEvent] as XDrawEventHandler; if (h != null) h(this, e); }
		public event XDrawEventHandler DrawChildrenComplete { add { Events.AddHandler(DrawChildrenCompleteEvent, value); } remove { Events.RemoveHandler(DrawChildrenCompleteEvent, value); } }
		protected virtual void OnDrawChildrenComplete(XDrawEventArgs e) { XDrawEventHandler h = Events[DrawChildrenCompleteEvent] as XDrawEventHandler; if (h != null) h(this, e); }
		/// <summary>
		/// True when at least one DrawQuery handler is registered. It is virtual so subclasses can
		/// report handlers of their own.
		/// </summary>
		public virtual bool AnyDrawQueryHandlers { get { return Events[DrawQueryEvent] != null; } }
		#endregion
		#region Drawing objects
		/// <summary>
		/// Shared by all visuals. It is filled by RegisterRenderer and by the fallback in
		/// CreateRenderer.
		/// </summary>
		private static readonly Dictionary<Type, Func<IXVisualRenderer>> TypeToRendererMap = new Dictionary<Type, Func<IXVisualRenderer>>();
		/// <summary>
		/// Registration replaces any earlier factory for the same visual type. It affects visuals
		/// created afterwards, since each visual creates its renderer in its constructor.
		/// </summary>
		public static void RegisterRenderer<TVisual, TRenderer>() where TVisual : XVisual where TRenderer : IXVisualRenderer, new() { TypeToRendererMap[typeof(TVisual)] = () => new TRenderer(); }
		public static void UnregisterRenderer<TVisual>() where TVisual : XVisual { TypeToRendererMap.Remove(typeof(TVisual)); }
		/// <summary>
		/// Looks up the exact type first, then walks base types from the nearest upward, stopping
		/// before object, and uses the first registered factory. If none is found, a factory for
		/// XVisualRenderer of the exact visual type is compiled from an expression tree and cached
		/// under that type, so later calls skip the search. A factory found through a base type is
		/// not cached, so that search repeats on each call.
		/// </summary>
		public static IXVisualRenderer CreateRenderer(Type visualType) { Func<IXVisualRenderer> create; if (!TypeToRendererMap.TryGetValue(visualType, out create)) {
					// TryGetValue sets create to null on each miss, so after the search create
					// holds either the matching factory or null.
					EnumerableEx.CreateRecursive(visualType.BaseType, t => t != typeof(object), t => t.BaseType).FirstOrDefault(t => TypeToRendererMap.TryGetValue(t, out create));
					if (create == null) TypeToRendererMap[visualType] = create = Expression.Lambda<Func<IXVisualRenderer>>(Expression.New(typeof(XVisualRenderer<>).MakeGenericType(visualType).GetConstructor(Type.EmptyTypes))).Compile(); } return create(); }
		private IXVisualRenderer _Renderer;
		/// <summary>
		/// Created once and bound to this visual through Source.
		/// </summary>
		public IXVisualRenderer GetRenderer() { if (_Renderer == null) { _Renderer = CreateRenderer(GetType()); _Renderer.Source = this; } return _Renderer; }
		/// <summary>
		/// Throws ArgumentException for a renderer already bound to a Source. Passing null replaces
		/// the current renderer with a new default one. Passing a renderer detaches the current one
		/// by clearing its Source before installing the new one.
		/// </summary>
		public void SetRenderer(IXVisualRenderer renderer) { if (renderer != null && renderer.Source != null) throw new ArgumentException("renderer"); if (renderer == null) { _Renderer = CreateRenderer(GetType()); _Renderer.Source = this; } else { _Renderer.Source = null; _Renderer = renderer; } _Renderer.Source = this; }
		#endregion
		#region Context menus
		private static readonly object ContextMenuProperty = new object();
		private static readonly object GetContextMenuAdviceEvent = new object();
		/// <summary>
		/// Kept in the component's property storage, with null as the default.
		/// </summary>
		public XContextMenu ContextMenu { get { return GetProperty<XContextMenu>(ContextMenuProperty, null); } set { SetProperty<XContextMenu>(ContextMenuProperty, value, null); } }
		/// <summary>
		/// GetContextMenuAdvice handlers can supply or replace the menu. The default returns
		/// ContextMenu through the virtual GetContextMenuDefault.
		/// </summary>
		public XContextMenu GetContextMenu() { return Advice.Run(Events[GetContextMenuAdviceEvent] as Advice<XVisual, XContextMenu>, this, v => NullSafe.IfNotNull(v, v2 => v2.GetContextMenuDefault())); }
		protected virtual XContextMenu GetContextMenuDefault() { return ContextMenu; }
		public event Advice<XVisual, XContextMenu> GetContextMenuAdvice { add { Events.AddHandler(GetContextMenuAdviceEvent, value); } remove { Events.RemoveHandler(GetContextMenuAdviceEvent, value); } }
		/// <summary>
		/// Shows nothing and returns false when no menu is found, or when neither this visual nor
		/// any ancestor is an XView, because that view is passed on as the menu's parent view.
		/// </summary>
		public bool ShowContextMenu(Rect32 nonOverlap) { var contextMenu = GetContextMenu(); var parentView = this.AncestorsAndSelf().OfType<XView>().FirstOrDefault(); return contextMenu != null && parentView != null && ShowContextMenuOverride(contextMenu, parentView, nonOverlap, null); }
		/// <summary>
		/// A known mouse position becomes a zero-size rectangle at that point. Without one, the
		/// whole window bounds of this visual are used.
		/// </summary>
		public virtual Rect32 GetContextMenuNonOverlap(Point32? mouseLocation) { return mouseLocation.HasValue ? new Rect32(mouseLocation.Value, Size32.Empty) : WindowBounds; }
		/// <summary>
		/// The default hands the menu to the platform and reports success at once.
		/// </summary>
		protected virtual bool ShowContextMenuOverride(XContextMenu contextMenu, XView parentView, Rect32 nonOverlap, Action onComplete) { XPlatform.Current.ShowContextMenu(contextMenu, parentView, nonOverlap, onComplete); return true; }
		#endregion
		#region Drag & Drop
		/// <summary>
		/// Throws InvalidOperationException without a window. Otherwise the window runs the drag
		/// with this visual as the source, and the returned task carries the resulting effect.
		/// </summary>
		public Task<XDragEffects> DoDragDrop(IXDataStore dataStore, XDragEffects allowedEffects)
		{
			if (Window == null) throw new InvalidOperationException("DoDragDrop() cannot be invoked on an element without an assigned Window.");
			return Window.DoDragDrop(this, dataStore, allowedEffects);
		}
		#endregion
	}
	public partial class XVisual
	{
		#region Properties
		#region Cursor
		private static readonly Object CursorProperty = new Object();
		/// <summary>
		/// An explicitly set cursor wins. A null property falls back to DefaultCursor, which takes
		/// the parent's Cursor and ends with the pointer cursor at the root. Setting raises
		/// CursorChanged only when SetProperty reports a change.
		/// </summary>
		[Description("The mouse cursor to use when the mouse is over the element.")]
		[Category("Behavior")]
		public XCursor Cursor { get { return GetProperty<XCursor>(CursorProperty, null) ?? DefaultCursor; } set { if (SetProperty<XCursor>(CursorProperty, value, null)) OnCursorChanged(EventArgs.Empty); } }
		protected virtual XCursor DefaultCursor { get { return ParentVisual == null ? XCursor.Pointer : ParentVisual.Cursor; } }
		/// <summary>
		/// Serialized only when it differs from the inherited default. ResetCursor clears the
		/// explicit value so inheritance applies again.
		/// </summary>
		private bool ShouldSerializeCursor() { return Cursor != DefaultCursor; }
		private void ResetCursor() { Cursor = null; }
		private static readonly Object CursorChangedEvent = new Object();
		public event EventHandler CursorChanged { add { Events.AddHandler(CursorChangedEvent, value); } remove { Events.RemoveHandler(CursorChangedEvent, value); } }
		protected virtual void OnCursorChanged(EventArgs e) { EventHandler h = Events[CursorChangedEvent] as EventHandler; if (h != null) h(this, e); }
		/// <summary>
		/// Lets MouseQuery handlers choose the cursor, starting from Cursor, and applies the choice
		/// to the native window. It is applied only if the visual is still in the same window after
		/// the handlers ran and a cursor was chosen; otherwise Cursor is returned without being
		/// set. While the mouse is frozen, an invisible cursor with the same focal point is used
		/// instead.
		/// </summary>
		public XCursor RaiseMouseQuery()
		{
			var window = Window;
			if (window != null)
			{
				var e = new XMouseQueryEventArgs(this, MouseQueryEvent, XEventPhase.Process, Window.MousePosition, XMouseButtons.None, Point32.Empty, XWindow.KeyModifiers);
				e.Cursor = this.Cursor;
				RaiseEvent(MouseQueryEvent, e);
				if (Window == window && e.Cursor != null)
				{
					if (IsMouseFrozen)
					{
						// Hiding goes through HidePending. The callback completes the hide only if
						// the state is still pending when it runs, so a reset to Visible in
						// between, as FreezeMouse does, makes it do nothing.
						if (MousePointerVisibility == MousePointerVisibilityState.Visible)
						{
							// an invisible cursor based on the current one is sent to the window only after a short delay
							var cursor = XPlatform.Current.GetCachedInvisibleCursor(e.Cursor.FocalPoint);
							XEventLoop.Current.ScheduleCallback(() =>
							{
								if (MousePointerVisibility == MousePointerVisibilityState.HidePending)
								{
									cursor.Set(window.NativeWindow);
									MousePointerVisibility = MousePointerVisibilityState.Hidden;
								}
							}, 20, false);
							MousePointerVisibility = MousePointerVisibilityState.HidePending;
							return cursor;
						}
						else if (MousePointerVisibility == MousePointerVisibilityState.Hidden)
						{
							// When the pointer is already hidden, the invisible cursor is applied
							// at once. In the HidePending state neither branch runs, and the
							// method falls through to return Cursor.
							var cursor = XPlatform.Current.GetCachedInvisibleCursor(e.Cursor.FocalPoint);
							cursor.Set(window.NativeWindow);
							return cursor;
						}
					}
					else
					{
						e.Cursor.Set(window.NativeWindow);
						return e.Cursor;
					}
				}
			}
			return this.Cursor;
		}
		#endregion
		#region MouseFreeze
		/// <summary>
		/// Tracks hiding of the pointer during a mouse freeze: Visible, then HidePending while the
		/// delayed callback is queued, then Hidden once that callback has run.
		/// </summary>
		private enum MousePointerVisibilityState
		{
			Visible = 0,
			HidePending = 1,
			Hidden = 2,
		}
		private static readonly object FreezeMouseWhenCapturedAdviceEvent = new object();
		/// <summary>
		/// Decides on mouse down whether the mouse should be frozen. The default answer is false,
		/// so a freeze happens only when an advice handler or an override allows it.
		/// </summary>
		protected virtual bool FreezeMouseWhenCaptured(XMouseButtons button, Point32 localPoint, KeyModifiers keyModifiers) { return Advice.Run(Events[FreezeMouseWhenCapturedAdviceEvent] as Advice<XVisual, XMouseButtons, Point32, KeyModifiers, bool>, this, button, localPoint, keyModifiers, (a, c, b, d) => false); }
		public event Advice<XVisual, XMouseButtons, Point32, KeyModifiers, bool> FreezeMouseWhenCapturedAdvice { add { Events.AddHandler(FreezeMouseWhenCapturedAdviceEvent, value); } remove { Events.RemoveHandler(FreezeMouseWhenCapturedAdviceEvent, value); } }
		/// <summary>
		/// Does nothing when a freeze is already active, when there is no window, or when the mouse
		/// is on no screen. Otherwise it records the location, the button and the screen bounds in
		/// static state, and shows an overlay that draws the cursor at the frozen spot.
		/// </summary>
		private void FreezeMouse(XMouseEventArgs e)
		{
			if (MouseFreezeOverlay == null && Window != null)
			{
				var cursor = RaiseMouseQuery() ?? XCursor.Pointer;
				var location = XPlatform.Current.MouseLocationD;
				var screen = XScreen.FromPoint(location.ToPoint32());
				if (screen == null)
					return;
				MousePointerVisibility = MousePointerVisibilityState.Visible;
				MouseFreezeLocation = location;
				MouseFreezeButton = e.Button;
				MouseFreezeWrapBounds = screen.Bounds;
				// The overlay rectangle uses whole pixels, so the fractional part of the location
				// becomes the drawing offset, with Y negated. At (100.25, 200.75) the offset is
				// (0.25, -0.75).
				double offsetX = location.X - Math.Truncate(location.X);
				double offsetY = -(location.Y - Math.Truncate(location.Y));
				MouseFreezeOverlay = new XCursorOverlay { BackgroundCursor = cursor, DrawingOffset = new PointD(offsetX, offsetY) };
				// The overlay rectangle starts at the frozen point minus the cursor's focal point
				// and has the cursor's size, so the focal point falls on the frozen point.
				MouseFreezeOverlay.Show(Window, new Rect32(MouseFreezeLocation.ToPoint32() - cursor.FocalPoint, cursor.Size));
			}
		}
		/// <summary>
		/// The freeze state is static and shared by every visual, so only one freeze can be active
		/// at a time. A non-null overlay is what IsMouseFrozen checks.
		/// </summary>
		private static XOverlay MouseFreezeOverlay;
		internal static XMouseButtons MouseFreezeButton { get; private set; }
		internal static Rect32 MouseFreezeWrapBounds { get; private set; }
		private static PointD MouseFreezeLocation;
		public static bool IsMouseFrozen { get { return MouseFreezeOverlay != null; } }
		/// <summary>
		/// Also static and shared with RaiseMouseQuery. Each new freeze resets it to Visible.
		/// </summary>
		private static MousePointerVisibilityState MousePointerVisibility = MousePointerVisibilityState.Visible;
		/// <summary>
		/// Ends a freeze. The overlay is closed from a scheduled callback rather than at once, the
		/// static state is cleared, and the platform mouse is moved back to the frozen location,
		/// which is returned after conversion with ToPoint32. Without a freeze, it returns the
		/// current mouse location.
		/// </summary>
		public static Point32 UnfreezeMouse()
		{
			if (MouseFreezeOverlay != null)
			{
				var location = MouseFreezeLocation;
				XEventLoop.Current.ScheduleCallback(MouseFreezeOverlay.CloseImmediately, 1, false);
				MouseFreezeOverlay = null;
				MouseFreezeLocation = (PointD)Point32.Empty;
				XPlatform.Current.MouseLocationD = location;
				return location.ToPoint32();
			}
			else
				return XPlatform.Current.MouseLocation;
		}
		[Browsable(false)]
		public bool MouseStationaryWhileFrozen { get; internal set; }
		#endregion
		#region MouseQuery
		public static readonly XEvent MouseQueryEvent = new XEvent("MouseQuery");
		public event XMouseQueryEventHandler MouseQuery { add { Events.AddHandler(MouseQueryEvent, value); } remove { Events.RemoveHandler(MouseQueryEvent, value); } }
		protected virtual void OnMouseQuery(XMouseQueryEventArgs e) { XMouseQueryEventHandler h = Events[MouseQueryEvent] as XMouseQueryEventHandler; if (h != null) h(this, e); }
		#endregion
		#region MouseMove
		public static readonly XEvent MouseMoveEvent = new XEvent("MouseMove");
		public event XMouseEventHandler MouseMove { add { Events.AddHandler(MouseMoveEvent, value); } remove { Events.RemoveHandler(MouseMoveEvent, value); } }
		protected virtual void OnMouseMove(XMouseEventArgs e) { XMouseEventHandler h = Events[MouseMoveEvent] as XMouseEventHandler; if (h != null) h(this, e); }
		#endregion
		#region MouseDown
		public static readonly XEvent MouseDownEvent = new XEvent("MouseDown");
		public event XMouseEventHandler MouseDown { add { Events.AddHandler(MouseDownEvent, value); } remove { Events.RemoveHandler(MouseDownEvent, value); } }
		/// <summary>
		/// After the handlers run, an unhandled press starts a mouse freeze when
		/// FreezeMouseWhenCaptured allows it.
		/// </summary>
		protected virtual void OnMouseDown(XMouseEventArgs e) { XMouseEventHandler h = Events[MouseDownEvent] as XMouseEventHandler; if (h != null) h(this, e); if (!e.Handled && FreezeMouseWhenCaptured(e.Button, e.LocalLocation, e.KeyModifiers)) FreezeMouse(e); }
		#endregion
		#region MouseUp
		public static readonly XEvent MouseUpEvent = new XEvent("MouseUp");
		public event XMouseEventHandler MouseUp { add { Events.AddHandler(MouseUpEvent, value); } remove { Events.RemoveHandler(MouseUpEvent, value); } }
		/// <summary>
		/// Applies when the handlers leave the event unhandled and the context menu button is
		/// Right. A right click released inside this visual's window bounds then opens the context
		/// menu at the mouse position, and the event is marked handled only if a menu was shown.
		/// </summary>
		protected virtual void OnMouseUp(XMouseEventArgs e)
		{
			XMouseEventHandler h = Events[MouseUpEvent] as XMouseEventHandler; if (h != null) h(this, e);
			if (!e.Handled && ContextMenuMouseButton == XMouseButtons.Right)
				if (WindowBounds.Contains(e.WindowLocation) && e.IsRightClick())
					e.Handled = ShowContextMenu(GetContextMenuNonOverlap(e.WindowLocation));
		}
		#endregion
		#region ContextMenu
		private static readonly Object ContextMenuMouseButtonProperty = new Object();
		/// <summary>
		/// Defaults to Right. With Left, the menu opens when a left-button capture begins, through
		/// OnMouseCaptureButtonChanged.
		/// </summary>
		public XMouseButtons ContextMenuMouseButton { get { return GetProperty<XMouseButtons>(ContextMenuMouseButtonProperty, XMouseButtons.Right); } set { SetProperty<XMouseButtons>(ContextMenuMouseButtonProperty, value, XMouseButtons.Right); } }
		#endregion
		#region MouseScroll
		public static readonly XEvent MouseScrollEvent = new XEvent("MouseScroll");
		public event XMouseEventHandler MouseScroll { add { Events.AddHandler(MouseScrollEvent, value); } remove { Events.RemoveHandler(MouseScrollEvent, value); } }
		protected virtual void OnMouseScroll(XMouseEventArgs e) { XMouseEventHandler h = Events[MouseScrollEvent] as XMouseEventHandler; if (h != null) h(this, e); }
		#endregion
		#region DragOverFeedback
		public static readonly XEvent DragOverFeedbackEvent = new XEvent("DragOverFeedback");
		public event XDragOverEventHandler DragOverFeedback { add { Events.AddHandler(DragOverFeedbackEvent, value); } remove { Events.RemoveHandler(DragOverFeedbackEvent, value); } }
		protected virtual void OnDragOverFeedback(XDragOverEventArgs e) { XDragOverEventHandler h = Events[DragOverFeedbackEvent] as XDragOverEventHandler; if (h != null) h(this, e); }
		#endregion
		#region DragOverDropped
		public static readonly XEvent DragOverDroppedEvent = new XEvent("DragOverDropped");
		public event XDragOverEventHandler DragOverDropped { add { Events.AddHandler(DragOverDroppedEvent, value); } remove { Events.RemoveHandler(DragOverDroppedEvent, value); } }
		protected virtual void OnDragOverDropped(XDragOverEventArgs e) { XDragOverEventHandler h = Events[DragOverDroppedEvent] as XDragOverEventHandler; if (h != null) h(this, e); }
		#endregion
		#region MouseCaptureButtonChanged
		public static readonly XEvent MouseCaptureButtonChangedEvent = new XEvent("MouseCaptureButtonChanged");
		public event EventHandler MouseCaptureButtonChanged { add { Events.AddHandler(MouseCaptureButtonChangedEvent, value); } remove { Events.RemoveHandler(MouseCaptureButtonChangedEvent, value); } }
		/// <summary>
		/// When capture starts with the left button and the menu button is Left, the menu opens at
		/// once over the window bounds. On OS X this is skipped while the key modifiers are exactly
		/// Menu.
		/// </summary>
		protected virtual void OnMouseCaptureButtonChanged(EventArgs e)
		{
			EventHandler h = Events[MouseCaptureButtonChangedEvent] as EventHandler; if (h != null) h(this, e);
			if (MouseCaptureButton == XMouseButtons.Left && ContextMenuMouseButton == XMouseButtons.Left)
			{
				if (Platform.OS != PlatformOS.OSX || XWindow.KeyModifiers != KeyModifiers.Menu)
					ShowContextMenu(GetContextMenuNonOverlap(null));
			}
		}
		#endregion
		#region MouseClick
		public static readonly XEvent MouseClickEvent = new XEvent("MouseClick");
		public event XMouseEventHandler MouseClick { add { Events.AddHandler(MouseClickEvent, value); } remove { Events.RemoveHandler(MouseClickEvent, value); } }
		protected virtual void OnMouseClick(XMouseEventArgs e) { XMouseEventHandler h = Events[MouseClickEvent] as XMouseEventHandler; if (h != null) h(this, e); }
		#endregion
		#region MouseDoubleClick
		public static readonly XEvent MouseDoubleClickEvent = new XEvent("MouseDoubleClick");
		public event XMouseEventHandler MouseDoubleClick { add { Events.AddHandler(MouseDoubleClickEvent, value); } remove { Events.RemoveHandler(MouseDoubleClickEvent, value); } }
		protected virtual void OnMouseDoubleClick(XMouseEventArgs e) { XMouseEventHandler h = Events[MouseDoubleClickEvent] as XMouseEventHandler; if (h != null) h(this, e); }
		#endregion
		#region MouseEnter
		public static readonly XEvent MouseEnterEvent = new XEvent("MouseEnter");
		public event EventHandler MouseEnter { add { Events.AddHandler(MouseEnterEvent, value); } remove { Events.RemoveHandler(MouseEnterEvent, value); } }
		protected virtual void OnMouseEnter(EventArgs e) { EventHandler h = Events[MouseEnterEvent] as EventHandler; if (h != null) h(this, e); }
		#endregion
		#region MouseLeave
		public static readonly XEvent MouseLeaveEvent = new XEvent("MouseLeave");
		public event EventHandler MouseLeave { add { Events.AddHandler(MouseLeaveEvent, value); } remove { Events.RemoveHandler(MouseLeaveEvent, value); } }
		protected virtual void OnMouseLeave(EventArgs e) { EventHandler h = Events[MouseLeaveEvent] as EventHandler; if (h != null) h(this, e); }
		#endregion
		#region DragSourceFeedback
		public static readonly XEvent DragSourceFeedbackEvent = new XEvent("DragSourceFeedback");
		public event XDragSourceEventHandler DragSourceFeedback { add { Events.AddHandler(DragSourceFeedbackEvent, value); } remove { Events.RemoveHandler(DragSourceFeedbackEvent, value); } }
		protected virtual void OnDragSourceFeedback(XDragSourceEventArgs e) { XDragSourceEventHandler h = Events[DragSourceFeedbackEvent] as XDragSourceEventHandler; if (h != null) h(this, e); }
		#endregion
		#region DragSourceComplete
		public static readonly XEvent DragSourceCompleteEvent = new XEvent("DragSourceComplete");
		public event XDragSourceCompleteEventHandler DragSourceComplete { add { Events.AddHandler(DragSourceCompleteEvent, value); } remove { Events.RemoveHandler(DragSourceCompleteEvent, value); } }
		protected virtual void OnDragSourceComplete(XDragSourceCompleteEventArgs e) { XDragSourceCompleteEventHandler h = Events[DragSourceCompleteEvent] as XDragSourceCompleteEventHandler; if (h != null) h(this, e); }
		#endregion
		#region DragEnter
		public static readonly XEvent DragEnterEvent = new XEvent("DragEnter");
		public event EventHandler DragEnter { add { Events.AddHandler(DragEnterEvent, value); } remove { Events.RemoveHandler(DragEnterEvent, value); } }
		protected virtual void OnDragEnter(EventArgs e) { EventHandler h = Events[DragEnterEvent] as EventHandler; if (h != null) h(this, e); }
		#endregion
		#region DragLeave
		public static readonly XEvent DragLeaveEvent = new XEvent("DragLeave");
		public event EventHandler DragLeave { add { Events.AddHandler(DragLeaveEvent, value); } remove { Events.RemoveHandler(DragLeaveEvent, value); } }
		protected virtual void OnDragLeave(EventArgs e) { EventHandler h = Events[DragLeaveEvent] as EventHandler; if (h != null) h(this, e); }
		#endregion
		#region Preview & Review events
		public static readonly XEvent PreviewMouseQueryEvent = new XEvent("PreviewMouseQuery");
		public static readonly XEvent PreviewMouseMoveEvent = new XEvent("PreviewMouseMove");
		public static readonly XEvent PreviewMouseDownEvent = new XEvent("PreviewMouseDown");
		public static readonly XEvent PreviewMouseUpEvent = new XEvent("PreviewMouseUp");
		public static readonly XEvent PreviewMouseScrollEvent = new XEvent("PreviewMouseScroll");
		public static readonly XEvent PreviewDragOverFeedbackEvent = new XEvent("PreviewDragOverFeedback");
		public static readonly XEvent PreviewDragOverDroppedEvent = new XEvent("PreviewDragOverDropped");
		public static readonly XEvent ReviewMouseQueryEvent = new XEvent("ReviewMouseQuery");
		public static readonly XEvent ReviewMouseMoveEvent = new XEvent("ReviewMouseMove");
		public static readonly XEvent ReviewMouseDownEvent = new XEvent("ReviewMouseDown");
		public static readonly XEvent ReviewMouseUpEvent = new XEvent("ReviewMouseUp");
		public static readonly XEvent ReviewMouseScrollEvent = new XEvent("ReviewMouseScroll");
		public static readonly XEvent ReviewDragOverFeedbackEvent = new XEvent("ReviewDragOverFeedback");
		public static readonly XEvent ReviewDragOverDroppedEvent = new XEvent("ReviewDragOverDropped");
		public event XMouseQueryEventHandler PreviewMouseQuery { add { Events.AddHandler(PreviewMouseQueryEvent, value); } remove { Events.RemoveHandler(PreviewMouseQueryEvent, value); } }
		public event XMouseEventHandler PreviewMouseMove { add { Events.AddHandler(PreviewMouseMoveEvent, value); } remove { Events.RemoveHandler(PreviewMouseMoveEvent, value); } }
		public event XMouseEventHandler PreviewMouseDown { add { Events.AddHandler(PreviewMouseDownEvent, value); } remove { Events.RemoveHandler(PreviewMouseDownEvent, value); } }
		public event XMouseEventHandler PreviewMouseUp { add { Events.AddHandler(PreviewMouseUpEvent, value); } remove { Events.RemoveHandler(PreviewMouseUpEvent, value); } }
		public event XMouseEventHandler PreviewMouseScroll { add { Events.AddHandler(PreviewMouseScrollEvent, value); } remove { Events.RemoveHandler(PreviewMouseScrollEvent, value); } }
		public event XDragOverEventHandler PreviewDragOverFeedback { add { Events.AddHandler(PreviewDragOverFeedbackEvent, value); } remove { Events.RemoveHandler(PreviewDragOverFeedbackEvent, value); } }
		public event XDragOverEventHandler PreviewDragOverDropped { add { Events.AddHandler(PreviewDragOverDroppedEvent, value); } remove { Events.RemoveHandler(PreviewDragOverDroppedEvent, value); } }
		public event XMouseQueryEventHandler ReviewMouseQuery { add { Events.AddHandler(ReviewMouseQueryEvent, value); } remove { Events.RemoveHandler(ReviewMouseQueryEvent, value); } }
		public event XMouseEventHandler ReviewMouseMove { add { Events.AddHandler(ReviewMouseMoveEvent, value); } remove { Events.RemoveHandler(ReviewMouseMoveEvent, value); } }
		public event XMouseEventHandler ReviewMouseDown { add { Events.AddHandler(ReviewMouseDownEvent, value); } remove { Events.RemoveHandler(ReviewMouseDownEvent, value); } }
		public event XMouseEventHandler ReviewMouseUp { add { Events.AddHandler(ReviewMouseUpEvent, value); } remove { Events.RemoveHandler(ReviewMouseUpEvent, value); } }
		public event XMouseEventHandler ReviewMouseScroll { add { Events.AddHandler(ReviewMouseScrollEvent, value); } remove { Events.RemoveHandler(ReviewMouseScrollEvent, value); } }
		public event XDragOverEventHandler ReviewDragOverFeedback { add { Events.AddHandler(ReviewDragOverFeedbackEvent, value); } remove { Events.RemoveHandler(ReviewDragOverFeedbackEvent, value); } }
		public event XDragOverEventHandler ReviewDragOverDropped { add { Events.AddHandler(ReviewDragOverDroppedEvent, value); } remove { Events.RemoveHandler(ReviewDragOverDroppedEvent, value); } }
		#endregion
		#region Mouse & Drag events
		/// <summary>
		/// The child of this visual whose subtree contains the window's mouse-over visual, or null.
		/// The capture and drag variants do the same with their own descendants.
		/// </summary>
		[Browsable(false)]
		public XVisual MouseOverChild { get { return Window == null ? null : FirstChildWithDescendant(Window.MouseOverDescendant); } }
		[Browsable(false)]
		public XVisual MouseCaptureChild { get { return Window == null ? null : FirstChildWithDescendant(Window.MouseCaptureDescendant); } }
		[Browsable(false)]
		public XVisual MouseOverDescendant { get { return MouseOverDescendantOverride(); } }
		[Browsable(false)]
		public XVisual MouseCaptureDescendant { get { return MouseCaptureDescendantOverride(); } }
		[Browsable(false)]
		public XVisual DragOverChild { get { return Window == null ? null : FirstChildWithDescendant(Window.DragOverDescendant); } }
		[Browsable(false)]
		public XVisual DragOverDescendant { get { return DragOverDescendantOverride(); } }
		/// <summary>
		/// Returns the window-wide descendant only when it lies below this visual. It is virtual so
		/// subclasses can report their own.
		/// </summary>
		internal virtual XVisual MouseOverDescendantOverride() { return Window != null && Window.MouseOverDescendant != null && Window.MouseOverDescendant.IsDescendantOf(this) ? Window.MouseOverDescendant : null; }
		internal virtual XVisual MouseCaptureDescendantOverride() { return Window != null && Window.MouseCaptureDescendant != null && Window.MouseCaptureDescendant.IsDescendantOf(this) ? Window.MouseCaptureDescendant : null; }
		internal virtual XVisual DragOverDescendantOverride() { return Window != null && Window.DragOverDescendant != null && Window.DragOverDescendant.IsDescendantOf(this) ? Window.DragOverDescendant : null; }
		/// <summary>
		/// Requires both that this visual is the window's mouse-over descendant and that the mouse
		/// position lies within its window bounds.
		/// </summary>
		[Browsable(false)]
		public bool IsMouseOver { get { return Window == null ? false : Window.MouseOverDescendant == this && WindowBounds.Contains(Window.MousePosition); } }
		[Browsable(false)]
		public bool IsMouseCaptured { get { return Window == null ? false : Window.MouseCaptureDescendant == this; } }
		public XMouseButtons MouseCaptureButton { get { return MouseCaptureButtonOverride(); } }
		/// <summary>
		/// None unless this visual itself holds the capture; in that case the window's capture
		/// button and capture modifiers are reported.
		/// </summary>
		internal virtual XMouseButtons MouseCaptureButtonOverride() { return !IsMouseCaptured ? XMouseButtons.None : Window.MouseCaptureButton; }
		public KeyModifiers MouseCaptureKeyModifiers { get { return MouseCaptureKeyModifiersOverride(); } }
		internal virtual KeyModifiers MouseCaptureKeyModifiersOverride() { return !IsMouseCaptured ? KeyModifiers.None : Window.MouseCaptureKeyModifiers; }
		[Browsable(false)]
		public bool IsDragOver { get { return Window == null ? false : Window.DragOverDescendant == this; } }
		[Browsable(false)]
		public bool IsDragSource { get { return Window == null ? false : XWindow.DragSourceVisual == this; } }
		/// <summary>
		/// Checks membership in the window's MouseOverList rather than equality with
		/// MouseOverDescendant.
		/// </summary>
		[Browsable(false)]
		public bool ContainsMouse { get { return Window == null ? false : Window.MouseOverList.Contains(this); } }
		/// <summary>
		/// True for the capturing visual itself and for each of its ancestors.
		/// </summary>
		[Browsable(false)]
		public bool ContainsMouseCapture { get { return Window == null ? false : Window.MouseCaptureDescendant == this || this.IsAncestorOf(Window.MouseCaptureDescendant); } }
		/// <summary>
		/// Unlike ContainsMouseCapture, these two are true only for the visual itself, not for its
		/// ancestors.
		/// </summary>
		[Browsable(false)]
		public bool ContainsDragOver { get { return IsDragOver; } }
		[Browsable(false)]
		public bool ContainsDragSource { get { return IsDragSource; } }
		/// <summary>
		/// Walks upward from the descendant and returns the first visual whose parent is this one.
		/// It returns the descendant itself when it is a direct child, and null when it is null or
		/// not below this visual.
		/// </summary>
		private XVisual FirstChildWithDescendant(XVisual descendant) { if (descendant == null) return null; if (descendant.ParentVisual == this) return descendant; foreach (var descendantParent in descendant.Ancestors()) if (descendantParent.ParentVisual == this) return descendantParent; return null; }
		#endregion
		#endregion
	}
}
