/*
 * Holds the settable margin, padding, size and bounds limits, alignment and layout options a
 * layout cell reads, with Default as a shared instance built by the parameterless constructor.
 */
namespace Skybound.Responsive.Layout {
    public class LayoutParameters : ILayoutParameters {
        public LayoutParameters() {
            // Maximums start at Size32.MaxValue so they limit nothing until set; the other
            // properties keep their type defaults.
            this.SizeRequestMaximum = Size32.MaxValue;
            this.BoundsRequestMaximum = Size32.MaxValue;
        }

        public Padding32 LayoutMargin { get; set; }

        public Padding32 LayoutPadding { get; set; }

        public Size32 SizeRequestMaximum { get; set; }

        public Size32 SizeRequestMinimum { get; set; }

        public Size32 BoundsRequestMinimum { get; set; }

        public Size32 BoundsRequestMaximum { get; set; }

        public bool BoundsRequestNoResize { get; set; }

        public RectAlignment BoundsRequestAlignment { get; set; }

        public bool UseTwoPassLayout { get; set; }

        public static readonly ILayoutParameters Default = new LayoutParameters();
    }
}
