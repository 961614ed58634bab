/*
 * Caret moves, six backward targets declared before six matching forward ones.
 */
namespace Skybound.TextRendering {
	public enum TextCaretMovement {
		Left, StartOfCurrentWord, EndOfPreviousWord, StartOfLine, StartOfParagraph, StartOfLayout, Right, EndOfCurrentWord, StartOfNextWord, EndOfLine, EndOfParagraph, EndOfLayout
	}
}
