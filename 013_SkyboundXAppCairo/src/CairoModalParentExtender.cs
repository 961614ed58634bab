/*
 * While a view has modal children, CairoModalParentExtender runs a fade animation. After the
 * children are drawn, it paints BackBrush over the view with its alpha scaled by the animation,
 * and while DarkenBackground is true it attaches a CairoShadowExtender to each modal child.
 * CairoNotificationCountImage draws a number in a pill-shaped background. CairoShadowExtender
 * hooks its source's parent DrawContent event to paint a blurred rounded rectangle beneath the
 * source, and reserves extra drawing padding for the blur.
 */
using System;
using System.Linq;
using Skybound.Cairo;
using Skybound.Selective;

namespace Skybound.XApp.Cairo
{
    public class CairoModalParentExtender : Responsive.Extender<XView>
    {
        /// <summary>
        /// Null means no duration was set explicitly. The getter then reports 180, and the attach
        /// logic may choose a longer fade for wait views instead.
        /// </summary>
        private int? _AnimationDuration;

        public int AnimationDuration
        {
            get
            {
                return _AnimationDuration ?? 180;
            }

            set
            {
                _AnimationDuration = value;
                // Animation exists only after the first modal child appears, so a setter call
                // before that just stores the value.
                if (Animation != null)
                {
                    Animation.Duration = value;
                }
            }
        }

        /// <summary>
        /// Animation is created once and reused, and its Value drives the overlay alpha in
        /// DrawChildrenComplete.
        /// </summary>
        private XEventLoopAnimation Animation;

        public bool DarkenBackground
        {
            get
            {
                return _DarkenBackground;
            }

            set
            {
                if (_DarkenBackground != value)
                {
                    _DarkenBackground = value;
                    OnDarkenBackgroundChanged(EventArgs.Empty);
                }
            }
        }

        private bool _DarkenBackground = true;

        public Brush BackBrush
        {
            get
            {
                return _BackBrush;
            }

            set
            {
                if (_BackBrush != value)
                {
                    _BackBrush = value;

                    if (Source != null)
                    {
                        Source.RequestRepaint();
                    }
                }
            }
        }

        private Brush _BackBrush = Brush.MakeGradient(
            Brush.Black.SetAlpha(192.0),
            0.65,
            Brush.Black.SetAlpha(192.0),
            Brush.FromGray(48.0, 192.0)
        );

        public event EventHandler DarkenBackgroundChanged;

        protected virtual void OnDarkenBackgroundChanged(EventArgs e)
        {
            if (DarkenBackgroundChanged != null)
            {
                DarkenBackgroundChanged(this, e);
            }
        }

        protected override Action OnAttachAction()
        {
            // The filtered selector passes Source only while DarkenBackground is true. Each of its
            // modal children then gets a shadow from CreateShadowForView, and the returned action
            // removes those shadows.
            Action applyShadows = XAppSelectiveExtensions.ApplyExtender(
                Selector.SelectMany(
                    Selector.AsSelector(Channel.Where(Channel.Invariant(Source), s => DarkenBackgroundChannel())),
                    s => s.ModalChildren
                ),
                s => CreateShadowForView(s)
            );

            // The patch runs when the first modal child appears, and the action it returns runs
            // when none remain.
            Action animateBackground = Channel.ApplyPatchWhenTrue(
                Selector.Any(Source.ModalChildren),
                () => {
                    // When no duration was set explicitly and any modal child is an
                    // XModalWaitView, the fade-in takes 720. Otherwise it takes AnimationDuration,
                    // which is 180 by default.
                    int duration = _AnimationDuration.HasValue || !Source.ModalChildrenReadOnly().Any(child => child is XModalWaitView) ? AnimationDuration : 720;
                    // The handler repaints the Source captured when the animation is first
                    // created.
                    var source = Source;
                    if (Animation == null)
                    {
                        Animation = new XEventLoopAnimation()
                        {
                            Duration = duration,
                        };

                        // Each animation frame requests a repaint, so DrawChildrenComplete redraws
                        // the overlay with the new Animation.Value.
                        Animation.NextFrame += delegate {
                            source.RequestRepaint();
                        };
                    }
                    else
                    {
                        Animation.Duration = duration;
                        // A reused animation is set to run forward again after an earlier
                        // fade-out. Start is called only if it is not already running.
                        Animation.Reversed = false;
                    }

                    if (!Animation.IsRunning)
                    {
                        Animation.Start();
                    }

                    // The fade-out always uses AnimationDuration, never the 720 used for wait
                    // views, and runs the same animation in reverse.
                    return () => {
                        Animation.Duration = AnimationDuration;
                        Animation.Reversed = true;
                        if (!Animation.IsRunning)
                        {
                            Animation.Start();
                        }
                    };
                }
            );

            // Combines the detach actions for the shadows, the fade and the base extender into
            // one.
            return applyShadows + animateBackground + base.OnAttachAction();
        }

        private IChannel<bool> DarkenBackgroundChannel()
        {
            // Wraps the property and its change event as a channel, so the shadow filter above
            // re-evaluates whenever DarkenBackground changes.
            return Channel.Create<bool>(
                () => DarkenBackground,
                e => DarkenBackgroundChanged += e,
                e => DarkenBackgroundChanged -= e
            );
        }

        public event Responsive.Advice<XView, CairoShadowExtender> CreateShadowForViewAdvice;

        public CairoShadowExtender CreateShadowForView(XView view)
        {
            // Advice subscribers can supply a different shadow. The default is a 12 px blur
            // shifted 6 px down with an 8 px corner radius.
            return Responsive.Advice.Run(CreateShadowForViewAdvice, view, view1 => new CairoShadowExtender()
            {
                Source = view,
                BlurRadius = 12,
                Offset = new Point32(0, 6),
                Brush = Brush.FromGray(0, 192.0),
                Radius = (RectRadiusD)8.0,
            });
        }

        [Responsive.EventHandlerAttribute]
        protected virtual void DrawChildrenComplete(object sender, XDrawEventArgs e)
        {
            // A handled draw event suppresses the overlay.
            if (e.Handled)
            {
                return;
            }

            if (DarkenBackground)
            {
                if (!BackBrush.IsEmpty && Animation != null)
                {
                    // The overlay's alpha is multiplied by Animation.Value, so it fades with the
                    // animation. Nothing is drawn before the first modal child creates the
                    // animation.
                    e.Context().FillRect(BackBrush.AdjustAlpha(a => a * Animation.Value), e.Bounds);
                }
            }
        }
    }

    /// <summary>
    /// The image's Size is measured lazily from the count's text plus Padding, then cached.
    /// Size32.Empty serves as the "not yet measured" marker, so an empty measurement is repeated on
    /// every call.
    /// </summary>
    public class CairoNotificationCountImage : IXImage
    {
        private Size32 _Size;

        public CairoNotificationCountImage(int notificationCount, PaddingD padding, TextRendering.FontAttributes fontAttributes, Brush textBrush, Brush backBrush, Brush shadowBrush)
        {
            _NotificationCount = notificationCount;
            _Padding = padding;
            // The given attributes are combined with the platform dialog font using the |
            // operator.
            _FontAttributes = XPlatform.Current.DialogFont | fontAttributes;
            _TextBrush = textBrush;
            _BackBrush = backBrush;
            _ShadowBrush = shadowBrush;
        }

        private readonly int _NotificationCount;
        public int NotificationCount
        {
            get
            {
                return _NotificationCount;
            }
        }

        private readonly PaddingD _Padding;
        public PaddingD Padding
        {
            get
            {
                return _Padding;
            }
        }

        private readonly TextRendering.FontAttributes _FontAttributes;
        public TextRendering.FontAttributes FontAttributes
        {
            get
            {
                return _FontAttributes;
            }
        }

        private readonly Brush _TextBrush;
        public Brush TextBrush
        {
            get
            {
                return _TextBrush;
            }
        }

        private readonly Brush _BackBrush;
        public Brush BackBrush
        {
            get
            {
                return _BackBrush;
            }
        }

        private readonly Brush _ShadowBrush;
        public Brush ShadowBrush
        {
            get
            {
                return _ShadowBrush;
            }
        }

        public Size32 Size
        {
            get
            {
                if (_Size == Size32.Empty)
                {
                    var metrics = TextRendering.FontFaceExtensions.MeasureText(FontAttributes.GetFontFace(), NotificationCount.ToString(), null);
                    _Size = (metrics.Size + Padding.Size).ToSize32();
                }

                return _Size;
            }
        }

        void IXImage.Draw(object drawingSurface, RectD bounds, double alpha, XThemeFlags flags)
        {
            // The direct cast throws InvalidCastException for any surface that is not a
            // DrawingContext.
            Draw((DrawingContext)drawingSurface, bounds, alpha, flags);
        }

        public void Draw(DrawingContext context, RectD bounds, double alpha = 256.0, XThemeFlags flags = XThemeFlags.None)
        {
            if (!BackBrush.IsEmpty)
            {
                // A corner radius of half the height makes the ends semicircles. For example, a
                // bounds 20 high gets a radius of 10.
                context.AddRoundRect(bounds, (RectRadiusD)(bounds.Height / 2.0));
                // Alpha scales only the background. An alpha of 256 gives a factor of 1, and the
                // text is drawn with TextBrush unchanged.
                context.Fill(BackBrush.AdjustAlpha(a => a * (alpha / 256.0)));
            }

            using (var layout = TextRendering.TextRuntime.Default.CreateTextLayout())
            {
                layout.DefaultFontAttributes = FontAttributes;
                layout.DefaultTextEffects = (TextRendering.TextEffects)TextBrush;
                layout.ReplaceText(0, 0, NotificationCount.ToString());

                // The text is clipped to the integer bounds and starts at the bounds' origin moved
                // by the top-left padding.
                TextRendering.TextRuntime.Default.DrawTextLayout(context, new Region32(bounds.ToRect32()), TextRendering.DrawTextFlags.None, bounds.Location + Padding.TopLeft, layout);
            }
        }
    }

    public class CairoShadowExtender : Responsive.Extender<XVisual>
    {
        private int _BlurRadius;
        private Point32 _Offset;
        private RectRadiusD _Radius;

        public int BlurRadius
        {
            get
            {
                return _BlurRadius;
            }

            set
            {
                // A negative value is stored as 0, which turns the shadow off both in drawing and
                // in padding allocation.
                if (value < 0)
                {
                    value = 0;
                }

                if (_BlurRadius != value)
                {
                    _BlurRadius = value;
                    OnBlurRadiusChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler BlurRadiusChanged;

        protected virtual void OnBlurRadiusChanged(EventArgs e)
        {
            if (BlurRadiusChanged != null)
            {
                BlurRadiusChanged(this, e);
            }
        }

        public Brush Brush
        {
            get
            {
                return _Brush;
            }

            set
            {
                if (_Brush != value)
                {
                    _Brush = value;
                    OnBrushChanged(EventArgs.Empty);
                }
            }
        }

        private Brush _Brush = Brush.Black;

        public event EventHandler BrushChanged;

        protected virtual void OnBrushChanged(EventArgs e)
        {
            if (BrushChanged != null)
            {
                BrushChanged(this, e);
            }
        }

        public Point32 Offset
        {
            get
            {
                return _Offset;
            }

            set
            {
                if (_Offset != value)
                {
                    _Offset = value;
                    OnOffsetChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler OffsetChanged;

        protected virtual void OnOffsetChanged(EventArgs e)
        {
            if (OffsetChanged != null)
            {
                OffsetChanged(this, e);
            }
        }

        public RectRadiusD Radius
        {
            get
            {
                return _Radius;
            }

            set
            {
                if (_Radius != value)
                {
                    _Radius = value;
                    // Unlike the other setters, changing Radius requests a repaint directly as
                    // well as raising its event.
                    if (Source != null)
                    {
                        Source.RequestRepaint();
                    }
                    OnRadiusChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler RadiusChanged;

        protected virtual void OnRadiusChanged(EventArgs e)
        {
            if (RadiusChanged != null)
            {
                RadiusChanged(this, e);
            }
        }

        protected override System.Action OnAttachAction()
        {
            // The first patch moves the DrawContent handler whenever the source's parent visual
            // changes. The second allocates drawing padding while BlurRadius is greater than 0 and
            // Brush is not empty. For example, a blur of 12 and an offset of (0, 6) reserve a left
            // of 12, top of 6, right of 12 and bottom of 18.
            return Channel.ApplyPatch(
                    Source.ParentVisualChannel(),
                    v => v.DrawContent += ParentVisual_DrawContent,
                    v => v.DrawContent -= ParentVisual_DrawContent
                )
                + Channel.ApplyPatch(
                    Channel.Where(
                        Channel.Zip(
                            Channel.Zip(Channel.Create(
                                () => BlurRadius,
                                e => BlurRadiusChanged += e,
                                e => BlurRadiusChanged -= e
                            ), Channel.Create(
                                () => Brush,
                                e => BrushChanged += e,
                                e => BrushChanged -= e
                            ), (blurRadius, brush) => new
                            {
                                blurRadius,
                                brush
                            }), Channel.Create(
                                () => Offset,
                                e => OffsetChanged += e,
                                e => OffsetChanged -= e
                            ), (a, offset) => new
                            {
                                a.blurRadius,
                                a.brush,
                                offset
                            }
                        ), s => s != null && s.blurRadius > 0 && !s.brush.IsEmpty),
                        settings => Source.AllocateDrawingPadding(new Padding32(
                            settings.blurRadius - settings.offset.X,
                            settings.blurRadius - settings.offset.Y,
                            settings.blurRadius + settings.offset.X,
                            settings.blurRadius + settings.offset.Y
                        ))
                    );
        }

        /// <summary>
        /// Drawing during the parent's content pass places the shadow beneath the source view.
        /// </summary>
        private void ParentVisual_DrawContent(object sender, XDrawEventArgs e)
        {
            if (BlurRadius > 0 && !Brush.IsEmpty)
            {
                // Gets the source's bounds in the coordinate space of the parent being drawn.
                var bounds = e.GetBounds(Source);
                // The brush is mapped to the unshifted bounds before the shifted shape is added.
                e.Context().SetSource(Brush, bounds);
                e.Context().AddRoundRect(bounds.OffsetCopy(Offset), Radius);
                // The same blur radius is used horizontally and vertically.
                e.Context().FillBlur(BlurRadius, BlurRadius);
            }
        }
    }
}
