using System;

namespace Skybound.XBrowse
{
	/// <summary>
	/// A message that the hosted browser wrote to its console.
	/// </summary>
	public class XBrowseConsoleMessage
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="XBrowseConsoleMessage"/> class.
		/// </summary>
		public XBrowseConsoleMessage(string message, string fileName, int lineNumber, int columnNumber)
		{
			Message = message;
			FileName = fileName;
			LineNumber = lineNumber;
			ColumnNumber = columnNumber;
		}

		public string Message { get; private set; }

		public string FileName { get; private set; }

		public int LineNumber { get; private set; }

		public int ColumnNumber { get; private set; }
	}

	/// <summary>
	/// Provides data for the <see cref="IXBrowseControl.ConsoleMessage"/> event.
	/// </summary>
	public class XBrowseConsoleMessageEventArgs : EventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="XBrowseConsoleMessageEventArgs"/> class.
		/// </summary>
		public XBrowseConsoleMessageEventArgs(XBrowseConsoleMessage consoleMessage)
		{
			ConsoleMessage = consoleMessage;
		}

		/// <summary>
		/// Gets the message that was written to the console.
		/// </summary>
		public XBrowseConsoleMessage ConsoleMessage { get; private set; }
	}
}
