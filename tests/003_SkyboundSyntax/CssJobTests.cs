/*
 * Exercises CSS parsing, annotation, error reporting, shorthand handling and serialization.
 * CssAnnotator.ParseAndAnnotate returns a SyntaxNode tree: top-level children are rules, and their
 * children are declarations or nested rules. Each node carries a CssNodeAnnotation, which Ann
 * reads and which the tests inspect for rule types, selector parts, errors and sub-properties.
 * Output is produced with ToCssString or CssStringSerializer under CssFormatting settings.
 */
using System.Linq;
using Skybound.Syntax;
using Skybound.Syntax.Css;
using Xunit;

namespace Skybound.Tests.Syntax
{
	public class CssJobTests
	{
		/// <summary>
		/// A node whose annotation has another type makes the cast throw.
		/// </summary>
		static CssNodeAnnotation Ann(SyntaxNode node) => (CssNodeAnnotation)node.GetAnnotation(typeof(CssNodeAnnotation));

		/// <summary>
		/// Default formatting except for "\n" line endings, so expected strings can be written with
		/// \n.
		/// </summary>
		static readonly CssFormatting Unix = CssFormatting.Default.Update(lineEnding: CssFormattingLineEnding.Unix);

		[Fact]
		public void StyleSheetParsesAndWalks()
		{
			var root = CssAnnotator.ParseAndAnnotate(
				"ul li.a > #b[href^=\"x\"]:hover + p ~ em { font: bold 12px/1.5 Arial, serif; background: #fff url(a.png) no-repeat; margin: 0 auto }\n" +
				"@media screen and (min-width: 600px) { p { color: red } }\n" +
				"@font-face { font-family: \"My Font\"; src: url(a.woff) format(\"woff\") }\n" +
				"@page :first { size: A4 portrait; margin: 2cm }");

			// One child per rule, in source order.
			var rules = root.ChildNodes.Select(Ann).ToArray();
			Assert.Equal(new[] { typeof(CssStyleRule), typeof(CssMediaRule), typeof(CssFontFaceRule), typeof(CssPageRule) }, rules.Select(r => r.GetType()));
			// Gathers annotations from the rules, their children and their grandchildren,
			// including the rule nested in @media, and requires every one to be free of errors.
			Assert.All(root.ChildNodes.SelectMany(r => r.ChildNodes.Concat(r.ChildNodes.SelectMany(c => c.ChildNodes))).Select(Ann).Concat(rules), a => Assert.Empty(a.Errors));

			// Combinators are parts in their own right, so "li.a" gives Ident then ClassName, and
			// [href^="x"] gives a single AttributePrefix part.
			var parts = ((CssStyleRule)rules[0]).SelectorList.Selectors.Single().Parts.Select(p => p.PartType).ToArray();
			Assert.Equal(new[] { CssSelectorPartType.Ident, CssSelectorPartType.CombinatorDescendant, CssSelectorPartType.Ident, CssSelectorPartType.ClassName, CssSelectorPartType.CombinatorChild,
				CssSelectorPartType.Id, CssSelectorPartType.AttributePrefix, CssSelectorPartType.PseudoClass, CssSelectorPartType.CombinatorNextSibling, CssSelectorPartType.Ident,
				CssSelectorPartType.CombinatorFollowingSibling, CssSelectorPartType.Ident }, parts);

			// The font shorthand expands into six longhands in a fixed order, including ones it
			// never names. Index 2 holds "bold", index 4 holds the line height after the slash,
			// and index 5 holds the family list.
			var font = (CssStyleDeclaration)Ann(root.ChildNodes[0].ChildNodes[0]);
			Assert.Equal(new[] { "font-style", "font-variant", "font-weight", "font-size", "line-height", "font-family" }, font.SubPropertyDeclarations.Select(d => d.CssProperty.DisplayName));
			Assert.Equal("bold", font.SubPropertyDeclarations[2].SpanSequence.ToString());
			Assert.Equal("1.5", font.SubPropertyDeclarations[4].SpanSequence.ToString());
			Assert.Equal("Arial, serif", font.SubPropertyDeclarations[5].SpanSequence.ToString());

			// "screen and (min-width: 600px)" splits into a media type and one expression.
			var query = ((CssMediaRule)rules[1]).MediaQueryList.MediaQueries.Single();
			Assert.Equal("screen", query.MediaType);
			Assert.Equal("min-width", query.MediaExpressions.Single().Property.PropertyName);
			Assert.Equal(":first", ((CssPageRule)rules[3]).PageSelector.PseudoPages.Single());
			Assert.Equal("size", ((CssStyleDeclaration)Ann(root.ChildNodes[3].ChildNodes[0])).CssProperty.PropertyName);

			// The nth-child argument stays one part, "10n+1", and is not split into numbers.
			var nth = (CssStyleRule)Ann(CssAnnotator.ParseAndAnnotate("li:nth-child(10n+1) { color: red }").ChildNodes[0]);
			Assert.Equal("10n+1", nth.SelectorList.Selectors.Single().Parts.Last().ArgumentList.Single().Parts.Single().Value);
		}

		[Fact]
		public void ErrorsAreAnnotatedAndTheRestParses()
		{
			// Each of the first three rules is broken in a different way, and the last one is
			// valid.
			var root = CssAnnotator.ParseAndAnnotate(
				"p { colour: red; width: red; color: blue }\n" +
				"a > > b { color: red }\n" +
				"li:nth-child(x), p:foo { color: red }\n" +
				"em { color: green }");

			var decls = root.ChildNodes[0].ChildNodes.Select(n => (CssStyleDeclaration)Ann(n)).ToArray();
			// An unknown property and a value of the wrong type each add one error to their own
			// declaration, and the next declaration is not affected.
			Assert.Same(CssStyleDeclarationErrors.PropertyUnknown, decls[0].Errors.Single().Identity);
			Assert.Same(CssStyleDeclarationErrors.PropertyValueInvalid, decls[1].Errors.Single().Identity);
			Assert.Empty(decls[2].Errors);

			var broken = (CssStyleRule)Ann(root.ChildNodes[1]);
			// A doubled combinator is a parse error that makes the rule's selector list invalid.
			Assert.Same(ParseErrors.Invalid, broken.Errors.Single().Identity);
			Assert.False(broken.IsSelectorListValid());

			var unknown = (CssStyleRule)Ann(root.ChildNodes[2]);
			// An unparsable nth-child argument and an unknown pseudo-class are reported in this
			// order, yet the selector list still counts as valid.
			Assert.Equal(new[] { CssSelectorErrors.PseudoClassArgumentInvalid, (ErrorIdentity)CssSelectorErrors.PseudoClassUnknown }, unknown.Errors.Select(e => e.Identity));
			Assert.True(unknown.IsSelectorListValid());

			// Errors in earlier rules do not spill into the following rule or its declaration.
			Assert.Empty(Ann(root.ChildNodes[3]).Errors);
			Assert.Empty(Ann(root.ChildNodes[3].ChildNodes[0]).Errors);

			// Spaces inside url( ) are accepted.
			var url = CssAnnotator.ParseAndAnnotate("p { background: url( a.png ) no-repeat }");
			Assert.Empty(Ann(url.ChildNodes[0].ChildNodes[0]).Errors);
		}

		[Fact]
		public void ShorthandsSplitAndPageMarginBoxesHoldContent()
		{
			var root = CssAnnotator.ParseAndAnnotate(
				"p { background: url(a.png), url(b.png) red; font: caption }\n" +
				"@page :first { @top-center { content: \"Title\" } }");

			var background = (CssStyleDeclaration)Ann(root.ChildNodes[0].ChildNodes[0]);
			// The comma-separated layers stay together as background-image, and the colour becomes
			// background-color.
			Assert.Equal("background-image: url(a.png), url(b.png);background-color: red;", background.SerializeSubProperties(Unix));
			// The system font keyword can't be split into sub-properties.
			Assert.False(((CssStyleDeclaration)Ann(root.ChildNodes[0].ChildNodes[1])).CanSerializeSubProperties());

			// The path goes rule, then the @top-center margin box, then its declaration.
			var content = (CssStyleDeclaration)Ann(root.ChildNodes[1].ChildNodes[0].ChildNodes[0]);
			Assert.Equal("content", content.CssProperty.PropertyName);
			Assert.Empty(content.Errors);

			var boxes = CssAnnotator.ParseAndAnnotate("p { background-image: url(a.png); background-origin: content-box; background-clip: padding-box }").ChildNodes[0].ChildNodes.Select(n => (CssStyleDeclaration)Ann(n)).ToArray();
			// Starting at index 0, the three longhands merge into a single background declaration,
			// whose text is in InsertText.
			Assert.Equal("background: url(a.png) content-box padding-box", CssStyleDeclaration.MergeShorthand(boxes, 0, Unix).InsertText);
		}

		[Fact]
		public void FormattingSettingsChangeOutput()
		{
			var root = CssAnnotator.ParseAndAnnotate("DIV > p, A { color: #ABCDEF }");

			// Under default formatting the brace goes on its own line, a tab is used for indent,
			// element names are upper-cased and hex case is kept.
			Assert.Equal("DIV > P, A\n{\n\tcolor: #ABCDEF;\n}\n", root.ToCssString(Unix));
			Assert.Equal("div > p,\r\na {\r\n  color: #abcdef;\r\n}\r\n", root.ToCssString(Unix.Update(htmlElementCase: CssFormattingCase.Lower, hexColorCodeCase: CssFormattingCase.Lower,
				indent: (CssFormattingIndent)2, lineEnding: CssFormattingLineEnding.Windows, openBraceOnSameLine: true, oneSelectorPerLine: true)));
			// Compressed output drops spaces around combinators, after colons and between rules,
			// and still keeps hex case.
			Assert.Equal("div>p,a{color:#ABCDEF;}", root.ToCssString(CssFormatting.Compressed));
			// Spaces after commas inside function arguments are dropped as well.
			Assert.Equal("p{background-image:repeating-linear-gradient(to right,red,blue);}",
				CssAnnotator.ParseAndAnnotate("p { background-image: repeating-linear-gradient(to right, red, blue) }").ToCssString(CssFormatting.Compressed));
		}

		[Fact]
		public void ClearfixAddsRulesForClearfixableSelectors()
		{
			var root = CssAnnotator.ParseAndAnnotate("/*[clearfix]*/\n.row, .x:after { float: left }");
			var text = new CssStringSerializer(Unix).SerializeToString(SyntaxNodeTransformation.PrepareForSave(root.ToSerializerNode()));

			Assert.StartsWith("/*+clearfix {*/\n.row:after\n{\n\tcontent: \".\";\n\tdisplay: block;\n\theight: 0;\n\tclear: both;\n\tvisibility: hidden;\n\tfont-size: 0;\n}\n" +
				".row\n{\n\tdisplay: block;\n\t*height: 1px;\n}\n/*+}*/\n", text);
			Assert.DoesNotContain(".x:after:after", text);
		}
	}
}
