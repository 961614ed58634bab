/*
 * Models the rules of a parsed CSS stylesheet as node classes built on CssNodeAnnotation, each
 * built from the parser's tokens and errors. Each concrete rule keeps its parsed parts, such as a
 * selector list, media queries, a URL or a prefix, in readonly fields. It reports through
 * SupportsChildNodes whether nested nodes may follow, and rebuilds its header text in
 * ToStringWithFormatting. Most headers start with the lower-cased at-keyword from GetAtKeyword;
 * the import rule with errors, the document rule and the unknown rule echo their raw tokens
 * instead. The page margin rule converts between its enum and keyword text with a switch and a
 * case-insensitive lookup table.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Skybound.Syntax.Css {
  /// <summary>
  /// Defines the abstract base class for a rule nested in a stylesheet.
  /// </summary>
  public abstract class CssRule : CssNodeAnnotation {
    /// <summary>
    /// Of the rules here, only CssUnknownRule passes a terminator; every other constructor leaves
    /// it null.
    /// </summary>
    protected CssRule(IReadOnlyList<Token> tokens, IReadOnlyList<ParseError> errors, SyntaxTerminator? terminator = null) : base(tokens, errors, terminator) {
    }

    /// <summary>
    /// Gets the name of the at rule in lower case.
    /// </summary>
    /// <param name="defaultKeyword">
    /// The default at keyword, which will be used when the at keyword of the rule is empty.
    /// </param>
    /// <returns>
    /// The lower-case name of the at rule.
    /// </returns>
    protected string GetAtKeyword(string defaultKeyword) {
      // First throws InvalidOperationException when no AtKeyword token exists, so only rules whose
      // tokens contain one may call this; style rules and keyframe blocks never do.
      var atRule = Tokens.First(t => t.Class == SyntaxTokenClass.AtKeyword);
      // An upper-case keyword in the source is lowered so output case is stable; an empty token
      // value falls back to the caller's default, which is always the full "@name" form.
      return atRule.ValueLength > 0 ? atRule.Value.ToLowerInvariant() : defaultKeyword;
    }
  }

  /// <summary>
  /// Defines the abstract base class for a rule that can have other rules and/or property declarations.
  /// </summary>
  public abstract class CssGroupingRule : CssRule {
    /// <summary>
    /// Media, supports and document rules derive from this and do not override SupportsChildNodes,
    /// so all of them accept nested rules.
    /// </summary>
    public CssGroupingRule(IReadOnlyList<Token> tokens, IReadOnlyList<ParseError> errors) : base(tokens, errors) {
    }

    public override Boolean SupportsChildNodes {
      get {
        return true;
      }
    }
  }

  /// <summary>
  /// Defines the abstract base class for a CSS conditional rule.
  /// </summary>
  public abstract class CssConditionRule : CssGroupingRule {
    public CssConditionRule(IReadOnlyList<Token> tokens, IReadOnlyList<ParseError> errors) : base(tokens, errors) {
    }
  }

  /// <summary>
  /// Represents a rule-set, which specifies the presentation for a selection of elements.
  /// </summary>
  public sealed class CssStyleRule : CssRule {
    private readonly CssSelectorList _SelectorList;
    private readonly CssStyleRuleFlags _Flags;

    /// <summary>
    /// Flags are stored exactly as the parser supplied them; nothing here checks them against the
    /// selector list.
    /// </summary>
    public CssStyleRule(CssSelectorList selectorList, CssStyleRuleFlags flags, IReadOnlyList<Token> tokens, IReadOnlyList<ParseError> errors) : base(tokens, errors) {
      _SelectorList = selectorList;
      _Flags = flags;
    }

    public CssSelectorList SelectorList {
      get {
        return _SelectorList;
      }
    }

    public CssStyleRuleFlags Flags {
      get {
        return _Flags;
      }
    }

    public override Boolean SupportsChildNodes {
      get {
        return true;
      }
    }

    /// <summary>
    /// All style rules share the single CssStyleRuleProcessor instance instead of each holding its
    /// own processor.
    /// </summary>
    public override ICssSerializerNodeProcessor SerializerNodeProcessor {
      get {
        return CssStyleRuleProcessor.Instance;
      }
    }

    /// <summary>
    /// The header is only the selector text; declarations are child nodes and are not part of this
    /// string.
    /// </summary>
    protected override String ToStringWithFormatting(CssFormatting formatting) {
      return SelectorList.ToString(formatting);
    }

    /// <summary>
    /// Any error identified as Missing or Invalid among this rule's errors makes this false; errors
    /// with other identities are ignored.
    /// </summary>
    public Boolean IsSelectorListValid() {
      return !Errors.Any(error => error.Identity == ParseErrors.Missing || error.Identity == ParseErrors.Invalid);
    }
  }

  /// <summary>
  /// Represents an '@' charset rule.
  /// </summary>
  public sealed class CssCharsetRule : CssRule {
    private readonly String _Charset;

    public CssCharsetRule(String charset, IReadOnlyList<Token> tokens, IReadOnlyList<ParseError> errors) : base(tokens, errors) {
      // A null charset becomes empty so Charset is never null; the header then reads "@charset "
      // with a trailing space.
      _Charset = charset ?? String.Empty;
    }

    public String Charset {
      get {
        return _Charset;
      }
    }

    public override Boolean SupportsChildNodes {
      get {
        return false;
      }
    }

    protected override String ToStringWithFormatting(CssFormatting formatting) {
      return GetAtKeyword("@charset") + " " + Charset;
    }
  }

  /// <summary>
  /// Represents an '@' import rule.
  /// </summary>
  public sealed class CssImportRule : CssRule {
    private readonly ICssSpan _Url;
    private readonly CssMediaQueryList _MediaQueryList;

    public CssImportRule(ICssSpan url, CssMediaQueryList mediaQueryList, IReadOnlyList<Token> tokens, IReadOnlyList<ParseError> errors) : base(tokens, errors) {
      _Url = url;
      _MediaQueryList = mediaQueryList;
    }

    public ICssSpan Url {
      get {
        return _Url;
      }
    }

    public CssMediaQueryList MediaQueryList {
      get {
        return _MediaQueryList;
      }
    }

    public override Boolean SupportsChildNodes {
      get {
        return false;
      }
    }

    protected override String ToStringWithFormatting(CssFormatting formatting) {
      // When parsing reported any error, the raw token text is returned unchanged so malformed
      // input is not reshaped by the formatter.
      if (Errors.Count > 0) {
        return Tokens.JoinTokenValues();
      }

      // The space is added before the URL is checked, so a missing URL leaves a trailing space;
      // with URL x.css and media list screen the result is "@import x.css screen".
      var value = GetAtKeyword("@import") + " ";
      if (Url != null) {
        value += Url.ToString(formatting);
      }
      if (MediaQueryList != null) {
        value += " " + MediaQueryList.ToString(formatting);
      }
      return value;
    }
  }

  /// <summary>
  /// Represents an '@' media conditional rule.
  /// </summary>
  public sealed class CssMediaRule : CssConditionRule {
    private readonly CssMediaQueryList _MediaQueryList;

    public CssMediaRule(CssMediaQueryList mediaQueryList, IReadOnlyList<Token> tokens, IReadOnlyList<ParseError> errors) : base(tokens, errors) {
      _MediaQueryList = mediaQueryList;
    }

    public CssMediaQueryList MediaQueryList {
      get {
        return _MediaQueryList;
      }
    }

    protected override String ToStringWithFormatting(CssFormatting formatting) {
      // A null media list still yields "@media " with its trailing space, unlike the page and
      // keyframes rules, which add the space only when a part is present.
      return GetAtKeyword("@media") + " " + (MediaQueryList == null ? String.Empty : MediaQueryList.ToString(formatting));
    }
  }

  /// <summary>
  /// Represents an '@' font face rule.
  /// </summary>
  public sealed class CssFontFaceRule : CssRule {
    public CssFontFaceRule(IReadOnlyList<Token> tokens, IReadOnlyList<ParseError> errors) : base(tokens, errors) {
    }

    public override Boolean SupportsChildNodes {
      get {
        return true;
      }
    }

    protected override String ToStringWithFormatting(CssFormatting formatting) {
      return GetAtKeyword("@font-face");
    }
  }

  /// <summary>
  /// Represents an '@' page rule.
  /// </summary>
  public sealed class CssPageRule : CssRule {
    private readonly CssPageSelector _PageSelector;

    public CssPageRule(CssPageSelector pageSelector, IReadOnlyList<Token> tokens, IReadOnlyList<ParseError> errors) : base(tokens, errors) {
      _PageSelector = pageSelector;
    }

    public CssPageSelector PageSelector {
      get {
        return _PageSelector;
      }
    }

    public override Boolean SupportsChildNodes {
      get {
        return true;
      }
    }

    protected override String ToStringWithFormatting(CssFormatting formatting) {
      // A null selector and a selector that formats to an empty string are treated alike: "@page"
      // with no trailing space, while a selector ":first" gives "@page :first".
      var selector = PageSelector == null ? String.Empty : PageSelector.ToString(formatting);
      return GetAtKeyword("@page") + (selector.Length == 0 ? String.Empty : " " + selector);
    }
  }

  /// <summary>
  /// Represents an '@' keyframes rule.
  /// </summary>
  public sealed class CssKeyframesRule : CssRule {
    private readonly ICssSpan _AnimationName;

    public CssKeyframesRule(ICssSpan animationName, IReadOnlyList<Token> tokens, IReadOnlyList<ParseError> errors) : base(tokens, errors) {
      _AnimationName = animationName;
    }

    public ICssSpan AnimationName {
      get {
        return _AnimationName;
      }
    }

    public override Boolean SupportsChildNodes {
      get {
        return true;
      }
    }

    protected override String ToStringWithFormatting(CssFormatting formatting) {
      // With animation name "spin" this gives "@keyframes spin"; without a name it gives just the
      // keyword.
      return GetAtKeyword("@keyframes") + (AnimationName == null ? String.Empty : " " + AnimationName.ToString(formatting));
    }
  }

  /// <summary>
  /// Represents a single keyframe block within an '@' keyframes rule.
  /// </summary>
  public sealed class CssKeyframeBlock : CssRule {
    private readonly CssSpanSequence _FrameValues;

    public CssKeyframeBlock(CssSpanSequence frameValues, IReadOnlyList<Token> tokens, IReadOnlyList<ParseError> errors) : base(tokens, errors) {
      // A null sequence is replaced by the shared empty sequence, so the FrameValues property is
      // not null.
      _FrameValues = frameValues ?? CssSpanSequence.Empty;
    }

    public CssSpanSequence FrameValues {
      get {
        return _FrameValues;
      }
    }

    public override Boolean SupportsChildNodes {
      get {
        return true;
      }
    }

    /// <summary>
    /// A keyframe block has no at-keyword; its header is only the frame selectors, such as "from"
    /// or "50%, 75%".
    /// </summary>
    protected override String ToStringWithFormatting(CssFormatting formatting) {
      return FrameValues == null ? String.Empty : FrameValues.ToString(formatting);
    }
  }

  /// <summary>
  /// Represents an '@' namespace rule.
  /// </summary>
  public sealed class CssNamespaceRule : CssRule {
    private readonly ICssSpan _Prefix;
    private readonly ICssSpan _NamespaceUrl;

    public CssNamespaceRule(ICssSpan prefix, ICssSpan namespaceUrl, IReadOnlyList<Token> tokens, IReadOnlyList<ParseError> errors) : base(tokens, errors) {
      _NamespaceUrl = namespaceUrl;
      _Prefix = prefix;
    }

    public ICssSpan Prefix {
      get {
        return _Prefix;
      }
    }

    public ICssSpan NamespaceUrl {
      get {
        return _NamespaceUrl;
      }
    }

    public override Boolean SupportsChildNodes {
      get {
        return false;
      }
    }

    protected override String ToStringWithFormatting(CssFormatting formatting) {
      // Prefix and URL are each optional and get a leading space only when present, so a rule with
      // only a URL prints "@namespace" followed by a space and the URL.
      return GetAtKeyword("@namespace") + (Prefix == null ? String.Empty : " " + Prefix.ToString(formatting)) + (NamespaceUrl == null ? String.Empty : " " + NamespaceUrl.ToString(formatting));
    }
  }

  /// <summary>
  /// Represents an '@' supports rule.
  /// </summary>
  public sealed class CssSupportsRule : CssConditionRule {
    private readonly CssFeatureQuery _FeatureQuery;

    public CssSupportsRule(CssFeatureQuery featureQuery, IReadOnlyList<Token> tokens, IReadOnlyList<ParseError> errors) : base(tokens, errors) {
      _FeatureQuery = featureQuery;
    }

    public CssFeatureQuery FeatureQuery {
      get {
        return _FeatureQuery;
      }
    }

    protected override String ToStringWithFormatting(CssFormatting formatting) {
      return GetAtKeyword("@supports") + (FeatureQuery == null ? String.Empty : " " + FeatureQuery.ToString(formatting));
    }
  }

  /// <summary>
  /// Represents an '@' document rule.
  /// </summary>
  public sealed class CssDocumentRule : CssGroupingRule {
    public CssDocumentRule(IReadOnlyList<Token> tokens, IReadOnlyList<ParseError> errors) : base(tokens, errors) {
    }

    /// <summary>
    /// The document rule is always printed from its raw tokens, so the formatting argument has no
    /// effect on it.
    /// </summary>
    protected override String ToStringWithFormatting(CssFormatting formatting) {
      return Tokens.JoinTokenValues();
    }
  }

  /// <summary>
  /// Represents an unknown rule.
  /// </summary>
  public sealed class CssUnknownRule : CssRule {
    private readonly Boolean _SupportsChildNodes;

    /// <summary>
    /// A rule that holds child nodes ends at its curly-brace block, and any other rule ends at a
    /// semicolon; the same flag drives SupportsChildNodes.
    /// </summary>
    public CssUnknownRule(Boolean supportsChildNodes, IReadOnlyList<Token> tokens, IReadOnlyList<ParseError> errors) : base(tokens, errors, supportsChildNodes ? SyntaxTerminator.CurlyBraces : SyntaxTerminator.Semicolon) {
      _SupportsChildNodes = supportsChildNodes;
    }

    public override Boolean SupportsChildNodes {
      get {
        return _SupportsChildNodes;
      }
    }

    /// <summary>
    /// Reformatting returns this same instance, so the unknown rule keeps its original token text
    /// whatever formatting is requested.
    /// </summary>
    public override CssNodeAnnotation Reformat(CssFormatting formatting) {
      return this;
    }

    protected override String ToStringWithFormatting(CssFormatting formatting) {
      return Tokens.JoinTokenValues();
    }
  }

  /// <summary>
  /// Represents an '@' page margin rule.
  /// </summary>
  public sealed class CssPageMarginRule : CssRule {
    private readonly CssPageMarginBox _MarginBox;

    public CssPageMarginRule(CssPageMarginBox marginBox, IReadOnlyList<Token> tokens, IReadOnlyList<ParseError> errors) : base(tokens, errors) {
      _MarginBox = marginBox;
    }

    public CssPageMarginBox MarginBox {
      get {
        return _MarginBox;
      }
    }

    public override Boolean SupportsChildNodes {
      get {
        return true;
      }
    }

    protected override String ToStringWithFormatting(CssFormatting formatting) {
      // The header comes from the enum rather than the source tokens, so the margin keyword is
      // always printed in its canonical lower-case form.
      return MarginBoxToString(MarginBox);
    }

    public static String MarginBoxToString(CssPageMarginBox pageMarginBox) {
      // Each case must match an entry in MarginBoxStrings so that a name read by TryGetMarginBox
      // prints back the same way.
      switch (pageMarginBox) {
        case CssPageMarginBox.TopLeftCorner: {
          return "@top-left-corner";
        }
        case CssPageMarginBox.TopLeft: {
          return "@top-left";
        }
        case CssPageMarginBox.TopCenter: {
          return "@top-center";
        }
        case CssPageMarginBox.TopRight: {
          return "@top-right";
        }
        case CssPageMarginBox.TopRightCorner: {
          return "@top-right-corner";
        }
        case CssPageMarginBox.LeftTop: {
          return "@left-top";
        }
        case CssPageMarginBox.LeftMiddle: {
          return "@left-middle";
        }
        case CssPageMarginBox.LeftBottom: {
          return "@left-bottom";
        }
        case CssPageMarginBox.RightTop: {
          return "@right-top";
        }
        case CssPageMarginBox.RightMiddle: {
          return "@right-middle";
        }
        case CssPageMarginBox.RightBottom: {
          return "@right-bottom";
        }
        case CssPageMarginBox.BottomLeftCorner: {
          return "@bottom-left-corner";
        }
        case CssPageMarginBox.BottomLeft: {
          return "@bottom-left";
        }
        case CssPageMarginBox.BottomCenter: {
          return "@bottom-center";
        }
        case CssPageMarginBox.BottomRight: {
          return "@bottom-right";
        }
        case CssPageMarginBox.BottomRightCorner: {
          return "@bottom-right-corner";
        }
      }
      // Any value without a case, such as an undefined enum value, yields an empty header.
      return String.Empty;
    }

    public static Boolean TryGetMarginBox(String marginBoxName, out CssPageMarginBox result) {
      return MarginBoxStrings.TryGetValue(marginBoxName, out result);
    }

    /// <summary>
    /// A box added here needs a matching case in MarginBoxToString, and the reverse, or names and
    /// enum values stop converting back and forth.
    /// </summary>
    private static readonly Dictionary<String, CssPageMarginBox> MarginBoxStrings = new Dictionary<String, CssPageMarginBox>(StringComparer.OrdinalIgnoreCase) {
      {"@top-left-corner", CssPageMarginBox.TopLeftCorner},
      {"@top-left", CssPageMarginBox.TopLeft},
      {"@top-center", CssPageMarginBox.TopCenter},
      {"@top-right", CssPageMarginBox.TopRight},
      {"@top-right-corner", CssPageMarginBox.TopRightCorner},
      {"@left-top", CssPageMarginBox.LeftTop},
      {"@left-middle", CssPageMarginBox.LeftMiddle},
      {"@left-bottom", CssPageMarginBox.LeftBottom},
      {"@right-top", CssPageMarginBox.RightTop},
      {"@right-middle", CssPageMarginBox.RightMiddle},
      {"@right-bottom", CssPageMarginBox.RightBottom},
      {"@bottom-left-corner", CssPageMarginBox.BottomLeftCorner},
      {"@bottom-left", CssPageMarginBox.BottomLeft},
      {"@bottom-center", CssPageMarginBox.BottomCenter},
      {"@bottom-right", CssPageMarginBox.BottomRight},
      {"@bottom-right-corner", CssPageMarginBox.BottomRightCorner},
    };
  }
}
