/*
 * Lays out tab buttons held as protected subviews, along an orientation that is either set
 * explicitly or derived from the bar's own position (Left or Right means vertical, anything else
 * horizontal). Inserted subviews are positioned when they arrive, and every protected subview is
 * repositioned when the effective orientation changes. The checked button is tracked through a
 * lazily created channel fed by button clicks. The window-title channel and the doc-tab responder
 * are both derived from the checked button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Skybound.Responsive;
using Skybound.Responsive.DocumentModel;
using Skybound.Responsive.Layout;
using Skybound.Selective;

namespace Skybound.XApp
{
    public class XTabBar : XView
    {
        public XTabBar()
        {
            // Each notification carries an enumerator of revisions, and only Insert revisions get
            // a position; a repaint is requested once per notification even when nothing was
            // inserted.
            ProtectedViews.GetSelector().Subscribe(subviewEnumerator =>
            {
                while(subviewEnumerator.MoveNext())
                {
                    Revision<XView> subviewRevision = Revision.GetRevision<XView>(subviewEnumerator);
                    if(subviewRevision.Operation == RevisionOperation.Insert)
                    {
                        // position an added subview according to the current orientation
                        XView subview = subviewRevision.Item;
                        // Vertical bars stack buttons from the top and horizontal bars flow them
                        // left to right; this must match the expression in OnOrientationChanged.
                        subview.Position = (Orientation == XOrientation.Vertical) ? (ILayoutPosition)StackPosition.Top : FlowPosition.TopLeftToRight;
                    }
                }

                RequestRepaint();
            });
        }

        protected override bool UseProtectedViews
        {
            get { return true; }
        }

        public XOrientation Orientation
        {
            // The explicit value wins; otherwise, e.g., Position == StackPosition.Right gives
            // Vertical and StackPosition.Top gives Horizontal.
            get { return _Orientation ?? (((Position == StackPosition.Left) || (Position == StackPosition.Right)) ? XOrientation.Vertical : XOrientation.Horizontal); }
            set { SetOrientation(value); }
        }
        /// <summary>
        /// Null means the orientation follows Position.
        /// </summary>
        private XOrientation? _Orientation;

        public event EventHandler OrientationChanged;

        /// <summary>
        /// Handlers run first, then every protected subview is repositioned between SuspendLayout
        /// and its resume callback so the changes are laid out together.
        /// </summary>
        protected virtual void OnOrientationChanged(EventArgs e)
        {
            var handler = OrientationChanged;
            if(handler != null) handler(this, e);

            var resumeLayout = SuspendLayout();
            foreach(var subview in ProtectedViews)
                subview.Position = (Orientation == XOrientation.Vertical) ? (ILayoutPosition)StackPosition.Top : FlowPosition.TopLeftToRight;
            resumeLayout();
        }

        /// <summary>
        /// Follows the ShouldSerialize/Reset naming convention: only an explicitly set orientation
        /// is reported as worth persisting.
        /// </summary>
        public bool ShouldSerializeOrientation()
        {
            return _Orientation.HasValue;
        }

        public void ResetOrientation()
        {
            SetOrientation(null);
        }

        /// <summary>
        /// Compares effective orientations, so explicitly setting Vertical while docked Left
        /// changes the field but raises no event.
        /// </summary>
        private void SetOrientation(XOrientation? value)
        {
            var oldOrientation = Orientation;
            _Orientation = value;
            if(Orientation != oldOrientation)
                OnOrientationChanged(EventArgs.Empty);
        }

        protected override void OnPositionUpdated(EventArgs e)
        {
            base.OnPositionUpdated(e);

            // Matters only when no explicit orientation is set; e.g. Top to Left flips
            // orientation, but Left to Right does not. PreviousPosition starts null, so a first
            // update to Left counts as a change.
            var orientationChanged = !_Orientation.HasValue && ((PreviousPosition == StackPosition.Left || PreviousPosition == StackPosition.Right) != (Position == StackPosition.Left || Position == StackPosition.Right));

            // Updated on every call so the next comparison uses the latest position.
            PreviousPosition = Position;

            if(orientationChanged)
                OnOrientationChanged(EventArgs.Empty);
        }

        private ILayoutPosition PreviousPosition;

        public IList<XTabBarButton> Buttons
        {
            get { return ProtectedViews.AsList<XView, XTabBarButton>(); }
        }

        public ISelector<XTabBarButton> GetButtonsSelector()
        {
            // Subviews that are not XTabBarButton map to null.
            return ProtectedViews.GetSelector().Select(v => v as XTabBarButton);
        }

        public IList<IDocUITab> UITabs
        {
            get { return Buttons.AsList(btn => (IDocUITab)btn, tab => (XTabBarButton)tab); }
        }

        public XTabBarButton CheckedButton
        {
            // Null when no button is checked.
            get { return Buttons.FirstOrDefault(btn => btn.IsChecked); }
        }

        public IChannel<XTabBarButton> CheckedButtonChannel()
        {
            // The channel and its click wiring are built on the first call only; later calls
            // return the same instance.
            if(_CheckedButtonChannel == null)
            {
                _CheckedButtonChannel = new ValueChannel<XTabBarButton>();

                EventHandler onClick =
                    ((sender, e) =>
                    {
                        var resumeLayout = SuspendLayout();
                        _CheckedButtonChannel.Value = sender as XTabBarButton;
                        resumeLayout();
                    });

                // The first delegate hooks Click on an arriving button and seeds the channel if
                // that button is already checked; the second unhooks it and clears the channel if
                // the departing button was its value.
                ProtectedViews.GetSelector().ApplyPatch(
                    button =>
                    {
                        (button as XTabBarButton).Click += onClick;

                        if(button == CheckedButton)
                            _CheckedButtonChannel.SetValue(button as XTabBarButton, true);
                    },
                    button =>
                    {
                        (button as XTabBarButton).Click -= onClick;

                        if(_CheckedButtonChannel.Value == button)
                            _CheckedButtonChannel.ClearValue();
                    });
            }

            return _CheckedButtonChannel;
        }

        private ValueChannel<XTabBarButton> _CheckedButtonChannel;

        /// <summary>
        /// Linux titles use a hyphen separator, other platforms an em dash.
        /// </summary>
        private static readonly string TitleDocumentSeparatorString = Platform.OS == PlatformOS.Linux ? " - " : " — ";

        /// <summary>
        /// Convenience method for getting a channel that evaluates to a window title based on the <see cref="CheckedButton"/>.
        /// </summary>
        /// <param name="includeProductName">If <c>true</c>, <see cref="Skybound.ApplicationServices.AppInfo.ProductNameAndMajorVersion"/> will be included in the window title.</param>
        public IChannel<string> WindowTitleChannel(bool includeProductName)
        {
            // E.g. checked text "Report" with includeProductName true gives "Report — " plus the
            // product name and major version (" - " on Linux); null or empty text, as when nothing
            // is checked, gives the product name alone.
            return CheckedButtonChannel()
                .SelectMany(btn => btn.TextChannel())
                .DefaultIfEmpty()
                .Select(
                    title => !string.IsNullOrEmpty(title) ?
                        title + (includeProductName ? TitleDocumentSeparatorString + Skybound.ApplicationServices.AppInfo.ProductNameAndMajorVersion : "") :
                        Skybound.ApplicationServices.AppInfo.ProductNameAndMajorVersion
                    );
        }

        /// <summary>
        /// Gets a responder that corresponds to <see cref="CheckedButton"/>'s <see cref="XTabBarButton.DocTab"/>.
        /// </summary>
        public Skybound.Responsive.IResponder CheckedButtonDocTabResponder
        {
            get
            {
                // The responder adds no handlers of its own; its target is resolved on each
                // evaluation to the currently checked button's DocTab, or null when none is
                // checked.
                return Responder.Create(
                    signature => Enumerable.Empty<Delegate>(),
                    () => Responder.Reflect(CheckedButton.IfNotNull(btn => btn.DocTab))
                    );
            }
        }
    }
}
