/*
 * Classifies a CssSizeDirection by equality checks against named members, not bit masks. The Is
 * methods accept only a pure side, while each Has method also accepts the two diagonals containing
 * that side. HasHorizontal and HasVertical combine them.
 */
using Skybound.Syntax.Css;

namespace Skybound.Syntax.Css {
    public static class CssSizeDirectionExtensions {
        /// <summary>
        /// Diagonals such as UpLeft give false here, and HasHorizontal is needed to include them.
        /// </summary>
        public static bool IsHorizontal(this CssSizeDirection flags) {
            return flags == CssSizeDirection.Left || flags == CssSizeDirection.Right;
        }

        public static bool IsVertical(this CssSizeDirection flags) {
            return flags == CssSizeDirection.Up || flags == CssSizeDirection.Down;
        }

        public static bool HasHorizontal(this CssSizeDirection flags) {
            return flags.HasLeft() || flags.HasRight();
        }

        public static bool HasVertical(this CssSizeDirection flags) {
            return flags.HasUp() || flags.HasDown();
        }

        /// <summary>
        /// Example: UpLeft is true here and in HasUp, so both HasHorizontal and HasVertical return
        /// true for it.
        /// </summary>
        public static bool HasLeft(this CssSizeDirection flags) {
            return flags == CssSizeDirection.Left || flags == CssSizeDirection.DownLeft || flags == CssSizeDirection.UpLeft;
        }

        public static bool HasRight(this CssSizeDirection flags) {
            return flags == CssSizeDirection.Right || flags == CssSizeDirection.DownRight || flags == CssSizeDirection.UpRight;
        }

        public static bool HasUp(this CssSizeDirection flags) {
            return flags == CssSizeDirection.Up || flags == CssSizeDirection.UpLeft || flags == CssSizeDirection.UpRight;
        }

        public static bool HasDown(this CssSizeDirection flags) {
            return flags == CssSizeDirection.Down || flags == CssSizeDirection.DownLeft || flags == CssSizeDirection.DownRight;
        }
    }
}
