/*
 * Gives CSS syntax-tree annotations a string form. When parsing reported any error, that form is
 * the raw token text; otherwise each subclass renders it through a formatting-aware override.
 * CssNodeAnnotation chooses how a node is terminated and reformats by rendering its own text and
 * lexing that text into a new token list. CssCommentAnnotation keeps comment text as written,
 * changing only its line endings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Skybound.Syntax.Css {

    /// <summary>Provides additional capabilities for nodes in a CSS AST.</summary>
    public abstract class CssAnnotation : SyntaxAnnotation, ICssFormattable {

        protected CssAnnotation(IReadOnlyList<Token> tokens, IReadOnlyList<ParseError> errors)
            : base(tokens, errors) {}

        /// <summary>
        /// Called only when Errors is empty, so implementations can assume the tokens parsed
        /// without error.
        /// </summary>
        protected abstract String ToStringWithFormatting(CssFormatting formatting);

        /// <summary>Returns the source code of this node, including changes.</summary>
        /// <returns>A <see cref="String"/>.</returns>
        public sealed override string ToString() {
            return ToString(CssFormatting.Default);
        }

        /// <summary>Returns the source code of this node, including changes.</summary>
        /// <returns>A <see cref="String"/>.</returns>
        public string ToString(CssFormatting formatting) {
            // With any parse error, the original tokens are joined unchanged, so malformed source
            // comes back exactly as written instead of being rebuilt from an incomplete tree.
            if (this.Errors.Count > 0) {
                return TokenEnumerable.JoinTokenValues(this.Tokens);
            } else {
                return ToStringWithFormatting(formatting);
            }
        }
    }


    public abstract class CssNodeAnnotation : CssAnnotation {
        private readonly SyntaxTerminator _Terminator;

        protected CssNodeAnnotation(IReadOnlyList<Token> tokens, IReadOnlyList<ParseError> errors, SyntaxTerminator? terminator = null)
        : base(tokens, errors) {
            // An explicit terminator wins. Otherwise, a childless node whose tokens are all
            // whitespace gets None; this includes no tokens at all, since All is true on an empty
            // list. Nodes that support children get CurlyBraces, and the rest get Semicolon.
            // SupportsChildNodes is read here inside the base constructor, so overrides must not
            // depend on fields that a subclass constructor sets.
            _Terminator = terminator.HasValue ? terminator.Value : (Tokens.All(t => t.Class == TokenClass.WhiteSpace) && !SupportsChildNodes ? SyntaxTerminator.None : (SupportsChildNodes ? SyntaxTerminator.CurlyBraces : SyntaxTerminator.Semicolon));
        }
        public SyntaxTerminator Terminator { get { return _Terminator; } }

        public abstract bool SupportsChildNodes { get; }

        public virtual ICssSerializerNodeProcessor SerializerNodeProcessor { get { return null; } }

        public CssNodeAnnotation Reformat() {
            return Reformat(CssFormatting.Default);
        }

        public virtual CssNodeAnnotation Reformat(CssFormatting formatting) {
            // A node with errors would only reproduce its raw tokens, so it is returned as is.
            if (Errors.Count > 0) return this;
            // Renders the node with the given formatting, lexes that text again, and lets
            // SetTokens build the replacement annotation.
            return (CssNodeAnnotation)SetTokens(SyntaxLexer.Enumerate(ToString(formatting)).ToList());
        }
    }

    public class CssCommentAnnotation : CssNodeAnnotation {
        public CssCommentAnnotation(IReadOnlyList<Token> tokens, IReadOnlyList<ParseError> errors)
        : base(tokens, errors, SyntaxTerminator.None) { }

        public override bool SupportsChildNodes => false;

        public override CssNodeAnnotation Reformat(CssFormatting formatting) {
            string source = TokenEnumerable.JoinTokenValues(this.Tokens);
            string reformatted = formatting.LineEnding.ConvertLineEndings(source);
            // When converting line endings changes nothing, the same instance is returned and no
            // lexing is done.
            return (source != reformatted) ? (CssNodeAnnotation)SetTokens(SyntaxLexer.Enumerate(reformatted).ToList()) : this;
        }

        protected override String ToStringWithFormatting(CssFormatting formatting) {
            return formatting.LineEnding.ConvertLineEndings(TokenEnumerable.JoinTokenValues(this.Tokens));
        }
    }
}
