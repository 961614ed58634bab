using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Skybound.Syntax
{
    /// <summary>
    /// Represents an annotation which is attached to one or more tokens.
    /// </summary>
    public abstract class SyntaxAnnotation
    {
        // Tokens that documents this annotation.
        private IReadOnlyList<Token> _Tokens;

        // Error log for any error that were encountered during the parse operation.
        private IReadOnlyList<ParseError> _Errors;

        /// <summary>
        /// Constructs a new instance of <see cref="SyntaxAnnotation"/>.
        /// </summary>
        /// <param name="tokens">Tokens that this annotation documents</param>
        /// <param name="errors">Parse errors detected while parsing this annotation, if any</param>
        protected SyntaxAnnotation(IReadOnlyList<Token> tokens, IReadOnlyList<ParseError> errors)
        {
            // Null becomes a shared empty array, so Tokens and Errors are never null.
            _Tokens = tokens ?? EmptyArray<Token>.Instance;
            _Errors = errors ?? EmptyArray<ParseError>.Instance;
        }

        /// <summary>
        /// Gets a snapshot array of the tokens that this annotation documents
        /// </summary>
        public IReadOnlyList<Token> Tokens => _Tokens;

        /// <summary>
        /// Gets a snapshot array of errors detected while parsing the annotation, if any
        /// </summary>
        public IReadOnlyList<ParseError> Errors => _Errors;

        /// <summary>
        /// Adds an error to an annotation
        /// </summary>
        /// <param name="error">Parse error to add</param>
        /// <returns>The clone of the annotation</returns>
        public SyntaxAnnotation AddError(ParseError error)
        {
            if (error == null)
                throw new ArgumentNullException("error");
            // Annotations are treated as immutable: a shallow clone receives a new error array and
            // the original is left unchanged.
            var result = (SyntaxAnnotation)this.MemberwiseClone();
            if (this._Errors.Count == 0)
            {
                result._Errors = new ParseError[] { error };
            }
            else
            {
                var errors = new ParseError[this._Errors.Count + 1];
                // Arrays and lists support a bulk CopyTo; other read-only lists are copied item by
                // item.
                if (this._Errors is IList<ParseError>)
                {
                    (this._Errors as IList<ParseError>).CopyTo(errors, 0);
                }
                else
                {
                    for (int i = 0; i < this._Errors.Count; i++)
                        errors[i] = this._Errors[i];
                }
                errors[errors.Length - 1] = error;
                result._Errors = errors;
            }
            return result;
        }

        /// <summary>
        /// Returns a clone of the annotation containing the specified tokens.
        /// </summary>
        /// <param name="tokens">Tokens to associate</param>
        /// <returns>The clone of the annotation</returns>
        protected SyntaxAnnotation SetTokens(IReadOnlyList<Token> tokens)
        {
            tokens = tokens ?? EmptyArray<Token>.Instance;
            // Equal token sequences return this unchanged, so an unchanged value keeps its
            // reference identity and no clone is made.
            if (!this._Tokens.SequenceEqual(tokens))
            {
                var result = (SyntaxAnnotation)this.MemberwiseClone();
                result._Tokens = tokens;
                return result;
            }
            else return this;
        }
    }

    /// <summary>
    /// Represents an error encountered during a parse operation.
    /// </summary>
    public sealed class ParseError
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ParseError"/> class.
        /// </summary>
        /// <param name="errorIdentity">Type of error.</param>
        /// <param name="tokenSource">Source stream that caused the error.</param>
        /// <param name="tokenOffset">Position within the source stream that caused the error.</param>
        public ParseError(ErrorIdentity errorIdentity, ITokenSource tokenSource, int tokenOffset, int tokenCount,
            params string[] messageArguments)
        {
            // The exception names "identity" though the parameter is errorIdentity.
            if (errorIdentity == null)
                throw new ArgumentNullException("identity");
            if (tokenSource == null)
                throw new ArgumentNullException("tokenSource");
            Identity = errorIdentity;
            TokenSource = tokenSource;
            TokenOffset = tokenOffset;
            TokenCount = tokenCount;
            // Null arguments become an empty array so ToString passes zero elements; the count
            // must still equal the identity's ParameterCount or formatting throws.
            MessageArguments = messageArguments ?? new string[0];
        }

        /// <summary>
        /// Gets the error type.
        /// </summary>
        public ErrorIdentity Identity { get; private set; }

        /// <summary>
        /// Gets the source stream that caused this error.
        /// </summary>
        public ITokenSource TokenSource { get; private set; }

        /// <summary>
        /// Gets the position within the source stream that caused this error.
        /// </summary>
        public int TokenOffset { get; private set; }

        /// <summary>
        /// Gets the number of tokens that caused this error.
        /// </summary>
        public int TokenCount { get; private set; }

        /// <summary>
        /// Gets the message arguments that uniquely identify this error.
        /// </summary>
        public string[] MessageArguments { get; private set; }

        /// <summary>
        /// Returns the formatted error message.
        /// </summary>
        /// <returns>Formatted error message.</returns>
        public override string ToString()
        {
            return Identity.GetFormattedMessage(MessageArguments);
        }

        /// <summary>
        /// Returns string adequate for annotated display in console applications.
        /// </summary>
        /// <returns>Annotated error message.</returns>
        public string ToConsoleString()
        {
            var result = new StringBuilder();
            var lineInfo = TokenSource.GetLineInfo(TokenOffset);
            // LinePosition is treated as 1-based, so it becomes a 0-based count of leading spaces;
            // a value of 0 would make it -1 and the string constructor would throw.
            int pos = lineInfo.LinePosition - 1;
            // Use a maximum of the number of tokens to underline unless there are no tokens.
            int length =
                Math.Max(1, TokenSource.Tokens.Skip(TokenOffset).Take(TokenCount).Sum(t => t.ValueLength));
            result.Append(this.ToString().Trim());
            result.Append(Environment.NewLine);
            // The whole source text is printed on one line, so the caret column lines up only for
            // single-line sources.
            result.Append(string.Concat(TokenSource.Tokens.Select(t => t.Value)).Trim());
            result.Append(Environment.NewLine);
            result.Append(new string(' ', pos)).Append(new string('^', length));
            result.Append(Environment.NewLine);
            return result.ToString();
        }

        // Invokes the parseMethod on the reader and determines any trailing characters at the end
        // of the stream, if any.
        internal static TResult ParseUntilEndOfStream<TResult>(Func<TokenReader, ICollection<ParseError>, TResult> parseMethod,
            TokenReader reader, ICollection<ParseError> errorLog)
        {
            // A log is always created so trailing-input errors are recorded even when the caller
            // passed none.
            if (errorLog == null)
                errorLog = new List<ParseError>();
            var result = parseMethod(reader, errorLog);
            if (!reader.EndOfStream)
            {
                // Check ahead for any remaining tokens and add an error.
                int i = reader.PeekPosition;
                errorLog.Add(new ParseError(ParseErrors.Invalid, reader, i, reader.Length - i, 
                    reader.ToArray(i, reader.Length - i).JoinTokenValues().Trim()));
            }
            return result;
        }

        internal static TResult ParseOrThrow<TResult>(Func<TokenReader, ICollection<ParseError>, TResult> parseMethod,
            TokenReader reader)
        {
            var errorLog = new List<ParseError>();
            TResult result = ParseUntilEndOfStream<TResult>(parseMethod, reader, errorLog);
            // The parse result is thrown away if any error was logged, including errors from
            // parseMethod itself.
            if (errorLog.Count > 0)
                throw new ParseException(errorLog);
            return result;
        }

        internal static TResult ParseUntilEndOfStream<TResult>(Func<TokenReader, TResult> parseMethod,
            TokenReader reader) where TResult : SyntaxAnnotation
        {
            var result = parseMethod(reader);
            // A null result gets no trailing-token error and is returned as null.
            if (result != null && !reader.EndOfStream)
            {
                // Check ahead for any remaining tokens and add an error.
                int i = reader.PeekPosition;
                // AddError returns a clone, so the cast back to TResult relies on MemberwiseClone
                // keeping the runtime type.
                return
                    (TResult)result.AddError(new ParseError(ParseErrors.Invalid, reader, i, reader.Length - i,
                        reader.ToArray(i, reader.Length - i).JoinTokenValues().Trim()));
            }
            return result;
        }

        internal static TResult ParseOrThrow<TResult>(Func<TokenReader, TResult> parseMethod,
            TokenReader reader) where TResult : SyntaxAnnotation
        {
            var result = ParseUntilEndOfStream(parseMethod, reader);
            // A null result from parseMethod is returned as null.
            if (result != null && result.Errors.Count > 0)
                throw new ParseException(result.Errors);
            return result;
        }
    }

    /// <summary>
    /// Represents a fatal exception during parse operation where the resulting document couldn't be
    /// produced.
    /// </summary>
    [Serializable]
    public sealed class ParseException : Exception
    {
        private readonly IReadOnlyList<ParseError> _ErrorLog;

        /// <summary>
        /// Initializes a new instance of the <see cref="ParseException"/> class.
        /// </summary>
        /// <param name="errorLog">Error log of issues that caused this operation to fail.</param>
        public ParseException(IReadOnlyList<ParseError> errorLog)
            : base(GetMessage(errorLog))
        {
            _ErrorLog = errorLog ?? EmptyArray<ParseError>.Instance;
        }

        /// <summary>
        /// Gets the error log of issues that caused the exception.
        /// </summary>
        public IReadOnlyList<ParseError> ErrorLog => _ErrorLog;

        private static string GetMessage(IReadOnlyList<ParseError> errorLog)
        {
            // Each error adds its console form with a caret underline after the heading line.
            var buffer = new StringBuilder("Errors occurred while parsing.");
            buffer.AppendLine();
            if (errorLog != null)
            {
                foreach (var error in errorLog)
                    buffer.AppendLine(error.ToConsoleString());
            }
            return buffer.ToString();
        }
    }
}
