/*
 * Holds the pieces of a single style declaration: a CssProperty, its value span sequences and
 * CssDeclarationFlags. Layers and sub-property declarations are wrapped in Lazy, so they are
 * computed only when first read.
 */
using System;
using System.Collections.Generic;

namespace Skybound.Syntax.Css {
    public class CssStyleDeclarationTemplate {
        public CssStyleDeclarationTemplate() {
        }

        public CssProperty CssProperty { get; set; }

        public CssSpanSequence SpanSequence { get; set; }

        public int SpanSequenceTokenOffset { get; set; }

        public CssSpanSequence SpanSequenceNoInitialValues { get; set; }

        public CssDeclarationFlags DeclarationFlags { get; set; }

        public Lazy<IReadOnlyList<CssSpanSequence>> Layers { get; set; }

        public Lazy<IReadOnlyList<CssStyleDeclaration>> SubPropertyDeclarations { get; set; }
    }
}
