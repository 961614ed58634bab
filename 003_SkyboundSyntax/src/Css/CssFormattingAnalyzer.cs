using System;
using System.Linq;

namespace Skybound.Syntax.Css {
  /// <summary>
  /// Gathers style votes in one forward pass over the tokens, then turns them into a CssFormatting.
  /// A "Score" field counts votes for one style; a "Delta" field is raised for one style and
  /// lowered for the other, so its sign picks the winner.
  /// </summary>
  public class CssFormattingAnalyzer {

    private readonly Token[] Tokens;
    private Int32 Index;

    public readonly Int32[] IndentScores = new Int32[7];
    public readonly Int32[] WrappingSelectorScores = new Int32[5];
    public readonly Int32[] NonWrappingSelectorScores = new Int32[5];
    public Int32 UnixLineEndingScore;
    public Int32 WindowsLineEndingScore;
    public Int32 HtmlUpperCaseDelta;
    public Int32 OpenBraceOnSameLineScore;
    public Int32 OpenBraceOnNextLineScore;
    public Int32 DeclarationsOnSameLineDelta;
    public Int32 ExtraLineBetweenBlockRulesDelta;
    public Int32 OneSelectorPerLineScore;
    public Boolean InAtKeyword;


    /// <summary>
    /// Private so that callers go through Analyze, which runs both passes on a fresh instance.
    /// </summary>
    private CssFormattingAnalyzer(Token[] tokens) {
      this.Tokens = tokens;
    }


    public static CssFormatting Analyze(Token[] tokens) {
      if (tokens == null) {
        throw new ArgumentNullException("tokens");
      }

      // Each call gets a new analyzer because every counter, Index and InAtKeyword live on the
      // instance.
      var analyzer = new CssFormattingAnalyzer(tokens);
      analyzer.AnalyzeTokens();
      return analyzer.CalculateFormatting();

    }


    private void AnalyzeTokens() {

      // The loop stops one token short of the end, so the last token is never examined. This lets
      // the handlers read Tokens[Index + 1] without a bounds check.
      Index = 0;

      // We're analyzing condensed CSS syntax by comparing neighboring tokens.
      while (Index < Tokens.Length - 1) {

        var token = Tokens[Index];

        // Whitespace indexing and line ending analysis
        if (token.Class == TokenClass.WhiteSpace) {
          AnalyzeWhiteSpaceLineEndings();
          AnalyzeWhiteSpaceIndent();
          AnalyzeWhiteSpaceThenOpenBrace();
        }

        // HTML element name case checking
        else if (token.Class == SyntaxTokenClass.Ident) {
          AnalyzeIdent();
        }

        // Note when we might be in the middle of an at-keyword
        else if (token.Class == SyntaxTokenClass.AtKeyword) {
          InAtKeyword = true;
        }
        else if (token.Value == ";") {
          InAtKeyword = false;
        }

        // Search for open and close braces that fit the two supported use cases
        // 1. Single-line declarations (open brace directly followed by ident, then ":")
        // 2. Empty declarations (open then close brace without special handling of whitespace)
        else if (token.Value == "{") {
          AnalyzeOpenBrace();
        }
        else if (token.Value == "}") {
          AnalyzeCloseBrace();
        }

        Index++;
      }

    }


    private void AnalyzeWhiteSpaceLineEndings() {
      String whiteSpace = Tokens[Index].Value;

      // Because whitespace tokens are concatinated and individual line ending 
      // differences are not significant enough to determine an overall line 
      // ending style, we need to check if a single whitespace contains a 
      // mixture of line endings and will keep track of those independently
      for (Int32 n = 0; n < whiteSpace.Length; n++) {
        // Only '\n' is counted, and a preceding '\r' makes it a Windows ending. For example
        // "\r\n\n" gives one Windows vote and one Unix vote.
        switch (whiteSpace[n]) {
          case '\n':
            if (n > 0 && whiteSpace[n - 1] == '\r') {
              WindowsLineEndingScore++;
            }
            else {
              UnixLineEndingScore++;
            }
            break;
        }
      }

    }


    private void AnalyzeWhiteSpaceIndent() {

      String whiteSpace = Tokens[Index].Value;

      // Scan for new lines by looping manually instead of using string.IndexOf because
      // we want to calculate the index using single characters instead of a complete string '\n';
      Int32 post;
      // Only the first newline matters. The loop stops before the last character, so a newline at
      // the very end of the token returns early: no indentation text follows it.
      for (post = 0; post < whiteSpace.Length - 1; post++) {
        if (whiteSpace[post] == '\n') {
          break;
        }
      }

      // New lines where not found
      if (post >= whiteSpace.Length - 1) {
        return;
      }

      // Note that we don't need to worry about \r\n line ending here because 
      // we only look for \n (we don't rely on \n or \r\n specifically)
      String lineStart = whiteSpace.Substring(post + 1);

      // One tab, two tabs, or a third tab all add 2 to the tab score. A tab followed by something
      // else in the second or third position adds nothing.
      if (lineStart[0] == '\t') {
        if (lineStart.Length < 2 || lineStart[1] == '\t') {

          if (lineStart.Length < 3 || lineStart[2] == '\t') {
            IndentScores[0] += 2;
            return;
          }

        }
      }
      else if (lineStart[0] == ' ') {

        // Trim out subsequent trailing spaces
        for (Int32 n = 1; n < lineStart.Length; n++) {
          if (lineStart[n] != ' ') {
            lineStart = lineStart.Substring(0, n);
            break;
          }
        }


        // Record which spacing was detected
        switch (lineStart.Length) {
          case 1:
            IndentScores[1] += 2;
            break;
          case 2:
            IndentScores[2] += 2;
            break;
          case 3:
            IndentScores[3] += 2;
            break;
          case 4:
            // Four spaces also give one weak vote to two spaces, because four-space lines also
            // appear at the second level of a two-space indent.
            IndentScores[2]++;
            IndentScores[4] += 2;
            break;
          case 5:
            IndentScores[5] += 2;
            break;
          case 6:
            IndentScores[6] += 2;
            break;

          // Longer runs give single votes to each divisor they fit. For example 8 spaces give one
          // vote each to 2 and 4, 12 spaces give one vote each to 2, 4 and 6, and 9 spaces give
          // one vote to 3.
          default:

            // Attempt to deconstruct the whitespace to a common divisor
            // This is not exhausitive
            if (lineStart.Length % 2 == 0) {
              IndentScores[2]++;
            }
            else if (lineStart.Length % 3 == 0) {
              IndentScores[3]++;
            }

            if (lineStart.Length % 5 == 0) {
              IndentScores[5] += 1;
            }

            if (lineStart.Length % 4 == 0) {
              if (lineStart.Length % 2 == 0) {
                IndentScores[4] += 1;
              }
              else {
                IndentScores[4] += 2;
              }
            }

            if (lineStart.Length % 6 == 0) {
              IndentScores[6] += 1;
            }

            break;
        }
      }
    }


    private void AnalyzeWhiteSpaceThenOpenBrace() {

      // Note that the regex guarantees that there is a token after the whitespace,
      // so we don't need to check that Index is within bounds.
      // Also note that the previous token can never be whitespace because
      // the regex uses NOT backtracking thus the whitespace token is always maximized.

      // Make sure the next token is an open brace at all
      if (Tokens[Index + 1].Value == "{") {

        // Infer the brace position
        if (Tokens[Index].Value.Contains('\n')) {
          OpenBraceOnNextLineScore++;
        }
        else if (Index < Tokens.Length - 2 && Tokens[Index + 2].Value.Contains('\n')) {
          OpenBraceOnSameLineScore++;
        }
      }
    }


    private void AnalyzeIdent() {

      // Read ahead and determine the type name
      String typeName = Tokens[Index].Value;

      // Determine if the selector name looks like a known element
      Int32 sortIndex = Array.BinarySearch(CssSelector.KnownTagNames, typeName, StringComparer.OrdinalIgnoreCase);
      if (sortIndex >= 0) {

        // Count the casing for each selector type element
        if (typeName == typeName.ToUpperInvariant())
          HtmlUpperCaseDelta++;
        else
          HtmlUpperCaseDelta--;
      }

    }


    private void AnalyzeOpenBrace() {

      // Break out now if we can't do anything
      if (Index >= Tokens.Length - 4) {
        return;
      }

      // If we're in the middle of an at-keyword, there's no need to analyze open braces
      if (InAtKeyword) {
        // The first brace after an at-keyword (such as @media) is skipped and clears the flag, so
        // the rule braces nested inside it are still analyzed.
        InAtKeyword = false;
      }

      else {

        // Analyze single-line declarations OR CSS Nano single-line declarations (like :hover{color:orange})
        if (((Tokens[Index + 1].Class == TokenClass.WhiteSpace && !Tokens[Index + 1].Value.Contains('\n') && Tokens[Index + 2].Class == SyntaxTokenClass.Ident && Tokens[Index + 3].Value == ":") ||
            (Tokens[Index + 1].Class == SyntaxTokenClass.Ident && Tokens[Index + 2].Value == ":")) &&
            Index >= 1 && Tokens[Index - 1].Class == TokenClass.WhiteSpace && !Tokens[Index - 1].Value.Contains('\n')) {
          DeclarationsOnSameLineDelta++;
        }
        else {
          DeclarationsOnSameLineDelta--;
        }

        // Attempt to guess the selector line lengths for future declarations

        // Evaluate selectors by going backwards to the last closing brace or semi-colon
        // and counting the characters used for selectors (but not white-spaces OR commas)
        Int32 lineLength = 0;
        Int32 selectorLength = 0;
        Int32 wrappingState = 0;
        Boolean previousSelectorWasOnNewLine = false;

        // Walks backwards over the selector text until the previous rule boundary or the start of
        // the token list.
        for (Int32 n = Index - 1; n >= 0; n--) {

          // Check for a reason to end our evaluation (because we're in a new selector)
          if (Tokens[n].Value == "}" || Tokens[n].Value == "{" || Tokens[n].Value == ";") {

            // CSS white-space strategy 1
            // All declarations are indented:
            //
            //    selector {
            //      property: value;
            //    }
            //
            // Line wrapping occurs at a consistent number of characters:
            //
            //    selector,
            //    selector2 {
            //      property: value;
            //    }
            if (wrappingState == 2 && lineLength > 40) {
              if (lineLength < 80) {
                WrappingSelectorScores[0]++;
              }
              else if (lineLength < 100) {
                WrappingSelectorScores[1]++;
              }
              else if (lineLength < 120) {
                WrappingSelectorScores[2]++;
              }
              else if (lineLength < 140) {
                WrappingSelectorScores[3]++;
              }
              else {
                WrappingSelectorScores[4]++;
              }
            }

            // CSS white-space strategy 2
            // Rules are NOT separated by > 1 new-lines:
            //
            //   selector, selector2 { property: value; }
            else if (wrappingState < 2) {
              if (lineLength >= 160) {
                NonWrappingSelectorScores[4]++;
              }
              else if (lineLength >= 140) {
                NonWrappingSelectorScores[3]++;
              }
              else if (lineLength >= 120) {
                NonWrappingSelectorScores[2]++;
              }
              else if (lineLength >= 100) {
                NonWrappingSelectorScores[1]++;
              }
              else if (lineLength >= 80) {
                NonWrappingSelectorScores[0]++;
              }
            }

            break;
          }


          // Any token holding a newline counts, including comments and whitespace.
          if (Tokens[n].Value.Contains('\n')) {

            // NOTE: This does not work if the opening brace was the last token on a line; but 
            // that unlikely because its against all white-space formatting guidelines
            if (n < Index - 1 && selectorLength > 0) {

              // Make note that the current selector is fully on a new line and is not a 
              // sub-selector of a previous line
              if (wrappingState == 0) {
                wrappingState = 1;
              }

              // Only count the max length once per selector list
              if (!previousSelectorWasOnNewLine) {
                // lineLength keeps the longest selector line seen so far.
                lineLength = Math.Max(selectorLength, lineLength);
              }

              previousSelectorWasOnNewLine = false;
              selectorLength = 0;
            }

            continue;
          }


          // Comma detection
          if (Tokens[n].Value == ",") {
            // A zero length means the comma ends its line, as in "a,\n  b {", where the newline
            // was crossed just before reaching the comma.
            if (selectorLength == 0) {
              previousSelectorWasOnNewLine = true;
              OneSelectorPerLineScore++;
            }
            else {
              previousSelectorWasOnNewLine = false;
              OneSelectorPerLineScore--;
            }
          }

          if (wrappingState == 1) {
            switch (Tokens[n].Class) {
              case var c when c == TokenClass.WhiteSpace || c == TokenClass.Comment:
                break;
              default:
                wrappingState = 2;
                break;
            }
          }


          // Don't count the characters in comments when considering line length
          switch (Tokens[n].Class) {
            case var c when c == TokenClass.Comment:
              break;
            default:
              // Whitespace and commas are included in the length too; only comments are excluded.
              selectorLength += Tokens[n].Value.Length;
              break;
          }
        }
      }
    }


    private void AnalyzeCloseBrace() {

      // Break out now if we can't do anything
      // NOTE: Its possible for close braces to be the last token (after we've already missed 
      //       the opening brace and bounds check in AnalyzeOpenBrace) and this is why we break here.
      if (Index >= Tokens.Length - 4) {
        return;
      }

      // Make sure we are checking an empty block declaration
      if (Tokens[Index + 1].Class == TokenClass.WhiteSpace) {

        // Check if there are more than one lines of white space between this block 
        // declaration and the next block declaration
        Token whiteSpace = Tokens[Index + 1];
        Int32 lineCount = 0;
        for (Int32 n = 0; n < whiteSpace.ValueLength; n++) {
          if (whiteSpace.Value[n] == '\n') {
            lineCount++;

            // Stop counting after two lines because we won't have to strip or count them
            if (lineCount == 2) {
              break;
            }
          }
        }

        if (lineCount == 2) {
          ExtraLineBetweenBlockRulesDelta++;
        }
        else {
          ExtraLineBetweenBlockRulesDelta--;
        }
      }

      // Check if an empty block declaration begins on a new line
      if (Tokens[Index + 1].Class == TokenClass.WhiteSpace) {
        // When the token before "}" is not newline-bearing whitespace, the block closes on the
        // same line as its content. That counts as a vote for same-line declarations.
        if (Index > 0 && (Tokens[Index - 1].Class != TokenClass.WhiteSpace || !Tokens[Index - 1].Value.Contains('\n'))) {
          DeclarationsOnSameLineDelta++;
        }
        else {
          DeclarationsOnSameLineDelta--;
        }
      }
    }


    private CssFormatting CalculateFormatting() {

      CssFormatting formatting = CssFormatting.Default;


      // Check line ending detection and significance

      // The reason why the line ending has to have a greater significance than 1/1000 tokens
      // is because declarations inside of <style></style> tags is always \n line endings,
      // so even if a large CSS has \r\n line endings it might still appear to have \n
      // line endings unless the line ending check is isolated
      formatting.RemoveWhiteSpace = Tokens.Length > 0 && (Decimal)(UnixLineEndingScore + WindowsLineEndingScore) / (Decimal)Tokens.Length < (Decimal).001;

      // On a tie the value from CssFormatting.Default is kept. The same holds for the case and
      // brace checks below.
      if (UnixLineEndingScore != WindowsLineEndingScore) {
        formatting.LineEnding = (UnixLineEndingScore > WindowsLineEndingScore) ? CssFormattingLineEnding.Unix : CssFormattingLineEnding.Windows;
      }

      if (HtmlUpperCaseDelta != 0) {
        formatting.HtmlElementCase = (HtmlUpperCaseDelta > 0) ? CssFormattingCase.Upper : CssFormattingCase.Lower;
      }

      if (OpenBraceOnNextLineScore != OpenBraceOnSameLineScore) {
        formatting.OpenBraceOnSameLine = OpenBraceOnNextLineScore < OpenBraceOnSameLineScore;
      }


      // Save processing time if we know we can ignore whitespace and newline detection
      // This is probably colorized css or something where it might be useful to have
      // the original formatting anyway.
      if (!formatting.RemoveWhiteSpace) {
        formatting.SelectorLineLength = CalculateSelectorLineLength();
        formatting.Indent = CalculateIndent();
        formatting.ExtraLineBetweenBlockRules = ExtraLineBetweenBlockRulesDelta > 0;
        formatting.ExtraLineAfterImports = CalculateExtraLineAfterImports();
        formatting.DeclarationsOnSameLine = DeclarationsOnSameLineDelta > 0;
        formatting.OneSelectorPerLine = OneSelectorPerLineScore > 0;

      }

      return formatting;
    }


    private Boolean CalculateExtraLineAfterImports() {

      var hasExtraLine = false;
      var hasImports = false;

      for (var n = 0; n < Tokens.Length; n++) {

        var token = Tokens[n];

        if (token.Value == "@import" || token.Value == "@charset" || token.Value == "@namespace") {

          hasImports = true;
          hasExtraLine = false;

          // Skip ahead to ;
          for (; n < Tokens.Length && Tokens[n].Value != ";"; n++) { }
        }
        else if (token.Class == TokenClass.WhiteSpace && token.Value.Contains('\n')) {

          // Count line endings and if there's more than one line ending, 
          // we're dealing with an extra line between rules or classes
          var index = token.Value.IndexOf('\n');
          // True when one whitespace token holds at least two newlines, i.e. a blank line.
          if (index >= 0 && token.Value.IndexOf('\n', index + 1) > index) {
            hasExtraLine = true;
          }
        }
        else if (token.Class != TokenClass.WhiteSpace && token.Class != TokenClass.Comment) {
          break;
        }
      }

      return hasImports && hasExtraLine;
    }


    private Int32 CalculateSelectorLineLength() {

      var selectorLineLength = 0;

      // First determine which line wrapping strategy to use

      // Check if the last N scores are all 0
      var lastMaxScoreIndex = WrappingSelectorScores.Length - WrappingSelectorScores.Reverse().TakeWhile(f => f == 0).Count();
      if (lastMaxScoreIndex > 0) {

        // Calculate a stronger indicator by combining the last max score with the 
        // sum of the remaining non-wrapping scores
        var finalRatio = WrappingSelectorScores[lastMaxScoreIndex - 1] - NonWrappingSelectorScores.Skip(lastMaxScoreIndex - 1).Sum();

        // If the sums for the wrapped and non-wrapped scores are strong, use the wrapped scores
        if (finalRatio > 0) {
          selectorLineLength = 60 + (lastMaxScoreIndex * 20);
        }
      }

      return selectorLineLength;
    }


    private CssFormattingIndent CalculateIndent() {

      // We always want to default to no indenting declarations,
      // so we set this here instead of initializing it to the default constructed value
      var indent = CssFormattingIndent.None;

      // When we encounter a tie, we always want to use the 
      // larger score from the beginning of the enum
      // because the array matches the enum values 1:1
      var largestCount = 0;

      for (var n = 0; n < IndentScores.Length; n++) {
        // The strict ">" keeps the lowest index on a tie. If every score is zero, the result is
        // None.
        if (IndentScores[n] > largestCount) {

          // Remap the first index to the formatting indent enum
          indent = (CssFormattingIndent)((n == 0) ? 7 : n);

          largestCount = IndentScores[n];
        }
      }

      return indent;
    }

  }  // cls
}  // ns
