/*
 * Plain settable record of the data a CssProperty is built from. The CssProperty constructor reads
 * it, substituting empty values for a null name, value sequences or keywords. ToTemplate fills one
 * back from an existing property.
 */
using System;
using System.Collections.Generic;

using Skybound.Syntax.Bnf;
using Skybound.Syntax.Css;

namespace Skybound.Syntax.Css {
    public class CssPropertyTemplate {
        public CssPropertyTemplate() {
        }

        public String PropertyName { get; set; }

        public CssPropertyFlags Flags { get; set; }

        public CssSpanSequence InitialValueSequence { get; set; }

        public IReadOnlyList<CssSpanSequence> DefaultValueSequences { get; set; }

        public CssSizeDirection SizeDirection { get; set; }

        public CssValueTypes ValueTypes { get; set; }

        public CssValueFlags ValueFlags { get; set; }

        public CssUnit DefaultUnit { get; set; }

        public IReadOnlyList<String> Keywords { get; set; }

        /// <summary>
        /// Holds names rather than CssProperty objects, and ToTemplate leaves it null when a
        /// property has no sub-properties.
        /// </summary>
        public String[] SubPropertyNames { get; set; }

        public String[] ResetPropertyNames { get; set; }

        public BnfRule BnfRule { get; set; }

        public ICssSerializerNodeProcessor SerializerNodeProcessor { get; set; }
    }
}
