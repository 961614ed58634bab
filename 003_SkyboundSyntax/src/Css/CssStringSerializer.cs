/*
 * Writes a tree of CSS nodes back out as text under a CssFormatting. SerializeToString points the
 * writer at a string buffer and calls VisitNode, which writes a node's own text and then either a
 * brace block, whose children go through VisitChildNodes, or a semicolon or separator. Indentation
 * is deferred: WriteLine only sets IndentPending, and the next write emits IndentString first, so
 * it uses the indent level in effect at that moment. NonAtRuleAncestors counts enclosing blocks
 * whose text does not start with "@".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Skybound.Syntax.Css
{
	public class CssStringSerializer
	{
		private TextWriter TextWriter;
		private int _Indent;
		private string IndentString;
		private bool IndentPending;
		private int NonAtRuleAncestors;

		public CssStringSerializer(CssFormatting formatting)
		{
			this.Formatting = formatting;
			this.NewLineString = Formatting.LineEnding.ToSpaceString();
		}

		protected CssFormatting Formatting { get; private set; }

		protected string NewLineString { get; private set; }

		public string SerializeToString(ICssSerializerNode node)
		{
			var stringWriter = new StringWriter();
			this.TextWriter = stringWriter;
			this.VisitNode(node.NodeAnnotation, node.ChildNodes);
			return stringWriter.ToString();
		}

		public int Indent
		{
			get { return _Indent; }
			set
			{
				// Rebuilt only on a real change; level 2 with a tab indent gives "\t\t", and zero
				// or a negative level gives an empty string.
				if (_Indent != value)
				{
					_Indent = value;
					this.IndentString = string.Empty;
					var indentString = this.Formatting.Indent.ToSpaceString();
					for (var i = 0; i < value; i++)
						this.IndentString += indentString;
				}
			}
		}

		protected void WriteOpenBrace()
		{
			this.WritePendingIndent();
			// Every branch here that increments Indent has a matching decrement in
			// WriteCloseBrace; the compressed and same-line branches change neither.
			if (this.Formatting.RemoveWhiteSpace)
				this.Write("{");
			else if (this.NonAtRuleAncestors > 0 && this.Formatting.DeclarationsOnSameLine)
				this.Write(" { ");
			else if (this.Formatting.OpenBraceOnSameLine)
			{
				var s = this.IndentPending ? "{" : " {";
				this.WritePendingIndent();
				this.Write(s);
				this.Indent++;
				this.Write(this.NewLineString);
			}
			else
			{
				this.Write(this.NewLineString);
				this.WritePendingIndent();
				this.Write("{");
				this.Indent++;
				this.Write(this.NewLineString);
			}
		}

		protected void WriteCloseBrace()
		{
			// Runs before NonAtRuleAncestors is decremented, so the count still includes the block
			// being closed; 1 ends the line, while deeper blocks close inline.
			if (this.Formatting.RemoveWhiteSpace)
				this.Write("}");
			else if (this.NonAtRuleAncestors > 1 && this.Formatting.DeclarationsOnSameLine)
				this.Write("} ");
			else if (this.NonAtRuleAncestors == 1 && this.Formatting.DeclarationsOnSameLine)
			{
				this.WritePendingIndent();
				this.Write("}" + this.NewLineString);
			}
			else
			{
				this.Indent--;
				this.WritePendingIndent();
				this.Write("}" + this.NewLineString);
			}
		}

		protected void WriteAfterLineNode()
		{
			this.WritePendingIndent();
			this.TextWriter.Write(";");
			if (!this.Formatting.RemoveWhiteSpace && this.NonAtRuleAncestors > 0 && this.Formatting.DeclarationsOnSameLine)
				this.Write(" ");
			else if (!this.Formatting.RemoveWhiteSpace)
				this.Write(this.NewLineString);
		}

		protected void Write(string s, bool indentNestedNewlines = true)
		{
			this.WritePendingIndent();
			// Only one trailing newline is stripped and replayed through WriteLine, which leaves
			// the next line's indent pending.
			var nlIndex = s.EndsWith(this.NewLineString);
			if (nlIndex)
				s = s.Substring(0, s.Length - this.NewLineString.Length);
			if (s.Length > 0)
				this.TextWriter.Write(indentNestedNewlines ? s.Replace(this.NewLineString, this.NewLineString + this.IndentString) : s);
			if (nlIndex)
				this.WriteLine();
		}

		private void WritePendingIndent()
		{
			if (this.IndentPending)
			{
				this.IndentPending = false;
				this.TextWriter.Write(this.IndentString);
			}
		}

		protected void WriteLine()
		{
			this.WritePendingIndent();
			this.TextWriter.Write(this.NewLineString);
			this.IndentPending = true;
		}

		private void VisitChildNodes(IEnumerable<ICssSerializerNode> childNodes)
		{
			if (childNodes == null)
				throw new ArgumentNullException("childNodes");
			// Nodes without an annotation are replaced by their children, one level deep.
			var flat = childNodes.SelectMany(node => node.NodeAnnotation == null ? node.ChildNodes ?? EmptyArray<ICssSerializerNode>.Instance : new ICssSerializerNode[] { node });
			ICssSerializerNode prevNode = null;
			List<ICssSerializerNode> commentNodes = null;
			foreach (var childNode in flat)
			{
				// Comments are held back and written just before the next non-comment node, after
				// any blank line, so the blank line comes before a rule's leading comments.
				if (childNode.NodeAnnotation is CssCommentAnnotation)
				{
					if (commentNodes == null)
						commentNodes = new List<ICssSerializerNode>();
					commentNodes.Add(childNode);
				}
				else
				{
					if (prevNode != null)
					{
						if (!this.Formatting.RemoveWhiteSpace)
						{
							// A blank line goes between two nodes that support child nodes under
							// ExtraLineBetweenBlockRules, and between nodes that differ in that
							// respect under ExtraLineAfterImports.
							var isAtRule = childNode.NodeAnnotation.SupportsChildNodes;
							if (isAtRule && prevNode.NodeAnnotation.SupportsChildNodes && this.Formatting.ExtraLineBetweenBlockRules)
								this.WriteLine();
							else if (isAtRule != prevNode.NodeAnnotation.SupportsChildNodes && this.Formatting.ExtraLineAfterImports)
								this.WriteLine();
						}
					}
					if (commentNodes != null)
					{
						foreach (var commentNode in commentNodes)
							this.VisitNode(commentNode.NodeAnnotation, commentNode.ChildNodes);
						commentNodes.Clear();
					}
					this.VisitNode(childNode.NodeAnnotation, childNode.ChildNodes);
					prevNode = childNode;
				}
			}
			if (commentNodes != null)
			{
				foreach (var commentNode in commentNodes)
					this.VisitNode(commentNode.NodeAnnotation, commentNode.ChildNodes);
			}
		}

		private void VisitNode(CssNodeAnnotation annotation, IEnumerable<ICssSerializerNode> childNodes)
		{
			if (childNodes == null)
				throw new ArgumentNullException("childNodes");
			if (annotation == null)
				this.VisitChildNodes(childNodes);
			else
			{
				var s = annotation.ToString(this.Formatting);
				this.Write(s, !(annotation is CssStyleDeclaration));
				// When the lexer flagged the last non-white-space token as unterminated, the
				// missing closing characters are appended.
				var last = annotation.Tokens.LastOrDefault(t => t.Class != TokenClass.WhiteSpace);
				if (last.ErrorIdentity == SyntaxLexerErrors.UnterminatedComment)
					this.Write("*/");
				else if (last.ErrorIdentity == SyntaxLexerErrors.UnterminatedString)
					this.Write("\"");
				else if (last.ErrorIdentity == SyntaxLexerErrors.UnterminatedUri)
					this.Write(")");
				// An empty rule terminated by curly braces still gets its braces.
				if (childNodes.Any() || annotation.Terminator == SyntaxTerminator.CurlyBraces)
				{
					if (!s.StartsWith("@"))
						NonAtRuleAncestors++;
					this.WriteOpenBrace();
					this.VisitChildNodes(childNodes);
					this.WriteCloseBrace();
					if (!s.StartsWith("@"))
						NonAtRuleAncestors--;
				}
				else if (annotation.Terminator == SyntaxTerminator.Semicolon && s.Length > 0)
					this.WriteAfterLineNode();
				else if (!this.Formatting.RemoveWhiteSpace && NonAtRuleAncestors > 0 && this.Formatting.DeclarationsOnSameLine)
					this.Write(" ");
				else if (!this.Formatting.RemoveWhiteSpace)
					this.Write(this.NewLineString);
			}
		}
	}
}
