/*
 * Exposes a font face's attributes and metrics.
 */
namespace Skybound.TextRendering {
	public interface IFontFace {
		FontAttributes Attributes { get; }
		FontMetrics Metrics { get; }
	}
}
