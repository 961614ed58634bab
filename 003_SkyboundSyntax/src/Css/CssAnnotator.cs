/*
 * Assigns a CSS annotation, such as a rule, declaration or comment, to each syntax node in a
 * snapshot, along with any parse errors found in that node's tokens. Annotate puts the requested
 * nodes into a pending set, and AnnotateNodes drains it. AnnotateNode picks a rule kind from the
 * node's first significant token, or from its parent's annotation, and then calls one of the
 * Annotate* parsers. Each parser builds an annotation and hands it to SetAnnotation, which also
 * queues the node's children when the annotation type differs from what the snapshot held.
 * GetAnnotationImmediately lets a parser force a parent or sibling to be annotated before it reads
 * that node's kind.
 */
using Skybound.Syntax;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Skybound.Syntax.Css
{
	/// <summary>
	/// Each instance is created and used by a single Annotate call, and its tables hold state for
	/// that one run only.
	/// </summary>
	public class CssAnnotator
	{
		/// <summary>
		/// Supplies the tokens, the parent and child links, and the annotations from earlier runs,
		/// which SetAnnotation and GetAnnotationImmediately compare against.
		/// </summary>
		private readonly SyntaxSnapshot Snapshot;
		private readonly SyntaxNode[] NodesToAnnotate;
		private CssAnnotator(SyntaxSnapshot snapshot, SyntaxNode[] nodesToAnnotate)
		{
			this.Snapshot = snapshot;
			this.NodesToAnnotate = nodesToAnnotate;
		}

		// Enqueue nodes to annotate, annotate, then get the complement descendent nodes to annotate, if the annotation is a container
		Dictionary<SyntaxNode, CssNodeAnnotation> AnnotationTable = new Dictionary<SyntaxNode, CssNodeAnnotation>();
		/// <summary>
		/// Holds the nodes still to annotate. SetAnnotation removes a node before storing it and
		/// only re-adds children that have no table entry, so each node is annotated at most once
		/// per run.
		/// </summary>
		HashSet<SyntaxNode> PendingAnnotations = new HashSet<SyntaxNode>();

		/// <summary>
		/// Annotates the specified nodes and children when necessary.
		/// </summary>
		/// <param name="nodesToAnnotate">The nodes to annotate.</param>
		/// <returns>The annotations for the requested nodes; which may contain a subset, superset, or disjoint set of annotations for the snapshot.</returns>
		public static Dictionary<SyntaxNode, CssNodeAnnotation> Annotate(SyntaxSnapshot snapshot, SyntaxNode[] nodesToAnnotate)
		{
			if (snapshot == null)
				throw new ArgumentNullException(nameof(snapshot));
			if (nodesToAnnotate == null)
				throw new ArgumentNullException(nameof(nodesToAnnotate));
			// Empty input returns a fresh empty dictionary without building an annotator.
			if (nodesToAnnotate.Length == 0)
				return new Dictionary<SyntaxNode, CssNodeAnnotation>();

			var a = new CssAnnotator(snapshot, nodesToAnnotate);
			a.AnnotateNodes();
			// The table also holds any descendants that SetAnnotation queued, so it can be larger
			// than the request.
			return a.AnnotationTable;
		}

		public static SyntaxNode ParseAndAnnotate(string css)
		{
			var root = SyntaxNode.Parse(css);
			// The transformation runs on the whole tree before the snapshot is taken, so
			// annotation sees the transformed nodes.
			SyntaxNodeTransformation.TransformAfterLoad(root);

			using (var snapshot = new SyntaxSnapshot(root))
			{
				// Only the top-level nodes are seeded. Deeper nodes are reached through
				// SetAnnotation, which queues children whenever the snapshot has no annotation of
				// the same type for their parent.
				var anns = Annotate(snapshot, root.ChildNodes.ToArray());
				foreach (var a in anns)
				{
					// The results are copied onto the nodes inside the using block, while the
					// snapshot is still alive.
					a.Key.SetAnnotation(typeof(CssNodeAnnotation), a.Value);
				}
			}

			return root;
		}

		/// <summary>
		/// Annotates a still-pending node on the spot, recursing into AnnotateNode. Otherwise it
		/// returns this run's result, or else the snapshot's stored annotation, which may be null.
		/// </summary>
		private CssNodeAnnotation GetAnnotationImmediately(SyntaxNode node)
		{
			if (PendingAnnotations.Contains(node))
				AnnotateNode(node);

			CssNodeAnnotation a;
			if (AnnotationTable.TryGetValue(node, out a))
				return a;

			return (CssNodeAnnotation)Snapshot.GetAnnotation(node, typeof(CssNodeAnnotation));
		}

		private void AnnotateNodes()
		{
			foreach (var node in NodesToAnnotate)
				PendingAnnotations.Add(node);

			while (PendingAnnotations.Count > 0)
			{
				// HashSet order is unspecified. Correctness does not rest on queue order, because
				// parents and earlier siblings are annotated on demand through
				// GetAnnotationImmediately.
				var node = PendingAnnotations.First();
				AnnotateNode(node);
			}
		}

		private void SetAnnotation(SyntaxNode node, CssNodeAnnotation annotation)
		{
			// The node is removed first, so the loop in AnnotateNodes makes progress and recursive
			// lookups do not annotate it again.
			PendingAnnotations.Remove(node);

			var oldAnn = (CssNodeAnnotation)Snapshot.GetAnnotation(node, typeof(CssNodeAnnotation));
			AnnotationTable[node] = annotation;

			// If the annotation type is unchanged from the snapshot, the children keep their
			// stored annotations and are not re-queued. A new or changed type queues every child
			// that is not already in the table.
			if (oldAnn == null || oldAnn.GetType() != annotation.GetType())
			{
				foreach (var child in Snapshot.GetChildNodes(node))
				{
					if (!AnnotationTable.ContainsKey(child))
						PendingAnnotations.Add(child);
				}
			}
		}

		private void AnnotateNode(SyntaxNode node)
		{
			var tokens = Snapshot.GetTokens(node);
			int index = IndexOfFirstMajorToken(tokens);
			// Nodes made only of whitespace, comments or CDC tokens become comment annotations.
			// For example, tokens [whitespace, comment] give index 2, which equals Count.
			if (index >= tokens.Count)
			{
				SetAnnotation(node, new CssCommentAnnotation(tokens, null));
				return;
			}

			// Vendor prefixes are stripped first, so "@-webkit-keyframes" is dispatched as
			// "@keyframes".
			string name = GetUnprefixedRuleName(tokens[index].Value);

			// annotate at-rules
			if (name[0] == '@')
			{
				// The match ignores case, so "@MEDIA" reaches the media branch.
				switch (name.ToLowerInvariant())
				{
					case "@charset":
						AnnotateCharsetNode(node, tokens, index);
						break;
					case "@import":
						AnnotateImportNode(node, tokens, index);
						break;
					case "@media":
						AnnotateMediaNode(node, tokens, index);
						break;
					case "@font-face":
						AnnotateFontFaceNode(node, tokens, index);
						break;
					case "@page":
						AnnotatePageNode(node, tokens, index);
						break;
					case "@keyframes":
						AnnotateKeyframesNode(node, tokens, index);
						break;
					case "@namespace":
						AnnotateNamespaceNode(node, tokens, index);
						break;
					case "@document":
						AnnotateDocumentNode(node, tokens);
						break;
					case "@supports":
						AnnotateSupportsNode(node, tokens, index);
						break;
					default:
						CssPageMarginBox marginBox;
						// An unrecognised at-name is checked against the page margin box names
						// before the node falls back to an unknown rule.
						if (CssPageMarginRule.TryGetMarginBox(name, out marginBox))
							AnnotatePageMarginRule(node, tokens, marginBox);
						else
							AnnotateUnknownRule(node, tokens);
						break;
				}
			}
			else
			{
				// A node without an at-keyword is classified by its parent. At the top level or
				// inside a grouping rule it is a style rule; inside @keyframes it is a keyframe
				// block; inside a block that takes declarations it is a declaration; anywhere else
				// it is unknown.
				var parentNode = Snapshot.GetParentNode(node);
				var parentAnn = GetAnnotationImmediately(parentNode);

				if (parentAnn == null || parentAnn is CssGroupingRule)
				{
					AnnotateStyleRule(node, tokens);
				}
				else if (parentAnn is CssKeyframesRule)
				{
					AnnotateKeyframeBlock(node, tokens);
				}
				else if (parentAnn is CssStyleRule || parentAnn is CssKeyframeBlock || parentAnn is CssPageRule || parentAnn is CssPageMarginRule || parentAnn is CssFontFaceRule)
				{
					AnnotateDeclaration(node, tokens, (CssRule)parentAnn);
				}
				else
				{
					AnnotateUnknownRule(node, tokens);
				}
			}

			// Every branch above is expected to call SetAnnotation. This guard turns a missed case
			// into an exception instead of an endless AnnotateNodes loop.
			if (!AnnotationTable.ContainsKey(node))
				throw new Exception("Failed to annotate node: " + node.Tokens.JoinTokenValues());
		}

		private void AnnotateCharsetNode(SyntaxNode node, IReadOnlyList<Token> tokens, int indexOfFirst)
		{
			// Setting Position to the at-keyword's index makes the reads below start after the
			// keyword.
			var reader = new TokenReader(tokens) { Position = indexOfFirst };
			List<ParseError> errors = null;

			// ensure position
			if (indexOfFirst != 0)
			{
				// Leading whitespace or comments before @charset already break its position. This
				// error marks only the keyword token.
				CssAnnotatorErrors.CharsetInvalidPosition.AddTo(ref errors, reader, indexOfFirst, 1);
			}
			else
			{
				// Otherwise @charset must be a direct child of the root and must also be its first
				// child.
				var parentNode = Snapshot.GetParentNode(node);
				if (parentNode != null)
				{
					var grandParentNode = Snapshot.GetParentNode(parentNode);
					if (grandParentNode != null)
						CssAnnotatorErrors.CharsetInvalidPosition.AddTo(ref errors, reader, 0, reader.Length);
					else
					{
						var grandChildNodes = Snapshot.GetChildNodes(parentNode);
						if (grandChildNodes[0] != node)
							CssAnnotatorErrors.CharsetInvalidPosition.AddTo(ref errors, reader, 0, reader.Length);
					}
				}
			}

			// next token must be a string
			string encoding = null;

			if (reader.Peek().Class == SyntaxTokenClass.String)
			{
				encoding = reader.Read().Value;
			}
			else
			{
				// A missing string is reported over every remaining token, and the encoding stays
				// null.
				int p = reader.PeekPosition;
				int length = reader.Length - p;
				CssAnnotatorErrors.CharsetInvalid.AddTo(ref errors, reader, reader.ToArray(p, length).JoinTokenValues(), p, length);
			}

			// @charset takes no block, so any child nodes are reported as an error.
			AddErrorForChildNodes(node, ref errors, reader);

			var ann = new CssCharsetRule(encoding, tokens, errors);
			SetAnnotation(node, ann);
		}

		private void AnnotateImportNode(SyntaxNode node, IReadOnlyList<Token> tokens, int indexOfFirst)
		{
			var reader = new TokenReader(tokens) { Position = indexOfFirst };
			List<ParseError> errors = null;
			CssMediaQueryList mediaQueryList = null;

			// first token is a URL
			var url = CssSpan.Read(reader, CssValueTypes.String | CssValueTypes.Url, CssValueFlags.None);
			if (url == null)
			{
				CssAnnotatorErrors.ImportRuleExpectedUrl.AddTo(ref errors, reader, reader.PeekPosition, 1);
			}
			else if (url.Errors.Count > 0)
			{
				if (errors == null)
					errors = new List<ParseError>();
				// The URL's own errors are re-anchored to the span of the URL tokens inside this
				// reader.
				errors.AddRange(url.Errors.Select(e => new ParseError(e.ErrorIdentity, reader, url.TokenOffset, url.TokenCount, e.MessageArguments)));
			}

			// next tokens are a media query list unless end of stream is reached
			if (!reader.EndOfStream)
			{
				int p = reader.PeekPosition;
				mediaQueryList = CssMediaQueryList.Read(reader);

				if (mediaQueryList != null && mediaQueryList.Errors.Count > 0)
				{
					if (errors == null)
						errors = new List<ParseError>();
					errors.AddRange(mediaQueryList.Errors);
				}
				else if (!reader.EndOfStream)
				{
					// Leftover tokens after the media list are reported only when no earlier error
					// exists, so one bad import yields one error.
					if (errors == null || errors.Count == 0)
					{
						CssAnnotatorErrors.InvalidMediaQuery.AddTo(ref errors, reader, reader.ToArray(p, reader.Length - p).JoinTokenValues(), p, reader.Length - p);
					}
				}
			}

			// verify position
			AddErrorForImportOrNamespaceInvalidPosition(node, ref errors, reader, CssAnnotatorErrors.ImportRuleInvalidPosition);
			AddErrorForChildNodes(node, ref errors, reader);

			var ann = new CssImportRule(url, mediaQueryList, tokens, errors);
			SetAnnotation(node, ann);
		}

		private void AnnotateMediaNode(SyntaxNode node, IReadOnlyList<Token> tokens, int indexOfFirst)
		{
			var reader = new TokenReader(tokens) { Position = indexOfFirst };
			List<ParseError> errors = null;
			CssMediaQueryList mediaQueryList = null;

			// verify that query list exists
			if (reader.EndOfStream)
			{
				CssAnnotatorErrors.MediaRuleExpectsQuery.AddTo(ref errors, reader, reader.Length, 1);
			}
			else
			{
				// verify that all tokens are consumed
				int p = reader.PeekPosition;
				// The whole remainder must parse as a media query list. A null result is reported
				// over every token of the node.
				mediaQueryList = ParseError.ParseUntilEndOfStream(CssMediaQueryList.Read, reader);

				if (mediaQueryList == null)
				{
					CssAnnotatorErrors.InvalidMediaQuery.AddTo(ref errors, reader, reader.ReadUntilEnd().JoinTokenValues(), 0, reader.Length);
				}
				else if (mediaQueryList.Errors.Count > 0)
				{
					if (errors == null)
						errors = new List<ParseError>();
					errors.AddRange(mediaQueryList.Errors);
				}
			}

			// ensure child context
			AddErrorForInvalidNestedRule(node, ref errors, reader);

			var ann = new CssMediaRule(mediaQueryList, tokens, errors);
			SetAnnotation(node, ann);
		}

		private void AnnotateFontFaceNode(SyntaxNode node, IReadOnlyList<Token> tokens, int indexOfFirst)
		{
			var reader = new TokenReader(tokens) { Position = indexOfFirst };
			List<ParseError> errors = null;

			// verify token count
			if (!reader.EndOfStream)
				ParseErrors.Unexpected.AddTo(ref errors, reader, reader.ReadUntilEnd().JoinTokenValues(), reader.PeekPosition, reader.Length - reader.PeekPosition);

			// ensure child context
			AddErrorForInvalidNestedRule(node, ref errors, reader);

			var ann = new CssFontFaceRule(tokens, errors);
			SetAnnotation(node, ann);
		}

		private void AnnotatePageNode(SyntaxNode node, IReadOnlyList<Token> tokens, int indexOfFirst)
		{
			var reader = new TokenReader(tokens) { Position = indexOfFirst };
			var selector = CssPageSelector.Read(reader);

			// Only the selector's errors are kept. @page gets no nesting or child-node check here.
			var ann = new CssPageRule(selector, tokens, selector.Errors);
			SetAnnotation(node, ann);
		}

		private void AnnotatePageMarginRule(SyntaxNode node, IReadOnlyList<Token> tokens, CssPageMarginBox marginBox)
		{
			var parentNode = Snapshot.GetParentNode(node);
			var parentAnn = GetAnnotationImmediately(parentNode);

			List<ParseError> errors = null;

			// ensure parent context
			if (!(parentAnn is CssPageRule))
				CssAnnotatorErrors.PageMarginRuleInvalidPosition.AddTo(ref errors, new TokenReader(tokens), CssPageMarginRule.MarginBoxToString(marginBox), 0, tokens.Count);

			var ann = new CssPageMarginRule(marginBox, tokens, errors);
			SetAnnotation(node, ann);
		}

		private void AnnotateKeyframesNode(SyntaxNode node, IReadOnlyList<Token> tokens, int indexOfFirst)
		{
			var reader = new TokenReader(tokens) { Position = indexOfFirst };
			List<ParseError> errors = null;
			ICssSpan name = null;

			// name is required and must be an identifier
			if (reader.EndOfStream)
			{
				CssAnnotatorErrors.KeyframesRuleNameMissing.AddTo(ref errors, reader, reader.Length, 1);
			}
			else
			{
				int p = reader.PeekPosition;
				var t = reader.Read();

				// The name must be an identifier other than the CSS-wide keywords or "default" and
				// "none", compared case-sensitively.
				if (t.Class != SyntaxTokenClass.Ident || t.Value == "initial" || t.Value == "inherit" || t.Value == "unset" || t.Value == "default" || t.Value == "none")
				{
					CssAnnotatorErrors.KeyframesRuleNameInvalid.AddTo(ref errors, reader, t.Value, reader.Position, 1);
				}
				else
				{
					name = CssSpan.Identifier(t.Value).SetTokenOffset(reader.Position);

					// Only the first extra token after the name is reported.
					if (!reader.EndOfStream)
					{
						var tokenMinor = reader.Read();
						ParseErrors.Unexpected.AddTo(ref errors, reader, tokenMinor.Value, reader.Position, 1);
					}
				}
			}

			// ensure child context
			AddErrorForInvalidNestedRule(node, ref errors, reader);

			var ann = new CssKeyframesRule(name, tokens, errors);
			SetAnnotation(node, ann);
		}

		private void AnnotateNamespaceNode(SyntaxNode node, IReadOnlyList<Token> tokens, int indexOfFirst)
		{
			var reader = new TokenReader(tokens) { Position = indexOfFirst };
			List<ParseError> errors = null;

			// parse tokens "prefix? url? comment*"
			ICssSpan prefix = null;
			ICssSpan url = null;

			if (reader.EndOfStream)
			{
				CssAnnotatorErrors.NamespaceRuleInvalid.AddTo(ref errors, reader, reader.Length, 1);
			}
			else
			{
				int p = reader.PeekPosition;
				var t = reader.Read(); // cannot return null because EOS is checked

				// prefix
				if (t.Class == SyntaxTokenClass.Ident)
				{
					prefix = CssSpan.Identifier(t.Value).SetTokenOffset(reader.Position);
					t = reader.Read();
				}

				// url
				if (t.Class == SyntaxTokenClass.Uri)
					url = CssSpan.Parse(t.Value, CssValueTypes.Url, CssValueFlags.None).SetTokenOffset(reader.Position);

				// verify that all tokens are consumed
				if (!reader.EndOfStream)
					CssAnnotatorErrors.NamespaceRuleInvalid.AddTo(ref errors, reader, reader.Position, 1);
			}

			// verify position
			AddErrorForImportOrNamespaceInvalidPosition(node, ref errors, reader, CssAnnotatorErrors.NamespaceRuleInvalidPosition);
			AddErrorForInvalidNestedRule(node, ref errors, reader);

			var ann = new CssNamespaceRule(prefix, url, tokens, errors);
			SetAnnotation(node, ann);
		}

		private void AnnotateDocumentNode(SyntaxNode node, IReadOnlyList<Token> tokens)
		{
			// @document is accepted as is, with no parsing and no errors.
			var ann = new CssDocumentRule(tokens, null);
			SetAnnotation(node, ann);
		}

		private void AnnotateSupportsNode(SyntaxNode node, IReadOnlyList<Token> tokens, int indexOfFirst)
		{
			var reader = new TokenReader(tokens) { Position = indexOfFirst };
			List<ParseError> errors = null;
			CssFeatureQuery featureQuery = null;

			// verify that feature query exists
			if (reader.EndOfStream)
			{
				CssAnnotatorErrors.SupportsRuleExpectsQuery.AddTo(ref errors, reader, reader.Length, 1);
			}
			else
			{
				// verify that all tokens are consumed
				int p = reader.PeekPosition;
				// This mirrors AnnotateMediaNode, but with a feature query instead of a media
				// query list.
				featureQuery = ParseError.ParseUntilEndOfStream(CssFeatureQuery.Read, reader);

				if (featureQuery == null)
				{
					CssAnnotatorErrors.InvalidFeatureQuery.AddTo(ref errors, reader, reader.ReadUntilEnd().JoinTokenValues(), 0, reader.Length);
				}
				else if (featureQuery.Errors.Count > 0)
				{
					if (errors == null)
						errors = new List<ParseError>();
					errors.AddRange(featureQuery.Errors);
				}
			}

			// ensure child context
			AddErrorForInvalidNestedRule(node, ref errors, reader);

			var ann = new CssSupportsRule(featureQuery, tokens, errors);
			SetAnnotation(node, ann);
		}

		// shared at-rule annotator: CssUnknownRule
		private void AnnotateUnknownRule(SyntaxNode node, IReadOnlyList<Token> tokens)
		{
			// The first argument records whether the node has a block of child nodes.
			var ann = new CssUnknownRule(node.ChildNodes.Count > 0, tokens, null);
			SetAnnotation(node, ann);
		}

		private void AnnotateStyleRule(SyntaxNode node, IReadOnlyList<Token> tokens)
		{
			var reader = new TokenReader(tokens);
			List<ParseError> errors = null;
			CssSelectorList sl;

			if (reader.EndOfStream)
			{
				sl = default(CssSelectorList);
				CssAnnotatorErrors.StyleRuleExpectsSelector.AddTo(ref errors, reader, reader.Length, 1);
			}
			else
			{
				sl = CssSelectorList.Read(reader);
				// For a non-empty node the error list is replaced by the validation results, so no
				// earlier error is lost.
				errors = sl.Validate(reader, CssSelectorValidationFlags.None).ToList();
			}

			AddErrorForInvalidNestedRule(node, ref errors, reader);

			object flagsObj = node.GetAnnotation(typeof(CssStyleRuleFlags));
			// An optional CssStyleRuleFlags annotation on the node sets the flags. They default to
			// 0 when it is absent.
			var flags = (CssStyleRuleFlags)(flagsObj == null ? 0 : (int)(CssStyleRuleFlags)flagsObj);
			var ann = new CssStyleRule(sl, flags, tokens, errors);
			SetAnnotation(node, ann);
		}

		private void AnnotateKeyframeBlock(SyntaxNode node, IReadOnlyList<Token> tokens)
		{
			var reader = new TokenReader(tokens);
			List<ICssSpan> spans = new List<ICssSpan>();
			List<ParseError> errors = null;

			if (reader.EndOfStream)
			{
				CssAnnotatorErrors.KeyframeSelectorMissing.AddTo(ref errors, reader, reader.Length, 1);
			}
			else
			{
				int p = reader.PeekPosition;
				var t = reader.Read();

				// The loop runs while Read yields a token, and builds a comma-separated list of
				// from, to or percentage selectors.
				while (t)
				{
					if (t.Value == ",")
					{
						// A comma with no selector before it reports a missing selector. For
						// example, ", 50%" fails at the first comma.
						if (spans.Count == 0 || spans[spans.Count - 1].ValueTypes == CssValueTypes.Delimiter)
							ParseErrors.Expected.AddTo(ref errors, reader, "keyframe selector ('from', 'to', or a percentage)", reader.Position, 1);

						spans.Add(CssSpan.CommaDelimiterAt(reader.Position));
					}
					else if (t.Value == "from" || t.Value == "to" || t.Class == SyntaxTokenClass.Percentage)
					{
						// Two selectors without a comma between them report a missing ",". For
						// example, "from to" fails at "to".
						if (spans.Count > 0 && spans[spans.Count - 1].ValueTypes != CssValueTypes.Delimiter)
							ParseErrors.Expected.AddTo(ref errors, reader, ",", reader.Position, 1);

						if (t.Class == SyntaxTokenClass.Percentage)
							spans.Add(CssSpan.Parse(t.Value, CssValueTypes.Percentage, CssValueFlags.None).SetTokenOffset(reader.Position));
						else
							spans.Add(CssSpan.Keyword(t.Value).SetTokenOffset(reader.Position));
					}
					else
					{
						// A run of unexpected tokens is collapsed into a single Unexpected error.
						// Matching of "from" and "to" is case-sensitive, so "FROM" lands here.
						if (errors == null || errors[errors.Count - 1].Identity != ParseErrors.Unexpected)
							ParseErrors.Unexpected.AddTo(ref errors, reader, t.Value, reader.Position, 1);
					}

					t = reader.Read();
				}
			}

			var ann = new CssKeyframeBlock(CssSpanSequence.Create(spans.ToArray()), tokens, errors);
			SetAnnotation(node, ann);
		}

		private void AnnotateDeclaration(SyntaxNode node, IReadOnlyList<Token> tokens, CssRule parentAnnotation)
		{
			// The lookup uses the parent's exact annotation type. All five types accepted by
			// AnnotateNode's declaration branch are keys in PropertyScopeTable.
			var scope = PropertyScopeTable[parentAnnotation.GetType()];
			CssNodeAnnotation declAnn = CssStyleDeclaration.CreateDeclaration(tokens, scope, !(parentAnnotation is CssKeyframeBlock));

			if (declAnn == null)
			{
				// Tokens that cannot form a declaration become an unknown rule that carries an
				// Expected "declaration" error over all its tokens.
				declAnn = new CssUnknownRule(false, tokens, new[] { new ParseError(ParseErrors.Expected, new TokenReader(tokens), 0, tokens.Count, "declaration") });
			}

			SetAnnotation(node, declAnn);
		}

		/// <summary>
		/// Counts the leading whitespace, comment and CDC tokens. The result equals the token count
		/// when there is no significant token.
		/// </summary>
		static int IndexOfFirstMajorToken(IEnumerable<Token> tokens)
		{
			int i = 0;
			foreach (var t in tokens)
			{
				if (t.Class != TokenClass.WhiteSpace && t.Class != TokenClass.Comment && t.Class != SyntaxTokenClass.Cdc && t.Class != SyntaxTokenClass.Cdc)
					break;
				i++;
			}
			return i;
		}

		private string GetUnprefixedRuleName(string name)
		{
			// css-wg: ignore browser-specific prefixed at-rules; assume they have the same rules as the unreleased standard
			if (name.StartsWith("@-", StringComparison.Ordinal) && name.Length > 2)
			{
				// The search for the next dash starts at index 2. For example, "@-moz-document"
				// finds the dash at index 5 and returns "@document", while "@-x" has no second
				// dash and is returned unchanged.
				int i = name.IndexOf('-', 2);
				if (i >= 0)
					return "@" + name.Substring(i + 1);
			}
			return name;
		}

		private void AddErrorForChildNodes(SyntaxNode node, ref List<ParseError> errors, TokenReader reader)
		{
			if (Snapshot.GetChildNodes(node).Count > 0)
			{
				int p = IndexOfFirstMajorToken(reader.Tokens);
				string token = reader.GetToken(p).Value;
				// The error spans from the first significant token to the end of the node.
				CssAnnotatorErrors.NoChildNodesAllowed.AddTo(ref errors, reader, token, p, reader.Length - p);
			}
		}

		private void AddErrorForInvalidNestedRule(SyntaxNode node, ref List<ParseError> errors, TokenReader reader)
		{
			if (IsInvalidNestedRule(node))
			{
				int p = IndexOfFirstMajorToken(reader.Tokens);
				string token = reader.GetToken(p).Value;
				CssAnnotatorErrors.InvalidNestedRule.AddTo(ref errors, reader, token, p, reader.Length - p);
			}
		}

		private bool IsInvalidNestedRule(SyntaxNode node)
		{
			var parentNode = Snapshot.GetParentNode(node);
			// Walks up the ancestors and stops at the one whose parent is null. For a top-level
			// node that stop comes at once, so the result is false.
			for (; parentNode != null; parentNode = Snapshot.GetParentNode(parentNode))
			{
				var grandParentNode = Snapshot.GetParentNode(parentNode);
				if (grandParentNode == null)
					break;

				var pa = GetAnnotationImmediately(parentNode);
				// Every ancestor below the root must be a grouping rule or an unknown rule. Any
				// other kind makes the nesting invalid.
				if (pa is CssGroupingRule || pa is CssUnknownRule)
				{
					// rule is properly nested, don't generate an error
				}
				else
				{
					return true;
				}
			}
			return false;
		}

		private void AddErrorForImportOrNamespaceInvalidPosition(SyntaxNode node, ref List<ParseError> errors, TokenReader reader, ErrorIdentity0 errorIdentity)
		{
			// css-wg: @import and @namespace rules can be the only rules inside a grouping rule; how about inside another rule (that's invalid for sure)
			var parentNode = Snapshot.GetParentNode(node);
			// The node must sit directly under the root. A missing parent or an existing
			// grandparent both mark every token as invalid.
			if (parentNode == null)
			{
				errorIdentity.AddTo(ref errors, reader, 0, reader.Length);
				return;
			}

			var grandParentNode = Snapshot.GetParentNode(parentNode);
			if (grandParentNode != null)
			{
				errorIdentity.AddTo(ref errors, reader, 0, reader.Length);
				return;
			}

			// verify that previous rules are charset, import, or removed (removed rules leave their comments behind)
			var siblingNodes = Snapshot.GetChildNodes(parentNode);

			foreach (var siblingToken in siblingNodes)
			{
				if (siblingToken == node)
					break;

				var sa = GetAnnotationImmediately(siblingToken);
				// Only @import, @charset and comment-only nodes may come before this node. The
				// first other sibling triggers a single error.
				if (sa is CssImportRule || sa is CssCharsetRule || sa is CssCommentAnnotation)
					continue;

				errorIdentity.AddTo(ref errors, reader, 0, reader.Length);
				break;
			}
		}

		// property scope must match CssGroupingRule types; the hard dependency is in the declaration annotator methods
		static readonly Dictionary<Type, CssPropertyScope> PropertyScopeTable = new Dictionary<Type, CssPropertyScope>()
		{
			{ typeof(CssFontFaceRule), CssPropertyScope.FontFace },
			{ typeof(CssStyleRule), CssPropertyScope.Style },
			{ typeof(CssKeyframeBlock), CssPropertyScope.Style },
			{ typeof(CssPageRule), CssPropertyScope.Page },
			{ typeof(CssPageMarginRule), CssPropertyScope.Page },
		};
	}
}
