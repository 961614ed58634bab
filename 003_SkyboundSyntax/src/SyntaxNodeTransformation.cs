using System;
using System.Collections.Generic;
using System.Linq;
using Skybound.Syntax.Css;

namespace Skybound.Syntax {
	/// <summary>
	/// Provides transformation operations on a syntax node tree.
	/// </summary>
	public class SyntaxNodeTransformation {
		/// <summary>
		/// Obtains a node tree that is ready to be saved, including any
		/// modifications necessary for the underlying language.
		/// </summary>
		public static Skybound.Syntax.Css.ICssSerializerNode PrepareForSave(Skybound.Syntax.Css.ICssSerializerNode node) {
			// Clearfix handling is the only change applied before save; the returned node is what
			// gets serialized, not necessarily the one passed in.
			return Skybound.Syntax.Css.CssClearfixProcessor.ProcessClearfixBeforeSave(node);
		}

		/// <summary>
		/// Performs general transformations to modernize a syntax tree as it is loaded from an existing file.
		/// </summary>
		public static void TransformAfterLoad(SyntaxNode node) {
			// Comments are split out first so the later passes see comment tokens as separate
			// single-token nodes.
			SyntaxNodeTransformation.SplitCommentsAfterLoad(node);
			Skybound.Syntax.Css.CssClearfixProcessor.ProcessClearfixAfterLoad(node);
			Skybound.Syntax.Css.CssStyleDeclarationProcessor.CollapseShortcutPropertiesAfterLoad(node);
			// Falls back to the compressed format when the tree carries no formatting annotation.
			var indent = node.GetAnnotation("CssFormatting") as Skybound.Syntax.Css.CssFormatting? ?? Skybound.Syntax.Css.CssFormatting.Compressed;
			CompressWhiteSpaceAfterLoad(node, indent.Indent.ToSpaceString(), "\n");
			// An empty root gets one blank child so callers always find at least one node.
			if (node.ParentNode == null && node.ChildNodes.Count == 0)
				node.ChildNodes.Add(new SyntaxNode());
		}

		private static void SplitCommentsAfterLoad(SyntaxNode node) {
			// The list is edited in place, so the index is moved by hand past inserted and removed
			// nodes.
			for (int i = 0; i < node.ChildNodes.Count; i++) {
				var childNode = node.ChildNodes[i];
				if (childNode.Tokens.Any(token => token.Class == TokenClass.Comment)) {
					var originalTokens = childNode.Tokens;
					// A node holding just one comment token and no children is already split; skip
					// it.
					if (originalTokens.Count() == 1 && childNode.ChildNodes.Count == 0)
						continue;

					var commentNodes = originalTokens.Where(token => token.Class == TokenClass.Comment)
						.Select(token => new SyntaxNode { Tokens = new[] { token }, Terminator = SyntaxTerminator.None })
						.ToList();

					var newTokens = originalTokens.Where(t => t.Class != TokenClass.Comment).ToList();

					var removed = false;
					// Nothing but whitespace remains once the comments are taken out and the node
					// has no children, so the node is dropped and only the comments stay.
					if (newTokens.All(t => t.Class == TokenClass.WhiteSpace) && childNode.ChildNodes.Count == 0) {
						node.ChildNodes.RemoveAt(i);
						removed = true;
					} else {
						// Walks backwards so removing the second of two adjacent whitespace tokens
						// does not shift the ones still to check.
						for (int j = newTokens.Count - 2; j >= 0; j--) {
							if (newTokens[j].Class == TokenClass.WhiteSpace &&
								newTokens[j + 1].Class == TokenClass.WhiteSpace)
								newTokens.RemoveAt(j + 1);
						}
						childNode.Tokens = newTokens.SkipWhile(t => t.Class == TokenClass.WhiteSpace).ToArray();
					}
					// The comments go in front of the node they came from, keeping them before its
					// remaining code.
					node.ChildNodes.InsertRange(i, commentNodes);
					// Example: two comments inserted at i=3 move the original node to index 5; if
					// it was removed, i steps back to 4, the last comment, and the loop's i++
					// reaches the next sibling.
					i += commentNodes.Count;
					if (removed)
						i--;
				}
				SyntaxNodeTransformation.SplitCommentsAfterLoad(childNode);
			}
		}
		/// <summary>
		/// mergedIndentString grows by one indent per level, so a comment is matched against the
		/// newline plus indent of its own depth.
		/// </summary>
		private static void CompressWhiteSpaceAfterLoad(SyntaxNode node, string indentOne, string mergedIndentString) {
			foreach (var childNode in node.ChildNodes) {
				if (childNode.Tokens.Any(token => token.Class == TokenClass.WhiteSpace)) {
					// Trims outer whitespace and replaces each inner whitespace run with a single
					// space.
					childNode.Tokens = childNode.Tokens.TrimWhiteSpaceTokens()
						.Select(token => token.Class == TokenClass.WhiteSpace
							? new Token(" ", TokenClass.WhiteSpace, null)
							: token)
						.ToArray();
				} else if (childNode.Tokens.Count == 1) {
					var token = childNode.Tokens[0];
					// Length above 1 means at least one indent was appended to the bare newline;
					// at the top level nothing is replaced.
					if (token.Class == TokenClass.Comment && mergedIndentString.Length > 1 && token.Value.IndexOf(mergedIndentString) >= 0) {
						childNode.Tokens = new[] {
							new Token(token.Value.Replace(mergedIndentString, "\n"), TokenClass.Comment, token.ErrorIdentity)
						};
					}
				}
				// Children are handled with one more indent level than this node.
				CompressWhiteSpaceAfterLoad(childNode, indentOne, mergedIndentString + indentOne);
			}
		}
	}
}
