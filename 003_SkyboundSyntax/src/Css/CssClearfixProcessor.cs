using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Skybound.Syntax.Css {
	public static class CssClearfixProcessor {

		/// <summary>
		/// The text of these headers must match exactly between save and load, because loading
		/// deletes everything from the open header to the close header.
		/// </summary>
		private const string ClearfixHeaderOpen = "/*+clearfix {*/";
		private const string ClearfixHeaderClose = "/*+}*/";

		public static void ProcessClearfixAfterLoad(SyntaxNode node) {
			ProcessClearfixAfterLoad(node, true);
		}
		/// <summary>
		/// Walks the tree depth first. headerStartIndex is -1 while looking for the open header,
		/// the header's index once it is found, and -2 when header removal is off or already done,
		/// so at most one block is removed from each child list.
		/// </summary>
		private static void ProcessClearfixAfterLoad(SyntaxNode node, bool stripHeader) {

			int headerStartIndex = stripHeader ? -1 : -2;
			for (int i = 0; i < node.ChildNodes.Count; i++) {
				var child = node.ChildNodes[i];

				string comment = (child.Tokens.Count == 1 && child.Tokens[0].Class == TokenClass.Comment) ?
					child.ToString() :
					null;

				if (comment != null) {
					if (headerStartIndex == -1 && comment == ClearfixHeaderOpen) {
						headerStartIndex = i;
					} else if (headerStartIndex >= 0 && comment == ClearfixHeaderClose) {
						// Removes both headers and everything between them. Example: open at 2 and
						// close at 5 give advance 4, so children 2 to 5 are removed and i becomes
						// 1. The loop's increment then resumes at index 2, which is the first node
						// after the block.
						int advance = i - headerStartIndex + 1;
						node.ChildNodes.RemoveRange(headerStartIndex, advance);
						headerStartIndex = -2;
						i -= advance;
						continue;
					}

					// A marker flags the following sibling as a clearfix rule and is then removed.
					// A marker that is the last child is left in place.
					if (comment == "/*[clearfix]*/" && i < node.ChildNodes.Count - 1) {
						var next = node.ChildNodes[i + 1];
						next.SetAnnotation(typeof(CssStyleRuleFlags), CssStyleRuleFlags.Clearfix);
						node.ChildNodes.RemoveAt(i);
					}
				}

				if (child.ChildNodes.Count > 0) ProcessClearfixAfterLoad(child, true);
			}
		}

		/// <summary>
		/// Returns root unchanged when no flagged rule has a usable selector. The SortedDictionary
		/// orders the groups by their ancestor chain, so the output order does not follow document
		/// order.
		/// </summary>
		public static ICssSerializerNode ProcessClearfixBeforeSave(ICssSerializerNode root) {

			SortedDictionary<CssNodeAnnotation[], List<CssSelector>> clearfixRules = null;
			foreach (var n in EnumerateSelfAndDescendants(root, EmptyArray<CssNodeAnnotation>.Instance)) {
				var style = n.Node as CssStyleRule;
				if (style != null && (style.Flags & CssStyleRuleFlags.Clearfix) == CssStyleRuleFlags.Clearfix && style.IsSelectorListValid()) {
					// Only selectors that can take an :after pseudo-element are kept, and a rule
					// that is left with none adds nothing.
					var selectors = style.SelectorList.Selectors
						.Where(CanBeClearfixed)
						.ToArray();

					if (selectors.Length == 0) continue;

					if (clearfixRules == null) {
						clearfixRules = new SortedDictionary<CssNodeAnnotation[], List<CssSelector>>(CssNodeAnnotationArrayComparer.Instance);
					}

					List<CssSelector> list;
					if (!clearfixRules.TryGetValue(n.Ancestors, out list)) {
						list = new List<CssSelector>();
						clearfixRules.Add(n.Ancestors, list);
					}

					foreach (var selector in selectors) {
						// Duplicates are detected by selector text, so a selector flagged in two
						// rules under the same ancestors is emitted once.
						if (!list.Any(s => s.ToString() == selector.ToString()))
							list.Add(selector);
					}
				}
			}

			if (clearfixRules != null && clearfixRules.Count > 0) {
				var multiNode = new SyntaxNode();
				multiNode.ChildNodes.Add(new SyntaxNode(
					tokens: SyntaxLexer.Enumerate(ClearfixHeaderOpen).ToArray()
				));

				foreach (var pair in clearfixRules) {
					var parentNode = multiNode;
					// Rebuilds the ancestor chain as nested nodes whose tokens are each ancestor
					// annotation's text, so rules found inside a wrapping rule are emitted inside
					// a copy of it.
					foreach (var a in pair.Key) {
						var newParent = new SyntaxNode();
						newParent.Tokens = SyntaxLexer.Enumerate(a.ToString()).ToArray();
						parentNode.ChildNodes.Add(newParent);
						parentNode = newParent;
					}

					parentNode.ChildNodes.AddRange(CreateClearfixNodes(pair.Value));
				}

				multiNode.ChildNodes.Add(new SyntaxNode(
					tokens: SyntaxLexer.Enumerate(ClearfixHeaderClose).ToArray()
				));


				Dictionary<SyntaxNode, CssNodeAnnotation> annotations;
				using (var snapshot = new SyntaxSnapshot(multiNode))
					annotations = CssAnnotator.Annotate(snapshot, multiNode.ChildNodes.ToArray());

				int insertIndex = FindClearfixRulesInsertIndex(root.ChildNodes);

				return CssSerializerNode.Create(root.NodeAnnotation, 
					root.ChildNodes.Take(insertIndex).Concat(
					multiNode.ChildNodes.Select(rootChild => 
						CssSerializerNode.ToSerializerNode(rootChild, na => annotations[na], CssSerializerMode.Document)
					)).Concat(
					root.ChildNodes.Skip(insertIndex))
				.ToArray());
			}
			return root;
		}

		/// <summary>
		/// Yields each annotated node together with the annotations of its annotated ancestors,
		/// outermost first. A node without an annotation is not yielded, and its children inherit
		/// its ancestor array unchanged. Each node builds its child array once, and all of its
		/// children share it.
		/// </summary>
		private static IEnumerable<NodeAncestry> EnumerateSelfAndDescendants(ICssSerializerNode node, CssNodeAnnotation[] ancestors) {
			if (node.NodeAnnotation != null) yield return new NodeAncestry(ancestors, node.NodeAnnotation);

			CssNodeAnnotation[] childAncestors = null;
			foreach (var n in node.ChildNodes) {
				if (childAncestors == null) {
					if (node.NodeAnnotation == null) {
						childAncestors = ancestors;
					} else {
						childAncestors = new CssNodeAnnotation[ancestors.Length + 1];
						Array.Copy(ancestors, childAncestors, ancestors.Length);
						childAncestors[ancestors.Length] = node.NodeAnnotation;
					}
				}

				foreach (var child in EnumerateSelfAndDescendants(n, childAncestors))
					yield return child;
			}

		}

		private struct NodeAncestry {
			public CssNodeAnnotation[] Ancestors;
			public CssNodeAnnotation Node;

			public NodeAncestry(CssNodeAnnotation[] ancestors, CssNodeAnnotation node) {
				this.Ancestors = ancestors;
				this.Node = node;
			}
		}

		private class CssNodeAnnotationArrayComparer : IComparer<CssNodeAnnotation[]> {

			public static readonly CssNodeAnnotationArrayComparer Instance = new CssNodeAnnotationArrayComparer();

			/// <summary>
			/// Compares the arrays element by element using each annotation's text. When one array
			/// is a prefix of the other, the shorter one sorts first, so [A] comes before [A, B].
			/// </summary>
			public int Compare(CssNodeAnnotation[] x, CssNodeAnnotation[] y) {
				for (int i = 0; i < Math.Max(x.Length, y.Length); i++) {
					if (i >= x.Length) return -1;
					if (i >= y.Length) return 1;
					int compare = x[i].ToString().CompareTo(y[i].ToString());
					if (compare != 0) return compare;
				}

				return 0;
			}
		}

		private static int FindClearfixRulesInsertIndex(IEnumerable<ICssSerializerNode> nodes) {
			int count = 0;
			int comments = 0;
			foreach (var child in nodes) {
				if (child.NodeAnnotation is CssCharsetRule || child.NodeAnnotation is CssImportRule || child.NodeAnnotation is CssNamespaceRule) {
					count += comments + 1;
					comments = 0;

				} else if (child.NodeAnnotation is CssCommentAnnotation) {
					comments++;

				} else {
					break;
				}
			}
			return count;
		}

		/// <summary>
		/// Returns two rules. The first targets each selector's :after with a hidden block that
		/// clears floats on both sides. The second targets the full selector list with display:
		/// block and *height: 1px. A selector that fails CanBeClearfixed appears only in the second
		/// rule.
		/// </summary>
		private static SyntaxNode[] CreateClearfixNodes(IReadOnlyList<CssSelector> selectors) {
			var afters = new StringBuilder();
			var normals = new StringBuilder();
			foreach (var selector in selectors) {
				if (CanBeClearfixed(selector)) {
					if (afters.Length > 0) afters.Append(", ");
					afters.Append(selector.ToString().TrimEnd() + ":after");
				}
				if (normals.Length > 0) normals.Append(", ");
				normals.Append(selector);
			}

			var afterNode = new SyntaxNode();
			afterNode.Tokens = SyntaxLexer.Enumerate(afters.ToString()).ToArray();
			afterNode.ChildNodes.Add(new SyntaxNode(tokens: SyntaxLexer.Enumerate("content: \".\"").ToArray()));
			afterNode.ChildNodes.Add(new SyntaxNode(tokens: SyntaxLexer.Enumerate("display: block").ToArray()));
			afterNode.ChildNodes.Add(new SyntaxNode(tokens: SyntaxLexer.Enumerate("height: 0").ToArray()));
			afterNode.ChildNodes.Add(new SyntaxNode(tokens: SyntaxLexer.Enumerate("clear: both").ToArray()));
			afterNode.ChildNodes.Add(new SyntaxNode(tokens: SyntaxLexer.Enumerate("visibility: hidden").ToArray()));
			afterNode.ChildNodes.Add(new SyntaxNode(tokens: SyntaxLexer.Enumerate("font-size: 0").ToArray()));

			var regularNode = new SyntaxNode();
			regularNode.Tokens = SyntaxLexer.Enumerate(normals.ToString()).ToArray();
			regularNode.ChildNodes.Add(new SyntaxNode(tokens: SyntaxLexer.Enumerate("display: block").ToArray()));
			regularNode.ChildNodes.Add(new SyntaxNode(tokens: SyntaxLexer.Enumerate("*height: 1px").ToArray()));

			return new[] { afterNode, regularNode };
		}

		/// <summary>
		/// Scans the trailing run of pseudo-classes from the end. It returns false if that run
		/// holds a pseudo-element, or a before or after pseudo-class in either colon form. It stops
		/// at the first other part, so earlier parts are not checked: a:hover passes and
		/// a:hover:after fails.
		/// </summary>
		private static bool CanBeClearfixed(CssSelector selector) {
			// E:after and E::after
			// E:before and E::before
			// E:first-letter
			// E:first-line

			for (int i = selector.Parts.Count - 1; i >= 0; i--) {
				var part = selector.Parts[i];
				if (part.PartType == CssSelectorPartType.PseudoElement) return false;
				if (part.PartType != CssSelectorPartType.PseudoClass) break;

				if (string.Equals(part.Value, ":before", StringComparison.OrdinalIgnoreCase)
					|| string.Equals(part.Value, ":after", StringComparison.OrdinalIgnoreCase)
					|| string.Equals(part.Value, "::before", StringComparison.OrdinalIgnoreCase)
					|| string.Equals(part.Value, "::after", StringComparison.OrdinalIgnoreCase)
				) {
					return false;
				}
			}

			return true;
		}

		private class CssStyleRuleProcessor : ICssSerializerNodeProcessor {
			private CssStyleRuleProcessor() { }

			public static CssStyleRuleProcessor Instance = new CssStyleRuleProcessor();

			/// <summary>
			/// In preview mode, a flagged rule is replaced by the :after rule and by a regular rule
			/// that is followed by the original rule's children. Other modes put the marker comment
			/// before the unchanged rule. Both results are wrapped in a node that has no annotation
			/// of its own.
			/// </summary>
			public ICssSerializerNode Process(ICssSerializerNode node, CssSerializerMode mode) {
				var style = node.NodeAnnotation as CssStyleRule;
				if (style != null && (style.Flags & CssStyleRuleFlags.Clearfix) == CssStyleRuleFlags.Clearfix) {
					if (mode == CssSerializerMode.Preview) {
						if (style.SelectorList.Selectors.Any(CanBeClearfixed)) {
							var multi = new SyntaxNode();
							multi.ChildNodes.AddRange(CreateClearfixNodes(style.SelectorList.Selectors));

							Dictionary<SyntaxNode, CssNodeAnnotation> annotations;
							using (var snapshot = new SyntaxSnapshot(multi)) 
								annotations = CssAnnotator.Annotate(snapshot, multi.ChildNodes.ToArray());


							ICssSerializerNode after = CssSerializerNode.ToSerializerNode(multi.ChildNodes[0], n => annotations[n], CssSerializerMode.Document);
							ICssSerializerNode regular = CssSerializerNode.ToSerializerNode(multi.ChildNodes[1], n => annotations[n], CssSerializerMode.Document);

							regular = CssSerializerNode.Create(regular.NodeAnnotation, regular.ChildNodes.Concat(node.ChildNodes));

							return CssSerializerNode.Create(null, new[] { after, regular });
						}
					} else {
						return CssSerializerNode.Create(null, new[] { 
							CssSerializerNode.Create(new CssCommentAnnotation(new[] { new Token("/*[clearfix]*/", TokenClass.Comment) }, null), null ), 
							node 
						});
					}
				}

				return node;
			}

		}

		public static ICssSerializerNodeProcessor StyleRule { get { return CssStyleRuleProcessor.Instance; } }
		
	}
}
