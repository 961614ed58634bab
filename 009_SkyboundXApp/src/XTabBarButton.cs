/*
 * Tab button of radio kind that stands for one document tab and can carry a close visual, a child
 * view and a DocTab. While UseDocTabTitle is on, Text follows the title of the current DocTab.
 * UpdateChildViewHidden is the single place that recomputes ChildView.Hidden; it runs on
 * check-state, child-view, visibility-flag and display changes, and restores focus when the child
 * reappears. Closing asks DocTab to confirm unsaved changes, moves the check to a displayed
 * neighbour, removes the child view, and finally closes DocTab without a second prompt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Skybound.Responsive;
using Skybound.Responsive.DocumentModel;
using Skybound.Selective;
using Skybound.Selective.Hierarchy;
using Skybound.XApp.DocumentModel;

namespace Skybound.XApp
{
    public class XTabBarButton : XButton, IDocUITab
    {
        public XTabBarButton()
        {
            Kind = XButtonKind.RadioButton;

            // The current DocTab's title drives Text only while UseDocTabTitle is on; a title
            // option without a value leaves Text unchanged.
            DocTabChannel()
                .Where(tab => UseDocTabTitleChannel())
                .SelectMany(tab => DocSelector.TitleChannel(tab))
                .SubscribeLatest(opt => { if(opt.HasValue) Text = opt.Value; });
        }

        public override bool IsFocusable
        {
            get { return false; }
        }

        protected override void OnMouseDown(XMouseEventArgs e)
        {
            // A left press clicks at once rather than on release, and marks the event handled with
            // PerformClick's result.
            if(e.IsLeftClick())
                e.Handled = PerformClick();

            base.OnMouseDown(e);
        }

        /// <summary>
        /// Gets or sets whether this button has a close button.
        /// </summary>
        public bool HasCloseButton
        {
            // The close visual's existence is the only state behind this flag.
            get { return _CloseButton != null; }
            set
            {
                if(HasCloseButton != value)
                {
                    // The setter runs only when the value actually flips, so only one of the two
                    // blocks below does any work on a given call.
                    if(_CloseButton != null)
                    {
                        _CloseButton.MouseClick -= CloseButton_MouseClick;

                        Visuals.Remove(_CloseButton);
                        _CloseButton = null;
                    }

                    if(value)
                    {
                        _CloseButton = new XTabBarCloseButton();
                        _CloseButton.MouseClick += CloseButton_MouseClick;

                        Visuals.Add(_CloseButton);
                    }

                    // Adding or removing the close visual alters the button's layout, so position
                    // is invalidated as well as repainting.
                    InvalidatePosition();
                    RequestRepaint();

                    OnHasCloseButtonChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler HasCloseButtonChanged;

        protected virtual void OnHasCloseButtonChanged(EventArgs e)
        {
            var handler = HasCloseButtonChanged;
            if(handler != null) handler(this, e);
        }

        public XTabBarCloseButton CloseButton { get { return _CloseButton; } }
        private XTabBarCloseButton _CloseButton;

        private void CloseButton_MouseClick(object sender, XMouseEventArgs e)
        {
            // Only a left click closes; the returned task is not awaited.
            if(e.IsLeftClick())
                Close();
        }

        public XTabBarCloseButtonIcon CloseButtonIcon
        {
            get { return GetProperty(CloseButtonIconProperty, XTabBarCloseButtonIcon.X); }
            // Repaints only when SetProperty reports a change; the default icon is X.
            set { if(SetProperty(CloseButtonIconProperty, value, XTabBarCloseButtonIcon.X)) RequestRepaint(); }
        }
        private static readonly object CloseButtonIconProperty = new object();

        public XLeftRightAlignment CloseButtonAlignment
        {
            get { return GetProperty(CloseButtonAlignmentProperty, XLeftRightAlignment.Right); }
            set
            {
                if(SetProperty(CloseButtonAlignmentProperty, value, XLeftRightAlignment.Right))
                {
                    RequestRepaint();

                    OnCloseButtonAlignmentChanged(EventArgs.Empty);
                }
            }
        }
        private static readonly object CloseButtonAlignmentProperty = new object();

        /// <summary>
        /// Handlers are stored in the shared Events list, keyed by the static object below.
        /// </summary>
        public event EventHandler CloseButtonAlignmentChanged
        {
            add { Events.AddHandler(CloseButtonAlignmentChangedEvent, value); }
            remove { Events.RemoveHandler(CloseButtonAlignmentChangedEvent, value); }
        }
        private static readonly object CloseButtonAlignmentChangedEvent = new object();

        protected virtual void OnCloseButtonAlignmentChanged(EventArgs e)
        {
            var handler = Events[CloseButtonAlignmentChangedEvent] as EventHandler;
            if(handler != null) handler(this, e);
        }

        #region Command: TabClose
        /// <summary>
        /// Command entry point; simply forwards to Close.
        /// </summary>
        [Command]
        public Task<bool> CloseTab()
        {
            return Close();
        }

        public bool CanCloseTab()
        {
            return CanClose();
        }

        public override bool CanClose()
        {
            // Requires both a tab bar parent and a close button, so a tab without a close button
            // cannot be closed this way.
            return (ParentView is XTabBar) && HasCloseButton;
        }

        protected override void CloseOverride(bool noAnimation)
        {
            // select a new visible checked button
            var tabBar = ParentView as XTabBar;
            if(tabBar != null && IsChecked)
            {
                var index = tabBar.Buttons.IndexOf(this);
                if(index != -1)
                {
                    // E.g. buttons [A, B, C, D] with checked C at index 2: candidates are D, then
                    // B, then A, and the first displayed one is clicked; if none is displayed,
                    // nothing becomes checked.
                    var newChecked = tabBar.Buttons.Skip(index + 1).Concat(tabBar.Buttons.Take(index).Reverse()).FirstOrDefault(btn => btn.DisplayedOnTabBar);
                    if(newChecked != null)
                        newChecked.PerformClick();
                }
            }

            // if a child view is assigned, logically close it
            if(ChildView != null && ChildView.ParentView != null)
            {
                // The child is asked to repaint while still parented, then removed from its
                // parent's Subviews.
                ChildView.RequestRepaint();
                ChildView.ParentView.Subviews.Remove(ChildView);
            }
        }
        #endregion

        public bool IsHighlighted
        {
            get { return GetFlag(IsHighlightedFlag); }
            // Repaints only when the value flips.
            set { if(GetFlag(IsHighlightedFlag) != value) { SetFlag(IsHighlightedFlag, value); RequestRepaint(); } }
        }
        private static readonly Flag IsHighlightedFlag = Flag.Create(typeof(XTabBarButton));

        public XView ChildView
        {
            get { return _ChildView; }
            set
            {
                // Moves the FocusLeave hook from the old child to the new one, then recomputes the
                // new child's hidden state.
                if(_ChildView != value)
                {
                    if(_ChildView != null)
                        _ChildView.FocusLeave -= ChildView_FocusLeave;

                    _ChildView = value;

                    if(_ChildView != null)
                        _ChildView.FocusLeave += ChildView_FocusLeave;

                    UpdateChildViewHidden();
                    OnChildViewChanged(EventArgs.Empty);
                }
            }
        }
        private XView _ChildView;

        public event EventHandler ChildViewChanged
        {
            add { Events.AddHandler(ChildViewChangedEvent, value); }
            remove { Events.RemoveHandler(ChildViewChangedEvent, value); }
        }
        private static readonly object ChildViewChangedEvent = new object();

        protected virtual void OnChildViewChanged(EventArgs e)
        {
            if(Events[ChildViewChangedEvent] != null)
                (Events[ChildViewChangedEvent] as EventHandler)(this, e);
        }

        public IChannel<XView> ChildViewChannel()
        {
            // Reads ChildView and re-reads it on ChildViewChanged; unlike DocTabChannel, a new
            // channel is built on each call.
            return Channel.Create<XView>(() => ChildView, e => ChildViewChanged += e, e => ChildViewChanged -= e);
        }

        private void ChildView_FocusLeave(object sender, EventArgs e)
        {
            // Remembers where focus was when it left the child so it can be restored when the
            // child is shown again; null if the button has no window.
            ChildViewFocusedDescendant = Window.IfNotNull(window => window.FocusedDescendant);
        }

        private XView ChildViewFocusedDescendant;

        /// <summary>
        /// Off by default, which hides the child whenever the button is unchecked.
        /// </summary>
        public bool ChildViewVisibleWhenUnchecked
        {
            get { return GetFlag(ChildViewVisibleWhenUncheckedFlag); }
            set
            {
                if(GetFlag(ChildViewVisibleWhenUncheckedFlag) != value)
                {
                    SetFlag(ChildViewVisibleWhenUncheckedFlag, value);
                    UpdateChildViewHidden();
                }
            }
        }
        private static readonly Flag ChildViewVisibleWhenUncheckedFlag = Flag.Create(typeof(XTabBarButton));

        protected override void OnCheckStateChanged(EventArgs e)
        {
            // The child's visibility is updated before the base raises its event; a newly checked
            // button is also scrolled into view once layout completes.
            UpdateChildViewHidden();

            if(IsChecked)
                ScrollIntoViewAfterLayout();

            base.OnCheckStateChanged(e);
        }

        private void UpdateChildViewHidden()
        {
            if(ChildView != null)
            {
                var oldVisible = ChildView.IsVisible;
                // E.g. the button is not Hidden, the flag is off and the button is unchecked, so
                // the child is hidden; checking the button shows it; a Hidden button always hides
                // its child.
                var newHidden = Hidden || (!ChildViewVisibleWhenUnchecked && !IsChecked);
                
                // Applies only when the child is about to appear inside a visible parent while the
                // left button is held down.
                if(!oldVisible && !newHidden && ParentView.IfNotNull(parent => parent.IsVisible) && (XWindow.PressedMouseButtons == XMouseButtons.Left))
                {
                    // repaint this now; otherwise, the click focus animation may already be finished before ChildView becomes visible
                    this.ParentView.RepaintNow();
                }

                ChildView.Hidden = newHidden;

                // Runs only on the invisible-to-visible transition: focus returns to the
                // remembered descendant if it is still inside ChildView, otherwise to the child's
                // first focusable view, and the memory is cleared either way.
                if(!oldVisible && ChildView.IsVisible)
                {
                    if(ChildViewFocusedDescendant == null || !ChildViewFocusedDescendant.IsDescendantOf(ChildView))
                    {
                        ChildView.FocusFirst();
                        ChildViewFocusedDescendant = null;
                    }
                    else
                    {
                        ChildViewFocusedDescendant.FocusFirst();
                        ChildViewFocusedDescendant = null;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets whether this button is ghosted. 
        /// </summary>
        public bool IsGhosted
        {
            get { return GetFlag(IsGhostedFlag); }
            set
            {
                if(GetFlag(IsGhostedFlag) != value)
                {
                    SetFlag(IsGhostedFlag, value);
                    RequestRepaint();
                }
            }
        }

        private static readonly Flag IsGhostedFlag = Flag.Create(typeof(XTabBarButton));

        /// <summary>
        /// Only size changes trigger a repaint; pure moves do not.
        /// </summary>
        protected override void OnOffsetBoundsChanged(XBoundsChangedEventArgs e)
        {
            base.OnOffsetBoundsChanged(e);

            // repaint when the rendered size is changed
            if(e.OldBounds.Size != Size)
                RequestRepaint();
        }

        /// <summary>
        /// The same list backs the mutable public list and the read-only IDocUITab view.
        /// </summary>
        public IList<DocFileType> FileTypes
        {
            get { return _FileTypes; }
        }
        private List<DocFileType> _FileTypes = new List<DocFileType>();

        IReadOnlyList<DocFileType> IDocUITab.FileTypes { get { return _FileTypes; } }

        /// <summary>
        /// Displays the button first, then clicks it to check it.
        /// </summary>
        void IDocUIObject.Show()
        {
            DisplayedOnTabBar = true;
            PerformClick();
        }

        public DocTab DocTab
        {
            get { return _DocTab; }
        }
        private DocTab _DocTab;

        /// <summary>
        /// Only the interface can assign DocTab; DocTabChanged fires only on a real change.
        /// </summary>
        DocTab IDocUITab.DocTab
        {
            get { return DocTab; }
            set
            {
                if(DocTab != value)
                {
                    _DocTab = value;
                    OnDocTabChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Hiding the button also unchecks it; showing it again does not re-check it.
        /// </summary>
        public bool DisplayedOnTabBar
        {
            get { return _DisplayedOnTabBar; }
            set
            {
                if(_DisplayedOnTabBar != value)
                {
                    _DisplayedOnTabBar = value;

                    Hidden = !value;

                    if(!value)
                        CheckState = CheckState.Unchecked;

                    UpdateChildViewHidden();
                }
            }
        }
        private bool _DisplayedOnTabBar = true;

        protected override async Task OnViewClosing(CancelEventArgs e)
        {
            // OR-ing keeps an earlier cancel; DocTab's alert result of false cancels the close.
            if(DocTab != null)
                e.Cancel = e.Cancel | !await DocTab.SaveChangesAlertBeforeClose();
            await base.OnViewClosing(e);
        }

        protected override void OnViewClosed(EventArgs e)
        {
            base.OnViewClosed(e);

            // Closes DocTab without prompting, since the prompt already ran in OnViewClosing.
            if(DocTab != null)
                DocTab.CloseWithoutSaveChangesAlert();
        }

        public event EventHandler DocTabChanged
        {
            add { Events.AddHandler(DocTabChangedEvent, value); }
            remove { Events.RemoveHandler(DocTabChangedEvent, value); }
        }
        private static readonly object DocTabChangedEvent = new object();

        protected virtual void OnDocTabChanged(EventArgs e)
        {
            var handler = Events[DocTabChangedEvent] as EventHandler;
            if(handler != null) handler(this, e);
        }

        public IChannel<DocTab> DocTabChannel()
        {
            // Built on the first call and cached in the field below.
            return _DocTabChannel ?? (_DocTabChannel = Channel.Create<DocTab>(() => DocTab, e => DocTabChanged += e, e => DocTabChanged -= e));
        }

        private IChannel<DocTab> _DocTabChannel;

        public Skybound.Responsive.IResponder DocTabResponder
        {
            get
            {
                return Responder.Create(
                    signature => Enumerable.Empty<Delegate>(),
                    () => DocTab
                    );
            }
        }

        /// <summary>
        /// Gets or sets whether to automatically set <see cref="Text"/> to the document tab title.
        /// </summary>
        public bool UseDocTabTitle
        {
            // Stored inverted as IgnoreDocTabTitleFlag, so an unset flag means the title is used.
            get { return !GetFlag(IgnoreDocTabTitleFlag); }
            set { if(!GetFlag(IgnoreDocTabTitleFlag) != value) { SetFlag(IgnoreDocTabTitleFlag, !value); OnUseDocTabTitleChanged(EventArgs.Empty); } }
        }
        private static readonly Flag IgnoreDocTabTitleFlag = Flag.Create(typeof(XTabBarButton));

        public event EventHandler UseDocTabTitleChanged;

        protected virtual void OnUseDocTabTitleChanged(EventArgs e)
        {
            var handler = UseDocTabTitleChanged;
            if(handler != null) handler(this, e);
        }

        public IChannel<bool> UseDocTabTitleChannel()
        {
            // A new channel on each call, re-read on UseDocTabTitleChanged.
            return Selective.Channel.Create<bool>(() => UseDocTabTitle, e => UseDocTabTitleChanged += e, e => UseDocTabTitleChanged -= e);
        }

        /// <summary>
        /// Copies the load URL of the document represented by this button.
        /// </summary>
        [Command]
        public bool CopyDocumentUrl()
        {
            // Null when there is no DocTab, no Document or no LoadUri; the fragment is stripped
            // before copying, and the method returns true only when something was copied.
            var url = DocTab.IfNotNull(tab => tab.Document.IfNotNull(doc => doc.LoadUri));
            if(url != null)
            {
                XPlatform.Current.ClipboardText = url.RemoveFragment().ToStringOrLocalPath();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Determines whether <see cref="CopyDocumentUrl"/> can be executed.
        /// </summary>
        public bool CanCopyDocumentUrl()
        {
            // Uses the same null chain as CopyDocumentUrl, so the command is enabled exactly when
            // a copy would happen.
            return DocTab.IfNotNull(tab => tab.Document.IfNotNull(doc => doc.LoadUri)) != null;
        }
    }
}
