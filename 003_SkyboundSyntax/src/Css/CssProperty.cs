using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Skybound.Syntax.Bnf;

namespace Skybound.Syntax.Css {
    /// <summary>
    /// Represents a CSS property.
    /// </summary>
    public sealed class CssProperty : ICssFormattable {
        private readonly CssPropertyScope _PropertyScope;
        private readonly String _PropertyName;
        private readonly String _DisplayName;
        private readonly CssPropertyFlags _Flags;
        private readonly CssSpanSequence _InitialValueSequence;
        private readonly IReadOnlyList<CssSpanSequence> _DefaultValueSequences;
        private readonly CssSizeDirection _SizeDirection;
        private readonly CssValueTypes _ValueTypes;
        private readonly CssValueFlags _ValueFlags;
        private readonly CssUnit _DefaultUnit;
        private readonly IReadOnlyList<String> _Keywords;
        private IReadOnlyList<CssProperty> _SubProperties;
        private IReadOnlyList<CssProperty> _ResetProperties;
        private readonly IReadOnlyList<String> _KeywordsIncludingSubProperties;
        private readonly BnfRule _BnfRule;
        private readonly ICssSerializerNodeProcessor _SerializerNodeProcessor;
        #region constructor
        /// <param name="scope">The property scope that owns this property.</param>
        public CssProperty(CssPropertyScope scope, CssPropertyTemplate template, CssProperty[] subProperties, CssProperty[] resetProperties = null) {
            if (scope == null) throw new ArgumentNullException("scope");
            if (template == null) throw new ArgumentNullException("template");

            _PropertyScope = scope;
            // Null names become empty, so the name splitting and Split calls below never see null.
            _PropertyName = template.PropertyName ?? String.Empty;
            _Flags = template.Flags;
            _InitialValueSequence = template.InitialValueSequence ?? CssSpanSequence.Empty;
            _DefaultValueSequences = template.DefaultValueSequences ?? EmptyArray<CssSpanSequence>.Instance;
            _SizeDirection = template.SizeDirection;
            _ValueTypes = template.ValueTypes;
            _ValueFlags = template.ValueFlags;
            _DefaultUnit = template.DefaultUnit;
            _Keywords = template.Keywords ?? EmptyArray<String>.Instance;
            // Empty arrays stand in for null lists. Callers can then read Count and enumerate
            // without null checks.
            _SubProperties = subProperties ?? EmptyArray<CssProperty>.Instance;
            _ResetProperties = resetProperties ?? EmptyArray<CssProperty>.Instance;
            _BnfRule = template.BnfRule;
            _SerializerNodeProcessor = template.SerializerNodeProcessor;

            // Drops everything up to the first colon. For example, "a:margin" displays as
            // "margin". A colon at index 0 is kept, because the test needs the separator to be
            // greater than zero.
            Int32 propertyNameSeparator = _PropertyName.IndexOf(':');
            _DisplayName = propertyNameSeparator > 0 ? _PropertyName.Substring(propertyNameSeparator + 1) : _PropertyName;

            // Without sub-properties, the keyword list is shared as is and left unsorted.
            if (SubProperties.Count == 0) {
                _KeywordsIncludingSubProperties = _Keywords;
            } else {
                // Only one level of sub-properties is merged, and duplicates are not removed. The
                // result is sorted case-insensitively, so its order differs from Keywords.
                _KeywordsIncludingSubProperties = _Keywords.Concat(SubProperties.SelectMany(p => p.Keywords)).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray();
            }
        }
        #endregion

        /// <summary>
        /// Converts this instance to an instance of the <see cref="CssPropertyTemplate"/> class.
        /// </summary>
        public CssPropertyTemplate ToTemplate() {
            // Round-trips the property. Sub-properties and reset properties become name lists, or
            // null when empty, and the scope is not stored.
            return new CssPropertyTemplate() {
                BnfRule = BnfRule,
                DefaultUnit = DefaultUnit,
                DefaultValueSequences = DefaultValueSequences,
                Flags = Flags,
                InitialValueSequence = InitialValueSequence,
                Keywords = Keywords,
                PropertyName = PropertyName,
                SizeDirection = SizeDirection,
                SerializerNodeProcessor = SerializerNodeProcessor,
                SubPropertyNames = SubProperties.Count == 0 ? null : SubProperties.Select(s => s.PropertyName).ToArray(),
                ResetPropertyNames = ResetProperties.Count == 0 ? null : ResetProperties.Select(s => s.PropertyName).ToArray(),
                ValueFlags = ValueFlags,
                ValueTypes = ValueTypes,
            };
        }

        /// <summary>
        /// Gets the <see cref="CssPropertyScope"/> that owns this <see cref="CssProperty"/>.
        /// </summary>
        public CssPropertyScope PropertyScope {
            get { return _PropertyScope; }
        }

        /// <summary>
        /// Gets the CSS property name of this <see cref="CssProperty"/>.
        /// </summary>
        public String PropertyName {
            get { return _PropertyName; }
        }

        /// <summary>
        /// Gets the display name of this <see cref="CssProperty"/>.
        /// </summary>
        public String DisplayName {
            get { return _DisplayName; }
        }

        /// <summary>
        /// Strips one leading '+' from the display name. For example, "+foo" becomes "foo".
        /// </summary>
        public String DisplayNameNoGeneratorPrefix {
            get { return _DisplayName.Length > 0 && _DisplayName[0] == '+' ? _DisplayName.Substring(1) : _DisplayName; }
        }

        public CssPropertyFlags Flags {
            get { return _Flags; }
        }

        /// <summary>
        /// Gets an inital value for this <see cref="CssProperty"/> appropriate for elements that don't define a value for this property.
        /// </summary>
        public CssSpanSequence InitialValueSequence {
            get { return _InitialValueSequence; }
        }

        /// <summary>
        /// Gets a default value for this property. Under certain conditions, certain properties can be unspecified. For example, the <c>column-rule-style</c> property is not explicitly specified, but a <c>column-rule</c> declaration does.
        /// </summary>
        public IReadOnlyList<CssSpanSequence> DefaultValueSequences {
            get { return _DefaultValueSequences; }
        }

        public CssSizeDirection SizeDirection {
            get { return _SizeDirection; }
        }

        public CssValueTypes ValueTypes {
            get { return _ValueTypes; }
        }

        public CssValueFlags ValueFlags {
            get { return _ValueFlags; }
        }

        public CssUnit DefaultUnit {
            get { return _DefaultUnit; }
        }

        public decimal DefaultIncrement {
            get {
                // Matches on the display name, so a scoped name such as "x:opacity" also gets
                // 0.01.
                if (DisplayName == "opacity") // hack for increment of 0.01
                    return 0.01M;
                // Non-integer numbers step by 0.1. Everything else, including integer numbers and
                // lengths, steps by 1.
                if ((this.ValueTypes & CssValueTypes.Number) == CssValueTypes.Number && (this.ValueFlags & CssValueFlags.Integer) == 0)
                    return 0.1M;
                return 1M;
            }
        }

        /// <summary>
        /// Gets a list of keywords unique to this property’s grammar.
        /// </summary>
        public IReadOnlyList<String> Keywords {
            get { return _Keywords; }
        }

        /// <summary>
        /// Gets a list sub-properties of this <see cref="CssProperty"/> that the parser outputs according to the grammar. The first sub-property is the shorthand property.
        /// </summary>
        public IReadOnlyList<CssProperty> SubProperties {
            get { return _SubProperties; }
        }

        public IReadOnlyList<CssProperty> ResetProperties {
            get { return _ResetProperties; }
        }

        /// <summary>
        /// Gets a list of unique keywords in this property’s grammar and all of its sub-properties’ grammars.
        /// </summary>
        public IReadOnlyList<String> KeywordsIncludingSubProperties {
            get { return _KeywordsIncludingSubProperties; }
        }

        /// <summary>
        /// Returns the <see cref="BnfRule"/> used to parse this property.
        /// </summary>
        public BnfRule BnfRule {
            get { return _BnfRule; }
        }

        public ICssSerializerNodeProcessor SerializerNodeProcessor {
            get { return _SerializerNodeProcessor; }
        }

        public BnfCompiledFunction ParserFunction {
            // Looked up by rule name on every read, with no caching. Returns null when there is no
            // grammar rule.
            get { return this.BnfRule == null ? null : this.PropertyScope.Library.GetCompiledFunction(this.BnfRule.Name); }
        }

        public override string ToString() {
            return this.ToString(CssFormatting.Default);
        }

        public String ToString(CssFormatting formatting) {
            // Formatting is ignored. Only the display name is returned, never the scoped property
            // name.
            return this.DisplayName;
        }

        public String ToString(CssFormatting formatting, CssDeclarationFlags declarationFlags) {
            // Only the prefix bits matter here. Suffix and Important flags never affect the
            // output.
            switch (declarationFlags.GetPrefix()) {
                case CssDeclarationFlags.PrefixHash:
                    return '#' + this.ToString(formatting);
                case CssDeclarationFlags.PrefixStar:
                    return '*' + this.ToString(formatting);
                case CssDeclarationFlags.PrefixEqual:
                    return '=' + this.ToString(formatting);
                default:
                    return this.ToString(formatting);
            }
        }

        /// <summary>
        /// Trims the hyphen segments that the sub-property shares with this property at the start
        /// and at the end. For example, "border" and "border-top-width" give "top-width", and
        /// "border-top" and "border-top-width" give "width". A leading '+' is removed from this
        /// name only.
        /// </summary>
        public String ShortNameForSubProperty(CssProperty subProperty) {
            if (subProperty == null) throw new ArgumentNullException("subProperty");

            String[] dn = this.DisplayName.Split('-');
            String[] sdn = subProperty.DisplayName.Split('-');
            if (dn[0].Length > 0 && dn[0][0] == '+') {
                dn[0] = dn[0].Substring(1);
            }
            // Zip stops at the shorter array, so at most min(dn, sdn) segments can match.
            Int32 leadingMatches = dn.Zip(sdn, (a, b) => new { a, b }).TakeWhile(a => a.a == a.b).Count();
            Int32 trailingMatches = dn.Reverse().Zip(sdn.Reverse(), (a, b) => new { a, b }).TakeWhile(a => a.a == a.b).Count();
            // If the leading and trailing matches overlap, the count is negative and Take returns
            // nothing. For example, "a-b" and "a-b" give an empty string.
            return String.Join("-", sdn.Skip(leadingMatches).Take(sdn.Length - leadingMatches - trailingMatches));
        }
    }
}
