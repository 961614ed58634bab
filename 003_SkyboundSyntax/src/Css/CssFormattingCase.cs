/*
 * Two case options, with Lower as zero, so a default value selects it.
 */
namespace Skybound.Syntax.Css {
	/// <exclude />
	public enum CssFormattingCase {
		Lower = 0,
		Upper = 1
	}
}
