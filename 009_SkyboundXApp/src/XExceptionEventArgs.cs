/*
 * Wraps an exception object, which need not be an Exception, with fatal and handled flags.
 */
using System;

namespace Skybound.XApp
{
	public class XExceptionEventArgs : EventArgs
	{
		public Exception _Exception;

		public XExceptionEventArgs(object exceptionObject, bool isFatal)
		{
			ExceptionObject = exceptionObject ?? new ArgumentException("Exception object was missing.");
			IsFatal = isFatal;
		}

		public Exception Exception
		{
			get
			{
				// Cached cast; null when the object isn't an Exception.
				return _Exception ?? (_Exception = ExceptionObject as Exception);
			}
		}

		public object ExceptionObject { get; private set; }
		public bool IsFatal { get; private set; }
		public bool Handled { get; set; }
	}
}
