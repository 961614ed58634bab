using System;
using System.Collections.Generic;

namespace Skybound.Syntax
{
    /// <summary>
    /// Uniquely describes and formats an error.
    /// </summary>
    public abstract class ErrorIdentity
    {
        // Name of the error type.
        private string _Name;

        // Message format to use if a localized message can not be determined.
        private string _DefaultMessage;

        /// <summary>
        /// Initializes a new instance of the <see cref="ErrorIdentity"/> class.
        /// </summary>
        /// <param name="name">Name of the error.</param>
        /// <param name="defaultMessage">Message to use if localized message can't be found, and message formatting.</param>
        protected ErrorIdentity(string name, string defaultMessage)
        {
            // Both values are required, so Name and DefaultMessage are never null or empty
            // afterwards.
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("name");
            if (string.IsNullOrEmpty(defaultMessage))
                throw new ArgumentException("defaultMessage");
            _Name = name;
            _DefaultMessage = defaultMessage;
        }

        /// <summary>
        /// Gets the number of parameters expected for this error message.
        /// </summary>
        public abstract int ParameterCount { get; }

        /// <summary>
        /// Gets the name of the error.
        /// </summary>
        public string Name => _Name;

        /// <summary>
        /// Gets the message to use if <see cref="LocalizedMessage"/> is empty.
        /// </summary>
        public string DefaultMessage => _DefaultMessage;

        /// <summary>
        /// Gets the error message in the current language.
        /// </summary>
        public string LocalizedMessage => DefaultMessage;

        /// <summary>
        /// Returns a formatted message.  The number of arguments passed depends on the error type.
        /// </summary>
        /// <returns>Formatted message.</returns>
        public string GetFormattedMessage(params string[] args)
        {
            string messageFormat = LocalizedMessage;
            // The count is checked before the null test below, so a null args throws
            // NullReferenceException here rather than reaching that test.
            if (args.Length != ParameterCount)
            {
                throw new ArgumentException("args must have exactly " + ParameterCount + " elements.");
            }
            // With no arguments the format is returned untouched, so a literal brace in a
            // zero-argument message needs no escaping.
            if (args == null || args.Length == 0)
            {
                return messageFormat;
            }
            // string.Format throws FormatException if the message has a placeholder above
            // ParameterCount-1 or braces that are not escaped.
            return string.Format(messageFormat ?? DefaultMessage, args);
        }
    }

    /// <summary>
    /// Describes an error with no message arguments.
    /// </summary>
    public sealed class ErrorIdentity0 : ErrorIdentity
    {
        // Cached instance of ErrorWithArguments.
        private ErrorWithArguments _Arguments;

        /// <summary>
        /// Initializes a new instance of the <see cref="ErrorIdentity0"/> class.
        /// </summary>
        /// <param name="name">Name of the error.</param>
        /// <param name="defaultMessage">Message to use if localized message can't be found, and message formatting.</param>
        public ErrorIdentity0(string name, string defaultMessage)
            : base(name, defaultMessage) { }

        /// <summary>
        /// Gets the number of expected message arguments.
        /// </summary>
        public override int ParameterCount => 0;

        /// <summary>
        /// Adds an error with no message arguments.
        /// </summary>
        /// <param name="log">Error log to add the error to.</param>
        /// <param name="tokenSource">Token source causing the error.</param>
        /// <param name="tokenOffset">Token position causing the error.</param>
        public void AddTo(ICollection<ParseError> log, ITokenSource tokenSource, int tokenOffset, int tokenCount)
        {
            // A null log means the caller is not collecting errors, so the error is dropped
            // quietly.
            if (log != null)
                log.Add(new ParseError(this, tokenSource, tokenOffset, tokenCount));
        }

        /// <summary>
        /// Adds an error with no message arguments.
        /// </summary>
        /// <param name="tokenSource">Token source causing the error.</param>
        /// <param name="tokenOffset">Token position causing the error.</param>
        public void AddTo(ref List<ParseError> log, ITokenSource tokenSource, int tokenOffset, int tokenCount)
        {
            // The list is created only on the first error, so callers can pass null and check it
            // afterward to see whether anything was reported.
            if (log == null)
                log = new List<ParseError>();
            log.Add(new ParseError(this, tokenSource, tokenOffset, tokenCount));
        }

        /// <summary>
        /// Creates or gets an instance of <see cref="ErrorWithArguments"/>.  This instance will
        /// be reused for all future calls to <see cref="SetArguments"/>.
        /// </summary>
        /// <returns>Instance of <see cref="ErrorWithArguments"/>.</returns>
        public ErrorWithArguments SetArguments()
        {
            // A zero-argument error has no per-call data, so one cached instance is shared; it is
            // created lazily and without locking, so two threads may each build one.
            return _Arguments ?? (_Arguments = new ErrorWithArguments(this, null));
        }

        /// <summary>
        /// Adds the shared cached instance, so the same object may appear in the list more than
        /// once.
        /// </summary>
        public void AddTo(ref List<ErrorWithArguments> log)
        {
            if (log == null)
                log = new List<ErrorWithArguments>();
            log.Add(SetArguments());
        }
    }

    /// <summary>
    /// Describes an error with one message argument and one token.
    /// </summary>
    public sealed class ErrorIdentity1 : ErrorIdentity
    {
        /// <summary>
        /// The first constructor check rejects a null or empty name or message.
        /// </summary>
        public ErrorIdentity1(string name, string defaultMessage)
                    : base(name, defaultMessage) { }

        /// <summary>
        /// Gets the number of expected message arguments.
        /// </summary>
        public override int ParameterCount => 1;

        /// <summary>
        /// Adds an error with one message argument and one token.
        /// </summary>
        /// <param name="log">Error log to add the error to.</param>
        /// <param name="tokenSource">Token source causing the error.</param>
        /// <param name="tokenOffset">Token position causing the error.</param>
        public void AddTo(ICollection<ParseError> log, ITokenSource tokenSource, string messageArg, int tokenOffset, int tokenCount)
        {
            if (log != null)
                log.Add(new ParseError(this, tokenSource, tokenOffset, tokenCount, messageArg));
        }

        /// <summary>
        /// Adds an error with one message argument and one token.
        /// </summary>
        /// <param name="tokenSource">Token source causing the error.</param>
        /// <param name="tokenOffset">Token position causing the error.</param>
        public void AddTo(ref List<ParseError> log, ITokenSource tokenSource, string messageArg, int tokenOffset, int tokenCount)
        {
            if (log == null)
                log = new List<ParseError>();
            log.Add(new ParseError(this, tokenSource, tokenOffset, tokenCount, messageArg));
        }

        /// <summary>
        /// Unlike ErrorIdentity0, this builds a new instance on each call because the argument
        /// differs each time.
        /// </summary>
        public ErrorWithArguments SetArguments(string messageArg1)
        {
            return new ErrorWithArguments(this, messageArg1);
        }

        public void AddTo(ref List<ErrorWithArguments> log, string messageArg)
        {
            if (log == null)
                log = new List<ErrorWithArguments>();
            log.Add(SetArguments(messageArg));
        }
    }

    /// <summary>
    /// Describes an error with two message arguments.
    /// </summary>
    public sealed class ErrorIdentity2 : ErrorIdentity
    {
        public ErrorIdentity2(string name, string defaultMessage)
            : base(name, defaultMessage) { }

        /// <summary>
        /// Gets the number of expected message arguments.
        /// </summary>
        public override int ParameterCount => 2;

        /// <summary>
        /// Adds an error with two message arguments.
        /// </summary>
        /// <param name="log">Error log to add the error to.</param>
        /// <param name="tokenSource">Token source causing the error.</param>
        /// <param name="tokenOffset">Token position causing the error.</param>
        public void AddTo(ICollection<ParseError> log, ITokenSource tokenSource, string messageArg1, string messageArg2,
                        int tokenOffset, int tokenCount)
        {
            if (log != null)
                log.Add(new ParseError(this, tokenSource, tokenOffset, tokenCount, messageArg1, messageArg2));
        }

        /// <summary>
        /// Adds an error with two message arguments.
        /// </summary>
        /// <param name="tokenSource">Token source causing the error.</param>
        /// <param name="tokenOffset">Token position causing the error.</param>
        public void AddTo(ref List<ParseError> log, ITokenSource tokenSource, string messageArg1, string messageArg2,
                        int tokenOffset, int tokenCount)
        {
            if (log == null)
                log = new List<ParseError>();
            log.Add(new ParseError(this, tokenSource, tokenOffset, tokenCount, messageArg1, messageArg2));
        }

        /// <summary>
        /// Builds a new instance on every call, carrying both arguments in order.
        /// </summary>
        public ErrorWithArguments SetArguments(string messageArg1, string messageArg2)
        {
            return new ErrorWithArguments(this, messageArg1, messageArg2);
        }

        public void AddTo(ref List<ErrorWithArguments> log, string messageArg1, string messageArg2)
        {
            if (log == null)
                log = new List<ErrorWithArguments>();
            log.Add(SetArguments(messageArg1, messageArg2));
        }
    }

    /// <summary>
    /// Describes an error with three message arguments.
    /// </summary>
    public sealed class ErrorIdentity3 : ErrorIdentity
    {
        public ErrorIdentity3(string name, string defaultMessage)
            : base(name, defaultMessage) { }

        /// <summary>
        /// Gets the number of expected message arguments.
        /// </summary>
        public override int ParameterCount => 3;

        /// <summary>
        /// Adds an error with three message arguments.
        /// </summary>
        /// <param name="log">Error log to add the error to.</param>
        /// <param name="tokenSource">Token source causing the error.</param>
        /// <param name="tokenOffset">Token position causing the error.</param>
        public void AddTo(ICollection<ParseError> log, ITokenSource tokenSource, string messageArg1, string messageArg2,
                        string messageArg3, int tokenOffset, int tokenCount)
        {
            if (log != null)
                log.Add(new ParseError(this, tokenSource, tokenOffset, tokenCount, messageArg1, messageArg2, messageArg3));
        }

        /// <summary>
        /// Builds a new instance on every call, carrying all three arguments in order.
        /// </summary>
        public ErrorWithArguments SetArguments(string messageArg1, string messageArg2, string messageArg3)
        {
            return new ErrorWithArguments(this, messageArg1, messageArg2, messageArg3);
        }

        public void AddTo(ref List<ErrorWithArguments> log, string messageArg1, string messageArg2, string messageArg3)
        {
            if (log == null)
                log = new List<ErrorWithArguments>();
            log.Add(SetArguments(messageArg1, messageArg2, messageArg3));
        }
    }

    /// <summary>
    /// Represents an error, but is not tied to a parse operation.
    /// </summary>
    public sealed class ErrorWithArguments
    {
        // error type
        private readonly ErrorIdentity _ErrorIdentity;

        // message arguments.
        private readonly string[] _MessageArguments;

        /// <summary>
        /// Initializes an instance of the <see cref="ErrorWithArguments"/> class.
        /// </summary>
        /// <param name="identity">Type of error.</param>
        /// <param name="messageArguments">Message arguments.</param>
        public ErrorWithArguments(ErrorIdentity identity, params string[] messageArguments)
        {
            if (identity == null)
                throw new ArgumentNullException("identity");
            _ErrorIdentity = identity;
            // A null argument array becomes the shared empty array, so MessageArguments is never
            // null. The array is stored as given, so callers who keep it can still change it.
            _MessageArguments = messageArguments ?? EmptyArray<string>.Instance;
        }

        /// <summary>
        /// Gets the type of the error.
        /// </summary>
        public ErrorIdentity ErrorIdentity => _ErrorIdentity;

        /// <summary>
        /// Gets message arguments.
        /// </summary>
        public string[] MessageArguments => _MessageArguments;
    }
}
